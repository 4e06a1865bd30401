/*
 * Scrolls, pages and jumps the view of a large file, and turns wheel, scrollbar and mouse input
 * into those moves or into caret and selection changes. The top of the view is held as a byte
 * offset (_firstVisibleOffset), a wrapped sub-line (_firstVisibleSubLine) and an estimated line
 * number (_approxFirstVisibleLine). Each move updates these, then either assigns
 * FirstVisibleOffset or marks the viewport dirty, updates the scrollbars and invalidates.
 * Line-number and column lookups read the _lastVisibleLines snapshot, so EnsureViewportSnapshot is
 * called first. GoToLine may place the view at an approximate offset and later correct it from a
 * background task marshalled back with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Diagnostics;

namespace LargeFileViewer.Controls
{
    public partial class LargeFileTextView
    {
        /// <summary>
        /// Moves the top of the view by deltaLines visual rows when wrapping is on, counting each
        /// wrapped piece of a file line as one row. Positive values walk forward through file lines
        /// and negative values walk back. A forward move is clamped to the last page position given
        /// by GetBottomVisiblePageOffset and _bottomPageSubLine.
        /// </summary>
        private void ScrollLinesWrapped(int deltaLines)
        {
            if (_document == null) return;

            if (deltaLines > 0)
            {
                // Offset and sub-line of the lowest allowed top row; nothing happens when the top
                // is already at or past it.
                long maxOffset = GetBottomVisiblePageOffset();
                int maxSubLine = _bottomPageSubLine;
                if (_firstVisibleOffset > maxOffset || (_firstVisibleOffset == maxOffset && _firstVisibleSubLine >= maxSubLine))
                    return;

                int remaining = deltaLines;
                long currentOffset = _firstVisibleOffset;
                int currentSubLine = _firstVisibleSubLine;
                int fileLinesAdvanced = 0;

                while (remaining > 0)
                {
                    string lineText = ReadOneLineTextFromOffset(currentOffset);
                    string[] subLines = _wrapEngine.Split(lineText);
                    int visualSubLines = subLines.Length;

                    int remainingInLine = visualSubLines - currentSubLine - 1;
                    if (remaining <= remainingInLine)
                    {
                        currentSubLine += remaining;
                        remaining = 0;
                    }
                    else
                    {
                        remaining -= remainingInLine + 1;
                        long nextLineOffset = AdvanceOneFileLine(currentOffset);
                        // Stops when the document reports no further line, or when the next line
                        // starts at or beyond the end of the file; the top then stays on the last
                        // line reached.
                        if (nextLineOffset == currentOffset || nextLineOffset >= _document.FileSize)
                            break;
                        currentOffset = nextLineOffset;
                        currentSubLine = 0;
                        fileLinesAdvanced++;
                    }
                }

                // The comparison is on (offset, sub-line) pairs, so a position on the bottom line
                // but at a later sub-line also counts as past the end.
                bool hitMax = currentOffset > maxOffset || (currentOffset == maxOffset && currentSubLine > maxSubLine);
                if (hitMax)
                {
                    currentOffset = maxOffset;
                    currentSubLine = maxSubLine;
                }

                _firstVisibleSubLine = currentSubLine;

                // At the bottom, an exact line count gives the top line directly: 1000 lines and
                // 40 visible rows give 960. Otherwise the number of file lines crossed is added to
                // the estimate.
                if (hitMax || currentOffset >= maxOffset)
                {
                    if (_document.LineCountExact)
                        _approxFirstVisibleLine = Math.Max(0, _document.LineCountEstimate - Math.Max(1, VisibleLineCount));
                    else
                        _approxFirstVisibleLine = Math.Max(0, _approxFirstVisibleLine + fileLinesAdvanced);
                }
                else
                {
                    _approxFirstVisibleLine = Math.Max(0, _approxFirstVisibleLine + fileLinesAdvanced);
                }

                // FirstVisibleOffset is assigned only when the file line changed. A move within
                // the same line changes only the sub-line, so the view is refreshed directly.
                if (currentOffset != _firstVisibleOffset)
                {
                    FirstVisibleOffset = currentOffset;
                }
                else
                {
                    MarkViewportDirty();
                    UpdateScrollBars();
                    Invalidate();
                }
            }
            else
            {
                // Backward moves first use up sub-lines of the current file line, then step to
                // earlier lines, entering each one at its last wrapped piece.
                int remainingLines = Math.Abs(deltaLines);
                long currentOffset = _firstVisibleOffset;
                int currentSubLine = _firstVisibleSubLine;
                int fileLinesRetreated = 0;

                while (remainingLines > 0)
                {
                    if (currentSubLine > 0)
                    {
                        int step = Math.Min(currentSubLine, remainingLines);
                        currentSubLine -= step;
                        remainingLines -= step;
                    }
                    else
                    {
                        long prevOffset = RetreatOneFileLine(currentOffset);
                        // RetreatOneFileLine returns 0 at the start of the file, so an unchanged
                        // offset means there is no earlier line and the loop ends.
                        if (prevOffset == currentOffset)
                            break;
                        currentOffset = prevOffset;
                        string prevLineText = ReadOneLineTextFromOffset(currentOffset);
                        string[] prevSubLines = _wrapEngine.Split(prevLineText);
                        // Entering a previous line at its last piece uses one row; any further
                        // rows come out of that line's sub-lines.
                        currentSubLine = prevSubLines.Length - 1;
                        remainingLines--;
                        fileLinesRetreated++;
                    }
                }

                _firstVisibleSubLine = currentSubLine;
                if (currentOffset == 0L)
                {
                    _approxFirstVisibleLine = 0;
                }
                else
                {
                    int actualFileLines = currentOffset == 0L
                        ? (int)Math.Min(fileLinesRetreated, _approxFirstVisibleLine)
                        : fileLinesRetreated;
                    _approxFirstVisibleLine = Math.Max(0, _approxFirstVisibleLine - actualFileLines);
                }

                if (currentOffset != _firstVisibleOffset)
                {
                    FirstVisibleOffset = currentOffset;
                }
                else
                {
                    MarkViewportDirty();
                    UpdateScrollBars();
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Sums the text lengths of every wrapped piece of the given file line found in the visible
        /// snapshot. Returns -1 when no row of that line is on screen. Pieces scrolled off screen
        /// are not counted.
        /// </summary>
        private int GetFileLineLength(long lineNumber)
        {
            EnsureViewportSnapshot();
            int totalLen = 0;
            bool found = false;
            foreach (var line in _lastVisibleLines)
            {
                if (line.LineNumber.GetValueOrDefault(-1L) == lineNumber)
                {
                    totalLen += line.Text.Length;
                    found = true;
                }
            }
            return found ? totalLen : -1;
        }

        /// <summary>
        /// Converts a column within one wrapped piece into a column within the whole file line by
        /// adding the lengths of that line's earlier pieces in the snapshot. Example: two earlier
        /// pieces of 80 characters and column 5 give 165. Rows with no line number compare as -1.
        /// </summary>
        private int ToFileLineCol(LargeFileEditor.Core.VisibleLine line, int subLineCol)
        {
            EnsureViewportSnapshot();
            if (line.SubLineIndex == 0) return subLineCol;

            int offset = 0;
            foreach (var prev in _lastVisibleLines)
            {
                if (prev.LineNumber.GetValueOrDefault(-1L) == line.LineNumber.GetValueOrDefault(-1L) && prev.SubLineIndex < line.SubLineIndex)
                    offset += prev.Text.Length;
            }
            return offset + subLineCol;
        }

        /// <summary>
        /// Returns the decoded text of the file line starting at offset. Only the most recent
        /// result is kept in _lineTextCache, so repeated reads of the same line during wrapped
        /// scrolling do not go back to the document.
        /// </summary>
        private string ReadOneLineTextFromOffset(long offset)
        {
            if (_lineTextCache.Item1 == offset)
                return _lineTextCache.Item2;

            if (_document == null) return string.Empty;

            string decoded = _document.ReadLineTextAt(offset);
            _lineTextCache = (offset, decoded);
            return decoded;
        }

        private long AdvanceOneFileLine(long offset)
        {
            // With no document the same offset is returned, which ScrollLinesWrapped reads as no
            // progress.
            if (_document == null) return offset;
            return _document.GetNextLineOffset(offset);
        }

        private long RetreatOneFileLine(long offset)
        {
            // Returns 0 when there is no document, when the offset is at or before 0, or when the
            // document returns a negative value.
            if (_document == null || offset <= 0) return 0L;
            long prev = _document.GetPreviousLineOffset(offset);
            return prev >= 0 ? prev : 0L;
        }

        /// <summary>
        /// Looks for a visible row that starts exactly at offset. Returns null when that row is not
        /// in the snapshot or its line number is unknown.
        /// </summary>
        private long? TryGetLineNumberFromOffset(long offset)
        {
            EnsureViewportSnapshot();
            if (_lastVisibleLines.Count > 0)
            {
                foreach (var line in _lastVisibleLines)
                {
                    if (line.StartOffset == offset)
                        return line.LineNumber;
                }
            }
            return null;
        }

        /// <summary>
        /// Scrolls one page forward when direction is positive and one page back otherwise. A
        /// positive pageLines sets the page size; otherwise the visible row count is used, with a
        /// minimum of 1. With wrapping on and no folding, the move is handed to ScrollLines so that
        /// wrapped rows are counted.
        /// </summary>
        public void ScrollPage(int direction, int pageLines = 0)
        {
            EnsureViewportSnapshot();
            if (_document == null || _lastVisibleLines.Count == 0) return;
            PauseTailOnManualScroll();

            int effectivePageLines = pageLines > 0 ? pageLines : Math.Max(1, VisibleLineCount);
            if (Folding == null && _wrapEngine.Mode != WrapMode.NoWrap)
            {
                ScrollLines(direction * effectivePageLines);
                return;
            }
            // Paging along this path always lands on the start of a file line, so the sub-line
            // resets.
            _firstVisibleSubLine = 0;

            if (direction > 0)
            {
                long maxPage = GetBottomVisiblePageOffset();
                if (_firstVisibleOffset >= maxPage)
                    return;
                // actualSkipped is the number of lines the document could skip. Zero, or an
                // unchanged offset, means the top is already at the end.
                long skipped = _document.SkipLines(_firstVisibleOffset, effectivePageLines, out int actualSkipped);
                if (actualSkipped == 0)
                    return;
                if (skipped == _firstVisibleOffset)
                    return;
                if (Folding != null)
                {
                    // If the new top would fall inside a collapsed fold, it moves to the line
                    // after the fold's effective end. This happens only when that line lies beyond
                    // the current target and before the end of the file.
                    var collapsedFold = Folding.GetCollapsedFoldContainingOffset(skipped);
                    if (collapsedFold != null)
                    {
                        long foldEnd = Folding.GetEffectiveFoldEndOffset(collapsedFold);
                        long skippedPastFold = _document.SkipLines(foldEnd, 1, out _);
                        if (skippedPastFold > skipped && skippedPastFold < _document.FileSize)
                            skipped = skippedPastFold;
                    }
                }
                // Clamps to the last page position, so the view never starts below it.
                if (skipped >= _document.FileSize || skipped > maxPage)
                    skipped = maxPage;
                ReEstimateApproxLineNumberImmediate(skipped);
                FirstVisibleOffset = skipped;
            }
            else
            {
                // Steps back effectivePageLines file lines from the current top.
                long shifted = _document.GetNLinesBack(_firstVisibleOffset, effectivePageLines);
                ReEstimateApproxLineNumberImmediate(shifted);
                FirstVisibleOffset = shifted;
            }
            // The estimate is then replaced by the exact count from the nearest index anchor.
            RecalcApproxLineNumberForOffset(_firstVisibleOffset, "page", forceSynchronousExact: true);
        }

        /// <summary>
        /// Puts lineNumber at the top of the view, moves the caret there and sets both selection
        /// columns to 0. If the document can only give an approximate offset, a background task
        /// indexes around the line and then applies the exact offset on the UI thread.
        /// </summary>
        public void GoToLine(long lineNumber)
        {
            if (_document == null) return;
            // Negative line numbers are treated as line 0, and once the count is exact a line past
            // the end as the last line.
            lineNumber = Math.Max(0, lineNumber);
            if (_document.LineCountExact) lineNumber = Math.Min(lineNumber, Math.Max(0, _document.LineCountEstimate - 1));
            // The timestamp is taken only when debug scroll logging is on, so the Stopwatch call
            // is skipped otherwise.
            bool gotoScrollTraceEnabled = GalvomexLog.IsEnabled(
                GalvomexLogCategory.Scroll,
                GalvomexLogLevel.Debug);
            long gotoTimestamp = gotoScrollTraceEnabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            GalvomexLog.Debug(
                GalvomexLogCategory.Scroll,
                "GoToLine starting",
                LogField.PrivatePath("path", _document.FilePath),
                LogField.Safe("line", lineNumber),
                LogField.Safe("lineEstimate", _document.LineCountEstimate),
                LogField.Safe("lineExact", _document.LineCountExact));
            long offset;
            bool approximate = false;
            try
            {
                // The document may scan up to 50000 lines; approximate is set when the offset
                // could not be resolved exactly.
                offset = _document.GetLineStartOffsetFast(lineNumber, maxScanLines: 50000, out approximate);
            }
            catch
            {
                offset = _document.FileSize > 0 && _document.LineCountEstimate > 0
                    ? (_document.FileSize * lineNumber) / Math.Max(1, _document.LineCountEstimate)
                    : 0;
                offset = Math.Clamp(offset, 0, _document.FileSize);
                approximate = true;
                GalvomexLog.Debug(
                    GalvomexLogCategory.Scroll,
                    "GoToLine used fallback offset",
                    LogField.PrivatePath("path", _document.FilePath),
                    LogField.Safe("line", lineNumber),
                    LogField.Safe("targetOffset", offset));
            }

            _approxFirstVisibleLine = lineNumber;
            _firstVisibleSubLine = 0;
            // The offset is adjusted so the top does not sit inside a collapsed fold.
            _firstVisibleOffset = NormalizeOffsetForCollapsedFold(offset);
            // The caret and the selection end move to the target line.
            SetCaretLine(lineNumber);
            _selectionEndLine = lineNumber;
            _selectionStartCol = 0;
            _selectionEndCol = 0;
            _caretVisible = true;
            MarkViewportDirty();
            UpdateScrollBars();
            Invalidate();
            if (gotoScrollTraceEnabled)
            {
                GalvomexLog.Debug(
                    GalvomexLogCategory.Scroll,
                    "GoToLine applied",
                    LogField.PrivatePath("path", _document.FilePath),
                    LogField.Safe("line", lineNumber),
                    LogField.Safe("offset", _firstVisibleOffset),
                    LogField.Safe("approximate", approximate),
                    LogField.Safe("elapsedMs",
                        Math.Round(System.Diagnostics.Stopwatch.GetElapsedTime(gotoTimestamp).TotalMilliseconds, 3)));
            }

            if (approximate)
            {
                // The document, the target line and the placed offset are captured so the later
                // callback can tell whether the view is still the one this jump produced.
                var doc = _document;
                var target = lineNumber;
                var placedOffset = _firstVisibleOffset;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Runs on a thread-pool thread. It indexes around the target, then looks
                        // up the offset again with a scan limit of 10000.
                        doc.EnsureIndexedAroundLine(target, linesToScan: 5000);
                        long exactOffset = doc.GetLineStartOffsetFast(target, 10000, out bool approx2);
                        // The result is applied through BeginInvoke so that view fields are
                        // changed on the control's own thread.
                        BeginInvoke(new System.Action(() =>
                        {
                            // Drops the correction if another file was opened, or the view was
                            // moved (a search, a scroll), while indexing ran.
                            if (!ReferenceEquals(_document, doc) || _firstVisibleOffset != placedOffset) return;
                            _approxFirstVisibleLine = target;
                            _firstVisibleSubLine = 0;
                            _firstVisibleOffset = NormalizeOffsetForCollapsedFold(exactOffset);
                            MarkViewportDirty();
                            UpdateScrollBars();
                            Invalidate();
                            GalvomexLog.Debug(
                                GalvomexLogCategory.Scroll,
                                "GoToLine exact correction applied",
                                LogField.PrivatePath("path", doc.FilePath),
                                LogField.Safe("line", target),
                                LogField.Safe("exactOffset", exactOffset),
                                LogField.Safe("stillApproximate", approx2));
                        }));
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// A font change affects every pixel measurement. The wrap engine gets the new font and a
        /// cleared cache, the font metrics are recomputed, the new line height and space width are
        /// copied to the engine, and the other width caches are dropped before a redraw.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            _wrapEngine.Font = Font;
            _wrapEngine.ClearCache();
            UpdateFontMetrics();
            _wrapEngine.LineHeight = _lineHeight;
            _wrapEngine.SpaceWidth = _spaceWidth;
            InvalidateLineLayoutSeedCache();
            InvalidateControlCharMetrics();
            InvalidateSmallPlainSegmentWidthCache();
            MarkViewportDirty();
            UpdateScrollBars();
            Invalidate();
        }

        /// <summary>
        /// A resize changes the wrap width, so wrapped layouts are dropped. If the top now lies
        /// past the last page position, it is pulled back to that position.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            var textArea = GetTextAreaBounds();
            _wrapEngine.PixelWidth = textArea.Width;
            _wrapEngine.ClearCache();
            if (_document != null)
            {
                if (_firstVisibleOffset > 0 || _firstVisibleSubLine > 0)
                {
                    long maxPage = GetBottomVisiblePageOffset();
                    int maxSub = _bottomPageSubLine;
                    if (_firstVisibleOffset > maxPage || (_firstVisibleOffset == maxPage && _firstVisibleSubLine > maxSub))
                    {
                        _firstVisibleOffset = maxPage;
                        _firstVisibleSubLine = maxSub;
                        if (maxPage == 0L && maxSub == 0)
                        {
                            _approxFirstVisibleLine = 0;
                        }
                        else if (_document.LineCountExact)
                        {
                            _approxFirstVisibleLine = Math.Max(0, _document.LineCountEstimate - Math.Max(1, VisibleLineCount));
                        }
                        else
                        {
                            long? est = _document.TryEstimateLineNumber(maxPage);
                            if (est.HasValue)
                                _approxFirstVisibleLine = est.Value;
                        }
                    }
                }
            }
            MarkViewportDirty();
            UpdateScrollBars();
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Masking with KeyCode drops the modifiers. The PageUp to Down range of the Keys enum
            // covers PageUp, PageDown, End, Home and the four arrows, with or without Shift or
            // Ctrl, so the control receives them instead of dialog navigation.
            Keys key = keyData & Keys.KeyCode;
            if ((key >= Keys.PageUp && key <= Keys.Down))
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Each wheel event scrolls WheelScrollLines rows (at least 1), whatever the size of
            // Delta. A positive Delta (wheel up) scrolls back.
            int configured = Math.Max(1, WheelScrollLines);
            int deltaLines = e.Delta > 0 ? -configured : configured;
            ScrollLines(deltaLines);
        }

        protected override void WndProc(ref Message m)
        {
            // Drops the one context-menu message that follows a right click on the CSV ruler,
            // which opens its own menu.
            if (m.Msg == WM_CONTEXTMENU && _suppressNextContextMenu)
            {
                _suppressNextContextMenu = false;
                return;
            }
            if (m.Msg == WM_MOUSEHWHEEL)
            {
                // The high word of wParam is the signed wheel delta, and 120 is one notch.
                // Example: a delta of 120 with a 7-pixel character width moves 21 pixels, which is
                // three characters per notch.
                int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                int horizontalPixels = _charWidth * 3 * delta / 120;
                HorizontalOffset = _horizontalOffsetPixels + horizontalPixels;
                m.Result = IntPtr.Zero;
                return;
            }

            if (m.Msg == WM_VSCROLL)
            {
                // The low word of wParam is the scroll request code.
                int scrollCode = (int)(m.WParam.ToInt64() & 0xFFFF);
                HandleVScrollMessage(scrollCode);
                return;
            }

            base.WndProc(ref m);
        }

        private void HandleVScrollMessage(int scrollCode)
        {
            // Requests are ignored when there is no document or the file is empty.
            if (_document == null || _document.FileSize <= 0) return;

            // Values of the Win32 SB_ and SIF_ constants used with WM_VSCROLL and GetScrollInfo.
            const int SB_LINEUP = 0;
            const int SB_LINEDOWN = 1;
            const int SB_PAGEUP = 2;
            const int SB_PAGEDOWN = 3;
            const int SB_TOP = 6;
            const int SB_BOTTOM = 7;
            const int SB_THUMBTRACK = 5;
            const int SB_THUMBPOSITION = 4;
            const int SB_ENDSCROLL = 8;
            const int SIF_TRACKPOS = 0x10;
            const int SB_CTL = 2;

            switch (scrollCode)
            {
                case SB_LINEUP:
                    ScrollLines(-Math.Max(1, ScrollBarSmallChange));
                    break;
                case SB_LINEDOWN:
                    ScrollLines(Math.Max(1, ScrollBarSmallChange));
                    break;
                case SB_PAGEUP:
                    // Page requests use ScrollBarPageLines when it is positive, otherwise the
                    // visible row count.
                    ScrollLines(ScrollBarPageLines > 0 ? -ScrollBarPageLines : -VisibleLineCount);
                    break;
                case SB_PAGEDOWN:
                    ScrollLines(ScrollBarPageLines > 0 ? ScrollBarPageLines : VisibleLineCount);
                    break;
                case SB_TOP:
                    _firstVisibleSubLine = 0;
                    _approxFirstVisibleLine = 0;
                    FirstVisibleOffset = 0;
                    break;
                case SB_BOTTOM:
                    {
                        long bottomOffset = GetBottomVisiblePageOffset();
                        int need = _bottomPageSubLine;
                        // The sub-line is assigned before FirstVisibleOffset, so it is already in
                        // place when the setter runs.
                        _firstVisibleSubLine = need;
                        FirstVisibleOffset = bottomOffset;
                        if (need != 0)
                        {
                            MarkViewportDirty();
                            Invalidate();
                        }
                        break;
                    }
                case SB_THUMBTRACK:
                case SB_THUMBPOSITION:
                    {
                        int v = _vScrollBar.Value;
                        // The tracking position is read with GetScrollInfo, because the
                        // scrollbar's Value does not change during a drag. The Value is used only
                        // when the handle is missing or the call fails, or cannot be made (Mono has
                        // no user32; its scrollbar's Value follows the drag).
                        if (_vScrollBar.IsHandleCreated)
                        {
                            var si = new SCROLLINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<SCROLLINFO>(), fMask = SIF_TRACKPOS };
                            try
                            {
                                if (GetScrollInfo(_vScrollBar.Handle, SB_CTL, ref si))
                                    v = si.nTrackPos;
                            }
                            catch (EntryPointNotFoundException) { }
                        }

                        // Clamped to the scrollbar range, because the tracking position comes from
                        // the native control.
                        v = Math.Clamp(v, _vScrollBar.Minimum, _vScrollBar.Maximum);
                        PauseTailOnManualScroll();
                        // During a drag only the latest position is kept in
                        // _thumbTrackPendingValue, and at most one callback is queued at a time.
                        // The callback applies whatever value is pending when it runs, so a burst
                        // of drag messages becomes one layout pass.
                        _thumbDragging = true;
                        _thumbTrackPendingValue = v;
                        if (scrollCode == SB_THUMBTRACK)
                        {
                            if (!_thumbTrackScheduled)
                            {
                                _thumbTrackScheduled = true;
                                BeginInvoke(new System.Action(() =>
                                {
                                    _thumbTrackScheduled = false;
                                    // The callback does nothing if the drag has ended, the
                                    // document is closed, or another scroll update is running.
                                    // _isHandlingScroll prevents re-entry while the position is
                                    // applied.
                                    if (!_thumbDragging || _document == null) return;
                                    if (_updatingScrollBar || _isHandlingScroll) return;
                                    _isHandlingScroll = true;
                                    try
                                    {
                                        ApplyVerticalScrollPosition(_thumbTrackPendingValue, isThumbTrack: true, debugCause: "WndProc-thumbtrack");
                                    }
                                    finally
                                    {
                                        _isHandlingScroll = false;
                                    }
                                }));
                            }
                        }
                        else
                        {
                            // Releasing the thumb clears the drag flag, so a still-queued tracking
                            // callback returns without effect. The final position is then applied
                            // once as a non-tracking move.
                            _thumbDragging = false;
                            _thumbTrackScheduled = false;
                            if (!_updatingScrollBar && !_isHandlingScroll)
                            {
                                _isHandlingScroll = true;
                                try
                                {
                                    ApplyVerticalScrollPosition(_thumbTrackPendingValue, isThumbTrack: false, debugCause: "WndProc-thumbpos");
                                }
                                finally
                                {
                                    _isHandlingScroll = false;
                                }
                            }
                        }
                        break;
                    }
                case SB_ENDSCROLL:
                    // The end of a scroll gesture clears the drag state and resyncs the scrollbar
                    // with the view, unless an update is already running.
                    _thumbDragging = false;
                    _thumbTrackScheduled = false;
                    if (!_updatingScrollBar && !_isHandlingScroll)
                        UpdateScrollBars();
                    break;
            }
        }

        /// <summary>
        /// Handles a mouse press in priority order: unpinning, fold toggling in the gutter,
        /// column-guide dragging, line-number selection, the CSV ruler menu, CSV column resizing,
        /// and finally caret placement and selection in the text. Each branch that handles the
        /// press returns, so this order decides which one wins where areas overlap.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (_document == null) return;
            // Row hit-testing below indexes _lastVisibleLines, so the snapshot must match the
            // current viewport.
            EnsureViewportSnapshot();
            Focus();

            // A right click inside the pinned-line strip at the top of the text area clears the
            // pinned line.
            if (e.Button == MouseButtons.Right && _pinnedLineNumber.HasValue)
            {
                var textAreaAll = GetTextAreaBounds();
                int pinnedTopAll = textAreaAll.Top;
                if (e.Y >= pinnedTopAll && e.Y < pinnedTopAll + PinnedAreaHeight)
                {
                    SetPinnedLine(null);
                    return;
                }
            }

            if (Folding != null && e.Button == MouseButtons.Left && _showLineNumbers && e.X >= 0 && e.X < _lineNumberAreaWidth)
            {
                // Row = (y minus the text-area top and the pinned strip) divided by the line
                // height. With a top of 20, a pinned height of 18 and a line height of 16, y = 70
                // gives 32 / 16 = row 2.
                int pr = GetTextAreaBounds().Top + PinnedAreaHeight;
                int yrf = e.Y - pr;
                int rowf = yrf / _lineHeight;
                if (rowf >= 0 && rowf < _lastVisibleLines.Count)
                {
                    var line = _lastVisibleLines[rowf];
                    // Wrapped continuation rows are skipped; only a row with IsWrapped false is
                    // checked for a fold starting at its offset.
                    if (!line.IsWrapped)
                    {
                        var fold = Folding.GetFoldStartingAtOffset(line.StartOffset);
                        if (fold != null)
                        {
                            Folding.ToggleByOffset(line.StartOffset);
                            MacroRecorder?.RecordToggleFoldAt(line.StartOffset);
                            // Toggling a fold changes the page layout. If the top is now past the
                            // last page position it is pulled back, and its sub-line resets.
                            long maxFirst = GetBottomVisiblePageOffset();
                            if (_firstVisibleOffset > maxFirst)
                            {
                                _firstVisibleOffset = maxFirst;
                                _firstVisibleSubLine = 0;
                            }
                            InvalidateView();
                            return;
                        }
                    }
                }
            }

            if (e.Button == MouseButtons.Left && ShowRuler)
            {
                // The ruler sits below the top padding and the header. A hit on a column guide
                // starts dragging that guide.
                int rulerTop = TopPadding + HeaderHeight;
                if (e.Y >= rulerTop && e.Y < rulerTop + RulerHeight && e.X >= _lineNumberAreaWidth)
                {
                    int gi = HitTestColumnGuide(e.X);
                    if (gi >= 0)
                    {
                        _draggingGuideIndex = gi;
                        return;
                    }
                }
            }

            if (e.Button == MouseButtons.Left && _showLineNumbers && e.X >= 0 && e.X < _lineNumberAreaWidth)
            {
                int pr = GetTextAreaBounds().Top + PinnedAreaHeight;
                int yr = e.Y - pr;
                int row = yr / _lineHeight;
                if (row >= 0 && row < _lastVisibleLines.Count)
                {
                    var ln = _lastVisibleLines[row];
                    // A row without a known line number falls back to the estimated top line plus
                    // the row index.
                    long targetLine = ln.LineNumber ?? _approxFirstVisibleLine + row;
                    // Shift extends the selection only while a gutter selection is in progress.
                    // Otherwise a new full-line selection starts on the clicked line.
                    if ((Control.ModifierKeys & Keys.Shift) != 0 && _selectionStartLine.HasValue && _isSelectingLineNums)
                    {
                        _selectionEndLine = targetLine;
                        RecordSelectionEndOffset(ln.StartOffset);
                    }
                    else
                    {
                        _selectionStartLine = targetLine;
                        _selectionEndLine = targetLine;
                        _selectionStartCol = 0;
                        _selectionEndCol = 0;
                        _isRectSelect = false;
                        _isFullLineSelection = true;
                        RecordSelectionBothOffsets(ln.StartOffset);
                    }
                    _isSelectingLineNums = true;
                    _isSelecting = true;
                    _caretVisible = true;
                    Invalidate();
                    return;
                }
            }

            if (_columnViewEnabled && e.Button == MouseButtons.Right && IsInRulerArea(e.Y))
            {
                // This flag makes WndProc drop the WM_CONTEXTMENU that follows this right click,
                // so only the ruler menu appears.
                _suppressNextContextMenu = true;
                ShowCsvRulerContextMenu(e.X, e.Y);
                return;
            }

            if (_columnViewEnabled && e.Button == MouseButtons.Left)
            {
                // A left press on a column border starts a resize and records the start X and the
                // original width.
                int borderIdx = HitTestColumnBorder(e.X);
                if (borderIdx >= 0 && _columnWidths != null)
                {
                    _colResizingIndex = borderIdx;
                    _colResizingStartX = e.X;
                    _colResizingOrigW = _columnWidths[borderIdx];
                    return;
                }
            }

            int pinnedTop = GetTextAreaBounds().Top + PinnedAreaHeight;
            int y = e.Y - pinnedTop;
            int clickedLine = y / _lineHeight;
            if (clickedLine >= 0 && clickedLine < _lastVisibleLines.Count)
            {
                var targetLine = _lastVisibleLines[clickedLine];
                long targetLineNumber = targetLine.LineNumber ?? _approxFirstVisibleLine + clickedLine;

                if (e.Button == MouseButtons.Left)
                {
                    string lineText = targetLine.Text ?? string.Empty;

                    // In column view a left click selects a CSV cell; with Shift, and with an
                    // anchor cell set, it extends the selection from that anchor.
                    if (_columnViewEnabled && _columnWidths != null)
                    {
                        int targetCell = HitTestCsvCell(e.X);
                        if ((Control.ModifierKeys & Keys.Shift) != 0 && _selectionStartLine.HasValue && _csvSelStartCell >= 0)
                        {
                            SetCsvSelectionEnd(targetLineNumber, targetLine.StartOffset, targetCell);
                        }
                        else
                        {
                            SetCsvCellSelection(targetLineNumber, targetCell, targetLine.StartOffset);
                        }
                    }
                    else
                    {
                        // Outside column view, the cell selection is cleared (-1 means none). The
                        // hit column is converted to a file-line column, so selection columns stay
                        // valid across wrapped pieces.
                        _csvSelStartCell = -1;
                        _csvSelEndCell = -1;
                        _csvSelStartOffset = -1;
                        _csvSelEndOffset = -1;

                        int hitCol = HitTestColumn(lineText, e.X);
                        int fileCol = ToFileLineCol(targetLine, hitCol);

                        if ((Control.ModifierKeys & Keys.Shift) != 0 && _selectionStartLine.HasValue)
                        {
                            _selectionEndLine = targetLineNumber;
                            _selectionEndCol = fileCol;
                            RecordSelectionEndOffset(targetLine.StartOffset);
                        }
                        else
                        {
                            // Alt starts a rectangular selection, but only when wrapping is off.
                            _isRectSelect = (Control.ModifierKeys & Keys.Alt) != 0 && _wrapEngine.Mode == WrapMode.NoWrap;
                            _isFullLineSelection = false;
                            _isSelectingLineNums = false;
                            SetCaretLineAndCol(targetLineNumber, fileCol);
                            RecordSelectionBothOffsets(targetLine.StartOffset);
                        }
                    }
                    _isSelecting = true;
                    _caretVisible = true;
                    Invalidate();
                }
                else if (e.Button == MouseButtons.Right)
                {
                    if (_columnViewEnabled && _columnWidths != null)
                    {
                        int targetCell = HitTestCsvCell(e.X);
                        _rightClickColIndex = targetCell;

                        // A right click in column view keeps the current cell selection if the
                        // clicked cell lies inside its line and cell bounds; otherwise it selects
                        // the clicked cell. With no selection, the -1 bounds and the
                        // _csvSelStartCell >= 0 test make insideSelection false.
                        long minLine = _selectionStartLine.HasValue && _selectionEndLine.HasValue
                            ? Math.Min(_selectionStartLine.Value, _selectionEndLine.Value)
                            : -1;
                        long maxLine = _selectionStartLine.HasValue && _selectionEndLine.HasValue
                            ? Math.Max(_selectionStartLine.Value, _selectionEndLine.Value)
                            : -1;
                        int minCell = Math.Min(_csvSelStartCell, _csvSelEndCell);
                        int maxCell = Math.Max(_csvSelStartCell, _csvSelEndCell);

                        bool insideSelection = _csvSelStartCell >= 0
                            && targetLineNumber >= minLine && targetLineNumber <= maxLine
                            && targetCell >= minCell && targetCell <= maxCell;

                        if (!insideSelection)
                        {
                            SetCsvCellSelection(targetLineNumber, targetCell, targetLine.StartOffset);
                            Invalidate();
                        }
                    }
                    else if (!IsLineInSelection(targetLineNumber))
                    {
                        // Outside column view, a right click on a line that is not selected moves
                        // the caret to the clicked point. A right click on a selected line leaves
                        // the selection and the caret unchanged.
                        string clickTargetText = targetLine.Text ?? string.Empty;
                        int hitCol = HitTestColumn(clickTargetText, e.X);
                        int fileCol = ToFileLineCol(targetLine, hitCol);
                        SetCaretLineAndCol(targetLineNumber, fileCol);
                        RecordSelectionBothOffsets(targetLine.StartOffset);
                        Invalidate();
                    }
                }
            }
        }
    }
}
