/*
 * Drives the column (CSV or tab-separated) view and the vertical scrolling of the large-file text
 * view. Switching column mode wipes all width and cell-selection state and re-maps the caret
 * between a character column and a cell index. It then starts background profiling, whose chunks
 * reach ApplyCsvProfileChunk and can only widen columns, except columns pinned by a manual width.
 * The cell hit test, cell-to-character conversion and auto-fit helpers all share _columnWidths,
 * _csvManualWidths and _csvWidthSamples. ScrollToFileOffset, ScrollLines and the tail pause and
 * resume methods move _firstVisibleOffset and keep _approxFirstVisibleLine as an estimate, which a
 * background recount replaces only if the view has not moved in the meantime.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Linq;
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Utils;
using LargeFileEditor.Core;

namespace LargeFileViewer.Controls
{
    public partial class LargeFileTextView : UserControl
    {
        /// <summary>
        /// Turning column view on or off discards all computed and manual widths and all profiling
        /// progress, then rebuilds a single-point selection on the same line in the new mode's
        /// coordinates. Assigning the current value again still runs the whole reset.
        /// </summary>
        public bool ColumnViewEnabled
        {
            get => _columnViewEnabled;
            set
            {
                // 記住當前選取行與顯示欄位，模式切換後重置欄寬但保留選取
                var savedLine   = _selectionStartLine;
                // Saved before the reset below clears them. savedCol is a character offset from
                // text mode, and savedCsvCell is a cell index from column mode; the rebuild uses
                // only the one that belongs to the mode being left.
                int savedCol    = _selectionStartCol;
                int savedCsvCell = _csvSelStartCell;

                _columnViewEnabled = value;
                // Detection runs before the selection rebuild, because the split there depends on
                // _columnSep.
                if (value && _document != null)
                    DetectColumnSeparator();
                else
                    Cursor = Cursors.Default;

                // The running profile pass is stopped before its progress fields are zeroed, so
                // StartCsvProfiling below begins from offset zero with an empty width table.
                CancelCsvProfiling(false);
                _columnWidths          = null;
                _csvManualWidths       = null;
                _csvWidthSamples       = null;
                _columnWidthsDirty     = true;
                _csvKnownColumnCount   = 0;
                _csvProfiledOffset     = 0;
                _csvProfileComplete    = false;
                _cachedMaxLinePixels   = 0;
                _colResizingIndex      = -1;
                _csvSelStartCell       = -1;
                _csvSelEndCell         = -1;
                _csvSelStartOffset     = -1;
                _csvSelEndOffset       = -1;
                _selectionStartLine    = null;   // 防止在新模式下顯示舊坐標的選取
                _selectionEndLine      = null;
                _selectionStartCol     = 0;
                _selectionEndCol       = 0;

                // 重建選取：行內欄位在兩種模式下含義不同，需要換算
                if (_document != null && savedLine.HasValue)
                {
                    // A null line is treated as empty, so the split yields one part and the caret
                    // maps to cell 0.
                    var lineText = _document.GetLineText(savedLine.Value) ?? "";
                    if (value)
                    {
                        // 非欄位 → 欄位：savedCol 是字元偏移，找對應 csvCol
                        var parts  = lineText.Split(_columnSep);
                        // Example for "ab,cde,f" with savedCol 4: cell 0 fails (4 > 0+2) and
                        // cursor becomes 3; cell 1 matches (4 <= 3+3), so best is 1. A caret
                        // sitting on a separator (col 2) stays in the left cell. A column past the
                        // end keeps the default, which is the last cell.
                        int best   = parts.Length - 1, cursor = 0;
                        for (int ci = 0; ci < parts.Length; ci++)
                        {
                            if (savedCol <= cursor + parts[ci].Length) { best = ci; break; }
                            cursor += parts[ci].Length + 1;
                        }
                        // This also moves _selectionStartCol to the first character of the chosen
                        // cell and raises CaretLineChanged.
                        SetCsvCellSelection(savedLine.Value, best);
                    }
                    else
                    {
                        // 欄位 → 非欄位：savedCsvCell 是欄 index，換算成字元偏移
                        var (cs, _) = CsvCellToCharRange(lineText, Math.Max(0, savedCsvCell));
                        // savedCsvCell is -1 when no cell was selected; Math.Max above turns that
                        // into cell 0, so the caret lands at the line start.
                        SetCaretLineAndCol(savedLine.Value, cs);
                    }
                }

                // Profiling starts only after every width and profile field has been reset.
                if (value && _document != null)
                    StartCsvProfiling();

                MarkContentMetricsDirty();
                Invalidate();
            }
        }

        /// <summary>
        /// Merges one chunk from the profiler, where samples holds one sample text per column. A
        /// chunk from an older profile version, or one that arrives after column view was turned
        /// off, the document was closed or the control was disposed, is dropped. Widths only grow
        /// here. A column with a manual width keeps that width, though its longest sample is still
        /// recorded.
        /// </summary>
        private void ApplyCsvProfileChunk(int version, long profiledOffset, string[] samples, bool isComplete)
        {
            if (version != _csvProfileVersion || !_columnViewEnabled || _document == null || IsDisposed)
                return;

            bool needsLayout = false;
            // Math.Max keeps the recorded progress from moving backward.
            _csvProfiledOffset = Math.Max(_csvProfiledOffset, profiledOffset);
            // Completion triggers a relayout only the first time it is reported.
            if (isComplete && !_csvProfileComplete)
            {
                _csvProfileComplete = true;
                needsLayout = true;
            }

            // A chunk with more cells raises the known column count; a shorter chunk never lowers
            // it.
            if (samples.Length > _csvKnownColumnCount)
            {
                _csvKnownColumnCount = samples.Length;
                needsLayout = true;
            }

            EnsureCsvWidthCapacity(_csvKnownColumnCount);
            // With no width table yet, the chunk only updates progress and the column count; its
            // samples are neither recorded nor measured.
            if (_columnWidths == null)
                return;

            using var graphics = CreateGraphics();
            // Padding is two character widths. For example, with _charWidth 8, text that measures
            // 50 pixels asks for a 66-pixel column.
            int textPadding = _charWidth * 2;
            for (int ci = 0; ci < samples.Length; ci++)
            {
                var text = samples[ci];
                if (string.IsNullOrEmpty(text) || _csvWidthSamples == null || ci >= _csvWidthSamples.Length)
                    continue;

                // Keeps the longest text per column, compared by character count rather than pixel
                // width.
                if (string.IsNullOrEmpty(_csvWidthSamples[ci]) || text.Length > _csvWidthSamples[ci].Length)
                    _csvWidthSamples[ci] = text;

                // A positive manual width pins the column; zero means the column is sized
                // automatically.
                if (_csvManualWidths != null && _csvManualWidths[ci] > 0)
                    continue;

                int targetWidth = TextRenderer.MeasureText(
                    graphics, text, Font, new Size(int.MaxValue, _lineHeight),
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + textPadding;
                // A narrower measurement leaves the column as it is, so profiling can never shrink
                // a column.
                if (targetWidth > _columnWidths[ci])
                {
                    _columnWidths[ci] = targetWidth;
                    needsLayout = true;
                }
            }

            if (needsLayout)
            {
                // The cached widest-line value and the content metrics are cleared before the
                // scroll bars are recomputed from the new widths.
                _cachedMaxLinePixels = 0;
                MarkContentMetricsDirty();
                UpdateScrollBars();
                Invalidate();
            }
        }

        /// <summary>
        /// Returns the cell's character range with an exclusive end, found by skipping cellIndex
        /// separators from the line start. Example: in "ab,cde,f", cell 1 starts at 3 and ends at
        /// the comma at 6, giving (3,6). The last cell ends at the text length. A cell past the
        /// last one gives (8,8). Separators are found by plain character search, so quoting is not
        /// considered.
        /// </summary>
        private (int charStart, int charEnd) CsvCellToCharRange(string lineText, int cellIndex)
        {
            int cellStart = 0;
            for (int i = 0; i < cellIndex; i++)
            {
                int nextSep = lineText.IndexOf(_columnSep, cellStart);
                if (nextSep < 0) return (lineText.Length, lineText.Length);
                cellStart = nextSep + 1;
            }
            int sepNext = lineText.IndexOf(_columnSep, cellStart);
            int cellEnd = sepNext < 0 ? lineText.Length : sepNext;
            return (cellStart, cellEnd);
        }

        /// <summary>
        /// Adds column widths from the text area's left edge, shifted by the horizontal scroll, and
        /// returns the first column whose right edge lies past mouseX. Example: left 10, widths
        /// [40,60]; x=45 gives column 0 and x=55 gives column 1. A point left of the text area
        /// gives 0, and a point past every column gives the last one.
        /// </summary>
        private int HitTestCsvCell(int mouseX)
        {
            if (_columnWidths == null || _columnWidths.Length == 0) return 0;
            int textLeft = GetTextAreaBounds().Left - _horizontalOffsetPixels;
            for (int ci = 0; ci < _columnWidths.Length; ci++)
            {
                textLeft += _columnWidths[ci];
                if (mouseX < textLeft) return ci;
            }
            return _columnWidths.Length - 1;
        }

        /// <summary>
        /// Collapses the selection onto one cell, with the start and end set to the same line, cell
        /// and offset. A lineOffset of -1 means the line's file offset is unknown, and the text is
        /// then read by line number.
        /// </summary>
        private void SetCsvCellSelection(long lineNumber, int cellIndex, long lineOffset = -1)
        {
            // Old recorded offsets are cleared before the new one is stored for both ends.
            ClearSelectionLineOffsets();
            _selectionStartLine  = lineNumber;
            _selectionEndLine    = lineNumber;
            _csvSelStartCell     = cellIndex;
            _csvSelEndCell       = cellIndex;
            _csvSelStartOffset   = lineOffset;
            _csvSelEndOffset     = lineOffset;
            RecordSelectionBothOffsets(lineOffset);

            // 供 caret / 複製統一使用字元偏移
            if (_document != null)
            {
                string lineText;
                try
                {
                    // Reading at the byte offset is preferred because it names the exact line
                    // start. Any exception falls back to the line-number lookup.
                    lineText = lineOffset >= 0
                        ? _document.ReadLineTextAt(lineOffset)
                        : (_document.GetLineText(lineNumber) ?? "");
                }
                catch
                {
                    lineText = _document.GetLineText(lineNumber) ?? "";
                }
                UpdateCsvColumnKnowledge(lineText);
                var (charStart, _) = CsvCellToCharRange(lineText, cellIndex);
                // Only the start column moves to the cell's first character; _selectionEndCol
                // keeps its earlier value.
                _selectionStartCol = charStart;
            }
            // The status bar follows the caret line, as for a caret set in the text.
            CaretLineChanged?.Invoke(this, lineNumber);
        }

        /// <summary>
        /// Moves only the end of a cell selection. The start cell, line and column stay, so start
        /// and end can name different cells and lines.
        /// </summary>
        private void SetCsvSelectionEnd(long lineNumber, long lineOffset, int cellIndex)
        {
            _selectionEndLine   = lineNumber;
            _csvSelEndCell      = cellIndex;
            _csvSelEndOffset    = lineOffset;
            RecordSelectionEndOffset(lineOffset);
        }

        /// <summary>
        /// Counts commas and tabs over the first 20 lines, or fewer if a null line ends the read
        /// early. A tab is chosen only when there are strictly more tabs than commas, so a tie,
        /// including none of either, selects a comma.
        /// </summary>
        private void DetectColumnSeparator()
        {
            if (_document == null) return;
            int commaCount = 0, tabCount = 0;
            for (int i = 0; i < 20; i++)
            {
                var line = _document.GetLineText(i);
                if (line == null) break;
                commaCount += line.Count(c => c == ',');
                tabCount   += line.Count(c => c == '\t');
            }
            _columnSep = tabCount > commaCount ? '\t' : ',';
        }

        /// <summary>
        /// Measures the first MaxNavHistory lines. The column count is the largest separator count
        /// plus one over those lines, never lower than the profiled _csvKnownColumnCount. Each
        /// column takes its widest measured cell plus padding. A manual width replaces that result,
        /// and otherwise a four-character minimum applies. With no document, or no lines read, it
        /// returns an empty array.
        /// </summary>
        private int[] CalcColumnWidths(Graphics g)
        {
            if (_document == null) return Array.Empty<int>();
            int csvCols = 0;
            var sampledLines = new List<string>(MaxNavHistory);
            for (int i = 0; i < MaxNavHistory; i++)
            {
                var line = _document.GetLineText(i);
                if (line == null) break;
                sampledLines.Add(line);
                // Separators plus one: "a,b" counts 2 and an empty line counts 1, so csvCols stays
                // 0 only when no line was read.
                int count = line.Count(c => c == _columnSep) + 1;
                if (count > csvCols) csvCols = count;
            }
            // Sampling can raise the shared known count but never lower it.
            if (csvCols > _csvKnownColumnCount)
                _csvKnownColumnCount = csvCols;
            csvCols = Math.Max(csvCols, _csvKnownColumnCount);
            if (csvCols == 0) return Array.Empty<int>();
            EnsureCsvWidthCapacity(csvCols);
            var widths = new int[csvCols];
            int textPadding = _charWidth * 2;

            foreach (var line in sampledLines)
            {
                var parts = line.Split(_columnSep);
                for (int i = 0; i < parts.Length && i < csvCols; i++)
                {
                    // Uses the same longest-by-length rule as ApplyCsvProfileChunk.
                    if (_csvWidthSamples != null &&
                        (string.IsNullOrEmpty(_csvWidthSamples[i]) || parts[i].Length > _csvWidthSamples[i].Length))
                    {
                        _csvWidthSamples[i] = parts[i];
                    }

                    int w = TextRenderer.MeasureText(g, parts[i], Font,
                        new Size(int.MaxValue, _lineHeight),
                        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                    w += textPadding;
                    if (w > widths[i]) widths[i] = w;
                }
            }
            for (int i = 0; i < widths.Length; i++)
            {
                // A manual width wins even when it is below the minimum. Example of the minimum:
                // with _charWidth 8, a cell measuring 10 plus 16 padding gives 26, which is raised
                // to 32.
                if (_csvManualWidths != null && i < _csvManualWidths.Length && _csvManualWidths[i] > 0)
                    widths[i] = _csvManualWidths[i];
                else if (widths[i] < _charWidth * 4)
                    widths[i] = _charWidth * 4; // minimum width
            }
            return widths;
        }

        private bool IsInRulerArea(int mouseY)
        {
            // The ruler band sits just under the header, from TopPadding + HeaderHeight and
            // RulerHeight pixels tall, with an exclusive bottom edge. It exists only in column
            // view with ShowRuler on.
            return _columnViewEnabled
                && ShowRuler
                && mouseY >= TopPadding + HeaderHeight
                && mouseY < TopPadding + HeaderHeight + RulerHeight;
        }

        /// <summary>根據取樣行的實際內容，自動縮放指定欄到剛好容納最寬值。</summary>
        public void AutoFitColumnWidth(int colIndex)
        {
            // Needs an existing width table; an out-of-range index does nothing.
            if (_document == null || _columnWidths == null) return;
            if (colIndex < 0 || colIndex >= _columnWidths.Length) return;

            // 只掃描前 10000 行（足夠準確且不卡 UI）
            string longest = "";
            // Scans the smaller of the estimated line count and 10,000 lines, stopping early at a
            // null line. The longest cell by character count is measured once at the end.
            long scanLimit = Math.Min(_document.LineCountEstimate, 10_000);
            for (long li = 0; li < scanLimit; li++)
            {
                var line = _document.GetLineText(li);
                if (line == null) break;
                var parts = line.Split(_columnSep);
                if (colIndex < parts.Length && parts[colIndex].Length > longest.Length)
                    longest = parts[colIndex];
            }

            using var g = CreateGraphics();
            int textPadding = _charWidth * 2;
            // Uses the same two-character padding and four-character minimum as CalcColumnWidths,
            // so with _charWidth 7 no column is narrower than 28 pixels.
            int w = Math.Max(_charWidth * 4,
                TextRenderer.MeasureText(g, longest, Font,
                    new Size(int.MaxValue, _lineHeight),
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + textPadding);
            _columnWidths[colIndex] = w;
            // Storing the fit as a manual width pins it, so profiling chunks and CalcColumnWidths
            // keep it. Without a manual array, the fitted width lasts only until the widths are
            // recomputed.
            if (_csvManualWidths != null && colIndex < _csvManualWidths.Length) _csvManualWidths[colIndex] = w;
            UpdateScrollBars();
            Invalidate();
        }

        /// <summary>掃描所有已取樣行，依各欄最寬值設定全部欄寬。</summary>
        public void AutoFitAllColumnWidths()
        {
            // Applies the single-column fit to every current column in one scan. Cells beyond the
            // current column count are ignored. A column with no text in the scanned lines
            // measures an empty string and ends at the four-character minimum.
            if (_document == null || _columnWidths == null) return;
            int cols = _columnWidths.Length;
            var maxWidths = new string[cols];
            for (int i = 0; i < cols; i++) maxWidths[i] = "";

            long scanLimit = Math.Min(_document.LineCountEstimate, 10_000);
            for (long li = 0; li < scanLimit; li++)
            {
                var line = _document.GetLineText(li);
                if (line == null) break;
                var parts = line.Split(_columnSep);
                for (int i = 0; i < parts.Length && i < cols; i++)
                    if (parts[i].Length > maxWidths[i].Length) maxWidths[i] = parts[i];
            }

            using var g = CreateGraphics();
            int textPadding = _charWidth * 2;
            for (int i = 0; i < cols; i++)
            {
                int w = Math.Max(_charWidth * 4,
                    TextRenderer.MeasureText(g, maxWidths[i], Font,
                        new Size(int.MaxValue, _lineHeight),
                        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + textPadding);
                _columnWidths[i] = w;
                if (_csvManualWidths != null && i < _csvManualWidths.Length) _csvManualWidths[i] = w;
            }
            UpdateScrollBars();
            Invalidate();
        }

        /// <summary>
        /// Builds a new menu for each call. The per-column fit item appears only when the click
        /// lands on a column border; the fit-all and reset items always appear.
        /// </summary>
        private void ShowCsvRulerContextMenu(int mouseX, int mouseY)
        {
            int hitCol = HitTestColumnBorder(mouseX);
            var menu = new ContextMenuStrip();

            if (hitCol >= 0)
            {
                // The localized format string receives the column's letter label from
                // GetExcelColumnName.
                var fitCol = new ToolStripMenuItem(string.Format(Lang.T("CsvRuler.AutoFitColumn"), GetExcelColumnName(hitCol)));
                fitCol.Click += (_, _) => AutoFitColumnWidth(hitCol);
                menu.Items.Add(fitCol);
            }

            var fitAll = new ToolStripMenuItem(Lang.T("CsvRuler.AutoFitAll"));
            fitAll.Click += (_, _) => AutoFitAllColumnWidths();
            menu.Items.Add(fitAll);

            menu.Items.Add(new ToolStripSeparator());
            var reset = new ToolStripMenuItem(Lang.T("CsvRuler.ResetWidths"));
            // Reset zeroes every manual width, returning all columns to automatic sizing.
            // _columnWidths is not changed directly; it is rebuilt through the dirty flag.
            reset.Click += (_, _) => { if (_csvManualWidths != null) Array.Clear(_csvManualWidths); _columnWidthsDirty = true; Invalidate(); };
            menu.Items.Add(reset);

            menu.Show(this, new Point(mouseX, mouseY));
        }

        public int VisibleLineCount
        {
            get
            {
                // Before the scroll bar exists, the system's standard horizontal scroll bar height
                // is subtracted.
                int hScrollH = _hScrollBar?.Height ?? System.Windows.Forms.SystemInformation.HorizontalScrollBarHeight;
                // A pinned line takes one row plus two pixels.
                int pinnedH  = _pinnedLineNumber.HasValue ? _lineHeight + 2 : 0;
                int contentH = ClientRectangle.Height - hScrollH
                    - TopPadding - BottomPadding
                    - HeaderHeight - RulerHeight - FooterHeight
                    - pinnedH;
                // Returns 0 when the line height is unknown or nothing fits; otherwise it counts
                // whole rows only, with at least 1. Example: a content height of 250 with a line
                // height of 16 gives 15 rows.
                if (_lineHeight <= 0 || contentH <= 0) return 0;
                return Math.Max(1, contentH / _lineHeight);
            }
        }

        public long FirstVisibleOffset
        {
            get => _firstVisibleOffset;
            set
            {
                // Negative values become 0, and the offset then goes through
                // NormalizeOffsetForCollapsedFold.
                var newOffset = NormalizeOffsetForCollapsedFold(Math.Max(0, value));
                // An unchanged nonzero offset returns early, but offset 0 always re-runs, which
                // resets the line estimate and repaints. For a nonzero offset,
                // _approxFirstVisibleLine is not recomputed here, so callers set it first.
                if (_firstVisibleOffset == newOffset && newOffset != 0) return;
                _firstVisibleOffset = newOffset;
                if (newOffset == 0) _approxFirstVisibleLine = 0;
                MarkViewportDirty();
                UpdateScrollBars();
                Invalidate();
            }
        }

        // Callers name some options differently: knownLine, lineNumberHint, lineNumber and (with
        // usePrecomputedLine) precomputedLine all give the target's line number;
        // exactVerticalPosition and sourceAlreadyReconciled mark the offset as a line start;
        // verticalOffsetRequired and ensureCaretVisible move the caret to the target.
        // recoveryStartOffset is the bottom page the view falls back to when clamped.
        public void ScrollToFileOffset(long offset, bool setCaretToLine = false, long? knownLineNumber = null, bool offsetIsLineStart = false, bool clampToBottom = true, long? recoveryStartOffset = null, bool updateScrollBar = true,
            bool immediate = false, bool smoothScroll = false, bool sourceAlreadyReconciled = false, bool verticalOffsetRequired = false,
            long? knownLine = null, bool exactVerticalPosition = false, bool placeBottom = false, bool recordHistory = false,
            bool highlight = false, bool forceAlign = false, long? lineNumberHint = null, bool ensureCaretVisible = false,
            bool usePrecomputedLine = false, long? lineNumber = null, long? precomputedLine = null, bool onDemandRegionScan = false, bool forceCenter = false)
        {
            // Timing is taken only when debug logging for the Scroll category is on; otherwise
            // started stays 0.
            bool traceScroll = GalvomexLog.IsEnabled(GalvomexLogCategory.Scroll, GalvomexLogLevel.Debug);
            long started = traceScroll ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            offset = Math.Max(0, offset);
            long? bottomPageHint = recoveryStartOffset;
            // The first non-null alias wins, in this order: knownLineNumber, knownLine,
            // lineNumberHint, precomputedLine (only with usePrecomputedLine), then lineNumber.
            knownLineNumber ??= knownLine ?? lineNumberHint ?? (usePrecomputedLine ? precomputedLine : null) ?? lineNumber;
            offsetIsLineStart |= exactVerticalPosition || sourceAlreadyReconciled;
            // A highlighted jump also implies moving the caret.
            setCaretToLine |= verticalOffsetRequired || ensureCaretVisible || highlight;
            // A forced alignment puts the target on the top row even on the last page.
            if (forceAlign) clampToBottom = false;
            // The place left is recorded, and after the move the target, so Back returns here.
            if (recordHistory) PushNavHistory();
            // requestedOffset keeps the raw byte position, so the caret column can later be
            // derived from how far it lies into its line.
            long requestedOffset = offset;
            long caretLineStart = offset;

            // A mid-line offset snaps back to its line start unless the caller says it already is
            // one. Offset 0 is always a line start.
            if (_document is not null && offset > 0 && !offsetIsLineStart)
            {
                caretLineStart = _document.FindLineStartOffsetNear(offset);
            }

            caretLineStart = NormalizeOffsetForCollapsedFold(caretLineStart);
            // An unknown line number is counted from the file start when the caller asks for it.
            if (onDemandRegionScan && knownLineNumber is null && _document is not null)
                knownLineNumber = _document.CountLinesTo(caretLineStart);

            // long.MaxValue turns the bottom clamp off. Otherwise the caller's recovery page is
            // used before a freshly computed bottom page.
            long bottomPage = clampToBottom
                ? (bottomPageHint ?? GetBottomVisiblePageOffset())
                : long.MaxValue;
            // A centred target gets half a page of lines above it.
            long topOffset = forceCenter && _document is not null && caretLineStart > 0
                ? _document.GetNLinesBack(caretLineStart, Math.Max(1, VisibleLineCount) / 2)
                : caretLineStart;
            // Clamping keeps the view from starting past the last full page. Example of centring:
            // with 40 visible rows, the top is placed 20 lines before the target.
            long actualOffset = clampToBottom && topOffset > bottomPage ? bottomPage : topOffset;
            // A smooth scroll leaves the view where it is when the target line is already on screen.
            bool stay = smoothScroll && !_viewportDirty && _lastVisibleLines.Any(v => v.StartOffset == caretLineStart);
            // Staying keeps both the offset and the sub-line; the caret below still moves to the
            // target.
            if (stay) actualOffset = _firstVisibleOffset;

            _firstVisibleOffset = actualOffset;
            // The bottom sub-line is kept only when the clamp used the bottom page computed here;
            // a caller's hint page starts from its first sub-line. placeBottom keeps the one the
            // caller's bottom page computed.
            if (!stay)
                _firstVisibleSubLine = placeBottom || (clampToBottom && topOffset > bottomPage && bottomPageHint is null) ? _bottomPageSubLine : 0;
            // When the target's line number is known and the target is the top row, it is used
            // directly; otherwise the lines between top and target are subtracted (known 1000,
            // centred 20 lines up, gives 980). Without a known line: offset 0 gives 0; otherwise
            // the index estimate is used, or a proportional one, e.g. 1,000,000 lines in a 100 MB
            // file at 25 MB gives 250,000. With no estimates at all, the value is left unchanged.
            if (knownLineNumber.HasValue)
            {
                if (caretLineStart == actualOffset)
                {
                    _approxFirstVisibleLine = knownLineNumber.Value;
                }
                else if (_document is not null)
                {
                    long deltaLines = _document.CountLinesBetweenOffsets(actualOffset, caretLineStart);
                    _approxFirstVisibleLine = Math.Max(0, knownLineNumber.Value - deltaLines);
                }
                else
                {
                    _approxFirstVisibleLine = knownLineNumber.Value;
                }
            }
            else if (actualOffset == 0)
            {
                _approxFirstVisibleLine = 0;
            }
            else if (_document is not null && _document.LineCountEstimate > 0 && _document.FileSize > 0)
            {
                _approxFirstVisibleLine = _document.TryEstimateLineNumber(actualOffset)
                    ?? (_document.LineCountEstimate * actualOffset / Math.Max(1, _document.FileSize));
            }

            // Caret line choice: the top row's line when the target is on top; the known line;
            // with an exact count, the total minus the lines from the target to the end (5000
            // minus 1200 gives 3800); else the proportional estimate; else the first visible line.
            if (setCaretToLine && _document is not null)
            {
                long newLine;
                if (caretLineStart == actualOffset)
                {
                    newLine = _approxFirstVisibleLine;
                }
                else if (knownLineNumber.HasValue)
                {
                    newLine = knownLineNumber.Value;
                }
                else if (_document.LineCountExact && _document.FileSize > 0)
                {
                    long forwardLines = _document.CountLinesFromOffsetToEnd(caretLineStart);
                    newLine = Math.Max(0, _document.LineCountEstimate - forwardLines);
                }
                else if (_document.LineCountEstimate > 0 && _document.FileSize > 0)
                {
                    newLine = _document.TryEstimateLineNumber(caretLineStart)
                        ?? (_document.LineCountEstimate * caretLineStart / Math.Max(1, _document.FileSize));
                }
                else
                {
                    newLine = _approxFirstVisibleLine;
                }

                int charCol = 0;
                // Walks characters while their encoded bytes fit inside subOffset. UTF-8 example:
                // for "aéb" with subOffset 2, 'a' uses 1 byte (column 1), and 'é' would reach 3
                // bytes, so the column stays 1. An offset inside a multi-byte character lands
                // before it. Any read failure leaves column 0.
                long subOffset = requestedOffset - caretLineStart;
                if (subOffset > 0)
                {
                    try
                    {
                        string lineText = _document.ReadLineTextAt(caretLineStart);
                        var enc = _document.Encoding;
                        long consumed = 0;
                        for (int i = 0; i < lineText.Length; i++)
                        {
                            int charBytes = enc.GetByteCount(lineText, i, 1);
                            if (consumed + charBytes > subOffset) break;
                            consumed += charBytes;
                            charCol = i + 1;
                        }
                    }
                    catch { charCol = 0; }
                }

                SetCaretLine(newLine);
                // The end line and both columns are set to the caret's, so no range remains unless
                // highlight widens it.
                _selectionEndLine = newLine;
                _selectionStartCol = charCol;
                _selectionEndCol = charCol;
                // A highlighted jump selects the whole target line.
                if (highlight)
                {
                    _selectionStartCol = 0;
                    // The highlight spans from column 0 to the length of the target line.
                    _selectionEndCol = _document.ReadLineTextAt(caretLineStart).Length;
                }
                _caretVisible = true;
            }

            // The viewport is marked dirty only after every offset and line field is final, before
            // the scroll bars read them.
            MarkViewportDirty();
            if (updateScrollBar)
                UpdateScrollBars();
            if (ensureCaretVisible) EnsureCaretVisible();
            if (recordHistory) PushNavHistory();
            Invalidate();
            // An immediate scroll paints now instead of on the next idle message.
            if (immediate && IsHandleCreated) Update();
            if (traceScroll)
            {
                GalvomexLog.Debug(GalvomexLogCategory.Scroll, "ScrollToFileOffset applied",
                    LogField.Safe("requestedOffset", requestedOffset),
                    LogField.Safe("caretLineStart", caretLineStart),
                    LogField.Safe("firstVisibleOffset", _firstVisibleOffset),
                    LogField.Safe("approxFirstLine", _approxFirstVisibleLine),
                    LogField.Safe("knownLine", knownLineNumber),
                    LogField.Safe("setCaretToLine", setCaretToLine),
                    LogField.Safe("offsetIsLineStart", offsetIsLineStart),
                    LogField.Safe("clampToBottom", clampToBottom),
                    LogField.Safe("bottomPage", bottomPage == long.MaxValue ? null : bottomPage),
                    LogField.Safe("updateScrollBar", updateScrollBar),
                    LogField.Safe("lineExact", _document?.LineCountExact ?? false),
                    LogField.Safe("elapsedMs", Math.Round(System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds, 3)));
            }
        }

        /// <summary>依游標所在的字元位置，選取對應的 CSV 儲存格。</summary>
        public void ActivateCsvCellAtCaret()
        {
            // Requires column view, a document and a caret line. The caret line's start offset
            // comes from the last drawn rows or, failing that, from a search near the caret's file
            // offset. _selectionStartCol is then mapped to a cell with the same rule as
            // ColumnViewEnabled.
            if (!_columnViewEnabled || _document == null || !_selectionStartLine.HasValue) return;
            // Refreshes the snapshot so that _lastVisibleLines matches the current viewport before
            // it is searched.
            EnsureViewportSnapshot();
            long cellLineOffset = -1;
            foreach (var vl in _lastVisibleLines)
            {
                if (vl.LineNumber == _selectionStartLine.Value)
                {
                    cellLineOffset = vl.StartOffset;
                    break;
                }
            }
            // The caret line is not on screen, so its start is found near the caret's byte offset.
            if (cellLineOffset < 0)
            {
                long caretOffset = GetCaretFileOffset();
                cellLineOffset = _document.FindLineStartOffsetNear(caretOffset);
            }
            string lineText;
            try
            {
                lineText = _document.ReadLineTextAt(cellLineOffset);
            }
            catch
            {
                // If reading at the offset fails, the text is read by line number instead.
                lineText = _document.GetLineText(_selectionStartLine.Value) ?? "";
            }
            var parts = lineText.Split(_columnSep);
            // Default is the last cell, so a column past the line end selects it. Example: "x,yy"
            // with column 3 gives cell 1 (3 <= 2+2).
            int csvCol = parts.Length - 1, cursor = 0;
            for (int ci = 0; ci < parts.Length; ci++)
            {
                if (_selectionStartCol <= cursor + parts[ci].Length) { csvCol = ci; break; }
                cursor += parts[ci].Length + 1;
            }
            SetCsvCellSelection(_selectionStartLine.Value, csvCol, cellLineOffset);
            Invalidate();
        }

        public void InvalidateView()
        {
            MarkViewportDirty();
            UpdateScrollBars();
            Invalidate();
        }

        /// <summary>
        /// Synchronous counting is allowed only when the line count is exact, the offset is
        /// positive, and the nearest anchor lies at or before the offset within
        /// MaxSyncExactRecalcScanBytes bytes. An anchor after the offset gives a negative gap and
        /// refuses.
        /// </summary>
        private bool CanUseSynchronousExactRecalc(LargeFileDocument doc, long offset)
        {
            if (!doc.LineCountExact || offset <= 0) return false;
            // 取最近的行錨點，僅在與錨點距離夠小時才同步掃換行。
            if (!doc.TryGetNearestLineAnchorByOffset(offset, out var nearest)) return false;
            long gap = offset - nearest.Offset;
            return gap >= 0 && gap <= MaxSyncExactRecalcScanBytes;
        }

        /// <summary>Called when user scrolls away from tail (mouse wheel, key, jump, etc).</summary>
        private void PauseTailOnManualScroll()
        {
            // Acts only when tail mode is on and PauseOnScroll allows it. It records the scroll
            // position and file size at the pause, zeroes the new-line counter, raises TailPaused
            // and repaints.
            if (!_tailMode) return;
            if (!PauseOnScroll) return;
            _tailMode = false;
            _tailNewLinesFromOffset = -1;
            _tailPauseOffset = _firstVisibleOffset;
            _tailPausedSize = _document?.FileSize ?? -1;
            _tailPausedNewLineCount = 0;
            TailPaused?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        /// <summary>使用者按「繼續」按鈕時呼叫。回到 tail 模式並滾到檔尾。</summary>
        public void ResumeTail()
        {
            // Clears all pause state and refreshes the file size first, so new lines are counted
            // from the current end before scrolling to it.
            _tailPauseOffset = -1;
            _tailPausedSize = -1;
            _tailPausedNewLineCount = 0;
            _tailMode = true;
            _document?.RefreshFileSize();
            _tailNewLinesFromOffset = _document?.FileSize ?? -1;
            ScrollToEnd();
        }

        /// <summary>跳回暫停時的滾動位置（不恢復 tail 模式）。</summary>
        public void ReturnToPausePosition()
        {
            // Does nothing without a recorded pause. Clearing the pause makes IsTailPaused false
            // while tail mode stays off. The counter reset is announced before scrolling, and no
            // line hint is passed, so ScrollToFileOffset estimates the line.
            if (_tailPauseOffset < 0) return;
            long target = _tailPauseOffset;
            _tailPauseOffset = -1;
            _tailPausedSize = -1;
            _tailPausedNewLineCount = 0;
            TailPausedNewLinesChanged?.Invoke(this, EventArgs.Empty);
            ScrollToFileOffset(target, updateScrollBar: true);
        }

        /// <summary>
        /// Paused means tail mode is off and a pause position is recorded.
        /// </summary>
        public bool IsTailPaused => !_tailMode && _tailPauseOffset >= 0;

        public long TailPausedNewLineCount => _tailPausedNewLineCount;

        /// <summary>立即以索引或檔案大小比例估算顯示行號。</summary>
        private void ReEstimateApproxLineNumberImmediate(long offset)
        {
            if (_document == null)
            {
                return;
            }
            if (offset <= 0) { _approxFirstVisibleLine = 0; return; }

            // An index estimate is used as-is, clamped to be non-negative.
            var indexed = _document.TryEstimateLineNumber(offset);
            if (indexed.HasValue)
            {
                _approxFirstVisibleLine = Math.Max(0, indexed.Value);
                return;
            }

            // 沒索引 → 用檔案大小比例估算（不可當精確值）
            if (_document.LineCountEstimate > 0 && _document.FileSize > 0)
            {
                // Proportional example: 10,000 lines in a 1,048,576-byte file at offset 524,288
                // gives 5,000. The result is clamped to the range from 0 to the line count minus
                // one.
                long subEstimate = (_document.LineCountEstimate * offset) / Math.Max(1, _document.FileSize);
                _approxFirstVisibleLine = Math.Clamp(subEstimate, 0, _document.LineCountEstimate - 1);
                return;
            }

            _approxFirstVisibleLine = 0;
        }

        /// <summary>Exact line count via background recount.</summary>
        private void RecalcApproxLineNumberForOffset(long offset, string reason = "generic", bool forceSynchronousExact = false)
        {
            // Offset 0 returns without touching the estimate. An index estimate is applied at
            // once. An exact count then runs synchronously when forced and allowed, and otherwise
            // in the background.
            if (_document == null || offset == 0) return;

            var claim = _document.TryEstimateLineNumber(offset);
            if (claim.HasValue) _approxFirstVisibleLine = claim.Value;
            var capturedDoc = _document;

            if (forceSynchronousExact && CanUseSynchronousExactRecalc(capturedDoc, offset))
            {
                try
                {
                    long exact = capturedDoc.CountLinesTo(offset);
                    // Registering the anchor lets later lookups near this offset find it, which
                    // also lets CanUseSynchronousExactRecalc pass for nearby offsets.
                    capturedDoc.RegisterLineAnchor(exact, offset);
                    _approxFirstVisibleLine = exact;
                    MarkViewportDirty();
                    // Scroll bars are left alone while the thumb is being dragged.
                    if (!_thumbDragging) UpdateScrollBars();
                    Invalidate();
                    return;
                }
                catch { /* fall back to background recount */ }
            }

            _ = Task.Run(() =>
            {
                try
                {
                    long exact = capturedDoc.CountLinesTo(offset);
                    capturedDoc.RegisterLineAnchor(exact, offset);
                    // BeginInvoke needs a window handle; without one the exact count is only kept
                    // as an anchor.
                    if (IsHandleCreated)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            // The result is discarded if the document was replaced or the view has
                            // moved since the count began.
                            if (_document == capturedDoc && _firstVisibleOffset == offset)
                            {
                                _approxFirstVisibleLine = exact;
                                MarkViewportDirty();
                                if (!_thumbDragging) UpdateScrollBars();
                                Invalidate();
                            }
                        }));
                    }
                }
                catch { /* keep estimate */ }
            });
        }

        /// <summary>
        /// Recounts the current top offset, always in the background. When called on the UI thread,
        /// the posted result cannot run before this method returns, so the estimate applied below
        /// is later overwritten by the exact count and never the other way round.
        /// </summary>
        public void RecalcApproxLineNumber()
        {
            if (_document == null || _firstVisibleOffset == 0) return;
            // 先用粗略估算讓畫面馬上有合理數字
            var estimate = _document.TryEstimateLineNumber(_firstVisibleOffset);
            long capturedOffset = _firstVisibleOffset;
            var capturedDoc = _document;
            _ = Task.Run(() =>
            {
                try
                {
                    long exact = capturedDoc.CountLinesTo(capturedOffset);
                    capturedDoc.RegisterLineAnchor(exact, capturedOffset);
                    if (IsHandleCreated)
                        BeginInvoke(new Action(() =>
                        {
                            if (_document == capturedDoc && _firstVisibleOffset == capturedOffset)
                            {
                                _approxFirstVisibleLine = exact;
                                MarkViewportDirty();
                                if (!_thumbDragging) UpdateScrollBars();
                                Invalidate();
                            }
                        }));
                }
                catch { }
            });
            // 估算已載入時立即顯示，避免使用者看到舊數字
            if (estimate.HasValue)
            {
                _approxFirstVisibleLine = estimate.Value;
                MarkViewportDirty();
            }
        }

        public void ScrollLines(int deltaLines)
        {
            // Positive values scroll down. Zero or no document does nothing. Any manual scroll
            // pauses tail mode before moving.
            if (_document == null || deltaLines == 0) return;
            EnsureViewportSnapshot();
            PauseTailOnManualScroll();

            if (_wrapEngine.Mode == WrapMode.NoWrap)
            {
                ScrollLinesNoWrap(deltaLines);
            }
            else
            {
                ScrollLinesWrapped(deltaLines);
            }
        }

        /// <summary>
        /// Scrolls without wrapping, then assigns the result through FirstVisibleOffset. With
        /// folding, deltaLines counts visible lines, which are converted to file lines.
        /// </summary>
        private void ScrollLinesNoWrap(int deltaLines)
        {
            long currentOffset = _firstVisibleOffset;
            if (deltaLines > 0)
            {
                long bottomPage = GetBottomVisiblePageOffset();
                // Scrolling down from the bottom page or past it does nothing.
                if (_firstVisibleOffset >= bottomPage) return;
                int actualDelta = deltaLines;
                if (Folding is not null)
                {
                    long currentFileLine = _approxFirstVisibleLine;
                    long currentCollapsed = Folding.GetCollapsedLinesBefore(currentFileLine);
                    long currentVisible = currentFileLine - currentCollapsed;
                    long targetVisible = currentVisible + deltaLines;
                    long targetFileLine = Folding.VisibleLineToFileLine(targetVisible);
                    actualDelta = (int)Math.Max(1, targetFileLine - currentFileLine);
                }
                long candidate = _document.SkipLines(currentOffset, actualDelta, out int actualSkipped);
                if (actualSkipped == 0) return;
                if (candidate == currentOffset) return;
                // Reaching the file end or passing the bottom page clamps to the bottom page.
                bool hitFileEnd = candidate >= _document.FileSize || candidate > bottomPage;
                if (hitFileEnd) candidate = bottomPage;
                currentOffset = candidate;
                // With an exact count and no folding, the top line is the total minus one page,
                // e.g. 5000 lines and 40 rows give 4960.
                if (hitFileEnd && _document.LineCountExact && Folding is null)
                    _approxFirstVisibleLine = Math.Max(0, _document.LineCountEstimate - Math.Max(1, VisibleLineCount));
                else if (Folding is not null)
                    _approxFirstVisibleLine = Math.Max(0, _document.TryEstimateLineNumber(currentOffset)
                        ?? _approxFirstVisibleLine + actualSkipped);
                else
                    _approxFirstVisibleLine = Math.Max(0, _approxFirstVisibleLine + actualSkipped);
            }
            else
            {
                int linesToUp = Math.Abs(deltaLines);
                if (_firstVisibleOffset > 0)
                {
                    int backLines = linesToUp;
                    if (Folding is not null)
                    {
                        long currentFileLine = _approxFirstVisibleLine;
                        long currentCollapsed = Folding.GetCollapsedLinesBefore(currentFileLine);
                        long currentVisible = currentFileLine - currentCollapsed;
                        long targetVisible = Math.Max(0, currentVisible - linesToUp);
                        long targetFileLine = Folding.VisibleLineToFileLine(targetVisible);
                        backLines = (int)Math.Max(1, currentFileLine - targetFileLine);
                    }
                    currentOffset = _document.GetNLinesBack(currentOffset, backLines);
                    if (Folding is not null)
                        _approxFirstVisibleLine = Math.Max(0, _document.TryEstimateLineNumber(currentOffset)
                            ?? _approxFirstVisibleLine - backLines);
                    else
                    {
                        int actual = currentOffset == 0
                            ? (int)Math.Min(linesToUp, _approxFirstVisibleLine)
                            : linesToUp;
                        _approxFirstVisibleLine = Math.Max(0, _approxFirstVisibleLine - actual);
                    }
                }
            }
            if (currentOffset == 0) _approxFirstVisibleLine = 0;
            if (_document.LineCountEstimate > 0)
                _approxFirstVisibleLine = Math.Min(_approxFirstVisibleLine, _document.LineCountEstimate - 1);
            // The property normalizes for folds, marks the viewport dirty, updates the scroll bars
            // and repaints; an unchanged nonzero offset does none of this.
            FirstVisibleOffset = currentOffset;
        }
    }
}
