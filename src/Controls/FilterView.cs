/*
 * Shows a searchable panel of the lines in the open document that match a pattern, plus toolbar
 * actions on those lines (copy, export, bookmark, presets, search history and AI helpers). A
 * search starts in RunGrep or RunColumnFilter. Each one reads the file on a BackgroundWorker in 8
 * MB chunks and joins line fragments across chunk edges. It then reports snapshot copies of its
 * hit list back to the UI thread, where they replace _lines. The list panel is custom-drawn from
 * _lines, _firstVisible and _selectedIndex, and the scroll bar is kept in step with them. The
 * _searchGeneration counter is shared between the UI and worker threads, and every new run, stop
 * or document change bumps it so events from older runs are ignored.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using LargeFileViewer.Core;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls;

/// <summary>Grep panel that streams the active document and lists the matching lines.</summary>
public sealed class FilterView : UserControl
{
    /// <summary>
    /// Fixed pixel width of the middle column, which shows the file's own line number between the
    /// hit-index column and the line text.
    /// </summary>
    private const int LineNumWidth = 72;
    /// <summary>
    /// Horizontal inset in pixels used inside each drawn column; the index column loses it on both
    /// sides, and the text starts this far past its divider.
    /// </summary>
    private const int LeftPadding = 4;
    private const int TopPadding = 2;

    private readonly Panel _toolbar = new();
    private readonly ComboBox _inputBox = new();
    private readonly Button _runButton = new();
    private readonly CheckBox _regexCheck = new();
    private readonly CheckBox _caseCheck = new();
    private readonly Label _countLabel = new();
    private readonly Button _copyButton = new();
    private readonly Button _exportButton = new();
    private readonly Button _bookmarkAllButton = new();
    private readonly Button _presetButton = new();
    private readonly Button _excludeToggle = new();
    private readonly Panel _excludeBar = new();
    private readonly TextBox _excludeBox = new();
    private readonly CheckBox _excludeRegexCheck = new();
    private readonly Button _aiMenuButton = new();
    private readonly ContextMenuStrip _aiContextMenu = new();
    private readonly Panel _listPanel = new();
    private readonly VScrollBar _vScrollBar = new();

    /// <summary>
    /// The document being searched; while it is null both search methods return at once and the
    /// empty list shows the no-file message.
    /// </summary>
    private LargeFileDocument? _document;
    /// <summary>
    /// Hits currently on screen. Progress snapshots and SetResults replace this list whole rather
    /// than appending, so the worker thread keeps its own list and never writes into the one being
    /// painted.
    /// </summary>
    private List<FilterLine> _lines = new();
    /// <summary>
    /// Index in _lines of the top drawn row, kept between 0 and Count minus the visible row count
    /// by ScrollRows, HandleScroll and UpdateScrollBar.
    /// </summary>
    private int _firstVisible;
    /// <summary>
    /// Index in _lines of the highlighted row, or -1 when nothing is selected; every new search or
    /// document resets it to -1.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// Row height in pixels, set by UpdateFontMetrics; mouse Y positions and panel heights are
    /// divided by it to find rows.
    /// </summary>
    private int _lineHeight;
    private int _charWidth;
    /// <summary>
    /// Set while UpdateScrollBar writes Maximum and Value, so HandleScroll returns early and the
    /// list is not moved by its own scroll bar updates.
    /// </summary>
    private bool _updatingScroll;
    /// <summary>
    /// Worker of the latest search; while it is busy a new run request is handled as a stop
    /// instead.
    /// </summary>
    private BackgroundWorker? _worker;
    /// <summary>
    /// Run counter read by the worker threads and the worker callbacks. Each run captures its own
    /// value; once this field moves on, that run's loop cancels itself and its progress and
    /// completion events are dropped.
    /// </summary>
    private int _searchGeneration;
    /// <summary>
    /// Source of the AI switch, search history and grep presets; until SetAppSettings is called,
    /// those features either do nothing or report AI as disabled.
    /// </summary>
    private AppSettings? _appSettings;
    /// <summary>
    /// Separate cancellation sources for the two AI actions; starting an action cancels that
    /// action's previous request before a new source is made.
    /// </summary>
    private System.Threading.CancellationTokenSource? _aiCts;
    private System.Threading.CancellationTokenSource? _explainCts;

    /// <summary>
    /// Carries the byte offset and zero-based line number of a chosen hit; a completed grep also
    /// raises it with (-1, -1), a pair no row can produce because offsets and line numbers here are
    /// never negative.
    /// </summary>
    public event EventHandler<(long Offset, long LineNumber)>? JumpRequested;
    /// <summary>
    /// Percent is 0 to 99 while a grep runs, 100 with Done on success, and 0 with a zero count and
    /// Done when the run is cancelled or fails.
    /// </summary>
    public event EventHandler<(int Percent, int HitCount, bool Done)>? GrepProgress;
    public event EventHandler<IReadOnlyList<FilterLine>>? BookmarkAllRequested;
    public event EventHandler? ResultsChanged;
    public event EventHandler<string>? SearchHistoryAdded;
    /// <summary>
    /// Raised just before each grep starts with the settings it will use; the tuple holds case
    /// sensitivity, the inverse of the ignoreCase flag the search itself uses.
    /// </summary>
    public event EventHandler<(string Pattern, bool IsRegex, bool CaseSensitive, string ExcludePattern, bool ExcludeIsRegex)>? FilterRunRequested;

    public FilterView()
    {
        // Scales a 96-DPI pixel size to the control's DPI; for example at 144 DPI, DpiScale(200)
        // gives 300.
        int DpiScale(int px) => (int)Math.Round(px * (this.DeviceDpi / 96f));

        DoubleBuffered = true;
        // A monospaced font keeps the single "W" measured in UpdateFontMetrics valid as the width
        // of every character in the list.
        Font = new Font("Consolas", 10.0f);

        _toolbar.Dock = DockStyle.Top;
        _toolbar.Padding = new Padding(4, 3, 4, 3);
        _toolbar.Font = SystemFonts.MessageBoxFont;

        _inputBox.DropDownStyle = ComboBoxStyle.DropDown;
        _inputBox.MaxDropDownItems = 20;
        _inputBox.Width = DpiScale(200);
        _inputBox.Dock = DockStyle.Fill;
        _inputBox.Font = SystemFonts.MessageBoxFont;
        _inputBox.ToolTip(this, Lang.T("Filter.Placeholder"));
        // Enter in the pattern box runs the grep; marking it handled stops the combo box from
        // acting on the key itself.
        _inputBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; RunGrep(); } };

        _runButton.Text = Lang.T("Filter.Run");
        _runButton.Dock = DockStyle.Right;
        _runButton.AutoSize = true;
        _runButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _runButton.Padding = new Padding(6, 1, 6, 1);
        _runButton.Font = SystemFonts.MessageBoxFont;
        _runButton.Click += (_, _) => RunGrep();

        _regexCheck.Text = ".*";
        _regexCheck.AutoSize = true;
        _regexCheck.Dock = DockStyle.Right;
        _regexCheck.TextAlign = ContentAlignment.MiddleCenter;
        _regexCheck.Padding = new Padding(2, 1, 2, 1);
        _regexCheck.Font = SystemFonts.MessageBoxFont;
        _regexCheck.ToolTip(this, Lang.T("Filter.Regex.Tooltip"));

        _caseCheck.Text = "Aa";
        _caseCheck.AutoSize = true;
        _caseCheck.Dock = DockStyle.Right;
        _caseCheck.TextAlign = ContentAlignment.MiddleCenter;
        _caseCheck.Padding = new Padding(2, 1, 2, 1);
        _caseCheck.Font = SystemFonts.MessageBoxFont;
        _caseCheck.ToolTip(this, Lang.T("Filter.Case.Tooltip"));

        _countLabel.Text = Lang.T("Filter.HitCount", 0);
        _countLabel.Dock = DockStyle.Right;
        _countLabel.AutoSize = true;
        _countLabel.TextAlign = ContentAlignment.MiddleCenter;
        _countLabel.ForeColor = SystemColors.GrayText;
        _countLabel.Padding = new Padding(4, 1, 4, 1);
        _countLabel.Font = SystemFonts.MessageBoxFont;

        _copyButton.Text = Lang.T("Filter.Copy");
        _copyButton.Dock = DockStyle.Right;
        _copyButton.AutoSize = true;
        _copyButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _copyButton.Padding = new Padding(6, 1, 6, 1);
        _copyButton.Font = SystemFonts.MessageBoxFont;
        _copyButton.Click += (_, _) => CopyResults();

        _exportButton.Text = Lang.T("Filter.Export");
        _exportButton.Dock = DockStyle.Right;
        _exportButton.AutoSize = true;
        _exportButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _exportButton.Padding = new Padding(6, 1, 6, 1);
        _exportButton.Font = SystemFonts.MessageBoxFont;
        _exportButton.ToolTip(this, Lang.T("Filter.Export.Tooltip"));
        _exportButton.Click += (_, _) => ExportResults();

        _bookmarkAllButton.Text = Lang.T("Filter.BookmarkAll");
        _bookmarkAllButton.Dock = DockStyle.Right;
        _bookmarkAllButton.AutoSize = true;
        _bookmarkAllButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _bookmarkAllButton.Padding = new Padding(6, 1, 6, 1);
        _bookmarkAllButton.Font = SystemFonts.MessageBoxFont;
        _bookmarkAllButton.ToolTip(this, Lang.T("Filter.BookmarkAll.Tooltip"));
        // The live _lines list is handed to subscribers, and only when there is at least one hit.
        _bookmarkAllButton.Click += (_, _) =>
        {
            if (_lines.Count > 0) BookmarkAllRequested?.Invoke(this, _lines);
        };

        _presetButton.Text = "☆";
        _presetButton.Dock = DockStyle.Right;
        _presetButton.AutoSize = true;
        _presetButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _presetButton.Padding = new Padding(6, 1, 6, 1);
        _presetButton.Font = SystemFonts.MessageBoxFont;
        _presetButton.ToolTip(this, Lang.T("Filter.Preset.Tooltip"));
        _presetButton.Click += ShowPresetMenu;

        _excludeToggle.Text = Lang.T("Filter.Not");
        _excludeToggle.Dock = DockStyle.Right;
        _excludeToggle.AutoSize = true;
        _excludeToggle.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _excludeToggle.Padding = new Padding(6, 1, 6, 1);
        _excludeToggle.Font = SystemFonts.MessageBoxFont;
        _excludeToggle.FlatStyle = FlatStyle.Flat;
        _excludeToggle.ToolTip(this, Lang.T("Filter.Exclude.Tooltip"));
        // The button's border color shows whether the exclude bar is open: blue when visible, the
        // dark control color when hidden.
        _excludeToggle.Click += (_, _) =>
        {
            _excludeBar.Visible = !_excludeBar.Visible;
            _excludeToggle.FlatAppearance.BorderColor = _excludeBar.Visible ? Color.CornflowerBlue : SystemColors.ControlDark;
        };
        _excludeToggle.FlatAppearance.BorderColor = SystemColors.ControlDark;

        _excludeBox.PlaceholderText = Lang.T("Filter.Exclude.Placeholder");
        _excludeBox.Dock = DockStyle.Fill;
        _excludeBox.Font = SystemFonts.MessageBoxFont;
        _excludeBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; RunGrep(); } };

        _excludeRegexCheck.Text = ".*";
        _excludeRegexCheck.AutoSize = true;
        _excludeRegexCheck.Dock = DockStyle.Right;
        _excludeRegexCheck.TextAlign = ContentAlignment.MiddleCenter;
        _excludeRegexCheck.Padding = new Padding(2, 1, 2, 1);
        _excludeRegexCheck.Font = SystemFonts.MessageBoxFont;
        _excludeRegexCheck.ToolTip(this, Lang.T("Filter.Regex.Tooltip"));

        var notLabel = new Label
        {
            Text = Lang.T("Filter.Not") + ":",
            Dock = DockStyle.Left,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(4, 0, 4, 0),
            Font = SystemFonts.MessageBoxFont
        };

        // Starts hidden; because it is added to Controls before the toolbar, it docks at the top
        // just under the toolbar when shown.
        _excludeBar.Dock = DockStyle.Top;
        _excludeBar.Visible = false;
        _excludeBar.Padding = new Padding(4, 2, 4, 2);
        _excludeBar.Font = SystemFonts.MessageBoxFont;
        // The text box is added first so it fills whatever width the right-docked regex box and
        // left-docked label leave over.
        _excludeBar.Controls.Add(_excludeBox);
        _excludeBar.Controls.Add(_excludeRegexCheck);
        _excludeBar.Controls.Add(notLabel);

        var aiSmartGrepItem = new ToolStripMenuItem(Lang.T("AI.Menu.Generate"));
        aiSmartGrepItem.Click += OnAiButtonClick;
        var aiExplainRegexItem = new ToolStripMenuItem(Lang.T("AI.Menu.Explain"));
        aiExplainRegexItem.Click += OnExplainButtonClick;
        _aiContextMenu.Items.Add(aiSmartGrepItem);
        _aiContextMenu.Items.Add(aiExplainRegexItem);

        _aiMenuButton.Text = Lang.T("AI.Menu.Button");
        _aiMenuButton.Dock = DockStyle.Right;
        _aiMenuButton.AutoSize = true;
        _aiMenuButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _aiMenuButton.Padding = new Padding(6, 1, 6, 1);
        _aiMenuButton.Font = SystemFonts.MessageBoxFont;
        // The AI menu opens directly under the button, so both AI items are reached only through
        // this button.
        _aiMenuButton.Click += (_, _) => _aiContextMenu.Show(_aiMenuButton, 0, _aiMenuButton.Height);

        // WinForms docks controls from the last added to the first, so _aiMenuButton takes the far
        // right edge and the others stack leftward in reverse order of adding. _inputBox, added
        // first, fills what remains.
        _toolbar.Controls.Add(_inputBox);
        _toolbar.Controls.Add(_runButton);
        _toolbar.Controls.Add(_regexCheck);
        _toolbar.Controls.Add(_caseCheck);
        _toolbar.Controls.Add(_excludeToggle);
        _toolbar.Controls.Add(_countLabel);
        _toolbar.Controls.Add(_bookmarkAllButton);
        _toolbar.Controls.Add(_exportButton);
        _toolbar.Controls.Add(_copyButton);
        _toolbar.Controls.Add(_presetButton);
        _toolbar.Controls.Add(_aiMenuButton);

        _listPanel.Dock = DockStyle.Fill;
        _listPanel.DoubleBuffered(true);
        _vScrollBar.Dock = DockStyle.Right;
        _vScrollBar.Scroll += HandleScroll;
        _listPanel.Controls.Add(_vScrollBar);
        _listPanel.Paint += (_, e) => DrawList(e.Graphics);
        _listPanel.MouseDown += ListMouseDown;
        // Each wheel notch scrolls three rows: up when Delta is positive, down otherwise.
        _listPanel.MouseWheel += (_, e) => ScrollRows(e.Delta > 0 ? -3 : 3);
        _listPanel.KeyDown += ListKeyDown;
        // Marking Up, Down and Enter as input keys lets them reach ListKeyDown instead of being
        // used for focus movement.
        _listPanel.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Enter)
                e.IsInputKey = true;
        };

        // Added in this order so the toolbar docks topmost, the exclude bar below it, and the list
        // fills the rest.
        Controls.Add(_listPanel);
        Controls.Add(_excludeBar);
        Controls.Add(_toolbar);

        // Every toolbar control gets the tallest preferred height among the input box and three
        // buttons, so all items line up in one row.
        var btnH = Math.Max(_inputBox.PreferredHeight, Math.Max(_runButton.PreferredSize.Height, Math.Max(_copyButton.PreferredSize.Height, _exportButton.PreferredSize.Height)));
        _runButton.Height = btnH;
        _copyButton.Height = btnH;
        _exportButton.Height = btnH;
        _bookmarkAllButton.Height = btnH;
        _presetButton.Height = btnH;
        _excludeToggle.Height = btnH;
        _aiMenuButton.Height = btnH;
        _regexCheck.Height = btnH;
        _caseCheck.Height = btnH;
        _countLabel.Height = btnH;
        // The toolbar and exclude bar add a DPI-scaled 6 px to that row height to make room for
        // their padding.
        _toolbar.Height = btnH + DpiScale(6);
        _excludeBar.Height = btnH + DpiScale(6);
        _excludeBox.Height = btnH;
        _excludeRegexCheck.Height = btnH;

        // Row height and character width must exist before the first paint or click, since both
        // are used as divisors and widths.
        UpdateFontMetrics();
    }

    public int HitCount => _lines.Count;
    public IReadOnlyList<FilterLine> Lines => _lines;

    /// <summary>
    /// Asks for a plain-language request and sends it through the AI backend from settings to get a
    /// regex. A non-empty result is put in the pattern box with regex mode ticked, and the grep is
    /// run with it.
    /// </summary>
    private async void OnAiButtonClick(object? sender, EventArgs e)
    {
        if (_appSettings is not { AiEnabled: true })
        {
            MessageBox.Show(Lang.T("Filter.AI.NotEnabled"), Lang.T("Filter.AI"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // An empty or whitespace answer, including a cancelled prompt, ends the handler before any
        // UI state changes.
        var prompt = Prompt.ShowDialog(Lang.T("Filter.AI.InputPrompt"), Lang.T("Filter.AI"), FindForm());
        if (string.IsNullOrWhiteSpace(prompt)) return;
        // Disabling the single AI button blocks both AI menu items until the finally block
        // restores its text and state.
        _aiMenuButton.Enabled = false;
        var origText = _aiMenuButton.Text;
        var origCount = _countLabel.Text;
        _aiMenuButton.Text = "...";
        _countLabel.Text = Lang.T("Filter.AI.Converting");
        _countLabel.ForeColor = Color.DarkOrange;
        // Any earlier request from this action is cancelled before its source is replaced.
        _aiCts?.Cancel();
        _aiCts = new System.Threading.CancellationTokenSource();
        try
        {
            var backend = AiBackendFactory.CreateFromSettings(_appSettings);
            var ai = new AiService(backend);
            var regex = await ai.SmartGrepAsync(prompt, _aiCts.Token);
            if (!string.IsNullOrWhiteSpace(regex))
            {
                _inputBox.Text = regex;
                _regexCheck.Checked = true;
                RunGrep();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            MessageBox.Show(Lang.T("Filter.AI.Error", ex.Message), Lang.T("Filter.AI"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _aiMenuButton.Text = origText;
            _aiMenuButton.Enabled = true;
            _countLabel.Text = origCount;
            _countLabel.ForeColor = SystemColors.GrayText;
        }
    }

    /// <summary>
    /// Sends the trimmed pattern box text, whatever the regex checkbox says, with the current UI
    /// language code, and shows the returned explanation in a message box.
    /// </summary>
    private async void OnExplainButtonClick(object? sender, EventArgs e)
    {
        if (_appSettings is not { AiEnabled: true })
        {
            MessageBox.Show(Lang.T("AI.ExplainRegex.NotEnabled"), Lang.T("AI.ExplainRegex.Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var pattern = _inputBox.Text.Trim();
        if (string.IsNullOrEmpty(pattern))
        {
            MessageBox.Show(Lang.T("AI.ExplainRegex.EmptyPattern"), Lang.T("AI.ExplainRegex.Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _aiMenuButton.Enabled = false;
        var origText = _aiMenuButton.Text;
        _aiMenuButton.Text = "...";
        _explainCts?.Cancel();
        _explainCts = new System.Threading.CancellationTokenSource();
        try
        {
            var backend = AiBackendFactory.CreateFromSettings(_appSettings);
            var ai = new AiService(backend);
            var explanation = await ai.ExplainRegexAsync(pattern, Lang.CurrentCode, _explainCts.Token);
            MessageBox.Show(explanation, Lang.T("AI.ExplainRegex.Title"), MessageBoxButtons.OK, MessageBoxIcon.None);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            MessageBox.Show(Lang.T("AI.ExplainRegex.Error", ex.Message), Lang.T("AI.ExplainRegex.Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _aiMenuButton.Text = origText;
            _aiMenuButton.Enabled = true;
        }
    }

    /// <summary>
    /// Must be called before history, presets or AI can work; it also fills the pattern box's
    /// drop-down from the stored history.
    /// </summary>
    public void SetAppSettings(AppSettings settings)
    {
        _appSettings = settings;
        RefreshSearchHistory();
    }

    /// <summary>
    /// The typed text is saved first and written back after the items are rebuilt, so refreshing
    /// the drop-down list leaves the pattern in the box.
    /// </summary>
    private void RefreshSearchHistory()
    {
        var current = _inputBox.Text;
        _inputBox.BeginUpdate();
        try
        {
            _inputBox.Items.Clear();
            if (_appSettings is not null)
            {
                foreach (var item in _appSettings.SearchHistory)
                    _inputBox.Items.Add(item);
            }
        }
        finally
        {
            _inputBox.EndUpdate();
        }
        _inputBox.Text = current;
    }

    /// <summary>
    /// Whitespace-only patterns or missing settings are ignored. The event is raised only after the
    /// stored history and the drop-down list are both updated.
    /// </summary>
    private void RememberSearchHistory(string pattern)
    {
        if (_appSettings is null || string.IsNullOrWhiteSpace(pattern)) return;
        _appSettings.AddSearchHistory(pattern);
        RefreshSearchHistory();
        SearchHistoryAdded?.Invoke(this, pattern);
    }

    /// <summary>
    /// Loads a preset into the controls and searches at once. A non-empty exclude pattern opens the
    /// exclude bar, but an empty one never closes it, and the exclude regex checkbox keeps its
    /// state.
    /// </summary>
    public void ApplyPreset(GrepPreset preset)
    {
        _inputBox.Text = preset.Pattern;
        _excludeBox.Text = preset.ExcludePattern;
        _regexCheck.Checked = preset.IsRegex;
        _caseCheck.Checked = preset.CaseSensitive;
        if (!string.IsNullOrEmpty(preset.ExcludePattern))
            _excludeBar.Visible = true;
        RunGrep();
    }

    private void ShowPresetMenu(object? sender, EventArgs e)
    {
        // A new menu is built on each click so it always reflects the current preset list; the
        // preset entries and the manage entry appear only when at least one preset exists.
        var menu = new ContextMenuStrip();

        if (_appSettings?.GrepPresets.Count > 0)
        {
            foreach (var preset in _appSettings.GrepPresets)
            {
                var p = preset;
                var item = new ToolStripMenuItem(p.Name);
                item.Click += (_, _) => ApplyPreset(p);
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
        }

        var saveItem = new ToolStripMenuItem(Lang.T("Filter.Preset.Save"));
        saveItem.Click += (_, _) => SaveCurrentAsPreset();
        menu.Items.Add(saveItem);

        if (_appSettings?.GrepPresets.Count > 0)
        {
            var manageItem = new ToolStripMenuItem(Lang.T("Filter.Preset.Manage"));
            manageItem.Click += (_, _) => ManagePresets();
            menu.Items.Add(manageItem);
        }

        menu.Show(_presetButton, new Point(0, _presetButton.Height));
    }

    /// <summary>
    /// Needs settings and a non-empty trimmed pattern. A preset with the same name is removed
    /// before the new one is added, so saving under an existing name replaces it and moves it to
    /// the end. Settings are saved at once.
    /// </summary>
    private void SaveCurrentAsPreset()
    {
        if (_appSettings is null) return;
        var pattern = _inputBox.Text.Trim();
        if (string.IsNullOrEmpty(pattern)) return;

        var name = Prompt.ShowDialog(Lang.T("Filter.Preset.SavePrompt"), Lang.T("Filter.Preset.SaveTitle"));
        if (string.IsNullOrEmpty(name)) return;

        _appSettings.GrepPresets.RemoveAll(p => p.Name == name);
        _appSettings.GrepPresets.Add(new GrepPreset
        {
            Name = name,
            Pattern = pattern,
            ExcludePattern = _excludeBox.Text.Trim(),
            IsRegex = _regexCheck.Checked,
            CaseSensitive = _caseCheck.Checked,
        });
        _appSettings.Save();
    }

    private void ManagePresets()
    {
        if (_appSettings is null) return;
        var menu = new ContextMenuStrip();
        // Each item deletes its preset and saves settings when clicked. The items are built over a
        // copy of the preset list.
        foreach (var preset in _appSettings.GrepPresets.ToList())
        {
            var p = preset;
            var item = new ToolStripMenuItem($"✕  {p.Name}");
            item.Click += (_, _) =>
            {
                _appSettings.GrepPresets.Remove(p);
                _appSettings.Save();
            };
            menu.Items.Add(item);
        }
        menu.Show(_presetButton, new Point(0, _presetButton.Height));
    }

    /// <summary>
    /// Bumping the generation and cancelling the worker makes any running search stop and drop its
    /// later events. The list, selection and counter are then cleared for the new document.
    /// </summary>
    public void SetDocument(LargeFileDocument? doc)
    {
        _searchGeneration++;
        if (_worker?.IsBusy == true) _worker.CancelAsync();
        _document = doc;
        _runButton.Text = Lang.T("Filter.Run");
        _lines.Clear();
        _firstVisible = 0;
        _selectedIndex = -1;
        _countLabel.Text = Lang.T("Filter.HitCount", 0);
        _countLabel.ForeColor = SystemColors.GrayText;
        UpdateScrollBar();
        _listPanel.Invalidate();
    }

    public void SetPatternAndRun(string pattern) => SetPatternAndRun(pattern, false, false);
    /// <summary>
    /// Writes every option into the toolbar controls before calling RunGrep, which reads them back.
    /// If a search is already running, that call only stops it, and the new pattern waits for
    /// another run.
    /// </summary>
    public void SetPatternAndRun(string pattern, bool isRegex, bool caseSensitive, string excludePattern = "", bool excludeIsRegex = false)
    {
        _inputBox.Text = pattern;
        _regexCheck.Checked = isRegex;
        _caseCheck.Checked = caseSensitive;
        _excludeBox.Text = excludePattern;
        _excludeRegexCheck.Checked = excludeIsRegex;
        RunGrep();
    }

    /// <summary>Filter by a specific column (0-based index) in a delimited text file.</summary>
    public void RunColumnFilter(int colIndex, char sep, string pattern, bool isRegex, bool ignoreCase)
    {
        // Matches the pattern against a single delimited field of each line instead of the whole
        // line, and returns the full line text for each hit. It has no exclude filter and no
        // byte-level fast path.
        var doc = _document;
        if (doc is null || string.IsNullOrEmpty(pattern)) return;

        // Like RunGrep, a request during a running search only stops that search and resets the
        // button; it does not start a new one.
        if (_worker?.IsBusy == true)
        {
            _searchGeneration++;
            _worker.CancelAsync();
            _runButton.Text = Lang.T("Filter.Run");
            return;
        }

        // This run's generation; the worker loop and both callbacks compare it with
        // _searchGeneration to learn whether they are stale.
        var runGeneration = ++_searchGeneration;
        _runButton.Text = Lang.T("Filter.Stop");
        _countLabel.Text = Lang.T("Filter.Searching");
        _countLabel.ForeColor = SystemColors.GrayText;
        _lines.Clear();
        _firstVisible = 0;
        _selectedIndex = -1;
        _listPanel.Invalidate();

        _worker = new BackgroundWorker
        {
            WorkerSupportsCancellation = true,
            WorkerReportsProgress = true,
        };

        _worker.DoWork += (sender, e) =>
        {
            var results = new List<FilterLine>();
            var bw = (BackgroundWorker)sender!;

            // A pattern that is not a valid regex ends the run with an empty result, not an error.
            Regex? regex = null;
            if (isRegex)
            {
                var opts = RegexOptions.Compiled | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                try { regex = new Regex(pattern, opts); }
                catch { e.Result = results; return; }
            }

            var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var enc = doc.Encoding;
            var fileSize = doc.FileSize;

            // ReadWrite sharing lets the file be opened while another process still has it open
            // for writing; the sequential-scan hint suits a single front-to-back read.
            using var stream = new FileStream(doc.FilePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan);
            // Room for one 8 MB read plus a 64 KB carried line fragment; a longer fragment makes
            // the buffer grow.
            var buffer = new byte[8 * 1024 * 1024 + 64 * 1024];
            var carry = Array.Empty<byte>();
            long lineNumber = 0;
            long carryStart = 0;

            // The loop bound is the size recorded on the document, so bytes past it are not read
            // even if the file has grown.
            while (stream.Position < fileSize)
            {
                // Cancellation is checked once per chunk here, so a stop request takes effect only
                // at the next 8 MB read.
                if (bw.CancellationPending || runGeneration != _searchGeneration) { e.Cancel = true; return; }

                var chunkStart = stream.Position;
                var carryLen = carry.Length;
                // Example: a carried fragment of 100 KB plus an 8 MB read exceeds 8 MB + 64 KB, so
                // the buffer is resized to exactly 100 KB + 8 MB.
                if (carryLen + 8 * 1024 * 1024 > buffer.Length)
                    Array.Resize(ref buffer, carryLen + 8 * 1024 * 1024);
                // The unfinished line from the previous chunk goes at the front, and new bytes are
                // read directly after it so the line is whole again.
                if (carryLen > 0) Array.Copy(carry, 0, buffer, 0, carryLen);
                var bytesRead = stream.Read(buffer, carryLen, 8 * 1024 * 1024);
                if (bytesRead == 0) break;
                var dataLen = carryLen + bytesRead;
                var pos = 0;
                carry = Array.Empty<byte>();

                while (pos < dataLen)
                {
                    // Scans from pos for the next LF byte; -1 means the rest of the data has no
                    // line end.
                    var newlineIndex = Array.IndexOf(buffer, (byte)'\n', pos, dataLen - pos);
                    var isLast = newlineIndex < 0;
                    // A tail without LF is carried into the next chunk unless the stream has
                    // reached the recorded size, in which case it is treated as the file's final
                    // line.
                    if (isLast && stream.Position < fileSize)
                    {
                        carry = new byte[dataLen - pos];
                        Array.Copy(buffer, pos, carry, 0, carry.Length);
                        // Records the file offset where the carried bytes begin. Without a carry,
                        // buffer[pos] sits at chunkStart + pos. With a carry, buffer[0] sits at
                        // the old carryStart, so the new start is carryStart + pos.
                        carryStart = carryLen == 0 ? chunkStart + pos : carryStart + pos;
                        break;
                    }

                    // Same mapping: for example, with 10 carried bytes that began at offset
                    // 8388598, buffer[0] is at 8388598 and buffer[10] is at chunkStart 8388608.
                    var offset = carryLen == 0 ? chunkStart + pos : carryStart + pos;
                    var lineEnd = isLast ? dataLen : newlineIndex;
                    // A CR before the LF is dropped so CRLF lines match and display like LF lines.
                    if (lineEnd > pos && buffer[lineEnd - 1] == '\r') lineEnd--;
                    var nextPos = isLast ? dataLen : newlineIndex + 1;

                    var text = enc.GetString(buffer, pos, lineEnd - pos);
                    // Only the requested field is tested, but the whole line is stored in the
                    // result.
                    var col = ExtractColumn(text, colIndex, sep);
                    var match = regex is not null ? regex.IsMatch(col) : col.Contains(pattern, cmp);
                    if (match) results.Add(new FilterLine(lineNumber, offset, text));
                    lineNumber++;

                    pos = nextPos;
                    // Here progress is reported every 50,000 lines rather than per chunk, each
                    // time with a copy of the hits so far, and capped at 99 percent.
                    if (bw.WorkerReportsProgress && fileSize > 0 && lineNumber % 50000 == 0)
                        bw.ReportProgress((int)Math.Min(99, stream.Position * 100 / fileSize), new List<FilterLine>(results));
                }
            }

            e.Result = results;
        };

        // Runs on the UI thread; a snapshot from a stale run is ignored, and otherwise the copy
        // becomes the displayed list.
        _worker.ProgressChanged += (_, e) =>
        {
            if (runGeneration != _searchGeneration) return;
            if (e.UserState is List<FilterLine> partial)
            {
                _lines = partial;
                _countLabel.Text = Lang.T("Filter.HitCount", $"{partial.Count:N0}");
                UpdateScrollBar();
                _listPanel.Invalidate();
            }
        };

        // Only the generation is checked here, not the document as in RunGrep. The first step
        // resets the Stop button back to Run.
        _worker.RunWorkerCompleted += (_, e) =>
        {
            if (runGeneration != _searchGeneration) return;
            _runButton.Text = Lang.T("Filter.Run");
            if (e.Cancelled)
            {
                _countLabel.Text = Lang.T("Filter.Stopped");
                _listPanel.Invalidate();
                return;
            }
            if (e.Error is not null)
            {
                _countLabel.Text = Lang.T("Search.ErrorLabel");
                _listPanel.Invalidate();
                return;
            }

            // A missing result becomes an empty list, so SetResults always gets a list.
            var results = e.Result as List<FilterLine> ?? new List<FilterLine>();
            SetResults(results);
            // Green for at least one hit, orange-red for none.
            _countLabel.ForeColor = results.Count > 0 ? Color.LightGreen : Color.OrangeRed;
            GrepProgress?.Invoke(this, (100, results.Count, true));
        };

        _worker.RunWorkerAsync();
    }

    /// <summary>
    /// Returns field colIndex (0-based) of a separated line, handling quoted fields with doubled
    /// quotes. For example, with ',' and index 1, the line a,"b,""c""",d gives b,"c". A line with
    /// fewer fields gives an empty string.
    /// </summary>
    private static string ExtractColumn(string line, int colIndex, char sep)
    {
        var currentCol = 0;
        var pos = 0;
        var inQuotes = false;
        var sb = new System.Text.StringBuilder();
        while (pos <= line.Length)
        {
            // A NUL sentinel stands for the end of the line so the final field is closed by the
            // same branch as a separator.
            var ch = pos < line.Length ? line[pos] : '\0';
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes, two quotes in a row add one literal quote and skip both
                    // characters; a single quote ends the quoted part.
                    if (pos + 1 < line.Length && line[pos + 1] == '"') { sb.Append('"'); pos += 2; continue; }
                    inQuotes = false;
                }
                else sb.Append(ch);
                pos++;
            }
            else if (ch == '"' && sb.Length == 0) { inQuotes = true; pos++; }
            else if (ch == sep || pos == line.Length)
            {
                if (currentCol == colIndex) return sb.ToString();
                currentCol++;
                sb.Clear();
                pos++;
            }
            else { sb.Append(ch); pos++; }
        }
        return currentCol == colIndex ? sb.ToString() : string.Empty;
    }

    /// <summary>
    /// Runs the same match as the grep, but synchronously on the caller's thread over the
    /// document's own line enumerator, without exclude, history or UI updates. No document, an
    /// empty pattern or an invalid regex gives an empty list.
    /// </summary>
    public List<FilterLine> BuildResults(string pattern, bool isRegex, bool ignoreCase)
    {
        if (_document is null || string.IsNullOrEmpty(pattern))
            return new List<FilterLine>();

        var results = new List<FilterLine>();
        Regex? regex = null;
        if (isRegex)
        {
            var opts = RegexOptions.Compiled | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            try { regex = new Regex(pattern, opts); }
            catch { return results; }
        }
        var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        foreach (var (lineNo, offset, text) in _document.EnumerateLinesFromOffsetWithOffset(0))
        {
            var match = isRegex ? regex!.IsMatch(text) : text.Contains(pattern, cmp);
            if (match) results.Add(new FilterLine(lineNo, offset, text));
        }
        return results;
    }

    /// <summary>
    /// Takes the given list as the display list itself, not a copy, resets scrolling and selection,
    /// and then raises ResultsChanged.
    /// </summary>
    public void SetResults(List<FilterLine> results)
    {
        _lines = results;
        _firstVisible = 0;
        _selectedIndex = -1;
        _countLabel.Text = Lang.T("Filter.HitCount", $"{results.Count:N0}");
        UpdateScrollBar();
        _listPanel.Invalidate();
        ResultsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Evaluated lazily against whatever _lines holds when it is enumerated.
    /// </summary>
    public IEnumerable<long> GetHitOffsets() => _lines.Select(l => l.Offset);

    /// <summary>
    /// Only the list, toolbar and pattern box are recolored; the other toolbar controls and the
    /// exclude bar keep their colors.
    /// </summary>
    public void ApplyTheme(ViewerTheme theme)
    {
        _listPanel.BackColor = theme.Background;
        _listPanel.ForeColor = theme.Foreground;
        _toolbar.BackColor = theme.HeaderFooterBg;
        _toolbar.ForeColor = theme.HeaderFooterFg;
        _inputBox.BackColor = theme.Background;
        _inputBox.ForeColor = theme.Foreground;
        _listPanel.Invalidate();
    }

    /// <summary>
    /// Reads the toolbar controls, records the pattern in history, announces the run, and starts a
    /// worker that scans the file and reports per-chunk snapshots. It needs a document and a
    /// non-empty trimmed pattern. While a search is running, calling it again stops that search and
    /// returns without starting a new one.
    /// </summary>
    private void RunGrep()
    {
        var doc = _document;
        if (doc is null) return;

        var pattern = _inputBox.Text.Trim();
        if (string.IsNullOrEmpty(pattern)) return;
        if (_worker?.IsBusy == true)
        {
            _searchGeneration++;
            _worker.CancelAsync();
            _runButton.Text = Lang.T("Filter.Run");
            _countLabel.Text = Lang.T("Filter.Stopped");
            _countLabel.ForeColor = SystemColors.GrayText;
            _listPanel.Invalidate();
            return;
        }
        // History is updated before the search starts, so a pattern is remembered even if the run
        // is later stopped.
        RememberSearchHistory(pattern);
        var isRegex = _regexCheck.Checked;
        // The checkbox means case-sensitive, so ignoreCase is its inverse; both the include and
        // exclude tests use this one setting.
        var ignoreCase = !_caseCheck.Checked;
        var excludePat = _excludeBox.Text.Trim();
        var excludeIsRegex = _excludeRegexCheck.Checked;
        FilterRunRequested?.Invoke(this, (pattern, isRegex, !ignoreCase, excludePat, excludeIsRegex));
        // The generation is bumped after the event is raised; the closures below capture this
        // run's value.
        var runGeneration = ++_searchGeneration;
        var grepStartTicks = Stopwatch.GetTimestamp();
        GalvomexLog.Info(GalvomexLogCategory.Grep, "Grep panel search starting", [
            LogField.PrivatePath("path", doc.FilePath),
            LogField.TextDigest("pattern", pattern),
            LogField.TextDigest("excludePattern", excludePat),
            LogField.Safe("regex", isRegex),
            LogField.Safe("ignoreCase", ignoreCase),
            LogField.Safe("excludeRegex", excludeIsRegex),
            LogField.Safe("fileSize", doc.FileSize),
            LogField.Safe("generation", runGeneration),
        ]);
        _runButton.Text = Lang.T("Filter.Stop");
        _countLabel.Text = Lang.T("Filter.Searching");
        _countLabel.ForeColor = SystemColors.GrayText;
        _lines.Clear();
        _firstVisible = 0;
        _selectedIndex = -1;
        _listPanel.Invalidate();

        _worker = new BackgroundWorker
        {
            WorkerSupportsCancellation = true,
            WorkerReportsProgress = true,
        };

        _worker.DoWork += (sender, e) =>
        {
            var results = new List<FilterLine>();
            var bw = (BackgroundWorker)sender!;

            Regex? regex = null;
            if (isRegex)
            {
                var opts = RegexOptions.Compiled | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                try { regex = new Regex(pattern, opts); }
                catch { e.Result = results; return; }
            }

            // The exclude pattern is compiled only when it is non-empty and marked as regex. If
            // compiling fails, excludeRegex stays null and the text is then matched as a plain
            // substring.
            Regex? excludeRegex = null;
            if (!string.IsNullOrEmpty(excludePat) && excludeIsRegex)
            {
                var eOpts = RegexOptions.Compiled | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                try { excludeRegex = new Regex(excludePat, eOpts); }
                catch { }
            }
            var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var enc = doc.Encoding;
            var fileSize = doc.FileSize;

            // Plain-text ASCII patterns are matched on the raw bytes, so non-matching lines are
            // never decoded; regex patterns and patterns with non-ASCII characters decode every
            // line.
            var useByteSearch = !isRegex && IsByteSearchable(pattern, enc);
            var byteSearchBytes = useByteSearch ? GetSearchBytes(pattern, enc, ignoreCase) : null;

            using var stream = new FileStream(doc.FilePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan);

            var buffer = new byte[8 * 1024 * 1024 + 64 * 1024];
            var carry = Array.Empty<byte>();
            long lineNumber = 0;
            long carryStart = 0;

            while (stream.Position < fileSize)
            {
                if (bw.CancellationPending || runGeneration != _searchGeneration)
                { e.Cancel = true; return; }

                var chunkStart = stream.Position;
                var carryLen = carry.Length;
                if (carryLen + 8 * 1024 * 1024 > buffer.Length)
                    Array.Resize(ref buffer, carryLen + 8 * 1024 * 1024);
                if (carryLen > 0) Array.Copy(carry, 0, buffer, 0, carryLen);
                var bytesRead = stream.Read(buffer, carryLen, 8 * 1024 * 1024);
                if (bytesRead == 0) break;
                var dataLen = carryLen + bytesRead;
                var pos = 0;
                carry = Array.Empty<byte>();

                while (pos < dataLen)
                {
                    // Unlike the column filter, this search also checks for cancellation on every
                    // line, so a stop takes effect within the current chunk.
                    if (bw.CancellationPending || runGeneration != _searchGeneration)
                    { e.Cancel = true; return; }

                    var newlineIndex = Array.IndexOf(buffer, (byte)'\n', pos, dataLen - pos);
                    var isLast = newlineIndex < 0;
                    if (isLast && stream.Position < fileSize)
                    {
                        carry = new byte[dataLen - pos];
                        Array.Copy(buffer, pos, carry, 0, carry.Length);
                        carryStart = carryLen == 0 ? chunkStart + pos : carryStart + pos;
                        break;
                    }

                    var offset = carryLen == 0 ? chunkStart + pos : carryStart + pos;
                    var lineEnd = isLast ? dataLen : newlineIndex;
                    if (lineEnd > pos && buffer[lineEnd - 1] == '\r') lineEnd--;
                    var nextPos = isLast ? dataLen : newlineIndex + 1;

                    // Fast byte-level search on raw bytes
                    bool matched = false;
                    // The byte path compares encoded pattern bytes directly, folding ASCII letters
                    // when case is ignored.
                    if (byteSearchBytes is not null)
                    {
                        matched = ByteContains(buffer, pos, lineEnd - pos, byteSearchBytes, ignoreCase);
                    }
                    else if (regex is not null)
                    {
                        var text = enc.GetString(buffer, pos, lineEnd - pos);
                        matched = regex.IsMatch(text);
                    }
                    else
                    {
                        var text = enc.GetString(buffer, pos, lineEnd - pos);
                        matched = text.Contains(pattern, cmp);
                    }

                    if (matched)
                    {
                        // Decoding happens here for every hit; on the byte path this is the only
                        // decode, so cost grows with the number of hits, not with the number of
                        // lines.
                        var text = enc.GetString(buffer, pos, lineEnd - pos);
                        // Exclude filter
                        if (!string.IsNullOrEmpty(excludePat))
                        {
                            var excluded = excludeRegex is not null
                                ? excludeRegex.IsMatch(text)
                                : text.Contains(excludePat, cmp);
                            // An excluded line still advances the line counter and the position,
                            // so later line numbers stay correct.
                            if (excluded) { lineNumber++; pos = nextPos; continue; }
                        }
                        results.Add(new FilterLine(lineNumber, offset, text));
                    }
                    lineNumber++;

                    pos = nextPos;
                }

                // Reported once per chunk. Integer division caps it at 99, so 100 is sent only on
                // completion; for example, 250 MB read of a 1000 MB file gives 25. Each report
                // carries a copy so the worker can keep adding to its own list.
                var progress = (int)Math.Min(99, stream.Position * 100 / fileSize);
                bw.ReportProgress(progress, new List<FilterLine>(results));
            }

            e.Result = results;
        };

        _worker.ProgressChanged += (_, e) =>
        {
            // Stale snapshots are dropped if the run was replaced or the panel was switched to
            // another document.
            if (runGeneration != _searchGeneration || doc != _document) return;
            if (e.UserState is List<FilterLine> partial)
            {
                _lines = partial;
                _countLabel.Text = Lang.T("Filter.HitCount", $"{partial.Count:N0}");
                UpdateScrollBar();
                _listPanel.Invalidate();
                GrepProgress?.Invoke(this, (e.ProgressPercentage, partial.Count, false));
            }
        };

        _worker.RunWorkerCompleted += (_, e) =>
        {
            if (runGeneration != _searchGeneration || doc != _document) return;
            _runButton.Text = Lang.T("Filter.Run");
            if (e.Cancelled)
            {
                _countLabel.Text = Lang.T("Filter.Stopped");
                _listPanel.Invalidate();
                // Subscribers receive a done signal with zero hits even though the partial list
                // stays on screen.
                GrepProgress?.Invoke(this, (0, 0, true));
                GalvomexLog.Info(GalvomexLogCategory.Grep, "Grep panel search cancelled", [
                    LogField.PrivatePath("path", doc.FilePath),
                    LogField.TextDigest("pattern", pattern),
                    LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(grepStartTicks).TotalMilliseconds, 3)),
                ]);
                return;
            }
            if (e.Error is not null)
            {
                GalvomexLog.Exception(GalvomexLogCategory.Grep, e.Error, "Grep panel search failed", [
                    LogField.PrivatePath("path", doc.FilePath),
                    LogField.TextDigest("pattern", pattern),
                    LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(grepStartTicks).TotalMilliseconds, 3)),
                ]);
                _countLabel.Text = Lang.T("Search.ErrorLabel");
                _listPanel.Invalidate();
                GrepProgress?.Invoke(this, (0, 0, true));
                return;
            }

            var results = e.Result as List<FilterLine> ?? new List<FilterLine>();
            SetResults(results);
            _countLabel.ForeColor = results.Count > 0 ? Color.LightGreen : Color.OrangeRed;
            GrepProgress?.Invoke(this, (100, results.Count, true));
            // Sent after the results are set; the (-1, -1) pair is the value described on
            // JumpRequested.
            JumpRequested?.Invoke(this, (-1, -1));
            GalvomexLog.Info(GalvomexLogCategory.Grep, "Grep panel search completed", [
                LogField.PrivatePath("path", doc.FilePath),
                LogField.TextDigest("pattern", pattern),
                LogField.Safe("hits", results.Count),
                LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(grepStartTicks).TotalMilliseconds, 3)),
            ]);
        };

        _worker.RunWorkerAsync();
    }

    /// <summary>
    /// Only the pattern's characters are checked; any character above 0x7F sends the search down
    /// the decoding path, and the encoding argument is not consulted.
    /// </summary>
    private static bool IsByteSearchable(string pattern, Encoding enc)
    {
        // ASCII-only: byte search works if pattern is pure ASCII
        foreach (var ch in pattern)
            if (ch > 0x7F) return false;
        return true;
    }

    private static byte[]? GetSearchBytes(string pattern, Encoding enc, bool ignoreCase)
    {
        try
        {
            // Case-insensitive needles are stored upper-cased, and ByteContains upper-cases ASCII
            // letters in the line bytes to match them.
            var text = ignoreCase ? pattern.ToUpperInvariant() : pattern;
            return enc.GetBytes(text);
        }
        catch { return null; }
    }

    /// <summary>
    /// Finds the needle inside haystack[start, start + len). It first jumps to each candidate first
    /// byte with a span search, then compares the remaining bytes one by one. An empty needle, or
    /// one longer than the line, never matches.
    /// </summary>
    private static bool ByteContains(byte[] haystack, int start, int len, byte[] needle, bool ignoreCase)
    {
        if (len < needle.Length || needle.Length == 0) return false;
        var span = haystack.AsSpan(start, len);
        var first = needle[0];
        // When ignoring case and the needle starts with an upper-case letter, its lower-case form
        // (32 higher in ASCII) is also accepted; for needle "ERR", both 'E' and 'e' are searched.
        var alt = ignoreCase && first >= (byte)'A' && first <= (byte)'Z'
            ? (byte)(first + 32) : first;
        // The last index where a full needle still fits: for a 10-byte line and a 3-byte needle,
        // it is 7.
        var stop = len - needle.Length;
        var searchFrom = 0;

        while (searchFrom <= stop)
        {
            // Only start positions up to stop are searched, so the byte loop below never reads
            // past the line.
            var remaining = span[searchFrom..(stop + 1)];
            var found = alt != first
                ? remaining.IndexOfAny(first, alt)
                : remaining.IndexOf(first);
            if (found < 0) return false;
            if (needle.Length == 1) return true;

            var abs = searchFrom + found;
            var match = true;
            for (var j = 1; j < needle.Length; j++)
            {
                var b = haystack[start + abs + j];
                // Only ASCII a-z are folded to A-Z; every other byte must equal the needle byte
                // exactly.
                if (ignoreCase && b >= (byte)'a' && b <= (byte)'z') b -= 32;
                if (b != needle[j]) { match = false; break; }
            }
            if (match) return true;
            // After a failed candidate, the search resumes one byte later, so overlapping matches
            // such as "AAB" inside "AAAB" are still found.
            searchFrom = abs + 1;
        }
        return false;
    }

    /// <summary>
    /// Puts one line per hit on the clipboard as the 1-based file line number, a tab, and the text.
    /// </summary>
    private void CopyResults()
    {
        if (_lines.Count == 0) return;
        var sb = new StringBuilder();
        foreach (var line in _lines)
            sb.AppendLine($"{line.LineNumber + 1}\t{line.Text}");
        ClipboardHelper.SetText(sb.ToString());
    }

    private void ExportResults()
    {
        if (_lines.Count == 0) return;

        using var dlg = new SaveFileDialog
        {
            Title = Lang.T("Filter.ExportDialogTitle"),
            Filter = Lang.T("Filter.ExportFilter"),
            FilterIndex = 1,
            DefaultExt = "txt",
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        // A CSV or JSON filter choice or the matching extension picks that format, with CSV
        // checked first; anything else is written as tab-separated text.
        var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
        var isCsv = dlg.FilterIndex == 2 || ext == ".csv";
        var isJson = dlg.FilterIndex == 3 || ext == ".json";

        try
        {
            // Use UTF-8 with BOM so Excel/Notepad correctly detect the encoding
            using var writer = new System.IO.StreamWriter(dlg.FileName, false, new System.Text.UTF8Encoding(true));
            if (isCsv)
            {
                writer.WriteLine(Lang.T("Filter.ExportCsvHeader"));
                foreach (var line in _lines)
                {
                    // Each text is wrapped in quotes with its inner quotes doubled. The line
                    // number is written 1-based and the offset in decimal.
                    var escaped = line.Text.Replace("\"", "\"\"");
                    writer.WriteLine($"{line.LineNumber + 1},{line.Offset},\"{escaped}\"");
                }
            }
            else if (isJson)
            {
                writer.WriteLine("[");
                for (var i = 0; i < _lines.Count; i++)
                {
                    var line = _lines[i];
                    // Backslash is escaped first so the backslashes added by the later
                    // replacements are not doubled again. Other control characters are written
                    // as \u escapes.
                    var escaped = line.Text
                        .Replace("\\", "\\\\")
                        .Replace("\"", "\\\"")
                        .Replace("\r", "\\r")
                        .Replace("\n", "\\n")
                        .Replace("\t", "\\t");
                    escaped = Regex.Replace(escaped, @"[\x00-\x1F]", m => $"\\u{(int)m.Value[0]:X4}");
                    // A comma follows every object except the last, so the array is valid JSON.
                    var comma = i < _lines.Count - 1 ? "," : "";
                    writer.WriteLine($"  {{\"lineNumber\":{line.LineNumber + 1},\"offset\":{line.Offset},\"text\":\"{escaped}\"}}{comma}");
                }
                writer.WriteLine("]");
            }
            else
            {
                // The text format writes the offset in hex, for example 0x1F40, unlike the decimal
                // offsets in CSV and JSON.
                foreach (var line in _lines)
                    writer.WriteLine($"{line.LineNumber + 1}\t0x{line.Offset:X}\t{line.Text}");
            }
        }
        catch (Exception ex)
        {
            // Any write failure is shown in an error box; the partly written file is not removed.
            MessageBox.Show(FindForm(), ex.Message, Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Paints only the rows from _firstVisible that fully fit; the row count is rounded down, so a
    /// partly visible row at the bottom is left blank.
    /// </summary>
    private void DrawList(Graphics g)
    {
        g.Clear(_listPanel.BackColor);
        if (_lines.Count == 0)
        {
            TextRenderer.DrawText(g,
                _document is null ? Lang.T("Filter.NoFile") : Lang.T("Filter.NoResult"),
                Font, _listPanel.ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        var visibleLines = Math.Max(1, _listPanel.ClientRectangle.Height / _lineHeight);
        var y = 0;
        for (var index = _firstVisible; index < Math.Min(_firstVisible + visibleLines, _lines.Count); index++)
        {
            DrawFilterLine(g, y, index, _lines[index]);
            y += _lineHeight;
        }
    }

    /// <summary>
    /// Lays each row out as three columns: the 1-based hit index, the 1-based file line number in
    /// the fixed LineNumWidth column, and the clipped text. Divider lines are drawn at both column
    /// edges.
    /// </summary>
    private void DrawFilterLine(Graphics g, int y, int index, FilterLine line)
    {
        var selected = index == _selectedIndex;
        var rect = new Rectangle(0, y, _listPanel.ClientRectangle.Width - _vScrollBar.Width, _lineHeight);
        var indexWidth = GetIndexNumWidth();
        var lineNumLeft = indexWidth;
        var textLeft = indexWidth + LineNumWidth;
        // The selected row gets a solid blue fill; other odd rows get a faint white overlay,
        // giving alternating stripes.
        if (selected)
        {
            using var sel = new SolidBrush(Color.FromArgb(38, 79, 120));
            g.FillRectangle(sel, rect);
        }
        else if (index % 2 == 1)
        {
            using var alt = new SolidBrush(Color.FromArgb(10, 255, 255, 255));
            g.FillRectangle(alt, rect);
        }

        TextRenderer.DrawText(
            g,
            $"{index + 1}",
            Font,
            new Rectangle(LeftPadding, y, indexWidth - LeftPadding * 2, _lineHeight),
            selected ? Color.FromArgb(210, 225, 245) : Color.FromArgb(110, 130, 155),
            TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPadding);

        // Right-aligned and padded to seven characters so the numbers line up down the column.
        TextRenderer.DrawText(
            g,
            $"{line.LineNumber + 1L,7}",
            Font,
            new Rectangle(lineNumLeft + LeftPadding, y, LineNumWidth - LeftPadding * 2, _lineHeight),
            selected ? Color.FromArgb(210, 225, 245) : Color.FromArgb(120, 120, 140),
            TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPadding);

        using var divPen = new Pen(Color.FromArgb(60, 60, 60));
        g.DrawLine(divPen, lineNumLeft, y, lineNumLeft, y + _lineHeight);
        g.DrawLine(divPen, textLeft, y, textLeft, y + _lineHeight);

        // Text area with clip so long results don't draw over the scrollbar / divider.
        var textArea = new Rectangle(textLeft + LeftPadding, y, rect.Width - textLeft - LeftPadding, _lineHeight);
        // If the panel is too narrow to leave any text area, the text is skipped rather than drawn
        // with an empty or negative clip.
        if (textArea.Width <= 0) return;
        var saved = g.Clip;
        g.SetClip(textArea);
        TextRenderer.DrawText(g, line.Text, Font,
            new Point(textArea.Left, y), selected ? Color.White : _listPanel.ForeColor,
            TextFormatFlags.NoPadding);
        g.Clip = saved;
    }

    /// <summary>
    /// Sizes the index column to the digit count of the hit total, with a floor of 40 px. For
    /// example, 12,345 hits and an 8 px character width give 5 × 8 + 16 = 56 px.
    /// </summary>
    private int GetIndexNumWidth()
    {
        var maxIndex = Math.Max(1, _lines.Count);
        var digits = Math.Max(1, maxIndex.ToString().Length);
        var charPixels = Math.Max(1, _charWidth);
        return Math.Max(40, digits * charPixels + LeftPadding * 4);
    }

    private void ListMouseDown(object? sender, MouseEventArgs e)
    {
        _listPanel.Focus();
        // The row under the cursor is found by dividing the click's Y by the row height and adding
        // the scroll position; clicks below the last hit select nothing.
        var index = _firstVisible + e.Y / _lineHeight;
        if (index >= 0 && index < _lines.Count)
        {
            _selectedIndex = index;
            _listPanel.Invalidate();
            // A single click only selects the row; a double click also asks the host to jump to
            // that hit's offset and zero-based line.
            if (e.Clicks >= 2)
                JumpRequested?.Invoke(this, (_lines[index].Offset, _lines[index].LineNumber));
        }
    }

    private void ListKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Up:
                if (_selectedIndex > 0) { _selectedIndex--; EnsureSelectedVisible(); _listPanel.Invalidate(); }
                e.Handled = true;
                break;
            case Keys.Down:
                // With no selection (-1), Down selects the first row; Up does nothing until a row
                // is selected.
                if (_selectedIndex < _lines.Count - 1) { _selectedIndex++; EnsureSelectedVisible(); _listPanel.Invalidate(); }
                e.Handled = true;
                break;
            case Keys.Enter:
                if (_selectedIndex >= 0 && _selectedIndex < _lines.Count)
                    JumpRequested?.Invoke(this, (_lines[_selectedIndex].Offset, _lines[_selectedIndex].LineNumber));
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Moves the view by delta rows and clamps it; for example, with 100 hits and 20 visible rows,
    /// the top row stays between 0 and 80.
    /// </summary>
    private void ScrollRows(int delta)
    {
        var visibleRows = Math.Max(1, _listPanel.ClientRectangle.Height / _lineHeight);
        _firstVisible = Math.Clamp(_firstVisible + delta, 0, Math.Max(0, _lines.Count - visibleRows));
        UpdateScrollBar();
        _listPanel.Invalidate();
    }

    /// <summary>
    /// Moves the top row only as far as needed to bring the selection into view; the caller
    /// repaints.
    /// </summary>
    private void EnsureSelectedVisible()
    {
        var visibleRows = Math.Max(1, _listPanel.ClientRectangle.Height / _lineHeight);
        if (_selectedIndex < _firstVisible) _firstVisible = _selectedIndex;
        else if (_selectedIndex >= _firstVisible + visibleRows) _firstVisible = _selectedIndex - visibleRows + 1;
    }

    /// <summary>
    /// Arrow clicks move one row and track clicks move one page. Any other scroll type takes the
    /// bar's NewValue as the top row, clamped to the valid range.
    /// </summary>
    private void HandleScroll(object? sender, ScrollEventArgs e)
    {
        if (_updatingScroll) return;
        if (e.Type == ScrollEventType.SmallIncrement) { ScrollRows(1); return; }
        if (e.Type == ScrollEventType.SmallDecrement) { ScrollRows(-1); return; }
        if (e.Type == ScrollEventType.LargeIncrement)
        {
            ScrollRows(Math.Max(1, _listPanel.ClientRectangle.Height / _lineHeight));
            return;
        }
        if (e.Type == ScrollEventType.LargeDecrement)
        {
            ScrollRows(-Math.Max(1, _listPanel.ClientRectangle.Height / _lineHeight));
            return;
        }
        if (_lines.Count > 0)
        {
            var visibleRows = VisibleRowCount();
            var maxFirstVisible = Math.Max(0, _lines.Count - visibleRows);
            _firstVisible = Math.Clamp(e.NewValue, 0, maxFirstVisible);
            _listPanel.Invalidate();
        }
    }

    private int VisibleRowCount()
    {
        // Guards against a zero row height so callers can divide by the result and always get at
        // least one row.
        if (_lineHeight <= 0) return 1;
        return Math.Max(1, _listPanel.ClientRectangle.Height / _lineHeight);
    }

    /// <summary>
    /// A scroll bar's highest reachable value is Maximum - LargeChange + 1, so Maximum is set to
    /// maxFirstVisible + LargeChange - 1 to let the thumb reach exactly the last valid top row.
    /// When all hits fit, the bar is disabled and the view is reset to the top.
    /// </summary>
    private void UpdateScrollBar()
    {
        var visibleRows = VisibleRowCount();
        var maxFirstVisible = Math.Max(0, _lines.Count - visibleRows);
        if (maxFirstVisible == 0)
        {
            _vScrollBar.Enabled = false;
            _updatingScroll = true;
            try
            {
                _vScrollBar.Maximum = Math.Max(0, _vScrollBar.LargeChange - 1);
                _vScrollBar.Value = 0;
            }
            finally { _updatingScroll = false; }
            _firstVisible = 0;
            return;
        }

        _vScrollBar.Enabled = true;
        _updatingScroll = true;
        try
        {
            _vScrollBar.Maximum = maxFirstVisible + _vScrollBar.LargeChange - 1;
            _vScrollBar.Value = Math.Clamp(_firstVisible, 0, maxFirstVisible);
        }
        finally { _updatingScroll = false; }
    }

    /// <summary>
    /// A new font changes row height and character width, so both are measured again before the
    /// list repaints.
    /// </summary>
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        UpdateFontMetrics();
        _listPanel.Invalidate();
    }

    private void UpdateFontMetrics()
    {
        // One "W" sets both the character width and the row height, which gets 2 extra pixels of
        // spacing.
        using var g = CreateGraphics();
        var lineSize = TextRenderer.MeasureText(g, "W", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
        _lineHeight = lineSize.Height + 2;
        _charWidth = lineSize.Width;
    }

    /// <summary>
    /// One hit: the zero-based line number (shown 1-based), the file byte offset where the line
    /// starts, and the decoded line text without its line ending.
    /// </summary>
    public record FilterLine(long LineNumber, long Offset, string Text);
}
