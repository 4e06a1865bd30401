using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>The keys HexView handles in edit mode (F1).</summary>
public sealed class HexEditKeyGuideDialog : HexListDialog
{
    public HexEditKeyGuideDialog()
        : base(Lang.T("Dialog.HexKeyGuide.Title"), (Lang.T("Dialog.HexKeyGuide.ColKey"), 170), (Lang.T("Dialog.HexKeyGuide.ColAction"), 330))
    {
        (string Key, string Action)[] keys =
        {
            ("0-9, A-F", "TypeHex"), ("Insert", "ToggleInsert"), ("Delete", "Delete"), ("Backspace", "Backspace"),
            ("← → ↑ ↓", "Move"), ("Home / End", "HomeEnd"), ("PageUp / PageDown", "Page"),
            ("Ctrl+Z", "Undo"), ("Ctrl+V", "PasteHex"), ("Ctrl+F", "FindReplace"), ("Ctrl+S", "Save"),
            ("Esc", "Exit"), ("Ctrl+A", "SelectAll"), ("Ctrl+C", "CopyHex"), ("Ctrl+Shift+C", "CopyText"),
            ("Ctrl+B", "Bookmark"), ("F2 / Shift+F2", "NextBookmark"), ("F1", "KeyGuide"),
        };
        foreach (var (key, action) in keys)
            AddRow(key, Lang.T("Dialog.HexKeyGuide." + action));
    }
}
