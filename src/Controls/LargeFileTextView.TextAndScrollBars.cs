/*
 * Paints the view's owner-drawn parts and keeps the vertical scroll bar in step with a viewport
 * counted in lines of a possibly huge file. The marker column beside the scroll bar places search
 * and filter density maps, log-rule ticks and bookmarks by byte offset scaled to FileSize. Line
 * rendering splits text into plain and matched runs, and CSV rows into fixed-width cells, then
 * hands each run to DrawTextWithTabs, which expands tabs to stops measured from a base X.
 * UpdateScrollBars maps the approximate first visible line, less folded lines, into a capped
 * integer range while _updatingScrollBar is set, and HandleVerticalScroll drops events that arrive
 * during that window or during its own handling. Thumb drags share _thumbDragging and
 * _thumbTrackPendingValue so that bursts of track events collapse into one posted update.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls;

/// <summary>
/// Lightweight, owner-draw text view for huge files. Supports line numbers, horizontal scrolling,
/// search/regex/filter highlighting. Reads visible lines on demand.
/// </summary>
public partial class LargeFileTextView : UserControl
{
    /// <summary>
    /// Positions come from byte offset divided by FileSize, not from line numbers. Layers are drawn
    /// in order: search density, filter density, log-rule ticks, then bookmarks. Each later layer
    /// paints over the earlier ones in the same 5-pixel-wide column.
    /// </summary>
    private void DrawScrollBarMarkers(Graphics g)
    {
        // Guards every division by FileSize below.
        if (_document == null || _document.FileSize <= 0) return;

        // Marker column: just left of _vScrollBar
        int markerX = _vScrollBar.Left - 6;
        // The track excludes the padding, header, ruler and footer heights from the scroll bar's
        // vertical extent.
        int markerTop = _vScrollBar.Top + TopPadding + HeaderHeight + RulerHeight;
        int markerBottom = _vScrollBar.Top + _vScrollBar.Height - FooterHeight - BottomPadding;
        int markerHeight = markerBottom - markerTop;
        // Also skips drawing when the column would start at or left of the control's left edge.
        if (markerHeight <= 0 || markerX <= 0) return;

        // Search density heat map (background — entire scroll-track column tinted by hit frequency)
        if (_searchHitOffsets.Count > 0)
        {
            // One bucket per pixel row, so a 400-pixel track gives 400 buckets.
            int buckets = Math.Max(1, markerHeight);
            // The histogram is rebuilt only when no cache exists or the track height has changed,
            // for example after a resize.
            if (_searchDensityCache == null || _searchDensityBuckets != buckets)
            {
                var density = new int[buckets];
                foreach (var off in _searchHitOffsets)
                {
                    // Multiplying by buckets − 1 maps the last byte into the last bucket. For
                    // example, FileSize 1000 with 400 buckets: offset 500 gives 199.5, truncated
                    // to 199, and offset 1000 gives 399. The clamp catches offsets outside
                    // 0..FileSize.
                    int bucket = (int)((double)off / _document.FileSize * (buckets - 1));
                    density[Math.Clamp(bucket, 0, buckets - 1)]++;
                }
                _searchDensityCache = density;
                _searchDensityBuckets = buckets;
                // The densest row is kept so that each row's opacity can be scaled relative to it.
                _searchDensityMax = density.Max();
            }
            if (_searchDensityMax > 0)
            {
                var sColor = (Color)_theme.ScrollbarSearchColor;
                for (int i = 0; i < buckets; i++)
                {
                    int count = _searchDensityCache[i];
                    if (count == 0) continue;
                    // Opacity runs from 80 to 255. The densest row gets 80 + 175 = 255. A row
                    // holding half the maximum gets 80 + 87 = 167.
                    int alpha = 80 + (int)(175.0 * count / _searchDensityMax);
                    using var brush = new SolidBrush(Color.FromArgb(alpha, sColor.R, sColor.G, sColor.B));
                    // A 5×1 stripe per non-empty row, with a new brush for each one.
                    g.FillRectangle(brush, markerX, markerTop + i, 5, 1);
                }
            }
        }

        // Filter density heat map (drawn over the search density)
        if (_filterHitOffsets.Count > 0)
        {
            // Uses the same bucket scheme as the search map, kept in its own cache fields.
            int buckets = Math.Max(1, markerHeight);
            if (_filterDensityCache == null || _filterDensityBuckets != buckets)
            {
                var density = new int[buckets];
                foreach (var off in _filterHitOffsets)
                {
                    int bucket = (int)((double)off / _document.FileSize * (buckets - 1));
                    density[Math.Clamp(bucket, 0, buckets - 1)]++;
                }
                _filterDensityCache = density;
                _filterDensityBuckets = buckets;
                _filterDensityMax = buckets > 0 ? density.Max() : 1;
            }
            if (_filterDensityMax > 0)
            {
                var fColor = (Color)_theme.ScrollbarFilterColor;
                for (int i = 0; i < buckets; i++)
                {
                    int count = _filterDensityCache[i];
                    if (count == 0) continue;
                    // Drawn at the same x as the search map. Rows below full opacity let the
                    // search tint show through.
                    int alpha = 80 + (int)(175.0 * count / _filterDensityMax);
                    using var brush = new SolidBrush(Color.FromArgb(alpha, fColor.R, fColor.G, fColor.B));
                    g.FillRectangle(brush, markerX, markerTop + i, 5, 1);
                }
            }
        }

        // Log-rule hits (colored ticks)
        if (_logRuleHits.Count > 0)
        {
            // Group hits by color to minimize the number of SolidBrush allocations.
            var groups = _logRuleHits.GroupBy(h => h.Color);
            // Each colour group keeps its own set of drawn rows. Rows shared between different
            // colours are drawn again, and the group drawn last shows.
            foreach (var grp in groups)
            {
                using var brush = new SolidBrush(grp.Key);
                // Track already-drawn rows to avoid pileup fill where two hits map to the same pixel row.
                var drawnRows = new HashSet<int>();
                foreach (var (offset, _) in grp)
                {
                    // Unlike the density maps, this scales by markerHeight. For example, FileSize
                    // 1000, height 400 and offset 250 give markerTop + 100. An offset equal to
                    // FileSize lands on markerBottom and is pulled back one row by the clamp.
                    int y = markerTop + (int)((double)offset / _document.FileSize * markerHeight);
                    y = Math.Clamp(y, markerTop, markerBottom - 1);
                    // HashSet.Add returns false for a row already painted in this colour, so
                    // repeated hits on one pixel row fill it only once.
                    if (drawnRows.Add(y))
                        g.FillRectangle(brush, markerX, y, 5, 1);
                }
            }
        }

        // Bookmark markers
        if (_bookmarks.Count > 0)
        {
            // The 2-pixel pen makes bookmarks thicker than the 1-pixel ticks and stripes.
            using var bmPen = new Pen((Color)_theme.BookmarkColor, 2);
            foreach (var info in _bookmarks.Values)
            {
                int y = markerTop + (int)((double)info.Offset / _document.FileSize * markerHeight);
                y = Math.Clamp(y, markerTop, markerBottom - 1);
                // Bookmarks are drawn last, so they sit on top of every other marker.
                g.DrawLine(bmPen, markerX, y, markerX + 5, y);
            }
        }
    }
    // ── Drawing helpers ──────────────────────────────────────────────────────

    /// <summary>Fill background and optional line-number area.</summary>
    private void DrawBackground(Graphics g, Rectangle textArea)
    {
        // Only the text area is filled here. The gutter is painted separately over the left strip.
        using var bgBrush = new SolidBrush((Color)_theme.Background);
        g.FillRectangle(bgBrush, textArea);

        // The gutter runs from the top of the control down to the top of the horizontal scroll
        // bar, independent of textArea.
        if (_showLineNumbers)
        {
            using var lineNumBrush = new SolidBrush((Color)_theme.LineNumberBg);
            g.FillRectangle(
                lineNumBrush,
                new Rectangle(
                    0,
                    0,
                    _lineNumberAreaWidth,
                    ClientRectangle.Height - _hScrollBar.Height));

            // Divider along the gutter's last pixel column.
            using var borderPen = new Pen((Color)_theme.LineNumberBg);
            g.DrawLine(
                borderPen,
                _lineNumberAreaWidth - 1,
                0,
                _lineNumberAreaWidth - 1,
                ClientRectangle.Height - _hScrollBar.Height);
        }
    }

    /// <summary>Placeholder text shown when no file content is available.</summary>
    private void DrawPlaceholder(Graphics g, Rectangle textArea)
    {
        // The prompt is left-aligned and vertically centred within the whole text area, in the
        // gutter's foreground colour.
        var flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, Lang.T("View.OpenFile"), Font, textArea, _theme.LineNumberFg, flags);
    }

    /// <summary>Draws yellow-highlight rectangles over separator-delimited columns.</summary>
    private void DrawHighlightOverlay(
        Graphics g, Rectangle textArea, int y,
        string text, IReadOnlyList<HighlightMatch> matches)
    {
        // Works only in column mode. Match indices refer to the whole line, so they are converted
        // to per-cell indices through cellStart.
        if (_columnWidths == null || matches.Count == 0) return;

        string[] cells = text.Split(_columnSep);

        // Columns start at the text area's left edge, shifted left by the horizontal scroll.
        int drawX = textArea.Left - _horizontalOffsetPixels;
        int cellStart = 0;

        for (int c = 0; c < _columnWidths.Length && c <= cells.Length; c++)
        {
            var cell = c < cells.Length ? cells[c] : string.Empty;
            var cellX = drawX;
            var cellW = c < _columnWidths.Length ? _columnWidths[c] : 0;

            foreach (var m in matches)
            {
                // Worked case: line "ab,cdef" with a match at 4, length 2. In cell 0, ml = 4 is at
                // least its length of 2, so it is skipped. In cell 1, cellStart is 3, giving ml =
                // 1 and mr = 3, so "de" is highlighted.
                int ml = m.StartIndex - cellStart;
                int mr = m.StartIndex + m.Length - cellStart;
                // A match that ends before this cell or starts past its end is skipped. A match
                // spanning a separator is drawn piecewise in each cell it touches.
                if (mr <= 0 || ml >= cell.Length) continue;

                int left = Math.Max(0, ml);
                int right = Math.Min(cell.Length, mr);

                // The one-character inset matches the text padding used by DrawColumnCells. x1 is
                // the measured width of the cell text before the match.
                int x1 = cellX + _charWidth + (left > 0 ? TextRenderer.MeasureText(
                    cell.Substring(0, left), Font, new Size(int.MaxValue, _lineHeight),
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width : 0);
                int x2 = cellX + _charWidth + TextRenderer.MeasureText(
                    cell.Substring(0, right), Font, new Size(int.MaxValue, _lineHeight),
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;

                // The clip is the intersection of this column and the text area, so a highlight
                // never bleeds into the neighbouring column or the gutter.
                var clipRect = new Rectangle(
                    Math.Max(cellX, textArea.Left), y,
                    Math.Min(cellX + cellW, textArea.Right) - Math.Max(cellX, textArea.Left), _lineHeight);
                if (clipRect.Width <= 0) continue;

                int width = Math.Max(0, x2 - x1);
                if (width == 0) continue;

                // PreserveGraphicsClipping makes DrawText honour this clip. ResetClip afterwards
                // keeps later drawing unclipped.
                g.SetClip(clipRect);
                // Yellow is used when the match carries no background colour.
                var hlBack = m.BackColor ?? Color.Yellow;
                TextRenderer.DrawText(
                    g,
                    cell.Substring(left, right - left),
                    Font,
                    new Rectangle(x1, y, width, _lineHeight),
                    m.ForeColor,
                    hlBack,
                    TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPrefix);
                g.ResetClip();
            }

            // Moves the line index past this cell plus one separator position, and the x position
            // past this column's fixed width.
            cellStart += cell.Length + 1;
            drawX += cellW;
        }
    }

    /// <summary>Draws CSV cell backgrounds with a thin divider on the right border of each cell.</summary>
    private void DrawColumnCells(
        Graphics g, Rectangle textArea, int y,
        string text, long lineNumber, long lineStartOffset)
    {
        // Every column in _columnWidths is drawn at its fixed width. Columns with no field in this
        // line show empty, and fields beyond the last column are not drawn.
        if (_columnWidths == null || _columnWidths.Length == 0) return;

        string[] cells = text.Split(_columnSep);
        int charWidth = _charWidth;
        var evenColor = CsvEvenRowColor;
        // Dividers use the gutter text colour at alpha 120.
        var divColor = Color.FromArgb(120, _theme.LineNumberFg.R, _theme.LineNumberFg.G, _theme.LineNumberFg.B);

        int drawX = textArea.Left - _horizontalOffsetPixels;
        using var divPen = new Pen(divColor, 1);
        using var evenBrush = new SolidBrush(evenColor);

        // Pre-compute normalized selection bounds (start ≤ end as display order)
        long selStart = _csvSelStartOffset >= 0 && _csvSelEndOffset >= 0
            ? Math.Min(_csvSelStartOffset, _csvSelEndOffset) : -1;
        long selEnd = _csvSelStartOffset >= 0 && _csvSelEndOffset >= 0
            ? Math.Max(_csvSelStartOffset, _csvSelEndOffset) : -1;
        // The selection is a block: rows whose start offsets lie between the two ends, and columns
        // between the two cell indices. For example, an anchor at offset 500, cell 3 and an end at
        // offset 100, cell 1 select rows 100..500 in columns 1..3.
        int selCellStart = _csvSelStartCell >= 0
            ? Math.Min(_csvSelStartCell, _csvSelEndCell) : -1;
        int selCellEnd = _csvSelStartCell >= 0
            ? Math.Max(_csvSelStartCell, _csvSelEndCell) : -1;

        for (int c = 0; c < _columnWidths.Length; c++)
        {
            int cw = _columnWidths[c];
            var cellRect = new Rectangle(drawX, y, cw, _lineHeight);

            // Columns 0, 2, 4… get the tint, producing alternating vertical stripes.
            bool even = c % 2 == 0;
            if (even)
                g.FillRectangle(evenBrush, cellRect);

            // Selection background
            if (_csvSelStartCell >= 0 && selStart >= 0 && selEnd >= 0)
            {
                // Rows are identified by their start byte offset, not by their display position.
                bool inSelRange = lineStartOffset >= selStart && lineStartOffset <= selEnd
                               && c >= selCellStart && c <= selCellEnd;
                if (inSelRange)
                {
                    using var selBrush = new SolidBrush(_theme.SelectionBg);
                    g.FillRectangle(selBrush, cellRect);
                }
            }
            var cell = c < cells.Length ? cells[c] : string.Empty;
            // The text is inset one character width on each side. Max(0) covers columns narrower
            // than two characters.
            var textRect = new Rectangle(drawX + charWidth, y, Math.Max(0, cw - charWidth * 2), _lineHeight);

            // A column scrolled fully outside the text area gets width 0 and is skipped without
            // divider or caret. drawX still advances, so later columns keep their positions.
            var clipRect = Rectangle.Intersect(new Rectangle(drawX, y, cw, _lineHeight),
                new Rectangle(textArea.Left, y, textArea.Width, _lineHeight));
            if (clipRect.Width <= 0)
            {
                drawX += cw;
                continue;
            }

            g.SetClip(clipRect);
            TextRenderer.DrawText(
                g, cell, Font, textRect, ForeColor,
                TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPrefix);
            g.ResetClip();

            // Cell divider (right border)
            g.DrawLine(divPen, drawX + cw - 1, y, drawX + cw - 1, y + _lineHeight - 1);

            // CSV cell caret (anchor position when selected)
            if (_csvSelStartCell >= 0 && _csvSelStartOffset >= 0
                && lineStartOffset == _csvSelStartOffset && c == _csvSelStartCell)
            {
                // The caret marks the anchor cell (start offset and start cell) as a 2-pixel inset
                // rectangle, not the moving end.
                using var caretPen = new Pen(_theme.CaretColor, 2);
                g.DrawRectangle(caretPen, drawX + 1, y + 1, cw - 3, _lineHeight - 3);
            }

            drawX += cw;
        }

        // Bottom border for row
        g.DrawLine(divPen, textArea.Left, y + _lineHeight - 1,
            Math.Min(drawX, textArea.Right), y + _lineHeight - 1);
    }

    /// <summary>Draws a single logical line with inline highlight overlay.</summary>
    private void DrawHighlightedLine(
        Graphics g, Rectangle textArea, int y, string text,
        IReadOnlyList<HighlightMatch> matches,
        LineLayoutCache layout,
        int visibleStartChar, int visibleEndChar,
        Color? baseFg = null)
    {
        // Only characters [visibleStartChar, visibleEndChar) are drawn. Matches are used in list
        // order, and pos marks how far drawing has reached. A plain gap is drawn only when the
        // next match starts after pos.
        if (visibleEndChar <= visibleStartChar) return;

        // Text outside matches uses baseFg when set, otherwise the control's ForeColor.
        var rawFg = baseFg ?? ForeColor;

        int pos = visibleStartChar;
        foreach (var m in matches)
        {
            // Matches that start past the end of the text are ignored.
            if (m.StartIndex > text.Length) continue;

            // Each match is cut to the visible window. For example, window 10..50 and a match at 5
            // of length 10 draw only 10..15.
            int mStart = Math.Max(m.StartIndex, visibleStartChar);
            int mEnd = Math.Min(m.StartIndex + m.Length, visibleEndChar);
            if (mEnd <= mStart) continue;

            // Plain text before the match in the visible range
            if (mStart > pos)
                DrawTextWithTabs(g, layout, pos, mStart, y, rawFg, null, "DrawTextWithTabs.Highlight",
                    TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix,
                    false);

            // Match (has background)
            DrawTextWithTabs(g, layout, mStart, mEnd, y, m.ForeColor, m.BackColor, "DrawTextWithTabs.Highlight",
                TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix,
                false);

            // Every call passes measureEndX false. Each run's x comes from the layout's prefix
            // widths, not from the previous call's return value.
            pos = mEnd;
        }

        // Plain text after the last match in the visible range
        if (pos < visibleEndChar)
            DrawTextWithTabs(g, layout, pos, visibleEndChar, y, rawFg, null, "DrawTextWithTabs.Highlight",
                TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix,
                false);
    }

    /// <summary>
    /// Draws layout.Text[start, end) expanding TABs to tab stops.
    /// Uses cached prefix sums for measurement.
    /// </summary>
    /// <param name="g">Target graphics.</param>
    /// <param name="layout">Cached layout for the logical line (provides prefix sums + tab positions).</param>
    /// <param name="start">Start char index (into layout.Text).</param>
    /// <param name="end">End char index (exclusive).</param>
    /// <param name="y">Top Y pixel for this visual row.</param>
    /// <param name="fg">Foreground color.</param>
    /// <param name="bg">Background color; null to skip background fill and tab padding background.</param>
    /// <param name="perfName">Call-site name.</param>
    /// <param name="flags">TextFormatFlags for DrawText.</param>
    /// <param name="measureEndX">
    /// When false, skips computing the x advance for the last GDI call, saving one
    /// MeasureText. Use this for highlight-overlay draws whose return value is discarded.
    /// </param>
    /// <returns>X pixel of the segment end.</returns>
    private int DrawTextWithTabs(
        Graphics g,
        LineLayoutCache layout,
        int start,
        int end,
        int y,
        Color fg,
        Color? bg,
        string perfName = "DrawTextWithTabs",
        TextFormatFlags flags =
            TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping,
        bool measureEndX = true)
    {
        // A null layout returns 0, and empty text returns BaseX.
        if (layout == null) return 0;
        // The range is clamped to [0, Length] with end ≥ start, so out-of-range arguments draw
        // less rather than throwing.
        var s = layout.Text;
        if (string.IsNullOrEmpty(s)) return layout.BaseX;

        start = Math.Max(0, Math.Min(start, s.Length));
        end = Math.Max(start, Math.Min(end, s.Length));

        // Starting x using prefix sums — matches what earlier segments produced.
        int x = layout.BaseX + layout.MeasurePrefixWidth(start);

        // Empty range: nothing to draw, return the start position.
        if (start >= end) return x;

        // Fast path: segment has no TABs — single GDI call covering the whole range.
        if (!layout.HasTabInRange(start, end))
        {
            // With no tab in range, the whole segment is one DrawText call at the prefix-sum x.
            var segSpan = s.AsSpan(start, end - start);
            // Only measure when the caller needs the x advance; skip for overlay draws.
            int segW = measureEndX ? layout.MeasurePlainSegment(start, end) : 0;
            var drawP = new Point(x, y);
            if (bg.HasValue)
                DrawTextOnBack(g, segSpan, drawP, fg, bg.Value, flags);
            else
                TextRenderer.DrawText(g, segSpan, Font, drawP, fg, flags);
            // When measureEndX is false, the start x is returned instead of the end.
            return measureEndX ? x + segW : x;
        }

        // Slow path: TAB present — expand into tab stops using cached positions.
        int tabSlotPx = _tabWidth * _spaceWidth;

        // Pure-plain sub-segment between TABs uses MeasurePlainSegment.
        int segBegin = start;
        // The loop begins at the first tab at or after start. It ends on a negative slot index or
        // after the last tab.
        for (int slot = layout.GetFirstTabSlotAtOrAfter(start); slot >= 0 && slot < layout.TabCount; slot++)
        {
            int tabPos = layout.GetTabPositionAt(slot);
            // Tabs at or past end belong to a later segment.
            if (tabPos >= end) break;

            // Draw the plain text segment from segBegin to tabPos.
            if (tabPos > segBegin)
            {
                var subSpan = s.AsSpan(segBegin, tabPos - segBegin);
                // The width of the text between the previous tab and this one becomes the advance.
                int subEndX = layout.MeasurePlainSegment(segBegin, tabPos);
                var subP = new Point(x, y);
                if (bg.HasValue)
                    DrawTextOnBack(g, subSpan, subP, fg, bg.Value, flags);
                else
                    TextRenderer.DrawText(g, subSpan, Font, subP, fg, flags);
                x += subEndX;
            }

            // Advance to tab stop (preserving background fill for TAB).
            int currentCol = x - layout.BaseX;
            // Tab stops are multiples of tabSlotPx from BaseX. With _tabWidth 4 and _spaceWidth 8,
            // a slot is 32 px. Text ending 40 px in jumps to BaseX + 64. Text ending exactly on 32
            // also jumps a full slot to 64.
            int next = layout.BaseX + (currentCol / tabSlotPx + 1) * tabSlotPx;
            // With a background, the gap the tab opens is filled too, so a highlighted tab shows
            // as one band.
            if (bg.HasValue && next > x)
            {
                using var brush = new SolidBrush(bg.Value);
                g.FillRectangle(brush, x, y, next - x, _lineHeight);
            }
            x = next;

            // The tab character itself is never drawn.
            segBegin = tabPos + 1;
        }

        // Write trailing plain text after the last TAB.
        if (end > segBegin)
        {
            var segSpan = s.AsSpan(segBegin, end - segBegin);
            // Text after the last tab in range, measured only if the caller uses the end x.
            int segWidth = measureEndX ? layout.MeasurePlainSegment(segBegin, end) : 0;
            var drawP = new Point(x, y);
            if (bg.HasValue)
                DrawTextOnBack(g, segSpan, drawP, fg, bg.Value, flags);
            else
                TextRenderer.DrawText(g, segSpan, Font, drawP, fg, flags);
            if (measureEndX) x += segWidth;
        }

        return x;
    }

    // Mono's TextRenderer draws no back colour, so the band under the text is filled first.
    private void DrawTextOnBack(Graphics g, ReadOnlySpan<char> text, Point p, Color fg, Color bg, TextFormatFlags flags)
    {
        // The band's width comes from MeasureKeepingTrailingSpaces, so trailing spaces also get
        // the background. Its height is one full line.
        using (var brush = new SolidBrush(bg)) g.FillRectangle(brush, p.X, p.Y, MeasureKeepingTrailingSpaces(text.ToString()), _lineHeight);
        TextRenderer.DrawText(g, text, Font, p, fg, bg, flags);
    }

    /// <summary>
    /// Fallback for callers that don't have a layout cache.
    /// Expands TABs to tab stops while measuring each plain segment.
    /// </summary>
    private int DrawTextWithTabs(
        Graphics g,
        string text, int baseX, int drawX, int y,
        Color fg, Color? bg,
        TextFormatFlags flags =
            TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping)
    {
        // Empty text leaves drawX unchanged.
        if (string.IsNullOrEmpty(text)) return drawX;
        // Same pattern as the layout version, but each piece is measured with GdiMeasureSegment
        // instead of cached prefix widths.
        if (text.IndexOf('\t') < 0)
        {
            int w = GdiMeasureSegment(text);
            var drawP = new Point(drawX, y);
            if (bg.HasValue)
                DrawTextOnBack(g, text.AsSpan(), drawP, fg, bg.Value, flags);
            else
                TextRenderer.DrawText(g, text.AsSpan(), Font, drawP, fg, flags);
            return drawX + w;
        }
        int tabSlotPx = _tabWidth * _spaceWidth;
        int segBegin = 0;
        // The loop runs to i == Length so the segment after the last tab is flushed by the isEnd
        // case.
        for (int i = 0; i <= text.Length; i++)
        {
            bool isTab = i < text.Length && text[i] == '\t';
            bool isEnd = i == text.Length;
            if (isTab || isEnd)
            {
                if (i > segBegin)
                {
                    var sub = text.Substring(segBegin, i - segBegin);
                    int w = GdiMeasureSegment(sub);
                    var subP = new Point(drawX, y);
                    if (bg.HasValue)
                        DrawTextOnBack(g, sub.AsSpan(), subP, fg, bg.Value, flags);
                    else
                        TextRenderer.DrawText(g, sub.AsSpan(), Font, subP, fg, flags);
                    drawX += w;
                }
                if (isTab)
                {
                    int cur = drawX - baseX;
                    // Stops are measured from baseX, not drawX. A run that starts mid-line
                    // therefore still snaps to the same stops as the rest of the line.
                    int next = baseX + (cur / tabSlotPx + 1) * tabSlotPx;
                    if (bg.HasValue && next > drawX)
                    {
                        using var br = new SolidBrush(bg.Value);
                        g.FillRectangle(br, drawX, y, next - drawX, _lineHeight);
                    }
                    drawX = next;
                }
                // The next segment starts after the tab or terminator just handled.
                segBegin = i + 1;
            }
        }
        return drawX;
    }

    /// <summary>Draws text segments with TAB expansion and optional background highlight — shared by highlight paths.</summary>
    private int DrawTextSegment(Graphics g, string text, int x, int y, Color foreColor, Color? backColor)
    {
        // Tab stops are measured from the horizontally scrolled text-area origin.
        int baseX = GetTextAreaBounds().Left - _horizontalOffsetPixels;
        // x can lie mid-line, while baseX is the scrolled text-area origin. Tabs in this piece
        // therefore line up with tabs drawn elsewhere on the line.
        return DrawTextWithTabs(
            g, text, baseX, x, y,
            foreColor, backColor,
            TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping);
    }

    // ── Scroll bar updates ───────────────────────────────────────────────────

    /// <summary>
    /// Updates the scroll bar from the first visible line, the total line count and
    /// VisibleLineCount. Called on file load, resize, and scroll.
    /// </summary>
    private void UpdateScrollBars()
    {
        // With no document, only the vertical bar is disabled. The horizontal bar is left as it
        // was.
        if (_document == null || _document.FileSize <= 0)
        {
            _vScrollBar.Enabled = false;
            return;
        }

        // Folded lines are taken out of the total, with a floor of 1.
        long displayTotal = GetDisplayTotalFileLines();
        long foldedTotal = Folding != null
            ? Math.Max(1, displayTotal - Folding.GetTotalCollapsedLines())
            : displayTotal;
        int visibleLines = Math.Max(1, VisibleLineCount);
        // This is the highest first line that still fills the viewport. For example, 1000 lines
        // and 40 visible give 960.
        long maxLogicalFirstLine = Math.Max(0, foldedTotal - visibleLines);

        // Autohide based on visible vs total lines.
        bool parseIsExact = Folding?.ParsedLineCountExact.HasValue == true
            || Folding == null && _document.LineCountExact;
        // With an exact count, the bar hides when all lines fit. With an estimated count, it also
        // requires the last paint to show fewer lines than fit and the view to be at file start.
        // This keeps an underestimate from hiding the bar on a long file.
        bool shouldAutoHideVertical = parseIsExact
            ? foldedTotal <= visibleLines
            : foldedTotal <= visibleLines && _lastVisibleLines.Count < visibleLines
                && _firstVisibleOffset == 0;

        // The horizontal bar stays enabled even when the vertical one hides.
        if (shouldAutoHideVertical)
        {
            // Few lines, no need for a scroll bar.
            _vScrollBar.Enabled = false;
            _hScrollBar.Enabled = true;
            return;
        }

        // Show the scroll bar and calculate Minimum/Maximum/LargeChange/SmallChange.
        _vScrollBar.Enabled = true;

        // Use the visible-line model so Value always reaches Maximum at EOF.
        int totalRange = (int)Math.Clamp(foldedTotal, 1, 50_000_000L);
        // The thumb size is the visible fraction of the capped range. For example, 1000 lines with
        // 40 visible give range 1000 and LargeChange 40. With 100,000,000 lines, the range caps at
        // 50,000,000 and LargeChange becomes round(40 × 0.5) = 20.
        int largeChange = (int)Math.Clamp(
            (long)Math.Round(visibleLines * (double)totalRange / Math.Max(1L, foldedTotal)),
            1L, totalRange - 1L);
        // ScrollBar's highest reachable Value is Maximum − LargeChange + 1. With Maximum =
        // totalRange − 1, this is exactly totalRange − largeChange.
        int maximum = totalRange - largeChange;

        // HandleVerticalScroll returns early while this flag is set. The finally block clears it
        // even if a property write throws.
        _updatingScrollBar = true;
        try
        {
            int sliderValue = totalRange - 1;
            // Value is brought within the new range before Maximum is assigned.
            if (_vScrollBar.Value > sliderValue)
                _vScrollBar.Value = sliderValue;
            _vScrollBar.Minimum = 0;
            _vScrollBar.Maximum = sliderValue;
            _vScrollBar.LargeChange = largeChange;
            _vScrollBar.SmallChange = 1;

            long bottomOffset = GetBottomVisiblePageOffset();
            int clampedValue;
            // At or past the bottom page, the thumb goes to the end. At offset 0 it goes to the
            // top. Otherwise it is placed in proportion.
            if (_firstVisibleOffset >= bottomOffset || _approxFirstVisibleLine >= maxLogicalFirstLine)
            {
                clampedValue = maximum;
            }
            else if (_firstVisibleOffset == 0)
            {
                clampedValue = 0;
            }
            else
            {
                // Lines hidden in folds above the first visible line are subtracted so the
                // position matches the folded total.
                long approxValue = _approxFirstVisibleLine;
                if (Folding != null)
                    approxValue = Math.Max(0, _approxFirstVisibleLine
                        - Folding.GetCollapsedLinesBefore(_approxFirstVisibleLine));

                clampedValue = (int)Math.Max(0L, Math.Min(maximum,
                    maxLogicalFirstLine <= 0
                        ? 0L
                        : (long)Math.Round(approxValue * (double)maximum / Math.Max(1L, maxLogicalFirstLine))));
            }
            _vScrollBar.Value = clampedValue;
        }
        finally
        {
            _updatingScrollBar = false;
        }

        _hScrollBar.Enabled = true;

        // The event fires only when the first line differs from the last value reported.
        if (_approxFirstVisibleLine != _lastFiredFirstVisibleLine)
        {
            _lastFiredFirstVisibleLine = _approxFirstVisibleLine;
            FirstVisibleLineChanged?.Invoke(this, _approxFirstVisibleLine);
        }
    }

    /// <summary>
    /// Handles vertical scrollbar events.
    /// </summary>
    private void HandleVerticalScroll(object? sender, ScrollEventArgs e)
    {
        // _isHandlingScroll stays set for the whole handler, so scroll events raised while it is
        // set are dropped.
        if (_updatingScrollBar || _isHandlingScroll) return;
        if (_document == null || _document.FileSize <= 0) return;
        _isHandlingScroll = true;
        try
        {
            if (e.Type == ScrollEventType.SmallIncrement)
            {
                // A SmallChange below 1 still moves one line.
                ScrollLines(Math.Max(1, ScrollBarSmallChange));
                return;
            }
            if (e.Type == ScrollEventType.SmallDecrement)
            {
                ScrollLines(-Math.Max(1, ScrollBarSmallChange));
                return;
            }

            if (e.Type == ScrollEventType.LargeIncrement || e.Type == ScrollEventType.LargeDecrement)
            {
                // A positive ScrollBarPageLines replaces viewport-based paging.
                if (ScrollBarPageLines > 0)
                {
                    ScrollLines(e.Type == ScrollEventType.LargeIncrement
                        ? ScrollBarPageLines : -ScrollBarPageLines);
                    return;
                }

                if (e.Type == ScrollEventType.LargeIncrement)
                {
                    // Page-down reads the lines from the last paint after EnsureViewportSnapshot.
                    EnsureViewportSnapshot();
                    if (_lastVisibleLines.Count > 0)
                    {
                        var lastVisual = _lastVisibleLines[^1];
                        long bottomOffset = GetBottomVisiblePageOffset();
                        // The next page begins on the line after the last visible one. If no line
                        // was skipped or the result reached EOF, it goes to the bottom page
                        // instead. It never goes past the bottom page, so the last page stays
                        // full.
                        long nextOffset = _document.SkipLines(lastVisual.StartOffset, 1, out int lineSkipped);
                        if (lineSkipped == 0 || nextOffset >= _document.FileSize)
                            nextOffset = bottomOffset;
                        nextOffset = Math.Min(nextOffset, bottomOffset);
                        // Page-down moves only forward. When already at the bottom, nothing
                        // changes.
                        if (nextOffset > _firstVisibleOffset)
                        {
                            // Uses the real line number when known. Otherwise it is estimated as
                            // first line + visible count − 1.
                            long lastIdx = lastVisual.LineNumber ?? (_approxFirstVisibleLine + _lastVisibleLines.Count - 1);
                            _firstVisibleSubLine = 0;
                            // Landing on the bottom page sets the first line to total − visible,
                            // so the thumb reaches the end.
                            if (nextOffset == bottomOffset)
                            {
                                long foldedTotal = GetDisplayTotalFileLines();
                                int visibleLines = Math.Max(1, VisibleLineCount);
                                _approxFirstVisibleLine = Math.Max(0L, foldedTotal - visibleLines);
                            }
                            else
                            {
                                _approxFirstVisibleLine = lastIdx + 1;
                            }
                            FirstVisibleOffset = nextOffset;
                        }
                    }
                }
                else
                {
                    EnsureViewportSnapshot();
                    // Page-up steps back by the number of lines last painted, or VisibleLineCount
                    // when none were. The approximate first line drops by the same amount, floored
                    // at 0.
                    int visible = Math.Max(1, _lastVisibleLines.Count > 0
                        ? _lastVisibleLines.Count : VisibleLineCount);
                    long curLogical = _lastVisibleLines.Count > 0
                        ? _lastVisibleLines[0].LineNumber ?? _approxFirstVisibleLine
                        : _approxFirstVisibleLine;
                    long newOffset = _document.GetNLinesBack(_firstVisibleOffset, visible);
                    _firstVisibleSubLine = 0;
                    _approxFirstVisibleLine = Math.Max(0, curLogical - visible);
                    FirstVisibleOffset = newOffset;
                }
            }
            else if (e.Type == ScrollEventType.EndScroll)
            {
                // After a drag, the last pending thumb value is applied once more before the drag
                // state is cleared and the bar is recomputed.
                bool wasDragging = _thumbDragging;
                if (wasDragging)
                    ApplyVerticalScrollPosition(_thumbTrackPendingValue, true, "thumb-end");
                _thumbDragging = false;
                _thumbTrackScheduled = false;
                UpdateScrollBars();
                Invalidate();
            }
            else if (e.Type == ScrollEventType.ThumbTrack)
            {
                // Each track event only stores the latest value. One BeginInvoke is posted per
                // batch, so a fast drag applies just the newest position when the queued call
                // runs.
                PauseTailOnManualScroll();
                _thumbDragging = true;
                _thumbTrackPendingValue = e.NewValue;
                if (!_thumbTrackScheduled)
                {
                    _thumbTrackScheduled = true;
                    BeginInvoke(new Action(() =>
                    {
                        // The flag is cleared first so the next track event can post again. The
                        // call does nothing if the drag already ended or another scroll is in
                        // progress.
                        _thumbTrackScheduled = false;
                        if (!_thumbDragging || _document == null || _document.FileSize <= 0) return;
                        if (_updatingScrollBar || _isHandlingScroll) return;
                        _isHandlingScroll = true;
                        try
                        {
                            ApplyVerticalScrollPosition(_thumbTrackPendingValue, true, "thumb-track");
                        }
                        finally { _isHandlingScroll = false; }
                    }));
                }
            }
            else if (e.Type == ScrollEventType.ThumbPosition)
            {
                // A final thumb position is applied at once, without queuing.
                PauseTailOnManualScroll();
                _thumbDragging = true;
                _thumbTrackPendingValue = e.NewValue;
                ApplyVerticalScrollPosition(_thumbTrackPendingValue, true, "thumb-position");
            }
            else
            {
                // Remaining event types apply e.NewValue directly, with the thumb flag set to
                // false.
                PauseTailOnManualScroll();
                ApplyVerticalScrollPosition(e.NewValue, false, $"scroll-{e.Type}");
            }
        }
        finally { _isHandlingScroll = false; }
    }
}
