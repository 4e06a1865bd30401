/*
 * Keeps this viewer window's controls and status bar consistent with its current state: whether a
 * document is open, whether the hex view is on, whether hex editing is active, and how many viewer
 * windows are open. UpdateMenuState and UpdateAllStatus are the central refresh points, and the
 * hex helpers call back into them after they change data. A file watcher with a debounce timer
 * turns bursts of change events into one reload prompt on the UI thread. InitScriptEngine links
 * the script engine to the form through delegates and event handlers, and RebuildScriptMenu lists
 * the scripts it can load.
 */
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;
using System.Windows.Forms;

namespace LargeFileViewer;

public partial class MainForm : Form
{
    // -------------------------------------------------------------------------
    // State updates
    // -------------------------------------------------------------------------

    public void UpdateMenuState()
    {
        // The constructor applies the settings before it builds the menus.
        if (_closeMI is null) return;
        bool hasDoc = _document is not null;
        // The toggle, not _hexView.Visible: before the form is shown every control reads as hidden.
        bool isHex = _hexToggleButton.Checked;
        // Hex editing counts only while the hex view is active, so a hex view left in edit mode
        // does not lock text-mode commands.
        bool hexEditing = _hexView.IsEditMode && isHex;

        // File
        _closeMI.Enabled = hasDoc;
        // Commands that would reload or replace the bytes are disabled during hex editing, while
        // text-only commands are disabled whenever the hex view is shown.
        _reloadMI.Enabled = hasDoc && !hexEditing;
        _resetSessionMI.Enabled = hasDoc && !hexEditing;
        _fileInfoMI.Enabled = hasDoc;
        _printMI.Enabled = hasDoc && !isHex;
        _printPreviewMI.Enabled = hasDoc && !isHex;

        // Search/Navigate
        _findMI.Enabled = hasDoc;
        _findPrevMI.Enabled = hasDoc;
        _findDialogMI.Enabled = hasDoc && !hexEditing;
        _rangeMI.Enabled = hasDoc && !isHex;
        _gotoMI.Enabled = hasDoc && !isHex;
        _gotoTsMI.Enabled = hasDoc && !isHex;
        _filterMI.Enabled = hasDoc && !isHex;
        _multiGrepMI.Enabled = hasDoc && !isHex;
        _aggregateMI.Enabled = hasDoc && !isHex;
        _regexExtractMI.Enabled = hasDoc && !isHex;
        _navBackMI.Enabled = hasDoc && !isHex && _textView.CanNavBack;
        _navForwardMI.Enabled = hasDoc && !isHex && _textView.CanNavForward;
        // This item is built only for some menu layouts, so it can be null; it is the one command
        // enabled only in hex mode.
        if (_gotoOffsetMI is not null) _gotoOffsetMI.Enabled = isHex && hasDoc;

        // View
        _hexMI.Enabled = hasDoc;
        _wrapMI.Enabled = hasDoc && !isHex;
        _wrapNoWrapMI.Enabled = hasDoc && !isHex;
        _wrapWindowMI.Enabled = hasDoc && !isHex;
        _wrapColumnMI.Enabled = hasDoc && !isHex;
        _minimapMI.Enabled = hasDoc && !isHex;
        _colViewMI.Enabled = hasDoc && !isHex;
        _tailMenuItemRef.Enabled = hasDoc && !isHex;
        _navigatorMI.Enabled = hasDoc && !isHex;

        // Folding
        bool foldActive = hasDoc && !isHex && _foldingManager is not null && _foldButton.Checked;
        _foldToggleMI.Enabled = hasDoc && !isHex;
        _collapseAllMI.Enabled = foldActive;
        _expandAllMI.Enabled = foldActive;

        // Tools
        _ctrlMIRef.Enabled = hasDoc && !isHex;
        _bookmarkMI.Enabled = hasDoc && !isHex;
        // The next-bookmark and bookmark-list commands, on the menu and toolbar, share this flag,
        // so they are disabled when there are no bookmarks.
        bool hasBookmarks = hasDoc && !isHex && _textView.HasBookmarks;
        _bmNextMI.Enabled = hasBookmarks;
        _bmListMI.Enabled = hasBookmarks;
        _highlightMI.Enabled = hasDoc && !isHex;
        _fileHighlightMI.Enabled = hasDoc && !isHex;
        // External editing is offered only when no temporary file path is set for the document.
        _extEditMI.Enabled = hasDoc && !isHex && _tempFilePath is null;
        _longLineMI.Enabled = hasDoc && !isHex;
        _encErrMI.Enabled = hasDoc && !isHex;
        _aiScriptMI.Enabled = hasDoc && _settings.AiEnabled && !isHex;
        _aiQuestionMI.Enabled = hasDoc && _settings.AiEnabled && !isHex;
        _aiHighlightMI.Enabled = hasDoc && _settings.AiEnabled && !isHex;
        _viModeMIRef.Enabled = hasDoc && !isHex;

        // Toolbar
        _searchLabel.Enabled = hasDoc;
        _searchTextBox.Enabled = hasDoc;
        _findNextButton.Enabled = hasDoc;
        _findPrevButton.Enabled = hasDoc;
        _findDialogToolbarButton.Enabled = hasDoc && !hexEditing;
        _rangeSearchToolbarButton.Enabled = hasDoc && !isHex;
        _gotoLineButton.Enabled = hasDoc && !isHex;
        _gotoTimestampToolbarButton.Enabled = hasDoc && !isHex;
        _navBackToolbarButton.Enabled = hasDoc && !isHex && _textView.CanNavBack;
        _navForwardToolbarButton.Enabled = hasDoc && !isHex && _textView.CanNavForward;
        _reloadToolbarButton.Enabled = hasDoc && !hexEditing;
        _printPreviewToolbarButton.Enabled = hasDoc && !isHex;
        _fileInfoToolbarButton.Enabled = hasDoc;
        _bmToggleToolbarButton.Enabled = hasDoc && !isHex;
        _nextBmToolbarButton.Enabled = hasBookmarks;
        _bmListButton.Enabled = hasBookmarks;
        _addHighlightButton.Enabled = hasDoc && !isHex;
        _fileHighlightToolbarButton.Enabled = hasDoc && !isHex;
        _multiGrepToolbarButton.Enabled = hasDoc && !isHex;
        _aggregateToolbarButton.Enabled = hasDoc && !isHex;
        _regexExtractToolbarButton.Enabled = hasDoc && !isHex;
        _longLineToolbarButton.Enabled = hasDoc && !isHex;
        _encErrorToolbarButton.Enabled = hasDoc && !isHex;
        _aiScriptToolbarButton.Enabled = hasDoc && _settings.AiEnabled && !isHex;
        _aiHighlightToolbarButton.Enabled = hasDoc && _settings.AiEnabled && !isHex;
        _aiQuestionButton.Enabled = hasDoc && _settings.AiEnabled && !isHex;
        _extEditToolbarButton.Enabled = hasDoc && !isHex && _tempFilePath is null;
        _hexToggleButton.Enabled = hasDoc;
        // The hex-bytes and regex toggle buttons take turns: each is visible only in its own mode.
        _hexBytesButton.Visible = isHex;
        _hexBytesButton.Enabled = isHex && hasDoc;
        _regexToggleButton.Visible = !isHex;
        _regexToggleButton.Enabled = hasDoc && !isHex;
        _tailButton.Enabled = hasDoc && !isHex;
        _ctrlCharsButton.Enabled = hasDoc && !isHex;
        _minimapButton.Enabled = hasDoc && !isHex;
        _foldButton.Enabled = hasDoc && !isHex;
        _colViewButton.Enabled = hasDoc && !isHex;
        _wrapToggleButton.Enabled = hasDoc && !isHex;
        _wrapWindowButton.Enabled = hasDoc && !isHex;
        _wrapColumnButton.Enabled = hasDoc && !isHex;
        _wrapColumnTextBox.Enabled = hasDoc && !isHex;
        _filterButton.Enabled = hasDoc && !isHex;
        _navigatorButton.Enabled = hasDoc && !isHex;
        _encodingComboBox.Enabled = hasDoc && !hexEditing;

        // Window
        bool multiDoc = Application.OpenForms.OfType<MainForm>().Count() > 1;
        _tileHMI.Enabled = multiDoc;
        _tileVMI.Enabled = multiDoc;
        _winListMI.Enabled = multiDoc;
        _syncScrollMI.Enabled = multiDoc;
    }

    private void ApplyFileWatcher(bool enable)
    {
        // Any earlier watcher, pending debounce timer and pending flag are always cleared first,
        // so calling with false turns watching off and calling with true never leaves two
        // watchers.
        _fileWatchDebounce?.Dispose();
        _fileWatchDebounce = null;
        _fileWatcher?.Dispose();
        _fileWatcher = null;
        _fileChangePending = false;

        if (!enable || _document == null) return;

        try
        {
            // Watches only the document's own file, and only for size and last-write changes; any
            // exception while setting up the watcher is swallowed.
            string dir = Path.GetDirectoryName(_document.FilePath)!;
            string name = Path.GetFileName(_document.FilePath);
            _fileWatcher = new FileSystemWatcher(dir, name)
            {
                NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            _fileWatcher.Changed += OnWatchedFileChanged;
        }
        catch { }
    }

    private void OnWatchedFileChanged(object sender, FileSystemEventArgs e)
    {
        // One save can raise several Changed events. Each event replaces the timer with a new 500
        // ms one-shot, so only the last event of a burst fires, 500 ms after it arrives.
        _fileChangePending = true;
        _fileWatchDebounce?.Dispose();
        _fileWatchDebounce = new System.Threading.Timer(_ =>
        {
            // The callback runs on a thread-pool thread, so the prompt is posted to the UI thread;
            // BeginInvoke needs a window handle, hence the IsHandleCreated check.
            if (!_fileChangePending) return;
            _fileChangePending = false;
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(PromptFileReload));
        }, null, 500, Timeout.Infinite);
    }

    private void PromptFileReload()
    {
        // In tail mode no prompt is shown.
        if (_document == null || _textView.IsTailMode) return;
        var r = MessageBox.Show(this, Lang.T("FileWatch.Changed", Path.GetFileName(_document.FilePath)),
            Lang.T("FileWatch.Title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        if (r != DialogResult.Yes) return;

        // The caret line is used if it is zero or more; otherwise the approximate first visible
        // line is used, so the reopened file returns to about the same place.
        long savedLine = _textView.CaretLine is long caret && caret >= 0 ? caret : _textView.ApproxFirstVisibleLine;
        string path = _document.FilePath;
        var enc = _document.Encoding;
        // Reopens with the current encoding, not a newly detected one.
        OpenFile(path, enc);
        // The jump is queued with BeginInvoke so it runs after the current message ends; a saved
        // line of 0 causes no jump.
        if (savedLine > 0)
            BeginInvoke(new Action(() => _textView.GoToLine(savedLine)));
    }

    // -------------------------------------------------------------------------
    // Script engine helpers
    // -------------------------------------------------------------------------

    private void InitScriptEngine()
    {
        // Runs before the engine is built, so the folder move happens before any scripts are
        // loaded.
        MigrateLegacyMacroFolder();

        // Builds the script API from controls and delegates, so scripts act on this window through
        // the same paths as its buttons and menus.
        var api = new Utils.ViewerApi(
            this, _textView, _filterView, _searchTextBox, _regexToggleButton, _highlightManager,
            PrintFile, PrintPreviewFile,
            () => _document, p => OpenFile(p), () =>
            {
                using var dlg = new OpenFileDialog
                {
                    Title = Lang.T("FileDialog.OpenTitle"),
                    Filter = "All Files (*.*)|*.*|Text / Log (*.txt;*.log;*.csv)|*.txt;*.log;*.csv|Compressed (*.gz;*.tgz;*.zip)|*.gz;*.tgz;*.zip",
                    CheckFileExists = true,
                    Multiselect = false,
                };
                // The open-file callback returns null if the user cancels; otherwise it opens the
                // file and returns the chosen path.
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                OpenFile(dlg.FileName);
                return dlg.FileName;
            }, () => CloseFile(), () => ReloadFile(), () => Close(),
            () => { if (!_filterButton.Checked) _filterButton.PerformClick(); },
            _hexView, () => _hexToggleButton.Checked,
            on => { if (_hexToggleButton.Checked != on) _hexToggleButton.PerformClick(); },
            () => _textView.ColumnViewEnabled,
            on =>
            {
                // Turning column view on also leaves hex mode by clicking the hex toggle, so its
                // normal handler runs.
                if (_textView.ColumnViewEnabled == on) return;
                _textView.ColumnViewEnabled = on;
                _colViewButton.Checked = on;
                if (on && _hexToggleButton.Checked) _hexToggleButton.PerformClick();
            },
            () => _textView.IsTailMode,
            on => { if (_textView.IsTailMode != on) _tailButton.PerformClick(); },
            name =>
            {
                try
                {
                    // The name is resolved with Encoding.GetEncoding, and entries are matched by
                    // WebName ignoring case, so an alias such as "utf8" can select the UTF-8
                    // entry. Unknown names throw and are ignored, and if no entry matches, nothing
                    // changes.
                    var enc = System.Text.Encoding.GetEncoding(name);
                    for (int i = 0; i < _encodingComboBox.Items.Count; i++)
                    {
                        if (_encodingComboBox.Items[i] is EncodingItem item &&
                            item.Encoding.WebName.Equals(enc.WebName, StringComparison.OrdinalIgnoreCase))
                        {
                            _encodingComboBox.SelectedIndex = i;
                            break;
                        }
                    }
                }
                catch { }
            },
            path => OpenNewWindow(path),
            () => _settings.LastThemeName,
            name =>
            {
                // A preset name clears the JSON theme path. Any other name is looked up as
                // name.json in the themes folder and used only if that file exists. ApplySettings
                // runs either way.
                if (ViewerTheme.Presets.Any(p => p.Name == name))
                {
                    _settings.LastThemeName = name;
                    _settings.LastThemeJsonPath = "";
                }
                else
                {
                    string jsonCandidate = Path.Combine(AppPaths.ThemesDir, name + ".json");
                    if (File.Exists(jsonCandidate)) { _settings.LastThemeName = name; _settings.LastThemeJsonPath = jsonCandidate; }
                }
                ApplySettings();
            },
            title => Text = string.IsNullOrEmpty(title) ? "Galvomex - Universal File Viewer" : "Galvomex - " + title,
            rule =>
            {
                // The changed rule list is pushed to the text view and the view is repainted, so
                // added or cleared rules show at once.
                _settings.LogLevelRules.Add(rule);
                _textView.SetLogLevelRules(_settings.LogLevelRules);
                _textView.InvalidateView();
            },
            () =>
            {
                _settings.LogLevelRules.Clear();
                _textView.SetLogLevelRules(_settings.LogLevelRules);
                _textView.InvalidateView();
            },
            () => _settings.LogLevelRules.AsReadOnly(),
            () => _scriptEngine?.CurrentScriptDir,
            ScriptSaveHexEditAsync,
            () => _foldButton.Checked,
            on =>
            {
                if (_foldButton.Checked == on) return;
                _foldButton.Checked = on;
                if (_foldToggleMI is not null) _foldToggleMI.Checked = on;
                ToggleFolding(on);
            });
        api.StatusMessageRequested += (_, msg) =>
        {
            // Each message starts its own 3-second timer that resets the label and disposes
            // itself. An older timer can therefore overwrite a newer message before that message's
            // 3 seconds are up.
            _hitCountLabel.Text = msg;
            var t = new System.Windows.Forms.Timer { Interval = 3000 };
            t.Tick += (_, _) => { ResetSearchLabel(); t.Dispose(); };
            t.Start();
        };
        _scriptEngine = new Utils.ScriptEngine(
            api,
            AppPaths.BuiltinScriptsDir,
            AppPaths.UserScriptsDir)
        {
            TimeoutSeconds    = _settings.ScriptTimeoutSeconds,
            MemoryLimitMB     = _settings.ScriptMemoryLimitMB,
        };
        // The macro recorder is suspended while a script runs and resumed when it completes,
        // whether or not it failed. Invoke moves the label updates to the UI thread.
        _scriptEngine.ScriptStarted   += (_, name) => { _macroRecorder.Suspend(); Invoke(() => _hitCountLabel.Text = Lang.T("Script.Running", name)); };
        _scriptEngine.ScriptCompleted += (_, err)  => { _macroRecorder.Resume(); Invoke(() => { ResetSearchLabel(); if (err != null) _hitCountLabel.Text = Lang.T("Script.Error"); }); };
        _scriptEngine.Console.EntryAdded += (_, entry) =>
        {
            // IsDisposed is checked both before posting and inside the posted action, because the
            // form can close between the two.
            if (IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed) return;
                // The output dialog is created when first needed and placed near this form.
                if (_scriptOutputDialog == null || _scriptOutputDialog.IsDisposed)
                {
                    _scriptOutputDialog = new Dialogs.ScriptOutputDialog();
                    _scriptOutputDialog.PositionNearOwner(this);
                }
                if (!_scriptOutputDialog.Visible)
                {
                    // A hidden dialog is shown automatically only when that setting is on or the
                    // entry is an error. The entry is appended in every case, so opening the
                    // dialog later shows the whole log.
                    if (_settings.AutoOpenScriptLog || entry.Level == Utils.ScriptConsole.LogLevel.Error)
                        _scriptOutputDialog.Show(this);
                }
                _scriptOutputDialog.AppendEntry(entry);
            }));
        };
        _scriptEngine.Console.ClearRequested += (_, _) =>
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(() => _scriptOutputDialog?.Clear()));
        };
    }

    private void OpenScriptOutputDialog()
    {
        // Creates the dialog again if it was never made or has been closed and disposed, then
        // shows it and brings it to the front.
        if (_scriptOutputDialog == null || _scriptOutputDialog.IsDisposed)
        {
            _scriptOutputDialog = new Dialogs.ScriptOutputDialog();
            _scriptOutputDialog.PositionNearOwner(this);
        }
        _scriptOutputDialog.Show(this);
        _scriptOutputDialog.Activate();
    }

    private void RebuildScriptMenu()
    {
        // Does nothing until both the menu item and the engine exist, so it must be called after
        // InitScriptEngine.
        if (_scriptMenuMI == null || _scriptEngine == null) return;
        _scriptMenuMI.DropDownItems.Clear();

        var scripts = _scriptEngine.LoadScripts();
        if (scripts.Count == 0)
        {
            // An empty script list gives one disabled placeholder item, so the menu is never
            // blank.
            var noItem = new ToolStripMenuItem(Lang.T("Script.NoScripts")) { Enabled = false };
            _scriptMenuMI.DropDownItems.Add(noItem);
        }
        else
        {
            foreach (var meta in scripts)
            {
                // Each menu item runs its script with RunAsync without awaiting it, so the menu
                // returns at once.
                var captured = meta;
                var item = new ToolStripMenuItem(captured.Name) { ToolTipText = captured.Description };
                item.Click += (_, _) => _scriptEngine.RunAsync(captured.FilePath);
                _scriptMenuMI.DropDownItems.Add(item);
            }
        }

        _scriptMenuMI.DropDownItems.Add(new ToolStripSeparator());

        _scriptMenuMI.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Script.OpenFolder"), null, (_, _) =>
        {
            string userDir = AppPaths.UserScriptsDir;
            // The folder is created first so Explorer is never sent to a missing path.
            Directory.CreateDirectory(userDir);
            System.Diagnostics.Process.Start("explorer.exe", userDir);
        }));

        _scriptMenuMI.DropDownItems.Add(new ToolStripSeparator());

        _scriptMenuMI.DropDownItems.Add(new ToolStripMenuItem(
            Lang.T("Menu.Script.Output"),
            null,
            (_, _) => OpenScriptOutputDialog()));
    }

    private void ResetSearchLabel()
    {
        // With a document open the label shows the search hint; with none it is blank.
        _hitCountLabel.Text = _document is not null
            ? Lang.T("Status.SearchHint")
            : string.Empty;
    }

    private void UpdateAllStatus()
    {
        // With no document, every label is cleared, the separators are hidden and the title is
        // reset.
        if (_document == null)
        {
            _fileStatusLabel.Text = Lang.T("Status.FileNone");
            _lineStatusLabel.Text = Lang.T("Status.LineNone");
            _encodingStatusLabel.Text = Lang.T("Status.EncodingNone");
            _lineEndingLabel.Text = string.Empty;
            _binaryStatusLabel.Text = string.Empty;
            _foldingStatusLabel.Text = string.Empty;
            _positionLabel.Text = string.Empty;
            _hitCountLabel.Text = string.Empty;
            if (_statusSepPos  != null) _statusSepPos.Visible  = false;
            if (_statusSepEnc  != null) _statusSepEnc.Visible  = false;
            if (_statusSepLE   != null) _statusSepLE.Visible   = false;
            if (_statusSepHit  != null) _statusSepHit.Visible  = false;
            Text = "Galvomex - Universal File Viewer";
            return;
        }

        if (_statusSepPos  != null) _statusSepPos.Visible  = true;
        if (_statusSepEnc  != null) _statusSepEnc.Visible  = true;
        if (_statusSepLE   != null) _statusSepLE.Visible   = true;
        if (_statusSepHit  != null) _statusSepHit.Visible  = true;
        // The hint is written only into an empty label, so an existing hit count or message stays.
        if (string.IsNullOrEmpty(_hitCountLabel.Text)) _hitCountLabel.Text = Lang.T("Status.SearchHint");

        string displayName = _displayName ?? Path.GetFileName(_document.FilePath);
        _fileStatusLabel.Text = Lang.T("Status.FileInfo", displayName, FormatSize(_document.FileSize));
        Text = "Galvomex  [" + displayName + "]";

        // A preamble of any length means the encoding writes a byte order mark; for example, UTF-8
        // with BOM has a 3-byte preamble. The fallback label takes precedence over the BOM label.
        bool hasBom = _document.Encoding.GetPreamble().Length > 0;
        string encKey = _encodingFallback ? "Status.EncodingFallback" : hasBom ? "Status.EncodingBom" : "Status.Encoding";
        _encodingStatusLabel.Text = Lang.T(encKey, _document.Encoding.EncodingName);
        _lineEndingLabel.Text = _document.LineEnding;
        _binaryStatusLabel.Text = _document.MightBeBinary ? Lang.T("Status.BinaryWarning") : string.Empty;
        UpdateFoldingStatus();

        // Which status is shown depends on whether the hex view is visible: an offset for hex, a
        // line and caret position for text.
        if (_hexView.Visible)
            UpdateHexStatus();
        else
            UpdateLineStatus(_textView.CaretLine);
    }

    private void UpdateHexStatus()
    {
        long? offset = _hexView.ActiveOffset;
        if (_hexView.IsEditMode)
        {
            // In edit mode the label shows insert or overwrite, plus the offset when there is one.
            // The offset is padded to eight hex digits, so 255 becomes 000000FF.
            string mode = _hexView.InsertMode ? "Status.HexEditIns" : "Status.HexEditOvr";
            _lineStatusLabel.Text = offset.HasValue
                ? Lang.T(mode) + "  " + Lang.T("Status.HexOffset", $"{offset.Value:X8}")
                : Lang.T(mode);
        }
        else
        {
            _lineStatusLabel.Text = offset.HasValue
                ? Lang.T("Status.HexOffset", $"{offset.Value:X8}")
                : Lang.T("Status.LineNone");
        }
        // Hex mode has no line or column, so the position label is cleared and its separator
        // hidden.
        _positionLabel.Text = string.Empty;
        if (_statusSepPos != null) _statusSepPos.Visible = false;
    }

    private static byte[]? BuildHexSearchPattern(string query, bool isHex, System.Text.Encoding enc)
    {
        try
        {
            if (isHex)
            {
                // In hex mode, spaces, dashes and 0x/0X are removed before the digits are paired.
                // "0x4A 4b" becomes "4A4b", which gives bytes 4A and 4B.
                string hex = query.Replace(" ", "").Replace("-", "").Replace("0x", "").Replace("0X", "").Trim();
                // An empty or odd-length digit string gives null. A non-hex pair makes
                // Convert.ToByte throw, which the catch also turns into null.
                if (hex.Length == 0 || hex.Length % 2 != 0) return null;
                var b = new byte[hex.Length / 2];
                for (int i = 0; i < b.Length; i++)
                    b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                return b;
            }
            // Text queries are encoded with the document's encoding, so the pattern matches the
            // file's actual bytes.
            return enc.GetBytes(query);
        }
        catch { return null; }
    }

    private void HandleHexSearchResult(long? found, int patLen)
    {
        if (found.HasValue)
        {
            // The match offset is stored in _hexSearchOffset before the view scrolls to it and
            // highlights patLen bytes.
            _hexSearchOffset = found.Value;
            _hexView.ScrollToOffset(found.Value, patLen);
            // The found offset is shown in hex without padding, unlike the eight-digit status-bar
            // offset.
            _hitCountLabel.Text = Lang.T("Search.HexFoundAt", $"{found.Value:X}");
        }
        else
        {
            _hitCountLabel.Text = Lang.T("Search.NotFound");
        }
    }

    private void UpdateHexDataInspector()
    {
        if (_hexDataInspector is null || !_hexDataInspector.Visible) return;
        long? cursorOff = _hexView.ActiveOffset;
        // The cursor offset is used first; the selection offset is used only when there is no
        // cursor.
        long? offset = cursorOff.HasValue ? cursorOff : _hexView.SelectedOffset;
        if (!offset.HasValue || _hexView.CurrentLength == 0)
        {
            _hexDataInspector.Clear();
            return;
        }
        var buf = new byte[16];
        // Up to 16 bytes are read. Near the end of the data the buffer is cut to what was read, so
        // 10 bytes left gives a 10-byte array.
        int read = _hexView.ReadBytesAt(offset.Value, buf, 16);
        if (read <= 0) { _hexDataInspector.Clear(); return; }
        if (read < 16) buf = buf[..read];
        _hexDataInspector.SetData(buf, offset.Value);
    }

    private void FillHexSelection()
    {
        if (!_hexView.IsEditMode) return;
        string? val = Prompt.ShowDialog(Lang.T("HexEdit.FillBytePrompt"), Lang.T("HexEdit.FillByteTitle"), this, "00");
        if (val == null) return;
        // The leading run of 0, x and X characters is removed: "0x1F" becomes "1F", and "00"
        // becomes empty, which is parsed as "0". Values above FF fail TryParse and bring up the
        // warning.
        val = val.Trim().TrimStart('0', 'x', 'X');
        if (!byte.TryParse(string.IsNullOrEmpty(val) ? "0" : val, System.Globalization.NumberStyles.HexNumber, null, out byte fillByte))
        {
            System.Windows.Forms.MessageBox.Show(Lang.T("HexEdit.FillByteInvalid"), "Galvomex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _hexView.FillSelection(fillByte);
        // The menu and toolbar are refreshed after the fill.
        UpdateMenuState();
    }

    private void ShowHexEditKeyGuide()
    {
        using var dlg = new HexEditKeyGuideDialog();
        dlg.ShowDialog(this);
    }
}
