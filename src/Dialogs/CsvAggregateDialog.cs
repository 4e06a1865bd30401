/*
 * Shows how often each value occurs in one CSV column. The constructor builds the list and the
 * status label. On Load, Count reads the file from disk on a worker thread and splits each line
 * with GetField. The UI thread then fills the list by descending count, with ties in ordinal
 * order. Closing the form cancels the token source that the scan polls.
 */
using System.Text;
using LargeFileViewer.Core;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Modeless window that counts the distinct values of one CSV column over the whole document,
/// most frequent first. The scan runs on a worker and stops when the window closes.
/// </summary>
public sealed class CsvAggregateDialog : Form
{
    private readonly ListView _list;
    private readonly Label _statusLabel;
    /// <summary>
    /// Cancelled in FormClosed. The worker checks it every 10,000 lines.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public CsvAggregateDialog(LargeFileDocument document, int colIndex, char separator)
    {
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("CsvAggregate.Title", ExcelColumnName.Get(colIndex));
        Size = new Size(480, 520);
        MinimumSize = new Size(320, 240);
        StartPosition = FormStartPosition.CenterParent;

        _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        _list.Columns.Add(Lang.T("Aggregate.ColValue"), 300);
        _list.Columns.Add(Lang.T("Aggregate.ColCount"), 100, HorizontalAlignment.Right);
        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = DialogLayoutHelper.Dpi(this, 24),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
            ForeColor = SystemColors.GrayText,
            Text = Lang.T("Aggregate.StatusScanning"),
        };
        Controls.Add(_list);
        Controls.Add(_statusLabel);
        FormClosed += (_, _) => _cts.Cancel();
        Load += async (_, _) =>
        {
            // Path and encoding are read on the UI thread. The worker then opens its own stream on
            // the file instead of reading through the document.
            var path = document.FilePath;
            var encoding = document.Encoding;
            try
            {
                var (counts, lines) = await Task.Run(() => Count(path, encoding, colIndex, separator, _cts.Token));
                // The window may have closed while the scan ran, and touching disposed controls
                // would throw.
                if (IsDisposed) return;
                // Batching the inserts avoids one repaint per row when there are many distinct
                // values.
                _list.BeginUpdate();
                foreach (var kv in counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal))
                    _list.Items.Add(new ListViewItem(new[] { kv.Key, kv.Value.ToString("N0") }));
                _list.EndUpdate();
                _statusLabel.Text = Lang.T("CsvAggregate.StatusDone", $"{counts.Count:N0}", $"{lines:N0}");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure, such as an unreadable file, is shown in the status line
                // instead of being raised.
                if (!IsDisposed) _statusLabel.Text = ex.Message;
            }
        };
    }

    private static (Dictionary<string, long> Counts, long Lines) Count(string path, Encoding encoding, int colIndex, char sep, CancellationToken ct)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        long lines = 0;
        // FileShare.ReadWrite lets the scan open a file that another process still has open for
        // writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, 65536, FileOptions.SequentialScan), encoding);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // The line count includes lines that lack the column. Checking for cancellation only
            // every 10,000 lines keeps the loop cheap.
            if (++lines % 10_000 == 0) ct.ThrowIfCancellationRequested();
            // Lines with fewer columns have no value to count.
            var value = GetField(line, colIndex, sep);
            if (value is null) continue;
            // TryGetValue leaves n at 0 for a new value, so its first occurrence stores 1.
            counts.TryGetValue(value, out var n);
            counts[value] = n + 1;
        }
        return (counts, lines);
    }

    /// <summary>
    /// Field colIndex of a CSV line, or null when the line has fewer fields. Double quotes group
    /// separators, and a doubled quote inside them is a literal quote.
    /// </summary>
    private static string? GetField(string line, int colIndex, char sep)
    {
        var sb = new StringBuilder();
        int col = 0;
        bool inQuotes = false;
        // Example with sep ',' and colIndex 1: in a,"x,""y""",c the quoted comma is kept and each
        // doubled quote becomes one quote, so the field is x,"y".
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    if (col == colIndex) sb.Append('"');
                    i++;
                }
                else inQuotes = !inQuotes;
            }
            else if (c == sep && !inQuotes)
            {
                if (col++ == colIndex) return sb.ToString();
            }
            else if (col == colIndex) sb.Append(c);
        }
        // A field that runs to the end of the line needs no trailing separator. For "a,b" with
        // colIndex 2, col stops at 1 and the result is null. An empty line gives "" for column 0.
        return col == colIndex ? sb.ToString() : null;
    }
}
