/*
 * Maps scroll bar positions, caret positions and file growth onto byte offsets in a large text
 * file, for a view that cannot hold the whole file's line index. Vertical scrolling turns the bar
 * value into a target visual line and then a line-start byte offset; the offset is exact,
 * bounded-seek or proportional, depending on whether the line count is exact and folding is
 * active. Several paths share the bottom-page offset from GetBottomVisiblePageOffset, which also
 * sets _bottomPageSubLine as a side output, and the approximate first-line number in
 * _approxFirstVisibleLine. Tail mode combines a file watcher and a UI timer, and both feed the
 * same poll handler. That handler scrolls to the end, or counts new lines while tailing is paused,
 * and scans appended bytes for a watch pattern that can add bookmarks keyed by line-start offset.
 */
using LargeFileEditor.Core;
using LargeFileViewer.Core;
using LargeFileViewer.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using WrapMode = LargeFileViewer.Core.WrapMode;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LargeFileViewer.Controls
{
    public partial class LargeFileTextView : UserControl
    {
        #region ------ Scroll & offset semantics ------
        /// <summary>
        /// Converts a scroll bar value into a first visible line and offset, then hands both to
        /// ScrollToFileOffset. Example: Maximum 1000 and LargeChange 100 give scrollableMax 901;
        /// value 450 gives ratio 0.4994; with 10,000 visual lines and 40 visible rows,
        /// maxFirstVisibleLine is 9960 and the target line is 4974.
        /// </summary>
        private void ApplyVerticalScrollPosition(int newValue, bool isThumbTrack, string debugCause = "")
        {
            // An empty or missing document has no offsets to map to, so the scroll is ignored.
            if (_document == null || _document.FileSize <= 0) return;

            bool logScroll = GalvomexLog.IsEnabled(GalvomexLogCategory.Scroll, GalvomexLogLevel.Trace);
            // The timestamp is read only when scroll tracing is on, so the untraced path pays
            // nothing for the metric.
            long appliedStartedTicks = logScroll ? Stopwatch.GetTimestamp() : 0;
            int visibleLines = Math.Max(1, VisibleLineCount);
            int largeChange = _vScrollBar.LargeChange;
            // This is the highest value the bar's thumb can reach, because the thumb covers
            // LargeChange units; a non-positive range means nothing is scrollable.
            int scrollableMax = _vScrollBar.Maximum - largeChange + 1;
            if (scrollableMax <= 0) return;

            // Values past the reachable maximum are clamped, so ratio stays in 0..1 and 1.0 always
            // means the bottom.
            double ratio = (double)Math.Min(newValue, scrollableMax) / scrollableMax;
            long totalLines = GetDisplayTotalFileLines();
            // Collapsed folds hide lines, so the scroll range counts visible rows rather than file
            // lines; at least one row is kept.
            long totalVisualLines = Folding != null
                ? Math.Max(1L, totalLines - Folding.GetTotalCollapsedLines())
                : totalLines;
            long maxFirstVisibleLine = Math.Max(0L, totalVisualLines - visibleLines);
            // At ratio 1.0 the bottom line is used directly, rather than multiplying, so
            // floating-point rounding cannot stop the view short of the end.
            long targetFirstVisibleLine = ratio >= 1.0
                ? maxFirstVisibleLine
                : (long)(maxFirstVisibleLine * ratio);

            long lineStartOffset;
            long? knownLine = null;
            bool approximate = false;
            long maxOffset = GetBottomVisiblePageOffset();
            // With an exact count, no folding and the thumb at the bottom, the cached bottom-page
            // offset is already a line start. It is used as is, and setting approximate skips the
            // realignment below.
            if (Folding == null && _document.LineCountExact && ratio >= 1.0)
            {
                lineStartOffset = maxOffset;
                knownLine = maxFirstVisibleLine;
                approximate = true;
            }
            else
            {
                // Bounded direct seek while not thumb-tracking; thumb tracking allows no walk.
                int maxWalk = isThumbTrack ? 0 : 50_000;

                if (Folding != null)
                {
                    // Fold-aware path: map visual line → source file line.
                    long knownFileLines = GetBestKnownTotalFileLines();
                    long srcLine = Folding.VisibleLineToFileLine(targetFirstVisibleLine);
                    // The fold mapping can point past the lines known so far, so the line is
                    // capped at the last known file line.
                    knownLine = Math.Min(srcLine, knownFileLines - 1);
                    lineStartOffset = _document.GetLineStartOffsetFast(
                        knownLine.Value, maxWalk, out bool foldExact);
                    approximate = !foldExact;
                }
                else if (!_document.LineCountExact)
                {
                    knownLine = Math.Min(targetFirstVisibleLine, totalLines - 1);
                    if (ratio >= 1.0)
                    {
                        // The bottom is found by stepping back visibleLines lines from the end of
                        // the file, which does not depend on the estimated line count.
                        lineStartOffset = _document.GetNLinesBack(_document.FileSize, visibleLines);
                        approximate = true;
                    }
                    else
                    {
                        // For example, ratio 0.25 on a 100 MB file looks for the line start
                        // nearest 25 MB.
                        lineStartOffset = _document.FindLineStartOffsetNear((long)(_document.FileSize * ratio));
                        approximate = true;
                    }
                }
                else
                {
                    knownLine = Math.Min(targetFirstVisibleLine, maxFirstVisibleLine);
                    lineStartOffset = _document.GetLineStartOffsetFast(
                        knownLine.Value, maxWalk, out bool fastExact);
                    approximate = !fastExact;
                }
            }

            _firstVisibleSubLine = 0;
            // Offsets marked approximate already came from line-start searches and are kept. The
            // rest are snapped to the nearest line start through FindLineStartOffsetNear.
            long alignedOffset = approximate
                ? lineStartOffset
                : _document.FindLineStartOffsetNear(lineStartOffset);
            // After snapping, the reported line number is taken again from the snapped offset, so
            // the number matches the line actually shown; it is clamped to 0..maxFirstVisibleLine.
            if (Folding == null && _document.LineCountExact && knownLine.HasValue && !approximate)
            {
                long? alignedLine = _document.TryEstimateLineNumber(alignedOffset);
                if (alignedLine.HasValue)
                    knownLine = Math.Min(maxFirstVisibleLine, Math.Max(0L, alignedLine.Value));
            }

            // Estimated and folded positions can overshoot the real last page, so they are pulled
            // back to the bottom-page offset here.
            if (!_document.LineCountExact || Folding != null)
            {
                if (alignedOffset >= maxOffset)
                {
                    alignedOffset = maxOffset;
                    if (Folding == null)
                        knownLine = maxFirstVisibleLine;
                    else
                    {
                        // With folding, the line number for the bottom page is mapped from the
                        // last first-visible visual row back to its file line.
                        long bestKnownFileLines = GetBestKnownTotalFileLines();
                        long maxFileLine = Folding.VisibleLineToFileLine(maxFirstVisibleLine);
                        knownLine = Math.Min(maxFileLine, bestKnownFileLines - 1);
                    }
                }
                else if (Folding == null && knownLine.HasValue)
                {
                    // When the position has not moved, the line number already shown is kept, so
                    // applying the same value again does not make the number jump between
                    // estimates.
                    if (alignedOffset == _firstVisibleOffset)
                    {
                        knownLine = _approxFirstVisibleLine;
                    }
                    else
                    {
                        long? estimated = _document.TryEstimateLineNumber(alignedOffset);
                        knownLine = estimated
                            ?? (totalLines > 0 && _document.FileSize > 0
                                ? totalLines * alignedOffset / Math.Max(1, _document.FileSize)
                                : knownLine);
                        if (knownLine.Value > maxFirstVisibleLine)
                            knownLine = maxFirstVisibleLine;
                    }
                }
            }

            // The bottom-page offset is passed as the recovery start, and the last argument is
            // true only when the thumb is not being dragged.
            ScrollToFileOffset(alignedOffset,
                false,
                knownLine,
                true,
                clampToBottom: true,
                recoveryStartOffset: maxOffset,
                !isThumbTrack);
            LogScrollMetricIfNeeded(logScroll, appliedStartedTicks, isThumbTrack, debugCause, newValue, ratio,
                visibleLines, knownLine, alignedOffset);
        }

        /// <summary>
        /// Emits one trace metric per applied scroll, with the elapsed time since the start
        /// timestamp and the inputs that decided the position; it does nothing when tracing was off
        /// at the start.
        /// </summary>
        private void LogScrollMetricIfNeeded(
            bool enabled,
            long startTicks,
            bool isThumbTrack,
            string debugCause,
            int newValue,
            double ratio,
            int visibleLines,
            long? knownLine,
            long lineStartOffset)
        {
            if (!enabled) return;
            double elapsedMs = LogTicksToMs(Stopwatch.GetTimestamp() - startTicks);
            // A blank cause is logged as "none", so every entry has a value in that field.
            GalvomexLog.Metric(GalvomexLogCategory.Scroll, "ApplyVerticalScrollPosition", elapsedMs, "ms",
                30d,
                LogField.Safe("thumbTrack", isThumbTrack),
                LogField.Safe("cause", string.IsNullOrWhiteSpace(debugCause) ? "none" : debugCause),
                LogField.Safe("value", newValue),
                LogField.Safe("ratio", Math.Round(ratio, 6)),
                LogField.Safe("visibleLines", visibleLines),
                LogField.Safe("knownLine", knownLine),
                LogField.Safe("offset", lineStartOffset),
                LogField.Safe("lineCountExact", _document?.LineCountExact ?? false));
        }

        /// <summary>
        /// Line steps move by one character width and page steps by ten. EndScroll is ignored
        /// because the final position was already applied, and all other event types take the bar's
        /// new value.
        /// </summary>
        private void HandleHorizontalScroll(object sender, ScrollEventArgs e)
        {
            // This flag is set while code updates the bar itself, so those programmatic changes
            // are not fed back in as user scrolls.
            if (_updatingScrollBar) return;
            if (e.Type == ScrollEventType.SmallIncrement)
                HorizontalOffset = _horizontalOffsetPixels + _charWidth;
            else if (e.Type == ScrollEventType.SmallDecrement)
                HorizontalOffset = _horizontalOffsetPixels - _charWidth;
            else if (e.Type == ScrollEventType.LargeIncrement)
                HorizontalOffset = _horizontalOffsetPixels + _charWidth * 10;
            else if (e.Type == ScrollEventType.LargeDecrement)
                HorizontalOffset = _horizontalOffsetPixels - _charWidth * 10;
            else if (e.Type == ScrollEventType.EndScroll)
                return;
            else
                HorizontalOffset = e.NewValue;
        }
        #endregion

        #region ------ Coordinate helpers ------
        /// <summary>
        /// An offset inside a collapsed fold is moved to the fold's start, because hidden text
        /// cannot be the first visible line; negative offsets become 0.
        /// </summary>
        private long NormalizeOffsetForCollapsedFold(long offset)
        {
            if (offset <= 0 || Folding == null) return Math.Max(0, offset);
            var fold = Folding.GetCollapsedFoldContainingOffset(offset);
            return fold?.StartOffset ?? offset;
        }

        /// <summary>
        /// Prefers the exact line count parsed by folding and falls back to the document's running
        /// estimate, with a minimum of 1.
        /// </summary>
        private long GetBestKnownTotalFileLines()
        {
            long fromDoc = Math.Max(1L, _document?.LineCountEstimate ?? 1L);
            long? fromFold = Folding?.ParsedLineCountExact;
            if (fromFold.HasValue && fromFold.Value > 0L) return fromFold.Value;
            return fromDoc;
        }

        /// <summary>
        /// Differs from GetBestKnownTotalFileLines only when the count is not exact: it then uses
        /// the initial estimate, so the scroll range does not shift while the count keeps changing.
        /// </summary>
        private long GetDisplayTotalFileLines()
        {
            long? fromFold = Folding?.ParsedLineCountExact;
            if (fromFold.HasValue && fromFold.Value > 0L) return fromFold.Value;
            if (_document == null) return 1L;
            if (_document.LineCountExact)
                return Math.Max(1L, _document.LineCountEstimate);
            long fallback = Math.Max(1L, _document.InitialLineCountEstimate);
            return fallback;
        }

        /// <summary>
        /// Only the last rendered snapshot is checked, so a line that is on screen but not yet in
        /// the snapshot counts as not visible.
        /// </summary>
        private bool IsLineVisibleInViewport(long lineNumber)
        {
            foreach (var vl in _lastVisibleLines)
                if (vl.LineNumber.GetValueOrDefault(-1L) == lineNumber) return true;
            return false;
        }

        /// <summary>
        /// The right edge leaves room for the vertical bar and, if shown, the minimap. The bottom
        /// is clamped to top, so a very small control yields a zero-height rectangle rather than a
        /// negative one.
        /// </summary>
        private Rectangle GetTextAreaBounds()
        {
            int left = _showLineNumbers ? _lineNumberAreaWidth + LeftPadding : LeftPadding;
            int top = TopPadding + HeaderHeight + RulerHeight;
            int right = ClientRectangle.Width - _vScrollBar.Width - RightPadding
                      - (ShowMinimap ? MinimapWidth : 0);
            int bottom = ClientRectangle.Height - _hScrollBar.Height - BottomPadding - FooterHeight;
            return Rectangle.FromLTRB(left, top, right, Math.Max(top, bottom));
        }
        #endregion

        #region ------ DPI ------
        /// <summary>
        /// The steps run in order: metrics are re-measured first, then copied into the wrap engine,
        /// and then every cache measured at the old scale is cleared before the view is repainted.
        /// </summary>
        protected void OnDpiChangedAfterParent(EventArgs e)
        {
            _dpiScale = this.DeviceDpi / 96f;
            UpdateFontMetrics();
            _wrapEngine.LineHeight = _lineHeight;
            _wrapEngine.SpaceWidth = _spaceWidth;
            _wrapEngine.ClearCache();
            InvalidateControlCharMetrics();
            _measureWidthCache.Clear();
            InvalidateSmallPlainSegmentWidthCache();
            InvalidateLineLayoutSeedCache();
            MarkViewportDirty();
            Invalidate();
        }

        /// <summary>
        /// Line height is the height of a measured "W" plus 2 pixels, and char width is that
        /// glyph's width; the space width is at least 1, so width calculations never divide by
        /// zero.
        /// </summary>
        private void UpdateFontMetrics()
        {
            _dpiScale = this.DeviceDpi / 96f;
            // No CreateGraphics: under Mono a handle made before the view has a parent stays off-screen.
            {
                Size textSize = TextRenderer.MeasureText("W", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
                _lineHeight = textSize.Height + 2;
                _charWidth = textSize.Width;
                _spaceWidth = Math.Max(1, TextRenderer.MeasureText(" ", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width);
                RecalcLineNumberWidth();
            }
        }

        /// <summary>
        /// Example: 123,456,789 lines give 9 digits and an 8-pixel char width gives 72 pixels, plus
        /// gap, margin and fold lane. Fewer than 8 digits are never used, so the gutter does not
        /// widen as the count grows, and the configured width acts as a floor.
        /// </summary>
        private void RecalcLineNumberWidth()
        {
            if (_charWidth <= 0) return;
            long total = Math.Max(GetDisplayTotalFileLines(), _document?.LineCountEstimate ?? 1L);

            int digits = Math.Max(8, total.ToString(CultureInfo.InvariantCulture).Length);
            int foldGap = Folding != null ? FoldIndicatorWidth : 0;
            int needed = digits * _charWidth + LineNumberGap + Sc(12) + foldGap;
            _lineNumberAreaWidth = Math.Max(_configuredLineNumberAreaWidth, needed);
        }
        #endregion

        #region ------ EnsureVisibility ------
        /// <summary>
        /// With no caret line or an empty snapshot there is no position to compare against, so only
        /// a repaint is requested.
        /// </summary>
        private void EnsureCaretVisible()
        {
            EnsureViewportSnapshot();
            if (!_selectionStartLine.HasValue || _lastVisibleLines.Count == 0)
            {
                Invalidate();
                return;
            }
            EnsureLineVisible(_selectionStartLine.Value);
        }

        /// <summary>
        /// Scrolls horizontally so that columns startCol..endCol show, with at least 8 pixels or
        /// one character of margin. The left edge wins when both edges cannot fit, and an empty
        /// range is widened to one character.
        /// </summary>
        private void EnsureHorizontalRangeVisible(string text, int startCol, int endCol)
        {
            if (string.IsNullOrEmpty(text)) return;
            Rectangle area = GetTextAreaBounds();
            int visibleW = Math.Max(1, area.Width);
            int margin = Math.Max(8, _charWidth);
            startCol = Math.Max(0, Math.Min(startCol, text.Length));
            endCol = Math.Max(startCol, Math.Min(endCol, text.Length));
            int left = MeasureTextWidth(text, startCol);
            int right = MeasureTextWidth(text, endCol);
            if (right <= left)
                right = left + Math.Max(1, _charWidth);

            if (left < _horizontalOffsetPixels)
            {
                HorizontalOffset = Math.Max(0, left - margin);
                return;
            }
            if (right > _horizontalOffsetPixels + visibleW)
            {
                HorizontalOffset = Math.Max(0, right - visibleW + margin);
            }
        }

        /// <summary>
        /// Column widths are computed lazily when missing or marked dirty; the cell's left edge is
        /// the sum of the widths of the columns before it, and the view scrolls with the same
        /// margin rule as for text ranges.
        /// </summary>
        private void EnsureActiveCsvCellVisible()
        {
            if (!_columnViewEnabled || _csvSelStartCell < 0) return;

            if (_columnWidths == null || _columnWidthsDirty)
            {
                using var g = CreateGraphics();
                _columnWidths = CalcColumnWidths(g);
                _columnWidthsDirty = false;
            }
            EnsureCsvWidthCapacity(Math.Max(_csvSelStartCell + 1, GetCsvSelectableColumnCount()));
            if (_columnWidths == null || _csvSelStartCell >= _columnWidths.Length)
                return;

            Rectangle area = GetTextAreaBounds();
            int visibleW = Math.Max(1, area.Width);
            int margin = Math.Max(8, _charWidth);
            int left = 0;
            for (int i = 0; i < _csvSelStartCell; i++)
                left += _columnWidths[i];
            int right = left + _columnWidths[_csvSelStartCell];

            if (left < _horizontalOffsetPixels)
                HorizontalOffset = Math.Max(0, left - margin);
            else if (right > _horizontalOffsetPixels + visibleW)
                HorizontalOffset = Math.Max(0, right - visibleW + margin);
        }

        /// <summary>
        /// Scrolls as little as possible to show a line: it does nothing if the line is on screen,
        /// steps up to 3 rows for small moves, and otherwise jumps with GoToLine.
        /// </summary>
        private void EnsureLineVisible(long lineNumber)
        {
            // Count how many visual rows separate targetLine from fromLine.
            // GetCollapsedLinesBefore(N) = number of hidden lines *before* line N,
            // so the hidden lines between the two are the DIFFERENCE of the counts.
            long VisualDiff(long targetLine, long fromLine)
            {
                // Example: target 100, from 40, with 30 hidden lines before 100 and 10 before 40,
                // gives 20 hidden lines in between and a visual distance of 60 - 20 = 40.
                long linearDiff = targetLine - fromLine;
                if (Folding == null || linearDiff == 0) return linearDiff;
                long collapsedHidden = Folding.GetCollapsedLinesBefore(Math.Max(targetLine, fromLine))
                                     - Folding.GetCollapsedLinesBefore(Math.Min(targetLine, fromLine));
                if (linearDiff > 0)
                    return linearDiff - collapsedHidden;
                else
                    return linearDiff + collapsedHidden;
            }

            if (_document == null)
            {
                Invalidate();
                return;
            }
            if (_document.LineCountEstimate > 0)
                lineNumber = Math.Clamp(lineNumber, 0, _document.LineCountEstimate - 1);

            int visibleLines = VisibleLineCount;
            // Check if targetLine is within current viewport
            if (_lastVisibleLines.Count > 0
                && _lastVisibleLines[0].StartOffset == _firstVisibleOffset)
            {
                long? firstLine = _lastVisibleLines[0].LineNumber;
                if (firstLine.HasValue)
                {
                    long first = firstLine.Value;
                    // When the last row has no line number, the bottom is assumed to be
                    // visibleLines rows below the first.
                    long last = _lastVisibleLines[^1].LineNumber is { } endLine
                        ? endLine
                        : first + visibleLines - 1;
                    if (lineNumber >= first && lineNumber <= last)
                    {
                        Invalidate();
                        return;
                    }

                    long diff = VisualDiff(lineNumber, first);
                    // Only targets within three screens are handled as relative scrolls; farther
                    // targets fall through to the absolute jump at the end.
                    if (Math.Abs(diff) <= visibleLines * 3)
                    {
                        if (diff < 0)
                        {
                            if (-diff <= 3)
                                for (long i = diff; i < 0; i++) ScrollLines(-1);
                            else
                                GoToLine(lineNumber);
                            return;
                        }
                        else
                        {
                            // Moving down places the target on the bottom row. Example: 40 rows
                            // and a target 42 rows below the top give 3 single-line scrolls.
                            long needed = diff - visibleLines + 1;
                            if (needed <= 0)
                            {
                                Invalidate();
                                return;
                            }
                            if (needed <= 3)
                                for (long i = 0; i < needed; i++) ScrollLines(1);
                            else
                                GoToLine(Math.Max(0, lineNumber - visibleLines + 1));
                            return;
                        }
                    }
                }
            }

            // Fallback: approx-based check
            long approxFirstVisible = _approxFirstVisibleLine;
            long targetLast = approxFirstVisible + visibleLines - 1;
            if (lineNumber >= approxFirstVisible && lineNumber <= targetLast)
            {
                Invalidate(); return;
            }

            long offsetDiff = VisualDiff(lineNumber, approxFirstVisible);
            if (Math.Abs(offsetDiff) <= visibleLines * 3)
            {
                if (offsetDiff < 0)
                {
                    if (-offsetDiff <= 3) for (long i = offsetDiff; i < 0; i++) ScrollLines(-1);
                    else GoToLine(lineNumber);
                }
                else
                {
                    long needed = offsetDiff - visibleLines + 1;
                    if (needed <= 0)
                    {
                        Invalidate();
                        return;
                    }
                    if (needed <= 3) for (long i = 0; i < needed; i++) ScrollLines(1);
                    else GoToLine(Math.Max(0, lineNumber - visibleLines + 1));
                }
                return;
            }

            // Far targets below the view end up on the bottom row and targets above it on the top
            // row, matching the relative cases.
            long offset = lineNumber > _approxFirstVisibleLine + visibleLines - 1
                ? Math.Max(0, lineNumber - visibleLines + 1)
                : lineNumber;
            GoToLine(offset);
            Invalidate();
        }

        /// <summary>
        /// Returns the character boundary nearest the mouse, in view coordinates corrected by the
        /// horizontal scroll; clicks left of the text give 0.
        /// </summary>
        private int HitTestColumn(string text, int mouseX)
        {
            Rectangle area = GetTextAreaBounds();
            int localX = mouseX - area.Left + _horizontalOffsetPixels;
            if (localX <= 0 || string.IsNullOrEmpty(text)) return 0;

            // Binary-search the character boundary under the mouse instead of
            // remeasuring every character.
            int lo = 0, hi = text.Length;
            // Finds the longest prefix whose measured width is at most localX, with about
            // log2(length) measurements instead of one per character.
            while (lo < hi)
            {
                int mid = (lo + hi + 1) >> 1;
                int width = MeasureTextWidth(text, mid);
                if (width <= localX)
                    lo = mid;
                else
                    hi = mid - 1;
            }
            // Round to the nearest boundary (midpoint rule).
            if (lo < text.Length)
            {
                int widthAtLo = MeasureTextWidth(text, lo);
                int widthAtHi = MeasureTextWidth(text, lo + 1);
                // Example: 7-pixel characters and localX 25: the search stops at 3 (21 px), and
                // since 25 - 21 > 28 - 25 the result rounds up to 4.
                if (localX - widthAtLo > widthAtHi - localX) lo++;
            }
            return lo;
        }
        #endregion

        #region Tail Mode

        /// <summary>
        /// Tail mode also counts as on while paused, which is marked by a pause offset of 0 or
        /// more.
        /// </summary>
        public bool IsTailMode => _tailMode || _tailPauseOffset >= 0;

        // Returns byte offset of current caret, or the first visible offset if no caret
        public long GetCaretFileOffset()
        {
            // The byte offset is exact only when the caret line is in the current snapshot;
            // otherwise the top-of-view offset is returned.
            if (_document == null) return _firstVisibleOffset;
            EnsureViewportSnapshot();
            if (_selectionStartLine.HasValue)
            {
                foreach (var vl in _lastVisibleLines)
                {
                    if (vl.LineNumber.GetValueOrDefault(-1L) == _selectionStartLine.Value)
                    {
                        long colBytes = ColToByteOffset(vl.Text, _selectionStartCol, _document.Encoding);
                        return vl.StartOffset + colBytes;
                    }
                }
            }
            return _firstVisibleOffset;
        }

        // The line of the place GetCaretFileOffset returns: the caret line when it is on screen,
        // else the top line.
        public long GetCaretFileLine()
        {
            EnsureViewportSnapshot();
            return _selectionStartLine is long line && IsLineVisibleInViewport(line) ? line : _approxFirstVisibleLine;
        }

        /// <summary>
        /// Converts a character column into a byte count in the file's encoding; for example, "hé"
        /// is 3 bytes in UTF-8. If encoding fails, the character count is used instead.
        /// </summary>
        private static long ColToByteOffset(string text, int col, Encoding enc)
        {
            if (string.IsNullOrEmpty(text) || col <= 0) return 0;
            int bounded = Math.Min(col, text.Length);
            try { return enc.GetByteCount(text.Substring(0, bounded)); }
            catch { return bounded; }
        }

        // Enter tail mode: scroll to end and watch for new content
        public void StartTail()
        {
            if (_document == null) return;
            _tailMode = true;
            // The size is refreshed before it is recorded, so the start of the new-lines region is
            // the true current end of the file.
            _document.RefreshFileSize();
            _tailNewLinesFromOffset = _document.FileSize;
            ScrollToEnd();
            StartWatcher();
        }

        // Exit tail mode, keep current position
        public void StopTail()
        {
            // Resets all pause bookkeeping as well as the tail flag, so IsTailMode becomes false
            // and no paused count is left behind.
            _tailMode = false;
            _tailNewLinesFromOffset = -1;
            _tailPauseOffset = -1;
            _tailPausedSize = -1;
            _tailPausedNewLineCount = 0;
            StopWatcher();
        }

        /// <summary>
        /// Refreshes the file size and places the last screenful in view. Under folding, the line
        /// number comes from an estimate or the byte ratio, not from the visible row count.
        /// </summary>
        private void ScrollToEnd()
        {
            if (_document == null) return;
            long oldSize = _document.FileSize;
            _document.RefreshFileSize();
            long newSize = _document.FileSize;
            // If the file has shrunk, it is treated as rotated. Cached line data is dropped,
            // counting restarts, and the view and the caret reset to the top.
            if (newSize < oldSize)
            {
                _document.ResetForRotation();
                SetCaretLineAndCol(null, 0);
                _document.StartExactLineCount();
                _tailNewLinesFromOffset = 0;
                _firstVisibleOffset = 0;
                _firstVisibleSubLine = 0;
                _approxFirstVisibleLine = 0;
                MarkViewportDirty();
                UpdateScrollBars();
                Invalidate();
                return;
            }
            long offset = GetBottomVisiblePageOffset();
            _firstVisibleOffset = NormalizeOffsetForCollapsedFold(offset);
            _firstVisibleSubLine = 0;

            // Update approx so subsequent scroll math is correct
            int visLines = Math.Max(1, VisibleLineCount);
            if (Folding == null)
            {
                long total = GetDisplayTotalFileLines();
                // Example: 5,000 lines and 40 visible rows give a top line of 4960.
                _approxFirstVisibleLine = Math.Max(0, total - visLines);
            }
            else
            {
                _approxFirstVisibleLine = _document.TryEstimateLineNumber(offset)
                    ?? (_document.FileSize > 0 && _document.LineCountEstimate > 0
                        ? _document.LineCountEstimate * offset / Math.Max(1, _document.FileSize)
                        : _approxFirstVisibleLine);
            }

            MarkViewportDirty();
            UpdateScrollBars();
            Invalidate();
        }

        // Rebuilds the viewport in the plain bottom-page position only.
        private void ScrollToBottomVisiblePage()
        {
            if (_document == null) return;

            long maxOffset = GetBottomVisiblePageOffset();
            // The sub-line is read straight after the bottom-page computation, so the value set
            // there is the one applied after the scroll.
            int subLine = _bottomPageSubLine;
            ScrollToFileOffset(
                maxOffset,
                verticalOffsetRequired: false,
                knownLine: null,
                exactVerticalPosition: true,
                clampToBottom: false,
                placeBottom: true);
            RecalcApproxLineNumberForOffset(_firstVisibleOffset, "end", forceSynchronousExact: true);

            if (subLine != 0)
            {
                _firstVisibleSubLine = subLine;
                MarkViewportDirty();
                UpdateScrollBars();
                Invalidate();
            }
        }

        // Returns the file byte offset of the first line in the last screenful.
        // Without folding, the result is cached until file size, viewport height,
        // wrap settings or line height change.
        private long GetBottomVisiblePageOffset()
        {
            _bottomPageSubLine = 0;
            if (_document == null) return 0L;

            // The folded result depends on fold state, which the cache key does not include, so
            // this path is computed every time.
            if (Folding != null)
            {
                long totalFileLines = GetBestKnownTotalFileLines();
                long totalVisualLines = Math.Max(1L, totalFileLines - Folding.GetTotalCollapsedLines());
                long maxFirstVisibleLine = Math.Max(0L, totalVisualLines - Math.Max(1, VisibleLineCount));
                long maxFileLine = Folding.VisibleLineToFileLine(maxFirstVisibleLine);
                return _document.GetLineStartOffset(Math.Min(maxFileLine, totalFileLines - 1));
            }

            int visLines = Math.Max(1, VisibleLineCount);
            long fileSize = _document.FileSize;

            // Return cached value if nothing changed
            if (_bpCacheOffset >= 0
                && _bpCacheFileSize == fileSize
                && _bpCacheVisLines == visLines
                && _bpCacheWrapMode == _wrapEngine.Mode
                && _bpCacheWrapColumn == _wrapEngine.ColumnWidth
                && _bpCacheWrapPixel == _wrapEngine.PixelWidth
                && _bpCacheLineHeight == _lineHeight)
            {
                _bottomPageSubLine = _bpCacheSubLine;
                return _bpCacheOffset;
            }

            long maxOff;
            int bottomSubLine = 0;
            if (_wrapEngine.Mode == WrapMode.NoWrap)
            {
                maxOff = _document.GetNLinesBack(fileSize, visLines);
            }
            else
            {
                // Wrap mode: one complete file line can occupy multiple display rows.
                // Walk backward line-by-line until we reach at least visLines wrap rows.
                long tailStart = _document.GetNLinesBack(fileSize, 1);
                int accumulated = visLines;
                maxOff = 0;
                bottomSubLine = 0;
                while (true)
                {
                    string text = ReadOneLineTextFromOffset(tailStart);
                    int wrapCount = Math.Max(1, _wrapEngine.Split(text).Length);
                    if (accumulated <= wrapCount)
                    {
                        maxOff = tailStart;
                        bottomSubLine = wrapCount - accumulated;
                        break;
                    }
                    accumulated -= wrapCount;
                    // Reaching the start of the file means the whole file fits on screen, so the
                    // page starts at offset 0, row 0.
                    if (tailStart <= 0) { maxOff = 0; bottomSubLine = 0; break; }
                    tailStart = RetreatOneFileLine(tailStart);
                }
            }

            // Store in cache
            _bpCacheOffset = maxOff;
            _bpCacheSubLine = bottomSubLine;
            _bpCacheFileSize = fileSize;
            _bpCacheVisLines = visLines;
            _bpCacheWrapMode = _wrapEngine.Mode;
            _bpCacheWrapColumn = _wrapEngine.ColumnWidth;
            _bpCacheWrapPixel = _wrapEngine.PixelWidth;
            _bpCacheLineHeight = _lineHeight;

            _bottomPageSubLine = bottomSubLine;
            return maxOff;
        }

        /// <summary>
        /// Any existing watcher and timer are stopped first, so repeated starts do not stack
        /// handlers. The watcher is limited to the document's file name, and a null directory falls
        /// back to ".".
        /// </summary>
        private void StartWatcher()
        {
            StopWatcher();
            if (_document == null) return;
            string dir = Path.GetDirectoryName(_document.FilePath) ?? ".";
            string fileName = Path.GetFileName(_document.FilePath);
            _fileWatcher = new FileSystemWatcher(dir, fileName)
            {
                NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _fileWatcher.Changed += OnFileChanged;
            _fileWatcher.Created += OnFileChanged; // catch rotate (delete+create)
            // Timer polls file size — catches changes FSW misses on Windows
            _tailPollTimer = new System.Windows.Forms.Timer { Interval = TailPollIntervalMs };
            _tailPollTimer.Tick += OnTailPollTick;
            _tailPollTimer.Start();
        }

        /// <summary>
        /// Events are disabled and handlers removed before disposal, so no late event reaches a
        /// half-torn-down watcher.
        /// </summary>
        private void StopWatcher()
        {
            if (_fileWatcher != null)
            {
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Changed -= OnFileChanged;
                _fileWatcher.Created -= OnFileChanged;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }
            _tailPollTimer?.Stop();
            _tailPollTimer?.Dispose();
            _tailPollTimer = null;
        }

        private void OnTailPollTick(object? sender, EventArgs e)
        {
            if (_document == null) return;
            try
            {
                // The size is read from disk rather than from the document, because the document's
                // size is only refreshed inside ScrollToEnd.
                long newSize = new System.IO.FileInfo(_document.FilePath).Length;
                if (_tailMode)
                {
                    if (newSize != _document.FileSize)
                    {
                        long oldSize = _document.FileSize;
                        // oldSize is captured before the scroll refreshes the size, so the pattern
                        // scan covers exactly the bytes appended since the last poll.
                        ScrollToEnd();
                        // Check watch pattern on the newly appended data
                        if (!string.IsNullOrEmpty(TailWatchPattern))
                            CheckTailWatchPattern(oldSize, newSize);
                    }
                }
                else if (_tailPausedSize >= 0)
                {
                    // While paused, new lines are estimated from the bytes added. Example:
                    // 8,000,000 bytes over 100,000 lines is 80 bytes per line, so 1,600 new bytes
                    // count as 20 lines; 80 is also the default when no estimate exists.
                    long grew = Math.Max(0, newSize - _tailPausedSize);
                    long avgLineBytes = _document.LineCountEstimate > 0 && _document.FileSize > 0
                        ? Math.Max(1, _document.FileSize / _document.LineCountEstimate)
                        : 80L;
                    long newLines = grew / avgLineBytes;
                    // The event fires only when the count changes, so an idle file does not raise
                    // it on every tick.
                    if (newLines != _tailPausedNewLineCount)
                    {
                        _tailPausedNewLineCount = newLines;
                        TailPausedNewLinesChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch { }
        }

        // Scan newly appended bytes for watch pattern match
        private void CheckTailWatchPattern(long fromOffset, long toOffset)
        {
            // Looks for the first appended line that matches the pattern, ignoring case, and can
            // bookmark it, pause tailing and raise TailWatchMatched. An invalid regex ends the
            // scan without matching.
            if (_document == null || string.IsNullOrEmpty(TailWatchPattern)) return;
            Regex? rx = null;
            if (TailWatchIsRegex)
            {
                try { rx = new Regex(TailWatchPattern, RegexOptions.IgnoreCase); }
                catch { return; }
            }
            try
            {
                // At most 4 MiB of new data is scanned per poll; a shrinking or unchanged file
                // gives a delta of 0 or less and returns.
                int delta = (int)Math.Min(toOffset - fromOffset, 4 * 1024 * 1024);
                if (delta <= 0) return;
                // ReadWrite sharing lets the file be opened while another process still has it
                // open for writing.
                using var fs = new System.IO.FileStream(_document.FilePath,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite);
                fs.Seek(fromOffset, System.IO.SeekOrigin.Begin);
                var buf = new byte[delta];
                int read = fs.Read(buf, 0, delta);
                if (read == 0) return;
                // Scan per-line using decoded text
                string text = _document.Encoding.GetString(buf, 0, read);
                long lineFileOffset = fromOffset;
                foreach (string line in text.Split('\n'))
                {
                    string lt = line.TrimEnd('\r');
                    bool matched = rx != null
                        ? rx.IsMatch(lt)
                        : lt.Contains(TailWatchPattern, StringComparison.OrdinalIgnoreCase);
                    if (matched)
                    {
                        if (TailWatchBookmark)
                            AddBookmarkSilent(lineFileOffset, lt.Length > 120 ? lt[..120] : lt);
                        if (TailWatchStop)
                            PauseTailOnManualScroll();
                        TailWatchMatched?.Invoke(this, EventArgs.Empty);
                        return; // act on first match only per poll cycle
                    }
                    // The next line's offset is found by adding the encoded byte length of the
                    // line, plus 1 for the '\n' removed by Split.
                    lineFileOffset += _document.Encoding.GetByteCount(line) + 1;
                }
            }
            catch { }
        }

        public void AddBookmarkFromFilterResult(long offset, string preview)
        {
            AddBookmarkSilent(offset, preview);
        }

        /// <summary>
        /// Adds a bookmark without prompting, with an empty comment and a line number counted up to
        /// the offset; an offset that is already bookmarked is left unchanged.
        /// </summary>
        private void AddBookmarkSilent(long offset, string preview)
        {
            if (_document == null || _bookmarks.ContainsKey(offset)) return;
            long lineNum = _document.CountLinesTo(offset);
            _bookmarks[offset] = new BookmarkEntry(offset, lineNum, preview, "");
            SaveBookmarks();
            Invalidate();
            BookmarksChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnFileChanged(object? sender, FileSystemEventArgs e)
        {
            // The flag is checked before marshaling to skip needless UI posts, and checked again
            // afterwards because tailing may have stopped while the call was queued.
            if (!_tailMode) return;
            // Marshal back to UI thread to avoid accessing _document concurrently.
            if (InvokeRequired)
            {
                // FileSystemWatcher raises events on worker threads, so the handler is re-posted
                // to the UI thread that owns the document.
                BeginInvoke(() => OnFileChanged(sender, e));
                return;
            }
            if (!_tailMode) return;
            if (_document == null) return;
            // The poll's own path, so a change the watcher sees first still runs the watch pattern.
            OnTailPollTick(sender, e);
        }
        #endregion

        #region Bookmarks

        public bool HasBookmarks => _bookmarks.Count > 0;
        public event EventHandler? BookmarksChanged;

        /// <summary>Raised after the user explicitly adds a bookmark (not filter-driven). Args = (lineNumber, comment).</summary>
        public event EventHandler<(long LineNumber, string Comment)>? BookmarkAddedByUser;

        /// <summary>
        /// The hovered row is found by dividing the vertical distance into the text area by the
        /// line height. The tooltip is shown only when the hovered line changes, so moving within
        /// one row does not re-show it.
        /// </summary>
        private void UpdateBookmarkTooltip(int mouseX, int mouseY)
        {
            // Only active when mouse is over the line-number bookmark lane.
            if (!_showLineNumbers || mouseX < 0 || mouseX >= _lineNumberAreaWidth || _lastVisibleLines.Count == 0)
            {
                if (_tooltipLastOffset >= 0) { _tooltipLastOffset = -1; _bookmarkTooltip.Hide(this); }
                return;
            }
            int idx = (mouseY - GetTextAreaBounds().Top) / _lineHeight;
            if (idx < 0 || idx >= _lastVisibleLines.Count)
            {
                if (_tooltipLastOffset >= 0) { _tooltipLastOffset = -1; _bookmarkTooltip.Hide(this); }
                return;
            }
            long lineOffset = _lastVisibleLines[idx].StartOffset;
            if (_bookmarks.TryGetValue(lineOffset, out var bm) && !string.IsNullOrEmpty(bm.Comment))
            {
                if (_tooltipLastOffset != lineOffset)
                {
                    _tooltipLastOffset = lineOffset;
                    // The tooltip appears 16 pixels right of the pointer and closes itself after
                    // 8000 ms.
                    _bookmarkTooltip.Show(bm.Comment, this, mouseX + 16, mouseY, 8000);
                }
            }
            else if (_tooltipLastOffset >= 0)
            {
                _tooltipLastOffset = -1;
                _bookmarkTooltip.Hide(this);
            }
        }

        // Toggle bookmark at the current selection start line.
        public void ToggleBookmark()
        {
            if (_selectionStartLine == null || _document == null) return;
            EnsureViewportSnapshot();
            // With a selection, the upper of its start and end lines is used; the line must be in
            // the current snapshot, because bookmarks are keyed by that line's start offset.
            long targetLine = Math.Min(_selectionStartLine.Value,
                _selectionEndLine ?? _selectionStartLine.Value);
            var line = _lastVisibleLines.FirstOrDefault(l => l.LineNumber.GetValueOrDefault(-1L) == targetLine);
            if (line == null) return;
            long offset = line.StartOffset;
            if (_bookmarks.ContainsKey(offset))
            {
                _bookmarks.Remove(offset);
                MacroRecorder?.RecordRemoveBookmarkAt(offset);
            }
            else
            {
                // Ask the user for an optional comment
                string? comment = Prompt.ShowDialog(Utils.Lang.T("Bookmark.AddPrompt"), Utils.Lang.T("Bookmark.AddTitle"), null, "");
                // Cancelling the prompt returns before anything is saved or raised; an empty
                // comment still adds the bookmark.
                if (comment == null) return; // user cancelled
                string preview = line.Text.Length > 50 ? line.Text[..50] : line.Text;
                _bookmarks[offset] = new BookmarkEntry(offset, targetLine, preview, comment);
                // The event reports a 1-based line number, while the stored entry keeps the
                // 0-based one.
                BookmarkAddedByUser?.Invoke(this, (targetLine + 1, comment));
            }
            SaveBookmarks();
            Invalidate();
            BookmarksChanged?.Invoke(this, EventArgs.Empty);
        }

        public void EditBookmarkComment(long offset, System.Windows.Forms.IWin32Window? owner = null)
        {
            if (!_bookmarks.TryGetValue(offset, out var b)) return;
            string? newComment = Prompt.ShowDialog(Utils.Lang.T("Bookmark.EditPrompt"), Utils.Lang.T("Bookmark.EditTitle"), owner, b.Comment);
            if (newComment == null) return; // cancelled
            // The entry is replaced by a copy that differs only in its comment, keyed by the same
            // offset.
            _bookmarks[offset] = b with { Comment = newComment };
            SaveBookmarks();
        }
        #endregion
    }
}
