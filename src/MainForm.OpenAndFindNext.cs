/*
 * Opens a file into the main form's viewer and runs forward searches over the open document.
 * OpenFile detaches and disposes the previous document, builds a LargeFileDocument, lets a
 * likely-binary file go to the hex view, then wires the text, hex and filter views, highlight
 * rules, background line counting, folding, the file watcher and optional session restore.
 * FindNext picks a path by the visible view: hex searches run at once on the hex view's bytes,
 * while text searches run on a BackgroundWorker through SearchWithProgress and ScanForward.
 * Results reach the UI thread and are applied only if _documentGeneration has not changed since
 * the search began.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.RegularExpressions;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer;


public partial class MainForm : Form
{
    /// <summary>
    /// Errors from any step below are logged and shown in an error box; the finally block restores
    /// the cursor on every path, including the early returns for cancel and hex routing.
    /// </summary>
    private void OpenFile(string filePath, Encoding encoding)
    {
        // One timestamp for the whole open, so every log record below reports elapsedMs from the
        // same start.
        var timestamp = Stopwatch.GetTimestamp();
        GalvomexLog.Info(GalvomexLogCategory.FileOpen, "Text file open starting",
            LogField.PrivatePath("path", filePath),
            LogField.Safe("encoding", encoding.WebName),
            LogField.Safe("codePage", encoding.CodePage));
        try
        {
            Cursor = Cursors.WaitCursor;
            InvalidateDocumentOperations();
            // Folding is detached from the view, and any running folding manager is stopped,
            // before the view and document are replaced below.
            _textView.Folding = null;
            _foldingManager?.Stop();
            // The view is detached before the old document is disposed so it never paints from a
            // disposed document, and before the column view is turned off so that nothing reads
            // the old file, which may be a temporary file already deleted.
            _textView.Document = null;
            // Turns the column view off and unchecks both its toolbar button and its menu item
            // (when the menu item exists), so all three agree.
            _textView.ColumnViewEnabled = false;
            _colViewButton.Checked = false;
            if (_colViewMI != null) _colViewMI.Checked = false;

            _document?.Dispose();
            // Cleared first, so a constructor that throws leaves no disposed document behind.
            _document = null;

            // If this constructor throws, the catch below reports it and _document stays null,
            // because it was cleared first.
            _document = new LargeFileDocument(filePath, encoding);
            // Cleared here; it is set again below only when the hex toggle is on and the hex view
            // opens this file.
            _hexLoadedFilePath = null;

            // When the dialog is enabled, Yes continues as text, No routes to the hex view and
            // Cancel closes the file; when it is disabled, every binary-looking file goes straight
            // to hex.
            if (_document.MightBeBinary)
            {
                if (_settings.ShowBinaryDetectionDialog)
                {
                    // Button2 of YesNoCancel is No, so pressing Enter opens the file as hex rather
                    // than as text.
                    var r = MessageBox.Show(
                        Lang.T("FileDialog.BinaryMsg"),
                        Lang.T("FileDialog.BinaryTitle"),
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2);

                    if (r == DialogResult.Cancel)
                    {
                        GalvomexLog.Info(GalvomexLogCategory.FileOpen, "Text file open cancelled",
                            LogField.PrivatePath("path", filePath),
                            LogField.Safe("reason", "binary-detected-user-cancel"),
                            LogField.Safe("elapsedMs", System.Math.Round(Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds, 3)));
                        // The old document was already disposed above, so cancelling leaves no
                        // document open; the navigator, status bar and menus are refreshed to
                        // match that empty state.
                        _document.Dispose();
                        _document = null;
                        RefreshNavigatorContext();
                        UpdateAllStatus();
                        UpdateMenuState();
                        return;
                    }
                    if (r == DialogResult.No)
                    {
                        GalvomexLog.Info(GalvomexLogCategory.FileOpen, "Text file open routed to HEX",
                            LogField.PrivatePath("path", filePath),
                            LogField.Safe("reason", "binary-detected-user-choice"),
                            LogField.Safe("elapsedMs", System.Math.Round(Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds, 3)));
                        // The new document is handed to OpenFileAsHex and left in _document; the
                        // rest of the text-view setup below is skipped.
                        OpenFileAsHex(filePath, _document);
                        return;
                    }
                }
                else
                {
                    GalvomexLog.Info(GalvomexLogCategory.FileOpen, "Text file open routed to HEX",
                        LogField.PrivatePath("path", filePath),
                        LogField.Safe("reason", "binary-detected-setting"),
                        LogField.Safe("elapsedMs", System.Math.Round(Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds, 3)));
                    OpenFileAsHex(filePath, _document);
                    return;
                }
            }

            _settings.Save();
            _textView.Document = _document;
            _textView.HighlightManager = _highlightManager;
            _hexView.TextEncoding = _document.Encoding;
            _filterView?.SetDocument(_document);

            // Both rule sets from the previous file are cleared before this file's own rules are
            // loaded, so no highlight carries over between files.
            _highlightManager.ClearFileRules();
            _highlightManager.ClearSearchRules();
            _fileHighlightRules = _textView.LoadFileHighlightRules();
            ApplyFileHighlightRules();

            // Search state from the previous file (hex highlight, text hits and the hit label) is
            // reset.
            _hexView.SetHighlight(null);
            _textView.ClearSearchHits();
            ResetSearchLabel();

            // The hex view loads the file now only when hex mode is already on, and
            // _hexLoadedFilePath records that it did.
            if (_hexToggleButton.Checked)
            {
                _hexView.OpenFile(filePath);
                RefreshHexStructurePanelInstant(filePath);
                _hexLoadedFilePath = filePath;
            }
            _textView.ScrollToFileOffset(0, forceAlign: true, lineNumberHint: 0, ensureCaretVisible: true);
            ApplyExtensionPreset(filePath);

            // The handler keeps this document so that a callback still queued after another file
            // is opened finds _document changed and leaves the view alone.
            var capturedDoc = _document;
            _document.LineCountUpdated += (_, _) =>
            {
                // BeginInvoke needs a window handle, so updates that arrive before the handle
                // exists are dropped; the rest runs on the UI thread.
                if (IsHandleCreated)
                    BeginInvoke(() =>
                    {
                        if (ReferenceEquals(_document, capturedDoc))
                        {
                            // The gutter width and approximate line number are recomputed only
                            // once the count is exact; otherwise the view is just repainted.
                            if (capturedDoc.LineCountExact)
                            {
                                _textView.RefreshLineNumberAreaWidth();
                                _textView.RecalcApproxLineNumber();
                            }
                            _textView.Invalidate();
                        }
                    });
            };
            // The exact count starts only after the handler is attached, so no update from it can
            // be missed.
            _document.StartExactLineCount();
            StartFolding(filePath);
            RefreshNavigatorContext();
            ApplyFileWatcher(_settings.WatchFileChanges);

            if (_settings.SaveSessionEnabled)
            {
                GalvomexLog.Info(GalvomexLogCategory.Session, "Session restore requested",
                    LogField.PrivatePath("path", _document.FilePath));
                // LoadSession restores the view position; a non-empty saved search text is put
                // back in the search box.
                if (_textView.LoadSession(out var savedSearchText, out var savedSearchMode))
                {
                    if (!string.IsNullOrEmpty(savedSearchText))
                        _searchTextBox.Text = savedSearchText;
                    _textView.Invalidate();
                    GalvomexLog.Info(GalvomexLogCategory.Session, "Session restore applied",
                        LogField.PrivatePath("path", _document.FilePath),
                        LogField.Safe("firstOffset", _textView.FirstVisibleOffset),
                        LogField.Safe("firstLine", _textView.FirstVisibleLine),
                        LogField.TextDigest("searchText", savedSearchText));
                }
                else
                {
                    GalvomexLog.Debug(GalvomexLogCategory.Session, "Session restore skipped",
                        LogField.PrivatePath("path", _document.FilePath),
                        LogField.Safe("reason", "not-found-or-invalid"));
                }
            }

            UpdateAllStatus();

            UpdateMenuState();
            GalvomexLog.Info(GalvomexLogCategory.FileOpen, "Text file open completed",
                LogField.PrivatePath("path", filePath),
                LogField.Safe("size", _document.FileSize),
                LogField.Safe("encoding", _document.Encoding.WebName),
                LogField.Safe("codePage", _document.Encoding.CodePage),
                LogField.Safe("lineEstimate", _document.LineCountEstimate),
                LogField.Safe("lineExact", _document.LineCountExact),
                LogField.Safe("lineEnding", _document.LineEnding),
                LogField.Safe("binaryLike", _document.MightBeBinary),
                LogField.Safe("elapsedMs", System.Math.Round(Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds, 3)));
        }
        catch (Exception ex)
        {
            // The requested encoding is logged here because _document may be null or only partly
            // set up when the failure happens.
            GalvomexLog.Exception(GalvomexLogCategory.FileOpen, ex, "Text file open failed",
                LogField.PrivatePath("path", filePath),
                LogField.Safe("encoding", encoding.WebName),
                LogField.Safe("codePage", encoding.CodePage),
                LogField.Safe("elapsedMs", System.Math.Round(Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds, 3)));
            MessageBox.Show(this, Lang.T("Msg.FileOpenError", ex.Message), Lang.T("Common.Error"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// The read-only hex view searches the file; the editable hex view searches its own bytes at
    /// once; otherwise the text search runs on a BackgroundWorker, and a second call while that
    /// worker is busy cancels it instead of starting another.
    /// </summary>
    private void FindNext()
    {
        // Read-only hex view: search the file (text, hex or masked hex), not the hidden text view.
        if (_hexView.Visible && !_hexView.IsEditMode) { FindWithOptions(_searchTextBox.Text.Trim(), new SearchOptions(), true); return; }
        // Each search starts one byte after _hexSearchOffset, so repeating FindNext moves on past
        // the previous position.
        if (_hexView.IsEditMode && _hexView.Visible)
        {
            var doc = _document;
            if (doc is null) return;
            var pattern = _searchTextBox.Text.Trim();
            if (string.IsNullOrEmpty(pattern)) return;

            // A masked pattern wins over other readings: Item1 holds the bytes, Item2 the mask,
            // and the reported length is the byte count of Item1.
            var masked = HexSearchEngine.ParseMaskedHexPattern(pattern);
            if (masked.HasValue)
            {
                var result = _hexView.FindBytesForwardMasked(masked.Value.Item1, masked.Value.Item2, _hexSearchOffset + 1);
                HandleHexSearchResult(result, masked.Value.Item1.Length);
                return;
            }

            // Text that either hex check accepts is treated as hex bytes; anything else is encoded
            // in the document's encoding, and a null pattern ends the search without a message.
            var isHex = IsHexPattern(pattern) || IsDenseHexPattern(pattern);
            var searchBytes = BuildHexSearchPattern(pattern, isHex, doc.Encoding);
            if (searchBytes is null) return;
            {
                var result2 = _hexView.FindBytesForward(searchBytes, _hexSearchOffset + 1);
                HandleHexSearchResult(result2, searchBytes.Length);
            }
            return;
        }

        // The document is captured once, so the worker and its completion handler keep using it
        // even if another file is opened while they run.
        var capturedDoc = _document;
        if (capturedDoc is null)
        {
            MessageBox.Show(this, Lang.T("Msg.FileNotOpen"), Lang.T("Common.Info"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Unlike the hex paths, the keyword is not trimmed here; only a blank or whitespace-only
        // keyword is rejected.
        var keyword = _searchTextBox.Text;
        var useRegex = _regexToggleButton.Checked;

        if (string.IsNullOrWhiteSpace(keyword))
        {
            MessageBox.Show(this, Lang.T("Msg.SearchQuery"), Lang.T("Common.Info"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var searchStartTicks = Stopwatch.GetTimestamp();
        GalvomexLog.Info(GalvomexLogCategory.Search, "FindNext starting",
            LogField.PrivatePath("path", capturedDoc.FilePath),
            LogField.TextDigest("pattern", keyword),
            LogField.Safe("regex", useRegex),
            LogField.Safe("startLine", _textView.CaretLine.HasValue ? _textView.CaretLine.Value + 1 : _textView.ApproxFirstVisibleLine),
            LogField.Safe("startOffset", _textView.FirstVisibleOffset));

        // The keyword joins the history even when this call only cancels a running search.
        AddSearchHistory(keyword);

        // While a search runs, the button reads Cancel (set at the end of this method), so
        // pressing it again requests cancellation, restores the button text and starts nothing
        // new.
        if (_searchWorker is not null)
        {
            if (_searchWorker.IsBusy)
            {
                _searchWorker.CancelAsync();
                _findNextButton.Text = Lang.T("Search.FindNext");
                GalvomexLog.Info(GalvomexLogCategory.Search, "FindNext cancellation requested",
                    LogField.PrivatePath("path", capturedDoc.FilePath));
                return;
            }
        }

        // Recorded as case-insensitive with query syntax, matching the search below, which is
        // always case-insensitive.
        _macroRecorder.RecordFindNext(keyword, useRegex, caseSensitive: false, querySyntax: true);

        long startOffset;

        // With a caret, the scan begins at the start of the line after the caret line, so the line
        // holding the current hit is not found again at once; without a caret it begins at the
        // first visible offset and includes that line.
        if (_textView.CaretLine.HasValue)
        {
            startOffset = _textView.GetCaretFileOffset();
            startOffset = capturedDoc.GetNextLineOffset(startOffset);
        }
        else
        {
            startOffset = _textView.FirstVisibleOffset;
        }

        // Snapshot of the generation; the progress and completion handlers drop their output if
        // _documentGeneration has changed since.
        var searchGeneration = _documentGeneration;

        _searchWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        _searchWorker.DoWork += (sender, e) =>
        {
            var worker = (BackgroundWorker)sender!;
            // The view's line number may still be an estimate (a jump while the count runs), so
            // the start line is counted from the start offset, which is where the scan begins.
            e.Result = SearchWithProgress(capturedDoc, keyword, capturedDoc.CountLinesTo(startOffset), startOffset, useRegex, worker);
            // Setting e.Cancel makes RunWorkerCompleted see e.Cancelled, so a scan that stopped
            // early reports Cancelled rather than Not found.
            if (worker.CancellationPending) e.Cancel = true;
        };

        _searchWorker.ProgressChanged += (sender, e) =>
        {
            if (searchGeneration != _documentGeneration) return;
            _hitCountLabel.Text = Lang.T("Search.SearchingProgress", e.ProgressPercentage, e.UserState ?? "");
        };

        _searchWorker.RunWorkerCompleted += (sender, e) =>
        {
            // A stale completion returns before touching any control, including the button text.
            if (searchGeneration != _documentGeneration) return;

            _findNextButton.Text = Lang.T("Search.FindNext");

            if (e.Cancelled)
            {
                _hitCountLabel.Text = Lang.T("Search.Cancelled");
                GalvomexLog.Info(GalvomexLogCategory.Search, "FindNext cancelled",
                    LogField.PrivatePath("path", capturedDoc.FilePath),
                    LogField.TextDigest("pattern", keyword),
                    LogField.Safe("elapsedMs", System.Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
                return;
            }

            if (e.Error != null)
            {
                _hitCountLabel.Text = Lang.T("Search.ErrorLabel");
                GalvomexLog.Exception(GalvomexLogCategory.Search, e.Error, "FindNext failed",
                    LogField.PrivatePath("path", capturedDoc.FilePath),
                    LogField.TextDigest("pattern", keyword),
                    LogField.Safe("elapsedMs", System.Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
                MessageBox.Show(this, Lang.T("Msg.SearchError", e.Error.Message), Lang.T("Common.Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateAllStatus();
                return;
            }

            // The worker returns a boxed SearchResult?, and null means no line matched in either
            // scan pass, including the wrap-around.
            var result = e.Result as SearchResult?;

            if (!result.HasValue)
            {
                _hitCountLabel.Text = Lang.T("Search.NotFound");
                GalvomexLog.Info(GalvomexLogCategory.Search, "FindNext completed with no match",
                    LogField.PrivatePath("path", capturedDoc.FilePath),
                    LogField.TextDigest("pattern", keyword),
                    LogField.Safe("elapsedMs", System.Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
                MessageBox.Show(this, Lang.T("Msg.NotFound"), Lang.T("Common.Search"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                UpdateAllStatus();
                return;
            }

            _textView.ScrollToFileOffset(result.Value.Offset, lineNumberHint: result.Value.LineNumber);
            // The match length comes from GetSearchMatchLength applied to the hit line, the char
            // index and the keyword, so the caret selection covers the matched text.
            _textView.SetCaretToSearchResult(result.Value.LineNumber, result.Value.CharIndex, GetSearchMatchLength(result.Value.Text, result.Value.CharIndex, keyword, useRegex), result.Value.Text, result.Value.Offset);

            ApplySearchHighlight(keyword, useRegex);

            _textView.InvalidateView();
            UpdateLineStatus(result.Value.LineNumber);

            // Counts hits found by repeated FindNext; reset to 0 below whenever the keyword
            // changes.
            _searchMatchIndex++;
            UpdateSearchCountLabel(keyword);
            GalvomexLog.Info(GalvomexLogCategory.Search, "FindNext completed",
                LogField.PrivatePath("path", capturedDoc.FilePath),
                LogField.TextDigest("pattern", keyword),
                LogField.Safe("line", result.Value.LineNumber),
                LogField.Safe("offset", result.Value.Offset),
                LogField.Safe("charIndex", result.Value.CharIndex),
                LogField.Safe("elapsedMs", System.Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));

            if (_textView.ViMode)
                _textView.Focus();
        };

        // The total-count search restarts only for a new keyword; this runs before RunWorkerAsync,
        // so the first hit for a new keyword leaves the index at 1.
        if (_searchCountKeyword != keyword)
        {
            _searchMatchIndex = 0;
            _searchMatchTotal = -1;
            _searchCountKeyword = keyword;
            StartSearchCountAsync(keyword);
        }

        _findNextButton.Text = Lang.T("Search.Cancel");
        _hitCountLabel.Text = Lang.T("Search.Searching");
        // Forces the status strip to repaint now, so the Searching text shows before the worker
        // begins.
        _statusStrip.Update();
        _searchWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Replaces only the search rules. A simple or regex query gets one rule for the whole keyword
    /// in the first palette colour (yellow if the palette is empty). A compound query gets one
    /// plain rule per highlight term, with colours cycling: with three colours, terms 0 to 3 get
    /// colours 0, 1, 2, 0.
    /// </summary>
    private void ApplySearchHighlight(string keyword, bool useRegex)
    {
        _highlightManager.ClearSearchRules();

        var query = SearchQuery.Parse(keyword, matchCase: false, isRegex: useRegex);
        if (query.IsSimple || useRegex)
        {
            _highlightManager.AddRule(new HighlightRule
            {
                Keyword = keyword,
                ForeColor = Color.Black,
                BackColor = _searchHighlightColors.Length > 0 ? _searchHighlightColors[0] : Color.Yellow,
                MatchCase = false,
                IsRegex = useRegex,
                IsSearchRule = true
            });
            // The hex view highlights the same keyword; the second argument is true when the
            // keyword contains a space.
            _hexView.SetHighlight(keyword, keyword.Contains(' '));
        }
        else if (query.HighlightTerms.Any())
        {
            var colorIndex = 0;
            foreach (var term in query.HighlightTerms)
            {
                _highlightManager.AddRule(new HighlightRule
                {
                    Keyword = term,
                    ForeColor = Color.Black,
                    BackColor = _searchHighlightColors[colorIndex % _searchHighlightColors.Length],
                    MatchCase = false,
                    IsRegex = false,
                    IsSearchRule = true
                });
                colorIndex++;
            }
            // Compound and term-less queries leave no highlight in the hex view.
            _hexView.SetHighlight(null);
        }
        else
        {
            _hexView.SetHighlight(null);
        }
    }

    private SearchResult? SearchWithProgress(LargeFileDocument document, string keyword, long startLine, long startOffset, bool useRegex, BackgroundWorker worker)
    {
        var query = SearchQuery.Parse(keyword, matchCase: false, isRegex: useRegex);
        Regex? regex = null;
        if (useRegex)
        {
            try
            {
                // An invalid pattern is rethrown with a localized message; on the worker it
                // surfaces in RunWorkerCompleted as e.Error.
                regex = new Regex(keyword, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException(Lang.T("Search.RegexError", ex.Message), ex);
            }
        }

        var isAsciiPlain = query.IsSimple && !useRegex && keyword.All(c => c <= 127);
        // The fast byte scan compares against the upper-cased pattern in the document's encoding, so
        // only plain queries made purely of ASCII characters take this path; other text falls back
        // to decoding each line.
        var patternBytes = isAsciiPlain ? document.Encoding.GetBytes(keyword.ToUpperInvariant()) : null;
        var searchEncoding = document.Encoding;
        // Used for decoded lines, so plain substring checks ignore case too.
        var comparisonType = StringComparison.OrdinalIgnoreCase;

        long totalEstimate = document.LineCountEstimate;

        var fileSize = document.FileSize;
        var filePath = document.FilePath;

        // An out-of-range start, such as an offset equal to fileSize after the caret's last line,
        // becomes a full scan from the top; the wrap pass then stops at once, because its stop
        // line is 0.
        if (startOffset < 0 || startOffset >= fileSize)
        {
            startOffset = 0;
            startLine = 0;
        }

        // Only compound queries are passed on; simple and regex queries use the byte scan, the
        // regex or a substring check instead.
        var complexQuery = query.IsSimple || useRegex ? null : query;
        var result = ScanForward(filePath, startOffset, startLine, null, keyword, patternBytes, regex, searchEncoding, comparisonType, fileSize, worker, totalEstimate, complexQuery);

        if (result is null)
            result = ScanForward(filePath, 0, 0, startLine, keyword, patternBytes, regex, searchEncoding, comparisonType, fileSize, worker, totalEstimate, complexQuery);

        return result;
    }

    /// <summary>
    /// Reads from startOffset in 8 MiB chunks, splits lines on LF and drops a trailing CR. Returns
    /// the first matching line with its line number, char index, text and file offset, or null on
    /// cancellation, at stopLine or at end of file.
    /// </summary>
    private SearchResult? ScanForward(string filePath, long startOffset, long startLine, long? stopLine,
        string keyword, byte[]? patBytes, Regex? regex, Encoding enc,
        StringComparison comparison, long fileSize, BackgroundWorker worker,
        long totalEstimate, SearchQuery? query = null)
    {
        // Starts larger than one 8 MiB read; it grows below when a carried partial line plus a
        // full read would not fit.
        var buf = new byte[8454144];
        var carry = Array.Empty<byte>();
        long lineNum = startLine;
        long bufPos = 0;

        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
        // lineNum must match this offset; the caller passes the line number counted up to
        // startOffset.
        fs.Seek(startOffset, SeekOrigin.Begin);

        while (fs.Position < fileSize)
        {
            if (worker.CancellationPending)
                return null;

            long readStart = fs.Position;
            int carryLen = carry.Length;

            // Example: a 3 MiB carried line needs 11 MiB, so buf grows; a very long line can keep
            // growing it on every pass.
            var needed = carryLen + 8 * 1048576;
            if (needed > buf.Length) Array.Resize(ref buf, needed);

            if (carryLen > 0) Array.Copy(carry, 0, buf, 0, carryLen);
            int newRead = fs.Read(buf, carryLen, 8 * 1048576);
            if (newRead == 0) break;

            int totalLen = carryLen + newRead;
            int pos = 0;
            carry = Array.Empty<byte>();

            while (pos < totalLen)
            {
                // Searches only the bytes not yet consumed in this chunk, from pos to totalLen.
                int nlIdx = Array.IndexOf(buf, (byte)'\n', pos, totalLen - pos);
                int nlPos = nlIdx < 0 ? totalLen : nlIdx;

                // With no LF left and more file to read, the tail is carried into the next chunk.
                // bufPos keeps the tail's file offset: readStart plus pos when this chunk had no
                // carry, otherwise the old bufPos plus pos, because buf[0] then sits at bufPos.
                if (nlPos == totalLen && fs.Position < fileSize)
                {
                    carry = buf[pos..totalLen];
                    bufPos = carryLen == 0 ? readStart + pos : bufPos + pos;
                    break;
                }

                // Checked before each complete line, so the wrap pass ends just before the line
                // where the first pass began.
                if (stopLine.HasValue && lineNum >= stopLine.Value)
                    return null;

                // Example: with no carry, readStart 1000 and pos 700, the line starts at file
                // offset 1700.
                long lineOffset = carryLen == 0 ? readStart + pos : bufPos + pos;

                var lineEnd = nlPos;
                // Only CRLF is handled as a break here; a lone CR stays inside the line text.
                if (lineEnd > pos && buf[lineEnd - 1] == (byte)'\r') lineEnd--;

                // For a last line without an LF, nextPos is totalLen + 1, which ends the inner
                // loop.
                var nextPos = nlPos + 1;

                string? lineStr = null;
                bool found;

                if (query is not null && !query.IsSimple)
                {
                    // Compound queries decode the line once and keep the text, so the index lookup
                    // below does not decode it again.
                    lineStr = enc.GetString(buf, pos, lineEnd - pos);
                    found = query.Matches(lineStr);
                }
                else
                {
                    found = patBytes is not null
                        ? SearchByteScan(buf, pos, lineEnd - pos, patBytes)
                        : (regex is not null
                            ? regex.IsMatch(enc.GetString(buf, pos, lineEnd - pos))
                            : enc.GetString(buf, pos, lineEnd - pos).IndexOf(keyword, comparison) >= 0);
                }

                if (found)
                {
                    // The decoded line is reused when the compound path already made it; otherwise
                    // it is decoded now.
                    var lineText = lineStr ?? enc.GetString(buf, pos, lineEnd - pos);
                    int charIdx;
                    if (query is not null && !query.IsSimple)
                        charIdx = query.FindFirstIndex(lineText);
                    else if (regex is null)
                        charIdx = Math.Max(0, lineText.IndexOf(keyword, comparison));
                    else
                    {
                        var m = regex.Match(lineText);
                        // Same fallback to 0 when the regex finds no match in the decoded line.
                        charIdx = m?.Success == true ? m.Index : 0;
                    }
                    return new SearchResult(lineNum, charIdx, lineText, lineOffset);
                }

                lineNum++;
                pos = nextPos;

                // Progress is reported every 50,000 lines and after each chunk; the percentage
                // comes from the stream position and is capped at 99.
                if (worker.WorkerReportsProgress && totalEstimate > 0 && lineNum % 50000 == 0)
                    worker.ReportProgress((int)Math.Min(99, fs.Position * 100 / fileSize), $"{lineNum:N0} / {totalEstimate:N0} 行");
            }

            if (worker.WorkerReportsProgress && totalEstimate > 0)
                worker.ReportProgress((int)Math.Min(99, fs.Position * 100 / fileSize), $"{lineNum:N0} / {totalEstimate:N0} 行");
        }

        return null;
    }

    /// <summary>
    /// Counts line breaks in the range from 'from' up to 'to', counting LF, CR and CRLF as one
    /// each, and moves the stream's position. Example: "a\r\nb\rc\n" counts 3. prevCR lasts across
    /// 1 MiB reads, so a CRLF split between two reads is still counted once.
    /// </summary>
    private static long CountNewlinesBetween(FileStream stream, long from, long to)
    {
        if (from >= to) return 0;
        var buf = new byte[1048576];
        stream.Seek(from, SeekOrigin.Begin);
        long count = 0;
        long remaining = to - from;
        bool prevCR = false;

        while (remaining > 0)
        {
            int toRead = (int)Math.Min(1048576, remaining);
            int read = stream.Read(buf, 0, toRead);
            if (read == 0) break;

            var span = new ReadOnlySpan<byte>(buf, 0, read);
            int idx = 0;
            while (idx < read)
            {
                // Finds the next CR or LF in the rest of the read; when none is left, the
                // remaining bytes are ordinary bytes and prevCR is cleared.
                int newlineIdx = span[idx..].IndexOfAny((byte)'\n', (byte)'\r');
                if (newlineIdx < 0)
                {
                    if (idx >= read) break;
                    prevCR = false;
                    break;
                }

                // Bytes between a CR and the next break mean the CR had no LF after it, so a later
                // LF counts on its own.
                if (newlineIdx > 0 && prevCR) prevCR = false;

                byte ch = buf[idx + newlineIdx];
                if (ch == (byte)'\n')
                {
                    // An LF straight after a CR completes a CRLF already counted at the CR.
                    if (!prevCR) count++;
                    prevCR = false;
                }
                else
                {
                    count++;
                    prevCR = true;
                }

                idx += newlineIdx + 1;
            }
            remaining -= read;
        }

        return count;
    }

    /// <summary>
    /// Case-insensitive match for ASCII only: pat is already upper-case, candidate first bytes are
    /// found in either case when they are letters, and the later bytes are upper-cased from a to z
    /// before comparing. Example: pattern "AB" in "xab" has a candidate at index 1, and b folds to
    /// B, so it matches.
    /// </summary>
    private static bool SearchByteScan(byte[] buf, int start, int len, byte[] pat)
    {
        if (len < pat.Length || pat.Length == 0) return false;

        var buf_span = new ReadOnlySpan<byte>(buf, start, len);
        byte firstUpper = pat[0];
        var isLetter = firstUpper is >= (byte)'A' and <= (byte)'Z';
        // Only used when the first byte is an A to Z letter; lower-case is the upper-case byte
        // plus 32.
        var firstLower = (byte)(firstUpper + 32);
        // The last start index where the pattern still fits; for len 10 and a 3-byte pattern it is
        // 7, so the loop at 633 never reads past the line.
        var maxSearch = len - pat.Length;
        var searchStart = 0;

        while (searchStart <= maxSearch)
        {
            var slice = buf_span.Slice(searchStart, maxSearch - searchStart + 1);
            int found = isLetter
                ? slice.IndexOfAny(firstUpper, firstLower)
                : slice.IndexOf(firstUpper);

            if (found < 0) return false;
            if (pat.Length == 1) return true;

            int pos = searchStart + found;
            bool match = true;
            for (int j = 1; j < pat.Length; j++)
            {
                var b = buf[start + pos + j];
                if (b >= (byte)'a' && b <= (byte)'z') b = (byte)(b - 32);
                if (b != pat[j]) { match = false; break; }
            }

            if (match) return true;
            // Resumes one byte past the failed candidate, so overlapping matches are still found.
            searchStart = pos + 1;
        }

        return false;
    }
}
