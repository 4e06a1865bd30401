using LargeFileViewer.Core;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Modeless grep over the files of a folder through MultiFileGrepEngine. Hits are listed as they
/// arrive; double-clicking one hands its path and byte offset to onJump.
/// </summary>
public class MultiFileGrepDialog : Form
{
    private readonly Action<string, long> _onJump;
    private readonly Action<string> _addHistory;
    private readonly TextBox _folderBox;
    private readonly TextBox _filterBox;
    private readonly ComboBox _patternBox;
    private readonly CheckBox _chkRegex;
    private readonly CheckBox _chkCase;
    private readonly CheckBox _chkSubdirs;
    private readonly Button _btnSearch;
    private readonly Button _btnStop;
    private readonly ListView _list;
    private readonly Label _statusLabel;
    private CancellationTokenSource? _cts;

    public MultiFileGrepDialog(string directory, Action<string, long> onJump, List<string> history, Action<string> addHistory)
    {
        _onJump = onJump;
        _addHistory = addHistory;

        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("MultiGrep.Title");
        Size = new Size(760, 540);
        MinimumSize = new Size(480, 360);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = true;

        _folderBox = new TextBox { Text = directory };
        var btnBrowse = new Button { Text = Lang.T("MultiGrep.Browse") };
        btnBrowse.Click += (_, _) =>
        {
            using var fbd = new FolderBrowserDialog { SelectedPath = _folderBox.Text };
            if (fbd.ShowDialog(this) == DialogResult.OK) _folderBox.Text = fbd.SelectedPath;
        };
        _filterBox = new TextBox { Text = "*.*" };
        _patternBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 20 };
        foreach (var item in history) _patternBox.Items.Add(item);
        _patternBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            StartSearch();
        };
        _btnSearch = new Button { Text = Lang.T("Common.Search") };
        _btnStop = new Button { Text = Lang.T("Aggregate.BtnStop"), Enabled = false };
        _btnSearch.Click += (_, _) => StartSearch();
        _btnStop.Click += (_, _) => _cts?.Cancel();

        _chkRegex = new CheckBox { Text = Lang.T("MultiGrep.Regex"), AutoSize = true };
        _chkCase = new CheckBox { Text = Lang.T("MultiGrep.CaseSensitive"), AutoSize = true };
        _chkSubdirs = new CheckBox { Text = Lang.T("MultiGrep.Subfolders"), AutoSize = true, Checked = true };
        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = Padding.Empty };
        options.Controls.AddRange(new Control[] { _chkRegex, _chkCase, _chkSubdirs });

        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 4, Padding = new Padding(8, 8, 8, 4) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        AddRow(top, 0, Lang.T("MultiGrep.Folder"), DialogLayoutHelper.CreateInputPanel(this, _folderBox, btnBrowse));
        AddRow(top, 1, Lang.T("MultiGrep.FilePattern"), DialogLayoutHelper.CreateInputPanel(this, _filterBox));
        AddRow(top, 2, Lang.T("MultiGrep.Pattern"), DialogLayoutHelper.CreateInputPanel(this, _patternBox, _btnSearch, _btnStop));
        top.Controls.Add(new Label(), 0, 3);
        top.Controls.Add(options, 1, 3);

        _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        _list.Columns.Add(Lang.T("MultiGrep.ColFile"), 220);
        _list.Columns.Add(Lang.T("MultiGrep.ColLine"), 70, HorizontalAlignment.Right);
        _list.Columns.Add(Lang.T("MultiGrep.ColText"), 440);
        _list.DoubleClick += (_, _) =>
        {
            if (_list.SelectedItems.Count == 1 && _list.SelectedItems[0].Tag is (string path, long offset))
                _onJump(path, offset);
        };

        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = DialogLayoutHelper.Dpi(this, 24),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
            ForeColor = SystemColors.GrayText,
        };

        Controls.Add(_list);
        Controls.Add(top);
        Controls.Add(_statusLabel);
        FormClosed += (_, _) => _cts?.Cancel();
    }

    private static void AddRow(TableLayoutPanel panel, int row, string caption, Control input)
    {
        panel.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleRight }, 0, row);
        panel.Controls.Add(input, 1, row);
    }

    private async void StartSearch()
    {
        var pattern = _patternBox.Text;
        var folder = _folderBox.Text.Trim();
        if (string.IsNullOrEmpty(pattern) || !Directory.Exists(folder)) return;
        _addHistory(pattern);

        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        _list.Items.Clear();
        _btnSearch.Enabled = false;
        _btnStop.Enabled = true;
        int hits = 0;
        // Both Progress instances are created here, so their callbacks run on the UI thread; the
        // engine calls onFileResult from worker threads.
        var onHit = new Progress<GrepFileResult>(r =>
        {
            if (IsDisposed || cts.IsCancellationRequested) return;
            foreach (var m in r.Matches)
            {
                var item = new ListViewItem(Path.GetFileName(r.FilePath)) { Tag = (r.FilePath, m.ByteOffset) };
                item.SubItems.Add(m.LineNumber.ToString("N0"));
                item.SubItems.Add(m.LineText);
                _list.Items.Add(item);
                hits++;
            }
        });
        var progress = new Progress<(int Done, int Total)>(p =>
        {
            if (!IsDisposed) _statusLabel.Text = Lang.T("MultiGrep.Progress", p.Done, p.Total, $"{hits:N0}");
        });

        try
        {
            await MultiFileGrepEngine.SearchAsync(folder, _filterBox.Text, _chkSubdirs.Checked, pattern,
                _chkRegex.Checked, _chkCase.Checked, r => ((IProgress<GrepFileResult>)onHit).Report(r), progress, cts.Token);
            if (!IsDisposed)
                _statusLabel.Text = hits > 0 ? Lang.T("MultiGrep.HitCount", $"{hits:N0}") : Lang.T("MultiGrep.NoHits");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!IsDisposed) _statusLabel.Text = ex.Message;
        }
        finally
        {
            if (!IsDisposed && _cts == cts)
            {
                _btnSearch.Enabled = true;
                _btnStop.Enabled = false;
            }
        }
    }
}
