using LargeFileViewer.Controls;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>The hex view's position bookmarks: jump (double-click), edit comment, delete, clear.</summary>
public sealed class HexBookmarkListDialog : HexListDialog
{
    private readonly HexView _view;

    public HexBookmarkListDialog(HexView view)
        : base(Lang.T("Dialog.HexBookmarkList.Title"), (Lang.T("Dialog.HexBookmarkList.ColOffset"), 110),
            (Lang.T("Dialog.HexBookmarkList.ColPreview"), 200), (Lang.T("Dialog.HexBookmarkList.ColComment"), 220))
    {
        _view = view;
        AddButton(Lang.T("Dialog.HexBookmarkList.Clear"), () => { _view.ClearAllBookmarks(); RefreshList(); });
        AddButton(Lang.T("Dialog.HexBookmarkList.Delete"), () => { if (Selected is long o) { _view.RemoveBookmark(o); RefreshList(); } });
        AddButton(Lang.T("Dialog.HexBookmarkList.EditComment"), () => { if (Selected is long o) { _view.EditBookmarkComment(o, this); RefreshList(); } });
        AddButton(Lang.T("Dialog.HexBookmarkList.Jump"), Jump);
        List.DoubleClick += (_, _) => Jump();
        RefreshList();
    }

    private long? Selected => List.SelectedItems.Count > 0 ? (long)List.SelectedItems[0].Tag : null;

    private void Jump()
    {
        if (Selected is long o) _view.JumpToBookmark(o);
    }

    private void RefreshList()
    {
        List.Items.Clear();
        foreach (var (offset, preview, comment) in _view.GetBookmarksWithInfo())
            List.Items.Add(new ListViewItem(new[] { $"0x{offset:X8}", preview, comment }) { Tag = offset });
        Summary.Text = Lang.T("Dialog.HexBookmarkList.Count", List.Items.Count);
    }
}
