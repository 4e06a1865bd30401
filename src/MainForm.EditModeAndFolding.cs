/*
 * Handles leaving HEX edit mode and switching back to the text view, keeps status-bar labels for
 * folding progress, line position and search counts up to date, chooses and starts a folding
 * parser, and builds print documents. Leaving edit mode asks Save/Discard/Cancel, optionally shows
 * a save preview, closes the document handles, awaits the save, then ends edit mode and reopens
 * the file, or recovers if the save throws. _hexEditTransitionInProgress stops a second transition
 * from starting while one is awaiting. ToggleFolding passes context to StartFolding and
 * UpdateFoldingStatus through _foldingUserInitiated and _pendingFoldWarning. A running
 * _foldWarnTimer keeps status updates from overwriting a folding warning until it expires.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm
{
    #region HEX edit mode transitions

    /// <summary>
    /// Used when the HEX toggle is turned off during an edit session: Yes saves, No discards,
    /// Cancel keeps editing. Unlike ConfirmAndLeaveHexEditModeAsync it shows no save preview, and
    /// on success it also restores the text-mode toolbar and switches the visible view.
    /// </summary>
    private async void PromptEndEditAndSwitchToText()
    {
        // A second request while a save is still being awaited returns at once instead of opening
        // another prompt.
        if (_hexEditTransitionInProgress)
            return;

        var result = MessageBox.Show(
            Lang.T("HexEdit.ConfirmSaveOnSwitch"),
            "Galvomex",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);

        if (result == DialogResult.Cancel)
            return;

        var save = result == DialogResult.Yes;
        // Path and encoding are read before the document handles are closed, so the file can still
        // be reopened afterwards on both the success and failure paths.
        var filePath = _document?.FilePath;
        var encoding = _document?.Encoding;
        // Records whether CloseDocumentHandles finished, so the failure path only reopens a
        // document that was really closed.
        var docClosed = false;

        _hexEditTransitionInProgress = true;
        try
        {
            if (save)
            {
                try
                {
                    CloseDocumentHandles();
                    docClosed = true;

                    // The hex view is disabled while the save is awaited so it takes no input
                    // mid-save; the finally re-enables it even when the save throws.
                    _hexView.Enabled = false;
                    try
                    {
                        // ConfigureAwait(true) resumes on the UI thread, which the control updates
                        // after the await require.
                        await _hexView.SaveEditSessionAsync(_settings.HexEditCreateBackup).ConfigureAwait(true);
                    }
                    finally
                    {
                        _hexView.Enabled = true;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Lang.T("HexEdit.SaveFailed", ex.Message), "Galvomex",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);

                    // Recovery depends on the session state: if the session survived and the
                    // document was closed, only the document is reopened and editing continues; if
                    // the session was disposed, edit mode is ended and the file reloaded;
                    // otherwise nothing is reopened.
                    if (!_hexView.IsSessionDisposed && docClosed && filePath != null && encoding != null)
                        OpenDocumentOnly(filePath, encoding, false);
                    else if (_hexView.IsSessionDisposed && filePath != null)
                        ForceEndHexEditAndReload(filePath);

                    // The toggle and menu item are checked again so the UI still shows HEX mode
                    // after a failed save.
                    _hexToggleButton.Checked = true;
                    if (_hexMI != null) _hexMI.Checked = true;
                    return; // do not switch to Text on failure
                }
            }

            // Edit mode ends before the file is reopened; the file watcher and menu state are then
            // reapplied for the non-editing state.
            _hexView.EndEditMode();
            UpdateTitleForEditMode();
            ApplyFileWatcher(_settings.WatchFileChanges);
            UpdateMenuState();

            // After a save both the document and the hex view are reloaded from the saved file;
            // after a discard only the hex view is reloaded from the document's path.
            if (save && filePath != null && encoding != null)
            {
                OpenDocumentOnly(filePath, encoding, true);
                _hexView.OpenFile(filePath);
            }
            else if (!save && _document != null)
            {
                _hexView.OpenFile(_document.FilePath);
            }

            // Restores the text-mode toolbar: the byte-search button is hidden, regex search
            // returns, and the search placeholder switches to its text wording.
            _hexToggleButton.Checked = false;
            if (_hexMI != null) _hexMI.Checked = false;
            _hexBytesButton.Visible = false;
            _regexToggleButton.Visible = true;
            ToggleHexStructurePanel(false);
            _searchTextBox.ToolTipText = Lang.T("Search.Placeholder.Text");
            SwitchHexToText();
            UpdateMenuState();
        }
        finally
        {
            // Cleared in finally so that the early return after a failed save also releases the
            // guard.
            _hexEditTransitionInProgress = false;
        }
    }

    /// <summary>
    /// Hides the hex view and inspector and shows the text view at the same file position the hex
    /// view was at.
    /// </summary>
    private void SwitchHexToText()
    {
        _hexView.Visible = false;
        _textView.Visible = true;
        if (_hexDataInspector != null)
            _hexDataInspector.Visible = false;

        // Use the caret position (SelectedOffset) if set; fall back to the scroll top
        // (CurrentTopOffset) for safety.
        var initialOffset = _hexView.SelectedOffset ?? _hexView.CurrentTopOffset ?? 0;
        _textView.ScrollToFileOffset(initialOffset, true);
        // In column view the CSV cell under the new caret is activated so cell navigation starts
        // from the mapped position.
        if (_textView.ColumnViewEnabled)
            _textView.ActivateCsvCellAtCaret();
        _textView.Focus();
    }



    /// <summary>
    /// Toggles CSV-like column view from UI, confirming save if in HEX edit mode.
    /// </summary>
    private async Task SetColumnViewFromUiAsync(bool csvOn)
    {
        // The previous state is kept so the button and menu can be reverted if the user cancels
        // leaving edit mode.
        var previous = _textView.ColumnViewEnabled;

        if (csvOn && _hexToggleButton.Checked && _hexView.IsEditMode)
        {
            // No CSV in HEX / edit — restore button/menu to previous state, then confirm save dialog
            _colViewButton.Checked = previous;
            if (_colViewMI != null)
                _colViewMI.Checked = previous;

            // On cancel the method returns with the controls already reverted to the previous
            // state.
            var proceed = await ConfirmAndLeaveHexEditModeAsync();
            if (!proceed)
                return;
        }

        // A macro step is recorded only when the state really changes, so repeated clicks add no
        // duplicate steps.
        if (previous != csvOn)
            _macroRecorder.RecordSetCsvMode(csvOn);
        _textView.ColumnViewEnabled = csvOn;
        _colViewButton.Checked = csvOn;
        if (_colViewMI != null)
            _colViewMI.Checked = csvOn;

        // Column view lives only in the text view, so enabling it while HEX is shown triggers the
        // HEX toggle's own click handling.
        if (csvOn && _hexToggleButton.Checked)
            _hexToggleButton.PerformClick(); // HEX → Text switch
    }

    /// <summary>
    /// When in HEX edit mode, prompts for save/cancel then exits edit mode
    /// and reopens the original file in Text mode. Returns false on cancel.
    /// </summary>
    private async Task<bool> ConfirmAndLeaveHexEditModeAsync()
    {
        // Not editing counts as success so callers go ahead; a transition already running counts
        // as a cancel.
        if (!_hexView.IsEditMode) return true;
        if (_hexEditTransitionInProgress) return false;

        var result = MessageBox.Show(
            Lang.T("HexEdit.ConfirmSaveOnSwitch"),
            "Galvomex",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);

        if (result == DialogResult.Cancel) return false;

        var save = result == DialogResult.Yes;
        var filePath = _document?.FilePath;
        var encoding = _document?.Encoding;
        var docClosed = false;

        _hexEditTransitionInProgress = true;
        try
        {
            if (save)
            {
                if (filePath != null)
                {
                    // Change ranges and byte counts feed the preview; a null original length is
                    // shown as 0.
                    var ranges = _hexView.GetChangedRanges();
                    var inserted = _hexView.EditSessionInsertedBytes;
                    var deleted = _hexView.EditSessionDeletedBytes;
                    var overwritten = _hexView.EditSessionOverwrittenBytes;
                    var originalLength = _hexView.EditSessionOriginalLength ?? 0L;
                    var currentLength = _hexView.CurrentLength;

                    using var previewDlg = new HexSavePreviewDialog(
                        ranges, inserted, deleted, overwritten, originalLength, currentLength, filePath);
                    // Closing the preview without OK aborts before any handle is closed. With no
                    // file path the preview is skipped and the save runs directly.
                    if (previewDlg.ShowDialog(this) != DialogResult.OK)
                        return false;
                }

                try
                {
                    CloseDocumentHandles();
                    docClosed = true;

                    _hexView.Enabled = false;
                    try
                    {
                        await _hexView.SaveEditSessionAsync(_settings.HexEditCreateBackup).ConfigureAwait(true);
                    }
                    finally
                    {
                        _hexView.Enabled = true;
                    }
                }
                catch (Exception ex)
                {
                    // Recovery matches PromptEndEditAndSwitchToText; returning false afterwards
                    // stops callers such as the close path from going on.
                    MessageBox.Show(Lang.T("HexEdit.SaveFailed", ex.Message), "Galvomex",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (!_hexView.IsSessionDisposed && docClosed && filePath != null && encoding != null)
                        OpenDocumentOnly(filePath, encoding, false);
                    else if (_hexView.IsSessionDisposed && filePath != null)
                        ForceEndHexEditAndReload(filePath);
                    return false;
                }
            }

            _hexView.EndEditMode();
            UpdateTitleForEditMode();
            ApplyFileWatcher(_settings.WatchFileChanges);
            UpdateMenuState();

            if (save && filePath != null && encoding != null)
            {
                // The third argument is false here, while PromptEndEditAndSwitchToText passes true
                // after its save.
                OpenDocumentOnly(filePath, encoding, false);
                _hexView.OpenFile(filePath);
            }
            else if (!save && _document != null)
            {
                _hexView.OpenFile(_document.FilePath);
            }

            return true;
        }
        finally
        {
            _hexEditTransitionInProgress = false;
        }
    }

    /// <summary>
    /// The form closes only if leaving edit mode succeeded; _forceClose is set before Close is
    /// called.
    /// </summary>
    private async Task ConfirmAndLeaveHexEditModeThenCloseAsync()
    {
        if (await ConfirmAndLeaveHexEditModeAsync())
        {
            _forceClose = true;
            Close();
        }
    }

    #endregion

    /// <summary>
    /// The title shows the display name, or the file name if there is none, and adds an editing
    /// marker while the hex view is in edit mode.
    /// </summary>
    private void UpdateTitleForEditMode()
    {
        if (_document == null) return;
        var name = _displayName ?? Path.GetFileName(_document.FilePath);
        Text = _hexView.IsEditMode
            ? $"Galvomex  [{name}] [{Lang.T("HexEdit.TitleEditing")}]"
            : $"Galvomex  [{name}]";
    }

    /// <summary>
    /// Permanent messages just replace the label. Temporary ones start a 5-second timer whose first
    /// tick clears the label and disposes the timer, so it fires only once.
    /// </summary>
    private void ShowStatusMessage(string message, bool temporary)
    {
        _binaryStatusLabel.Text = message;
        if (!temporary) return;
        var timer = new System.Windows.Forms.Timer { Interval = 5000 };
        timer.Tick += (_, _) =>
        {
            _binaryStatusLabel.Text = string.Empty;
            timer.Dispose();
        };
        timer.Start();
    }

    private void UpdateFoldingStatus()
    {
        if (_document == null || _foldingManager == null || !_foldButton.Checked || !_foldingManager.IsEnabled)
        {
            // While a fold warning timer is running the label is left untouched, so the warning
            // stays visible for its full 5 seconds.
            if (_foldWarnTimer == null)
                _foldingStatusLabel.Text = string.Empty;
            return;
        }

        // A user-started fold that finds no blocks gets a warning; otherwise the label is cleared
        // and the user flag reset, so later parses do not warn.
        if (_foldingManager.IsParseFinished)
        {
            // Parse just completed after a user-initiated fold action with 0 folds found
            if (_foldingUserInitiated && _foldingManager.FoldCount == 0)
            {
                _foldingUserInitiated = false;
                ShowFoldWarning(Lang.T("Fold.Warning.NoFolds"));
                return;
            }

            if (_foldWarnTimer == null)
                _foldingStatusLabel.Text = string.Empty;
            _foldingUserInitiated = false;
            return;
        }

        // Blocks still being parsed — show progress %
        var fileSize = Math.Max(1L, _document.FileSize);
        var progressOffset = Math.Max(0L, Math.Min(fileSize, _foldingManager.ProgressUpToOffset));
        var pct = (int)Math.Min(100L, progressOffset * 100L / fileSize);
        _foldingStatusLabel.Text = Lang.T("Status.StructureParsing", pct);
    }

    /// <summary>
    /// Extension-based language detection for syntax highlighting (no Auto sniffing).
    /// </summary>
    private static string GetSyntaxLanguageForFile(string filePath)
    {
        // Only the extension is used; an unknown extension gives an empty string, which turns
        // highlighting off in ApplySyntaxHighlightForCurrentFile.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".json" or ".jsonl" => "json",
            ".xml" or ".config" or ".plist" or ".svg" or ".xhtml" => "xml",
            ".html" or ".htm" => "html",
            ".ps1" or ".psm1" or ".psd1" => "powershell",
            _ => ""
        };
    }

    /// <summary>
    /// Applies syntax highlighting according to the current file extension and settings.
    /// </summary>
    private void ApplySyntaxHighlightForCurrentFile()
    {
        if (_document == null)
        {
            _textView.SyntaxLanguage = "";
            _textView.SyntaxHighlightEnabled = false;
            return;
        }

        var lang = GetSyntaxLanguageForFile(_document.FilePath);
        _textView.SyntaxLanguage = lang;
        // Highlighting is on only when the setting is on and the extension maps to a language.
        _textView.SyntaxHighlightEnabled = _settings.SyntaxHighlight && !string.IsNullOrEmpty(lang);
    }

    /// <summary>Also refreshes the folding/parsing % display as parsing progresses</summary>
    private void OnFoldingParseChunkCompleted(object? sender, EventArgs e)
    {
        // Both parse events from the folding manager end up here; BeginInvoke moves the status and
        // navigator update onto the UI thread, and it is skipped before the window handle exists
        // because BeginInvoke needs one.
        if (!IsHandleCreated) return;
        BeginInvoke(() =>
        {
            UpdateFoldingStatus();
            if (_navigatorButton.Checked)
                _symbolNavigatorView?.NotifyStructureSourceChanged();
        });
    }

    private void ApplyWrapMode(string mode)
    {
        _settings.WrapMode = mode;
        // Modes are compared as strings: anything other than NoWrap counts as on, but only
        // WrapToWindow and WrapToColumn select an engine mode; any other value gives the engine
        // NoWrap.
        var on = mode != "NoWrap";
        var window = mode == "WrapToWindow";
        var column = mode == "WrapToColumn";

        _wrapToggleButton.Checked = on;
        _wrapWindowButton.Checked = window;
        _wrapColumnButton.Checked = column;
        _wrapWindowButton.Visible = on;
        _wrapColumnButton.Visible = on;
        _wrapColumnTextBox.Visible = column;

        if (_wrapNoWrapMI != null) _wrapNoWrapMI.Checked = !on;
        if (_wrapWindowMI != null) _wrapWindowMI.Checked = window;
        if (_wrapColumnMI != null) _wrapColumnMI.Checked = column;

        _textView.WrapEngine.Mode = column ? WrapMode.WrapToColumn : window ? WrapMode.WrapToWindow : WrapMode.NoWrap;
        // Cached wrap layout depends on the mode, so it is cleared before the view is redrawn.
        _textView.WrapEngine.ClearCache();
        _textView.InvalidateView();
    }

    /// <summary>Status bar display for vi mode: nothing when OFF, 'vi' or 'less' per binding style when ON</summary>
    private string ViModeStatusText()
    {
        if (!_settings.ViMode) return "";
        return _settings.ViBindingStyle == ViBindingStyle.Less ? "less" : "vi";
    }

    private void UpdateLineStatus(long? caretLine)
    {
        var lineIndex = _textView.GetStatusLine();
        var col = _textView.GetStatusColumn();
        // Line and column from the text view are zero-based and shown one-based.
        _lineStatusLabel.Text = lineIndex.HasValue
            ? Lang.T("Status.LineInfo", lineIndex.Value + 1, col + 1)
            : Lang.T("Status.LineNone");
        if (lineIndex.HasValue && _document != null)
        {
            var estTotal = _document.LineCountEstimate;
            // The position percentage uses the estimated line count; e.g. line index 499 of an
            // estimate of 1000 shows 49%. An estimate of 0 shows 0%.
            var pct = estTotal > 0 ? (int)Math.Min(100L, lineIndex.Value * 100L / estTotal) : 0;
            _positionLabel.Text = pct + "%";
        }
        else
        {
            _positionLabel.Text = string.Empty;
        }
    }

    private void UpdateSearchCountLabel(string keyword)
    {
        // A negative total means counting has not finished and is shown as "?"; keywords longer
        // than 20 characters are cut to 20 plus an ellipsis.
        var idx = $"{_searchMatchIndex:N0}";
        var total = _searchMatchTotal >= 0 ? $"{_searchMatchTotal:N0}" : "?";
        _hitCountLabel.Text = Lang.T("Search.FoundAtCount",
            keyword.Length > 20 ? keyword[..20] + "…" : keyword, idx, total);
    }

    private void StartSearchCountAsync(string keyword)
    {
        // Any earlier count is cancelled. The new token source and the document are copied into
        // locals, so this task keeps its own token even after a newer search replaces the field.
        _searchCountCts?.Cancel();
        _searchCountCts = new CancellationTokenSource();
        var cts = _searchCountCts;
        var doc = _document;
        var isRegex = _regexToggleButton.Checked;

        Task.Run(() =>
        {
            if (doc == null) return;
            try
            {
                var engine = new SearchEngine();
                var q = SearchQuery.Parse(keyword, false, isRegex);
                // Counting runs on a thread-pool thread; the result reaches the label through
                // Invoke only if it was not cancelled. Exceptions, including cancellation, are
                // ignored and leave the total unchanged.
                var count = engine.CountAll(doc, q, cts.Token);
                if (!cts.IsCancellationRequested)
                    Invoke(() =>
                    {
                        _searchMatchTotal = count;
                        UpdateSearchCountLabel(keyword);
                    });
            }
            catch { }
        });
    }

    private void AddSearchHistory(string keyword)
    {
        _settings.AddSearchHistory(keyword);
        // The typed text is saved and written back after the drop-down items are rebuilt from the
        // updated history.
        var current = _searchTextBox.Text;
        _searchTextBox.Items.Clear();
        foreach (var item in _settings.SearchHistory)
            _searchTextBox.Items.Add(item);
        _searchTextBox.Text = current;
        _filterView?.SetAppSettings(_settings);
    }

    /// <summary>
    /// Enter runs FindNext and suppresses the key press so the text box gets no Enter character; in
    /// vi mode Enter and Escape both return focus to the text view.
    /// </summary>
    private void SearchTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            FindNext();
            e.Handled = true;
            e.SuppressKeyPress = true;
            if (_textView.ViMode)
                _textView.Focus();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            if (_textView.ViMode)
                _textView.Focus();
            e.Handled = true;
        }
    }

    private static string FormatSize(long size)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = size;
        var i = 0;
        // Divides by 1024 until the value is under 1024 or the largest unit is reached; e.g. 1536
        // gives "1.5 KB", and values past TB stay in TB.
        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return $"{value:0.##} {units[i]}";
    }

    /// <summary>
    /// Keeps the toolbar button and menu item in sync and refreshes the menus.
    /// </summary>
    private void SetFoldChecked(bool value)
    {
        _foldButton.Checked = value;
        if (_foldToggleMI != null)
            _foldToggleMI.Checked = value;
        UpdateMenuState();
    }

    private void ToggleFolding(bool enabled)
    {
        // The pending warning is cleared first so StartFolding can set a new one; it is shown
        // after UpdateFoldingStatus so the status refresh cannot wipe it.
        _pendingFoldWarning = null;
        _macroRecorder.RecordSetFolding(enabled);

        SetFoldChecked(enabled);

        if (enabled)
        {
            // The user flag is set before StartFolding so an unsupported format or an empty parse
            // gives a warning. A manager that already exists is reused without a reparse.
            _foldingUserInitiated = true;
            if (_foldingManager == null && _document != null)
                StartFolding(_document.FilePath);

            _textView.Folding = _foldingManager;
        }
        else
        {
            _foldingUserInitiated = false;
            _textView.Folding = null;
        }

        ApplySyntaxHighlightForCurrentFile();
        UpdateFoldingStatus();
        RefreshNavigatorContext();

        if (_pendingFoldWarning != null)
            ShowFoldWarning(_pendingFoldWarning);

        _textView.Invalidate();
    }

    /// <summary>
    /// Any running warning timer is replaced. The field going back to null on the tick is how
    /// UpdateFoldingStatus knows no warning is showing.
    /// </summary>
    private void ShowFoldWarning(string text)
    {
        _foldWarnTimer?.Stop();
        _foldWarnTimer?.Dispose();

        _foldingStatusLabel.Text = text;
        _foldingStatusLabel.ForeColor = System.Drawing.Color.OrangeRed;

        _foldWarnTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        _foldWarnTimer.Tick += (_, _) =>
        {
            _foldingStatusLabel.Text = string.Empty;
            _foldingStatusLabel.ForeColor = System.Drawing.SystemColors.ControlText;
            _foldWarnTimer?.Stop();
            _foldWarnTimer?.Dispose();
            _foldWarnTimer = null;
        };
        _foldWarnTimer.Start();
    }

    private void StartFolding(string filePath)
    {
        if (_document == null) return;

        // With folding Off the view gets no folding manager and the toggle is unchecked; any
        // existing manager is left as it is.
        if (_settings.FoldingMode == "Off")
        {
            _textView.Folding = null;
            ApplySyntaxHighlightForCurrentFile();
            SetFoldChecked(false);
            RefreshNavigatorContext();
            return;
        }

        // Auto mode: resolve via extension; if unsupported, sniff content
        IFoldingParser? parser = null;
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        // Explicit Json or Xml modes override the extension; HTML only comes from an Auto-mode
        // extension and uses the XML parser in HTML mode.
        if (_settings.FoldingMode == "Json" ||
            (_settings.FoldingMode == "Auto" &&
             (ext == ".json" || ext == ".jsonl")))
            parser = new JsonFoldingParser();
        else if (_settings.FoldingMode == "Xml" ||
                 (_settings.FoldingMode == "Auto" &&
                  (ext == ".xml" || ext == ".config" || ext == ".plist" || ext == ".svg" || ext == ".xhtml")))
            parser = new XmlFoldingParser(false);
        else if (_settings.FoldingMode == "Auto" &&
                 (ext == ".html" || ext == ".htm"))
            parser = new XmlFoldingParser(true);

        // Content sniffing only applies in Auto mode; a mode with no matching branch leaves the
        // parser null.
        if (parser == null && _settings.FoldingMode == "Auto")
            // If extension is unrecognized, decide by reading the first bytes of the file
            parser = SniffFoldableFormat(_document) switch
            {
                "json" => new JsonFoldingParser(),
                "html" => new XmlFoldingParser(true),
                "xml" => new XmlFoldingParser(false),
                _ => null
            };

        if (parser == null)
        {
            // The previous file's manager goes too, so turning folding on later parses this file.
            _foldingManager?.Dispose();
            _foldingManager = null;
            _textView.Folding = null;
            ApplySyntaxHighlightForCurrentFile();
            SetFoldChecked(false);
            if (_foldingUserInitiated)
                _pendingFoldWarning = Lang.T("Fold.Warning.UnsupportedFormat");
            RefreshNavigatorContext();
            return;
        }

        // Handlers are removed before the old manager is disposed so its late events cannot update
        // the status for the new file.
        if (_foldingManager != null)
        {
            _foldingManager.ParseChunkCompleted -= OnFoldingParseChunkCompleted;
            _foldingManager.ParseProgressChanged -= OnFoldingParseChunkCompleted;
        }

        _foldingManager?.Dispose();
        _foldingManager = new FoldingManager();
        // Handlers are attached before Start so no early progress event is missed.
        _foldingManager.ParseChunkCompleted += OnFoldingParseChunkCompleted;
        _foldingManager.ParseProgressChanged += OnFoldingParseChunkCompleted;
        _foldingManager.Start(_document, parser);

        SetFoldChecked(true);
        _textView.Folding = _foldingManager;
        RefreshNavigatorContext();
        ApplySyntaxHighlightForCurrentFile();
        UpdateFoldingStatus();
    }

    /// <summary>
    /// Reads the first few non-blank lines to determine content structure (JSON, XML, HTML)
    /// </summary>
    private static string? SniffFoldableFormat(LargeFileDocument doc)
    {
        // Up to 30 lines are read, blank ones included, but only the first non-blank line decides;
        // e.g. "  [1,2]" gives json, "<!DOCTYPE html>" gives html, "<!-- c -->" gives xml, "</a>"
        // gives xml and "key=value" gives null.
        var checked_ = 0;
        foreach (var (_, _, entry) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            var line = entry;
            if (++checked_ > 30) break; // Inspect up to 30 lines

            var trim = line.TrimStart();
            if (string.IsNullOrEmpty(trim)) continue;

            if (trim[0] == '{' || trim[0] == '[') return "json";
            if (trim.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)) return "xml";
            // DOCTYPE is checked before the general "<!" test, otherwise HTML files would be taken
            // as XML.
            if (trim.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)) return "html";
            if (trim.StartsWith("<!")) return "xml";
            if (trim[0] == '<' && trim.Length > 1 && (char.IsLetter(trim[1]) || trim[1] == '/')) return "xml";

            // Skip if first content is not a tag
            break;
        }

        return null;
    }

    private void ShowBookmarkListDialog()
    {
        // The list opens only when bookmarks exist and is modeless, so the text view stays usable.
        if (!_textView.HasBookmarks) return;
        var dlg = new BookmarkListDialog(_textView);
        dlg.Show(this);
    }

    private void ShowLongLineDialog()
    {
        if (_document == null)
        {
            MessageBox.Show(this, Lang.T("Msg.FileNotOpen"), Lang.T("Msg.LongLineTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The threshold setting is in kilobytes; e.g. 64 becomes 65536 bytes.
        var thresholdBytes = _settings.LongLineThresholdKB * 1024;
        var dlg = new LongLineDialog(_document, LongLineDialog.ScanMode.LongLines, thresholdBytes);
        // A jump scrolls to the reported byte offset and scans that region on demand, so long
        // lines far into the file can be reached.
        dlg.JumpRequested += (_, offset) =>
            _textView.ScrollToFileOffset(offset, false, onDemandRegionScan: true);
        dlg.Show(this);
    }

    private void ShowEncodingErrorDialog()
    {
        if (_document == null)
        {
            MessageBox.Show(this, Lang.T("Msg.FileNotOpen"), Lang.T("Msg.EncErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The same dialog is used in encoding-error mode with 1024 as its numeric argument.
        var dlg = new LongLineDialog(_document, LongLineDialog.ScanMode.EncodingErrors, 1024);
        dlg.JumpRequested += (_, offset) =>
            _textView.ScrollToFileOffset(offset, false, onDemandRegionScan: true);
        dlg.Show(this);
    }

    private PrintDocument CreatePrintDocument()
    {
        // Needs an open document. The document and print settings are captured once, so later
        // print events use the values from creation time.
        var doc = _document!;
        var settings = _printSettings;

        var pd = new PrintDocument();
        pd.DocumentName = Path.GetFileName(doc.FilePath ?? "Galvomex");
        pd.DefaultPageSettings.Margins = new Margins(
            settings.MarginLeft, settings.MarginRight, settings.MarginTop, settings.MarginBottom);
        pd.BeginPrint += (_, _) =>
        {
            if (_printPreviewMode || _previewRenderAbort) return;
            _printCurrentLine = settings.SelectionOnly && settings.SelectionStartLine >= 0
                ? settings.SelectionStartLine : 0;
            _printCurrentOffset = doc.GetLineStartOffset(_printCurrentLine);
            _printCurrentPage = 0;
            // An existing page-offset cache is reused and flagged as such; without one, a fresh
            // cache is created for this print run.
            _printUsingCache = _printPageOffsetCache != null;
            if (!_printUsingCache)
                _printPageOffsetCache = new();
        };
        pd.PrintPage += (sender, e) =>
        {
            PrintPageHandler(e, doc, settings);
        };

        return pd;
    }
}
