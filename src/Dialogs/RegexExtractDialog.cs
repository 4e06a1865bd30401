/*
 * Runs a user-typed .NET regular expression over the document's file, previews the first 1000
 * matching lines in a grid and can write every match to a comma- or tab-separated file. OnExtract
 * checks the pattern, builds column headers from its capture groups and runs ScanPreview on a
 * worker thread, while OnExport reuses the regex and headers from the last extract for a full
 * ScanExport pass. Both scans read lines through EnumerateLines and turn each match into cells
 * with BuildRow. The one _cts field is shared by extract, export, Stop and closing, so starting an
 * operation cancels the previous one, and finished work touches the UI only while its token is
 * still current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LargeFileViewer.Core;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// 字段提取对话框：用户输入 .NET 正则，工具仅在 UI 预览前 1000 行匹配结果，
/// 完整扫描写入分隔符文件（CSV / TSV）。
/// 预览与导出均走独立 FileStream，不影响主视图索引。
/// </summary>
public sealed class RegexExtractDialog : Form
{
    private readonly LargeFileDocument _doc;
    private readonly Action<string>? _onAddHistory;
    // 范围扫描：与分组统计对话框同款范围选择，复用菜单传入的选区行区间。
    private readonly long? _selStart;
    private readonly long? _selEnd;
    private readonly ComboBox _patternBox;
    private readonly CheckBox _chkCase;
    private readonly CheckBox _chkLineNum;
    private readonly Button _btnExtract;
    private readonly Button _btnStop;
    private readonly Button _btnExport;
    private readonly Button _btnClip;
    private readonly DataGridView _grid;
    private readonly Label _statusLabel;

    /// <summary>
    /// Replaced on every extract or export; Stop and FormClosed cancel whichever operation
    /// currently owns it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only after a pattern has compiled and produced headers, so export uses the last
    /// extracted regex, not whatever is in the box now.
    /// </summary>
    private Regex? _lastRegex;
    private string[] _headers = Array.Empty<string>();
    /// <summary>
    /// Preview rows only, at most PreviewLimit of them; Export and Copy are enabled only while this
    /// is non-empty.
    /// </summary>
    private List<string[]> _rows = new();

    private const int PreviewLimit = 1000;

    public RegexExtractDialog(LargeFileDocument doc, long? selStart = null, long? selEnd = null,
        IReadOnlyList<string>? history = null, Action<string>? onAddHistory = null)
    {
        _doc = doc;
        _selStart = selStart;
        _selEnd = selEnd;
        _onAddHistory = onAddHistory;
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);

        Text = Lang.T("RegexExtract.Title");
        Size = new System.Drawing.Size(680, 560);
        MinimumSize = new System.Drawing.Size(500, 400);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        ShowInTaskbar = true;

        // ---------------- 顶部参数面板 ----------------
        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8, 8, 8, 4), RowCount = 3 };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _patternBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 20 };
        DialogLayoutHelper.ConfigureInput(this, _patternBox, true);
        // Must run after _patternBox is created, since it fills its drop-down items.
        PopulatePatternHistory(history);

        _btnExtract = new Button { Text = Lang.T("RegexExtract.BtnExtract") };
        _btnExtract.Click += OnExtract;
        _btnStop = new Button { Text = Lang.T("RegexExtract.BtnStop"), Enabled = false };
        _btnStop.Click += (_, _) => _cts?.Cancel();
        _chkCase = new CheckBox { Text = Lang.T("MultiGrep.CaseSensitive"), AutoSize = true };
        _chkLineNum = new CheckBox { Text = Lang.T("RegexExtract.IncludeLineNum"), AutoSize = true };
        _btnExport = new Button { Text = Lang.T("RegexExtract.BtnExport"), Enabled = false };
        _btnExport.Click += OnExport;
        _btnClip = new Button { Text = Lang.T("RegexExtract.BtnClip"), Enabled = false };
        _btnClip.Click += OnCopyClipboard;

        DialogLayoutHelper.ConfigureButton(this, _btnExtract, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, _btnStop, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, _btnClip, DialogLayoutHelper.WideButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, _btnExport, DialogLayoutHelper.WideButtonWidth);

        // Enter runs the extract directly; SuppressKeyPress keeps the key from also reaching the
        // combo box.
        _patternBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnExtract(null, EventArgs.Empty); }
        };

        top.Controls.Add(new Label { Text = Lang.T("RegexExtract.Pattern"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 4, 0) }, 0, 0);
        top.Controls.Add(DialogLayoutHelper.CreateInputPanel(this, _patternBox, _btnExtract, _btnStop), 1, 0);

        var optPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
        optPanel.Controls.AddRange(new Control[] { _chkCase, _chkLineNum });
        // The hint shows the range one-based, while the scan compares zero-based line numbers.
        if (selStart.HasValue)
            optPanel.Controls.Add(new Label { Text = Lang.T("Aggregate.RangeHint", selStart.Value + 1, selEnd!.Value + 1), AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(8, 0, 0, 0) });
        var actionPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty };
        actionPanel.Controls.AddRange(new Control[] { _btnClip, _btnExport });
        // Empty labels fill the first column so the option and action rows line up under the
        // pattern input.
        top.Controls.Add(new Label(), 0, 1);
        top.Controls.Add(optPanel, 1, 1);
        top.Controls.Add(new Label(), 0, 2);
        top.Controls.Add(actionPanel, 1, 2);

        // ---------------- 中部结果网格 ----------------
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None,
            ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText,
        };
        // As in the sibling grids; Mono draws no cell text in a row lower than Font.Height + 5.
        _grid.RowTemplate.Height = Font.Height + 8;

        _statusLabel = new Label { Dock = DockStyle.Bottom, Height = Dpi(24), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Text = Lang.T("RegexExtract.StatusReady"), ForeColor = SystemColors.GrayText };

        // The Fill grid is added before the Top panel and the Bottom status label, so docking
        // gives it only the space those two leave.
        Controls.Add(_grid);
        Controls.Add(top);
        Controls.Add(_statusLabel);

        FormClosed += (_, _) => _cts?.Cancel();

        _patternBox.Focus();
    }

    /// <summary>把历史正则填入下拉列表。</summary>
    private void PopulatePatternHistory(IReadOnlyList<string>? history)
    {
        if (history == null) return;
        foreach (string p in history)
            _patternBox.Items.Add(p);
    }

    /// <summary>把成功使用的正则记进历史（最近优先），用当前输入删掉重复项后置顶保留。</summary>
    private void RememberPattern(string pattern)
    {
        // Blank patterns are neither passed to the history callback nor placed in the list.
        if (string.IsNullOrWhiteSpace(pattern)) return;
        _onAddHistory?.Invoke(pattern);
        // Removing or inserting items can change the combo box text, so the typed text is saved
        // here and put back afterwards.
        string typed = _patternBox.Text;
        _patternBox.BeginUpdate();
        try
        {
            // Walking backwards keeps RemoveAt from shifting items that have not been checked yet.
            for (int i = _patternBox.Items.Count - 1; i >= 0; i--)
                if (string.Equals(_patternBox.Items[i]?.ToString(), pattern, StringComparison.Ordinal))
                    _patternBox.Items.RemoveAt(i);
            _patternBox.Items.Insert(0, pattern);
        }
        finally
        {
            _patternBox.EndUpdate();
        }
        _patternBox.Text = typed;
    }

    private int Dpi(int value) => DialogLayoutHelper.Dpi(this, value);

    private async void OnExtract(object? sender, EventArgs e)
    {
        string pattern = _patternBox.Text.Trim();
        if (string.IsNullOrEmpty(pattern))
        {
            MessageBox.Show(this, Lang.T("Aggregate.NoPattern"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Regex rx;
        try
        {
            // Compiled is chosen because the same regex runs once per line over a large file; the
            // checkbox adds IgnoreCase when unchecked.
            var opts = RegexOptions.Compiled | (_chkCase.Checked ? RegexOptions.None : RegexOptions.IgnoreCase);
            rx = new Regex(pattern, opts);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Lang.T("MultiGrep.InvalidRegex", ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _headers = BuildHeaders(rx, _chkLineNum.Checked);
        if (_headers.Length == (_chkLineNum.Checked ? 1 : 0))
        {
            MessageBox.Show(this, Lang.T("RegexExtract.NoGroups"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // 先确认正则合法/分组数符合预期再记历史，避免把写一半的无效正则存下来。
        RememberPattern(pattern);

        _lastRegex = rx;
        // Cancelling here stops a running preview or export before the new token takes over _cts.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;

        _grid.Columns.Clear();
        _grid.Rows.Clear();
        _rows.Clear();
        _btnExtract.Enabled = false;
        _btnStop.Enabled = true;
        _btnExport.Enabled = false;
        _btnClip.Enabled = false;
        _statusLabel.Text = Lang.T("RegexExtract.StatusScanning");
        _statusLabel.ForeColor = SystemColors.GrayText;

        // Columns start at a fixed width of 120 and are resized to the displayed cells once the
        // rows are filled.
        foreach (string h in _headers)
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = h,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 120,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });

        try
        {
            // The scan opens its own FileStream with FileShare.ReadWrite, so it can run on a
            // worker thread while the viewer or another writer keeps the file open. The rows
            // replace _rows only when the scan succeeds; on cancel or error, _rows keeps its
            // cleared, empty state.
            // A scan replaced by a newer extract or export leaves the dialog to that one.
            var found = await Task.Run(() => ScanPreview(_doc, rx, _chkLineNum.Checked, _selStart, _selEnd, PreviewLimit, ct), ct);
            if (ct == _cts?.Token)
                _rows = found;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            if (!IsDisposed && ct == _cts?.Token)
                _statusLabel.Text = ex.Message;
            return;
        }
        finally
        {
            // This also runs after Stop, because Stop cancels the current token without replacing
            // it; _rows is then empty and the status shows no match.
            if (!IsDisposed && ct == _cts?.Token)
            {
                _btnExtract.Enabled = true;
                _btnStop.Enabled = false;
                _btnExport.Enabled = _rows.Count > 0;
                _btnClip.Enabled = _rows.Count > 0;

                _grid.SuspendLayout();
                foreach (string[] row in _rows)
                    _grid.Rows.Add([.. row]);
                _grid.ResumeLayout();
                _grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);

                _statusLabel.ForeColor = _rows.Count > 0 ? SystemColors.ControlText : SystemColors.GrayText;
                // When the count reaches PreviewLimit the status adds a note that the preview was
                // cut off; more matches may exist in the file.
                _statusLabel.Text = _rows.Count > 0
                    ? Lang.T("RegexExtract.StatusDone", _rows.Count, _rows.Count >= PreviewLimit ? Lang.T("RegexExtract.PreviewLimited") : "")
                    : Lang.T("RegexExtract.StatusNoMatch");
            }
        }
    }

    /// <summary>预览：只收前 limit 行匹配结果，达上限直接停止扫描。</summary>
    private static List<string[]> ScanPreview(LargeFileDocument doc, Regex rx, bool includeLineNum,
        long? selStart, long? selEnd, int limit, CancellationToken ct)
    {
        // Capacity is capped at 1024 so a large limit does not reserve memory before any match is
        // found.
        var preview = new List<string[]>(Math.Min(limit, 1024));
        using var fs = new FileStream(doc.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan);

        foreach ((long lineNum, _, string text) in EnumerateLines(fs, doc.Encoding))
        {
            ct.ThrowIfCancellationRequested();
            // Lines outside the selected range are read but skipped, because EnumerateLines always
            // starts at the top of the file.
            if (selStart.HasValue && (lineNum < selStart.Value || lineNum > selEnd!.Value))
                continue;

            // Only the first match on each line is used, so a line yields at most one row.
            var m = rx.Match(text);
            if (!m.Success) continue;

            preview.Add(BuildRow(m, lineNum, includeLineNum));
            // Breaking here stops reading the rest of the file once the preview is full.
            if (preview.Count >= limit) break;
        }
        return preview;
    }

    /// <summary>导出：全量写文件，每扫描 10000 行（在匹配时）上报一次已写出的匹配数。</summary>
    private static void ScanExport(LargeFileDocument doc, Regex rx, bool includeLineNum,
        long? selStart, long? selEnd, string[] headers, char sep, TextWriter writer, IProgress<long> progress, CancellationToken ct)
    {
        // The header row is escaped the same way as the data rows.
        writer.WriteLine(string.Join(sep, headers.Select(h => CsvEscape(h, sep))));

        using var fs = new FileStream(doc.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan);
        long matchCount = 0;
        long scannedLines = 0;
        long nextReport = 10_000;

        foreach ((long lineNum, _, string text) in EnumerateLines(fs, doc.Encoding))
        {
            ct.ThrowIfCancellationRequested();
            if (selStart.HasValue && (lineNum < selStart.Value || lineNum > selEnd!.Value))
                continue;

            var m = rx.Match(text);
            if (!m.Success)
            {
                // scannedLines counts only lines inside the range, matched or not.
                scannedLines++;
                continue;
            }

            string[] row = BuildRow(m, lineNum, includeLineNum);
            writer.WriteLine(string.Join(sep, row.Select(v => CsvEscape(v, sep))));
            matchCount++;
            scannedLines++;

            // The threshold is tested only after a match, so a report comes at the first match at
            // or after 10,000 counted lines, then the bar moves to 20,000 and so on; runs of
            // non-matching lines send no report.
            if (scannedLines >= nextReport)
            {
                progress.Report(matchCount);
                nextReport += 10_000;
            }
        }
    }

    /// <summary>构建表头：优先使用命名捕获组名，无名组用 Group1/Group2/...；带行号时插在最前。</summary>
    private static string[] BuildHeaders(Regex rx, bool includeLineNum)
    {
        var namedGroups = rx.GetGroupNames().Where(n => !int.TryParse(n, out _)).ToList();
        // GetGroupNumbers includes group 0, the whole match, so it is subtracted to count capture
        // groups.
        int groupCount = rx.GetGroupNumbers().Length - 1; // 0 是整体匹配
        var cols = new List<string>();
        if (includeLineNum) cols.Add("LineNumber");

        if (groupCount == 0)
            cols.Add("Match");
        else
        {
            // For a pattern like (?<ip>\S+) (\d+), .NET numbers the unnamed group first, so group
            // 1 is (\d+) and group 2 is ip, giving the headers Group1 and ip.
            for (int i = 1; i <= groupCount; i++)
            {
                string? gname = rx.GetGroupNames().FirstOrDefault(
                    n => rx.GroupNumberFromName(n) == i && !int.TryParse(n, out _));
                cols.Add(gname ?? $"Group{i}");
            }
        }
        return cols.ToArray();
    }

    private static string[] BuildRow(Match m, long lineNum, bool includeLineNum)
    {
        var cells = new List<string>();
        if (includeLineNum) cells.Add((lineNum + 1).ToString());
        // A pattern without capture groups yields the whole match as its single cell; a group that
        // did not take part in the match yields an empty string.
        if (m.Groups.Count <= 1)
            cells.Add(m.Value);
        else
        {
            for (int i = 1; i < m.Groups.Count; i++)
                cells.Add(m.Groups[i].Value);
        }
        return cells.ToArray();
    }

    private static string CsvEscape(string v, char sep)
    {
        // A value is quoted only if it holds the separator, a quote or a line break; for example
        // say "hi" becomes "say ""hi""" with inner quotes doubled.
        bool needQuote = v.Contains(sep) || v.Contains('"') || v.Contains('\n') || v.Contains('\r');
        if (!needQuote) return v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>流式逐行读取，返回 (lineNumber, byteOffset, text)，避免大文件整体加载。</summary>
    private static IEnumerable<(long lineNum, long startPos, string text)> EnumerateLines(FileStream fs, Encoding enc)
    {
        long line = 0, pos = 0;
        // Bytes of the current line are collected and decoded as one piece with the document's
        // encoding once the line ends.
        var buf = new List<byte>(256);
        int b;
        while ((b = fs.ReadByte()) >= 0)
        {
            // startPos is the byte offset where the line began, taken from the stream position
            // right after the previous terminator.
            if (b == '\n')
            {
                yield return (line, pos, enc.GetString(buf.ToArray()));
                pos = fs.Position;
                line++;
                buf.Clear();
            }
            else if (b == '\r')
            {
                int next = fs.ReadByte();
                // A lone CR ends a line as well, so when the next byte is not LF it is pushed
                // back; for "a\r\nb" the lines are "a" and "b", and "b" starts at offset 3.
                if (next >= 0 && next != '\n') fs.Seek(-1, SeekOrigin.Current);
                yield return (line, pos, enc.GetString(buf.ToArray()));
                pos = fs.Position;
                line++;
                buf.Clear();
            }
            else
                buf.Add((byte)b);
        }
        // A last line without a terminator is still returned, while a file ending in a newline
        // adds no empty line.
        if (buf.Count > 0)
            yield return (line, pos, enc.GetString(buf.ToArray()));
    }

    private async void OnExport(object? sender, EventArgs e)
    {
        // Export needs a prior successful extract, which sets both the regex and the headers.
        if (_lastRegex == null || _headers.Length == 0) return;

        using var dlg = new SaveFileDialog
        {
            Title = Lang.T("RegexExtract.ExportTitle"),
            Filter = Lang.T("RegexExtract.ExportFilter"),
            FilterIndex = 1,
            DefaultExt = "csv",
            OverwritePrompt = true
        };

        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // TSV is chosen by the second filter entry or by a .tsv extension typed in the file name;
        // everything else is written with commas.
        bool tsv = dlg.FilterIndex == 2 || Path.GetExtension(dlg.FileName).Equals(".tsv", StringComparison.OrdinalIgnoreCase);
        char sep = tsv ? '\t' : ',';

        // Starting an export cancels a running preview and takes over _cts, so that preview's
        // results are dropped.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;

        _btnExtract.Enabled = false;
        _btnExport.Enabled = false;
        _btnClip.Enabled = false;
        _btnStop.Enabled = true;
        _statusLabel.Text = Lang.T("RegexExtract.StatusExporting");

        // 捕获所需数据后再离开 UI 线程
        var doc = _doc;
        var rx = _lastRegex;
        var headers = _headers;
        // The line-number column follows the header built at extract time, not the current checkbox.
        bool includeLineNum = headers.Length > BuildHeaders(rx, false).Length;
        // Progress is created on the UI thread, so its callback runs there and may set the label
        // directly.
        var progress = new Progress<long>(n =>
        {
            if (!IsDisposed) _statusLabel.Text = Lang.T("RegexExtract.StatusExportProgress", n);
        });

        try
        {
            await Task.Run(() =>
            {
                // Passing false for append overwrites an existing file, and Encoding.UTF8 writes a
                // byte-order mark at its start.
                using var sw = new StreamWriter(dlg.FileName, false, Encoding.UTF8);
                ScanExport(doc, rx, includeLineNum, _selStart, _selEnd, headers, sep, sw, progress, ct);
            }, ct);

            if (!IsDisposed)
                _statusLabel.Text = Lang.T("RegexExtract.StatusExportDone", dlg.FileName);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            if (!IsDisposed)
                MessageBox.Show(this, ex.Message, Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Buttons are restored only if no newer operation has replaced _cts, and Export and
            // Copy still depend on the preview rows.
            if (!IsDisposed && ct == _cts?.Token)
            {
                _btnExtract.Enabled = true;
                _btnExport.Enabled = _rows.Count > 0;
                _btnClip.Enabled = _rows.Count > 0;
                _btnStop.Enabled = false;
            }
        }
    }

    private void OnCopyClipboard(object? sender, EventArgs e)
    {
        // Copying uses the preview rows only, never a full scan.
        if (_rows.Count == 0 || _headers.Length == 0) return;

        var sb = new StringBuilder();
        // Values are joined with tabs as they are, without the quoting used for export.
        sb.AppendLine(string.Join("\t", _headers));
        foreach (string[] row in _rows)
            sb.AppendLine(string.Join("\t", row));

        ClipboardHelper.SetText(sb.ToString());
    }
}
