/*
 * Measures and paints the extra layers of the text view. Pixel widths of text segments come from
 * TextRenderer, and widths of short segments are kept in a small LRU cache. A binary search turns
 * a pixel offset back into a character index. ApplyFolding collapses folded regions of the visible
 * line list and records which rows show a fold hint, and DrawFoldGuideLines later reads those rows
 * to leave gaps in its guide lines. The other drawing methods add the pinned line, column guides
 * with drag hit-testing, syntax token colours, whitespace and line-end markers, and the file-name
 * header. All of them share the view's font, line height and horizontal scroll offset.
 */
using LargeFileEditor.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace LargeFileViewer.Controls;

/// <summary>
/// View UserControl: đọc file lớn → GDI Graphics vẽ trực tiếp.
/// Rendering model: word wrap + horizontal scroll.
/// </summary>
public partial class LargeFileTextView : System.Windows.Forms.UserControl
{
    #region Fields

    /// <summary>
    /// The dictionary and the LRU list must be cleared together, because each dictionary entry
    /// holds a node of that list.
    /// </summary>
    private void InvalidateSmallPlainSegmentWidthCache()
    {
        _smallPlainSegmentWidthCache.Clear();
        _smallPlainSegmentWidthLru.Clear();
    }

    /// <summary>
    /// Only segments of 1 to 16 characters are looked up. A hit moves the key's node to the end of
    /// the LRU list, which marks it as the most recently used entry.
    /// </summary>
    private bool TryGetSmallPlainSegmentWidth(string seg, out int width)
    {
        if (string.IsNullOrEmpty(seg) || seg.Length > 16)
        {
            width = 0;
            return false;
        }
        if (_smallPlainSegmentWidthCache.TryGetValue(seg, out var slot))
        {
            _smallPlainSegmentWidthLru.Remove(slot.Node);
            _smallPlainSegmentWidthLru.AddLast(slot.Node);
            width = slot.Width;
            return true;
        }
        width = 0;
        return false;
    }

    /// <summary>
    /// Segments of 1 to 16 characters are stored. An existing key gets its width replaced and its
    /// node moved to the end of the list. A new key is appended, and the oldest entries are evicted
    /// from the front of the list until the count is back within MaxSmallPlainSegmentCacheEntries.
    /// </summary>
    private void CacheSmallPlainSegmentWidth(string seg, int width)
    {
        if (string.IsNullOrEmpty(seg) || seg.Length > 16)
            return;
        if (_smallPlainSegmentWidthCache.TryGetValue(seg, out var slot))
        {
            _smallPlainSegmentWidthLru.Remove(slot.Node);
            _smallPlainSegmentWidthLru.AddLast(slot.Node);
            _smallPlainSegmentWidthCache[seg] = (width, slot.Node);
            return;
        }
        var node = _smallPlainSegmentWidthLru.AddLast(seg);
        _smallPlainSegmentWidthCache[seg] = (width, node);
        while (_smallPlainSegmentWidthCache.Count > MaxSmallPlainSegmentCacheEntries
            && _smallPlainSegmentWidthLru.First != null)
        {
            var old = _smallPlainSegmentWidthLru.First!.Value;
            _smallPlainSegmentWidthLru.RemoveFirst();
            _smallPlainSegmentWidthCache.Remove(old);
        }
    }

    /// <summary>
    /// Measures text[start, end) as its own string, so the result is the segment's standalone width
    /// and not a difference of prefix widths. An empty or reversed range gives 0. Short segments
    /// are served from and added to the LRU cache.
    /// </summary>
    private int GdiMeasureSegment(string text, int start, int end)
    {
        if (start >= end)
            return 0;
        string seg = text.Substring(start, end - start);
        if (TryGetSmallPlainSegmentWidth(seg, out int cached))
            return cached;
        int w = MeasureKeepingTrailingSpaces(seg);
        CacheSmallPlainSegmentWidth(seg, w);
        return w;
    }

    // Mono's MeasureText leaves out trailing spaces; a bar after them keeps them, and its own
    // width is taken off again.
    private int MeasureKeepingTrailingSpaces(string seg) => seg.EndsWith(" ", StringComparison.Ordinal)
        ? TextRenderer.MeasureText(seg + "|", Font, new Size(int.MaxValue, _lineHeight), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width
            - TextRenderer.MeasureText("|", Font, new Size(int.MaxValue, _lineHeight), TextFormatFlags.NoPadding).Width
        : TextRenderer.MeasureText(seg, Font, new Size(int.MaxValue, _lineHeight), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;

    /// <summary>
    /// Whole-string form of the segment measure. A null or empty string gives 0, and other strings
    /// go through the same cache and trailing-space handling as the range form.
    /// </summary>
    private int GdiMeasureSegment(string seg)
    {
        if (string.IsNullOrEmpty(seg))
            return 0;
        if (TryGetSmallPlainSegmentWidth(seg, out int cached))
            return cached;
        int w = MeasureKeepingTrailingSpaces(seg);
        CacheSmallPlainSegmentWidth(seg, w);
        return w;
    }

    /// <summary>
    /// Clamps both bounds into [0, Length] with end never below start, then subtracts the prefix
    /// widths that MeasureTextWidth returns. For example, text "abcdef" with start 2 and end 10
    /// becomes W(6) − W(2). Because the result is a difference of prefixes, it includes whatever
    /// the preceding characters contribute to the width.
    /// </summary>
    private int MeasureTextRangeWidth(string text, int start, int end)
    {
        if (string.IsNullOrEmpty(text))
            return 0;
        start = Math.Max(0, Math.Min(start, text.Length));
        end = Math.Max(start, Math.Min(end, text.Length));
        return MeasureTextWidth(text, end) - MeasureTextWidth(text, start);
    }

    /// <summary>
    /// Binary search for the longest prefix whose width is at most targetWidth, then rounds to the
    /// nearer character boundary. The upper midpoint (lo+hi+1)/2 keeps the loop moving when hi =
    /// lo+1. Suppose prefix widths are 0, 7, 14, 21 and the target is 11: the search settles on lo
    /// = 1, and since 11−7 = 4 &gt; 14−11 = 3 the result becomes 2. With a target of 10, 3 &gt; 4
    /// is false, so the result stays 1. The search relies on prefix widths never decreasing as the
    /// prefix grows.
    /// </summary>
    private int FindCharIndexForPixelWidth(string text, int targetWidth)
    {
        if (string.IsNullOrEmpty(text) || targetWidth <= 0)
            return 0;
        int lo = 0;
        int hi = text.Length;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            int width = MeasureTextWidth(text, mid);
            if (width <= targetWidth)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }
        if (lo < text.Length)
        {
            int before = MeasureTextWidth(text, lo);
            int after = MeasureTextWidth(text, lo + 1);
            if (targetWidth - before > after - targetWidth)
                lo++;
        }
        return lo;
    }

    /// <summary>
    /// Counts the rows ApplyFolding would emit, with no maxLines cap and without building hint
    /// lines or touching _hintLineOffsets. A collapsed fold's header counts as one row and its body
    /// rows count as none. A fold whose effective end does not pass its start falls through and is
    /// counted as an ordinary row, the same as ApplyFolding's "keep" case.
    /// </summary>
    private int CountAfterFolding(List<VisibleLine> lines)
    {
        if (Folding == null) return lines.Count;
        int emitted = 0;
        bool skippingBody = false;
        long skipEndOffset = -1;
        foreach (var line in lines)
        {
            // Body rows are skipped until the first row that starts at or after the fold's
            // effective end offset, and that row is processed normally.
            if (skippingBody && line.StartOffset >= skipEndOffset) skippingBody = false;
            if (skippingBody) continue;
            // Rows marked IsWrapped are never checked for a fold start, so only a row with
            // IsWrapped false can open a collapsed fold.
            if (!line.IsWrapped)
            {
                var fold = Folding.GetCollapsedFoldAtOffset(line.StartOffset);
                if (fold != null)
                {
                    long effEnd = Folding.GetEffectiveFoldEndOffset(fold);
                    if (effEnd > line.StartOffset)
                    {
                        emitted++;
                        skippingBody = true;
                        skipEndOffset = effEnd;
                        continue;
                    }
                }
            }
            emitted++;
        }
        return emitted;
    }

    /// <summary>
    /// Returns the input unchanged when there is no folding, and in that case _hintLineOffsets is
    /// not cleared. Otherwise each collapsed fold header is replaced by one row of text plus hint,
    /// the body rows are dropped, and output stops at maxLines rows. The start offset of every hint
    /// row is recorded for DrawFoldGuideLines.
    /// </summary>
    private IReadOnlyList<VisibleLine> ApplyFolding(IReadOnlyList<VisibleLine> lines, int maxLines)
    {
        if (Folding == null) return lines;
        _hintLineOffsets.Clear();
        var result = new List<VisibleLine>(maxLines);
        bool skippingBody = false;
        long skipEndOffset = -1;
        foreach (var line in lines)
        {
            // The cap is checked before the skip logic, so a fold body that would run past
            // maxLines is simply cut off.
            if (result.Count >= maxLines) break;
            if (skippingBody && line.StartOffset >= skipEndOffset) skippingBody = false;
            if (skippingBody) continue;
            if (!line.IsWrapped)
            {
                var fold = Folding.GetCollapsedFoldAtOffset(line.StartOffset);
                if (fold != null)
                {
                    long effEnd = Folding.GetEffectiveFoldEndOffset(fold);
                    if (effEnd <= line.StartOffset)
                    {
                        result.Add(line); // invalid → keep
                        continue;
                    }
                    // Trailing whitespace is removed before the hint is appended, and
                    // FoldHintStart marks where the hint begins. For example, "{   " trims to "{",
                    // the row text becomes "{  " followed by the hint, and FoldHintStart is 1 + 2
                    // = 3.
                    string trimmed = line.Text.TrimEnd();
                    // While a fold is not finalized, its hint carries a trailing "Parsing..."
                    // note.
                    string hint = fold.IsFinalized ? fold.Hint : fold.Hint + "  Parsing...";
                    result.Add(new VisibleLine
                    {
                        StartOffset = line.StartOffset,
                        LineNumber = line.LineNumber,
                        Text = trimmed + "  " + hint,
                        SubLineIndex = 0,
                        FoldHintStart = trimmed.Length + 2
                    });
                    _hintLineOffsets.Add(line.StartOffset);
                    skippingBody = true;
                    skipEndOffset = effEnd;
                    continue;
                }
            }
            result.Add(line);
        }
        return result;
    }

    /// <summary>
    /// Each depth moves the lane 4 px further left from the gutter's right edge, wrapping with the
    /// number of depth colours. With a gutter width of 60, depth 0 gives 56 and depth 1 gives 52. A
    /// depth equal to FoldDepthColors.Length gives 56 again.
    /// </summary>
    private int FoldLaneX(int depth) => _lineNumberAreaWidth - 4 - (depth % FoldDepthColors.Length) * 4;

    /// <summary>
    /// Draws a filled triangle centred two character widths left of indentX and halfway down the
    /// row. A collapsed fold points right and an expanded one points down. The half-size s is
    /// lineHeight/5 with a minimum of 3, so a 20 px row gives s = 4 and a triangle 8 px across.
    /// </summary>
    private void DrawFoldIndicator(Graphics g, int y, bool isCollapsed, int depth, int indentX)
    {
        Color c = GetFoldDepthColor(depth);
        int cx = indentX - _charWidth * 2;
        int cy = y + _lineHeight / 2;
        int s = Math.Max(3, _lineHeight / 5);
        using var brush = new SolidBrush(c);
        if (isCollapsed)
            g.FillPolygon(brush, new[] { new Point(cx - s, cy - s), new Point(cx - s, cy + s), new Point(cx + s, cy) });
        else
            g.FillPolygon(brush, new[] { new Point(cx - s, cy - s), new Point(cx + s, cy - s), new Point(cx, cy + s) });
    }

    #endregion

    #region Pinned Line

    /// <summary>
    /// Zero-based line number of the pinned line, or null when no line is pinned.
    /// </summary>
    public long? PinnedLine => _pinnedLineNumber;

    /// <summary>
    /// Does nothing when the value is unchanged. Otherwise the cached text is reset and reloaded
    /// for a new pin. On unpin, the first visible offset is clamped so it is not past
    /// GetBottomVisiblePageOffset. The view is then invalidated and PinnedLineChanged is raised.
    /// </summary>
    public void SetPinnedLine(long? lineNumber)
    {
        if (_pinnedLineNumber == lineNumber) return;
        _pinnedLineNumber = lineNumber;
        _pinnedLineText = null;
        if (lineNumber.HasValue) RefreshPinnedLineText();
        if (!lineNumber.HasValue && _document != null && _firstVisibleOffset > 0)
        {
            long maxOffset = GetBottomVisiblePageOffset();
            if (_firstVisibleOffset > maxOffset) _firstVisibleOffset = maxOffset;
        }
        InvalidateView();
        PinnedLineChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any exception from GetLineText leaves empty text, so the pinned row still shows its number
    /// and pin but no content.
    /// </summary>
    private void RefreshPinnedLineText()
    {
        if (_document == null || !_pinnedLineNumber.HasValue) return;
        try { _pinnedLineText = _document.GetLineText(_pinnedLineNumber.Value); }
        catch { _pinnedLineText = ""; }
    }

    /// <summary>
    /// Paints the pinned row at y: a faint full-width band, then a gutter with number and pin glyph
    /// when line numbers are shown, then the line text scrolled horizontally and clipped to the
    /// text area, and finally a 2 px rule under the row.
    /// </summary>
    private void DrawPinnedLine(Graphics g, Rectangle textArea, int y)
    {
        string text = _pinnedLineText ?? "";
        long lineNumber = _pinnedLineNumber ?? 0;

        var highlightBg = Color.FromArgb(30, _theme.SelectionBg);
        using (var bgBrush = new SolidBrush(highlightBg))
            g.FillRectangle(bgBrush, new Rectangle(0, y, ClientRectangle.Width - _vScrollBar.Width, _lineHeight));

        if (_showLineNumbers)
        {
            var pinBg = Color.FromArgb(60, _theme.SelectionBg);
            using (var pinBrush = new SolidBrush(pinBg))
                g.FillRectangle(pinBrush, new Rectangle(0, y, _lineNumberAreaWidth, _lineHeight));
            // The number's right edge leaves the line-number gap and, when folding is active, room
            // for the fold indicator lane.
            int numberRight = _lineNumberAreaWidth - LineNumberGap - (Folding != null ? FoldIndicatorWidth : 0);
            // The stored number is zero-based, so one is added for display.
            string numStr = (lineNumber + 1).ToString();
            int symbolLeft = Sc(4);
            TextRenderer.DrawText(g, numStr, Font, new Rectangle(symbolLeft, y, Math.Max(0, numberRight - symbolLeft), _lineHeight), _theme.LineNumberFg, TextFormatFlags.NoPadding | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pinFill = new SolidBrush(Color.FromArgb(220, _theme.BookmarkColor)))
            {
                int pinX = 5;
                int pinTop = y + 2;
                int pinBottom = y + _lineHeight - 2;
                int pinHeight = pinBottom - pinTop;
                // Pin geometry for a 20 px row: top y+2, bottom y+18, height 16, head radius
                // 16·2/7 = 4, half stem 2, head centre y+6, stem from y+10 with height max(2,
                // 18−10−4) = 4. The needle triangle then runs from y+14 down to the tip at y+18.
                int headRadius = Math.Max(2, pinHeight * 2 / 7);
                int halfStem = Math.Max(1, headRadius / 2);
                int headCenterY = pinTop + headRadius;
                int tipY = pinBottom;
                g.FillEllipse(pinFill, pinX - headRadius, headCenterY - headRadius, headRadius * 2, headRadius * 2);
                int stemTop = headCenterY + headRadius;
                int stemHeight = Math.Max(2, tipY - stemTop - headRadius);
                if (stemHeight > 0)
                    g.FillRectangle(pinFill, pinX - halfStem, stemTop, halfStem * 2, stemHeight);
                int needleTop = stemTop + stemHeight;
                if (needleTop < tipY)
                    g.FillPolygon(pinFill, new[] { new Point(pinX - headRadius / 2, needleTop), new Point(pinX + headRadius / 2, needleTop), new Point(pinX, tipY) });
                // Antialiasing is switched back off so later drawing on the same Graphics is not
                // smoothed.
                g.SmoothingMode = SmoothingMode.None;
            }
        }

        if (!string.IsNullOrEmpty(text))
        {
            int x = textArea.Left - _horizontalOffsetPixels;
            var clip = new Rectangle(textArea.Left, y, textArea.Width, _lineHeight);
            // The clip is saved and restored so the text cannot spill into the gutter or the
            // scrollbar and later drawing is unaffected.
            var oldClip = g.Clip;
            g.SetClip(clip);
            TextRenderer.DrawText(g, text, Font, new Point(x, y + (_lineHeight - Font.Height) / 2), _theme.Foreground, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            g.Clip = oldClip;
        }

        using (var border = new Pen(_theme.SelectionBg, 2))
            g.DrawLine(border, 0, y + _lineHeight, ClientRectangle.Width - _vScrollBar.Width, y + _lineHeight);
    }

    #endregion

    #region Column Guides

    /// <summary>
    /// Column guides use 1-based columns on a fixed character grid: x = origin +
    /// (Column−1)·charWidth. With an 8 px character width, column 81 sits 640 px right of the
    /// scrolled origin. Guides outside the text area are skipped. The guide being dragged is drawn
    /// solid, 2 px wide and more opaque, with a column label.
    /// </summary>
    private void DrawColumnGuides(Graphics g, Rectangle textArea)
    {
        if (_columnGuides.Count == 0 || _charWidth <= 0) return;
        int originX = textArea.Left - _horizontalOffsetPixels;
        var clip = g.Clip;
        g.SetClip(textArea);
        for (int i = 0; i < _columnGuides.Count; i++)
        {
            var guide = _columnGuides[i];
            int guideX = originX + (guide.Column - 1) * _charWidth;
            if (guideX < textArea.Left || guideX > textArea.Right) continue;
            bool isDragging = _draggingGuideIndex == i;
            float alpha = isDragging ? 220 : 160;
            float penWidth = isDragging ? 2f : 1f;
            var dash = isDragging ? DashStyle.Solid : DashStyle.Dash;
            using (var pen = new Pen(Color.FromArgb((int)alpha, guide.GetColor()), penWidth) { DashStyle = dash })
                g.DrawLine(pen, guideX, textArea.Top, guideX, textArea.Bottom);
            if (isDragging)
            {
                string label = $" col: {guide.Column} ";
                var font = Font;
                var textSize = TextRenderer.MeasureText(g, label, font);
                int labelW = textSize.Width + 2, labelH = textSize.Height + 2;
                int labelX = guideX + 4;
                // The label flips to the left of the guide when it would overflow the text area's
                // right edge.
                if (labelX + labelW > textArea.Right) labelX = guideX - labelW - 4;
                int labelY = textArea.Top + 4;
                var labelRect = new Rectangle(labelX, labelY, labelW, labelH);
                using (var bgBrush = new SolidBrush(Color.FromArgb(220, 50, 50, 50)))
                using (var textBrush = new SolidBrush(Color.White))
                using (var borderPen = new Pen(Color.FromArgb(180, guide.GetColor())))
                {
                    g.FillRectangle(bgBrush, labelRect);
                    g.DrawRectangle(borderPen, labelRect);
                    TextRenderer.DrawText(g, label, font, labelRect, Color.White, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
                }
            }
        }
        // Restores the clip that was replaced by the text area at the start.
        g.Clip = clip;
    }

    /// <summary>
    /// Returns the index of the guide nearest to mouseX that lies strictly within 5 px, or −1 when
    /// none does. On equal distances the earlier index wins because only a strictly smaller
    /// distance replaces it.
    /// </summary>
    private int HitTestColumnGuide(int mouseX)
    {
        if (_columnGuides.Count == 0 || _charWidth <= 0) return -1;
        var textArea = GetTextAreaBounds();
        int originX = textArea.Left - _horizontalOffsetPixels;
        int closestIndex = -1;
        int closestDist = 5;
        for (int i = 0; i < _columnGuides.Count; i++)
        {
            int guideX = originX + (_columnGuides[i].Column - 1) * _charWidth;
            int dist = Math.Abs(mouseX - guideX);
            if (dist < closestDist) { closestDist = dist; closestIndex = i; }
        }
        return closestIndex;
    }

    /// <summary>
    /// Draws dim vertical guides for folds overlapping the visible rows. Each guide sits at the
    /// pixel width of the fold start line's leading spaces and tabs. It runs from just below the
    /// header row down to the row of the fold's end offset, using the text-area edges when either
    /// row is off-screen. It is broken at the fold-hint rows recorded by ApplyFolding.
    /// </summary>
    private void DrawFoldGuideLines(Graphics g, Rectangle textArea)
    {
        if (Folding == null || _lastVisibleLines.Count == 0 || _charWidth <= 0) return;
        var visibleOffsetToY = new Dictionary<long, int>();
        int y = textArea.Top;
        // Wrapped sub-rows share a start offset, so only the first row's y is kept for each
        // offset. Row y values step by one line height from the top of the text area.
        foreach (var l in _lastVisibleLines) { if (!visibleOffsetToY.ContainsKey(l.StartOffset)) visibleOffsetToY[l.StartOffset] = y; y += _lineHeight; }
        if (visibleOffsetToY.Count == 0) return;
        var hintLineYs = new HashSet<int>();
        foreach (long off in _hintLineOffsets) if (visibleOffsetToY.TryGetValue(off, out int hy)) hintLineYs.Add(hy);
        long firstOffset = _lastVisibleLines[0].StartOffset;
        long lastOffset = _lastVisibleLines[^1].StartOffset;
        var guideFolds = Folding.GetGuideFoldsOverlappingOffsets(firstOffset, lastOffset);
        if (guideFolds.Count == 0) return;
        int originX = textArea.Left - _horizontalOffsetPixels;
        foreach (var fold in guideFolds)
        {
            string rawLine;
            // When the fold's header row is not on screen, its text is read from the document so
            // the indentation can still be measured.
            if (!visibleOffsetToY.TryGetValue(fold.StartOffset, out _))
                rawLine = _document?.ReadLineTextAt(fold.StartOffset) ?? "";
            else
                rawLine = _lastVisibleLines.FirstOrDefault(vl => vl.StartOffset == fold.StartOffset)?.Text ?? "";
            int indentCount = 0;
            foreach (char ch in rawLine) { if (ch == ' ' || ch == '\t') indentCount++; else break; }
            // Only leading spaces and tabs count toward the indent, and they are measured as a
            // prefix so tab widths are included.
            int guideX = originX + MeasureTextWidth(rawLine, indentCount);
            if (guideX < textArea.Left || guideX > textArea.Right) continue;
            int startY = visibleOffsetToY.TryGetValue(fold.StartOffset, out int sy) ? sy + _lineHeight : textArea.Top;
            int endY = visibleOffsetToY.TryGetValue(fold.EndOffset, out int ey) ? ey : textArea.Bottom;
            if (endY <= startY) continue;
            var guideColor = GetFoldDepthColor(fold.Depth);
            using var pen = new Pen(Color.FromArgb(70, guideColor), 1); // dim: visual guide only
            int segStart = startY;
            // Walks the rows between start and end. Each hint row closes the current segment and
            // the next segment starts one row below it.
            for (int curY = startY; curY < endY; curY += _lineHeight)
            {
                if (hintLineYs.Contains(curY))
                {
                    if (curY > segStart) g.DrawLine(pen, guideX, segStart, guideX, curY);
                    segStart = curY + _lineHeight;
                }
            }
            if (segStart < endY) g.DrawLine(pen, guideX, segStart, guideX, endY);
        }
    }

    #endregion

    #region Syntax Highlight

    /// <summary>
    /// Paints each token over the plain text in its theme colour, falling back to ForeColor for
    /// other kinds. Tokens with a negative offset or no length are skipped, and token ends are
    /// clipped to the text length. The x position comes from the layout's prefix width. Tokens left
    /// of the view are skipped, and the loop stops at the first token starting past the right edge,
    /// so tokens are expected in ascending offset order.
    /// </summary>
    private void DrawSyntaxTokens(Graphics g, Rectangle textArea, int y, string text, IReadOnlyList<SyntaxToken> tokens, LineLayoutCache layout)
    {
        if (string.IsNullOrEmpty(text) || tokens.Count == 0) return;
        foreach (var token in tokens)
        {
            if (token.CharOffset < 0 || token.Length <= 0) continue;
            int end = Math.Min(token.CharOffset + token.Length, text.Length);
            if (token.CharOffset >= end) continue;
            Color color = token.Kind switch
            {
                TokenKind.Key => _theme.SyntaxKey,
                TokenKind.StringValue => _theme.SyntaxString,
                TokenKind.NumberValue => _theme.SyntaxNumber,
                TokenKind.BoolValue => _theme.SyntaxBool,
                TokenKind.NullValue => _theme.SyntaxNull,
                TokenKind.Bracket => _theme.SyntaxBracket,
                TokenKind.Delimiter => _theme.SyntaxDelimiter,
                TokenKind.Keyword => _theme.SyntaxKeyword,
                TokenKind.Comment => _theme.SyntaxComment,
                TokenKind.Variable => _theme.SyntaxVariable,
                TokenKind.Operator => _theme.SyntaxOperator,
                TokenKind.Cmdlet => _theme.SyntaxCmdlet,
                _ => ForeColor
            };
            int prefixWidth = layout.MeasurePrefixWidth(token.CharOffset);
            int segWidth = layout.MeasureRangeWidth(token.CharOffset, end);
            if (segWidth <= 0) continue;
            int tokenX = layout.BaseX + prefixWidth;
            if (tokenX + segWidth < textArea.Left) continue;
            if (tokenX > textArea.Right) break;
            DrawTextWithTabs(g, layout, token.CharOffset, end, y, color, null, "DrawTextWithTabs.Syntax", TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix, false);
        }
    }

    #endregion

    #region Control Characters

    /// <summary>
    /// Marks tabs, spaces and carriage returns inside the visible character range, then the line
    /// feed. When no marker kind is enabled, or none of those characters is visible, only the
    /// line-feed marker is drawn. Plain runs between marked characters are measured as whole
    /// segments so that markerX follows the drawn text.
    /// </summary>
    private void DrawControlChars(Graphics g, Rectangle textArea, int y, string text, LineLayoutCache layout)
    {
        if (!ShowControlChars || (!ShowLf && string.IsNullOrEmpty(text))) return;
        EnsureControlCharMetrics(g);
        if (_controlCharFont == null) return;
        var ctrlColor = _theme.ControlCharColor;
        int viewLeft = layout.ViewLeft;
        int viewRight = layout.ViewRight;
        int baseX = layout.BaseX;
        var (firstVisibleChar, lastVisibleChar) = _charWidth > 0 && text.Length > 0
            ? layout.GetVisibleCharRange(_horizontalOffsetPixels, textArea.Width, 4, 8)
            : (0, text.Length);
        int startChar = Math.Max(0, firstVisibleChar);
        int endChar = Math.Min(text.Length, lastVisibleChar);
        bool anyControl = ShowTab || ShowSpace || ShowCr;
        if (!anyControl)
        {
            DrawLineFeedMarker(g, y, text, layout, ctrlColor);
            return;
        }
        bool hasVisibleControlChar = false;
        for (int i = startChar; i < endChar; i++)
        {
            char ch = text[i];
            if ((ch == '\r' && ShowCr) || (ch == '\t' && ShowTab) || (ch == ' ' && ShowSpace))
            {
                hasVisibleControlChar = true;
                break;
            }
        }
        if (!hasVisibleControlChar)
        {
            DrawLineFeedMarker(g, y, text, layout, ctrlColor);
            return;
        }
        // Tab stops are every _tabWidth·_spaceWidth pixels from baseX. With 4 and 8 that is 32 px:
        // a tab at 40 px from baseX ends at 64.
        int tabExpandPx = _tabWidth * _spaceWidth;
        int plainRunStart = startChar;
        int markerX = baseX + layout.MeasurePrefixWidth(startChar);
        for (int i = startChar; i < endChar; i++)
        {
            char ch = text[i];
            if (ch != '\t' && ch != '\r' && ch != ' ') continue;
            if (i > plainRunStart)
                markerX += layout.MeasurePlainSegment(plainRunStart, i);
            plainRunStart = i + 1;
            if (markerX > viewRight) break;
            if (ch == '\t')
            {
                int rel = markerX - baseX;
                int nextStop = baseX + (rel / tabExpandPx + 1) * tabExpandPx;
                // The arrow is drawn when the tab's span reaches into the view, even if it starts
                // left of it.
                if (ShowTab && markerX + (nextStop - markerX) > viewLeft)
                    TextRenderer.DrawText(g, "→", _controlCharFont, new Point(markerX, y), ctrlColor, TextFormatFlags.NoPadding);
                markerX = nextStop;
                continue;
            }
            int w = layout.MeasurePlainSegment(i, i + 1);
            // A character that measures 0 px still advances by one character width.
            if (w <= 0) w = _charWidth;
            string? symbol = ch == '\r' && ShowCr ? "↩" : (ch == ' ' && ShowSpace ? "·" : null);
            if (symbol != null && markerX + w > viewLeft)
            {
                // The symbol is right-aligned in the character's cell but never starts left of the
                // cell.
                int symLeft = Math.Max(markerX, markerX + w - _controlCharSymbolWidth);
                TextRenderer.DrawText(g, symbol, _controlCharFont, new Point(symLeft, y), ctrlColor, TextFormatFlags.NoPadding);
            }
            markerX += w;
        }
        DrawLineFeedMarker(g, y, text, layout, ctrlColor);
    }

    /// <summary>
    /// Places the line-feed symbol at the end of the line's text, or at the base x for an empty
    /// line. It is drawn only when the whole symbol fits inside the view horizontally.
    /// </summary>
    private void DrawLineFeedMarker(Graphics g, int y, string text, LineLayoutCache layout, Color ctrlColor)
    {
        if (!ShowLf || _controlCharFont == null) return;
        int lfX = text.Length == 0 ? layout.BaseX : layout.EndX;
        int symbolW = Math.Max(1, _controlCharSymbolWidth);
        if (lfX < layout.ViewLeft || lfX + symbolW > layout.ViewRight) return;
        TextRenderer.DrawText(g, "↵", _controlCharFont, new Point(lfX, y), ctrlColor, TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Rebuilds the marker font at 75% of the view font when it is missing or marked dirty,
    /// disposing the old one first. The arrow's measured width is then used to align every marker
    /// symbol.
    /// </summary>
    private void EnsureControlCharMetrics(Graphics g)
    {
        if (!_controlCharMetricsDirty && _controlCharFont != null) return;
        _controlCharFont?.Dispose();
        _controlCharFont = new Font(Font.FontFamily, Font.Size * 0.75f);
        _controlCharSymbolWidth = TextRenderer.MeasureText(g, "→", _controlCharFont, new Size(int.MaxValue, _lineHeight), TextFormatFlags.NoPadding).Width;
        _controlCharMetricsDirty = false;
    }

    /// <summary>
    /// Only sets the flag, so the font and width are rebuilt on the next draw that needs them.
    /// </summary>
    private void InvalidateControlCharMetrics() => _controlCharMetricsDirty = true;

    #endregion

    // ----- Header -----

    private void DrawHeader(Graphics g)
    {
        // Fills a bar below TopPadding, HeaderHeight tall, with a separator line at its bottom. It
        // shows DisplayFilePath when set, otherwise the document's path, at 85% font size with an
        // end ellipsis. With no document it shows localized placeholder text in the ruler colour.
        if (!ShowHeader) return;
        int h = HeaderHeight;
        var bar = new Rectangle(0, TopPadding, ClientRectangle.Width - _vScrollBar.Width, h);
        using (var bg = new SolidBrush(_theme.HeaderFooterBg))
            g.FillRectangle(bg, bar);
        using (var sep = new Pen(_theme.LineNumberBg))
            g.DrawLine(sep, 0, bar.Bottom - 1, bar.Right, bar.Bottom - 1);
        using var font = new Font(Font.FontFamily, Font.Size * 0.85f);
        string name = _document == null ? Lang.T("Header.NoFile") : (DisplayFilePath ?? _document.FilePath);
        Color fg = _document != null ? _theme.HeaderFooterFg : _theme.RulerFg;
        TextRenderer.DrawText(g, name, font, new Rectangle(bar.Left + 4, bar.Top, bar.Width - 8, bar.Height), fg, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
