/*
 * Builds clipboard text from the current selection, keeps a cached snapshot of the visible lines,
 * keeps the horizontal scroll range in step, and measures line widths for horizontal layout.
 * GetSelectedText reads the selected lines straight from the file on disk, or hands off to
 * BuildCsvCellRangeText when a CSV cell range is selected in column view. EnsureViewportSnapshot
 * rebuilds _lastVisibleLines only when one of its recorded inputs has changed. It then bumps
 * _viewportVersion and marks content metrics dirty, so EnsureContentMetrics recomputes the scroll
 * range on its next call. LineLayoutCache measures prefix widths of one line, keeping anchors
 * every 128 characters in a sorted cache that a LineLayoutSeed lets several instances share.
 */
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Utils;
using System.Buffers;
using System.ComponentModel;
using System.Drawing.Text;
using System.Text;

namespace LargeFileViewer.Controls;

// ─────────────────────────────────────────────────────────────────────────────
//  LargeFileTextView
//  Virtual-scrolling control with wrap and folding support.
// ─────────────────────────────────────────────────────────────────────────────
public partial class LargeFileTextView : UserControl
{
    private static readonly Color[] FoldDepthColors =
    [
        Color.FromArgb(29, 158, 117),
        Color.FromArgb(55, 138, 221),
        Color.FromArgb(127, 119, 221),
        Color.FromArgb(216, 90, 48),
    ];

    /// <summary>
    /// Cap on copied text: 32 * 1024 * 1024 = 33,554,432 characters. GetSelectedText checks it only
    /// after appending a whole line, so the result can run past the cap by up to one line.
    /// </summary>
    private const int MaxSelectedTextLength = 32 * 1024 * 1024;

    // ── Copy helpers ─────────────────────────────────────────────────────────

    private string GetSelectedText(bool withLineNumbers)
    {
        // Nothing can be copied unless a document is open and both ends of the selection are set;
        // in that case callers get an empty string, not null.
        if (_document == null || !_selectionStartLine.HasValue || !_selectionEndLine.HasValue)
            return string.Empty;

        EnsureViewportSnapshot();

        // In column view, a CSV cell selection (start cell index not negative) copies cells rather
        // than character columns.
        if (_columnViewEnabled && _csvSelStartCell >= 0)
            return BuildCsvCellRangeText(withLineNumbers);

        long firstLine, lastLine;
        int firstCol, lastCol;
        if (_selectionStartLine.Value < _selectionEndLine.Value
            || (_selectionStartLine.Value == _selectionEndLine.Value && _selectionStartCol <= _selectionEndCol))
        {
            firstLine = _selectionStartLine.Value;
            firstCol = _selectionStartCol;
            lastLine = _selectionEndLine.Value;
            lastCol = _selectionEndCol;
        }
        else
        {
            firstLine = _selectionEndLine.Value;
            firstCol = _selectionEndCol;
            lastLine = _selectionStartLine.Value;
            lastCol = _selectionStartCol;
        }

        long lineCount = lastLine - firstLine + 1;
        // The rectangle's column bounds are taken apart from which end is on top, so a drag up and
        // to the right still gives left <= right.
        int rectLeft = Math.Min(firstCol, lastCol);
        int rectRight = Math.Max(firstCol, lastCol);

        // A negative result means the line's byte offset could not be resolved this way.
        // GetLineStartOffset is tried next, and if that throws, reading starts at the beginning of
        // the file.
        long startOffset = ResolveSelectionLineOffset(firstLine);
        bool hasResolvedOffset = startOffset >= 0;
        if (!hasResolvedOffset)
        {
            try
            {
                startOffset = _document.GetLineStartOffset(firstLine);
            }
            catch
            {
                startOffset = 0;
            }
        }

        // The last line's offset is resolved only when the first one came from
        // ResolveSelectionLineOffset. If it is missing or lies before the start, endOffset stays
        // -1 and the loop stops after counting lineCount lines instead of at a byte position.
        long endOffset = -1;
        if (hasResolvedOffset)
        {
            endOffset = firstLine == lastLine ? startOffset : ResolveSelectionLineOffset(lastLine);
            if (endOffset < startOffset)
                endOffset = -1;
        }

        var sb = new StringBuilder();
        long lineIndex = 0;
        // Reads the file itself. FileShare.ReadWrite lets another process keep the file open for
        // writing, and a 64 KB buffer serves the byte-by-byte reads below.
        using var fs = new FileStream(_document.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
        fs.Seek(startOffset, SeekOrigin.Begin);
        while (fs.Position < fs.Length)
        {
            long lineStart = fs.Position;
            bool isLastLine;
            // Offset mode: the line whose first byte is exactly at endOffset is the last one, and
            // any line starting beyond it ends the copy.
            if (endOffset >= 0)
            {
                if (lineStart > endOffset)
                    break;
                isLastLine = lineStart == endOffset;
            }
            else
            {
                if (lineIndex >= lineCount)
                    break;
                isLastLine = lineIndex == lineCount - 1;
            }

            var bytes = new List<byte>(256);
            int value;
            // Reads one line byte by byte. The line ends at \n, \r\n or a lone \r, and the line
            // break bytes are not kept.
            while ((value = fs.ReadByte()) >= 0)
            {
                if (value == '\n')
                    break;
                if (value == '\r')
                {
                    int next = fs.ReadByte();
                    if (next < 0 || next == '\n')
                        break;
                    // A lone \r means the byte just read belongs to the next line, so the stream
                    // steps back one byte and the next pass starts there.
                    fs.Seek(-1, SeekOrigin.Current);
                    break;
                }
                bytes.Add((byte)value);
            }

            string line;
            try
            {
                // Decodes with the document's encoding and falls back to UTF-8 if that throws.
                line = _document.Encoding.GetString(bytes.ToArray());
            }
            catch
            {
                line = Encoding.UTF8.GetString(bytes.ToArray());
            }

            // Each line is trimmed to the selected columns unless whole lines are selected. Column
            // indexes are clamped to the line length, so a short line inside a rectangle yields an
            // empty or partial string instead of throwing. Example: rectangle 4..10 on a
            // 6-character line gives Substring(4, 2). Middle lines of a normal multi-line
            // selection are copied whole.
            if (!_isFullLineSelection)
            {
                if (_isRectSelect)
                {
                    int from = Math.Min(rectLeft, line.Length);
                    int to = Math.Min(rectRight, line.Length);
                    line = line.Substring(from, Math.Max(0, to - from));
                }
                else if (firstLine == lastLine)
                {
                    int from = Math.Min(firstCol, line.Length);
                    int to = Math.Min(lastCol, line.Length);
                    line = line.Substring(from, Math.Max(0, to - from));
                }
                else if (lineIndex == 0)
                {
                    int from = Math.Min(firstCol, line.Length);
                    line = line.Substring(from);
                }
                else if (isLastLine)
                {
                    int to = Math.Min(lastCol, line.Length);
                    line = line.Substring(0, to);
                }
            }

            // Line numbers are shown 1-based: with firstLine 9, the first copied line gets the
            // prefix "10: ".
            if (withLineNumbers)
                line = $"{firstLine + lineIndex + 1}: {line}";

            // A line break is added only between lines, so the text never ends with one.
            if (lineIndex > 0)
                sb.AppendLine();
            sb.Append(line);
            lineIndex++;

            if (sb.Length >= MaxSelectedTextLength)
                break;
        }

        return sb.ToString();
    }

    private string BuildCsvCellRangeText(bool withLineNumbers)
    {
        if (_document == null || !_selectionStartLine.HasValue || !_selectionEndLine.HasValue
            || _csvSelStartOffset < 0 || _csvSelEndOffset < 0)
            return string.Empty;

        // firstLine is used only to number the rows. The rows themselves are found from the
        // smaller and the larger of the two stored byte offsets.
        long firstLine = Math.Min(_selectionStartLine.Value, _selectionEndLine.Value);
        long startOffset = Math.Min(_csvSelStartOffset, _csvSelEndOffset);
        long endOffset = Math.Max(_csvSelStartOffset, _csvSelEndOffset);
        int firstCell = Math.Min(_csvSelStartCell, _csvSelEndCell);
        int lastCell = Math.Max(_csvSelStartCell, _csvSelEndCell);

        var sb = new StringBuilder();
        long rowIndex = 0;
        // Enumerates lines from the first selected row's byte offset. It stops at the first line
        // that starts after the last row's offset, so the last row is still included.
        foreach (var (_, lineOffset, lineText) in _document.EnumerateLinesFromOffsetWithOffset(startOffset))
        {
            if (lineOffset > endOffset)
                break;

            if (rowIndex > 0)
                sb.AppendLine();

            string cellText;
            // CsvCellToCharRange gives a cell's start and end character index within the line. A
            // range of cells is joined with _columnSep; for example, cells 1..3 become cell 1,
            // separator, cell 2, separator, cell 3.
            if (firstCell == lastCell)
            {
                var (cellStart, cellEnd) = CsvCellToCharRange(lineText, firstCell);
                cellText = lineText.Substring(cellStart, cellEnd - cellStart);
            }
            else
            {
                var row = new StringBuilder();
                for (int cell = firstCell; cell <= lastCell; cell++)
                {
                    if (cell > firstCell)
                        row.Append(_columnSep);
                    var (cellStart, cellEnd) = CsvCellToCharRange(lineText, cell);
                    row.Append(lineText, cellStart, cellEnd - cellStart);
                }
                cellText = row.ToString();
            }

            if (withLineNumbers)
                sb.Append($"{firstLine + rowIndex + 1}: ");
            sb.Append(cellText);
            rowIndex++;
        }

        return sb.ToString();
    }

    // ── Context menu ─────────────────────────────────────────────────────────

    private void ContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        // The first three menu items and the transform copy item act on the selection, so they are
        // enabled only when both ends of the selection are set.
        bool hasSelection = _selectionStartLine.HasValue && _selectionEndLine.HasValue;
        _contextMenu.Items[0].Enabled = hasSelection;
        _contextMenu.Items[1].Enabled = hasSelection;
        _contextMenu.Items[2].Enabled = hasSelection;
        if (_transformCopyMI != null)
            _transformCopyMI.Enabled = hasSelection;

        // CSV items appear only in column view, and only when the right-click landed on a column
        // (index not negative). Their captions name that column through GetExcelColumnName.
        bool showCsvItems = _columnViewEnabled && _rightClickColIndex >= 0;
        if (_csvSeparatorMI != null)
            _csvSeparatorMI.Visible = showCsvItems;
        if (_csvFilterMI != null)
            _csvFilterMI.Visible = showCsvItems;
        if (_csvAggregateMI != null)
            _csvAggregateMI.Visible = showCsvItems;

        if (showCsvItems)
        {
            string columnName = GetExcelColumnName(_rightClickColIndex);
            if (_csvFilterMI != null)
                _csvFilterMI.Text = Lang.T("ContextMenu.CsvFilter", new object[] { columnName });
            if (_csvAggregateMI != null)
                _csvAggregateMI.Text = Lang.T("ContextMenu.CsvAggregate", new object[] { columnName });
        }

        // The pin item works as a toggle: it reads as unpin when the pinned line is the line the
        // menu targets. It is disabled when there is no document or no target line.
        if (_pinLineMI != null)
        {
            long? line = GetContextMenuLine();
            bool isPinned = _pinnedLineNumber.HasValue && _pinnedLineNumber == line;
            _pinLineMI.Text = isPinned ? Lang.T("ContextMenu.UnpinLine") : Lang.T("ContextMenu.PinLine");
            _pinLineMI.Enabled = _document != null && line.HasValue;
        }

        // The separate unpin item is shown only when some other line is pinned, so that pin can be
        // released from wherever the menu is opened.
        if (_unpinMI != null)
        {
            long? line = GetContextMenuLine();
            bool otherLinePinned = _pinnedLineNumber.HasValue && _pinnedLineNumber != line;
            _unpinMI.Visible = otherLinePinned;
            _unpinMI.Text = Lang.T("ContextMenu.UnpinLine");
        }
    }

    private long? GetContextMenuLine()
    {
        // Targets the selection's start line when there is one. Otherwise it targets the first
        // visible line, using the approximate line counter when that row has no exact number, or
        // returns null when nothing is visible.
        if (_selectionStartLine.HasValue)
            return _selectionStartLine.Value;

        EnsureViewportSnapshot();
        if (_lastVisibleLines.Count <= 0)
            return null;

        return _lastVisibleLines[0].LineNumber ?? _approxFirstVisibleLine;
    }

    // ── Viewport snapshot ────────────────────────────────────────────────────

    private void MarkViewportDirty()
    {
        // Makes the next EnsureViewportSnapshot reread the lines. Content metrics and cached
        // widths are dropped too, because they depend on which lines are shown.
        _viewportDirty = true;
        _contentMetricsDirty = true;
        _measureCacheText = null;
        _measureWidthCache.Clear();
    }

    private void MarkContentMetricsDirty()
    {
        // The lighter variant keeps the snapshot but makes width measurements and the horizontal
        // scroll range recompute.
        _contentMetricsDirty = true;
        _measureCacheText = null;
        _measureWidthCache.Clear();
    }

    private void EnsureViewportSnapshot()
    {
        // With no document, the snapshot is emptied and marked clean.
        if (_document == null)
        {
            _lastVisibleLines = Array.Empty<LargeFileEditor.Core.VisibleLine>();
            _viewportDocument = null;
            _viewportFolding = null;
            _viewportDirty = false;
            return;
        }

        Rectangle textArea = GetTextAreaBounds();
        int visibleCount = VisibleLineCount;

        // In wrap-to-window mode the wrap width follows the text area, at least 1 pixel. A change
        // in that width changes line widths, so content metrics are marked dirty.
        if (_wrapEngine.Mode == WrapMode.WrapToWindow)
        {
            int pixelWidth = Math.Max(1, textArea.Width);
            if (_wrapEngine.PixelWidth != pixelWidth)
            {
                _wrapEngine.PixelWidth = pixelWidth;
                _contentMetricsDirty = true;
            }
        }

        // -1 means no pixel width in modes other than window wrapping, so a stale pixel width does
        // not count as a change there.
        int wrapPixelWidth = _wrapEngine.Mode == WrapMode.WrapToWindow ? _wrapEngine.PixelWidth : -1;

        // The snapshot is rebuilt only when one of these inputs differs from the values recorded
        // at the end of the last rebuild.
        bool changed = _viewportDirty
            || !ReferenceEquals(_viewportDocument, _document)
            || !ReferenceEquals(_viewportFolding, Folding)
            || _viewportOffset != _firstVisibleOffset
            || _viewportSubLine != _firstVisibleSubLine
            || _viewportApproxLine != _approxFirstVisibleLine
            || _viewportVisibleCount != visibleCount
            || _viewportTextAreaWidth != textArea.Width
            || _viewportWrapMode != _wrapEngine.Mode
            || _viewportWrapColumn != _wrapEngine.ColumnWidth
            || _viewportWrapPixelWidth != wrapPixelWidth;
        if (!changed)
            return;

        // A text area with no height or no width shows nothing, so no lines are read.
        if (visibleCount <= 0 || textArea.Width <= 0)
        {
            _lastVisibleLines = Array.Empty<LargeFileEditor.Core.VisibleLine>();
        }
        else
        {
            if (_firstVisibleOffset == 0)
                _approxFirstVisibleLine = 0;

            if (Folding == null)
            {
                // Without folding, one read of exactly visibleCount rows is enough; passing a null
                // wrap engine means no wrapping.
                _lastVisibleLines = _document.ReadVisibleLines(
                    _firstVisibleOffset,
                    visibleCount,
                    _wrapEngine.Mode == WrapMode.NoWrap ? null : _wrapEngine,
                    _firstVisibleSubLine,
                    _approxFirstVisibleLine,
                    true);
            }
            else
            {
                // With folding, hidden lines collapse, so more raw lines than rows are needed. Up
                // to 8 reads are made, each asking for the rows still missing after folding plus
                // 200 extra. Example: 40 rows with a fold count of 0 so far ask for 240 lines; if
                // folding then leaves 25 rows, the next read asks for 215.
                var collected = new List<LargeFileEditor.Core.VisibleLine>(visibleCount * 2);
                long offset = _firstVisibleOffset;
                int subLine = _firstVisibleSubLine;
                long approxLine = _approxFirstVisibleLine;
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    int request = visibleCount - CountAfterFolding(collected) + 200;
                    if (request <= 0)
                        break;

                    var chunk = _document.ReadVisibleLines(
                        offset,
                        request,
                        _wrapEngine.Mode == WrapMode.NoWrap ? null : _wrapEngine,
                        subLine,
                        approxLine,
                        true);
                    if (chunk.Count == 0)
                        break;

                    collected.AddRange(chunk);
                    var lastLine = chunk[chunk.Count - 1];
                    // The next chunk starts at the line after the last one read, at its first
                    // sub-line, and its approximate number is the last known line number plus one.
                    offset = _document.GetNextLineOffset(lastLine.StartOffset);
                    subLine = 0;
                    approxLine = lastLine.LineNumber.GetValueOrDefault(approxLine) + 1;

                    // Stops once enough rows survive folding, or when a chunk returned fewer lines
                    // than were asked for.
                    if (CountAfterFolding(collected) >= visibleCount || chunk.Count < request)
                        break;
                }

                // Reports the furthest offset read to the folding model before ApplyFolding builds
                // the shown rows from the collected lines.
                if (collected.Count > 0)
                    Folding.NotifyVisibleRange(collected[collected.Count - 1].StartOffset);

                _lastVisibleLines = ApplyFolding(collected, visibleCount);
            }
        }

        if (_lastVisibleLines.Count > 0)
        {
            long? firstLineNumber = _lastVisibleLines[0].LineNumber;
            if (firstLineNumber.HasValue)
            {
                // Exact line numbers from the snapshot replace the approximate counter, and
                // listeners hear only of a line that neither this nor UpdateScrollBars told them.
                _approxFirstVisibleLine = firstLineNumber.Value;
                _firstVisibleLine = firstLineNumber.Value;
                if (_lastFiredFirstVisibleLine != _firstVisibleLine)
                {
                    _lastFiredFirstVisibleLine = _firstVisibleLine;
                    FirstVisibleLineChanged?.Invoke(this, _firstVisibleLine);
                }
            }
        }

        // Records the inputs this snapshot was built from, so the next call can detect changes.
        // The version bump and the dirty flag make EnsureContentMetrics recompute.
        _viewportDocument = _document;
        _viewportFolding = Folding;
        _viewportOffset = _firstVisibleOffset;
        _viewportSubLine = _firstVisibleSubLine;
        _viewportApproxLine = _approxFirstVisibleLine;
        _viewportVisibleCount = visibleCount;
        _viewportTextAreaWidth = textArea.Width;
        _viewportWrapMode = _wrapEngine.Mode;
        _viewportWrapColumn = _wrapEngine.ColumnWidth;
        _viewportWrapPixelWidth = wrapPixelWidth;
        _viewportVersion++;
        _viewportDirty = false;
        _contentMetricsDirty = true;
    }

    private void EnsureContentMetrics(Graphics g, Rectangle textArea)
    {
        // There is nothing to measure without visible lines or a known character width.
        if (_lastVisibleLines.Count == 0 || _charWidth <= 0)
            return;

        bool needsUpdate = _contentMetricsDirty
            || _contentMetricsViewportVersion != _viewportVersion
            || _contentMetricsTextAreaWidth != textArea.Width
            || _contentMetricsColumnView != _columnViewEnabled;
        if (!needsUpdate)
            return;

        int maxLinePixels;
        if (_columnViewEnabled)
        {
            // While the scroll thumb is being dragged, existing column widths are kept even when
            // marked dirty, and the dirty flag stays set for a later pass.
            bool keepWidthsWhileDragging = _thumbDragging && _columnWidths != null;
            if ((_columnWidths == null || _columnWidthsDirty) && !keepWidthsWhileDragging)
            {
                _columnWidths = CalcColumnWidths(g);
                _columnWidthsDirty = false;
            }

            // In column view the content width is the sum of the column widths minus one character
            // width.
            maxLinePixels = _columnWidths != null && _columnWidths.Length != 0
                ? Math.Max(0, _columnWidths.Sum() - _charWidth)
                : 0;
        }
        else
        {
            // Outside column view, the line with the most characters is taken as the widest and is
            // the only one measured.
            string longest = "";
            foreach (var line in _lastVisibleLines)
            {
                if ((line.Text?.Length ?? 0) > longest.Length)
                    longest = line.Text ?? "";
            }

            int longestWidth = longest.Length == 0 ? 0 : MeasureTextWidth(longest, longest.Length);
            maxLinePixels = Math.Max(0, longestWidth - _charWidth);
        }

        // The scroll range only grows, so a later set of narrower lines leaves the earlier maximum
        // in place. Example: a 500 px longest line, an 8 px character width and an 800 px text
        // area give Maximum 492 + 800 = 1292 and LargeChange 800, about 492 px of horizontal
        // travel.
        if (maxLinePixels > _cachedMaxLinePixels)
        {
            _cachedMaxLinePixels = maxLinePixels;
            int pageWidth = Math.Max(1, textArea.Width);
            _hScrollBar.Minimum = 0;
            _hScrollBar.Maximum = _cachedMaxLinePixels + pageWidth;
            _hScrollBar.LargeChange = pageWidth;
            _hScrollBar.SmallChange = _charWidth;
        }

        _contentMetricsViewportVersion = _viewportVersion;
        _contentMetricsTextAreaWidth = textArea.Width;
        _contentMetricsColumnView = _columnViewEnabled;
        _contentMetricsDirty = false;
    }

    /// <summary>
    /// Identifies one displayed row by the line's start byte offset and the index of its wrapped
    /// sub-line.
    /// </summary>
    private readonly record struct LineLayoutSeedKey(long StartOffset, int SubLineIndex);

    /// <summary>
    /// Holds the layout caches of one row across LineLayoutCache instances. A cache built with this
    /// seed uses these very collections, so widths measured once are still there for the next
    /// instance. The version, length and hash are fixed when the seed is created.
    /// </summary>
    private sealed class LineLayoutSeed(int layoutVersion, int textLength, int textHash)
    {
        public int LayoutVersion { get; } = layoutVersion;
        public int TextLength { get; } = textLength;
        public int TextHash { get; } = textHash;
        public int LastPrefixAnchor { get; set; }
        public int? FullWidth { get; set; }
        /// <summary>
        /// Starts with the entry 0 characters = 0 pixels, which the prefix searches fall back to.
        /// </summary>
        public SortedList<int, int> PrefixWidthCache { get; } = new() { [0] = 0 };
        public Dictionary<long, int> SegmentWidthCache { get; } = new();
        public Dictionary<int, int> PixelToCharCache { get; } = new();
        public Dictionary<(int, int, int, int), (int Start, int End)> VisibleRangeCache { get; } = new();
    }

    private sealed partial class LineLayoutCache
    {
        /// <summary>
        /// Lines shorter than 128 characters get no anchors; longer lines get a cached prefix width
        /// every 128 characters.
        /// </summary>
        private const int PrefixAnchorThreshold = 128;
        private const int PrefixAnchorStride = 128;
        /// <summary>
        /// When there is no horizontal scroll, lines of up to 512 characters count as fully visible
        /// without any measuring.
        /// </summary>
        private const int FullVisibleRangeAtLeftMaxChars = 512;

        private readonly LargeFileTextView _owner;
        private readonly LineLayoutSeed? _seed;
        private readonly SortedList<int, int> _prefixWidthCache;
        private readonly Dictionary<long, int> _segmentWidthCache;
        private readonly Dictionary<int, int> _pixelToCharCache;
        private readonly Dictionary<(int, int, int, int), (int Start, int End)> _visibleRangeCache;
        private readonly int _firstTabIndex;
        private readonly int[] _tabPositions;
        private int _lastPrefixAnchor;
        private int? _fullWidth;

        /// <summary>
        /// With a seed, the four caches are the seed's own objects, so entries added here are
        /// shared, and the last anchor is clamped to this text's length. Tab positions are
        /// collected once, in ascending order, for binary search.
        /// </summary>
        public LineLayoutCache(LargeFileTextView owner, string text, int baseX, int viewLeft, int viewRight, LineLayoutSeed? seed = null)
        {
            _owner = owner;
            _seed = seed;
            Text = text ?? string.Empty;
            BaseX = baseX;
            ViewLeft = viewLeft;
            ViewRight = viewRight;
            _prefixWidthCache = seed?.PrefixWidthCache ?? new SortedList<int, int>();
            _segmentWidthCache = seed?.SegmentWidthCache ?? new Dictionary<long, int>();
            _pixelToCharCache = seed?.PixelToCharCache ?? new Dictionary<int, int>();
            _visibleRangeCache = seed?.VisibleRangeCache ?? new Dictionary<(int, int, int, int), (int Start, int End)>();
            _lastPrefixAnchor = Math.Min(Text.Length, seed?.LastPrefixAnchor ?? 0);
            _fullWidth = seed?.FullWidth;
            _firstTabIndex = Text.IndexOf('\t');
            if (_firstTabIndex >= 0)
            {
                var tabs = new List<int>(8);
                for (int i = _firstTabIndex; i >= 0; i = Text.IndexOf('\t', i + 1))
                    tabs.Add(i);
                _tabPositions = tabs.ToArray();
            }
            else
            {
                _tabPositions = Array.Empty<int>();
            }

            // Makes sure the 0 entry that the nearest-prefix searches fall back to exists.
            if (!_prefixWidthCache.ContainsKey(0))
                _prefixWidthCache[0] = 0;
        }

        /// <summary>
        /// The anchor position and the full width are plain values rather than shared objects, so
        /// they are copied back into the seed after each change.
        /// </summary>
        private void SyncSeedMetadata()
        {
            if (_seed is null)
                return;

            _seed.LastPrefixAnchor = _lastPrefixAnchor;
            _seed.FullWidth = _fullWidth;
        }

        public string Text { get; }
        public int BaseX { get; }
        public int ViewLeft { get; }
        public int ViewRight { get; }

        public bool HasTabs => _firstTabIndex >= 0;

        public int TabCount => _tabPositions.Length;

        /// <summary>
        /// Checks for a tab in the half-open range [start, end). Example: with tabs at 3 and 10,
        /// the range 4..10 finds slot 1 at position 10, which is not below 10, so the result is
        /// false.
        /// </summary>
        public bool HasTabInRange(int start, int end)
        {
            if (_firstTabIndex < 0 || start >= end || _firstTabIndex >= end)
                return false;

            int slot = FindFirstTabSlotAtOrAfter(start);
            return slot >= 0 && _tabPositions[slot] < end;
        }

        public int GetFirstTabSlotAtOrAfter(int start) => FindFirstTabSlotAtOrAfter(start);

        public int GetTabPositionAt(int slot) => _tabPositions[slot];

        private int FindFirstTabSlotAtOrAfter(int start)
        {
            if (_tabPositions.Length == 0)
                return -1;

            // On a miss, BinarySearch returns the complement of the insertion point, which is the
            // first tab after start; an index past the end means no tab follows.
            int index = Array.BinarySearch(_tabPositions, start);
            if (index < 0)
                index = ~index;
            if (index >= _tabPositions.Length)
                return -1;

            return index;
        }


        /// <summary>
        /// Clamps to the text length, extends the 128-character anchors, then builds on the nearest
        /// cached prefix. Text before the first tab is measured as a plain segment and added to
        /// that prefix; a prefix that reaches a tab goes through MeasureDeltaFromPrefix. The result
        /// is cached, and the full width is kept when the whole line was measured.
        /// </summary>
        public int MeasurePrefixWidth(int charCount)
        {
            if (charCount <= 0 || Text.Length == 0)
                return 0;

            charCount = Math.Min(charCount, Text.Length);

            EnsurePrefixAnchorsUpTo(charCount);

            if (_prefixWidthCache.TryGetValue(charCount, out int cached))
                return cached;

            int width;
            if (_firstTabIndex < 0 || charCount <= _firstTabIndex)
            {
                int nearestWidth;
                int nearestChars = FindNearestCachedPrefix(charCount, out nearestWidth);
                width = nearestWidth + MeasurePlainSegment(nearestChars, charCount);
            }
            else
            {
                int nearestWidth;
                int nearestChars = FindNearestCachedPrefix(charCount, out nearestWidth);
                width = MeasureDeltaFromPrefix(nearestChars, nearestWidth, charCount);
            }

            _prefixWidthCache[charCount] = width;
            if (charCount == Text.Length)
                _fullWidth = width;
            return width;
        }

        /// <summary>
        /// Results are cached for each combination of offset, viewport width and padding. An empty
        /// text or an unknown character width gives the whole line. Example with 8 px characters
        /// and a 1000-character line: offset 800 and viewport 400 put the right edge at 1200 px.
        /// Anchors are then extended to 2048 px (256 chars); the left search finds 0 chars and the
        /// right search 128 chars (1024 px), so the range runs from 0 to 256 + rightPad.
        /// </summary>
        public (int Start, int End) GetVisibleCharRange(int horizontalOffset, int viewportWidth, int leftPadChars, int rightPadChars)
        {
            var key = (horizontalOffset, viewportWidth, leftPadChars, rightPadChars);
            if (_visibleRangeCache.TryGetValue(key, out var cached))
                return cached;

            int startChar = 0;
            int endChar = Text.Length;

            if (_owner._charWidth > 0 && Text.Length > 0)
            {
                if (horizontalOffset <= 0 && Text.Length <= FullVisibleRangeAtLeftMaxChars)
                {
                    startChar = 0;
                    endChar = Text.Length;
                }
                else if (Text.Length >= PrefixAnchorThreshold)
                {
                    int rightEdgeWidth = horizontalOffset + viewportWidth;
                    EnsurePrefixAnchorsCoverPixelWidth(rightEdgeWidth);

                    int rightPrefixWidth;
                    int _;
                    int leftPrefixChars = FindNearestCachedPrefixByWidth(horizontalOffset, out _);
                    int rightPrefixChars = FindNearestCachedPrefixByWidth(rightEdgeWidth, out rightPrefixWidth);
                    startChar = Math.Max(0, leftPrefixChars - leftPadChars);
                    // The nearest anchor at or below the right edge can stop short of it, so one
                    // more stride is added to cover the gap.
                    endChar = Math.Min(Text.Length, rightPrefixChars + PrefixAnchorStride + rightPadChars);
                }
                else
                {
                    startChar = Math.Max(0, FindCharIndexForPixelWidth(horizontalOffset) - leftPadChars);
                    endChar = Math.Min(Text.Length, FindCharIndexForPixelWidth(horizontalOffset + viewportWidth) + rightPadChars);
                }
            }

            var result = (startChar, endChar);
            _visibleRangeCache[key] = result;
            return result;
        }

        /// <summary>
        /// Fills anchors in 128-character steps from the last anchor up to charCount rounded down
        /// to a multiple of 128. For example, charCount 300 with the last anchor at 0 measures 128
        /// and then 256. Each step needs the previous anchor's width to be cached already.
        /// </summary>
        private void EnsurePrefixAnchorsUpTo(int charCount)
        {
            if (Text.Length < PrefixAnchorThreshold || charCount <= PrefixAnchorThreshold)
                return;

            int targetAnchor = (charCount / PrefixAnchorStride) * PrefixAnchorStride;
            while (_lastPrefixAnchor + PrefixAnchorStride <= targetAnchor)
            {
                int prevChars = _lastPrefixAnchor;
                int nextChars = prevChars + PrefixAnchorStride;
                int prevWidth = _prefixWidthCache[prevChars];
                int nextWidth = MeasureDeltaFromPrefix(prevChars, prevWidth, nextChars);
                _prefixWidthCache[nextChars] = nextWidth;
                _lastPrefixAnchor = nextChars;
                SyncSeedMetadata();
            }
        }

        /// <summary>
        /// Extends from the largest cached prefix, which may be an entry that is not an anchor.
        /// Each pass moves at least one stride further, clamped to the text length, until a cached
        /// width reaches targetWidth or the text ends.
        /// </summary>
        private void EnsurePrefixAnchorsCoverPixelWidth(int targetWidth)
        {
            if (Text.Length < PrefixAnchorThreshold || targetWidth <= 0)
                return;

            while (_lastPrefixAnchor < Text.Length)
            {
                // Keys and Values of a SortedList are in key order, so their last entries hold the
                // longest cached prefix.
                int lastChars = _prefixWidthCache.Keys[_prefixWidthCache.Count - 1];
                int lastWidth = _prefixWidthCache.Values[_prefixWidthCache.Count - 1];
                if (lastWidth >= targetWidth)
                    break;

                int nextChars = Math.Min(Text.Length, Math.Max(_lastPrefixAnchor + PrefixAnchorStride, lastChars + PrefixAnchorStride));
                if (nextChars <= lastChars)
                    break;

                int nextWidth = MeasureDeltaFromPrefix(lastChars, lastWidth, nextChars);
                _prefixWidthCache[nextChars] = nextWidth;
                _lastPrefixAnchor = Math.Max(_lastPrefixAnchor, nextChars);
                SyncSeedMetadata();
            }
        }

        /// <summary>
        /// Binary search over the sorted keys for the largest cached prefix no longer than
        /// charCount. The entry for 0 makes index 0 a valid answer when no larger key qualifies.
        /// </summary>
        private int FindNearestCachedPrefix(int charCount, out int width)
        {
            int lo = 0;
            int hi = _prefixWidthCache.Count - 1;
            int bestIndex = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int key = _prefixWidthCache.Keys[mid];
                if (key <= charCount)
                {
                    bestIndex = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            int result = _prefixWidthCache.Keys[bestIndex];
            width = _prefixWidthCache.Values[bestIndex];
            return result;
        }

        /// <summary>
        /// The same search by width, for the longest cached prefix no wider than targetWidth; it
        /// assumes cached widths rise with character count.
        /// </summary>
        private int FindNearestCachedPrefixByWidth(int targetWidth, out int width)
        {
            int lo = 0;
            int hi = _prefixWidthCache.Count - 1;
            int bestIndex = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int midWidth = _prefixWidthCache.Values[mid];
                if (midWidth <= targetWidth)
                {
                    bestIndex = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            width = _prefixWidthCache.Values[bestIndex];
            return _prefixWidthCache.Keys[bestIndex];
        }

        /// <summary>
        /// Stores an exact measurement, records the full width when it covers the whole line, and
        /// copies that state to the seed.
        /// </summary>
        private int CacheMeasuredPrefixWidth(int charCount, int width)
        {
            _prefixWidthCache[charCount] = width;
            if (charCount == Text.Length)
                _fullWidth = width;
            SyncSeedMetadata();
            return width;
        }

        /// <summary>
        /// Maps a segment length to a label by bucket: 0–16, 17–64, 65–256 or more; for example,
        /// 100 falls in 65_256.
        /// </summary>
        private static string GetMeasurePlainSegmentBucketName(int length)
        {
            if (length <= 16)
                return "Layout.MeasurePlainSegment.Miss.0_16";
            if (length <= 64)
                return "Layout.MeasurePlainSegment.Miss.17_64";
            if (length <= 256)
                return "Layout.MeasurePlainSegment.Miss.65_256";

            return "Layout.MeasurePlainSegment.Miss.257_plus";
        }

        /// <summary>
        /// The same bucketing for visible-range lengths: up to 127, up to 255, up to 511, then 512
        /// and above.
        /// </summary>
        private static string GetVisibleRangeLengthBucketName(int length)
        {
            if (length <= 127)
                return "Layout.GetVisibleCharRange.Len.0_127";
            if (length <= 255)
                return "Layout.GetVisibleCharRange.Len.128_255";
            if (length <= 511)
                return "Layout.GetVisibleCharRange.Len.256_511";

            return "Layout.GetVisibleCharRange.Len.512_plus";
        }
    }
}
