using LargeFileViewer.Core;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>Shows the path, size, dates, encoding, line ending and line count of the open file.</summary>
public sealed class FileInfoDialog : Form
{
    /// <summary>
    /// estimate is the line count, and exactLineCount says whether counting has finished.
    /// </summary>
    public FileInfoDialog(LargeFileDocument document, bool exactLineCount, long estimate)
    {
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("FileInfo.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // Used only for the dates, which are left blank when the file no longer exists.
        var info = new FileInfo(document.FilePath);
        var rows = new (string Key, string Value)[]
        {
            ("FileInfo.Path", document.FilePath),
            ("FileInfo.Size", Lang.T("FileInfo.SizeValue", $"{document.FileSize:N0}")),
            ("FileInfo.Created", info.Exists ? info.CreationTime.ToString("yyyy-MM-dd HH:mm:ss") : ""),
            ("FileInfo.Modified", info.Exists ? info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") : ""),
            ("FileInfo.Encoding", document.Encoding.WebName.ToUpperInvariant() + (document.HasBom ? " (BOM)" : "")),
            ("FileInfo.LineEnding", document.LineEnding),
            // An unfinished count is shown as an estimate, so it is not read as exact.
            ("FileInfo.Lines", exactLineCount ? $"{estimate:N0}" : Lang.T("FileInfo.LinesEstimate", $"{estimate:N0}")),
        };

        // The extra row holds the Close button.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = rows.Length + 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (int i = 0; i < rows.Length; i++)
        {
            layout.Controls.Add(new Label { Text = Lang.T(rows[i].Key), AutoSize = true, Margin = new Padding(0, 3, 12, 3) }, 0, i);
            // The maximum width wraps long paths instead of widening the dialog.
            layout.Controls.Add(new Label { Text = rows[i].Value, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 3, 0, 3) }, 1, i);
        }

        // Cancel as its result lets the one button serve as both Accept and Cancel, so Enter and
        // Esc both close.
        var close = new Button { Text = Lang.T("Common.Close"), DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right };
        DialogLayoutHelper.ConfigureButton(this, close);
        close.Margin = new Padding(0, 8, 0, 0);
        layout.Controls.Add(close, 1, rows.Length);
        Controls.Add(layout);
        AcceptButton = close;
        CancelButton = close;
    }
}
