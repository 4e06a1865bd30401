/*
 * Connects the main window's toolbar buttons, labels, text view, hex view, filter panel and symbol
 * navigator to the form's actions, then applies the stored settings to every view and resolves the
 * theme. Most handlers keep a toolbar button and its matching menu item checked together and then
 * call a helper or a text-view method. The form's fields are shared state across the handlers: the
 * open document, the hex search offset, the search-count keyword and the settings object. Closing
 * can be turned into hiding to the tray or a deferred close after hex edits end; otherwise window
 * bounds, session and settings are saved.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm : Form
{
    /// <summary>
    /// Subscribes every UI event once, applies the settings, fills the recent-files menu, the tray
    /// icon, the script engine and the search history box, and re-reads menu state when the form is
    /// first shown.
    /// </summary>
    private void WireEvents()
    {
        _openButton.Click += (_, _) => OpenFile();

        // While a search worker runs, Find Next acts as a cancel button. In hex view it searches
        // bytes from one past the last hit, so repeated clicks walk forward through the file.
        _findNextButton.Click += (_, _) =>
        {
            if (_hexView.Visible && _document is not null)
            {
                string keyword = _searchTextBox.Text.Trim();
                if (string.IsNullOrEmpty(keyword))
                {
                    return;
                }

                // A keyword in either spaced or dense hex form is searched as raw bytes; any other
                // keyword is encoded with the document's encoding.
                bool isHex = IsHexPattern(keyword) || IsDenseHexPattern(keyword);
                if (_hexView.IsEditMode)
                {
                    // A null pattern means the keyword could not be turned into bytes, so the
                    // click does nothing.
                    byte[]? pattern = BuildHexSearchPattern(keyword, isHex, _document.Encoding);
                    if (pattern is null)
                    {
                        return;
                    }

                    // In edit mode the search runs over the hex view's own bytes rather than
                    // reading the file by path.
                    long? hit = _hexView.FindBytesForward(pattern, _hexSearchOffset + 1L);
                    HandleHexSearchResult(hit, pattern.Length);
                    return;
                }

                // Outside edit mode the engine reads the file at the document's path, starting one
                // byte after the previous hit offset.
                long? found = isHex
                    ? _hexSearchEngine.FindHex(_document.FilePath, _hexSearchOffset + 1L, keyword, true)
                    : _hexSearchEngine.FindText(_document.FilePath, _hexSearchOffset + 1L, keyword, _document.Encoding, true);
                // The match length passed on is in bytes, not characters: "abc" counts as 3 bytes
                // in UTF-8 but 6 in UTF-16.
                int patternLength = isHex
                    ? HexSearchEngine.GetPatternLength(keyword, isHex)
                    : _document.Encoding.GetByteCount(keyword);
                HandleHexSearchResult(found, patternLength);
                return;
            }

            if (_searchWorker is not null && _searchWorker.IsBusy)
            {
                // Cancellation only stops the worker; the label goes back to Find Next at once
                // rather than waiting for the worker to finish.
                _searchWorker.CancelAsync();
                _findNextButton.Text = Lang.T("Search.FindNext");
                return;
            }

            FindNext();
        };

        _gotoLineButton.Click += (_, _) => GoToLine();
        _bmListButton.Click += (_, _) => ShowBookmarkListDialog();
        _addHighlightButton.Click += (_, _) => AddHighlightRule();
        _findDialogToolbarButton.Click += (_, _) => OpenFindDialog();
        _findPrevButton.Click += (_, _) => FindPrev();
        _rangeSearchToolbarButton.Click += (_, _) => RangeSearch();
        _gotoTimestampToolbarButton.Click += (_, _) => GotoTimestampDialog();
        _navBackToolbarButton.Click += (_, _) => _textView.NavigateBack();
        _navForwardToolbarButton.Click += (_, _) => _textView.NavigateForward();
        _reloadToolbarButton.Click += (_, _) => ReloadFile();
        _printPreviewToolbarButton.Click += (_, _) => PrintPreviewFile();
        _fileInfoToolbarButton.Click += (_, _) => ShowFileInfo();
        _bmToggleToolbarButton.Click += (_, _) => _textView.ToggleBookmark();
        _nextBmToolbarButton.Click += (_, _) => _textView.JumpToNextBookmark();
        _multiGrepToolbarButton.Click += (_, _) => OpenMultiFileGrep();
        _aggregateToolbarButton.Click += (_, _) => OpenPatternAggregate();
        _regexExtractToolbarButton.Click += (_, _) => OpenRegexExtract();
        _fileHighlightToolbarButton.Click += (_, _) => ShowFileHighlightDialog();
        _longLineToolbarButton.Click += (_, _) => ShowLongLineDialog();
        _encErrorToolbarButton.Click += (_, _) => ShowEncodingErrorDialog();
        _aiScriptToolbarButton.Click += (_, _) => OpenAiScriptDialog();
        _aiHighlightToolbarButton.Click += (_, _) => OpenAiHighlightAsync();
        _extEditToolbarButton.Click += (_, _) => _textView.OpenInExternalEditor();

        _alwaysOnTopToolbarButton.Click += (_, _) =>
        {
            TopMost = _alwaysOnTopToolbarButton.Checked;
            if (_alwaysOnTopMI is not null)
            {
                _alwaysOnTopMI.Checked = _alwaysOnTopToolbarButton.Checked;
            }
        };

        _searchTextBox.KeyDown += SearchTextBox_KeyDown;
        // Typing a different keyword invalidates the "match n of m" counters: the index goes to 0,
        // the total to -1, and any running count for the old keyword is cancelled.
        _searchTextBox.TextChanged += (_, _) =>
        {
            if (_searchCountKeyword != _searchTextBox.Text)
            {
                _searchMatchIndex = 0;
                _searchMatchTotal = -1;
                _searchCountKeyword = null;
                _searchCountCts?.Cancel();
            }
        };

        _encodingComboBox.SelectedIndexChanged += EncodingComboBox_SelectedIndexChanged;

        // Jumps move the caret or the first line; the menus then follow Back/Forward's state.
        _textView.CaretLineChanged += (_, line) => { UpdateLineStatus(line); UpdateMenuState(); };
        // Scrolling leaves the caret line unchanged, so the status is refreshed from the current
        // caret line.
        _textView.FirstVisibleLineChanged += (_, _) => { UpdateLineStatus(_textView.CaretLine); UpdateMenuState(); };
        _textView.ColumnGuidesChanged += (_, _) => _settings.Save();

        // Hiding the filter panel only collapses the split's second pane; the document is handed
        // to the filter view each time the panel is shown, so it matches the file that is
        // currently open.
        _filterButton.Click += (_, _) =>
        {
            if (_splitContainer is null || _filterView is null)
            {
                return;
            }

            bool showFilter = _filterButton.Checked;
            _splitContainer.Panel2Collapsed = !showFilter;
            if (showFilter && _document is not null)
            {
                _filterView.SetDocument(_document);
            }
        };

        // Kept separate from Click so the menu item follows Checked however it changes.
        _filterButton.CheckedChanged += (_, _) =>
        {
            if (_filterMI is not null)
            {
                _filterMI.Checked = _filterButton.Checked;
            }
        };

        _navigatorButton.Click += (_, _) => ToggleNavigatorPanel(_navigatorButton.Checked);

        if (_filterView is not null)
        {
            _filterView.SetAppSettings(_settings);

            _filterView.JumpRequested += (_, args) =>
            {
                // A negative offset means there is no jump target. A negative extent becomes null,
                // so (4096, -1) scrolls to offset 4096 with no extent.
                if (args.Item1 >= 0L)
                {
                    long? extent = args.Item2 < 0L ? null : args.Item2;
                    _textView.ScrollToFileOffset(args.Item1, true, extent, false, true, null, true);
                    _textView.Focus();
                }
            };

            _filterView.GrepProgress += (_, args) =>
            {
                // Item3 marks the final report: the label then shows the hit count, or the no-hits
                // text when the count is 0. Until then it shows both progress values.
                if (args.Item3)
                {
                    _hitCountLabel.Text = args.Item2 > 0
                        ? Lang.T("MultiGrep.HitCount", $"{args.Item2:N0}")
                        : Lang.T("MultiGrep.NoHits");
                    return;
                }

                _hitCountLabel.Text = Lang.T("MultiGrep.Searching", args.Item1, $"{args.Item2:N0}");
            };

            // Each filter line becomes a bookmark at its file offset, and the status reports how
            // many lines were passed in.
            _filterView.BookmarkAllRequested += (_, lines) =>
            {
                foreach (FilterView.FilterLine line in lines)
                {
                    _textView.AddBookmarkFromFilterResult(line.Offset, line.Text);
                }

                _fileStatusLabel.Text = Lang.T("Filter.BookmarkAllDone", lines.Count);
            };

            // The text view is given the filter's hit offsets again after each change to the
            // results, so its markers follow the current filter.
            _filterView.ResultsChanged += (_, _) => _textView.SetFilterHits(_filterView.GetHitOffsets());

            _filterView.SearchHistoryAdded += (_, keyword) => AddSearchHistory(keyword);
        }

        if (_symbolNavigatorView is not null)
        {
            _symbolNavigatorView.JumpRequested += (_, args) =>
            {
                if (args.Item1 >= 0L)
                {
                    long? extent = args.Item2 < 0L ? null : args.Item2;
                    _textView.ScrollToFileOffset(args.Item1, true, extent, false, true, null, true);
                    _textView.Focus();
                }
            };
        }

        // Column filtering needs both an open document and the filter panel; a cancelled dialog or
        // an empty pattern does nothing and adds no history entry.
        _textView.CsvColumnFilterRequested += (_, colIndex) =>
        {
            LargeFileDocument? document = _document;
            if (document is null || _filterView is null)
            {
                return;
            }

            string columnName = ExcelColumnName.Get(colIndex);
            // The modal dialog is disposed by the using once the pattern and options have been
            // read.
            using var dialog = new CsvColumnFilterDialog(columnName, _settings.SearchHistory);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            if (string.IsNullOrEmpty(dialog.Pattern))
            {
                return;
            }

            AddSearchHistory(dialog.Pattern);
            // PerformClick goes through the filter button's Click handler, so the pane is expanded
            // and given the document before the column filter runs.
            if (!_filterButton.Checked)
            {
                _filterButton.PerformClick();
            }

            _filterView.RunColumnFilter(colIndex, _textView.CsvSeparator, dialog.Pattern, dialog.IsRegex, dialog.IgnoreCase);
        };

        _textView.CsvColumnAggregateRequested += (_, colIndex) =>
        {
            LargeFileDocument? document = _document;
            if (document is null)
            {
                return;
            }

            // The aggregate dialog is modeless and shown with this form as owner, so several can
            // stay open at the same time.
            var dialog = new CsvAggregateDialog(document, colIndex, _textView.CsvSeparator);
            dialog.Show(this);
        };

        _textView.TailWatchMatched += (_, _) => _fileStatusLabel.Text = Lang.T("Tail.WatchMatched");

        _textView.TailPaused += (_, _) =>
        {
            _fileStatusLabel.Text = Lang.T("Tail.Paused");
            _tailNewLinesLabel.Text = string.Empty;
            _tailNewLinesLabel.Visible = false;
            _tailReturnLabel.Text = Lang.T("Tail.Return");
            _tailReturnLabel.Visible = true;
        };

        // The label is visible only while the paused tail has collected at least one new line.
        _textView.TailPausedNewLinesChanged += (_, _) =>
        {
            long newLines = _textView.TailPausedNewLineCount;
            if (newLines > 0L)
            {
                _tailNewLinesLabel.Text = Lang.T("Tail.NewLines", newLines);
                _tailNewLinesLabel.Visible = true;
                return;
            }

            _tailNewLinesLabel.Visible = false;
        };

        // Clicking the new-lines label resumes tailing and checks the button and menu item to
        // match, hides both tail labels and puts back the vi status text.
        _tailNewLinesLabel.Click += (_, _) =>
        {
            _textView.ResumeTail();
            _tailButton.Checked = true;
            if (_tailMenuItemRef is not null)
            {
                _tailMenuItemRef.Checked = true;
            }

            _tailNewLinesLabel.Visible = false;
            _tailReturnLabel.Visible = false;
            _fileStatusLabel.Text = ViModeStatusText();
        };

        _tailReturnLabel.Click += (_, _) =>
        {
            _textView.ReturnToPausePosition();
            _tailReturnLabel.Visible = false;
            _tailNewLinesLabel.Visible = false;
        };

        // The macro recorder logs the new tail state before the mode changes. Stopping the tail
        // resets and restarts the exact line count, since the file may have grown while it was
        // tailed.
        _tailButton.Click += (_, _) =>
        {
            if (_tailMenuItemRef is not null)
            {
                _tailMenuItemRef.Checked = _tailButton.Checked;
            }

            _macroRecorder.RecordSetTailMode(_tailButton.Checked);
            if (_tailButton.Checked)
            {
                _textView.StartTail();
                _tailNewLinesLabel.Visible = false;
                _tailReturnLabel.Visible = false;
                return;
            }

            _textView.StopTail();
            _tailNewLinesLabel.Visible = false;
            _tailReturnLabel.Visible = false;
            if (_document is not null)
            {
                _document.ResetExactLineCount();
                _document.StartExactLineCount();
            }
        };

        // Turning wrap on picks column wrapping when the column button is checked and window
        // wrapping when it is not.
        _wrapToggleButton.Click += (_, _) =>
        {
            if (!_wrapToggleButton.Checked)
            {
                ApplyWrapMode("NoWrap");
                return;
            }

            if (_wrapColumnButton.Checked)
            {
                ApplyWrapMode("WrapToColumn");
                return;
            }

            ApplyWrapMode("WrapToWindow");
        };

        _wrapWindowButton.Click += (_, _) => ApplyWrapMode("WrapToWindow");
        _wrapColumnButton.Click += (_, _) => ApplyWrapMode("WrapToColumn");

        _wrapColumnTextBox.TextChanged += (_, _) =>
        {
            // Only positive integers are applied; "0", "-5" or partial input such as "" leave the
            // previous width. The wrap cache is cleared before the repaint so lines are measured
            // again at the new width.
            if (int.TryParse(_wrapColumnTextBox.Text, out int column) && column > 0)
            {
                _settings.WrapColumn = column;
                _textView.WrapEngine.ColumnWidth = column;
                _textView.WrapEngine.ClearCache();
                _textView.InvalidateView();
            }
        };

        _minimapButton.Click += (_, _) =>
        {
            if (_minimapMI is not null)
            {
                _minimapMI.Checked = _minimapButton.Checked;
            }

            _textView.ShowMinimap = _minimapButton.Checked;
            _textView.InvalidateView();
        };

        _foldButton.Click += (_, _) =>
        {
            if (_foldToggleMI is not null)
            {
                _foldToggleMI.Checked = _foldButton.Checked;
            }

            ToggleFolding(_foldButton.Checked);
        };

        _colViewButton.Click += async (_, _) => await SetColumnViewFromUiAsync(_colViewButton.Checked);

        _ctrlCharsButton.Click += (_, _) =>
        {
            if (_ctrlMIRef is not null)
            {
                _ctrlMIRef.Checked = _ctrlCharsButton.Checked;
            }

            _textView.ShowControlChars = _ctrlCharsButton.Checked;
            _textView.InvalidateView();
        };

        // Dropping files needs AllowDrop; DragEnter below only allows a copy effect when file-drop
        // data is present.
        _textView.AllowDrop = true;

        _textView.ViSearchRequested += (_, e) =>
        {
            _searchTextBox.Text = e.Pattern;
            FindNext();
        };

        _textView.ViNextSearchRequested += (_, forward) =>
        {
            if (forward)
            {
                FindNext();
                return;
            }

            FindPrev();
        };

        _textView.ViSearchStartRequested += (_, _) =>
        {
            if (IsSearchBoxVisibleOnToolbar())
            {
                _searchTextBox.Focus();
                _searchTextBox.SelectAll();
                return;
            }

            OpenFindDialog();
        };

        _textView.ViStatusChanged += (_, _) =>
        {
            if (_textView.ViMode)
            {
                _fileStatusLabel.Text = _textView.ViStatusText;
            }
        };

        _textView.DragEnter += (_, e) =>
        {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)
            {
                e.Effect = DragDropEffects.Copy;
            }
        };

        _textView.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length != 0)
            {
                // Only the first dropped file is opened. A new window is used only when Shift is
                // held and the setting allows it.
                bool openInNewWindow = (Control.ModifierKeys & Keys.Shift) != 0 && _settings.ShiftOpenInNewWindow;
                if (openInNewWindow)
                {
                    new MainForm(new[] { files[0] }).Show();
                    return;
                }

                OpenFile(files[0], null, true);
            }
        };

        _hexBytesButton.Click += (_, _) =>
        {
            // Checked means 32 bytes per row and unchecked means 16. The chained assignment stores
            // the value in the settings and in the hex view.
            int bytesPerRow = _hexBytesButton.Checked ? 32 : 16;
            _hexBytesButton.Text = bytesPerRow.ToString();
            _hexView.BytesPerRow = _settings.HexBytesPerRow = bytesPerRow;
        };

        _hexToggleButton.Click += (_, _) =>
        {
            bool hexMode = _hexToggleButton.Checked;
            // Leaving hex view while editing is refused for now: the button and menu item are
            // checked again and the prompt decides whether to end editing and switch.
            if (!hexMode && _hexView.IsEditMode)
            {
                _hexToggleButton.Checked = true;
                if (_hexMI is not null)
                {
                    _hexMI.Checked = true;
                }

                PromptEndEditAndSwitchToText();
                return;
            }

            // The change is recorded in the macro before it is applied.
            _macroRecorder.RecordSetHexMode(hexMode);
            if (_hexMI is not null)
            {
                _hexMI.Checked = hexMode;
            }

            _hexBytesButton.Visible = hexMode;
            _regexToggleButton.Visible = !hexMode;
            _searchTextBox.ToolTipText = hexMode
                ? Lang.T("Search.Placeholder.Hex")
                : Lang.T("Search.Placeholder.Text");

            if (hexMode)
            {
                _textView.Visible = false;
                _hexView.Visible = true;
                if (_hexDataInspector is not null)
                {
                    _hexDataInspector.Visible = true;
                }

                if (_document is not null)
                {
                    // Update forces any pending paint of the text view to finish before the
                    // caret's file offset is read.
                    _textView.Update();
                    long caretOffset = _textView.GetCaretFileOffset();
                    // The hex view opens the file again only when the path differs from the one it
                    // last loaded, then scrolls to the caret's byte offset.
                    if (_hexLoadedFilePath != _document.FilePath)
                    {
                        _hexView.OpenFile(_document.FilePath);
                        _hexLoadedFilePath = _document.FilePath;
                    }

                    RefreshHexStructurePanelInstant(_document.FilePath);
                    _hexView.ScrollToOffset(caretOffset, 1);
                }
                else
                {
                    // With no document, the structure panel is still shown so the hex layout stays
                    // the same.
                    ToggleHexStructurePanel(true);
                }

                UpdateHexDataInspector();
            }
            else
            {
                ToggleHexStructurePanel(false);
                SwitchHexToText();
            }

            UpdateMenuState();
        };

        ApplySettings(_settings);
        UpdateRecentFilesMenu();

        FormClosing += (_, e) =>
        {
            GalvomexLog.Info(
                GalvomexLogCategory.Session,
                "Form closing",
                LogField.Safe("residentInTray", _settings.ResidentInTray),
                LogField.Safe("forceClose", _forceClose),
                LogField.Safe("hasDocument", _document is not null));

            // When the app stays in the tray and the close is not forced, closing is cancelled and
            // the window is hidden to the tray instead.
            if (_settings.ResidentInTray && !_forceClose)
            {
                GalvomexLog.Info(GalvomexLogCategory.Session, "Form closing cancelled; hiding to tray");
                e.Cancel = true;
                HideToTray();
                return;
            }

            // Closing is cancelled while hex edits are pending. The async helper asks the user and
            // then closes again once edit mode has ended; it starts after this handler has returned,
            // so its Close is not nested inside this one.
            if (_hexView.IsEditMode)
            {
                e.Cancel = true;
                BeginInvoke(new Action(() => _ = ConfirmAndLeaveHexEditModeThenCloseAsync()));
                return;
            }

            // The tool dialogs are told closing is allowed so they take part in the shutdown.
            _findDialog?.AllowClose();
            _aiScriptDialog?.AllowClose();
            _aiQuestionDialog?.AllowClose();

            // Bounds are read before any session save so the settings file gets the final window
            // position.
            _settings.WindowX = Location.X;
            _settings.WindowY = Location.Y;
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;

            // The session is saved only when session saving is on and a document is open; the
            // recent-files entry gets the same first offset, first line and search text.
            if (_settings.SaveSessionEnabled && _document is not null)
            {
                GalvomexLog.Info(
                    GalvomexLogCategory.Session,
                    "Session save requested during FormClosing",
                    LogField.PrivatePath("path", _document.FilePath),
                    LogField.Safe("firstOffset", _textView.FirstVisibleOffset),
                    LogField.Safe("firstLine", _textView.FirstVisibleLine),
                    LogField.TextDigest("searchText", _searchTextBox.Text));
                _textView.SaveSession(_searchTextBox.Text, null);
                _settings.UpdateRecentEntrySession(
                    _document.FilePath,
                    _textView.FirstVisibleOffset,
                    _textView.FirstVisibleLine,
                    _searchTextBox.Text);
            }

            // A failed settings save is logged and then rethrown, so the exception is not
            // swallowed here.
            try
            {
                _settings.Save();
                GalvomexLog.Info(
                    GalvomexLogCategory.Settings,
                    "Settings saved during FormClosing",
                    LogField.Safe("saveSessionEnabled", _settings.SaveSessionEnabled));
            }
            catch (Exception ex)
            {
                GalvomexLog.Exception(GalvomexLogCategory.Settings, ex, "Settings save failed during FormClosing");
                throw;
            }

            // The tray icon is disposed and cleared so it does not stay in the notification area
            // after the form closes.
            _trayIcon?.Dispose();
            _trayIcon = null;
        };

        Resize += (_, _) =>
        {
            // Minimising hides to the tray only when both tray residence and minimise-to-tray are
            // on.
            if (_settings.ResidentInTray && _settings.MinimizeToTray && WindowState == FormWindowState.Minimized)
            {
                HideToTray();
            }
        };

        InitTrayIcon();
        InitScriptEngine();

        // The search box's drop-down list is filled from the saved history, in the stored order.
        foreach (string keyword in _settings.SearchHistory)
        {
            _searchTextBox.Items.Add(keyword);
        }

        // The menu state set in the constructor read the hex view as hidden (the form was not
        // shown yet), so a file opened as hex from the command line needs it again.
        Shown += (_, _) => { UpdateMenuState(); EasterEggOverlay.TryShow(this); };
    }

    /// <summary>
    /// Refills the encoding combo from the supported list and selects the first entry when there is
    /// one; an empty list leaves nothing selected.
    /// </summary>
    private void LoadEncodings()
    {
        var encodings = EncodingHelper.GetSupportedEncodings();
        _encodingComboBox.Items.Clear();
        foreach (EncodingEntry entry in encodings)
        {
            _encodingComboBox.Items.Add(new EncodingItem(entry.Encoding, entry.LabelKey));
        }

        if (_encodingComboBox.Items.Count > 0)
        {
            _encodingComboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Copies font, display flags, tab width and log-level rules from the settings into the text
    /// view, then resolves one theme and applies it to each view and panel; the optional panels and
    /// dialogs are skipped when null. Menu state and tray icon visibility are refreshed last.
    /// </summary>
    private void ApplySettings()
    {
        _textView.Font = new Font(_settings.FontName, _settings.FontSize);
        _textView.ShowHeader = _settings.ShowHeader;
        _textView.ShowRuler = _settings.ShowRuler;
        _textView.ShowFooter = _settings.ShowFooter;
        _textView.ShowControlChars = _settings.ShowControlChars;
        _textView.ShowLf = _settings.ShowLf;
        _textView.ShowCr = _settings.ShowCr;
        _textView.ShowTab = _settings.ShowTab;
        _textView.ShowSpace = _settings.ShowSpace;
        _textView.TabWidth = _settings.TabWidth;
        _textView.SetLogLevelRules(_settings.LogLevelRules);

        ViewerTheme theme = ResolveTheme(_settings);
        _textView.ApplyTheme(theme);
        _hexView.ApplyTheme(theme);
        _hexStructureView?.ApplyTheme(theme);
        _hexDataInspector?.ApplyTheme(theme);
        _filterView?.ApplyTheme(theme);
        _symbolNavigatorView?.ApplyTheme(theme);
        _processMonitorDialog?.ApplyTheme(theme);

        // Bytes per row and the paste limit come from the settings here, so they override what the
        // hex bytes button last set.
        _hexView.BytesPerRow = _settings.HexBytesPerRow;
        _hexView.MaxPasteMB = _settings.HexEditMaxPasteMB;
        _textView.InvalidateView();

        _filterView?.SetAppSettings(_settings);
        _aiScriptDialog?.UpdateSettings(_settings);
        _aiQuestionDialog?.UpdateSettings(_settings);
        _findDialog?.UpdateSettings(_settings);
        UpdateMenuState();

        if (_trayIcon is not null)
        {
            _trayIcon.Visible = _settings.ResidentInTray;
        }
    }

    /// <summary>
    /// Tries the theme JSON file from the settings first. If there is no path or the load yields
    /// null, it looks for a preset named like the saved theme name, and falls back to the light
    /// theme when none matches, so a missing file and an unknown name both end up as Light.
    /// </summary>
    private static ViewerTheme ResolveTheme(AppSettings settings)
    {
        if (!string.IsNullOrEmpty(settings.LastThemeJsonPath))
        {
            ViewerTheme? loaded = ViewerTheme.LoadFromJson(settings.LastThemeJsonPath).Item1;
            if (loaded is not null)
            {
                return loaded;
            }
        }

        return ViewerTheme.Presets.FirstOrDefault(t => t.Name == settings.LastThemeName) ?? ViewerTheme.Light;
    }
}
