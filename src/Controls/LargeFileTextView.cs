using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileEditor.Core;
using LargeFileViewer.Utils;
using Clip = LargeFileViewer.Utils.ClipboardHelper;

namespace LargeFileViewer.Controls;

public partial class LargeFileTextView : UserControl
{
    // ─── State ────────────────────────────────────────────────────────
    private LargeFileDocument? _document;
    private long _firstVisibleLine;
    private int _horizontalOffsetPixels;

    private        long    _firstVisibleOffset     = 0;
    // Scroll reconciliation state. Small/medium documents keep _firstVisibleLine exact.
    // Large/sparse documents may store an approximate line, but _firstVisibleOffset is
    // always the byte-exact render start.
    private        long    _approxFirstVisibleLine = 0;
    private        int     _viewportVersion        = 0;
    private        LargeFileDocument? _viewportDocument;
    private        FoldingManager?     _viewportFolding;
    private        WrapMode            _viewportWrapMode;
    private        bool                _contentMetricsColumnView;
    private int _lineHeight;
    private int _charWidth;
    private bool _updatingScrollBar;
    private bool _isHandlingScroll;
    private bool _thumbDragging;
    private bool _thumbTrackScheduled;
    private int _thumbTrackPendingValue;

    private const long MaxSyncExactRecalcScanBytes = 512L * 1024;
    private string? _measureCacheText;
    private const int MaxSmallPlainSegmentCacheChars = 16;
    private const int MaxSmallPlainSegmentCacheEntries = 4096;

    // Line-loop-local layout seed cache. This is not a rendered-line cache and not a
    // character-width cache: it only remembers byte→(column,x) prefixes between frames
    // for recently-built lines. Keys are line-local, so phrase/regex/tail/filter edits
    // change line text rather than document-wide expansion state.
    private const int MaxLineLayoutSeedCacheEntries = 192;

    private long? _selectionStartLineValue;
    private long? _selectionEndLineValue;
    private int _selectionStartCol;
    private int _selectionEndCol;
    private long? _lastKnownCaretFileOffset;

    /// <summary>
    /// Changing the line number drops the recorded byte offset (-1), because that offset belonged
    /// to the old line. Assigning the same value keeps it.
    /// </summary>
    private long? _selectionStartLine {
        get => _selectionStartLineValue;
        set
        {
            if (_selectionStartLineValue == value)
                return;
            _selectionStartLineValue = value;
            _selectionStartLineOffset = -1;
        }
    }

    private long? _selectionEndLine {
        get => _selectionEndLineValue;
        set
        {
            if (_selectionEndLineValue == value)
                return;
            _selectionEndLineValue = value;
            _selectionEndLineOffset = -1;
        }
    }
    private bool _isSelecting;
    private bool _isRectSelect;
    private bool _isFullLineSelection;
    private bool _isSelectingLineNums;
    private long? _pinnedLineNumber;
    private string? _pinnedLineText;
    private const int PinnedSepH = 2;
    /// <summary>
    /// The pinned area takes one line height plus a 2 px separator, and only while a line is
    /// pinned.
    /// </summary>
    private int PinnedAreaHeight => _pinnedLineNumber.HasValue ? _lineHeight + PinnedSepH : 0;

    public event EventHandler? PinnedLineChanged;
    public event EventHandler? ColumnGuidesChanged;

    // ─── Go-back navigation ───────────────────────────────────────────
    private LinkedListNode<long>? _navCurrent;
    private bool _navSuppressPush;
    private const int MaxNavHistory = 100;

    // ─── Context Menu ─────────────────────────────────────────────────
    private readonly ContextMenuStrip _contextMenu;
    private ToolStripMenuItem _csvFilterMI = null!;
    private ToolStripMenuItem _csvAggregateMI = null!;
    private ToolStripSeparator _csvSeparatorMI = null!;
    public event EventHandler<int>? CsvColumnFilterRequested;
    public event EventHandler<int>? CsvColumnAggregateRequested;
    private ToolStripMenuItem _pinLineMI = null!;
    private ToolStripMenuItem _unpinMI   = null!;
    private ToolStripMenuItem _transformCopyMI = null!;

    // ─── Filter density minimap ──────────────────────────────────
    private int[]? _filterDensityCache;
    private int    _filterDensityBuckets;
    private int    _filterDensityMax;

    // ─── LogLevelRule colour stripe ──────────────────────────────
    private CancellationTokenSource?   _logRuleScanCts;

    /// <summary>
    /// Only enabled rules with a non-empty pattern are kept. The minimap bitmap is discarded and
    /// marked dirty because its colours depend on the rules, and it is rebuilt only while the
    /// minimap is shown.
    /// </summary>
    public void SetLogLevelRules(IEnumerable<LogLevelRule> rules)
    {
        _logLevelRules = rules.Where(r => r.Enabled && !string.IsNullOrEmpty(r.Pattern)).ToList();
        _minimapCache?.Dispose();
        _minimapCache = null;
        _minimapDirty = true;
        // The building flag is cleared so that StartBuildMinimapAsync can start a fresh build
        // instead of being blocked by one that began with the old rules.
        _minimapBuilding = false;
        if (_showMinimap)
            StartBuildMinimapAsync();
        StartLogRuleScanAsync();
        Invalidate();
    }

    // ─── Vi modal editing mode state ──────────────────────────────────
    private bool   _viMode;
    private ViBindingStyle _viBindingStyle = ViBindingStyle.Less;
    private bool   _viColonMode  = false;
    private bool   _viSearchMode = false;

    private ViewerInputMode InputMode =>
        !_viMode
            ? ViewerInputMode.Normal
            : _viBindingStyle == ViBindingStyle.Less
                ? ViewerInputMode.Less
                : ViewerInputMode.Vi;

    public bool ViMode
    {
        get => _viMode;
        // Switching mode discards every partial command, search or count buffer, so keys typed in
        // one mode never carry into the other.
        set { _viMode = value; _viCmdBuf = ""; _viColonMode = false; _viSearchMode = false; _lessNumBuf = ""; Invalidate(); }
    }

    public ViBindingStyle ViBindingStyle
    {
        get => _viBindingStyle;
        set { _viBindingStyle = value; _lessNumBuf = ""; _viCmdBuf = ""; }
    }

    /// <summary>Status-bar text describing the currently accumulating input
    /// sequence (Vi command buffer, Less numeric prefix, search prompt).
    /// Empty string when nothing is accumulating.</summary>
    public string ViStatusText
    {
        get
        {
            return InputMode switch
            {
                ViewerInputMode.Vi when _viColonMode   => ":" + _viColonBuf + "_",
                ViewerInputMode.Vi when _viSearchMode  => "/" + _viSearchBuf + "_",
                ViewerInputMode.Vi when _viCmdBuf.Length > 0 => _viCmdBuf,
                ViewerInputMode.Vi                     => "-- NORMAL --",
                ViewerInputMode.Less when _lessNumBuf.Length > 0 => _lessNumBuf,
                ViewerInputMode.Less                            => "-- LESS --",
                _                                      => "",
            };
        }
    }

    /// <summary>Event raised when search is requested (e.g. via '/' Vi command).
    /// The bool parameter indicates forward (true) or backward (false) search.</summary>
    public event EventHandler<bool>? ViSearchStartRequested;

    // ─── Minimap state ────────────────────────────────────────────────
    private bool   _showMinimap;
    private Bitmap? _minimapCache;
    private bool    _minimapBuilding;
    private int     _minimapProgress;

    public bool ShowMinimap
    {
        get => _showMinimap;
        set
        {
            if (_showMinimap == value) return;
            _showMinimap = value;
            // Turning the minimap on starts a build only when there is no bitmap and none is in
            // progress. Turning it off keeps the cached bitmap.
            if (value && _minimapCache == null && !_minimapBuilding)
                StartBuildMinimapAsync();
            Invalidate();
        }
    }

    private int MinimapWidth => Sc(80);

    // Sub-line scroll offset for the topmost visible line.
    // With WYSIWYG wrap, a single long line occupies N visual rows; pressing
    // ↓/→ advances through those rows one at a time so no text is ever skipped.
    // Always 0 when wrap is off or the first visible line fits in one visual row.
    private int _firstVisibleSubLine = 0;

    // Pre-measured bottom-page sub-line offset, cached so the scrollbar thumb
    // reflects where the PageDown cap will land.
    private int            _bottomPageSubLine;
    private int            _bpCacheSubLine   = int.MinValue; // cache key
    private WrapMode       _bpCacheWrapMode  = WrapMode.NoWrap;

    /// <summary>
    /// Ordinal hashing gives a value that depends only on the exact characters, so a changed line
    /// of the same length still misses the seed cache; null hashes like the empty string.
    /// </summary>
    private static int ComputeLineLayoutTextHash(string text)
        => StringComparer.Ordinal.GetHashCode(text ?? string.Empty);

    /// <summary>
    /// Bumping the version makes every seed handed out earlier compare unequal to the current
    /// version, so seeds still held by a line loop are treated as stale even though the dictionary
    /// is already empty.
    /// </summary>
    private void InvalidateLineLayoutSeedCache()
    {
        _lineLayoutSeedCache.Clear();
        _lineLayoutSeedLru.Clear();
        _lineLayoutSeedVersion = unchecked(_lineLayoutSeedVersion + 1);
        // Zero is skipped after wraparound, so the counter never returns to zero once it has been
        // bumped.
        if (_lineLayoutSeedVersion == 0)
            _lineLayoutSeedVersion = 1;
    }

    /// <summary>
    /// Returns a byte→(column,x) layout seed for one visual row, keyed by the row's start offset
    /// and sub-line index. A cached seed is reused only when the version, text length and text hash
    /// all match. Otherwise it is evicted and replaced, so edited or rewrapped text never reuses
    /// old prefixes. Empty text gets no seed.
    /// </summary>
    private LineLayoutSeed? GetOrCreateLineLayoutSeed(LargeFileEditor.Core.VisibleLine line, string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        var key = new LineLayoutSeedKey(line.StartOffset, line.SubLineIndex);
        int textHash = ComputeLineLayoutTextHash(text);

        // On a hit the node moves to the tail of the LRU list, so the head is always the least
        // recently used key.
        if (_lineLayoutSeedCache.TryGetValue(key, out var cached))
        {
            if (cached.Seed.LayoutVersion == _lineLayoutSeedVersion &&
                cached.Seed.TextLength == text.Length &&
                cached.Seed.TextHash == textHash)
            {
                _lineLayoutSeedLru.Remove(cached.Node);
                _lineLayoutSeedLru.AddLast(cached.Node);
                return cached.Seed;
            }

            // A stale entry is removed from both the list and the dictionary before the new one is
            // added, so the two structures always hold the same keys.
            _lineLayoutSeedLru.Remove(cached.Node);
            _lineLayoutSeedCache.Remove(key);
        }

        var seed = new LineLayoutSeed(_lineLayoutSeedVersion, text.Length, textHash);
        var node = _lineLayoutSeedLru.AddLast(key);
        _lineLayoutSeedCache[key] = (seed, node);

        // Trims from the head until at most MaxLineLayoutSeedCacheEntries remain. For example,
        // adding the 193rd key evicts only the single oldest one.
        while (_lineLayoutSeedCache.Count > MaxLineLayoutSeedCacheEntries && _lineLayoutSeedLru.First is not null)
        {
            var oldest = _lineLayoutSeedLru.First.Value;
            _lineLayoutSeedLru.RemoveFirst();
            _lineLayoutSeedCache.Remove(oldest);
        }

        return seed;
    }

    public char CsvSeparator => _columnSep;
    public int CsvKnownColumnCount => _csvKnownColumnCount;

    public event EventHandler? TailPaused;

    /// <summary>Fires whenever TailPausedNewLineCount changes during a paused tail session.</summary>
    public event EventHandler? TailPausedNewLinesChanged;

    /// <summary>Fires when a TailWatch string is matched in new content.</summary>
    public event EventHandler? TailWatchMatched;
    public bool TailWatchIsRegex { get; set; }
    public bool TailWatchStop { get; set; }

    public MacroRecorderService? MacroRecorder { get; set; }
    private bool IsMacroRecording => MacroRecorder is { IsRecording: true };
    public string? DisplayFilePath { get; set; }

    public int SearchHitCount  => _searchHitOffsets.Count;
    public int CurrentHitIndex => _currentHitIndex;

    /// <summary>Called by MainForm after a search or filter completes.</summary>
    public void SetSearchHits(IEnumerable<long> offsets, int currentIndex = 0)
    {
        // Hits are sorted ascending, so the density buckets and hit navigation can rely on file
        // order whatever order the caller supplies.
        _searchHitOffsets = offsets.OrderBy(o => o).ToList();
        _currentHitIndex  = currentIndex;
        InvalidateSearchDensityCache();  // Stage-A2: bucket counts are recomputed on next paint
        Invalidate();
    }

    /// <summary>Called by MainForm after a filter completes.</summary>
    public void SetFilterHits(IEnumerable<long> offsets)
    {
        _filterHitOffsets      = offsets.ToList();
        _filterDensityCache    = null;
        Invalidate();
    }

    public void ClearSearchHits()
    {
        _searchHitOffsets.Clear();
        _currentHitIndex = -1;
        InvalidateSearchDensityCache();
        Invalidate();
    }

    public void ApplyTheme(ViewerTheme theme)
    {
        _theme = theme;
        BackColor = theme.Background;
        ForeColor = theme.Foreground;
        InvalidateControlCharMetrics();
        Invalidate();
    }

    public WrapEngine WrapEngine => _wrapEngine;

    // ─── Status bar & auto-copy ───────────────────────────────────────
    private System.Windows.Forms.Timer? _autoCopyTimer;

    public bool AutoCopyOnSelect { get; set; }

    /// <summary>
    /// Debounces copy-on-select. Each call restarts the 80 ms timer, so a drag that keeps changing
    /// the selection copies only once, after it settles.
    /// </summary>
    private void RequestAutoCopy()
    {
        if (!AutoCopyOnSelect || _document is null) return;
        if (_autoCopyTimer is null)
        {
            _autoCopyTimer = new System.Windows.Forms.Timer { Interval = 80 };
            _autoCopyTimer.Tick += OnAutoCopyTick;
        }
        _autoCopyTimer.Stop();
        _autoCopyTimer.Start();
    }

    private void OnAutoCopyTick(object? sender, EventArgs e)
    {
        _autoCopyTimer?.Stop();
        if (!AutoCopyOnSelect || _document is null || !HasSelection) return;

        // Very large selections are skipped rather than copied when MaxCopyLines is positive. For
        // example, lines 10..5 count as |5-10|+1 = 6 lines.
        if (MaxCopyLines > 0 && _selectionStartLine is long startLine && _selectionEndLine is long endLine)
        {
            long lineCount = Math.Abs(endLine - startLine) + 1;
            if (lineCount > MaxCopyLines) return;
        }

        string text = GetSelectedText(false);
        if (!string.IsNullOrEmpty(text))
        {
            Clip.SetText(text);
            MacroRecorder?.RecordCopySelection(false);
        }
    }

    private SelectionSignature CurrentSelectionSignature()
        => new SelectionSignature(_selectionStartLine, _selectionStartCol, _selectionEndLine, _selectionEndCol, _csvSelStartCell, _csvSelEndCell);

    public int TabWidth
    {
        get => _tabWidth;
        set
        {
            // The tab width is clamped to at least 1. A change invalidates measured widths, layout
            // seeds, wrapping and content metrics, because all of them depend on tab expansion.
            value = Math.Max(1, value);
            if (_tabWidth == value) return;
            _tabWidth = value;
            _measureWidthCache.Clear();
            InvalidateLineLayoutSeedCache();
            _wrapEngine.TabWidth = value;
            MarkViewportDirty();
            MarkContentMetricsDirty();
            Invalidate();
        }
    }

    public bool ShowControlChars { get; set; }
    public bool ShowSpace { get; set; }

    // ─── Paint colour cache (dark/light applied immediately, no restart) ──
    private readonly System.Windows.Forms.Timer _caretTimer;
    private Font? _controlCharFont;
    private int _controlCharSymbolWidth;

    /// <summary>
    /// Scales design pixels at 96 DPI to the current DPI and truncates. For example, at a scale of
    /// 1.5, Sc(80) gives a 120 px minimap.
    /// </summary>
    private int Sc(int px) => (int)(px * _dpiScale);

    // ─── Tail Mode (file watching) ─────────────────────────────────────
    private bool _tailMode;
    private FileSystemWatcher? _fileWatcher;
    private System.Windows.Forms.Timer? _tailPollTimer;
    private long _tailPausedNewLineCount;

    // ─── Layout Paddings (DPI-scaled) ─────────────────────────────────
    private int LeftPadding => Sc(4);
    private int RightPadding => Sc(4);
    private int TopPadding => Sc(2);
    private int BottomPadding => Sc(2);
    private int LineNumberGap => Sc(8);   // gap between line number and separator
    private int FoldIndicatorWidth => Sc(16); // clickable fold indicator column width

    /// <summary>
    /// Each band collapses to zero height when hidden, so the layout arithmetic can always add all
    /// of them.
    /// </summary>
    private int HeaderHeight => ShowHeader ? _lineHeight + 2 : 0;
    private int RulerHeight => ShowRuler ? _lineHeight : 0;
    private int FooterHeight => ShowFooter ? _lineHeight + 4 : 0;

    /// <summary>
    /// Math.Abs and the modulo keep the index in range for any depth, including negative depths, by
    /// cycling through the palette.
    /// </summary>
    private static Color GetFoldDepthColor(int depth)
        => FoldDepthColors[Math.Abs(depth) % FoldDepthColors.Length];

    // ─── Folding ─────────────────────────────────────────────────────
    private FoldingManager? _folding;

    // ─── Column View ──────────────────────────────────────────────────
    #region Column View State
    private bool _columnViewEnabled = false;
    private int[]? _columnWidths;        // unified column widths in pixels (within linked-scroll mode)
    private int[]? _csvManualWidths;     // manual override widths only (null if auto)

    // ─── Csv profiling diagnostics ─────────────────────────────────────
    private string[]? _csvWidthSamples;  // unified sample buffer for CSV column width computation (within linked-scroll mode)
    private int _csvKnownColumnCount;
    private CancellationTokenSource? _csvProfileCts;
    private Task? _csvProfileTask;
    private int _csvProfileVersion;
    private long _csvProfiledOffset;
    private bool _csvProfileComplete;
    private bool _suppressNextContextMenu;
    // ─── Column header resize state ───────────────────────────────────
    private int  _colResizingStartX;
    private int  _colResizingOrigW;
    private const int ColResizeHit = 5;   // ± pixels around boundary to start drag
    #endregion Column View State
    // ─── Win32 ────────────────────────────────────────────────────────
    private const int WM_MOUSEHWHEEL   = 0x020E;
    private const int WM_VSCROLL       = 0x0115;
    private const int SB_LINEUP        = 0;
    private const int SB_LINEDOWN      = 1;
    private const int SB_PAGEUP        = 2;
    private const int SB_PAGEDOWN      = 3;
    private const int SB_THUMBPOSITION = 4;
    private const int SB_THUMBTRACK    = 5;
    private const int SB_TOP           = 6;
    private const int SB_BOTTOM        = 7;
    private const int SB_ENDSCROLL     = 8;
    private const int SIF_TRACKPOS     = 0x10;
    private const int SB_CTL           = 2;
    private const int WM_CONTEXTMENU   = 0x007B;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetScrollInfo(IntPtr hwnd, int fnBar, ref SCROLLINFO lpsi);

    // ─── Density minimap ─────────────────────────────────────────────
    private int[]? _searchDensityCache;
    private int    _searchDensityBuckets;
    private int    _searchDensityMax;

    public event EventHandler<long>? FirstVisibleLineChanged;
    public event EventHandler<long?>? CaretLineChanged;

    public long ApproxFirstVisibleLine => _approxFirstVisibleLine;
    public long? CaretLine => _selectionStartLine;
    public int CaretCol => _selectionStartCol;

    /// <summary>
    /// All-in-one caret-state setter used by macro replay.  Updates the caret
    /// line, column, AND end-of-selection markers, then fires CaretLineChanged
    /// once so the host UI refreshes consistently.
    /// </summary>
    internal void SetSelection(long startLine, int startCol, long endLine, int endCol)
    {
        // The offsets are cleared before the lines are assigned, because offsets from a previous
        // selection would not match the new lines.
        ClearSelectionLineOffsets();
        _selectionStartLine = startLine;
        _selectionStartCol  = startCol;
        _selectionEndLine   = endLine;
        _selectionEndCol    = endCol;
        _lastKnownCaretFileOffset = null;
        CaretLineChanged?.Invoke(this, startLine);
        Invalidate();
    }

    internal void SetCaretLine(long? line)
    {
        // The offsets are cleared even when the line is unchanged, so any recorded start/end
        // offset is dropped on every call.
        ClearSelectionLineOffsets();
        if (_selectionStartLine == line) return;
        _selectionStartLine = line;
        _lastKnownCaretFileOffset = null;   // line changed; offset is now stale
        CaretLineChanged?.Invoke(this, line);
    }

    private void SetCaretLineAndCol(long? line, int col)
    {
        ClearSelectionLineOffsets();
        bool lineChanged = _selectionStartLine != line;
        bool colChanged = _selectionStartCol != col;
        if (!lineChanged && !colChanged) return;
        _selectionStartLine = line;
        _selectionStartCol  = col;
        _selectionEndLine   = line;
        _selectionEndCol    = col;
        _lastKnownCaretFileOffset = null;
        CaretLineChanged?.Invoke(this, line);
    }

    internal void SetCaretCol(int col)
    {
        if (_selectionStartCol == col) return;
        _selectionStartCol = col;
        _lastKnownCaretFileOffset = null;   // col changed; offset is now stale
        CaretLineChanged?.Invoke(this, _selectionStartLine);
    }

    private void RecordSelectionStartOffset(long lineStartOffset)
    {
        if (lineStartOffset >= 0)
            _selectionStartLineOffset = lineStartOffset;
    }

    private void RecordSelectionEndOffset(long lineStartOffset)
    {
        if (lineStartOffset >= 0)
            _selectionEndLineOffset = lineStartOffset;
    }

    private void RecordSelectionBothOffsets(long lineStartOffset)
    {
        RecordSelectionStartOffset(lineStartOffset);
        RecordSelectionEndOffset(lineStartOffset);
    }

    private void ClearSelectionLineOffsets()
    {
        _selectionStartLineOffset = -1;
        _selectionEndLineOffset = -1;
    }

    /// <summary>
    /// A recorded offset is returned only while its line number still matches the current start or
    /// end line. The setters reset it to -1 when the line moves.
    /// </summary>
    private long TryGetRecordedSelectionOffset(long lineNumber)
    {
        if (_selectionStartLineOffset >= 0 && _selectionStartLine == lineNumber)
            return _selectionStartLineOffset;
        if (_selectionEndLineOffset >= 0 && _selectionEndLine == lineNumber)
            return _selectionEndLineOffset;
        return -1;
    }

    /// <summary>
    /// Prefers the start offset of a line in the last painted viewport. When the line is
    /// off-screen, it falls back to the offset recorded when the selection was set, or -1.
    /// </summary>
    private long ResolveSelectionLineOffset(long lineNumber)
    {
        foreach (var line in _lastVisibleLines)
        {
            if (line.LineNumber.GetValueOrDefault(-1) == lineNumber)
                return line.StartOffset;
        }
        return TryGetRecordedSelectionOffset(lineNumber);
    }

    /// <summary>Returns the current caret line, or the first visible line when no caret
    /// is set, or null when nothing is visible.</summary>
    public long? GetStatusLine()
    {
        // A caret wins over the viewport. Without one, the first visible row is used, and a row
        // with no line number falls back to the approximate first line.
        if (_selectionStartLine is not null)
            return _selectionStartLine;

        EnsureViewportSnapshot();
        if (_lastVisibleLines.Count > 0)
        {
            var first = _lastVisibleLines[0].LineNumber;
            return first ?? _approxFirstVisibleLine;
        }

        return null;
    }

    /// <summary>Returns the caret column, or 0 when no caret is set.</summary>
    public int GetStatusColumn()
    {
        return _selectionStartLine is not null
            ? _selectionStartCol
            : 0;
    }

    /// <summary>Returns the byte offset of the caret within the file, or
    /// _firstVisibleOffset if the caret line isn't visible.  Public so the
    /// status bar can show the file-level position of what the user selected.</summary>
    public long GetStatusOffset()
    {
        if (_selectionStartLine is null)
            return _firstVisibleOffset;

        EnsureViewportSnapshot();
        foreach (var line in _lastVisibleLines)
        {
            if (line.LineNumber.GetValueOrDefault(-1) == _selectionStartLine.Value)
            {
                // Converts the caret's character column to a byte offset using the document
                // encoding, so the reported position is byte-exact for multi-byte text. The result
                // is cached for when the line scrolls out of view.
                long byteOffset = ColToByteOffset(line.Text, _selectionStartCol, _document!.Encoding);
                _lastKnownCaretFileOffset = line.StartOffset + byteOffset;
                return _lastKnownCaretFileOffset.Value;
            }
        }

        // When the caret line is not visible, the last byte offset computed while it was visible
        // is used. It is nulled whenever the caret line or column changes.
        return _lastKnownCaretFileOffset ?? _firstVisibleOffset;
    }

    /// <summary>True when a non-empty anchor..caret range is selected.</summary>
    public bool HasSelection => _selectionStartLine != null && _selectionEndLine != null && (
        (_columnViewEnabled && _csvSelStartCell >= 0) ||
        _selectionStartLine != _selectionEndLine ||
        _selectionStartCol != _selectionEndCol);

    /// <summary>The lower of the two selection ends, or −1 when no selection is active.</summary>
    public long SelectionStartLine =>
        _selectionStartLine is null || _selectionEndLine is null
            ? -1
            : Math.Min(_selectionStartLine.Value, _selectionEndLine.Value);

    /// <summary>The higher of the two selection ends — the bottom edge of the highlight.</summary>
    public long SelectionEndLine =>
        _selectionStartLine is null || _selectionEndLine is null
            ? -1
            : Math.Max(_selectionStartLine.Value, _selectionEndLine.Value);

    /// <summary>
    /// Places the caret at the specified line:col and selects the match.
    /// lineStartOffset: byte offset of lineNumber in the file (pass -1 when unknown).
    /// </summary>
    public void SetCaretToSearchResult(long lineNumber, int charIndex, int matchLength = 1, string? lineText = null, long lineStartOffset = -1)
    {
        // SetCaretLineAndCol collapses the selection to the caret first. The end is then widened
        // to cover the match, at least one column wide, and the offsets are recorded afterwards
        // because the setters reset them to -1.
        SetCaretLineAndCol(lineNumber, charIndex);
        _selectionEndLine = lineNumber;
        _selectionEndCol  = charIndex + Math.Max(1, matchLength);
        RecordSelectionBothOffsets(lineStartOffset);
        _caretVisible = true;
        EnsureCaretVisible();

        // Resolve the line text so the match can be scrolled into view.
        string resolvedLineText = lineText ?? string.Empty;
        // When the caller passes no text, the document is read. Any failure there falls back to
        // empty text instead of aborting the caret move.
        if (string.IsNullOrEmpty(resolvedLineText) && _document is not null)
        {
            try { resolvedLineText = _document.GetLineText(lineNumber) ?? string.Empty; }
            catch { resolvedLineText = string.Empty; }
        }

        if (_columnViewEnabled)
        {
            ActivateCsvCellAtCaret();
            EnsureActiveCsvCellVisible();
        }
        else
        {
            _csvSelStartCell = -1;
            _csvSelEndCell = -1;
            _csvSelStartOffset = -1;
            _csvSelEndOffset = -1;
            // The horizontal range spans at least one character, so a zero or negative matchLength
            // still scrolls the caret column into view.
            EnsureHorizontalRangeVisible(resolvedLineText, charIndex, Math.Max(charIndex + 1, charIndex + matchLength));
        }

        Invalidate();
    }

}
