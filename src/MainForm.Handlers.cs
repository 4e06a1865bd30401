/*
 * Event handlers for the main viewer window. Toolbar and menu clicks are routed to feature
 * methods, and several handlers copy a toolbar button's Checked state onto its matching menu item
 * so the two stay in step. Print preview is built from a set of callbacks that render one page per
 * call. Find Next searches bytes in hex mode and text otherwise. Tail follow, filter, navigator
 * and CSV events update the text view and status labels. Closing either hides the window to the
 * tray, or saves geometry, session and settings. The handlers all work through shared instance
 * fields such as _document, _textView, _hexView and _settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;
using LargeFileViewer.Diagnostics;
using WrapMode = LargeFileViewer.Core.WrapMode;

namespace LargeFileViewer
{
    public partial class MainForm : Form
    {
        // Window registry for multi-window management
        private static readonly List<MainForm> _allWindows = new();
        /// <summary>
        /// Because this field is static, one value is shared by every MainForm instance in the
        /// process, not kept per window.
        /// </summary>
        private static int _autoUpdateCheckStarted = 0;

        // -------------------------------------------------------
        // Print Preview
        // -------------------------------------------------------
        private void ShowPrintPreview()
        {
            // Drops any page-offset cache left from an earlier preview, so stale page positions
            // are not reused before init builds a fresh one.
            _printPageOffsetCache = null;

            var printSettings = _printSettings;
            var doc = _document;
            long startLine = printSettings.SelectionOnly && printSettings.SelectionStartLine >= 0
                             ? printSettings.SelectionStartLine : 0L;
            // The line is turned into a byte offset once, here, so init can reset both the line
            // and the offset cursors each time it runs.
            long startOffset = doc.GetLineStartOffset(startLine);

            PrintDocument pd = CreatePrintDocument();

            var defaultBounds = pd.DefaultPageSettings.Bounds;
            // Page bounds are in hundredths of an inch, so dividing by 100 gives inches: bounds of
            // 850 by 1100 become 8.5 by 11.
            var defaultSize = new SizeF(defaultBounds.Width / 100f, defaultBounds.Height / 100f);

            // These flags stay set for as long as the preview is open. They are cleared only in
            // cleanup, and switched off for a moment inside the print callback.
            _printPreviewMode = true;
            _printSinglePageMode = true;

            var context = new PrintPreviewForm.RenderContext(
                init: () =>
                {
                    // init rewinds the print cursor to the first page's line and offset and gives
                    // a new page cache keyed by page number. This lets the preview restart
                    // rendering from page 0.
                    _printCurrentLine = startLine;
                    _printCurrentOffset = startOffset;
                    _printCurrentPage = 0;
                    _printPageOffsetCache = new Dictionary<int, (long line, long offset)>();
                    _printUsingCache = false;
                },
                renderNextPage: () =>
                {
                    // Bail out immediately if preview was abandoned
                    if (_previewRenderAbort) return null;

                    // Each call runs a full Print through a PreviewPrintController. Single-page
                    // mode is on, so one call produces the next page, and the first captured page
                    // image is returned.
                    var ctrl = new PreviewPrintController { UseAntiAlias = true };
                    pd.PrintController = ctrl;
                    pd.Print();
                    var pageInfos = ctrl.GetPreviewPageInfo();
                    // If no page was captured, null is returned, the same value the abort check
                    // above returns.
                    if (pageInfos.Length == 0) return null;
                    return pageInfos[0].Image;
                },
                hasMorePages: () => _printHasMorePages,
                print: () =>
                {
                    // The abort flag is raised before the preview flags are switched off and the
                    // real print document is built. It is lowered again before the dialog, so
                    // neither the dialog nor the print is blocked by it.
                    _previewRenderAbort = true;   // stop background rendering first
                    _printPreviewMode = false;
                    _printSinglePageMode = false;
                    _printPageOffsetCache = null;
                    using var printDoc = CreatePrintDocument();
                    using var dialog = new PrintDialog { Document = printDoc, UseEXDialog = false };
                    _previewRenderAbort = false;
                    // The document is sent to the printer only when the user confirms the dialog.
                    // Cancelling just falls through to restoring preview mode.
                    if (dialog.ShowDialog(this) == DialogResult.OK) printDoc.Print();
                    // Preview mode is turned back on after the dialog, so the preview form can
                    // keep rendering pages.
                    _printPreviewMode = true;
                    _printSinglePageMode = true;
                },
                cleanup: () =>
                {
                    // cleanup clears both preview flags and disposes the PrintDocument that the
                    // render callbacks captured, since this method created it.
                    _printPreviewMode = false;
                    _printSinglePageMode = false;
                    pd.Dispose();
                },
                pageSizeInches: defaultSize);

            // The preview form is shown without blocking and owned by this window; pages are then
            // pulled through the context callbacks.
            var form = new PrintPreviewForm(context, estimatedPageCount: EstimatePrintPageCount());
            form.Show(this);
        }

        private void ApplyIcons()
        {
            InitToolbarIcons();
        }

        /// <summary>Applies the toolbar icon to a ToolStripButton.</summary>
        private static void ApplyToolbarIcon(ToolStripButton btn, ToolbarItemType type, int iconSize, string keepText = null)
        {
            // If no icon exists for this type and size, the button is left unchanged and keeps its
            // text appearance.
            var icon = ToolbarIconHelper.GetIcon(type, iconSize);
            if (icon == null) return;
            btn.Image        = icon;
            btn.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btn.ImageScaling = ToolStripItemImageScaling.None;
            // A null keepText clears the caption. Any non-null value keeps the current caption,
            // and the value itself is never read.
            if (keepText == null) btn.Text = string.Empty;
        }

        private static void ApplyNamedToolbarIcon(ToolStripButton btn, string iconName, int iconSize)
        {
            // Like ApplyToolbarIcon, but looks the icon up by name and always clears the caption
            // when an icon is found.
            var icon = ToolbarIconHelper.GetNamedIcon(iconName, iconSize);
            if (icon == null) return;
            btn.Image        = icon;
            btn.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btn.ImageScaling = ToolStripItemImageScaling.None;
            btn.Text         = string.Empty;
        }

        private static void ApplySearchLabelIcon(ToolStripLabel label, ToolbarItemType type, int iconSize)
        {
            var icon = ToolbarIconHelper.GetIcon(type, iconSize);
            // With no icon, the label falls back to showing the localized search caption as text
            // and drops any earlier image.
            if (icon == null) { label.Image = null; label.Text = Lang.T("Toolbar.SearchLabel"); label.DisplayStyle = ToolStripItemDisplayStyle.Text; return; }
            label.Image        = icon;
            label.DisplayStyle = ToolStripItemDisplayStyle.Image;
            label.ImageScaling = ToolStripItemImageScaling.None;
            label.Text         = string.Empty;
            // The caption moves into the tooltip, so the icon-only label still shows its meaning
            // on hover.
            label.ToolTipText  = Lang.T("Toolbar.SearchLabel");
        }

        private void OnOpenClick(object sender, EventArgs e)
        {
            OpenFile();
        }

        private void OnFindNextClick(object sender, EventArgs e)
        {
            // The hex search path is used only when the hex view is visible and a document is
            // loaded; otherwise the text search path below runs.
            if (_hexView.Visible && _document != null)
            {
                string pattern = _searchTextBox.Text.Trim();
                if (string.IsNullOrEmpty(pattern)) return;

                // The pattern is treated as bytes if it matches either hex form; any other input
                // is searched as text.
                bool isHex = IsHexPattern(pattern) || IsDenseHexPattern(pattern);

                // In edit mode the view's own bytes are searched forward, without wrap-around.
                // Unlike the file search below, this covers bytes edited in the view.
                if (_hexView.IsEditMode)
                {
                    byte[] searchBytes = BuildHexSearchPattern(pattern, isHex, _document.Encoding);
                    if (searchBytes == null) return;
                    // The search starts one byte past the last hit, so repeated clicks move on to
                    // the next match and do not find the same one again.
                    long? editFound = _hexView.FindBytesForward(searchBytes, _hexSearchOffset + 1);
                    HandleHexSearchResult(editFound, searchBytes.Length);
                    return;
                }

                // Outside edit mode the file on disk is searched, wrapping around to the start if
                // nothing is found before the end.
                long? found = isHex
                    ? _hexSearchEngine.FindHex(_document.FilePath, _hexSearchOffset + 1, pattern, wrapAround: true)
                    : _hexSearchEngine.FindText(_document.FilePath, _hexSearchOffset + 1, pattern, _document.Encoding, wrapAround: true);

                // The match length is in bytes. For text it depends on the encoding: "abc" is 3
                // bytes in UTF-8 but 6 in UTF-16.
                int matchLength = isHex
                    ? HexSearchEngine.GetPatternLength(pattern, isHex)
                    : _document.Encoding.GetByteCount(pattern);

                HandleHexSearchResult(found, matchLength);
                return;
            }

            // While a background text search runs, the Find Next button acts as cancel, and its
            // caption is reset to the normal label.
            if (_searchWorker != null && _searchWorker.IsBusy)
            {
                _searchWorker.CancelAsync();
                _findNextButton.Text = Lang.T("Search.FindNext");
            }
            else
            {
                FindNext();
            }
        }

        private void OnGoToLineClick(object sender, EventArgs e) => GoToLine();
        private void OnBookmarkListClick(object sender, EventArgs e) => ShowBookmarkListDialog();
        private void OnAddHighlightClick(object sender, EventArgs e) => AddHighlightRule();
        private void OnFindDialogClick(object sender, EventArgs e) => OpenFindDialog();
        private void OnFindPrevClick(object sender, EventArgs e) => FindPrev();
        private void OnRangeSearchClick(object sender, EventArgs e) => RangeSearch();
        private void OnGotoTimestampClick(object sender, EventArgs e) => GotoTimestampDialog();
        private void OnNavigateBackClick(object sender, EventArgs e) => _textView.NavigateBack();
        private void OnNavigateForwardClick(object sender, EventArgs e) => _textView.NavigateForward();
        private void OnReloadClick(object sender, EventArgs e) => ReloadFile();
        private void OnPrintPreviewClick(object sender, EventArgs e) => PrintPreviewFile();

        // Addition: file info, bookmarks, multi-grep
        private void OnFileInfoClick(object sender, EventArgs e) => ShowFileInfo();
        private void OnToggleBookmarkClick(object sender, EventArgs e) => _textView.ToggleBookmark();
        private void OnNextBookmarkClick(object sender, EventArgs e) => _textView.JumpToNextBookmark();
        private void OnMultiFileGrepClick(object sender, EventArgs e) => OpenMultiFileGrep();
        private void OnPatternAggregateClick(object sender, EventArgs e) => OpenPatternAggregate();
        private void OnRegexExtractClick(object sender, EventArgs e) => OpenRegexExtract();
        private void OnFileHighlightClick(object sender, EventArgs e) => ShowFileHighlightDialog();
        private void OnLongLineClick(object sender, EventArgs e) => ShowLongLineDialog();
        private void OnEncodingErrorClick(object sender, EventArgs e) => ShowEncodingErrorDialog();
        private void OnAiScriptClick(object sender, EventArgs e) => OpenAiScriptDialog();
        private void OnAiHighlightClick(object sender, EventArgs e) => OpenAiHighlightAsync();

        // --- Open in external editor ---
        private void OnExternalEditorClick(object sender, EventArgs e) => _textView.OpenInExternalEditor();

        // --- Always On Top ---
        private void OnAlwaysOnTopClick(object sender, EventArgs e)
        {
            // The toolbar button holds the state, and the menu item, when it exists, is set to
            // match.
            TopMost = _alwaysOnTopToolbarButton.Checked;
            if (_alwaysOnTopMI != null) _alwaysOnTopMI.Checked = _alwaysOnTopToolbarButton.Checked;
        }

        // --- Search box events ---

        private void OnSearchTextChanged(object sender, EventArgs e)
        {
            // Invalidate match count cache when keyword changes
            if (_searchCountKeyword != _searchTextBox.Text)
            {
                // A changed keyword resets the match position. A total of -1 marks the count as
                // unknown, and any pending count operation is cancelled.
                _searchMatchIndex = 0;
                _searchMatchTotal = -1;
                _searchCountKeyword = null;
                _searchCountCts?.Cancel();
            }
        }

        // --- Status update ---
        private void OnLineStatusChanged(object sender, long? line)
        {
            UpdateLineStatus(line);
        }

        private void OnCaretMoved(object sender, long offset)
        {
            // The offset argument is ignored; the status is refreshed from the view's caret line
            // instead.
            UpdateLineStatus(_textView.CaretLine);
        }

        // Save settings every 30 seconds (to preserve RecentFiles and SearchHistory on crash)
        private void OnAutoSaveTimerTick(object sender, EventArgs e) => _settings.Save();

        // --- Filter panel toggle ---
        private void OnFilterButtonCheckedChanged(object sender, EventArgs e)
        {
            // If the split container or filter view does not exist, the handler returns without
            // doing anything.
            if (_splitContainer == null || _filterView == null) return;
            bool show = _filterButton.Checked;
            // Collapsing Panel2 hides the filter pane; uncollapsing shows it.
            _splitContainer.Panel2Collapsed = !show;
            // The document is handed to the filter view only when the pane is being shown and a
            // document is loaded.
            if (show && _document != null)
                _filterView.SetDocument(_document);
        }

        private void OnFilterButtonSyncMenu(object sender, EventArgs e)
        {
            if (_filterMI != null) _filterMI.Checked = _filterButton.Checked;
        }

        // --- Navigator panel toggle (Panel3, docked on the right) ---
        private void OnNavigatorButtonClick(object sender, EventArgs e) => ToggleNavigatorPanel(_navigatorButton.Checked);

        // --- Filter view events ---
        private void OnFilterLineSelected(object sender, (long offset, long endOffset) args)
        {
            // A negative offset means there is no line to jump to. A non-negative endOffset is
            // passed on as the lineNumberHint; otherwise the hint is null.
            if (args.offset < 0) return;
            _textView.ScrollToFileOffset(args.offset, recordHistory: true,
                lineNumberHint: args.endOffset >= 0 ? (long?)args.endOffset : null);
            _textView.Focus();
        }

        private void OnFilterProgress(object sender, (int percent, int hits, bool done) args)
        {
            // When the filter finishes, the label shows either the hit count or a no-hits message.
            // While it runs, it shows the percent done and the hits so far.
            if (args.done)
                _hitCountLabel.Text = args.hits > 0
                    ? Lang.T("MultiGrep.HitCount", $"{args.hits:N0}")
                    : Lang.T("MultiGrep.NoHits");
            else
                _hitCountLabel.Text = Lang.T("MultiGrep.Searching", args.percent, $"{args.hits:N0}");
        }

        private void OnFilterBookmarkAll(object sender, IReadOnlyList<FilterView.FilterLine> lines)
        {
            // One bookmark is added for each filtered line, using its offset and text, and the
            // status shows how many lines were handled.
            foreach (var l in lines)
                _textView.AddBookmarkFromFilterResult(l.Offset, l.Text);
            _fileStatusLabel.Text = Lang.T("Filter.BookmarkAllDone", lines.Count);
        }

        private void OnFilterHitsChanged(object sender, EventArgs e)
        {
            // The text view's filter-hit marks are replaced with the filter view's current hit
            // offsets.
            _textView.SetFilterHits(_filterView.GetHitOffsets());
        }

        private void OnFilterKeywordSearched(object sender, string keyword)
        {
            AddSearchHistory(keyword);
        }

        private void OnNavigatorJump(object sender, (long offset, long endOffset) args)
        {
            // Same jump rule as a filter line selection: negative offsets are ignored, and
            // endOffset is used as the hint only when it is non-negative.
            if (args.offset < 0) return;
            _textView.ScrollToFileOffset(args.offset, recordHistory: true,
                lineNumberHint: args.endOffset >= 0 ? (long?)args.endOffset : null);
            _textView.Focus();
        }

        private void OnCsvColumnFilterRequested(object sender, int colIndex)
        {
            var doc = _document;
            if (doc == null || _filterView == null) return;
            // The column index is turned into a column label for the dialog title, and the dialog
            // is seeded with the search history.
            string label = ExcelColumnName.Get(colIndex);
            using var dlg = new CsvColumnFilterDialog(label, _settings.SearchHistory);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // A cancelled dialog or an empty pattern does nothing and adds nothing to the history.
            if (string.IsNullOrEmpty(dlg.Pattern)) return;
            AddSearchHistory(dlg.Pattern);
            // If the filter pane is closed, the filter button is clicked so the pane opens the
            // same way a user click would before the column filter runs.
            if (!_filterButton.Checked) _filterButton.PerformClick();
            _filterView.RunColumnFilter(colIndex, _textView.CsvSeparator,
                dlg.Pattern, dlg.IsRegex, dlg.IgnoreCase);
        }

        private void OnCsvColumnAggregateRequested(object sender, int colIndex)
        {
            var doc = _document;
            if (doc == null) return;
            // The aggregate dialog is shown without blocking and is not wrapped in using, because
            // Show returns while the dialog is still open.
            var dlg = new CsvAggregateDialog(doc, colIndex, _textView.CsvSeparator);
            dlg.Show(this);
        }

        // --- Tail event handlers ---
        private void OnTailWatchMatched(object sender, EventArgs e)
        {
            _fileStatusLabel.Text = Lang.T("Tail.WatchMatched");
        }

        private void OnTailPaused(object sender, EventArgs e)
        {
            // When follow is paused, the new-lines counter is cleared and hidden, and the
            // return-to-pause-position link is shown.
            _fileStatusLabel.Text = Lang.T("Tail.Paused");
            _tailNewLinesLabel.Text = string.Empty;
            _tailNewLinesLabel.Visible = false;
            _tailReturnLabel.Text = Lang.T("Tail.Return");
            _tailReturnLabel.Visible = true;
        }

        private void OnTailNewLines(object sender, EventArgs e)
        {
            // The counter label appears only for a positive count; zero hides it.
            long count = _textView.TailPausedNewLineCount;
            if (count > 0)
            {
                _tailNewLinesLabel.Text = Lang.T("Tail.NewLines", count);
                _tailNewLinesLabel.Visible = true;
            }
            else
            {
                _tailNewLinesLabel.Visible = false;
            }
        }

        private void OnTailNewLinesLabelClick(object sender, EventArgs e)
        {
            // Resume follow and jump to bottom
            _textView.ResumeTail();
            // After follow resumes, the toolbar button and menu item are set to checked, both tail
            // labels are hidden, and the status is restored to the Vi mode text.
            _tailButton.Checked = true;
            if (_tailMenuItemRef != null) _tailMenuItemRef.Checked = true;
            _tailNewLinesLabel.Visible = false;
            _tailReturnLabel.Visible = false;
            _fileStatusLabel.Text = ViModeStatusText();
        }

        private void OnTailReturnLabelClick(object sender, EventArgs e)
        {
            // Jumps back to where follow was paused and hides both tail labels.
            _textView.ReturnToPausePosition();
            _tailReturnLabel.Visible = false;
            _tailNewLinesLabel.Visible = false;
        }

        // --- Event handler methods ---
        private void OnTailButtonCheckedChanged(object sender, EventArgs e)
        {
            // Synchronize menu and toolbar state
            if (_tailMenuItemRef != null) _tailMenuItemRef.Checked = _tailButton.Checked;
            // The new tail state is recorded in the macro recorder before follow is started or
            // stopped.
            _macroRecorder.RecordSetTailMode(_tailButton.Checked);

            // Starting or stopping follow always hides both tail labels, so no leftover
            // paused-state label stays visible.
            if (_tailButton.Checked)
            {
                _textView.StartTail();
                _tailNewLinesLabel.Visible = false;
                _tailReturnLabel.Visible = false;
            }
            else
            {
                _textView.StopTail();
                _tailNewLinesLabel.Visible = false;
                _tailReturnLabel.Visible = false;
                // Restart the staged line-count indexer when exiting follow mode.
                // This provides a more accurate scroll bar and End-key position.
                // The indexer runs at background priority and is non-blocking.
                if (_document != null)
                {
                    // The exact line count is reset before the count is started again.
                    _document.ResetExactLineCount();
                    _document.StartExactLineCount();
                }
            }
        }

        // --- CSV column view ---
        private async void OnColumnViewButtonClick(object sender, EventArgs e)
        {
            // The column view is set from the button's checked state. The handler is async void,
            // so it returns to the UI at the await.
            await SetColumnViewFromUiAsync(_colViewButton.Checked);
        }

        // --- Word wrap ---
        private void OnWrapToggleClick(object sender, EventArgs e)
        {
            // Unchecked means no wrap. Checked uses column wrap if the column button is also
            // checked, and window wrap otherwise.
            if (!_wrapToggleButton.Checked)
                ApplyWrapMode(nameof(WrapMode.NoWrap));
            else if (_wrapColumnButton.Checked)
                ApplyWrapMode(nameof(WrapMode.WrapToColumn));
            else
                ApplyWrapMode(nameof(WrapMode.WrapToWindow));
        }
        private void OnWrapToWindowClick(object sender, EventArgs e) => ApplyWrapMode(nameof(WrapMode.WrapToWindow));
        private void OnWrapToColumnClick(object sender, EventArgs e) => ApplyWrapMode(nameof(WrapMode.WrapToColumn));
        private void OnWrapColumnTextChanged(object sender, EventArgs e)
        {
            // Only a positive integer is used. Empty, zero, negative or non-numeric text is
            // ignored, and the previous width stays in effect.
            if (int.TryParse(_wrapColumnTextBox.Text, out int col) && col > 0)
            {
                _settings.WrapColumn = col;
                _textView.WrapEngine.ColumnWidth = col;
                // The wrap cache is cleared because wrapped line breaks depend on the column
                // width. Then the view is redrawn at the new width.
                _textView.WrapEngine.ClearCache();
                _textView.InvalidateView();
            }
        }

        // --- Minimap toggle ---
        private void OnMinimapButtonClick(object sender, EventArgs e)
        {
            // The menu item is synced, the minimap flag is set on the view, and the view is
            // redrawn.
            if (_minimapMI != null) _minimapMI.Checked = _minimapButton.Checked;
            _textView.ShowMinimap = _minimapButton.Checked;
            _textView.InvalidateView();
        }

        // --- Code folding toggle ---
        private void OnFoldButtonClick(object sender, EventArgs e)
        {
            // The menu item is synced before folding is turned on or off.
            if (_foldToggleMI != null) _foldToggleMI.Checked = _foldButton.Checked;
            ToggleFolding(_foldButton.Checked);
        }

        private void OnCtrlCharsButtonClick(object sender, EventArgs e)
        {
            // The menu item is synced, control-character display is set, and the view is redrawn.
            if (_ctrlMIRef != null) _ctrlMIRef.Checked = _ctrlCharsButton.Checked;
            _textView.ShowControlChars = _ctrlCharsButton.Checked;
            _textView.InvalidateView();
        }

        // --- Vi mode search: jump to next/prev match, move to search box, or replace ---
        private void OnViSearchRequested(object sender, ViSearchEventArgs e)
        {
            // The Vi pattern is copied into the search box first, because FindNext reads the
            // search box.
            _searchTextBox.Text = e.Pattern;
            FindNext();
        }

        private void OnViSearchNavigate(object sender, bool forward)
        {
            if (forward) FindNext();
            else FindPrev();
        }

        private void OnViSearchFocusRequested(object sender, bool forward)
        {
            // If the search box is visible on the toolbar, focus moves there with the text
            // selected. Otherwise the find dialog opens instead.
            if (IsSearchBoxVisibleOnToolbar())
            {
                _searchTextBox.Focus();
                _searchTextBox.SelectAll();
            }
            else
            {
                OpenFindDialog();
            }
        }

        /// <summary>
        /// The status bar is updated only while Vi mode is on; otherwise this event leaves it
        /// unchanged.
        /// </summary>
        private void OnViStatusChanged(object sender, EventArgs e)
        {
            // Update status bar on Vi mode toggle or file load
            if (_textView.ViMode)
                _fileStatusLabel.Text = _textView.ViStatusText;
        }

        // --- Drag & drop ---
        private void MainForm_DragDrop(object s, DragEventArgs e)
        {
            // Only the first dropped path is opened; any other dropped files are ignored.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            {
                // Shift is read from ModifierKeys at the moment of the drop. A new window is used
                // only if Shift is held and the setting allows it.
                bool shiftHeld = (ModifierKeys & Keys.Shift) == Keys.Shift;
                if (shiftHeld && _settings.ShiftOpenInNewWindow)
                {
                    // Shift+Drop: open in a new window
                    new MainForm(new[] { paths[0] }).Show();
                }
                else
                {
                    OpenFile(paths[0], null, true);
                }
            }
        }

        // --- HEX bytes per row ---
        private void OnHexBytesButtonClick(object sender, EventArgs e)
        {
            // Checked means 32 bytes per row and unchecked means 16. The button caption shows the
            // current number.
            int bytesPerRow = _hexBytesButton.Checked ? 32 : 16;
            _hexBytesButton.Text = bytesPerRow.ToString();
            _hexView.BytesPerRow = bytesPerRow;
        }

        private void OnHexToggleButtonClick(object sender, EventArgs e)
        {
            bool hexMode = _hexToggleButton.Checked;

            // Prevent exit if in HEX editing mode
            if (!hexMode && _hexView.IsEditMode)
            {
                _hexToggleButton.Checked = true;
                if (_hexMI != null) _hexMI.Checked = true; // keep menu in sync
                PromptEndEditAndSwitchToText();
                return;
            }

            // The hex mode change is recorded in the macro recorder before any UI changes.
            _macroRecorder.RecordSetHexMode(hexMode);
            if (_hexMI != null) _hexMI.Checked = hexMode; // keep menu in sync
            // The bytes-per-row button shows only in hex mode and the regex toggle only in text
            // mode. The search tooltip is switched to match the mode.
            _hexBytesButton.Visible = hexMode;
            _regexToggleButton.Visible = !hexMode;
            _searchTextBox.ToolTipText = hexMode ? Lang.T("Search.Placeholder.Hex") : Lang.T("Search.Placeholder.Text");

            if (hexMode)
            {
                _textView.Visible = false;
                _hexView.Visible = true;
                if (_hexDataInspector != null) _hexDataInspector.Visible = true;

                if (_document != null)
                {
                    // Let the text view complete its decode before reading the caret offset,
                    // then open the file in HexView only if it is not already loaded there,
                    // so that toggling does not discard in-progress hex edits.
                    _textView.Update(); // flush pending decode via WM_PAINT → RenderContent()
                    long offset = _textView.GetCaretFileOffset();
                    // The file is loaded into the hex view only if a different path was loaded
                    // last, so returning to the same file keeps its hex state.
                    if (_hexLoadedFilePath != _document.FilePath)
                    {
                        _hexView.OpenFile(_document.FilePath);
                        _hexLoadedFilePath = _document.FilePath;
                    }
                    // Refresh structure analysis for the new file/dock size right away.
                    RefreshHexStructurePanelInstant(_document.FilePath);
                    // The hex view scrolls to the text caret's byte offset, so both views show the
                    // same place.
                    _hexView.ScrollToOffset(offset, 1);
                }
                else
                {
                    // No file open yet — auto-detection runs in OpenFileAsync.
                    ToggleHexStructurePanel(true);
                }
                // Refresh the data inspector for the current position
                UpdateHexDataInspector();
            }
            else
            {
                // Switching back to text hides the structure panel before the text view is
                // restored.
                ToggleHexStructurePanel(false);
                SwitchHexToText();
            }
            // Menu enabled and checked states are refreshed after either switch.
            UpdateMenuState();
        }

        protected override void Dispose(bool disposing)
        {
            // The designer components container is disposed only on an explicit dispose, and only
            // if it was created.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "Form1";
        }


        // X button behavior:
        //   ResidentInTray=ON  → hide to tray (true close only via tray "Exit Galvomex")
        //   ResidentInTray=OFF → normal close + session save
        private void MainForm_FormClosing(object s, FormClosingEventArgs e)
        {
            GalvomexLog.Info(GalvomexLogCategory.Session, "Form closing", LogField.Safe("residentInTray", _settings.ResidentInTray), LogField.Safe("forceClose", _forceClose), LogField.Safe("hasDocument", _document != null));
            // With tray residency on and no forced close, closing is cancelled and the window is
            // hidden to the tray.
            if (_settings.ResidentInTray && !_forceClose)
            {
                GalvomexLog.Info(GalvomexLogCategory.Session, "Form closing cancelled; hiding to tray");
                e.Cancel = true;
                HideToTray();
                return;
            }

            // HEX edit mode: prompt unsaved edits before closing.
            if (_hexView.IsEditMode)
            {
                e.Cancel = true;
                ConfirmAndLeaveHexEditModeThenCloseAsync();
                return;
            }

            // AllowClose is called on each of these dialogs that exists, before the form goes
            // away.
            _findDialog?.AllowClose();
            _aiScriptDialog?.AllowClose();
            _aiQuestionDialog?.AllowClose();

            // --- Window size and position ---
            _settings.WindowX = Location.X;
            _settings.WindowY = Location.Y;
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;

            // --- Session save (v1.0.6.1 enhancements) ---
            if (_settings.SaveSessionEnabled && _document != null)
            {
                GalvomexLog.Info(
                    GalvomexLogCategory.Session,
                    "Session save requested during FormClosing",
                    LogField.PrivatePath("path", _document.FilePath),
                    LogField.Safe("firstOffset", _textView.FirstVisibleOffset),
                    LogField.Safe("firstLine", _textView.FirstVisibleLine),
                    LogField.TextDigest("searchText", _searchTextBox.Text));

                // The view saves its own session state, and the recent-file entry records the
                // first visible offset and line together with the search text.
                _textView.SaveSession(_searchTextBox.Text);
                _settings.UpdateRecentEntrySession(
                    _document.FilePath,
                    _textView.FirstVisibleOffset,
                    _textView.FirstVisibleLine,
                    _searchTextBox.Text);
            }

            // A failed save is logged and then rethrown, so the tray icon cleanup below does not
            // run in that case.
            try
            {
                _settings.Save();
                GalvomexLog.Info(GalvomexLogCategory.Settings, "Settings saved during FormClosing", LogField.Safe("saveSessionEnabled", _settings.SaveSessionEnabled));
            }
            catch (Exception ex)
            {
                GalvomexLog.Exception(GalvomexLogCategory.Settings, ex, "Settings save failed during FormClosing");
                throw;
            }
            // The tray icon is disposed and the field cleared, so no icon is left in the
            // notification area after the window closes.
            _trayIcon?.Dispose();
            _trayIcon = null;
        }

        // --- Window resize: minimize to tray ---
        private void MainForm_SizeChanged(object sender, EventArgs e)
        {
            // Minimizing hides the window to the tray only when both the residency and
            // minimize-to-tray settings are on.
            if (_settings.ResidentInTray && _settings.MinimizeToTray && WindowState == FormWindowState.Minimized)
                HideToTray();
            
        }

        // ----- Easter egg -----
        private void OnEasterEggClick(object sender, EventArgs e)
            => LargeFileViewer.Dialogs.EasterEggOverlay.TryShow(this);

        /// <summary>
        /// Sets Enabled on the item and does nothing if the item is null.
        /// </summary>
        internal static void SetItemEnabled(ToolStripItem item, bool on)
        {
            if (item != null) item.Enabled = on;
        }
    }

}
