/*
 * Builds a modal confirmation form that summarises pending binary edits before a save. The caller
 * passes precomputed byte counts, file lengths and a list of changed ranges. From these the form
 * derives only the net size change and each range's inclusive end offset. A six-row statistics
 * table and a details ListView show the figures, and the list is capped at 5000 entries with a
 * trailing row that counts the rest. The caller learns the decision from the DialogResult: OK
 * comes from the save button and Cancel from the cancel button or Esc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Model 保存プレビュー専用ダイアログ。
/// 変更統計と変更箇所一覧を明示的な「保存実行」操作に接続する。
/// </summary>
public sealed class HexSavePreviewDialog : Form
{
    public HexSavePreviewDialog(
        IReadOnlyList<(long Offset, long Length, bool IsDeletion)> ranges,
        long insertedBytes, long deletedBytes, long overwrittenBytes,
        long originalLength, long currentLength, string filePath)
    {
        Text = LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // The client area has a fixed 520x460 size; together with FixedDialog this means the
        // ListView is the only area that scrolls.
        ClientSize = new Size(520, 460);
        Font = SystemFonts.MessageBoxFont;

        // Net delta is current minus original, e.g. 1000 → 1200 gives 200. A plus sign is added
        // only for positive values because N0 already prints the minus sign. Growth is shown
        // green, shrinkage red, and zero uses the default colour.
        var deltaLength = currentLength - originalLength;
        var signedDelta = deltaLength > 0 ? "+" : "";
        var deltaColor = deltaLength > 0
            ? Color.FromArgb(0, 140, 0)
            : deltaLength < 0 ? Color.FromArgb(180, 0, 0) : ForeColor;

        // ── ヘッダー ──
        var header = new Label
        {
            Text = System.IO.Path.GetFileName(filePath),
            ForeColor = Color.FromArgb(80, 80, 80),
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 22,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0)
        };

        // ── サマリテーブル ──
        var statsPanel = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 6,
            Dock = DockStyle.Top,
            Height = 128,
            Padding = new Padding(6, 4, 6, 4)
        };
        // Two equal columns and six 20-pixel rows total 120 pixels, which with 4 pixels of top and
        // bottom padding matches the panel's 128-pixel height.
        statsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        statsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (var i = 0; i < 6; i++)
            statsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));

        // AddRow is a local function declared at the end of the constructor; it can be called here
        // because statsPanel is already assigned.
        AddRow(LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.ChangeCount"), $"{ranges.Count}", 0);
        // Insert and delete counts are coloured only when greater than zero. A null colour makes
        // AddRow fall back to the form's ForeColor.
        AddRow(LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.InsertedBytes"), $"{insertedBytes:N0}", 1,
            insertedBytes > 0 ? Color.FromArgb(0, 130, 0) : null);
        AddRow(LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.DeletedBytes"), $"{deletedBytes:N0}", 2,
            deletedBytes > 0 ? Color.FromArgb(180, 0, 0) : null);
        AddRow(LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.OverwrittenBytes"), $"{overwrittenBytes:N0}", 3);
        AddRow(LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.NetDelta"), $"{signedDelta}{deltaLength:N0} bytes", 4, deltaColor);
        AddRow(LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.FileSize"), $"{originalLength:N0} → {currentLength:N0} bytes", 5,
            Color.FromArgb(80, 80, 80));

        // ── 変更範囲リスト ──
        var rangesLabel = new Label
        {
            Text = LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.Ranges"),
            Dock = DockStyle.Top,
            Height = 20,
            TextAlign = ContentAlignment.BottomLeft,
            Padding = new Padding(6, 0, 0, 0),
            ForeColor = Color.FromArgb(64, 64, 64)
        };

        var rangesList = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            Dock = DockStyle.Fill,
            MultiSelect = false,
            Font = new Font("Consolas", 8.5f)
        };
        rangesList.Columns.Add(LargeFileViewer.Utils.Lang.T("HexEdit.ChangeList.Header.No"), 36);
        rangesList.Columns.Add(LargeFileViewer.Utils.Lang.T("HexEdit.ChangeList.Header.Type"), 56);
        rangesList.Columns.Add(LargeFileViewer.Utils.Lang.T("HexEdit.ChangeList.Header.Offset"), 110);
        rangesList.Columns.Add(LargeFileViewer.Utils.Lang.T("HexEdit.ChangeList.Header.Length"), 80);
        rangesList.Columns.Add(LargeFileViewer.Utils.Lang.T("HexEdit.ChangeList.Header.End"), 110);

        // A placeholder row keeps the list from appearing blank when no ranges are passed in.
        if (ranges.Count == 0)
        {
            rangesList.Items.Add(new ListViewItem(new[]
            {
                "-",
                "-",
                LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.NoChanges"),
                "-",
                "-"
            }));
        }
        else
        {
            // At most 5000 items are added, which bounds ListView population time. For example,
            // 7200 ranges produce 5000 rows plus one summary row that reports 2200 omitted.
            var limit = Math.Min(ranges.Count, 5000);
            for (var i = 0; i < limit; i++)
            {
                var (offset, length, isDeletion) = ranges[i];
                // The end offset is inclusive: offset 0x10 with length 4 gives 0x13.
                var endOffset = offset + length - 1;
                var type = isDeletion ? LargeFileViewer.Utils.Lang.T("HexEdit.ChangeList.TypeDelete") : LargeFileViewer.Utils.Lang.T("HexEdit.ChangeList.TypeModify");
                // Deletion rows prefix both offsets with a marker and are tinted red below. X8
                // pads to eight hex digits, and larger offsets widen the text.
                var offsetText = isDeletion ? $"(元)0x{offset:X8}" : $"0x{offset:X8}";
                var endText = isDeletion ? $"(元)0x{endOffset:X8}" : $"0x{endOffset:X8}";
                var item = new ListViewItem(new[]
                {
                    $"{i + 1}",
                    type,
                    offsetText,
                    $"{length:N0}",
                    endText
                });
                if (isDeletion)
                    item.ForeColor = Color.FromArgb(160, 40, 40);
                rangesList.Items.Add(item);
            }

            if (ranges.Count > 5000)
            {
                rangesList.Items.Add(new ListViewItem(new[]
                {
                    "…",
                    "…",
                    string.Format(LargeFileViewer.Utils.Lang.T("HexEdit.MoreRowsOmitted"), ranges.Count - 5000),
                    "…",
                    "…"
                })
                {
                    ForeColor = SystemColors.GrayText
                });
            }
        }

        // ── ボタン ──
        var saveButton = new Button { Text = LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.SaveAndExit"), DialogResult = DialogResult.OK, Width = 140, Height = 28 };
        var cancelButton = new Button { Text = LargeFileViewer.Utils.Lang.T("HexEdit.SavePreview.Cancel"), DialogResult = DialogResult.Cancel, Width = 90, Height = 28 };
        AcceptButton = saveButton;
        CancelButton = cancelButton;

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 40,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(6, 4, 6, 4)
        };
        // Under RightToLeft flow, Cancel is added first so it sits at the right edge, with Save to
        // its left.
        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(saveButton);

        var tablePanel = new Panel { Dock = DockStyle.Fill };
        tablePanel.Controls.Add(rangesList);

        // WinForms docks controls from the last added to the first. The button bar takes the
        // bottom first, then the header, stats table and range label stack downward from the top,
        // and the list panel fills whatever height remains.
        Controls.Add(tablePanel);
        Controls.Add(rangesLabel);
        Controls.Add(statsPanel);
        Controls.Add(header);
        Controls.Add(buttonPanel);

        // Each row places a grey caption in column 0 and a bold value in column 1, with an
        // optional colour for the value.
        void AddRow(string label, string value, int row, Color? valueColor = null)
        {
            statsPanel.Controls.Add(new Label
            {
                Text = label,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(64, 64, 64)
            }, 0, row);
            statsPanel.Controls.Add(new Label
            {
                Text = value,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font, FontStyle.Bold),
                ForeColor = valueColor ?? ForeColor
            }, 1, row);
        }
    }
}
