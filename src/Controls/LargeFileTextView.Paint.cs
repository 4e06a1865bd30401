/*
 * Handles vi-style keys and paints the text view. OnPaint clears the control and draws the
 * background, header and ruler. It then refreshes the viewport snapshot and draws an optional
 * pinned line, followed by each cached visible line through DrawOneVisibleLine. It finishes with
 * guides, the footer, scroll-bar markers and the minimap. DrawOneVisibleLine paints in a fixed
 * order so that later layers cover earlier ones: fills, selection, line numbers, text, syntax
 * tokens, fold hint, control characters, underline and caret. Lines over 16000 characters are cut
 * to a visible slice, with selection columns and the horizontal offset adjusted while drawing and
 * restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LargeFileEditor.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Models;

namespace LargeFileViewer.Controls;

public partial class LargeFileTextView
{
    /// <summary>
    /// Raised after Esc clears the vi buffers, so a listener can refresh whatever shows vi status.
    /// </summary>
    public event EventHandler? ViStatusChanged;
    /// <summary>
    /// Raised by ExecuteViSearch with the pattern and direction; the handler performs the actual
    /// search.
    /// </summary>
    public event EventHandler<ViSearchEventArgs>? ViSearchRequested;
    public event EventHandler<bool>? ViNextSearchRequested;

    /// <summary>
    /// Returns true when the key was consumed, with e.Handled set. False lets the caller process
    /// the key further. While colon or search mode is active, only Esc is taken here and every
    /// other key passes through.
    /// </summary>
    private bool HandleViKeyDown(KeyEventArgs e)
    {
        // 冒号/搜索模式:仅处理 Esc 退出
        if (_viColonMode || _viSearchMode)
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Esc leaves both modes and empties all three buffers together, so no partial
                // command is carried back into normal mode.
                _viColonMode = false;
                _viSearchMode = false;
                _viColonBuf = "";
                _viSearchBuf = "";
                _viCmdBuf = "";
                ViStatusChanged?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return true;
            }
            // 这里不消费其它键盘事件
            return false;
        }

        if (e.KeyCode == Keys.Escape)
        {
            // In normal mode Esc only discards what is pending in _viCmdBuf and still notifies
            // status listeners.
            _viCmdBuf = "";
            ViStatusChanged?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return true;
        }

        // Ctrl+F / Ctrl+B —— 整页翻动
        if (e.Control && e.KeyCode == Keys.F)
        {
            // One page forward; Ctrl+B below is the same call with -1 for one page back.
            ScrollPage(1, 0);
            e.Handled = true;
            return true;
        }
        if (e.Control && e.KeyCode == Keys.B)
        {
            ScrollPage(-1, 0);
            e.Handled = true;
            return true;
        }
        // Ctrl+D/U —— 半页
        if (e.Control && e.KeyCode == Keys.D)
        {
            // Integer division halves the view. With 25 visible lines, Ctrl+D scrolls 12 lines.
            // Ctrl+U computes -25 / 2, which truncates toward zero to -12, so both directions move
            // the same distance.
            ScrollLines(VisibleLineCount / 2);
            e.Handled = true;
            return true;
        }
        if (e.Control && e.KeyCode == Keys.U)
        {
            ScrollLines(-VisibleLineCount / 2);
            e.Handled = true;
            return true;
        }

        return false;
    }

    // 冒号命令:`:123` / `:q`
    private void ExecuteViColon(string cmd)
    {
        // Trimming lets ": 42 " work like ":42". An empty command after trimming does nothing.
        cmd = cmd.Trim();
        if (string.IsNullOrEmpty(cmd)) return;
        // A number is read as a 1-based line, so ":123" calls GoToLine(122) with a 0-based index.
        if (long.TryParse(cmd, out long lineNo))
        {
            GoToLine(lineNo - 1);
            return;
        }
        // :q / :q! 关闭所在窗体
        if (cmd == "q" || cmd == "q!")
        {
            // Closes the containing form if there is one; "q!" behaves exactly like "q". Any other
            // text falls through and is ignored.
            FindForm()?.Close();
            return;
        }
    }

    // 搜索命令 /pattern 或 ?pattern
    private void ExecuteViSearch(string pattern, bool forward)
    {
        // An empty pattern raises no event, so submitting "/" alone does nothing.
        if (string.IsNullOrEmpty(pattern)) return;
        ViSearchRequested?.Invoke(this, new ViSearchEventArgs(pattern, forward));
    }

    // n/N:跳转到本次 Find 的下一个匹配
    private void JumpToNextSearchHit(bool forward)
    {
        // With no recorded hits, n and N do nothing.
        if (_searchHitOffsets.Count == 0) return;
        long target;
        if (forward)
        {
            // Takes the first hit, in list order, whose offset lies after the first visible
            // offset. If none does, the search wraps to the first hit in the list.
            target = _searchHitOffsets.FirstOrDefault(o => o > _firstVisibleOffset, _searchHitOffsets[0]);
            ScrollToFileOffset(target, false, null, false, true, null, true);
        }
        else
        {
            // Mirror of the forward case: the last hit before the first visible offset, wrapping
            // to the last hit in the list.
            target = _searchHitOffsets.LastOrDefault(o => o < _firstVisibleOffset, _searchHitOffsets[^1]);
            ScrollToFileOffset(target, false, null, false, true, null, true);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The timestamp is taken only when Paint trace logging is on. Otherwise paintStarted stays
        // 0 and every LogPaintMetricIfNeeded call returns immediately.
        var paintLog = GalvomexLog.IsEnabled(GalvomexLogCategory.Paint, GalvomexLogLevel.Trace);
        long paintStarted = paintLog ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        base.OnPaint(e);
        
        var g = e.Graphics;
        // The whole client area is cleared before any layer, so nothing from the previous frame
        // survives.
        g.Clear(BackColor);

        var textArea = GetTextAreaBounds();

        DrawBackground(g, textArea);
        DrawHeader(g);
        DrawRuler(g, textArea);

        // Without an open document, only the placeholder and an empty footer are drawn, and the
        // frame is logged under the "placeholder" phase.
        if (_document == null || _document.IsDisposed)
        {
            DrawPlaceholder(g, textArea);
            DrawFooter(g, null, 0);
            LogPaintMetricIfNeeded(paintLog, paintStarted, "placeholder");
            return;
        }

        int visibleCount = VisibleLineCount;
        // When no line fits, painting stops after the header and ruler, and no footer is drawn.
        if (visibleCount <= 0)
        {
            LogPaintMetricIfNeeded(paintLog, paintStarted, "no-visible-lines");
            return;
        }

        // Captured before EnsureViewportSnapshot so a change in the first visible line can be
        // detected. Scroll bars are updated only on such a change, and not while a scroll-bar
        // update, scroll handling or a thumb drag is already under way.
        long approxFirstBeforeEnsure = _approxFirstVisibleLine;
        EnsureViewportSnapshot();
        // 只在首行变化时才更新滚动条
        if (!_updatingScrollBar && !_isHandlingScroll && !_thumbDragging
            && _approxFirstVisibleLine != approxFirstBeforeEnsure)
            UpdateScrollBars();

        EnsureContentMetrics(g, textArea);

        int y = textArea.Top;

        // The pinned line takes one line height plus 2 pixels at the top. With a 16 px line
        // height, the first cached line then starts 18 px below textArea.Top. Its text is
        // refreshed on every paint.
        if (_pinnedLineNumber.HasValue && _document != null)
        {
            RefreshPinnedLineText();
            DrawPinnedLine(g, textArea, y);
            y += _lineHeight + 2;
        }

        // The loop index is passed as lineIndex. It serves as the numbering fallback and is
        // compared with the hovered line-number row.
        for (int i = 0; i < _lastVisibleLines.Count; i++)
        {
            DrawOneVisibleLine(g, textArea, y, _lastVisibleLines[i], i);
            y += _lineHeight;
        }

        // Fold guides are drawn after all lines so they appear over the text.
        if (Folding != null)
            DrawFoldGuideLines(g, textArea);

        DrawColumnGuides(g, textArea);
        DrawFooter(g, _document, GetStatusLine());
        DrawScrollBarMarkers(g);
        if (ShowMinimap) DrawMinimap(g);

        LogPaintMetricIfNeeded(paintLog, paintStarted, "normal", _lastVisibleLines.Count);
    }

    /// <summary>
    /// Logs the elapsed milliseconds for OnPaint, together with 80, the phase, the line count and
    /// the wrap, CSV, minimap and horizontal-offset settings. It does nothing when logging is
    /// disabled.
    /// </summary>
    private void LogPaintMetricIfNeeded(bool enabled, long startTicks, string phase, int lines = 0)
    {
        if (!enabled) return;
        GalvomexLog.Metric(GalvomexLogCategory.Paint, "OnPaint",
            LogTicksToMs(System.Diagnostics.Stopwatch.GetTimestamp() - startTicks),
            "ms",
            80,
            LogField.Safe("phase", phase),
            LogField.Safe("lines", lines),
            LogField.Safe("wrap", _wrapEngine.Mode),
            LogField.Safe("csv", _columnViewEnabled),
            LogField.Safe("minimap", ShowMinimap),
            LogField.Safe("horizontalOffset", _horizontalOffsetPixels));
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. With a Frequency of 10,000,000, 25,000 ticks gives
    /// 2.5 ms.
    /// </summary>
    private static double LogTicksToMs(long ticks) => ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    // 单行绘制：行号缺失时按 _approxFirstVisibleLine + 索引推算
    private void DrawOneVisibleLine(
        Graphics g,
        Rectangle textArea,
        int y,
        LargeFileEditor.Core.VisibleLine line,
        int lineIndex)
    {
        long lineNumber = line.LineNumber ?? (_approxFirstVisibleLine + lineIndex);
        string text = line.Text ?? string.Empty;
        int baseX = textArea.Left - _horizontalOffsetPixels;
        // Saved because the large-line path sets _horizontalOffsetPixels to 0. It is put back
        // before control characters are drawn and before the CSV early return.
        int savedHorizontalOffset = _horizontalOffsetPixels;
        bool largeLineWindowed = false;
        int windowStart = 0;
        // For very long lines, the full line is laid out once only to find the on-screen character
        // range. If that range comes back empty, the window starts at startIndex and spans at
        // least 16 characters, or one screen width of average characters. For example, 800 px at 8
        // px per character gives 100, capped at the text length. From then on, the slice is drawn
        // from textArea.Left with no horizontal offset.
        if (text.Length > 16000 && _charWidth > 0)
        {
            LineLayoutCache fullLayout = new(this, text, baseX, textArea.Left, textArea.Right, null);
            (int startIndex, int endIndex) = fullLayout.GetVisibleCharRange(_horizontalOffsetPixels, textArea.Width, 2, 8);
            if (endIndex <= startIndex)
                endIndex = Math.Min(text.Length, startIndex + Math.Max(16, textArea.Width / Math.Max(1, _charWidth)));
            text = text[startIndex..endIndex];
            windowStart = startIndex;
            _horizontalOffsetPixels = 0;
            largeLineWindowed = true;
            baseX = textArea.Left;
        }
        // Windowed slices are laid out without a seed. Other lines reuse the one returned by
        // GetOrCreateLineLayoutSeed for this line and text.
        LineLayoutSeed? layoutSeed = largeLineWindowed ? null : GetOrCreateLineLayoutSeed(line, text);
        LineLayoutCache layout = new(this, text, baseX, textArea.Left, textArea.Right, layoutSeed);
        // The current line is the selection start line. Only that line receives the current-line
        // fill, the underline and the caret.
        bool isSelectedLine = _selectionStartLine.HasValue && lineNumber == _selectionStartLine.Value;

        // ── LogLevel 匹配 ──
        Color? logBg = null;
        Color logFg = ForeColor;
        LogLevelRule? matchedLogLevel = null;
        var matchedInlineRules = new List<LogLevelRule>();

        // The first matching full-line rule supplies the foreground colour and, if it has one, the
        // background; later full-line rules are skipped. Every matching inline rule is collected.
        // A full-line match replaces an earlier inline rule as matchedLogLevel, but an inline
        // match never replaces an existing one.
        if (_logLevelRules.Count > 0 && !string.IsNullOrEmpty(text))
        {
            bool fullLineMatched = false;
            foreach (var rule in _logLevelRules)
            {
                if (fullLineMatched && rule.FullLine) continue;
                if (rule.IsMatch(text))
                {
                    if (rule.FullLine)
                    {
                        matchedLogLevel = rule;
                        if (rule.GetBackColor() is Color bc) logBg = rule.GetBackColor();
                        logFg = rule.GetForeColor();
                        fullLineMatched = true;
                    }
                    else
                    {
                        matchedInlineRules.Add(rule);
                        if (matchedLogLevel == null) matchedLogLevel = rule;
                    }
                }
            }
        }

        // These fills span the whole client width, including the line-number area. Order matters:
        // the long-line fill covers the log background, and the current-line fill covers both.
        if (logBg.HasValue)
        {
            using var brush = new SolidBrush(logBg.Value);
            g.FillRectangle(brush, new Rectangle(0, y, ClientRectangle.Width, _lineHeight));
        }

        // A LongLineHighlightChars of 0 or less turns this highlight off.
        if (LongLineHighlightChars > 0 && text.Length > LongLineHighlightChars)
        {
            using var brush = new SolidBrush(LongLineHighlightColor);
            g.FillRectangle(brush, new Rectangle(0, y, ClientRectangle.Width, _lineHeight));
        }

        // Current line highlight
        if (isSelectedLine)
        {
            using var brush = new SolidBrush(_theme.CurrentLineBg);
            g.FillRectangle(brush, new Rectangle(0, y, ClientRectangle.Width, _lineHeight));
        }

        // The selection is drawn unless column view is on with a cell selection active. Columns
        // are shifted into slice coordinates: with windowStart 20000, column 20010 becomes 10. The
        // finally block restores the stored selection even if drawing throws.
        if (!_columnViewEnabled || _csvSelStartCell < 0)
        {
            _selectionStartCol -= windowStart;
            _selectionEndCol -= windowStart;
            try
            {
                DrawSelectionHighlight(g, textArea, y, lineNumber, text, line, layout);
            }
            finally
            {
                _selectionStartCol += windowStart;
                _selectionEndCol += windowStart;
            }
        }

        // Draw line number area
        if (_showLineNumbers)
        {
            // 行号区背景
            if (isSelectedLine)
            {
                // The selected line's number cell uses the current-line colour. A hovered row
                // instead gets the line-number colour at alpha 40.
                using var numBg = new SolidBrush(_theme.CurrentLineBg);
                g.FillRectangle(numBg, new Rectangle(0, y, _lineNumberAreaWidth, _lineHeight));
            }
            else if (_lineNumHoverIndex == lineIndex)
            {
                using var hoverBrush = new SolidBrush(Color.FromArgb(40, _theme.LineNumberFg));
                g.FillRectangle(hoverBrush, new Rectangle(0, y, _lineNumberAreaWidth, _lineHeight));
            }

            // 行号文字（右对齐）
            int numAreaW = _lineNumberAreaWidth - LineNumberGap
                         - (Folding != null ? FoldIndicatorWidth : 0);
            // Numbers are right-aligned within the area, minus the gap and, when folding is on,
            // the fold indicator width. A scaled 4 px pad sits on the left.
            int numPad   = Sc(4);
            var numRect  = new Rectangle(numPad, y, Math.Max(0, numAreaW - numPad), _lineHeight);
            // Wrapped continuation pieces show no number. A line without a known number shows "-".
            // Known numbers are shown 1-based.
            string lineNumText = line.IsWrapped
                ? string.Empty
                : (line.LineNumber.HasValue ? (line.LineNumber.Value + 1).ToString() : "-");
            // In tail mode, lines that start at or after _tailNewLinesFromOffset get the new-line
            // colour. A negative offset disables this.
            Color lineNumColor = TailHighlightNewLines &&
                _tailNewLinesFromOffset >= 0 &&
                line.StartOffset >= _tailNewLinesFromOffset
                ? TailNewLineColor
                : _theme.LineNumberFg;
            TextRenderer.DrawText(g, lineNumText, Font, numRect, lineNumColor,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // 书签色条（4px 宽）
            if (_bookmarks.ContainsKey(line.StartOffset))
            {
                // Bookmarks are keyed by line start offset. A 4 px bar is painted at the left
                // edge, over the number background.
                using var bm = new SolidBrush(_theme.BookmarkColor);
                g.FillRectangle(bm, new Rectangle(0, y, 4, _lineHeight));
            }

            // 折叠箭头
            if (Folding != null && !line.IsWrapped)
            {
                // The arrow is shown only on the first piece of a line where a fold begins, and
                // only if such a fold exists.
                var fold = Folding.GetFoldStartingAtOffset(line.StartOffset);
                if (fold != null)
                {
                    // 获取 fold 起始行缩进字符数（空格/Tab）
                    int indentLen = 0;
                    // Counts leading spaces and tabs so the arrow sits at the indentation. For
                    // "\t\tif" the count is 2, and the arrow x is the width of the two tabs from
                    // BaseX.
                    if (text != null)
                        foreach (char c in text)
                        {
                            if (c != ' ' && c != '\t') break;
                            indentLen++;
                        }

                    int arrowX = layout.BaseX + layout.MeasurePrefixWidth(indentLen);
                    DrawFoldIndicator(g, y, fold.IsCollapsed, fold.Depth, arrowX);
                }
            }
        }


        // Draw text with tab expansion
        if (!string.IsNullOrEmpty(text))
        {
            // Clips to this row of the text area so horizontally scrolled text cannot paint into
            // the line-number area. The old clip is restored in finally.
            var clipArea = new Rectangle(textArea.Left, y, textArea.Width, _lineHeight);
            var oldClip  = g.Clip;
            g.SetClip(clipArea);
            try
            {
                IReadOnlyList<HighlightMatch> highlightMatches;
                if (_columnViewEnabled)
                {
                    // During a thumb drag with widths already computed, column widths and display
                    // widths are left as they are rather than recalculated.
                    bool csvLayoutPaused = _thumbDragging && _columnWidths != null;
                    if (_columnWidthsDirty || _columnWidths == null)
                    {
                        if (!csvLayoutPaused) { _columnWidths = CalcColumnWidths(g); _columnWidthsDirty = false; }
                    }
                    if (!_thumbDragging) UpdateCsvDisplayWidths(g, text);
                    // Cells and their highlight overlay are drawn only once some column widths
                    // exist. Otherwise the line falls through to plain text drawing.
                    if ((_columnWidths?.Length ?? 0) > 0)
                    {
                        DrawColumnCells(g, textArea, y, text, lineNumber, line.StartOffset);
                        var columnHighlights = _highlightManager.GetMatchRanges(text);
                        if (columnHighlights.Count > 0)
                            DrawHighlightOverlay(g, textArea, y, text, columnHighlights);
                        // The clip is restored here as well as in finally, and the horizontal
                        // offset is restored here. The early return skips syntax colouring, the
                        // fold hint, control characters, the underline and the caret for CSV lines.
                        g.Clip = oldClip;
                        _horizontalOffsetPixels = savedHorizontalOffset;
                        return;
                    }
                }
                // 获取高亮匹配范围
                highlightMatches = _highlightManager.GetMatchRanges(text);

                // Limits the following draws to the characters actually on screen, including the
                // margins passed to GetVisibleCharRange.
                var (visStart, visEnd) = layout.GetVisibleCharRange(_horizontalOffsetPixels, textArea.Width, 4, 8);

                // LogLevel 规则已匹配时，逐段绘制支持层叠渲染
                if (matchedInlineRules.Count > 0)
                {
                    // A base pass draws the whole visible range in logFg. Inline rule segments and
                    // search highlights are then painted over it.
                    DrawTextWithTabs(g, layout, visStart, visEnd, y, logFg, null, "DrawTextWithTabs.Inline",
                        TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix, false);
                    // 收集所有内联规则的匹配范围
                    var segments = new List<(int Start, int End, Color Fg, Color? Bg)>();
                    // Each rule's match ranges come as start and length, and are stored as
                    // half-open start and end with that rule's colours.
                    foreach (var rule in matchedInlineRules)
                    {
                        Color fg = rule.GetForeColor();
                        Color? bg = rule.GetBackColor();
                        foreach (var (s, l) in rule.GetMatchRanges(text))
                            segments.Add((s, s + l, fg, bg));
                    }
                    // 按起始位置排序，覆盖绘制
                    segments.Sort((a, b) => a.Start.CompareTo(b.Start));
                    // With segments sorted by start, any segment beginning before the previous end
                    // is skipped, so the earlier one wins an overlap. For [5,15) and [10,20), only
                    // [5,15) is drawn.
                    int lastEnd2 = -1;
                    foreach (var (segStart, segEnd, segFg, segBg) in segments)
                    {
                        if (segStart < lastEnd2) continue; // 已被覆盖
                        int e = Math.Min(segEnd, text.Length);
                        if (e <= segStart) continue;
                        // Off-screen segments still advance lastEnd2, so they keep blocking later
                        // segments that overlap them.
                        if (e <= visStart || segStart >= visEnd)
                        {
                            lastEnd2 = e;
                            continue;
                        }
                        int drawStart = Math.Max(segStart, visStart);
                        int drawEnd = Math.Min(e, visEnd);
                        if (drawEnd <= drawStart)
                        {
                            lastEnd2 = e;
                            continue;
                        }
                        DrawTextWithTabs(g, layout, drawStart, drawEnd, y, segFg, segBg, "DrawTextWithTabs.Inline",
                            TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix, false);
                        lastEnd2 = e;
                    }
                    // 搜索高亮叠加在内联规则之上
                    foreach (var match in highlightMatches)
                    {
                        // Each match is clipped to the text length and the visible range. Yellow
                        // is used when a match has no background of its own.
                        int matchLen = Math.Min(match.Length, text.Length - match.StartIndex);
                        if (matchLen <= 0) continue;
                        int hlStart = Math.Max(match.StartIndex, visStart);
                        int hlEnd = Math.Min(match.StartIndex + matchLen, visEnd);
                        if (hlEnd <= hlStart) continue;
                        DrawTextWithTabs(g, layout, hlStart, hlEnd, y, match.ForeColor, match.BackColor ?? Color.Yellow, "DrawTextWithTabs.Highlight",
                            TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPrefix, false);
                    }
                }
                else if (highlightMatches.Count > 0)
                {
                    // 绘制搜索/关键字高亮
                    DrawHighlightedLine(g, textArea, y, text, highlightMatches, layout, visStart, visEnd, logFg);
                }
                else
                {
                    // 无高亮：按默认前景色绘制
                    var defaultColor = (logFg != ForeColor) ? logFg : this.ForeColor;
                    DrawTextWithTabs(g, layout, visStart, visEnd, y, defaultColor, null, "DrawTextWithTabs.Normal",
                        TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix, false);
                }
            }
            finally
            {
                // The clip is restored even if drawing throws.
                g.Clip = oldClip;
            }
        }


        // 语法高亮覆盖（列视图下不处理）
        if (SyntaxHighlightEnabled && !string.IsNullOrEmpty(SyntaxLanguage)
            && !_columnViewEnabled)
        {
            // Tokens are drawn over the already painted text within the same row clip. This is
            // skipped in column view.
            var syntaxTokens = Core.Folding.SyntaxHighlighter.TokenizeLine(text, SyntaxLanguage, lineNumber);
            if (syntaxTokens.Count > 0)
            {
                var clipArea2 = new Rectangle(textArea.Left, y, textArea.Width, _lineHeight);
                var oldClip2  = g.Clip;
                g.SetClip(clipArea2);
                DrawSyntaxTokens(g, textArea, y, text, syntaxTokens, layout);
                g.Clip = oldClip2;
            }
        }

        // Draw fold hint (折叠隐藏文本提示)
        if (!largeLineWindowed && line.FoldHintStart >= 0)
        {
            // Skipped for windowed lines, since FoldHintStart indexes the full text. From the hint
            // position, the row is refilled with the log background or BackColor to hide the text
            // already drawn there. The hidden text is then drawn in italics in the line-number
            // colour, with an ellipsis if it is cut off.
            string fullText = text ?? string.Empty;
            if (line.FoldHintStart < fullText.Length)
            {
                // MeasureTextWidth returns the pixel width of the first FoldHintStart characters,
                // using the cache below.
                int hintX = baseX + MeasureTextWidth(fullText, line.FoldHintStart);
                if (hintX < textArea.Right)
                {
                    int fillX = Math.Max(hintX, textArea.Left);
                    int fillW = textArea.Right - fillX;
                    if (fillW > 0)
                    {
                        using var bgBrush = new SolidBrush(logBg ?? BackColor);
                        g.FillRectangle(bgBrush, new Rectangle(fillX, y, fillW, _lineHeight));
                        using var hintFont = new Font(Font, FontStyle.Italic);
                        string hintText = fullText[line.FoldHintStart..];
                        var hintRect = new Rectangle(hintX, y, textArea.Right - hintX, _lineHeight);
                        var hintClip = new Rectangle(textArea.Left, y, textArea.Width, _lineHeight);
                        var oldHintClip = g.Clip;
                        g.SetClip(hintClip);
                        TextRenderer.DrawText(g, hintText, hintFont, hintRect, _theme.LineNumberFg,
                            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                        g.Clip = oldHintClip;
                    }
                }
            }
        }

        // 将水平偏移还原（大行窗口化时已临时置零）
        _horizontalOffsetPixels = savedHorizontalOffset;

        // Control characters — 裁剪到文本区
        if (ShowControlChars)
        {
            // For windowed lines the offset is set to 0 again, because it was restored just above.
            // It is restored once more after drawing.
            var ctlClip = new Rectangle(textArea.Left, y, textArea.Width, _lineHeight);
            var oldCtlClip = g.Clip;
            g.SetClip(ctlClip);
            if (largeLineWindowed)
            {
                _horizontalOffsetPixels = 0;
                DrawControlChars(g, textArea, y, text, layout);
                _horizontalOffsetPixels = savedHorizontalOffset;
            }
            else
            {
                DrawControlChars(g, textArea, y, text, layout);
            }
            g.Clip = oldCtlClip;
        }

        // 当前行下划线
        if (isSelectedLine)
        {
            // The underline sits on the bottom pixel row of the line.
            using var pen = new Pen(_theme.UnderlineColor, 1);
            g.DrawLine(pen, textArea.Left, y + _lineHeight - 1, textArea.Right, y + _lineHeight - 1);
        }

        // Caret
        if (_caretVisible && isSelectedLine &&
            _selectionStartLine == _selectionEndLine && _selectionStartCol == _selectionEndCol)
        {
            int caretX;
            bool inView = true;
            // In wrap mode, the visible pieces of the caret's line are joined and re-split to find
            // which piece holds the column. The <= test assigns a boundary column to the earlier
            // piece. With two 10-character pieces, column 10 belongs to piece 0 and column 11 to
            // piece 1. The caret is drawn only on that piece, at the column minus the preceding
            // pieces' lengths.
            if (_wrapEngine.Mode != Core.WrapMode.NoWrap && _selectionStartLine is long iLine)
            {
                var allLogicalLines = _lastVisibleLines.Where(l => l.LineNumber.GetValueOrDefault(-1) == _selectionStartLine.Value).Select(l => l.Text);
                string[] pieces = _wrapEngine.Split(string.Concat(allLogicalLines));
                
                int iTargetPiece = 0;
                int iSum = 0;
                for (int j = 0; j < pieces.Length; j++)
                {
                    if (_selectionStartCol <= iSum + pieces[j].Length)
                    {
                        iTargetPiece = j;
                        break;
                    }
                    iSum += pieces[j].Length;
                }

                inView = line.SubLineIndex == iTargetPiece;

                if (inView)
                {
                    int iPrefixWidth = 0;
                    for(int j = 0; j < line.SubLineIndex; j++) if(j < pieces.Length) iPrefixWidth += pieces[j].Length;
                    int iVisCol = Math.Max(0, _selectionStartCol - iPrefixWidth);
                    caretX = layout.BaseX + layout.MeasurePrefixWidth(Math.Min(iVisCol, text.Length));
                    using var caretPen = new Pen(_theme.CaretColor, 2);
                    g.DrawLine(caretPen, caretX, y + 1, caretX, y + _lineHeight - 2);
                }
            }
            else if (!largeLineWindowed || (_selectionStartCol >= windowStart && _selectionStartCol - windowStart <= text.Length))
            {
                // Outside wrap mode, a windowed line shows the caret only when its column falls
                // inside the slice, measured from the slice start.
                caretX = layout.BaseX + layout.MeasurePrefixWidth(_selectionStartCol - windowStart);
                using var caretPen = new Pen(_theme.CaretColor, 2);
                g.DrawLine(caretPen, caretX, y + 1, caretX, y + _lineHeight - 2);
            }
        }
    }

    /// <summary>
    /// Orders the selection ends so that start comes first, then skips lines outside the range.
    /// Full-line, rectangular, single-line, first, last and middle lines each take a different
    /// shape. The row clip is restored on every return path.
    /// </summary>
    private void DrawSelectionHighlight(Graphics g, Rectangle textArea, int y, long lineNumber, string text, LargeFileEditor.Core.VisibleLine line, LineLayoutCache layout)
    {
        if (!_selectionStartLine.HasValue || !_selectionEndLine.HasValue) return;

        long startLine, endLine;
        int startCol, endCol;
        if (_selectionStartLine.Value < _selectionEndLine.Value ||
            (_selectionStartLine.Value == _selectionEndLine.Value && _selectionStartCol <= _selectionEndCol))
        {
            startLine = _selectionStartLine.Value;
            startCol = _selectionStartCol;
            endLine = _selectionEndLine.Value;
            endCol = _selectionEndCol;
        }
        else
        {
            startLine = _selectionEndLine.Value;
            startCol = _selectionEndCol;
            endLine = _selectionStartLine.Value;
            endCol = _selectionStartCol;
        }

        if (lineNumber < startLine || lineNumber > endLine) return;

        // 折行模式兄弟分段偏移补偿
        int pieceOffset = 0;
        // Sums the lengths of earlier visible pieces of the same logical line to turn logical
        // columns into piece-local ones. On a third piece after two 80-character pieces, the
        // offset is 160.
        foreach (var l in _lastVisibleLines)
        {
            if (l.LineNumber.GetValueOrDefault(-1) == lineNumber && l.SubLineIndex < line.SubLineIndex)
                pieceOffset += l.Text.Length;
        }

        using var brush = new SolidBrush(_theme.SelectionBg);
        var oldClip = g.Clip;
        g.SetClip(new Rectangle(textArea.Left, y, textArea.Width, _lineHeight));
        // In full-line selection mode, every line in the range is filled across the whole text
        // width.
        if (_isFullLineSelection)
        {
            g.FillRectangle(brush, new Rectangle(textArea.Left, y, textArea.Width, _lineHeight));
        }
        else if (_isRectSelect)
        {
            // A rectangular selection uses the same column span on every line in range, with a
            // minimum width of 2 px so narrow spans stay visible.
            int relLeft  = Math.Min(startCol, endCol);
            int relRight = Math.Max(startCol, endCol);
            if (relLeft == relRight) { g.Clip = oldClip; return; }
            int iStart = Math.Max(0, relLeft - pieceOffset);
            int iEnd   = Math.Min(text.Length, relRight - pieceOffset);
            if (iEnd <= iStart) { g.Clip = oldClip; return; }
            int x1 = layout.MeasurePrefixWidth(iStart);
            int x2 = layout.MeasurePrefixWidth(iEnd);
            g.FillRectangle(brush, new Rectangle(layout.BaseX + x1, y, Math.Max(2, x2 - x1), _lineHeight));
        }
        else if (startLine == endLine)
        {
            // A single-line selection with equal columns is an empty caret position, and nothing
            // is filled.
            if (startCol == endCol) { g.Clip = oldClip; return; }
            int iStart = Math.Max(0, startCol - pieceOffset);
            int iEnd = Math.Min(text.Length, endCol - pieceOffset);
            if (iEnd <= iStart) { g.Clip = oldClip; return; }
            
            int x1 = layout.MeasurePrefixWidth(iStart);
            int x2 = layout.MeasurePrefixWidth(iEnd);
            g.FillRectangle(brush, new Rectangle(layout.BaseX + x1, y, x2 - x1, _lineHeight));
        }
        else if (lineNumber == startLine)
        {
            // The first line is filled from the start column to one character width past the end
            // of its text.
            int iStart = Math.Max(0, startCol - pieceOffset);
            if (iStart >= text.Length) { g.Clip = oldClip; return; }
            
            int x1 = layout.MeasurePrefixWidth(iStart);
            int minWidth = layout.FullWidth + _charWidth;
            g.FillRectangle(brush, new Rectangle(layout.BaseX + x1, y, Math.Max(0, minWidth - x1), _lineHeight));
        }
        else if (lineNumber == endLine)
        {
            // The last line is filled from the scrolled text origin to the end column; a
            // non-positive end leaves nothing to fill.
            int iEnd = Math.Min(text.Length, endCol - pieceOffset);
            if (iEnd <= 0) { g.Clip = oldClip; return; }
            
            int x1 = layout.MeasurePrefixWidth(iEnd);
            g.FillRectangle(brush, new Rectangle(textArea.Left - _horizontalOffsetPixels, y, x1, _lineHeight));
        }
        else
        {
            // Lines strictly between the start and end lines are filled across the whole text
            // width.
            g.FillRectangle(brush, new Rectangle(textArea.Left, y, textArea.Width, _lineHeight));
        }
        g.Clip = oldClip;
    }

    /// <summary>
    /// Returns the pixel width of the first charCount characters. The cache holds widths by count
    /// for the most recent text only, compared ordinally; a different text clears it. Tabs advance
    /// to the next multiple of tabStep. With a tab width of 4 and an 8 px space, tabStep is 32. For
    /// "ab\tc" with "ab" at 16 px, the tab moves to 32 and "c" is added after it. An accumulated
    /// width of exactly 32 jumps to 64.
    /// </summary>
    private int MeasureTextWidth(string text, int charCount)
    {
        if (charCount <= 0 || string.IsNullOrEmpty(text)) return 0;
        charCount = Math.Min(charCount, text.Length);
        if (!string.Equals(_measureCacheText, text, StringComparison.Ordinal))
        {
            _measureCacheText = text;
            _measureCacheFirstTabIndex = text.IndexOf('\t');
            _measureWidthCache.Clear();
        }
        if (_measureWidthCache.TryGetValue(charCount, out int cached)) return cached;

        int width;
        // When the prefix contains no tab, a single measurement that keeps trailing spaces is
        // enough.
        if (_measureCacheFirstTabIndex < 0 || _measureCacheFirstTabIndex >= charCount)
        {
            // 无 Tab：探针测量 — GDI measure with huge width, TextRenderer only
            width = MeasureKeepingTrailingSpaces(text[..charCount]);
        }
        else
        {
            // 含 Tab：分段测量 + Tab 对齐
            int tabStep = _tabWidth * _spaceWidth;
            int acc = 0;
            int segStart = 0;
            for (int i = 0; i <= charCount; i++)
            {
                bool isTab = i < charCount && text[i] == '\t';
                bool isEnd = i == charCount;
                if (isTab || isEnd)
                {
                    if (i > segStart)
                        acc += GdiMeasureSegment(text, segStart, i);
                    if (isTab)
                        acc = ((acc / tabStep) + 1) * tabStep;
                    segStart = i + 1;
                }
            }
            width = acc;
        }
        _measureWidthCache[charCount] = width;
        return width;
    }

}
