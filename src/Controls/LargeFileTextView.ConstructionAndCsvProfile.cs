/*
 * Holds the state of a large-file text view, builds its scroll bars, caret timer and context menu,
 * and resets per-file state when a new document is assigned. The Document setter is the central
 * reset point: it cancels background CSV profiling, clears view, selection, bookmark and CSV
 * state, then restarts the minimap build, log-rule scan and CSV profiling for the new file. CSV
 * support grows column counts and pixel widths from the lines it sees, and only ever widens them.
 * Profiling scans every raw line on a worker task and keeps the longest text per column. It posts
 * copied snapshots to the UI thread through BeginInvoke, tagged with a version number that
 * CancelCsvProfiling advances on every cancel.
 */
using LargeFileViewer.Core;
using LargeFileViewer.Utils;
using LargeFileEditor.Core;

namespace LargeFileViewer.Controls;

public partial class LargeFileTextView : UserControl
{
    public bool ShowHeader { get; set; } = true;
    public bool ShowRuler  { get; set; } = true;
    public bool ShowFooter { get; set; } = true;
    private HighlightManager _highlightManager = new();
    private long _lastFiredFirstVisibleLine = -1;
    private float _dpiScale = 1.0f;
    private bool _showLineNumbers = true;
    private int _spaceWidth = 8;
    private int _tabWidth = 4;
    private int _lineNumberAreaWidth = 80;
    /// <summary>
    /// LineNumberAreaWidth stores the requested width here and then calls RecalcLineNumberWidth,
    /// while its getter returns _lineNumberAreaWidth, so the value read back can differ from the
    /// value set.
    /// </summary>
    private int _configuredLineNumberAreaWidth = 80;

    private readonly VScrollBar _vScrollBar = new();
    private readonly HScrollBar _hScrollBar = new();
    /// <summary>
    /// Upper bound for HorizontalOffset. It is set to 0 whenever CSV column knowledge or widths
    /// grow and when a document is assigned.
    /// </summary>
    private int _cachedMaxLinePixels = 2000;

    private IReadOnlyList<VisibleLine> _lastVisibleLines = Array.Empty<VisibleLine>();
    /// <summary>
    /// Both dirty flags start true, so the first layout pass computes viewport and content metrics.
    /// CSV width growth sets _contentMetricsDirty again.
    /// </summary>
    private bool _viewportDirty = true;
    private bool _contentMetricsDirty = true;
    private long _viewportOffset = -1;
    private int _viewportSubLine = -1;
    private long _viewportApproxLine = -1;
    private int _viewportVisibleCount = -1;
    private int _viewportTextAreaWidth = -1;
    private int _viewportWrapColumn = -1;
    private int _viewportWrapPixelWidth = -1;
    private int _contentMetricsViewportVersion = -1;
    private int _contentMetricsTextAreaWidth = -1;
    private int _measureCacheFirstTabIndex = -1;
    private readonly Dictionary<int, int> _measureWidthCache = new();
    private readonly LinkedList<string> _smallPlainSegmentWidthLru = new();
    /// <summary>
    /// Each segment string maps to its measured width and to its node in the LRU list, so an entry
    /// can be found and its list node reached without scanning the list. Keys compare ordinally.
    /// Dispose empties it through InvalidateSmallPlainSegmentWidthCache.
    /// </summary>
    private readonly Dictionary<string, (int Width, LinkedListNode<string> Node)> _smallPlainSegmentWidthCache = new(StringComparer.Ordinal);
    private int _lineLayoutSeedVersion = 1;
    private readonly LinkedList<LineLayoutSeedKey> _lineLayoutSeedLru = new();
    private readonly Dictionary<LineLayoutSeedKey, (LineLayoutSeed Seed, LinkedListNode<LineLayoutSeedKey> Node)> _lineLayoutSeedCache = new();

    /// <summary>
    /// Keyed by a long position. The Document setter clears it before LoadBookmarks refills it for
    /// the new file.
    /// </summary>
    private readonly Dictionary<long, BookmarkEntry> _bookmarks = new();
    /// <summary>
    /// Delays are in milliseconds. The tooltip is disposed in Dispose.
    /// </summary>
    private readonly ToolTip _bookmarkTooltip = new()
    {
        AutoPopDelay = 8000,
        InitialDelay = 400,
        ReshowDelay  = 100,
    };
    private long _tooltipLastOffset = -1;

    // Block (rectangle/column) selection — byte offsets of the lines where the drag anchor sits (immune to scroll)
    private long _selectionStartLineOffset = -1;
    private long _selectionEndLineOffset = -1;
    private int _lineNumHoverIndex = -1;

    private List<Models.FooterItemSetting> _footerItems = Models.AppSettings.DefaultFooterItems();
    private List<Models.ColumnGuide> _columnGuides = new();
    private int _draggingGuideIndex = -1;

    // ── 하이라이트 줄 이동 히스토리 ──
    private readonly LinkedList<long> _navHistory = new();

    public bool ViKeyPriority { get; set; } = true;

    private int _rightClickColIndex = -1;

    private List<Models.LogLevelRule> _logLevelRules = new();
    private List<long> _searchHitOffsets = new();

    // 현재 히트 인덱스
    private int _currentHitIndex = -1;
    private List<long> _filterHitOffsets = new();
    private List<(long Offset, Color Color)> _logRuleHits = new();
    private bool _minimapDirty = true;

    // ── VI 명령어 버퍼 ──
    private string _viCmdBuf = "";
    private string _viColonBuf = "";   // ':' 입력 버퍼
    private string _viSearchBuf = "";  // '/' 또는 '?' 입력 버퍼
    private long   _viSearchDirFwd = 1; // 1=정방향, -1=역방향

    // ── less 스타일 버퍼 ──
    private string _lessNumBuf = "";   // 숫자 입력 버퍼
    private bool   _lessSearchFwd = true; // /패턴=true, ?패턴=false

    // ── 테마 ──
    private Models.ViewerTheme _theme = Models.ViewerTheme.Light;

    // ── 커서/캐럿 ──
    private bool _caretVisible = true;

    // ── WordWrap ──
    private readonly WrapEngine _wrapEngine = new(300);

    // ── 특수문자 표시 ──
    public bool ShowLf { get; set; } = true;
    public bool ShowCr { get; set; } = true;
    public bool ShowTab { get; set; } = true;
    private bool _controlCharMetricsDirty = true;

    // ── Tail ──
    private long _tailNewLinesFromOffset = -1;

    public bool PauseOnScroll     { get; set; } = true;
    public bool TailHighlightNewLines { get; set; } = true;
    public Color TailNewLineColor { get; set; } = Color.FromArgb(0, 180, 220);
    public int TailPollIntervalMs { get; set; } = 1000;
    public string TailWatchPattern { get; set; } = "";
    public bool TailWatchBookmark { get; set; } = true;

    // ── 스크롤 설정 ──
    public int WheelScrollLines { get; set; } = 3;
    public int ScrollBarSmallChange { get; set; } = 1;

    // ── 강조 색상 ──
    public Color LongLineHighlightColor { get; set; } = Color.FromArgb(30, 255, 100, 0);
    public Color CsvEvenRowColor        { get; set; } = Color.FromArgb(20, 100, 160, 255);

    // ── 구문 강조 ──
    private readonly HashSet<long> _hintLineOffsets = new();
    public string SyntaxLanguage { get; set; } = "";

    // ── 외부 편집기 ──
    public string ExternalEditorPath { get; set; } = "";
    public string ExternalEditorArgs { get; set; } = "\"{file}\"";
    private long _tailPauseOffset     = -1;
    private long _tailPausedSize      = -1;
    public bool ShowBookmarkSizeWarning { get; set; } = true;
    public int MaxCopyLines { get; set; } = 10_000;

    // ── CSV 컬럼 뷰 (세로 그리드선 방식) ──
    private char _columnSep = ',';
    private bool _columnWidthsDirty = true;

    // ── CSV 셀 선택 상태 ──
    private int _csvSelStartCell  = -1;
    private int _csvSelEndCell    = -1;
    private long _csvSelStartOffset = -1;
    private long _csvSelEndOffset   = -1;
    private int _colResizingIndex = -1;   // 현재 드래그 중인 컬럼 인덱스 (-1=없음)

    // ── GetLineAtOffset 단일 항목 캐시 (Paint/MouseMove에서 반복 호출되는 디스크 read를 줄임) ──
    private (long Offset, string Text) _lineTextCache = (-1, string.Empty);

    // ── BuildBookmarkSnapshot 캐시 ──
    private long _bpCacheOffset = -1;
    private long _bpCacheFileSize = -1;
    private int _bpCacheVisLines = -1;
    private int _bpCacheWrapColumn = -1;
    private int _bpCacheWrapPixel = -1;
    private int _bpCacheLineHeight = -1;

    /// <summary>
    /// Configures painting, two docked scroll bars, a blinking caret and the context menu. The
    /// scroll bars start disabled with small placeholder ranges until UpdateScrollBars sets real
    /// ones.
    /// </summary>
    public LargeFileTextView()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = _theme.Background;
        ForeColor = _theme.Foreground;
        // A monospaced font. UpdateFontMetrics runs after this assignment so the metrics it
        // computes come from this font.
        Font = new Font("Consolas", 10f);

        _vScrollBar = new VScrollBar();
        _hScrollBar = new HScrollBar();
        _vScrollBar.Dock = DockStyle.Right;
        _hScrollBar.Dock = DockStyle.Bottom;
        _vScrollBar.Minimum = 0;
        _vScrollBar.Maximum = 10;
        _vScrollBar.SmallChange = 1;
        _vScrollBar.LargeChange = 10;
        _vScrollBar.Enabled = false;
        _vScrollBar.Scroll += HandleVerticalScroll;
        _hScrollBar.Minimum = 0;
        // With Maximum 120 and LargeChange 120, HorizontalOffset computes a usable maximum of 120
        // - 120 = 0, so the bar value stays 0 until the range is widened.
        _hScrollBar.Maximum = 120;
        _hScrollBar.SmallChange = 16;
        _hScrollBar.LargeChange = 120;
        _hScrollBar.Enabled = false;
        _hScrollBar.Scroll += HandleHorizontalScroll;
        Controls.Add(_vScrollBar);
        Controls.Add(_hScrollBar);

        // AllPaintingInWmPaint with OptimizedDoubleBuffer keeps background erase and paint in one
        // buffered pass.
        SetStyle(ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
        UpdateFontMetrics();

        // Ticks every 500 ms. CaretBlinkInterval can change this later, but only to 100 ms or
        // more.
        _caretTimer = new System.Windows.Forms.Timer { Interval = 500 };
        _caretTimer.Tick += (s, e) =>
        {
            _caretVisible = !_caretVisible;
            // Each tick repaints the whole control, not just the caret area.
            Invalidate();
        };
        _caretTimer.Start();

        _contextMenu = new ContextMenuStrip();
        _contextMenu.Opening += ContextMenu_Opening;
        _contextMenu.Items.Add(Lang.T("ContextMenu.Copy"), null, (s, e) => CopyLine(false));
        _contextMenu.Items.Add(Lang.T("ContextMenu.CopyWithLineNum"), null, (s, e) => CopyLine(true));
        _contextMenu.Items.Add(Lang.T("ContextMenu.AppendCopy"), null, (s, e) => AppendCopyLine(false));

        _transformCopyMI = new ToolStripMenuItem(Lang.T("ContextMenu.TransformCopy"));
        // Each pair is a Lang.T key for the menu label and the transform that CopyTransformed
        // applies.
        var transforms = new (string Key, TextTransformType Type)[]
        {
            ("Transform.Base64Encode", TextTransformType.Base64Encode),
            ("Transform.Base64Decode", TextTransformType.Base64Decode),
            ("Transform.UrlEncode", TextTransformType.UrlEncode),
            ("Transform.UrlDecode", TextTransformType.UrlDecode),
            ("Transform.HexEncode", TextTransformType.HexEncode),
            ("Transform.HexDecode", TextTransformType.HexDecode),
            ("Transform.ToUpper", TextTransformType.ToUpper),
            ("Transform.ToLower", TextTransformType.ToLower),
            ("Transform.Sha256", TextTransformType.Sha256),
            ("Transform.Md5", TextTransformType.Md5),
            ("Transform.UnixToDatetime", TextTransformType.UnixToDatetime),
        };
        foreach (var (key, type) in transforms)
        {
            // A local copy of the loop value, so each menu lambda holds its own transform type.
            var captured = type;
            _transformCopyMI.DropDownItems.Add(Lang.T(key), null, (s, e) => CopyTransformed(captured));
        }
        _contextMenu.Items.Add(_transformCopyMI);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(Lang.T("ContextMenu.Bookmark"), null, (s, e) => ToggleBookmark());
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(Lang.T("ContextMenu.ExternalEditor"), null, (s, e) => OpenInExternalEditor());
        _contextMenu.Items.Add(new ToolStripSeparator());

        // Acts as a toggle. If the right-clicked line is already pinned it unpins. Otherwise it
        // pins that line. When no line resolves, nothing changes, even if another line is pinned.
        _pinLineMI = new ToolStripMenuItem("", null, (_, _) =>
        {
            long? line = GetContextMenuLine();
            if (_pinnedLineNumber.HasValue && _pinnedLineNumber == line)
            {
                SetPinnedLine(null);
                return;
            }
            if (line.HasValue)
                SetPinnedLine(line.Value);
        });
        _contextMenu.Items.Add(_pinLineMI);
        _unpinMI = new ToolStripMenuItem("", null, (_, _) => SetPinnedLine(null));
        _contextMenu.Items.Add(_unpinMI);

        _csvSeparatorMI = new ToolStripSeparator();
        _contextMenu.Items.Add(_csvSeparatorMI);
        // The handler forwards _rightClickColIndex as it stands, and that field starts at -1.
        _csvFilterMI = new ToolStripMenuItem("", null, (_, _) =>
            CsvColumnFilterRequested?.Invoke(this, _rightClickColIndex));
        _csvAggregateMI = new ToolStripMenuItem("", null, (_, _) =>
            CsvColumnAggregateRequested?.Invoke(this, _rightClickColIndex));
        _contextMenu.Items.Add(_csvFilterMI);
        _contextMenu.Items.Add(_csvAggregateMI);
        ContextMenuStrip = _contextMenu;
    }

    /// <summary>
    /// Stops everything that could touch the control after disposal: the profiling worker, timers,
    /// the watcher and cached fonts.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // resetState is false because only cancellation matters here. The profiling progress
            // fields are not needed once the control is gone.
            CancelCsvProfiling(resetState: false);
            InvalidateSmallPlainSegmentWidthCache();
            _controlCharFont?.Dispose();
            _controlCharFont = null;
            _bookmarkTooltip.Dispose();
            _caretTimer.Stop();
            _caretTimer.Dispose();
            StopWatcher();
            if (_autoCopyTimer != null)
            {
                _autoCopyTimer.Stop();
                // The handler is detached before Dispose, so no tick already queued can reach
                // OnAutoCopyTick through this timer.
                _autoCopyTimer.Tick -= OnAutoCopyTick;
                _autoCopyTimer.Dispose();
                _autoCopyTimer = null;
            }
        }
        base.Dispose(disposing);
    }

    public LargeFileDocument? Document
    {
        get => _document;
        // The order matters. Profiling is cancelled before _document changes, so the old worker's
        // version no longer matches. View and selection state is cleared before bookmarks, metrics
        // and background jobs start for the new file.
        set
        {
            // resetState true rewinds the profiled offset and completion flag, so the new document
            // is profiled from offset 0.
            CancelCsvProfiling(resetState: true);
            _document = value;
            // The old file's visible lines go too; a hidden view would keep them until it paints.
            _lastVisibleLines = Array.Empty<VisibleLine>();
            StopTail();
            _pinnedLineNumber = null;
            _pinnedLineText = null;
            _firstVisibleOffset = 0;
            _approxFirstVisibleLine = 0;
            _horizontalOffsetPixels = 0;
            _cachedMaxLinePixels = 0;
            _hScrollBar.Value = 0;
            MarkViewportDirty();
            SetCaretLine(null);
            _selectionEndLine = null;
            _selectionStartCol = 0;
            _selectionEndCol = 0;
            _csvKnownColumnCount = 0;
            _csvManualWidths = null;
            _csvWidthSamples = null;
            _csvSelStartCell = -1;
            _csvSelEndCell = -1;
            _csvSelStartOffset = -1;
            _csvSelEndOffset = -1;
            _isSelecting = false;
            // Cleared before LoadBookmarks so bookmarks from the previous file do not carry over.
            _bookmarks.Clear();
            if (_document != null)
            {
                // The separator is detected before StartCsvProfiling, which captures _columnSep
                // once for the whole scan.
                if (_columnViewEnabled)
                    DetectColumnSeparator();
                LoadBookmarks();
                RecalcLineNumberWidth();
            }
            // The previous file's minimap bitmap cache is released. It is rebuilt only when the
            // minimap is shown.
            _minimapCache?.Dispose();
            _minimapCache = null;
            _minimapDirty = true;
            _minimapBuilding = false;
            if (_showMinimap)
                StartBuildMinimapAsync();
            // A fresh list replaces the old one instead of clearing it, so any code still holding
            // the old list keeps its contents.
            _filterHitOffsets = new List<long>();
            _filterDensityCache = null;
            // This runs even when the new document is null.
            StartLogRuleScanAsync();
            if (_document != null && _columnViewEnabled)
                StartCsvProfiling();
            UpdateScrollBars();
            Invalidate();
        }
    }

    public HighlightManager HighlightManager
    {
        get => _highlightManager;
        set
        {
            // A null manager is rejected with ArgumentNullException, so _highlightManager is never
            // null.
            _highlightManager = value ?? throw new ArgumentNullException(nameof(value));
            Invalidate();
        }
    }

    public long FirstVisibleLine
    {
        get => _approxFirstVisibleLine;
        // Negative values become 0. Setting the current value returns early without recomputing
        // the scroll bars or repainting.
        set
        {
            long clamped = Math.Max(0, value);
            if (_firstVisibleLine == clamped) return;
            _firstVisibleLine = clamped;
            UpdateScrollBars();
            Invalidate();
        }
    }

    public int HorizontalOffset
    {
        get => _horizontalOffsetPixels;
        // The request is clamped to 0 and then to _cachedMaxLinePixels. For example, with value
        // 500 and _cachedMaxLinePixels 300, the offset becomes 300, and the bar value is capped
        // again at Maximum - LargeChange.
        set
        {
            int clamped = Math.Max(0, value);
            if (_horizontalOffsetPixels == clamped) return;
            _horizontalOffsetPixels = Math.Min(clamped, _cachedMaxLinePixels);
            int maxValue = Math.Max(0, _hScrollBar.Maximum - _hScrollBar.LargeChange);
            _hScrollBar.Value = Math.Min(_horizontalOffsetPixels, maxValue);
            Invalidate();
        }
    }

    public bool ShowLineNumbers
    {
        get => _showLineNumbers;
        set
        {
            if (_showLineNumbers == value) return;
            _showLineNumbers = value;
            Invalidate();
        }
    }

    public int LineNumberAreaWidth
    {
        get => _lineNumberAreaWidth;
        set
        {
            // Widths under 20 are ignored silently and leave the configured width unchanged.
            if (value < 20) return;
            _configuredLineNumberAreaWidth = value;
            RecalcLineNumberWidth();
            Invalidate();
        }
    }

    public void RefreshLineNumberAreaWidth()
    {
        RecalcLineNumberWidth();
        Invalidate();
    }

    public int CaretBlinkInterval
    {
        get => _caretTimer.Interval;
        set
        {
            // Values under 100 are ignored, so the caret never blinks faster than every 100 ms.
            if (value >= 100)
                _caretTimer.Interval = value;
        }
    }

    public int ScrollBarPageLines { get; set; }
    public int LongLineHighlightChars { get; set; }

    public Core.Folding.FoldingManager? Folding
    {
        get => _folding;
        // The handler is detached from the old manager before attaching to the new one. Without
        // this, the old manager would keep raising refreshes and repeated assignment would stack
        // handlers.
        set
        {
            if (_folding != null)
                _folding.ParseChunkCompleted -= OnFoldingChunkCompleted;
            _folding = value;
            if (_folding != null)
                _folding.ParseChunkCompleted += OnFoldingChunkCompleted;
            RecalcLineNumberWidth();
            MarkViewportDirty();
            UpdateScrollBars();
            Invalidate();
        }
    }

    /// <summary>
    /// BeginInvoke queues the refresh onto the control's UI thread, so the event may be raised from
    /// any thread. Before the handle exists, the refresh is skipped.
    /// </summary>
    private void OnFoldingChunkCompleted(object? sender, EventArgs e)
    {
        if (IsHandleCreated)
            BeginInvoke(() => { RecalcLineNumberWidth(); MarkViewportDirty(); UpdateScrollBars(); Invalidate(); });
    }

    public bool SyntaxHighlightEnabled { get; set; }

    // ─── Block (Rectangle) Selection ───────────────────────────────────────

    /// <summary>
    /// 마우스 X 좌표에서 디스플레이 컬럼 인덱스 반환 (-1 = 해당 없음).
    /// CSV 컬럼 경계선 ±5px 이내면 컬럼 경계 인덱스를 반환.
    /// </summary>
    private int HitTestColumnBorder(int mouseX)
    {
        if (!_columnViewEnabled || _columnWidths == null) return -1;
        var textBounds = GetTextAreaBounds();
        // Borders are found by adding column widths from the text area's left edge minus the
        // horizontal scroll. For example, with left 80, offset 0 and widths [64, 100], the borders
        // fall at 144 and 244, so a mouse X of 148 returns 0.
        int x = textBounds.Left - _horizontalOffsetPixels;
        for (int i = 0; i < _columnWidths.Length; i++)
        {
            x += _columnWidths[i];
            if (Math.Abs(mouseX - x) <= 5) return i;
        }
        return -1;
    }

    /// <summary>
    /// Counts raw separator characters. Null gives 0, an empty line gives 1, and "a,b,,c" gives 4.
    /// </summary>
    private int CountCsvColumns(string lineText)
    {
        if (lineText == null)
            return 0;
        if (lineText.Length == 0)
            return 1;
        return lineText.Count(c => c == _columnSep) + 1;
    }

    /// <summary>
    /// Covers columns seen in any line so far as well as columns that already have a width.
    /// </summary>
    private int GetCsvSelectableColumnCount()
        => Math.Max(_csvKnownColumnCount, _columnWidths?.Length ?? 0);

    /// <summary>
    /// The known count only grows. It returns true when this line has more columns than any line
    /// before it, after widening the width arrays and invalidating the horizontal extent.
    /// </summary>
    private bool UpdateCsvColumnKnowledge(string lineText)
    {
        int countInLine = CountCsvColumns(lineText);
        if (countInLine <= _csvKnownColumnCount)
            return false;

        _csvKnownColumnCount = countInLine;
        EnsureCsvWidthCapacity(_csvKnownColumnCount);
        _cachedMaxLinePixels = 0;
        _contentMetricsDirty = true;
        return true;
    }

    /// <summary>
    /// Grows _columnWidths, _csvManualWidths and _csvWidthSamples to at least columnCount and never
    /// shrinks them. Zero or negative counts do nothing.
    /// </summary>
    private void EnsureCsvWidthCapacity(int columnCount)
    {
        if (columnCount <= 0) return;

        // This evaluates to eight character widths for any non-negative _charWidth. For example,
        // _charWidth 8 gives 64 px.
        int defaultWidth = Math.Max(_charWidth * 4, _charWidth * 8);
        int required = columnCount;

        if (_columnWidths == null)
            _columnWidths = new int[required];
        else if (_columnWidths.Length < required)
            Array.Resize(ref _columnWidths, required);

        // The target is raised to the existing width array length, so the manual-width and sample
        // arrays are never shorter than _columnWidths.
        required = Math.Max(required, _columnWidths.Length);

        if (_csvManualWidths == null)
            _csvManualWidths = new int[required];
        else if (_csvManualWidths.Length < required)
            Array.Resize(ref _csvManualWidths, required);

        if (_csvWidthSamples == null)
            _csvWidthSamples = new string[required];
        else if (_csvWidthSamples.Length < required)
            Array.Resize(ref _csvWidthSamples, required);

        // A positive manual width wins over any auto width. Columns still at 0 or less get the
        // default width.
        int shared = Math.Min(_columnWidths.Length, _csvManualWidths?.Length ?? 0);
        for (int i = 0; i < shared; i++)
        {
            if (_csvManualWidths != null && _csvManualWidths[i] > 0)
                _columnWidths[i] = _csvManualWidths[i];
            else if (_columnWidths[i] <= 0)
                _columnWidths[i] = defaultWidth;
        }
        for (int i = shared; i < _columnWidths.Length; i++)
        {
            if (_columnWidths[i] <= 0)
                _columnWidths[i] = defaultWidth;
        }
    }

    /// <summary>
    /// 보이는 줄에서 각 컬럼 너비를 측정해 _columnWidths 갱신.
    /// _csvManualWidths에 명시된 컬럼(&gt;0)은 덮어쓰지 않음.
    /// 너비가 실제로 커졌을 때만 _cachedMaxLinePixels 리셋.
    /// </summary>
    private void UpdateCsvDisplayWidths(Graphics g, string lineText)
    {
        if (!_columnViewEnabled || lineText == null) return;

        bool changed = UpdateCsvColumnKnowledge(lineText);
        int countInLine = CountCsvColumns(lineText);

        if (countInLine <= 0) return;
        EnsureCsvWidthCapacity(countInLine);
        if (_columnWidths == null) return;
        int charPad = _charWidth; // 좌우 각 1글자 패딩

        // Split on the raw separator, matching the CountCsvColumns count for the same line.
        string[] cols = lineText.Split(_columnSep);
        for (int i = 0; i < cols.Length && i < _columnWidths.Length; i++)
        {
            if (_csvManualWidths != null && _csvManualWidths[i] > 0)
                continue; // 수동 리사이즈 컬럼은 auto 갱신 제외

            // Measured text width plus one character of padding on each side. For example, "abc"
            // at 24 px with _charWidth 8 gives 24 + 16 = 40.
            int w = TextRenderer.MeasureText(g, cols[i], Font,
                        new Size(int.MaxValue, _lineHeight),
                        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + charPad * 2;
            // Auto widths only grow. A shorter cell never narrows a column, and the widest cell
            // text is kept as that column's sample.
            if (w > _columnWidths[i])
            {
                _columnWidths[i] = w;
                if (_csvWidthSamples != null)
                    _csvWidthSamples[i] = cols[i];
                changed = true;
            }
        }
        if (changed)
        {
            _cachedMaxLinePixels = 0;
            _contentMetricsDirty = true;
        }
    }

    /// <summary>
    /// Advancing _csvProfileVersion marks every chunk already posted under the old number as
    /// belonging to a cancelled run. The task reference is dropped without waiting for the worker
    /// to stop.
    /// </summary>
    private void CancelCsvProfiling(bool resetState)
    {
        _csvProfileVersion++;
        _csvProfileCts?.Cancel();
        _csvProfileCts?.Dispose();
        _csvProfileCts = null;
        _csvProfileTask = null;
        if (resetState)
        {
            _csvProfiledOffset = 0;
            _csvProfileComplete = false;
        }
    }

    /// <summary>
    /// Does nothing unless column view is on and a document is loaded. It cancels any earlier run
    /// first, so at most one run is tracked.
    /// </summary>
    private void StartCsvProfiling()
    {
        if (!_columnViewEnabled || _document == null)
            return;

        CancelCsvProfiling(resetState: true);

        // The document, separator and version are copied into locals, so the worker never reads
        // fields that the UI thread may change mid-scan.
        int version = _csvProfileVersion;
        var document = _document;
        char separator = _columnSep;
        var cts = new CancellationTokenSource();
        _csvProfileCts = cts;
        _csvProfileTask = Task.Run(() =>
        {
            // Cancellation surfaces as OperationCanceledException and ends the task quietly.
            try { ProfileCsvColumnsAsync(document, separator, version, cts.Token); }
            catch (OperationCanceledException) { }
        }, cts.Token);
    }

    /// <summary>
    /// Runs on the worker task. It feeds each raw line into the shared sample array and posts a
    /// snapshot every 512 lines or every 200 ms, whichever comes first.
    /// </summary>
    private void ProfileCsvColumnsAsync(LargeFileDocument document, char separator, int version, CancellationToken ct)
    {
        var columnSamples = Array.Empty<string>();
        int linesSinceFlush = 0;
        long lastProfiledOffset = 0;
        var flushSw = System.Diagnostics.Stopwatch.StartNew();

        foreach (var (offset, lineText) in document.EnumerateRawLinesFromOffset(0))
        {
            ct.ThrowIfCancellationRequested();
            lastProfiledOffset = offset;
            ProfileCsvLine(lineText, separator, ref columnSamples);
            linesSinceFlush++;

            if (linesSinceFlush >= 512 || flushSw.ElapsedMilliseconds >= 200)
            {
                PostCsvProfileChunk(version, lastProfiledOffset, columnSamples, isComplete: false);
                linesSinceFlush = 0;
                flushSw.Restart();
                // A 1 ms pause between chunks. WaitOne returns true when cancellation was
                // signalled, and the throw then ends the scan.
                if (ct.WaitHandle.WaitOne(1))
                    ct.ThrowIfCancellationRequested();
            }
        }

        // The final chunk reports the full file size as the profiled offset and marks completion.
        // For an empty file, this is the only chunk, with no samples.
        PostCsvProfileChunk(version, document.FileSize, columnSamples, isComplete: true);
    }

    /// <summary>
    /// Keeps the longest text seen for each column index, by character count. For example, "a,bb"
    /// then "ccc,d" leaves ["ccc", "bb"]. The array grows by one slot whenever a line has more
    /// columns than any before it.
    /// </summary>
    private static void ProfileCsvLine(string lineText, char separator, ref string[] samples)
    {
        int columnCount = 0;
        int start = 0;
        while (true)
        {
            int end = lineText.IndexOf(separator, start);
            int length = end < 0 ? lineText.Length - start : end - start;

            if (columnCount >= samples.Length)
                Array.Resize(ref samples, columnCount + 1);

            string? current = samples[columnCount];
            // The first value seen for a column always fills an empty slot, even when it is an
            // empty string.
            if (current == null || length > current.Length)
                samples[columnCount] = lineText.Substring(start, Math.Max(0, length));

            if (end < 0)
                break;

            columnCount++;
            start = end + 1;
        }
    }

    /// <summary>
    /// Posts nothing when the control has no handle or is disposed.
    /// </summary>
    private void PostCsvProfileChunk(int version, long profiledOffset, string[] samples, bool isComplete)
    {
        if (!IsHandleCreated || IsDisposed)
            return;

        // The worker keeps replacing entries and resizing its array, so the UI thread gets its own
        // copy fixed at this moment.
        var snapshot = (string[])samples.Clone();
        BeginInvoke(() => ApplyCsvProfileChunk(version, profiledOffset, snapshot, isComplete));
    }
}
