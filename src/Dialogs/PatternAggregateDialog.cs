/*
 * Lets the user count how often each distinct match of a pattern occurs in the open file, or in a
 * line range of it, and shows the totals in a sortable grid. OnScan validates the pattern, builds
 * an optional Regex and runs the static Scan on a worker thread. Scan reads the file through
 * EnumerateLines and groups matching lines by key into Entry records. The resulting list lives in
 * _results, and the grid rows are always rebuilt in that list's order, so a grid row index doubles
 * as an index into _results for double-click and export. The CancellationTokenSource in _cts is
 * shared by the Stop button, form closing and any newer scan.
 */
using System.Text;
using System.Text.RegularExpressions;
using LargeFileViewer.Core;
using LargeFileViewer.Controls;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>Scans the file for a pattern and aggregates every occurring match
/// (regex groups when present, otherwise the matched text) with its count.</summary>
public sealed class PatternAggregateDialog : Form
{
    /// <summary>
    /// Cap on stored lines per entry; because Count is the size of the stored list, a key matched
    /// more often than this still shows exactly 100,000.
    /// </summary>
    private const int MaxLinesPerEntry = 100_000;

    private readonly LargeFileDocument _doc;
    private readonly Action<long> _onJump;
    private readonly Action<List<FilterView.FilterLine>>? _onSendToFilter;
    private readonly Action<string>? _onAddHistory;
    /// <summary>
    /// Zero-based, inclusive line numbers of a selection; when _selStart is set, _selEnd is assumed
    /// set too, because both the range label and Scan dereference it with the null-forgiving
    /// operator.
    /// </summary>
    private readonly long? _selStart;
    private readonly long? _selEnd;

    private readonly ComboBox _patternBox;
    private readonly CheckBox _chkRegex;
    private readonly CheckBox _chkCase;
    private readonly Button _btnScan;
    private readonly Button _btnStop;
    private readonly Button _btnExport;
    private readonly DataGridView _grid;
    private readonly Label _statusLabel;

    private CancellationTokenSource? _cts;

    /// <summary>
    /// Count is the number of matches stored for the key, not the number of distinct lines: a line
    /// holding the same key twice is added twice.
    /// </summary>
    private sealed record Entry(string Value, List<FilterView.FilterLine> Lines)
    {
        public int Count => Lines.Count;
        /// <summary>
        /// Byte offset of the first stored line, used as the jump target; the zero fallback is not
        /// reached by Scan, which creates a list only together with its first line.
        /// </summary>
        public long FirstOffset => Lines.Count > 0 ? Lines[0].Offset : 0;
    }

    private List<Entry> _results = new();
    /// <summary>
    /// The initial column 1 (Count) and descending order match the order Scan returns, so the glyph
    /// set by ApplySort agrees with the first result list.
    /// </summary>
    private int _sortCol = 1;
    private SortOrder _sortOrder = SortOrder.Descending;

    public PatternAggregateDialog(LargeFileDocument doc, Action<long> onJump,
        Action<List<FilterView.FilterLine>>? onSendToFilter = null,
        long? selStart = null, long? selEnd = null,
        IReadOnlyList<string>? history = null,
        Action<string>? onAddHistory = null)
    {
        _doc = doc;
        _onJump = onJump;
        _onSendToFilter = onSendToFilter;
        _onAddHistory = onAddHistory;
        _selStart = selStart;
        _selEnd = selEnd;

        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("Aggregate.Title");
        Size = new Size(560, 520);
        MinimumSize = new Size(400, 360);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        ShowInTaskbar = true;

        _patternBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 20 };
        DialogLayoutHelper.ConfigureInput(this, _patternBox);
        PopulatePatternHistory(history);

        _btnScan = new Button { Text = Lang.T("Aggregate.BtnScan") };
        _btnStop = new Button { Text = Lang.T("Aggregate.BtnStop"), Enabled = false };
        _btnExport = new Button { Text = Lang.T("Aggregate.BtnExport"), Enabled = false };

        _chkRegex = new CheckBox { Text = Lang.T("MultiGrep.Regex"), AutoSize = true };
        _chkCase = new CheckBox { Text = Lang.T("MultiGrep.CaseSensitive"), AutoSize = true };

        DialogLayoutHelper.ConfigureButton(this, _btnScan);
        DialogLayoutHelper.ConfigureButton(this, _btnStop);
        DialogLayoutHelper.ConfigureButton(this, _btnExport, DialogLayoutHelper.WideButtonWidth);

        _btnScan.Click += OnScan;
        _btnStop.Click += (_, _) => _cts?.Cancel();
        _btnExport.Click += OnExport;

        _patternBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Marks the Enter key handled so the combo box does not act on it as well, then
                // starts a scan as if Scan were clicked.
                e.SuppressKeyPress = true;
                OnScan(null, EventArgs.Empty);
            }
        };

        var rangeHint = selStart is null
            ? new Label
            {
                Text = Lang.T("Aggregate.WholeFile"),
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(8, 3, 0, 3),
            }
            : new Label
            {
                Text = Lang.T("Aggregate.RangeHint", selStart.Value + 1, selEnd!.Value + 1),
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(8, 3, 0, 3),
            };

        var topPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(8, 8, 8, 4),
            RowCount = 3,
        };
        topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        topPanel.Controls.Add(new Label
        {
            Text = Lang.T("Aggregate.Pattern"),
            TextAlign = ContentAlignment.MiddleRight,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 4, 0),
        }, 0, 0);
        topPanel.Controls.Add(DialogLayoutHelper.CreateInputPanel(
            this, _patternBox, _btnScan, _btnStop), 1, 0);
        var optionsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Margin = Padding.Empty,
        };
        optionsPanel.Controls.AddRange(new Control[] { _chkRegex, _chkCase, rangeHint });
        topPanel.Controls.Add(new Label(), 0, 1);
        topPanel.Controls.Add(optionsPanel, 1, 1);

        var buttonBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = Padding.Empty,
        };
        buttonBar.Controls.Add(_btnExport);
        topPanel.Controls.Add(new Label(), 0, 2);
        topPanel.Controls.Add(buttonBar, 1, 2);

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None,
        };
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = Lang.T("Aggregate.ColValue"),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            SortMode = DataGridViewColumnSortMode.Automatic,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = Lang.T("Aggregate.ColCount"),
            Width = 90,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight },
            SortMode = DataGridViewColumnSortMode.Automatic,
        });
        _grid.CellDoubleClick += OnGridDoubleClick;
        _grid.ColumnHeaderMouseClick += OnGridSort;

        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = Dpi(24),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
            Text = Lang.T("Aggregate.StatusReady"),
            ForeColor = SystemColors.GrayText,
        };

        var filterNote = new Label
        {
            Text = Lang.T("Aggregate.FilterLimitHint", $"{MaxLinesPerEntry:N0}"),
            Dock = DockStyle.Bottom,
            Height = Dpi(22),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
            ForeColor = SystemColors.GrayText,
            Font = new Font(Font.FontFamily, Font.Size * 0.85f),
        };

        // Docking is laid out in reverse order of addition, so the grid, added first, fills what
        // remains after the top panel and the two bottom labels; filterNote, added last, sits at
        // the very bottom, below the status label.
        Controls.Add(_grid);
        Controls.Add(topPanel);
        Controls.Add(_statusLabel);
        Controls.Add(filterNote);
        // Cancelling on close stops a running scan, whose continuation then skips all UI updates
        // because the form is disposed.
        FormClosed += (_, _) => _cts?.Cancel();

        _patternBox.Focus();
    }

    private void PopulatePatternHistory(IReadOnlyList<string>? history)
    {
        if (history is null)
            return;
        foreach (var item in history)
            _patternBox.Items.Add(item);
    }

    /// <summary>
    /// Moves the pattern to the top of the history list, with ordinal duplicates removed, and also
    /// passes it to the owner's callback.
    /// </summary>
    private void RememberPattern(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return;
        _onAddHistory?.Invoke(pattern);
        var current = _patternBox.Text;
        _patternBox.BeginUpdate();
        try
        {
            for (var i = _patternBox.Items.Count - 1; i >= 0; i--)
            {
                if (string.Equals(_patternBox.Items[i]?.ToString(), pattern, StringComparison.Ordinal))
                    _patternBox.Items.RemoveAt(i);
            }
            _patternBox.Items.Insert(0, pattern);
        }
        finally
        {
            _patternBox.EndUpdate();
        }
        // Restores the typed text, because removing and inserting items can change what the edit
        // box displays.
        _patternBox.Text = current;
    }

    private int Dpi(int value) => DialogLayoutHelper.Dpi(this, value);

    private async void OnScan(object? sender, EventArgs e)
    {
        var pattern = _patternBox.Text.Trim();
        if (string.IsNullOrEmpty(pattern))
        {
            MessageBox.Show(this, Lang.T("Aggregate.NoPattern"), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Regex? rx = null;
        if (_chkRegex.Checked)
        {
            try
            {
                // Compiled trades a slower build for faster matching, which pays off when the
                // regex runs against every line of a large file.
                var opts = RegexOptions.Compiled;
                if (!_chkCase.Checked) opts |= RegexOptions.IgnoreCase;
                rx = new Regex(pattern, opts);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Lang.T("MultiGrep.InvalidRegex", ex.Message), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // Only a non-empty pattern that also compiled as a regex, when regex mode is on, reaches
        // the history.
        RememberPattern(pattern);

        // Cancels any scan still running before a new one starts. The old scan's continuation
        // still runs its own finally block, but leaves the dialog alone once it is no longer current.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        _grid.Rows.Clear();
        // Clearing _results up front means a scan that is stopped or fails ends with an empty grid
        // rather than stale counts.
        _results.Clear();
        _btnScan.Enabled = false;
        _btnStop.Enabled = true;
        _btnExport.Enabled = false;
        _statusLabel.Text = Lang.T("Aggregate.StatusScanning");
        _statusLabel.ForeColor = SystemColors.GrayText;

        // Progress created here posts its callback to the UI thread; the IsDisposed check covers
        // reports that arrive after the dialog has closed.
        var progress = new Progress<long>(lines =>
        {
            if (!IsDisposed)
                _statusLabel.Text = Lang.T("Aggregate.StatusProgress", lines);
        });

        try
        {
            // Passing ct to Task.Run makes a cancellation raised before the work starts surface as
            // OperationCanceledException as well.
            var found = await Task.Run(() => Scan(_doc, pattern, rx, _selStart, _selEnd, progress, ct), ct);
            // A newer scan replaces _cts, so a finished scan whose token is no longer current
            // discards its result instead of overwriting the newer one.
            if (ct == _cts?.Token)
                _results = found;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!IsDisposed && ct == _cts?.Token)
                _statusLabel.Text = ex.Message;
        }
        finally
        {
            // Stop keeps the token current, so a stopped scan still resets the buttons here and
            // reports no result.
            if (!IsDisposed && ct == _cts?.Token)
            {
                _btnScan.Enabled = true;
                _btnStop.Enabled = false;
                _btnExport.Enabled = _results.Count > 0;
                PopulateGrid(_results);
                _statusLabel.ForeColor = _results.Count > 0
                    ? SystemColors.ControlText
                    : SystemColors.GrayText;
                _statusLabel.Text = _results.Count > 0
                    ? Lang.T("Aggregate.StatusDone", _results.Count, _results.Sum(r => r.Count))
                    : Lang.T("Aggregate.StatusNoResult");
            }
        }
    }

    /// <summary>
    /// Builds a dictionary from match key to the lines containing it, then returns the entries
    /// ordered by count, highest first.
    /// </summary>
    private static List<Entry> Scan(LargeFileDocument doc, string rawPattern, Regex? rx,
        long? selStart, long? selEnd, IProgress<long> progress, CancellationToken ct)
    {
        // Ordinal keys keep "Foo" and "foo" as separate entries even when the regex ignores case.
        var map = new Dictionary<string, List<FilterView.FilterLine>>(StringComparer.Ordinal);
        // Group 0 is the whole match, so more than one group number means the pattern has at least
        // one capturing or named group.
        var hasGroup = rx is not null && rx.GetGroupNumbers().Length > 1;
        long checkEvery = 10_000;

        using var fs = new FileStream(doc.FilePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, bufferSize: 65536, FileOptions.SequentialScan);
        long processed = 0;
        // The whole file is read even when a range is set; lines outside it are skipped before
        // matching and are not counted as processed.
        foreach (var (lineNo, pos, text) in EnumerateLines(fs, doc.Encoding))
        {
            ct.ThrowIfCancellationRequested();
            if (selStart is not null && (lineNo < selStart.Value || lineNo > selEnd!.Value))
                continue;
            IEnumerable<string> matchesOnLine;
            if (rx is not null)
            {
                var ms = rx.Matches(text);
                if (ms.Count == 0)
                {
                    processed++;
                    continue;
                }
                // With a group, the key is group 1 when it took part in the match, otherwise the
                // whole match; for "a=1 a=2", the pattern a=(\d) gives keys "1" and "2", while
                // a=\d gives "a=1" and "a=2".
                matchesOnLine = ms.Cast<Match>().Select(m =>
                    hasGroup && m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value);
            }
            else
            {
                // Plain text search is an ordinal, case-insensitive substring test, so all
                // matching lines fall under the single key equal to the typed pattern.
                if (text.IndexOf(rawPattern, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    processed++;
                    continue;
                }
                matchesOnLine = new[] { rawPattern };
            }

            foreach (var key in matchesOnLine)
            {
                if (!map.TryGetValue(key, out var list))
                {
                    list = new List<FilterView.FilterLine>();
                    map[key] = list;
                }
                // Past the cap, matches for that key are dropped silently, which bounds the memory
                // held per key.
                if (list.Count < MaxLinesPerEntry)
                    list.Add(new FilterView.FilterLine(lineNo, pos, text));
            }

            processed++;
            // Progress is raised after every 10,000 processed lines and reports the absolute
            // one-based line reached, not the processed count.
            if (processed >= checkEvery)
            {
                progress.Report(lineNo + 1);
                checkEvery += 10_000;
            }
        }

        // Sorting by count descending here matches the default sort column and direction of the
        // grid.
        return map.Select(kv => new Entry(kv.Key, kv.Value))
            .OrderByDescending(e => e.Count)
            .ToList();
    }

    /// <summary>
    /// Splits raw bytes on LF, CR or CRLF and yields each line's zero-based number, the byte offset
    /// where it starts, and its text decoded without the terminator.
    /// </summary>
    private static IEnumerable<(long Line, long Offset, string Text)> EnumerateLines(FileStream fs, Encoding enc)
    {
        long line = 0;
        long offset = 0;
        var buf = new List<byte>(256);
        int b;
        while ((b = fs.ReadByte()) >= 0)
        {
            if (b == '\n')
            {
                yield return (line, offset, enc.GetString(buf.ToArray()));
                offset = fs.Position;
                line++;
                buf.Clear();
            }
            else if (b == '\r')
            {
                // After a CR, the next byte is read ahead and pushed back unless it is LF, so a
                // CRLF pair ends one line, not two. For "ab\r\ncd" this yields (0, 0, "ab") and
                // (1, 4, "cd"), and for "ab\rcd" it yields (0, 0, "ab") and (1, 3, "cd").
                var next = fs.ReadByte();
                if (next >= 0 && next != '\n')
                    fs.Seek(-1, SeekOrigin.Current);
                yield return (line, offset, enc.GetString(buf.ToArray()));
                offset = fs.Position;
                line++;
                buf.Clear();
            }
            else
            {
                buf.Add((byte)b);
            }
        }
        // A last line without a terminator is still yielded, while a file ending in a newline
        // produces no trailing empty line.
        if (buf.Count > 0)
            yield return (line, offset, enc.GetString(buf.ToArray()));
    }

    private void PopulateGrid(List<Entry> entries)
    {
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var r in entries)
            _grid.Rows.Add(r.Value, r.Count.ToString("N0"));
        // ApplySort only sets the header glyphs; the row order comes from the entries list itself.
        ApplySort();
        _grid.ResumeLayout();
    }

    private void OnGridSort(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // Clicking the current column flips its direction, while clicking a new column starts it
        // descending.
        if (e.ColumnIndex == _sortCol)
            _sortOrder = _sortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
        else
        {
            _sortCol = e.ColumnIndex;
            _sortOrder = SortOrder.Descending;
        }

        // Re-sorting _results itself and rebuilding the rows keeps grid row indexes aligned with
        // _results; the Value column compares ordinally, ignoring case.
        _results = _sortCol == 1
            ? (_sortOrder == SortOrder.Descending
                ? _results.OrderByDescending(r => r.Count).ToList()
                : _results.OrderBy(r => r.Count).ToList())
            : (_sortOrder == SortOrder.Descending
                ? _results.OrderByDescending(r => r.Value, StringComparer.OrdinalIgnoreCase).ToList()
                : _results.OrderBy(r => r.Value, StringComparer.OrdinalIgnoreCase).ToList());
        PopulateGrid(_results);
    }

    private void ApplySort()
    {
        foreach (DataGridViewColumn col in _grid.Columns)
            col.HeaderCell.SortGlyphDirection = SortOrder.None;
        if (_sortCol < _grid.Columns.Count)
            _grid.Columns[_sortCol].HeaderCell.SortGlyphDirection = _sortOrder;
    }

    private void OnGridDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Clicking the header row gives a row index of -1, which is rejected here together with
        // any index past the result list.
        if (e.RowIndex < 0 || e.RowIndex >= _results.Count)
            return;
        var entry = _results[e.RowIndex];
        // The stored lines, at most MaxLinesPerEntry of them, go to the filter view if the owner
        // supplied a callback; the editor then jumps to the first match's byte offset.
        _onSendToFilter?.Invoke(entry.Lines);
        _onJump(entry.FirstOffset);
    }

    private void OnExport(object? sender, EventArgs e)
    {
        if (_results.Count == 0)
            return;
        using var sfd = new SaveFileDialog
        {
            Title = Lang.T("Aggregate.ExportTitle"),
            Filter = Lang.T("Aggregate.ExportFilter"),
            FilterIndex = 2,
            DefaultExt = "csv",
            OverwritePrompt = true,
        };
        if (sfd.ShowDialog(this) != DialogResult.OK)
            return;

        // CSV is used when the second filter entry is selected or the chosen name ends in .csv;
        // any other choice writes tab-separated text.
        var csv = sfd.FilterIndex == 2 || Path.GetExtension(sfd.FileName)
            .Equals(".csv", StringComparison.OrdinalIgnoreCase);
        try
        {
            // Encoding.UTF8 makes the writer emit a byte order mark at the start of the file.
            using var w = new StreamWriter(sfd.FileName, append: false, Encoding.UTF8);
            if (csv)
            {
                w.WriteLine(Lang.T("Aggregate.ExportCsvHeader"));
                foreach (var r in _results)
                    w.WriteLine($"\"{r.Value.Replace("\"", "\"\"")}\",{r.Count}");
            }
            else
            {
                foreach (var r in _results)
                    w.WriteLine($"{r.Value}\t{r.Count}");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Lang.T("Common.Error"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
