/*
 * Shows the text view's bookmarks and lets the user jump to one, edit its comment, delete it or
 * export the whole set. Each row keeps its bookmark offset in Tag; every action reads that offset
 * from the selected row and calls back into the view, and edits and deletes rebuild the list from
 * the view through RefreshList. Button states follow the selection and item count, and an empty
 * list is replaced by a centred message. Export writes tab-separated text, CSV or JSON.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LargeFileViewer.Controls;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>ブックマーク一覧ダイアログ。
/// 行番号・プレビュー・コメントを一覧表示し、
/// ダブルクリックや「移動」ボタンで該当位置にジャンプ、コメント編集、削除が可能。
/// </summary>
public sealed class BookmarkListDialog : Form
{
    private readonly LargeFileTextView _textView;
    private readonly ListView _list;
    private readonly Button _btnJump;
    private readonly Button _btnEdit;
    private readonly Button _btnDelete;
    private readonly Button _btnExport;
    private readonly Label _emptyLabel;

    public BookmarkListDialog(LargeFileTextView textView)
    {
        _textView = textView;
        Text = Lang.T("Dialog.BookmarkList.Title");
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        ShowInTaskbar = false;
        MinimizeBox = false;

        // Grows the form to at least 640 by 400 at 96 DPI, scaled by the monitor DPI, but never
        // shrinks a larger size; at 120 DPI the minimum is 800 by 500.
        Load += (_, _) => { float s = this.DeviceDpi / 96f; int bW = (int)(640 * s), bH = (int)(400 * s); if (Width < bW) Width = bW; if (Height < bH) Height = bH; MinimumSize = new Size((int)(480 * s), (int)(280 * s)); };

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            GridLines = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
        };
        // Widths start at zero; ResizeListColumns sets them once the client width is known.
        _list.Columns.Add(Lang.T("Dialog.BookmarkList.ColLine"), 0, HorizontalAlignment.Right);
        _list.Columns.Add(Lang.T("Dialog.BookmarkList.ColPreview"), 0, HorizontalAlignment.Left);
        _list.Columns.Add(Lang.T("Dialog.BookmarkList.ColComment"), 0, HorizontalAlignment.Left);
        _list.ClientSizeChanged += (_, _) => ResizeListColumns();

        _list.DoubleClick += (_, _) => DoJump();
        // Enter and Delete do the same as the Jump and Delete buttons.
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { DoJump(); }
            else if (e.KeyCode == Keys.Delete) { DoDelete(); }
        };
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();

        _emptyLabel = new Label
        {
            Text = Lang.T("Dialog.BookmarkList.Empty"),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = SystemColors.GrayText,
            Visible = false,
        };

        _btnJump = new Button { Text = Lang.T("Dialog.BookmarkList.Jump") };
        _btnEdit = new Button { Text = Lang.T("Dialog.BookmarkList.EditComment") };
        _btnDelete = new Button { Text = Lang.T("Dialog.BookmarkList.Delete") };
        _btnExport = new Button { Text = Lang.T("Dialog.BookmarkList.Export") };
        var btnClose = new Button { Text = Lang.T("Dialog.BookmarkList.Close") };
        DialogLayoutHelper.ConfigureButton(this, _btnJump, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, _btnEdit, DialogLayoutHelper.WideButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, _btnDelete, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, _btnExport, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, btnClose, DialogLayoutHelper.StandardButtonWidth);
        btnClose.Click += (_, _) => Close();
        _btnJump.Click += (_, _) => DoJump();
        _btnEdit.Click += (_, _) => DoEdit();
        _btnDelete.Click += (_, _) => DoDelete();
        _btnExport.Click += (_, _) => DoExport();

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(4),
        };
        // The flow runs right to left, so Close sits at the right edge and Jump at the left.
        flow.Controls.AddRange(new Control[] { btnClose, _btnExport, _btnDelete, _btnEdit, _btnJump });

        var listHost = new Panel { Dock = DockStyle.Fill };
        // Both fill the host; RefreshList makes exactly one of them visible.
        listHost.Controls.Add(_emptyLabel);
        listHost.Controls.Add(_list);

        Controls.Add(listHost);
        Controls.Add(flow);
        // Escape triggers the Close button.
        CancelButton = btnClose;

        // Fills the list at construction; callers can call RefreshList again when bookmarks
        // change.
        RefreshList();
    }

    /// <summary>
    /// Splits the width 20/40/rest, giving the remainder to the comment column so rounding leaves
    /// no gap; a width of 601 gives 120, 240 and 241. A zero width is skipped.
    /// </summary>
    private void ResizeListColumns()
    {
        int w = _list.ClientSize.Width;
        if (w <= 0) return;
        int c0 = (int)(w * 0.20);
        int c1 = (int)(w * 0.40);
        _list.Columns[0].Width = c0;
        _list.Columns[1].Width = c1;
        _list.Columns[2].Width = w - c0 - c1;
    }

    public void RefreshList()
    {
        // BeginUpdate and EndUpdate hold off redrawing while every row is rebuilt.
        _list.BeginUpdate();
        _list.Items.Clear();

        var bookmarks = _textView.GetBookmarksWithInfo();
        foreach (var (offset, line, preview, comment) in bookmarks)
        {
            // The zero-based line is shown one-based with group separators, so 1233 shows as 1,234
            // in English cultures. The actions use the Tag offset, not this text.
            var item = new ListViewItem($"{line + 1:N0}") { Tag = offset };
            item.SubItems.Add(preview);
            item.SubItems.Add(comment);
            _list.Items.Add(item);
        }

        _list.EndUpdate();

        bool empty = _list.Items.Count == 0;
        _list.Visible = !empty;
        _emptyLabel.Visible = empty;

        UpdateButtons();
    }

    private ListViewItem? SelectedItem =>
        _list.SelectedItems.Count > 0 ? _list.SelectedItems[0] : null;

    private void DoJump()
    {
        // The pattern fails both when nothing is selected and when Tag holds no long.
        if (SelectedItem?.Tag is not long offset) return;
        _textView.JumpToBookmark(offset);
        _textView.Focus();
    }

    private void DoEdit()
    {
        if (SelectedItem?.Tag is not long offset) return;
        // The list is rebuilt after the edit call returns, whether or not the comment changed.
        _textView.EditBookmarkComment(offset, this);
        RefreshList();
    }

    private void DoDelete()
    {
        if (SelectedItem?.Tag is not long offset) return;
        // 削除後に隣へ選択を移すためインデックスを覚えておく
        int idx = _list.SelectedIndices[0];
        _textView.RemoveBookmark(offset);
        RefreshList();
        if (_list.Items.Count > 0)
        {
            // Selects the row now at the deleted position, which is the next bookmark, or the last
            // row if the deleted one was last; deleting index 4 of 5 selects index 3.
            int next = Math.Min(idx, _list.Items.Count - 1);
            _list.Items[next].Selected = true;
            _list.Items[next].EnsureVisible();
        }
    }

    private void UpdateButtons()
    {
        bool has = SelectedItem != null;
        _btnJump.Enabled = has;
        _btnEdit.Enabled = has;
        _btnDelete.Enabled = has;
        // Export needs only a non-empty list, not a selection.
        _btnExport.Enabled = _list.Items.Count > 0;
    }

    private void DoExport()
    {
        if (_list.Items.Count == 0) return;

        // The data is read again from the view, so the formatted line text in the rows is not
        // used.
        var bookmarks = _textView.GetBookmarksWithInfo();
        using var dlg = new SaveFileDialog
        {
            Title = Lang.T("Dialog.BookmarkList.ExportDialogTitle"),
            Filter = Lang.T("Dialog.BookmarkList.ExportFilter"),
            FilterIndex = 1,
            DefaultExt = "txt",
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
        // The second filter entry or a .csv extension picks CSV, and the third or .json picks
        // JSON; CSV is tested first, and anything else is written as text.
        bool isCsv = dlg.FilterIndex == 2 || ext == ".csv";
        bool isJson = dlg.FilterIndex == 3 || ext == ".json";

        try
        {
            // Overwrites the file and writes UTF-8, and the StreamWriter also writes the
            // encoding's byte order mark.
            using var writer = new StreamWriter(dlg.FileName, false, Encoding.UTF8);
            if (isCsv)
            {
                writer.WriteLine(Lang.T("Dialog.BookmarkList.ExportCsvHeader"));
                foreach (var (offset, line, preview, comment) in bookmarks)
                    writer.WriteLine($"{line + 1},{offset},{CsvEscape(preview)},{CsvEscape(comment)}");
            }
            else if (isJson)
            {
                // Copied into a list so the last index is known for comma placement.
                var items = new List<(long offset, long line, string preview, string comment)>(bookmarks);
                writer.WriteLine("[");
                for (int i = 0; i < items.Count; i++)
                {
                    var (offset, line, preview, comment) = items[i];
                    // The last element gets no comma, because JSON does not allow a trailing
                    // comma.
                    string comma = i < items.Count - 1 ? "," : "";
                    writer.WriteLine($"  {{\"lineNumber\":{line + 1},\"offset\":{offset},\"preview\":\"{JsonEsc(preview)}\",\"comment\":\"{JsonEsc(comment)}\"}}{comma}");
                }
                writer.WriteLine("]");
            }
            else
            {
                foreach (var (offset, line, preview, comment) in bookmarks)
                    writer.WriteLine($"{line + 1}\t0x{offset:X}\t{preview}\t{comment}");
            }
        }
        catch (Exception ex)
        {
            // File errors are shown to the user instead of being thrown out of the click handler.
            MessageBox.Show(this, ex.Message, Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Always quotes the field and doubles inner quotes, so say "hi" becomes "say ""hi""", and
    /// commas or line breaks stay inside one field.
    /// </summary>
    internal static string CsvEscape(string s) =>
        "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Backslash is escaped first so the backslashes added for quotes and control characters are
    /// not doubled; other control characters are written as \u escapes.
    /// </summary>
    internal static string JsonEsc(string s) =>
        Regex.Replace(s.Replace("\\", "\\\\").Replace("\"", "\\\"")
         .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t"),
         @"[\x00-\x1F]", m => $"\\u{(int)m.Value[0]:X4}");
}
