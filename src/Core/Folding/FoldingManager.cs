/*
 * Parses a loaded document into fold ranges, syntax tokens and structure tokens on background
 * tasks, chunk by chunk, and answers the editor's fold, collapse and line-mapping queries from the
 * merged results. Start resets every index and schedules ScheduleNextChunk, whose worker runs
 * ParseNextChunk: it reads lines with ReadParsedChunk, feeds them to the IFoldingParser with
 * parser state carried across chunks, merges results under _lock via UpsertFolds, stores
 * checkpoints, and raises ParseChunkCompleted and ParseProgressChanged. Parsing advances only as
 * far as NotifyVisibleRange, pending collapse requests or CollapseAll demand, at most
 * MaxChunksPerPass chunks per task. Collapsing a fold whose end is not yet known queues
 * ScheduleResolveFold, which runs ResolveFoldEnd to find the end from indexed tokens, a checkpoint
 * or a full parser scan. Query methods take _lock, mostly through TimedLockScope, and rebuild
 * sorted caches lazily after InvalidateCache or InvalidateCollapsedCache clears them.
 */
using LargeFileViewer.Diagnostics;
using System.Diagnostics;

namespace LargeFileViewer.Core.Folding;

/// <summary>
/// Tracks parsed lines and syntax-aware fold metadata for one loaded document as data arrives locally.
/// </summary>
public sealed class FoldingManager : IDisposable
{
    /// <summary>
    /// Lines per chunk in normal background parsing; each chunk is parsed, merged and announced
    /// before the next one is considered.
    /// </summary>
    private const int ChunkSize = 2000;
    /// <summary>
    /// Larger chunk used while a collapsed unfinalized fold awaits its end or collapse-all is
    /// pending, so the scan reaches distant closers with fewer merge and notify rounds.
    /// </summary>
    private const int PriorityResolveChunkSize = 20000;
    /// <summary>
    /// Upper bound on chunks one worker task processes before a fresh task takes over.
    /// </summary>
    private const int MaxChunksPerPass = 64;
    /// <summary>
    /// Minimum line distance between two checkpoints taken at the same pending depth; a change of
    /// depth bypasses it.
    /// </summary>
    private const int CheckpointLineInterval = 20000;
    /// <summary>
    /// Cap on stored checkpoints; when exceeded the oldest is dropped, so the saved states cover
    /// the most recently parsed part of the document.
    /// </summary>
    private const int MaxCheckpointCount = 128;
    /// <summary>
    /// A timed lock scope logs only when its wait time or its hold time reaches this many
    /// milliseconds.
    /// </summary>
    private const double LockTimingLogThresholdMs = 5;

    /// <summary>
    /// Every known fold in merge order; many queries scan it linearly, and it is the source for the
    /// sorted caches.
    /// </summary>
    private readonly List<FoldRange> _folds = new();
    /// <summary>
    /// Identity index: a fold reported again by a later chunk or by Finalize with the same start
    /// offset, column and depth updates the existing entry instead of adding a duplicate.
    /// </summary>
    private readonly Dictionary<(long StartOffset, int StartColumn, int Depth), FoldRange> _foldByKey = new();
    /// <summary>
    /// Groups folds by exact start offset so the instance FindBestAtStartOffset avoids a scan or
    /// sort.
    /// </summary>
    private readonly Dictionary<long, List<FoldRange>> _foldsByStartOffset = new();
    // Plain tokens remain in a list because lookups use index-based binary search.
    // Normal parsing appends in ascending order.
    private readonly List<SyntaxToken> _tokens = new();
    /// <summary>
    /// Structure tokens appended in parse order; TryResolveFoldEndFromIndexedTokens binary-searches
    /// a copy of this list by Offset.
    /// </summary>
    private readonly List<StructureToken> _structureTokens = new();
    /// <summary>
    /// Parser states saved at chunk ends while folds are open, in ascending resume order;
    /// ResolveFoldEnd searches them from newest to oldest.
    /// </summary>
    private readonly List<ParserCheckpoint> _checkpoints = new();
    /// <summary>
    /// Keys of collapsed folds still awaiting their end; while non-empty, parsing uses the larger
    /// chunk size and keeps going past the visible range.
    /// </summary>
    private readonly HashSet<(long StartOffset, int StartColumn, int Depth)> _pendingFinalizeRequests = new();
    /// <summary>
    /// Keys with a resolve task currently running, so repeated toggles do not start a second task
    /// for the same fold.
    /// </summary>
    private readonly HashSet<(long StartOffset, int StartColumn, int Depth)> _resolvingFoldRequests = new();
    /// <summary>
    /// Guards the collections, caches and _collapsedFoldCount; the scalar parse-cursor fields are
    /// read and written outside it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Replaced on Start; every task captures the token current at scheduling time, so cancelling
    /// the old source stops the previous document's workers.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Line and pending depth recorded at the last checkpoint; -1 means none yet, which makes the
    /// first chunk ending with an open fold take a checkpoint.
    /// </summary>
    private long _lastCheckpointLine = -1;
    private int _lastCheckpointDepth = -1;

    private IFoldingParser? _parser;
    private LargeFileDocument? _document;
    /// <summary>
    /// Exclusive line and byte position up to which chunks have been parsed and merged; the next
    /// read resumes here.
    /// </summary>
    private long _parsedUpToLine;
    private long _parsedUpToOffset;
    /// <summary>
    /// Highest visible offset reported so far; it only grows until Start resets it.
    /// </summary>
    private long _requestedVisibleOffset;
    /// <summary>
    /// Parser-owned nesting depth and state, passed by ref into Parse and Finalize so they carry
    /// across chunk boundaries; chunks must therefore be parsed strictly in file order.
    /// </summary>
    private int _pendingDepth;
    private object? _parserState;
    private bool _parseFinished;
    private bool _parsing;
    /// <summary>
    /// Set by a worker that stopped at MaxChunksPerPass, telling the ScheduleNextChunk wrapper to
    /// start another task.
    /// </summary>
    private bool _continueParsing;
    /// <summary>
    /// While true, every fold merged by UpsertFolds is collapsed on arrival, extending CollapseAll
    /// to folds not parsed yet.
    /// </summary>
    private bool _collapseAllPending;
    /// <summary>
    /// Number of folds whose IsCollapsed is true; lets many queries return at once when nothing is
    /// collapsed.
    /// </summary>
    private int _collapsedFoldCount;
    /// <summary>
    /// Lazily built sorted views of _folds; null means the view is rebuilt on next use.
    /// </summary>
    private List<FoldRange>? _collapsedCache;
    private List<FoldRange>? _foldsByStartOffsetCache;
    private List<FoldRange>? _collapsedByStartOffsetCache;
    /// <summary>
    /// Furthest offset announced through ReportProgress; accessed with Interlocked because the
    /// parse worker, lookahead reads and readers touch it from different threads.
    /// </summary>
    private long _progressUpToOffset;

    /// <summary>
    /// Drops every cached view; used when fold membership changes wholesale, as in Start and Stop.
    /// </summary>
    private void InvalidateCache()
    {
        InvalidateCollapsedCache();
        _foldsByStartOffsetCache = null;
    }

    /// <summary>
    /// Drops only the collapsed views; the start-offset view stays valid because collapsing does
    /// not alter its ordering or membership.
    /// </summary>
    private void InvalidateCollapsedCache()
    {
        _collapsedCache = null;
        _collapsedByStartOffsetCache = null;
    }

    /// <summary>
    /// The returned scope holds _lock until disposed, so callers wrap it in using.
    /// </summary>
    private TimedLockScope EnterTimedLock(string operation, bool enabled) =>
        new(_lock, operation, enabled);

    /// <summary>
    /// Checked on each lock entry, so enabling debug logging for Folding takes effect without
    /// restarting the parse.
    /// </summary>
    private static bool IsFoldingLockTimingEnabled() =>
        GalvomexLog.IsEnabled(GalvomexLogCategory.Folding, GalvomexLogLevel.Debug);

    /// <summary>
    /// Returns finalized collapsed folds ordered by StartLine, building the list on first use after
    /// invalidation; callers hold _lock and share the cached list.
    /// </summary>
    private List<FoldRange> GetSortedCollapsed()
    {
        if (_collapsedCache is not null)
            return _collapsedCache;

        _collapsedCache = _folds
            .Where(f => f.IsFinalized && f.IsCollapsed)
            .OrderBy(f => f.StartLine)
            .ToList();
        return _collapsedCache;
    }

    /// <summary>
    /// Orders all folds, finalized or not, by start offset, then column, then depth, matching
    /// CompareByStartOffset so binary searches over it agree with incremental inserts.
    /// </summary>
    private List<FoldRange> GetSortedByStartOffset()
    {
        if (_foldsByStartOffsetCache is not null)
            return _foldsByStartOffsetCache;

        _foldsByStartOffsetCache = _folds
            .OrderBy(f => f.StartOffset)
            .ThenBy(f => f.StartColumn)
            .ThenBy(f => f.Depth)
            .ToList();
        return _foldsByStartOffsetCache;
    }

    /// <summary>
    /// Same ordering as GetSortedByStartOffset restricted to finalized collapsed folds; used for
    /// containment checks and copied before it is handed to callers.
    /// </summary>
    private List<FoldRange> GetSortedCollapsedByStartOffset()
    {
        if (_collapsedByStartOffsetCache is not null)
            return _collapsedByStartOffsetCache;

        _collapsedByStartOffsetCache = _folds
            .Where(f => f.IsFinalized && f.IsCollapsed)
            .OrderBy(f => f.StartOffset)
            .ThenBy(f => f.StartColumn)
            .ThenBy(f => f.Depth)
            .ToList();
        return _collapsedByStartOffsetCache;
    }

    /// <summary>
    /// Total order for the start-offset caches: offset, then column, then depth. For two folds at
    /// offset 40 with columns 2 and 5, the column-2 fold sorts first; equal columns fall back to
    /// depth.
    /// </summary>
    private static int CompareByStartOffset(FoldRange left, FoldRange right)
    {
        int result = left.StartOffset.CompareTo(right.StartOffset);
        if (result != 0)
            return result;

        result = left.StartColumn.CompareTo(right.StartColumn);
        if (result != 0)
            return result;

        return left.Depth.CompareTo(right.Depth);
    }

    /// <summary>
    /// Keeps an already built start-offset cache sorted as folds arrive, so a merge does not force
    /// a full re-sort; if the cache was never built it stays null and is sorted later on demand.
    /// </summary>
    private void AddToStartOffsetCacheNoLock(FoldRange fold)
    {
        var cache = _foldsByStartOffsetCache;
        if (cache is null)
            return;

        // Chunks usually yield folds in ascending start order, so the common case is a plain
        // append.
        if (cache.Count == 0 || CompareByStartOffset(cache[^1], fold) <= 0)
        {
            cache.Add(fold);
            return;
        }

        // Upper-bound binary search: finds the first entry that compares greater, so a fold equal
        // to existing entries goes after them. With keys 10, 20, 20, 30 and a new 20, low ends at
        // 3.
        int low = 0;
        int high = cache.Count;
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (CompareByStartOffset(cache[mid], fold) <= 0)
                low = mid + 1;
            else
                high = mid;
        }
        cache.Insert(low, fold);
    }

    /// <summary>
    /// Changes a fold's collapsed flag and keeps _collapsedFoldCount in step; returns false when
    /// nothing changed so callers can skip cache invalidation. Must be called with _lock held.
    /// </summary>
    private bool SetCollapsedNoLock(FoldRange fold, bool collapsed)
    {
        if (fold.IsCollapsed == collapsed)
            return false;

        fold.IsCollapsed = collapsed;
        _collapsedFoldCount += collapsed ? 1 : -1;
        // Clamps at zero so the count never goes negative and the zero-count shortcuts keep
        // working.
        if (_collapsedFoldCount < 0)
            _collapsedFoldCount = 0;
        return true;
    }

    /// <summary>
    /// Raised on a background thread when new fold ranges have been parsed.
    /// Callers must marshal to the UI thread before invalidating the canvas.
    /// </summary>
    public event EventHandler? ParseChunkCompleted;

    /// <summary>
    /// Raised on a background thread when the indexed fold parser makes visible progress.
    /// Callers must marshal to the UI thread before reading progress and refreshing status UI.
    /// </summary>
    public event EventHandler? ParseProgressChanged;

    /// <summary>True while an active document-backed fold parser is attached.</summary>
    public bool IsEnabled => _parser is not null && _document is not null;

    /// <summary>True once the parser has reached the end of the document.</summary>
    public bool IsParseFinished => _parseFinished;

    /// <summary>True while a parse worker task is currently executing.</summary>
    public bool IsParsing => _parsing;

    /// <summary>The exclusive last line number successfully parsed so far.</summary>
    public long ParsedUpToLine => _parsedUpToLine;

    /// <summary>The byte offset that the parser has scanned up to.</summary>
    public long ParsedUpToOffset => _parsedUpToOffset;

    /// <summary>The best-known exact line count available, if any.</summary>
    public long? ParsedLineCountExact => _parseFinished ? _parsedUpToLine : null;

    /// <summary>The byte offset included by the last progress publish.</summary>
    public long ProgressUpToOffset => Math.Max(_parsedUpToOffset, Interlocked.Read(ref _progressUpToOffset));

    /// <summary>Total number of parsed fold ranges currently known.</summary>
    public int FoldCount
    {
        // Locked because background merges append to _folds.
        get { lock (_lock) return _folds.Count; }
    }

    /// <summary>
    /// Starts a new fold parsing pass for a freshly loaded document.
    /// Cancels any previously running parse task first.
    /// </summary>
    /// <param name="doc">The document to scan; must not be null.</param>
    /// <param name="parser">The syntax/language port that owns fold state transitions.</param>
    public void Start(LargeFileDocument doc, IFoldingParser parser)
    {
        // Cancelling first makes workers of the previous document, which hold the old token, stop
        // at their next check; the new source backs every task scheduled for this document.
        _cts.Cancel();
        _cts = new CancellationTokenSource();

        // Clears every collection and cache under the same lock the queries take.
        using (EnterTimedLock("Start", IsFoldingLockTimingEnabled()))
        {
            _collapseAllPending = false;
            _folds.Clear();
            _foldByKey.Clear();
            _foldsByStartOffset.Clear();
            _collapsedFoldCount = 0;
            _structureTokens.Clear();
            _checkpoints.Clear();
            _pendingFinalizeRequests.Clear();
            _resolvingFoldRequests.Clear();
            _tokens.Clear();
            InvalidateCache();
        }

        // Resets the parse cursor to the file start; these scalar fields are written outside the
        // lock, as elsewhere in the class.
        _document = doc;
        _parser = parser;
        _parsedUpToLine = 0;
        _parsedUpToOffset = 0;
        _requestedVisibleOffset = 0;
        _pendingDepth = 0;
        _parserState = null;
        _parseFinished = false;
        _parsing = false;
        _lastCheckpointLine = -1;
        _lastCheckpointDepth = -1;
        Interlocked.Exchange(ref _progressUpToOffset, 0);
        // Parses the first chunk right away; since _requestedVisibleOffset is 0, the pass stops
        // after that chunk unless a visible-range hint, toggle or collapse-all asks for more.
        ScheduleNextChunk(_cts.Token);
    }

    /// <summary>Cancels any in-flight background scan without disposing the manager.</summary>
    public void Stop()
    {
        // Detaching the document and parser makes later scheduling calls return early.
        _cts.Cancel();
        _parser = null;
        _document = null;
        using (EnterTimedLock("Stop", IsFoldingLockTimingEnabled()))
        {
            _folds.Clear();
            _foldByKey.Clear();
            _foldsByStartOffset.Clear();
            _collapsedFoldCount = 0;
            _structureTokens.Clear();
            _checkpoints.Clear();
            _pendingFinalizeRequests.Clear();
            _resolvingFoldRequests.Clear();
            _tokens.Clear();
            InvalidateCache();
        }
        // The parse cursor fields are left as they are; Start resets them before any new parse.
        _parseFinished = false;
        _lastCheckpointLine = -1;
        _lastCheckpointDepth = -1;
        Interlocked.Exchange(ref _progressUpToOffset, 0);
    }

    /// <summary>
    /// Hints that the user has scrolled far enough that lines up to <paramref name="lastVisibleOffset"/>
    /// should be parsed sooner, even if <see cref="Start"/> was called without a position.
    /// </summary>
    /// <param name="lastVisibleOffset">File byte offset of the last line currently visible on screen.</param>
    public void NotifyVisibleRange(long lastVisibleOffset)
    {
        // Nothing to do once the whole file is parsed or no document is attached.
        if (_parseFinished || _document is null) return;

        // Keeps the furthest offset ever requested, so scrolling back up never shrinks the parse
        // target.
        _requestedVisibleOffset = Math.Max(_requestedVisibleOffset, lastVisibleOffset);

        // Starts a pass only when the cursor has not passed the target; a running worker rereads
        // _requestedVisibleOffset after each chunk. Example: parsed to 8000, request 12000 → a
        // pass is scheduled.
        if (!_parsing && _parsedUpToOffset <= _requestedVisibleOffset)
            ScheduleNextChunk(_cts.Token);
    }

    /// <summary>Toggles collapse for a fold that starts at <paramref name="lineNumber"/>. No-op if no fold starts there.</summary>
    public void Toggle(long lineNumber)
    {
        // Looks up a finalized fold by line, then takes the lock again to flip it; the lookup and
        // the flip are separate lock scopes.
        var fold = GetFoldStartingAt(lineNumber);
        if (fold is null) return;
        using (EnterTimedLock("Toggle", IsFoldingLockTimingEnabled()))
        {
            if (SetCollapsedNoLock(fold, !fold.IsCollapsed))
                InvalidateCollapsedCache();
        }
    }

    /// <summary>Toggles collapse for the intrinsic fold that starts at <paramref name="startOffset"/>.</summary>
    public void ToggleByOffset(long startOffset)
    {
        // Unlike Toggle, this can find folds whose end is not known yet.
        var fold = GetFoldStartingAtOffset(startOffset);
        if (fold is null) return;

        bool scheduleResolve = false;
        (long StartOffset, int StartColumn, int Depth) key = default;
        using (EnterTimedLock("ToggleByOffset", IsFoldingLockTimingEnabled()))
        {
            // Flips the flag even for an unfinalized fold, so it collapses before its end is
            // resolved.
            SetCollapsedNoLock(fold, !fold.IsCollapsed);

            key = (fold.StartOffset, fold.StartColumn, fold.Depth);
            // A collapsed open-ended fold is queued for end resolution; expanding it withdraws the
            // request so later passes can return to the smaller chunk size and the visible-range
            // limit.
            if (!fold.IsFinalized)
            {
                if (fold.IsCollapsed)
                {
                    _pendingFinalizeRequests.Add(key);
                    scheduleResolve = true;
                }
                else
                {
                    _pendingFinalizeRequests.Remove(key);
                }
            }

            InvalidateCollapsedCache();
        }

        // Resolution runs on its own task, and a parse pass is requested as well so indexed tokens
        // and checkpoints keep advancing; both start outside the lock.
        if (scheduleResolve)
        {
            ScheduleResolveFold(key, _cts.Token);
            ScheduleNextChunk(_cts.Token);
        }
    }

    /// <summary>Collapses every parsed fold that has already been finalized.</summary>
    public void CollapseAll()
    {
        using (EnterTimedLock("CollapseAll", IsFoldingLockTimingEnabled()))
        {
            // Unfinalized folds are left alone here; while the flag below is set, UpsertFolds
            // collapses every fold the parser reports afterwards, new or re-reported.
            foreach (var f in _folds.Where(f => f.IsFinalized))
                SetCollapsedNoLock(f, true);
            if (!_parseFinished)
                _collapseAllPending = true;
            InvalidateCollapsedCache();
        }
        // Keeps the parser running towards the end of the document; the ScheduleNextChunk wrapper
        // re-arms itself while the flag is set.
        if (!_parseFinished)
            ScheduleNextChunk(_cts.Token);
    }

    /// <summary>Expands every parsed fold.</summary>
    public void ExpandAll()
    {
        // Cancels a pending collapse-all first, so folds merged later arrive expanded; then
        // expands every fold, finalized or not.
        using (EnterTimedLock("ExpandAll", IsFoldingLockTimingEnabled()))
        {
            _collapseAllPending = false;
            foreach (var f in _folds) SetCollapsedNoLock(f, false);
            InvalidateCollapsedCache();
        }
    }

    /// <summary>Returns true if <paramref name="lineNumber"/> is hidden inside a currently-collapsed fold.</summary>
    public bool IsLineHidden(long lineNumber)
    {
        // Linear scan over all folds. The start line itself stays visible; lines StartLine+1
        // through EndLine count as hidden, so a collapsed fold 10–15 hides 11 to 15 here.
        using (EnterTimedLock("IsLineHidden", IsFoldingLockTimingEnabled()))
        {
            if (_collapsedFoldCount == 0) return false;
            foreach (var f in _folds)
                if (f.IsFinalized && f.IsCollapsed && lineNumber > f.StartLine && lineNumber <= f.EndLine)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Returns the innermost fold that starts at exactly <paramref name="lineNumber"/>,
    /// or null if none exists. Used to draw the expand/collapse marker.
    /// </summary>
    public FoldRange? GetFoldStartingAt(long lineNumber)
    {
        // Among finalized folds starting on the line, keeps the one with the lowest Depth; on
        // equal depth the first in merge order stays.
        using (EnterTimedLock("GetFoldStartingAt", IsFoldingLockTimingEnabled()))
        {
            FoldRange? best = null;
            foreach (var f in _folds)
                if (f.IsFinalized && f.StartLine == lineNumber)
                    if (best is null || f.Depth < best.Depth) best = f; // shallowest = innermost
            return best;
        }
    }

    /// <summary>Returns the innermost fold whose source token starts at <paramref name="startOffset"/>.</summary>
    public FoldRange? GetFoldStartingAtOffset(long startOffset)
    {
        using (EnterTimedLock("GetFoldStartingAtOffset", IsFoldingLockTimingEnabled()))
        {
            // Uses the start-offset index, includes unfinalized folds, and breaks ties by lowest
            // Depth, then lowest column.
            return FindBestAtStartOffset(startOffset, finalizedOnly: false, collapsedOnly: false);
        }
    }

    /// <summary>Returns syntax tokens whose source span starts on a line, ordered by column.</summary>
    public IReadOnlyList<SyntaxToken> GetTokensForLine(long lineNumber)
    {
        using (EnterTimedLock("GetTokensForLine", IsFoldingLockTimingEnabled()))
        {
            // Lower-bound binary search for the first token on lineNumber; it relies on _tokens
            // being ordered by LineNumber, which holds while chunks append in file order.
            int low = 0;
            int high = _tokens.Count - 1;
            int first = -1;

            while (low <= high)
            {
                int mid = (low + high) / 2;
                var token = _tokens[mid];
                if (token.LineNumber < lineNumber)
                {
                    low = mid + 1;
                    continue;
                }

                token = _tokens[mid];
                if (token.LineNumber > lineNumber)
                {
                    high = mid - 1;
                    continue;
                }

                // A match is recorded but the search continues leftward so earlier tokens on the
                // same line are found.
                first = mid;
                high = mid - 1;
            }

            if (first < 0)
                return [];

            // Tokens of one line are contiguous, so collection stops at the first token of another
            // line; they come back in stored order.
            var tokens = new List<SyntaxToken>();
            for (int i = first; i < _tokens.Count; i++)
            {
                var token = _tokens[i];
                if (token.LineNumber != lineNumber)
                    break;

                tokens.Add(token);
            }

            return tokens;
        }
    }

    /// <summary>Returns a stable snapshot of indexed structure tokens for long-running passes.</summary>
    public IReadOnlyList<StructureToken> GetStructureTokensSnapshot()
    {
        using (EnterTimedLock("GetStructureTokensSnapshot", IsFoldingLockTimingEnabled()))
        {
            // Returns a copy so a long-running reader can iterate without holding the lock while
            // merges keep appending.
            return _structureTokens.ToArray();
        }
    }

    /// <summary>
    /// Returns the fold that is currently collapsed and starts at <paramref name="lineNumber"/>,
    /// or null. Used by the renderer to show a "{...}" placeholder.
    /// </summary>
    public FoldRange? GetCollapsedFoldAt(long lineNumber)
    {
        using (EnterTimedLock("GetCollapsedFoldAt", IsFoldingLockTimingEnabled()))
        {
            // When several collapsed folds start on the same line, the first in merge order is
            // returned, not the lowest-depth one.
            if (_collapsedFoldCount == 0) return null;
            foreach (var f in _folds)
                if (f.IsFinalized && f.IsCollapsed && f.StartLine == lineNumber)
                    return f;
            return null;
        }
    }

    /// <summary>
    /// Returns the collapsed fold whose interior hides <paramref name="lineNumber"/>
    /// (i.e. StartLine &lt; lineNumber &lt;= EndLine), or null. Used by the renderer to
    /// detect lines that are hidden inside a collapsed region.
    /// </summary>
    public FoldRange? GetCollapsedFoldHidingLine(long lineNumber)
    {
        using (EnterTimedLock("GetCollapsedFoldHidingLine", IsFoldingLockTimingEnabled()))
        {
            // Same hidden-line rule as IsLineHidden; among matching folds the lowest Depth wins.
            if (_collapsedFoldCount == 0) return null;
            FoldRange? best = null;
            foreach (var f in _folds)
                if (f.IsFinalized && f.IsCollapsed && lineNumber > f.StartLine && lineNumber <= f.EndLine)
                    if (best is null || f.Depth < best.Depth) best = f;
            return best;
        }
    }

    /// <summary>
    /// Returns the most-nested collapsed fold whose parser token starts at
    /// <paramref name="startOffset"/>, or null. Offset matches are used when the
    /// placeholder layout row is already known from an editor range.
    /// </summary>
    public FoldRange? GetCollapsedFoldAtOffset(long startOffset)
    {
        using (EnterTimedLock("GetCollapsedFoldAtOffset", IsFoldingLockTimingEnabled()))
        {
            // Unlike the line-based lookups, this includes collapsed folds whose end is not
            // resolved yet.
            if (_collapsedFoldCount == 0) return null;
            return FindBestAtStartOffset(startOffset, finalizedOnly: false, collapsedOnly: true);
        }
    }

    /// <summary>Returns the innermost collapsed fold whose hidden source interval contains an offset.</summary>
    public FoldRange? GetCollapsedFoldContainingOffset(long offset)
    {
        using (EnterTimedLock("GetCollapsedFoldContainingOffset", IsFoldingLockTimingEnabled()))
        {
            if (_collapsedFoldCount == 0)
                return null;

            // Positions first on the last fold starting at or before offset: the lower bound is
            // stepped back one when it lands past the end or on a fold starting after offset.
            // Example: starts 5, 12, 30 and offset 20 → lower bound 2 (start 30), stepped back to
            // 1 (start 12).
            var byStart = GetSortedByStartOffset();
            int first = FindFirstByStartOffset(byStart, offset);
            if (first >= byStart.Count || byStart[first].StartOffset > offset)
                first--;

            FoldRange? best = null;
            // Scans back to the start of the list with no early exit, since an enclosing fold can
            // start far before offset. A collapsed fold qualifies when StartOffset < offset <
            // effective end, finalized or not; the lowest Depth among them wins.
            for (int i = first; i >= 0; i--)
            {
                var fold = byStart[i];
                // `first` may point at a fold exactly at `offset`; that is a visible
                // boundary marker, not an internal hidden position.
                if (!fold.IsCollapsed || fold.StartOffset >= offset)
                    continue;

                // Open-ended folds reach the current parse position, so their hidden interval
                // grows as parsing advances.
                long endOffset = GetEffectiveFoldEndOffset(fold);
                if (endOffset <= offset)
                    continue;

                if (best is null || fold.Depth < best.Depth)
                    best = fold;
            }

            return best;
        }
    }

    /// <summary>Returns the exclusive source end offset used when mapping a fold to visible rows.</summary>
    public long GetEffectiveFoldEndOffset(FoldRange fold)
    {
        // Finalized folds use their stored end. Otherwise the end is the parse cursor, clamped to
        // the file size and never before the fold's start. Example: start 500, parsed 4096, file
        // 3000 → 3000; start 5000, parsed 4096 → 5000. Reads the cursor without the lock.
        if (fold.IsFinalized)
            return fold.EndOffset;

        long endExclusive = _parsedUpToOffset;
        if (_document is not null)
            endExclusive = Math.Min(endExclusive, _document.FileSize);

        return Math.Max(fold.StartOffset, endExclusive);
    }

    /// <summary>
    /// Total number of file lines currently hidden inside collapsed folds.
    /// Consumers add it back when they need to map between displayed (editor)
    /// line numbers and the underlying file line numbers.
    /// </summary>
    public long GetTotalCollapsedLines()
    {
        // Walk disjoint collapsed spans in file order. A collapsed child nested
        // inside an outer collapsed fold must not be counted as separately hidden.
        var collapsed = GetCollapsedSpansForScroll();

        // coveredThrough is the highest EndLine seen so far; any part of a later span at or below
        // it is already accounted for. Example: spans (10,15) and (12,14): the first hides 11–14,
        // four lines; for the second hiddenStart is 16, past hiddenEnd 13, so nothing is added.
        long hidden = 0;
        long coveredThrough = -1;
        foreach (var span in collapsed)
        {
            long hiddenStart = Math.Max(span.StartLine + 1, coveredThrough + 1);
            long hiddenEnd = span.EndLine - 1; // last line still visible
            if (hiddenEnd >= hiddenStart) hidden += hiddenEnd - hiddenStart + 1;
            coveredThrough = Math.Max(coveredThrough, span.EndLine);
        }
        return hidden;
    }

    /// <summary>
    /// Counts the file lines hidden inside collapsed folds strictly before
    /// <paramref name="fileLine"/>.
    /// </summary>
    /// <param name="fileLine">Underlying file line number.</param>
    /// <returns>Number of hidden lines strictly before <paramref name="fileLine"/>.</returns>
    public long GetCollapsedLinesBefore(long fileLine)
    {
        // Same disjoint scan as GetTotalCollapsedLines, but only count hidden
        // lines that lie strictly before fileLine.
        var collapsed = GetCollapsedSpansForScroll();

        // Spans are sorted by StartLine, so once one starts at or after fileLine no later span can
        // hide earlier lines. Example: span (10,15) and fileLine 13 → hiddenStart 11, hiddenEnd
        // 12, result 2.
        long hidden = 0;
        long coveredThrough = -1;
        foreach (var span in collapsed)
        {
            if (span.StartLine >= fileLine) break;
            long hiddenStart = Math.Max(span.StartLine + 1, coveredThrough + 1);
            long hiddenEnd = Math.Min(span.EndLine - 1, fileLine - 1);
            if (hiddenEnd >= hiddenStart)
                hidden += hiddenEnd - hiddenStart + 1;
            coveredThrough = Math.Max(coveredThrough, span.EndLine);
        }
        return hidden;
    }

    /// <summary>
    /// Maps a visible (editor) line number to the underlying file line number by
    /// summing in the hidden counts for each collapsed fold that comes before it.
    /// </summary>
    public long VisibleLineToFileLine(long visibleLine)
    {
        // Inverse of GetCollapsedLinesBefore: walk forward through the collapsed
        // folds in file order, restoring hidden lines back onto the desired visible index.
        var collapsed = GetCollapsedSpansForScroll();

        // Trace with one span (10,15) and visibleLine 12: ten lines fit before the fold, so
        // fileLine jumps to 10 and visibleIndex to 10; the start line makes it 11 and fileLine
        // moves to EndLine 15; the one remaining line gives 16. GetCollapsedLinesBefore(16) is 4,
        // and 16 − 4 = 12 confirms the inverse.
        long fileLine = 0;
        long visibleIndex = 0; // visible lines emitted so far
        int ci = 0;

        while (visibleIndex < visibleLine)
        {
            // Find the next collapsed fold that starts at or after current fileLine
            while (ci < collapsed.Count && collapsed[ci].StartLine < fileLine)
                ci++;
            // Spans starting before fileLine, including ones nested inside a fold just skipped,
            // are passed over; with none left the limit is unbounded, so the remaining lines map
            // one to one.
            long nextStart = ci < collapsed.Count ? collapsed[ci].StartLine : long.MaxValue;

            // Lines available before the next collapsed fold
            long availableBefore = nextStart - fileLine;
            long needed = visibleLine - visibleIndex;

            if (needed <= availableBefore)
            {
                fileLine += needed;
                break;
            }

            // Move to the collapsed fold's start and skip the hidden interior
            fileLine = nextStart;
            visibleIndex += availableBefore;

            // Skip hidden interior lines (they're not visible)
            visibleIndex++; // the fold start line itself is visible
            // EndLine is the next visible line after the fold's start line and corresponds to the
            // updated visibleIndex; the next round counts available lines from it.
            fileLine = collapsed[ci].EndLine; // jump past the hidden interior
            ci++;
        }

        return fileLine;
    }

    /// <summary>
    /// Returns all currently-collapsed ranges, useful for the renderer to know which
    /// visible lines hide hidden content.
    /// </summary>
    public IReadOnlyList<FoldRange> GetCollapsedRanges()
    {
        using (EnterTimedLock("GetCollapsedRanges", IsFoldingLockTimingEnabled()))
        {
            // Finalized collapsed folds in merge order, returned as a fresh list.
            if (_collapsedFoldCount == 0) return [];

            var list = new List<FoldRange>();
            foreach (var f in _folds)
                if (f.IsFinalized && f.IsCollapsed) list.Add(f);
            return list;
        }
    }

    /// <summary>
    /// Returns currently-collapsed ranges by source start, shallowest first at
    /// the same start. Editor row mapping uses this to collapse candidate rows directly.
    /// </summary>
    public IReadOnlyList<FoldRange> GetCollapsedRangesByOffset()
    {
        using (EnterTimedLock("GetCollapsedRangesByOffset", IsFoldingLockTimingEnabled()))
        {
            if (_collapsedFoldCount == 0) return [];
            // Copies the cached sorted list so the caller's list is unaffected when the cache is
            // cleared or rebuilt.
            return GetSortedCollapsedByStartOffset().ToList();
        }
    }

    /// <summary>
    /// Returns finalized folds that start or end within the given line range
    /// and are not currently collapsed. Used by the editor's fold-guide renderer
    /// to draw vertical lines along nested fold boundaries.
    /// </summary>
    public IReadOnlyList<FoldRange> GetExpandedFoldsOverlapping(long startLine, long endLine)
    {
        using (EnterTimedLock("GetExpandedFoldsOverlapping", IsFoldingLockTimingEnabled()))
        {
            var results = new List<FoldRange>();
            // Inclusive overlap test on lines: a fold 10–20 matches a query 20–30 because EndLine
            // 20 ≥ 20.
            foreach (var f in _folds)
                if (f.IsFinalized && !f.IsCollapsed && f.StartLine <= endLine && f.EndLine >= startLine)
                    results.Add(f);
            return results;
        }
    }

    /// <summary>
    /// Returns expanded folds that overlap a byte-offset range.
    /// </summary>
    public IReadOnlyList<FoldRange> GetExpandedFoldsOverlappingOffsets(long startOffset, long endOffset)
    {
        using (EnterTimedLock("GetExpandedFoldsOverlappingOffsets", IsFoldingLockTimingEnabled()))
        {
            return CollectExpandedFoldsOverlappingOffsetsNoLock(startOffset, endOffset, excludeFoldsInsideCollapsedRanges: false);
        }
    }

    /// <summary>
    /// Returns expanded folds that should render as visible guides for an
    /// offset range. Folds whose source interval lies entirely inside an already
    /// collapsed range are omitted because their guide belongs to that hidden ancestor.
    /// </summary>
    public IReadOnlyList<FoldRange> GetGuideFoldsOverlappingOffsets(long startOffset, long endOffset)
    {
        using (EnterTimedLock("GetGuideFoldsOverlappingOffsets", IsFoldingLockTimingEnabled()))
        {
            return CollectExpandedFoldsOverlappingOffsetsNoLock(startOffset, endOffset, excludeFoldsInsideCollapsedRanges: true);
        }
    }

    /// <summary>
    /// Collects expanded folds that touch [startOffset, endOffset] in two scans around the lower
    /// bound of startOffset in the start-offset cache: backward for folds that start earlier and
    /// may still span the range, forward for folds that start inside it. Results go through a set,
    /// then are re-sorted by CompareByStartOffset because set order is unspecified. Caller holds
    /// _lock.
    /// </summary>
    private List<FoldRange> CollectExpandedFoldsOverlappingOffsetsNoLock(
        long startOffset,
        long endOffset,
        bool excludeFoldsInsideCollapsedRanges)
    {
        var byStart = GetSortedByStartOffset();
        var results = new List<FoldRange>();
        var seen = new HashSet<FoldRange>();

        // Optionally drops folds lying inside a collapsed ancestor before they are recorded.
        void AddIfVisible(FoldRange fold)
        {
            if (excludeFoldsInsideCollapsedRanges && IsInsideCollapsedRangeNoLock(fold))
                return;
            seen.Add(fold);
        }

        int first = FindFirstByStartOffset(byStart, startOffset);
        // Every fold visited here starts before startOffset. Collapsed folds are skipped;
        // open-ended ones are included since their end is at least the parse cursor; finalized
        // ones count when they end at or after startOffset.
        for (int i = first - 1; i >= 0; i--)
        {
            var f = byStart[i];
            if (f.IsCollapsed)
                continue;

            if (!f.IsFinalized)
            {
                if (f.StartOffset <= startOffset)
                    AddIfVisible(f);
                continue;
            }

            if (f.EndOffset >= startOffset)
            {
                AddIfVisible(f);
                continue;
            }

            // Folds are sparse: a nested fold can end before startOffset while
            // an enclosing fold further back still spans it. Only stop the
            // backward scan at the boundary of the top-level bucket.
            if (f.Depth == 0)
                break;
        }

        // Forward scan over folds starting at or after startOffset, stopping at the first that
        // starts past endOffset; an open-ended fold needs its start inside the range.
        for (int i = first; i < byStart.Count; i++)
        {
            var f = byStart[i];
            if (f.StartOffset > endOffset)
                break;
            if (f.IsCollapsed)
                continue;

            if (f.IsFinalized)
            {
                if (f.EndOffset >= startOffset)
                    AddIfVisible(f);
            }
            else if (f.StartOffset >= startOffset && f.StartOffset <= endOffset)
            {
                AddIfVisible(f);
            }
        }

        results.AddRange(seen);
        results.Sort(CompareByStartOffset);
        return results;
    }

    /// <summary>
    /// Reports whether a fold lies entirely within a finalized collapsed fold that starts strictly
    /// before it, using the collapsed start-offset cache. Example: collapsed parent 100–500 and a
    /// fold 120–300 → true; a fold 120–600 → false.
    /// </summary>
    private bool IsInsideCollapsedRangeNoLock(FoldRange fold)
    {
        if (_collapsedFoldCount == 0)
            return false;

        // The lower bound is stepped back past an entry at the same start, so only strictly
        // earlier starts are considered.
        var collapsed = GetSortedCollapsedByStartOffset();
        int first = FindFirstByStartOffset(collapsed, fold.StartOffset);
        if (first >= collapsed.Count || collapsed[first].StartOffset >= fold.StartOffset)
            first--;

        for (int i = first; i >= 0; i--)
        {
            var parent = collapsed[i];
            if (parent.StartOffset >= fold.StartOffset)
                continue;

            if (parent.EndOffset <= fold.StartOffset)
            {
                // A nested sibling can end early while later non-contiguous
                // folds remain inside the parent. Only stop once the scan has
                // reached the top-level bucket.
                if (parent.Depth == 0)
                    break;
                continue;
            }

            // Containment compares the candidate's stored end with the parent's end.
            if (fold.EndOffset <= parent.EndOffset)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Exports the current collapsed fold state as stable StartLine-keyed entries.
    /// </summary>
    public IReadOnlyList<FoldingState> ExportState()
    {
        // Exports only finalized collapsed folds, in merge order, each converted through ToState.
        using (EnterTimedLock("ExportState", IsFoldingLockTimingEnabled()))
        {
            if (_collapsedFoldCount == 0) return [];
            return _folds
                .Where(f => f.IsFinalized && f.IsCollapsed)
                .Select(f => f.ToState())
                .ToList();
        }
    }

    /// <summary>
    /// Applies <see cref="FoldingState"/> entries snapshotted from the other renderer.
    /// Only folds already parsed in the current indexed parser are affected.
    /// </summary>
    public void ImportState(IReadOnlyList<FoldingState> state)
    {
        if (state.Count == 0) return;

        // Later entries with the same StartLine overwrite earlier ones, so the last one wins.
        var byStart = new Dictionary<long, bool>();
        foreach (var entry in state) byStart[entry.StartLine] = entry.IsCollapsed;

        using (EnterTimedLock("ImportState", IsFoldingLockTimingEnabled()))
        {
            bool changed = false;
            // Every fold starting on a listed line, finalized or not and whatever its depth, takes
            // that entry's collapsed value; folds on unlisted lines keep their state.
            foreach (var f in _folds)
            {
                if (byStart.TryGetValue(f.StartLine, out var collapsed))
                    changed |= SetCollapsedNoLock(f, collapsed);
            }
            if (changed)
                InvalidateCollapsedCache();
        }
    }

    /// <summary>Merges chunk-local discoveries into the global list and indexes.</summary>
    private void UpsertFolds(List<FoldRange> folds)
    {
        // Must run under _lock. Existing folds keep their collapsed state and take the latest end
        // and hint; new folds are added to every index, including an already built start-offset
        // cache, and counted if they arrive collapsed.
        foreach (var f in folds)
        {
            var key = (f.StartOffset, f.StartColumn, f.Depth);
            if (_foldByKey.TryGetValue(key, out var existing))
            {
                // Start offset, column and depth form the key and do not change, so the sorted
                // start-offset cache stays valid when only the end fields are updated.
                existing.EndLine = f.EndLine;
                existing.EndOffset = f.EndOffset;
                existing.Hint = f.Hint;
                if (_collapseAllPending)
                    SetCollapsedNoLock(existing, true);
            }
            else
            {
                // Sets the flag directly because the fold is not tracked yet; the collapsed count
                // is raised below together with other folds that arrive collapsed.
                if (_collapseAllPending)
                    f.IsCollapsed = true;

                _folds.Add(f);
                _foldByKey[key] = f;
                AddToStartOffsetCacheNoLock(f);

                if (!_foldsByStartOffset.TryGetValue(f.StartOffset, out var byStart))
                {
                    byStart = new List<FoldRange>();
                    _foldsByStartOffset[f.StartOffset] = byStart;
                }
                byStart.Add(f);

                if (f.IsCollapsed)
                    _collapsedFoldCount++;
            }

            // Once the merged fold is finalized, its pending resolve request is satisfied and
            // removed, which can end the larger-chunk mode.
            if (_foldByKey.TryGetValue(key, out var current) && current.IsFinalized)
                _pendingFinalizeRequests.Remove(key);
        }
    }

    /// <summary>
    /// Lower bound: index of the first fold whose StartOffset is ≥ startOffset, or folds.Count if
    /// none. Requires the list ordered by StartOffset. Example: starts 5, 12, 12, 30 and 12 → 1; 31
    /// → 4.
    /// </summary>
    private static int FindFirstByStartOffset(List<FoldRange> folds, long startOffset)
    {
        int low = 0;
        int high = folds.Count;
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (folds[mid].StartOffset < startOffset)
                low = mid + 1;
            else
                high = mid;
        }
        return low;
    }

    /// <summary>
    /// Scans the contiguous block of folds starting exactly at startOffset in a list sorted by
    /// start offset and, after the optional filters, picks the lowest Depth, then the lowest
    /// column.
    /// </summary>
    private static FoldRange? FindBestAtStartOffset(List<FoldRange> folds, long startOffset, bool finalizedOnly, bool collapsedOnly)
    {
        int first = FindFirstByStartOffset(folds, startOffset);
        if (first >= folds.Count || folds[first].StartOffset != startOffset)
            return null;

        FoldRange? best = null;
        for (int i = first; i < folds.Count && folds[i].StartOffset == startOffset; i++)
        {
            var fold = folds[i];
            if (finalizedOnly && !fold.IsFinalized)
                continue;
            if (collapsedOnly && !fold.IsCollapsed)
                continue;

            if (best is null || fold.Depth < best.Depth || (fold.Depth == best.Depth && fold.StartColumn < best.StartColumn))
                best = fold;
        }

        return best;
    }

    /// <summary>
    /// Same selection over the per-offset bucket of _foldsByStartOffset, which holds folds in
    /// arrival order.
    /// </summary>
    private FoldRange? FindBestAtStartOffset(long startOffset, bool finalizedOnly, bool collapsedOnly)
    {
        if (!_foldsByStartOffset.TryGetValue(startOffset, out var folds))
            return null;

        FoldRange? best = null;
        foreach (var fold in folds)
        {
            if (finalizedOnly && !fold.IsFinalized)
                continue;
            if (collapsedOnly && !fold.IsCollapsed)
                continue;

            if (best is null || fold.Depth < best.Depth || (fold.Depth == best.Depth && fold.StartColumn < best.StartColumn))
                best = fold;
        }

        return best;
    }

    /// <summary>
    /// Registers the key before starting work so a second request for the same fold returns early;
    /// the finally block removes it even when resolution throws or is cancelled.
    /// </summary>
    private void ScheduleResolveFold((long StartOffset, int StartColumn, int Depth) key, CancellationToken ct)
    {
        if (_document is null || _parser is null) return;

        using (EnterTimedLock("ScheduleResolveFold.AddRequest", IsFoldingLockTimingEnabled()))
        {
            if (!_resolvingFoldRequests.Add(key))
                return;
        }

        // Any exception ends the attempt without a result; the fold then stays in
        // _pendingFinalizeRequests until UpsertFolds sees it finalized.
        _ = Task.Run(() =>
        {
            try
            {
                ResolveFoldEnd(key, ct);
            }
            catch (OperationCanceledException) { }
            catch { }
            finally
            {
                using (EnterTimedLock("ScheduleResolveFold.RemoveRequest", IsFoldingLockTimingEnabled()))
                    _resolvingFoldRequests.Remove(key);
            }
        }, ct);
    }

    /// <summary>
    /// Finds the end of one collapsed open-ended fold without waiting for the sequential parse.
    /// Tries, in order, the indexed structure tokens, a resumable parser state captured after the
    /// fold's opener, and a full TryResolveFoldEnd; the first success wins and is merged back under
    /// the lock.
    /// </summary>
    private void ResolveFoldEnd((long StartOffset, int StartColumn, int Depth) key, CancellationToken ct)
    {
        // Captured once so a concurrent Stop or Start cannot swap the document or parser partway
        // through.
        var document = _document;
        var parser = _parser;
        if (document is null || parser is null) return;

        FoldRange requested;
        object? baseState = null;
        long baseLine = 0;
        long baseOffset = 0;
        using (EnterTimedLock("ResolveFoldEnd.Snapshot", IsFoldingLockTimingEnabled()))
        {
            // Nothing to do if the fold is gone, for example after Start or Stop cleared the
            // indexes, or was finalized meanwhile.
            if (!_foldByKey.TryGetValue(key, out var current) || current.IsFinalized)
                return;

            // Works on a copy so the parser reads fixed values while merges may update the shared
            // fold after the lock is released.
            requested = new FoldRange
            {
                StartLine = current.StartLine,
                StartOffset = current.StartOffset,
                StartColumn = current.StartColumn,
                EndLine = current.EndLine,
                EndOffset = current.EndOffset,
                Depth = current.Depth,
                Hint = current.Hint,
                IsCollapsed = current.IsCollapsed,
            };

            // Newest checkpoint first; the scan stops at one resuming at or before the fold's
            // start, because a state from before the opener cannot hold it open. The first later
            // state that still has the fold open is cloned, so continuing from it leaves the
            // stored checkpoint unchanged.
            for (int i = _checkpoints.Count - 1; i >= 0; i--)
            {
                var checkpoint = _checkpoints[i];
                if (checkpoint.ResumeOffset <= current.StartOffset)
                    break;
                if (parser.IsFoldOpenInState(checkpoint.ParserState, requested))
                {
                    baseState = parser.CloneParserState(checkpoint.ParserState);
                    baseLine = checkpoint.ResumeLine;
                    baseOffset = checkpoint.ResumeOffset;
                    break;
                }
            }

            // Falls back to the live parser state at the cursor when no checkpoint qualified; the
            // cursor must already be past the fold's start, and the state is cloned so later
            // parsing does not change the copy.
            if (baseState is null &&
                _parsedUpToOffset > current.StartOffset &&
                _parserState is not null &&
                parser.IsFoldOpenInState(_parserState, requested))
            {
                baseState = parser.CloneParserState(_parserState);
                baseLine = _parsedUpToLine;
                baseOffset = _parsedUpToOffset;
            }
        }

        bool resolved = false;
        long endLine = -1;
        long endOffset = -1;
        string hint = requested.Hint;
        StructureToken[]? indexedStructureTokens = null;
        long indexedStructureParsedUpToOffset = 0;
        using (EnterTimedLock("ResolveFoldEnd.StructureSnapshot", IsFoldingLockTimingEnabled()))
        {
            // Structure tokens are usable only once parsing has passed the fold's start, so its
            // opener can be indexed; the copy is paired with the parse offset it was taken at.
            if (_parsedUpToOffset > requested.StartOffset && _structureTokens.Count > 0)
            {
                indexedStructureTokens = _structureTokens.ToArray();
                indexedStructureParsedUpToOffset = _parsedUpToOffset;
            }
        }

        if (indexedStructureTokens is not null)
        {
            resolved = TryResolveFoldEndFromIndexedTokens(
                parser,
                requested,
                indexedStructureTokens,
                indexedStructureParsedUpToOffset,
                out endLine,
                out endOffset,
                out hint);
        }

        // A saved state must lie after the opener; resolution continues scanning from that line
        // and offset.
        if (!resolved && baseState is not null && baseOffset > requested.StartOffset)
        {
            resolved = parser.TryResolveFoldEndFromState(
                document,
                requested,
                baseLine,
                baseOffset,
                baseState,
                ct,
                out endLine,
                out endOffset,
                out hint);
        }

        // Last resort: the parser resolves the end from the fold and the document alone.
        if (!resolved)
        {
            resolved = parser.TryResolveFoldEnd(
                document,
                requested,
                ct,
                out endLine,
                out endOffset,
                out hint);
        }

        // An unresolved fold stays open-ended and remains in _pendingFinalizeRequests.
        if (!resolved) return;

        using (EnterTimedLock("ResolveFoldEnd.UpdateResult", IsFoldingLockTimingEnabled()))
        {
            if (!_foldByKey.TryGetValue(key, out var current))
                return;

            // A fold finalized meanwhile by normal parsing keeps its end unless this result
            // reaches further.
            if (!current.IsFinalized || current.EndOffset < endOffset)
            {
                current.EndLine = endLine;
                current.EndOffset = endOffset;
                current.Hint = hint;
            }
            // The request is cleared and the collapsed views are rebuilt because the fold's hidden
            // span may have changed.
            _pendingFinalizeRequests.Remove(key);
            InvalidateCollapsedCache();
        }

        // Raised on the resolve task's thread, outside the lock, like the chunk notifications.
        ParseChunkCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Cancels running tasks before releasing the token source.
        _cts.Cancel();
        _cts.Dispose();
    }

    /// <summary>
    /// Skips scheduling while a worker runs, after completion, or with no document or parser;
    /// _parsing is set before the task starts and cleared in its finally.
    /// </summary>
    private void ScheduleNextChunk(CancellationToken ct)
    {
        if (_parsing || _parseFinished || _document is null || _parser is null) return;
        _parsing = true;

        _ = Task.Run(() =>
        {
            // Cleared at the start of each run so only a run that actually hit the chunk limit
            // asks for a follow-up.
            _continueParsing = false;
            // Cancellation and other exceptions end this run quietly; _parsing is cleared either
            // way so a later request can schedule again.
            try { ParseNextChunk(ct); }
            catch (OperationCanceledException) { }
            catch { }
            finally { _parsing = false; }

            // A collapse-all request that is still pending re-arms the parser
            // so it is fulfilled once the whole document has been parsed.
            if ((_collapseAllPending || _continueParsing) && !_parseFinished)
                ScheduleNextChunk(ct);

        }, ct);
    }

    /// <summary>
    /// Runs one parse pass: reads a chunk, parses it with the carried parser state, merges the
    /// results under the lock, advances the cursor, and repeats while more input is wanted, reading
    /// the next chunk in the background during each parse. Ends at end of input, on reaching the
    /// visible target with no pending resolves, or after MaxChunksPerPass chunks.
    /// </summary>
    private void ParseNextChunk(CancellationToken ct)
    {
        var document = _document;
        var parser = _parser;
        if (document is null || parser is null) return;
        bool diagnostics = GalvomexLog.IsEnabled(GalvomexLogCategory.Folding, GalvomexLogLevel.Debug);
        string? parserDiagnosticsName = parser.Name;
        int chunkLineCount;
        // Chunk size is fixed for the whole pass: 20000 lines while resolves or collapse-all are
        // pending, otherwise 2000.
        using (EnterTimedLock("ParseNextChunk.GetChunkSize", diagnostics))
            chunkLineCount = _pendingFinalizeRequests.Count > 0 || _collapseAllPending
                ? PriorityResolveChunkSize
                : ChunkSize;

        double parseBufferReadMs = 0;
        ParsedChunk buffer;
        try
        {
            long requestStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
            // The first chunk is read synchronously from the cursor; any failure here ends the
            // pass without changing state.
            buffer = ReadParsedChunk(document, _parsedUpToLine, _parsedUpToOffset, chunkLineCount, ct);
            if (diagnostics)
                parseBufferReadMs = ElapsedMs(requestStarted);
        }
        catch { return; }

        // Reused for every chunk and cleared before each parse.
        var folds = new List<FoldRange>();
        var tokens = new List<SyntaxToken>();
        var structureTokens = new List<StructureToken>();
        int processedChunkCount = 0;

        while (true)
        {
            long loopStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;

            // An empty chunk means the cursor is at the end of the input.
            if (buffer.Lines.Count == 0)
            {
                // Checked first because a cancelled lookahead also returns an empty chunk; without
                // this, cancellation would be taken for end of input and finalize the parse.
                ct.ThrowIfCancellationRequested();
                // No more data — finalize remaining open folds
                var eofFolds = new List<FoldRange>();
                long finalizeStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                // Finalize closes folds still open at the last line, using and updating the
                // carried depth and state.
                parser.Finalize(_parsedUpToLine, ref _pendingDepth, ref _parserState, eofFolds);
                double eofFinalizeMs = diagnostics ? ElapsedMs(finalizeStarted) : 0;
                long finalMergeStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                double eofMergeLockWaitMs = 0;
                double eofMergeLockHoldMs = 0;
                long finalMergeLockAcquireStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                // The lock is taken directly rather than through TimedLockScope so its wait and
                // hold times go into the end-of-input log entry.
                Monitor.Enter(_lock);
                long finalMergeLockEntered = diagnostics ? Stopwatch.GetTimestamp() : 0;
                if (diagnostics)
                    eofMergeLockWaitMs = Stopwatch.GetElapsedTime(finalMergeLockAcquireStarted, finalMergeLockEntered).TotalMilliseconds;
                try
                {
                    UpsertFolds(eofFolds);

                    // Invalidate queries after merging
                    InvalidateCollapsedCache();
                }
                finally
                {
                    if (diagnostics)
                        eofMergeLockHoldMs = ElapsedMs(finalMergeLockEntered);

                    Monitor.Exit(_lock);
                }
                double eofMergeMs = diagnostics ? ElapsedMs(finalMergeStarted) : 0;

                // Marks completion before notifying, so handlers see IsParseFinished and
                // ParsedLineCountExact set.
                _parseFinished = true;
                ReportProgress(_parsedUpToOffset, force: true);
                long notifyStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                ParseChunkCompleted?.Invoke(this, EventArgs.Empty);
                double notifyMs = diagnostics ? ElapsedMs(notifyStarted) : 0;

                if (diagnostics)
                {
                    GalvomexLog.Debug(
                        GalvomexLogCategory.Folding,
                        "Folding parse reached EOF",
                        LogField.Safe("parser", parserDiagnosticsName),
                        LogField.Safe("line", _parsedUpToLine),
                        LogField.Safe("offset", _parsedUpToOffset),
                        LogField.Safe("finalFolds", eofFolds.Count),
                        LogField.Safe("pendingDepth", _pendingDepth),
                        LogField.Safe("readAcquireMs", Math.Round(parseBufferReadMs, 3)),
                        LogField.Safe("finalizeMs", Math.Round(eofFinalizeMs, 3)),
                        LogField.Safe("mergeMs", Math.Round(eofMergeMs, 3)),
                        LogField.Safe("mergeLockWaitMs", Math.Round(eofMergeLockWaitMs, 3)),
                        LogField.Safe("mergeLockHoldMs", Math.Round(eofMergeLockHoldMs, 3)),
                        LogField.Safe("notifyMs", Math.Round(notifyMs, 3)),
                        LogField.Safe("totalMs", Math.Round(ElapsedMs(loopStarted), 3)));
                }

                return;
            }

            ct.ThrowIfCancellationRequested();

            // Start lookahead read AFTER cancellation check — if cancelled, no orphaned task
            Task<ParsedChunk>? nextTask = null;
            // Lookahead: while this chunk is parsed, the next one is read on another task,
            // starting where this one ends.
            if (buffer.NextOffset < document.FileSize)
            {
                long nextStartLine = buffer.StartLine + buffer.Lines.Count;
                long nextStartOffset = buffer.NextOffset;
                nextTask = Task.Run(() =>
                {
                    try
                    {
                        return ReadParsedChunk(document, nextStartLine, nextStartOffset, chunkLineCount, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled lookahead yields an empty chunk at the same position; the
                        // cancellation check at the top of the loop stops the pass before it is
                        // mistaken for end of input.
                        return new ParsedChunk { StartLine = nextStartLine, StartOffset = nextStartOffset, NextOffset = nextStartOffset };
                    }
                }, ct);
            }

            folds.Clear();
            tokens.Clear();
            structureTokens.Clear();

            long parserStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
            // Parse extends _pendingDepth and _parserState in place; it runs outside the lock, so
            // queries are not blocked during parsing.
            parser.Parse(buffer.Lines, ref _pendingDepth, ref _parserState, folds, tokens, structureTokens);
            double parserMs = diagnostics ? ElapsedMs(parserStarted) : 0;
            ct.ThrowIfCancellationRequested();

            long mergeStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
            bool checkpointCreated = false;
            double upsertFoldsMs = 0;
            double addTokensMs = 0;
            double addStructureTokensMs = 0;
            double checkpointMs = 0;
            double cacheInvalidateMs = 0;
            double mergeLockWaitMs = 0;
            double mergeLockHoldMs = 0;
            int syntaxTokenCapacityBefore = 0;
            int syntaxTokenCapacityAfter = 0;
            int structureTokenCapacityBefore = 0;
            int structureTokenCapacityAfter = 0;
            int totalFolds;
            int totalTokens;
            int totalStructureTokens;
            long mergeLockAcquireStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
            // Everything up to Monitor.Exit is one merge, so a reader taking the lock sees either
            // none or all of this chunk's folds and tokens.
            Monitor.Enter(_lock);
            long mergeLockEntered = diagnostics ? Stopwatch.GetTimestamp() : 0;
            if (diagnostics)
                mergeLockWaitMs = Stopwatch.GetElapsedTime(mergeLockAcquireStarted, mergeLockEntered).TotalMilliseconds;
            try
            {
                long upsertStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                UpsertFolds(folds);
                if (diagnostics)
                    upsertFoldsMs = ElapsedMs(upsertStarted);

                if (diagnostics)
                    syntaxTokenCapacityBefore = _tokens.Capacity;
                long tokenStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                // Appending keeps _tokens and _structureTokens in file order, which
                // GetTokensForLine and the structure-token resolver binary-search on.
                _tokens.AddRange(tokens);
                if (diagnostics)
                {
                    addTokensMs = ElapsedMs(tokenStarted);
                    syntaxTokenCapacityAfter = _tokens.Capacity;
                    structureTokenCapacityBefore = _structureTokens.Capacity;
                }

                long structureStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                _structureTokens.AddRange(structureTokens);
                if (diagnostics)
                {
                    addStructureTokensMs = ElapsedMs(structureStarted);
                    structureTokenCapacityAfter = _structureTokens.Capacity;
                }

                // Exclusive line index just past this chunk; the resume line stored with a
                // checkpoint.
                long chunkEndLine = buffer.StartLine + buffer.Lines.Count;

                // Keep checkpoint count O(N / interval). Idle fold
                // resolution can wait until the opener's parser state already exists.
                long checkpointStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                bool shouldCheckpoint = _pendingDepth > 0 &&
                                        (_lastCheckpointLine < 0 || chunkEndLine - _lastCheckpointLine >= CheckpointLineInterval ||
                                         _pendingDepth != _lastCheckpointDepth);
                if (shouldCheckpoint)
                {
                    // Stores a clone so continued parsing does not change the saved state; a null
                    // clone skips the checkpoint.
                    object? checkpointState = parser.CloneParserState(_parserState);
                    if (checkpointState is not null)
                    {
                        _checkpoints.Add(new ParserCheckpoint(chunkEndLine, buffer.NextOffset, checkpointState));
                        // Removing index 0 drops the oldest and keeps the list in ascending resume
                        // order for ResolveFoldEnd's backward scan.
                        if (_checkpoints.Count > MaxCheckpointCount)
                            _checkpoints.RemoveAt(0);
                        _lastCheckpointLine = chunkEndLine;
                        _lastCheckpointDepth = _pendingDepth;
                        checkpointCreated = true;
                    }
                }
                if (diagnostics)
                    checkpointMs = ElapsedMs(checkpointStarted);

                // Invalidate before releasing this chunk; readers must not cache a partial span index.
                long cacheStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                // Only the collapsed views are cleared; the start-offset cache was kept sorted by
                // UpsertFolds.
                InvalidateCollapsedCache();
                if (diagnostics)
                    cacheInvalidateMs = ElapsedMs(cacheStarted);

                // Snapshot counts while the lock is still held so diagnostics
                // continue to describe the chunk that just merged.
                totalFolds = _folds.Count;
                totalTokens = _tokens.Count;
                totalStructureTokens = _structureTokens.Count;
            }
            finally
            {
                if (diagnostics)
                    mergeLockHoldMs = ElapsedMs(mergeLockEntered);

                Monitor.Exit(_lock);
            }
            double mergeMs = diagnostics ? ElapsedMs(mergeStarted) : 0;

            // The cursor advances only after a successful merge; an exception before this point
            // leaves it at the chunk start.
            _parsedUpToLine = buffer.StartLine + buffer.Lines.Count;
            _parsedUpToOffset = buffer.NextOffset;

            double finalizeMs = 0;
            double finalMergeMs = 0;
            double finalUpsertFoldsMs = 0;
            double finalInvalidateCacheMs = 0;
            double finalMergeLockWaitMs = 0;
            double finalMergeLockHoldMs = 0;
            int finalFolds = 0;
            // A short chunk or reaching the file size means no more input, so open folds are
            // finalized now instead of after another read. Example: limit 2000 and 734 lines read
            // → finalize.
            if (buffer.Lines.Count < chunkLineCount || _parsedUpToOffset >= document.FileSize)
            {
                var finishFolds = new List<FoldRange>();
                long finalizeStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                parser.Finalize(_parsedUpToLine, ref _pendingDepth, ref _parserState, finishFolds);
                if (diagnostics)
                    finalizeMs = ElapsedMs(finalizeStarted);
                finalFolds = finishFolds.Count;

                long finalMergeStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                long finalMergeLockAcquireStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                Monitor.Enter(_lock);
                long finalMergeLockEntered = diagnostics ? Stopwatch.GetTimestamp() : 0;
                if (diagnostics)
                    finalMergeLockWaitMs = Stopwatch.GetElapsedTime(finalMergeLockAcquireStarted, finalMergeLockEntered).TotalMilliseconds;
                try
                {
                    long finalUpsertStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                    UpsertFolds(finishFolds);
                    if (diagnostics)
                        finalUpsertFoldsMs = ElapsedMs(finalUpsertStarted);
                    _collapseAllPending = false; // fulfilled — whole document is now parsed

                    long finalInvalidateStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
                    InvalidateCollapsedCache();
                    if (diagnostics)
                        finalInvalidateCacheMs = ElapsedMs(finalInvalidateStarted);

                    totalFolds = _folds.Count;
                    totalTokens = _tokens.Count;
                    totalStructureTokens = _structureTokens.Count;
                }
                finally
                {
                    if (diagnostics)
                        finalMergeLockHoldMs = ElapsedMs(finalMergeLockEntered);

                    Monitor.Exit(_lock);
                }
                if (diagnostics)
                    finalMergeMs = ElapsedMs(finalMergeStarted);

                // Set only after the final folds are merged and the lock is released.
                _parseFinished = true;
            }
            // Forced, so the published offset equals the cursor even if a lookahead read had
            // reported a value further ahead.
            ReportProgress(_parsedUpToOffset, force: true);
            long chunkNotifyStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
            ParseChunkCompleted?.Invoke(this, EventArgs.Empty);
            double chunkNotifyMs = diagnostics ? ElapsedMs(chunkNotifyStarted) : 0;

            if (diagnostics)
            {
                GalvomexLog.Debug(
                    GalvomexLogCategory.Folding,
                    "Folding chunk processed",
                    LogField.Safe("parser", parserDiagnosticsName),
                    LogField.Safe("startLine", buffer.StartLine),
                    LogField.Safe("lines", buffer.Lines.Count),
                    LogField.Safe("startOffset", buffer.StartOffset),
                    LogField.Safe("nextOffset", buffer.NextOffset),
                    LogField.Safe("chunkLineLimit", chunkLineCount),
                    LogField.Safe("localFolds", folds.Count),
                    LogField.Safe("localTokens", tokens.Count),
                    LogField.Safe("localStructureTokens", structureTokens.Count),
                    LogField.Safe("totalFolds", totalFolds),
                    LogField.Safe("totalTokens", totalTokens),
                    LogField.Safe("totalStructureTokens", totalStructureTokens),
                    LogField.Safe("pendingDepth", _pendingDepth),
                    LogField.Safe("checkpoint", checkpointCreated),
                    LogField.Safe("finished", _parseFinished),
                    LogField.Safe("readAcquireMs", Math.Round(parseBufferReadMs, 3)),
                    LogField.Safe("parseMs", Math.Round(parserMs, 3)),
                    LogField.Safe("mergeMs", Math.Round(mergeMs, 3)),
                    LogField.Safe("mergeLockWaitMs", Math.Round(mergeLockWaitMs, 3)),
                    LogField.Safe("mergeLockHoldMs", Math.Round(mergeLockHoldMs, 3)),
                    LogField.Safe("upsertFoldsMs", Math.Round(upsertFoldsMs, 3)),
                    LogField.Safe("addSyntaxTokensMs", Math.Round(addTokensMs, 3)),
                    LogField.Safe("addStructureTokensMs", Math.Round(addStructureTokensMs, 3)),
                    LogField.Safe("checkpointMs", Math.Round(checkpointMs, 3)),
                    LogField.Safe("invalidateCacheMs", Math.Round(cacheInvalidateMs, 3)),
                    LogField.Safe("syntaxTokenCapacityBefore", syntaxTokenCapacityBefore),
                    LogField.Safe("syntaxTokenCapacityAfter", syntaxTokenCapacityAfter),
                    LogField.Safe("syntaxTokenCapacityGrew", syntaxTokenCapacityAfter > syntaxTokenCapacityBefore),
                    LogField.Safe("structureTokenCapacityBefore", structureTokenCapacityBefore),
                    LogField.Safe("structureTokenCapacityAfter", structureTokenCapacityAfter),
                    LogField.Safe("structureTokenCapacityGrew", structureTokenCapacityAfter > structureTokenCapacityBefore),
                    LogField.Safe("finalizeMs", Math.Round(finalizeMs, 3)),
                    LogField.Safe("finalMergeMs", Math.Round(finalMergeMs, 3)),
                    LogField.Safe("finalMergeLockWaitMs", Math.Round(finalMergeLockWaitMs, 3)),
                    LogField.Safe("finalMergeLockHoldMs", Math.Round(finalMergeLockHoldMs, 3)),
                    LogField.Safe("finalUpsertFoldsMs", Math.Round(finalUpsertFoldsMs, 3)),
                    LogField.Safe("finalInvalidateCacheMs", Math.Round(finalInvalidateCacheMs, 3)),
                    LogField.Safe("finalFolds", finalFolds),
                    LogField.Safe("notifyMs", Math.Round(chunkNotifyMs, 3)),
                    LogField.Safe("totalMs", Math.Round(ElapsedMs(loopStarted), 3)));
            }

            processedChunkCount++;

            // Read under the lock because toggles on other threads add and remove requests.
            bool hasPendingResolve;
            using (EnterTimedLock("ParseNextChunk.CheckPendingFinalize", diagnostics))
                hasPendingResolve = _pendingFinalizeRequests.Count > 0;

            // Stops once the file is done, or when nothing is pending and the cursor has passed
            // the highest visible offset. Example: visible target 1000000, cursor 1200000, no
            // pending requests → stop.
            if (_parseFinished ||
                (!hasPendingResolve && _requestedVisibleOffset < _parsedUpToOffset))
            {
                break;
            }

            if (processedChunkCount >= MaxChunksPerPass)
            {
                // Stop after a bounded amount of work so collapse,
                // language-switch, and cancellation requests do not
                // wait behind an unbounded scan.
                _continueParsing = true;
                // _parsing is still true here, so this call returns at once; the follow-up task
                // comes from the ScheduleNextChunk wrapper after it clears _parsing and sees
                // _continueParsing.
                ScheduleNextChunk(ct);
                break;
            }

            long nextBufferStarted = diagnostics ? Stopwatch.GetTimestamp() : 0;
            // Uses the lookahead result when one was started; otherwise reads synchronously from
            // the cursor.
            buffer = nextTask is not null
                ? nextTask.GetAwaiter().GetResult()
                : ReadParsedChunk(document, _parsedUpToLine, _parsedUpToOffset, chunkLineCount, ct);
            if (diagnostics)
                parseBufferReadMs = ElapsedMs(nextBufferStarted);
        }
    }

    private static double ElapsedMs(long startTicks) =>
        Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds;

    /// <summary>
    /// Reads up to maxLines raw lines from startOffset, numbering them from startLine, and records
    /// where the next chunk must begin. Progress is reported while reading, so a long read still
    /// moves the status display. Cancellation surfaces as OperationCanceledException.
    /// </summary>
    private ParsedChunk ReadParsedChunk(
        LargeFileDocument document,
        long startLine,
        long startOffset,
        int maxLines,
        CancellationToken ct)
    {
        var result = new ParsedChunk
        {
            StartLine = startLine,
            StartOffset = startOffset,
            NextOffset = startOffset,
        };

        long lineNumber = startLine;
        int sinceProgress = 0;
        var progressTimer = Stopwatch.StartNew();

        foreach (var (lineOffset, lineText) in document.EnumerateRawLinesFromOffset(startOffset))
        {
            ct.ThrowIfCancellationRequested();
            result.Lines.Add(new ParsedLine(lineNumber, lineOffset, lineText));
            lineNumber++;
            // Provisional end after this line, at least one byte ahead; replaced below by the
            // document's own next-line offset.
            result.NextOffset = lineOffset + Math.Max(1, lineText.Length);

            sinceProgress++;
            // Throttled to every 256 lines or 120 ms, and non-forced, so it only moves progress
            // forward.
            if (sinceProgress >= 256 || progressTimer.ElapsedMilliseconds >= 120)
            {
                ReportProgress(lineOffset, force: false);
                sinceProgress = 0;
                progressTimer.Restart();
            }

            // Checked after adding, so the chunk holds exactly maxLines lines when enough input
            // remains.
            if (result.Lines.Count >= maxLines)
                break;
        }

        // With no lines read, NextOffset stays at startOffset and Lines is empty, which
        // ParseNextChunk treats as end of input.
        if (result.Lines.Count > 0)
        {
            result.NextOffset = document.GetNextLineOffset(result.Lines[^1].StartOffset);
        }

        ReportProgress(result.NextOffset, force: true);
        return result;
    }

    /// <summary>
    /// Publishes a progress offset and raises ParseProgressChanged. Non-forced calls only move the
    /// value forward; forced calls overwrite it, even with a smaller offset. Example: published
    /// 9000, non-forced 8000 → ignored; forced 8000 → 8000. Negative inputs clamp to 0.
    /// </summary>
    private void ReportProgress(long offset, bool force)
    {
        long clamped = Math.Max(0, offset);
        long previous = Interlocked.Read(ref _progressUpToOffset);
        if (!force && clamped <= previous)
            return;

        Interlocked.Exchange(ref _progressUpToOffset, clamped);
        ParseProgressChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Matches the fold's opener against later closers in the indexed structure tokens, which must
    /// be sorted by Offset, pairing open and close tokens by equal Symbol. Only tokens up to
    /// parsedUpToOffset are used. Returns true with the closer's line and offset when the stack
    /// empties on a line after the fold's start.
    /// </summary>
    private static bool TryResolveFoldEndFromIndexedTokens(
        IFoldingParser parser,
        FoldRange fold,
        IReadOnlyList<StructureToken> tokens,
        long parsedUpToOffset,
        out long endLine,
        out long endOffset,
        out string hint)
    {
        endLine = -1;
        endOffset = -1;
        hint = fold.Hint;

        int stackStart = -1;
        string stackSymbol = "";

        // Binary search to the first token at or after the fold's start; closers before the opener
        // do not count.
        int firstTokenAtFold = FindFirstStructureTokenAtOrAfterOffset(tokens, fold.StartOffset);
        for (int i = firstTokenAtFold; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token.Offset > parsedUpToOffset)
                break;

            if (token.IsOpen)
            {
                // Only an opener at exactly the fold's offset and column
                // starts the match; any later opener means the fold start
                // has no indexed opener.
                if (token.Offset == fold.StartOffset && token.Column == fold.StartColumn)
                {
                    stackStart = i;
                    stackSymbol = token.Symbol;
                    break;
                }
                if (token.Offset > fold.StartOffset)
                    break;
            }
        }

        if (stackStart < 0)
            return false;

        // Example: { at 100, [ at 120, ] at 130, } at 200 → push {, push [, pop at ], pop at },
        // stack empty at offset 200, which becomes the end. A closer whose Symbol differs from the
        // top, such as a stray ), is skipped.
        var stack = new Stack<string>();
        stack.Push(stackSymbol);
        for (int i = stackStart + 1; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token.Offset > parsedUpToOffset)
                break;

            if (token.IsOpen)
            {
                stack.Push(token.Symbol);
                continue;
            }

            if (stack.Count == 0 || !string.Equals(stack.Peek(), token.Symbol, StringComparison.Ordinal))
                continue;

            stack.Pop();
            if (stack.Count == 0)
            {
                endLine = token.LineNumber;
                endOffset = token.Offset;
                hint = parser.BuildResolvedHint(fold, stackSymbol, endLine);
                // A pair closing on the fold's own start line yields false rather than continuing
                // the scan.
                return endLine > fold.StartLine;
            }
        }

        // Running out of indexed tokens before the stack empties means the closer lies beyond the
        // parsed region.
        return false;
    }

    /// <summary>
    /// Lower bound on Offset: first index with Offset ≥ startOffset, or Count if none.
    /// </summary>
    private static int FindFirstStructureTokenAtOrAfterOffset(IReadOnlyList<StructureToken> tokens, long startOffset)
    {
        int low = 0;
        int high = tokens.Count;
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (tokens[mid].Offset < startOffset)
                low = mid + 1;
            else
                high = mid;
        }
        return low;
    }

    /// <summary>
    /// Builds line spans for all collapsed folds, including open-ended ones, sorted by StartLine
    /// then Depth, for the line-mapping methods. Folds are copied under the lock; line estimation
    /// for open-ended folds happens after release. Spans that reach no line past their start are
    /// dropped.
    /// </summary>
    private List<(long StartLine, long EndLine)> GetCollapsedSpansForScroll()
    {
        LargeFileDocument? document;
        FoldRange[] collapsedSnapshot;

        using (EnterTimedLock("GetCollapsedSpansForScroll", IsFoldingLockTimingEnabled()))
        {
            if (_collapsedFoldCount == 0)
                return new List<(long, long)>(0);

            document = _document;
            collapsedSnapshot = _folds
                .Where(f => f.IsCollapsed)
                .OrderBy(f => f.StartLine)
                .ThenBy(f => f.Depth)
                .ToArray();
        }

        var spans = new List<(long StartLine, long EndLine)>(collapsedSnapshot.Length);
        foreach (var fold in collapsedSnapshot)
        {
            long endLine = fold.EndLine;
            if (!fold.IsFinalized)
            {
                var endOffset = GetEffectiveFoldEndOffset(fold);
                // An open-ended fold ends at the line of its effective end offset, from
                // TryEstimateLineNumber or else CountLinesTo, and never before its start line.
                endLine = Math.Max(fold.StartLine, document?.TryEstimateLineNumber(endOffset) ?? document?.CountLinesTo(endOffset) ?? fold.StartLine);
            }

            if (endLine > fold.StartLine)
                spans.Add((fold.StartLine, endLine));
        }

        return spans;
    }

    /// <summary>
    /// Resume point saved after a chunk: the exclusive line, the offset of the next unread line,
    /// and a cloned parser state.
    /// </summary>
    private sealed record ParserCheckpoint(long ResumeLine, long ResumeOffset, object? ParserState);

    /// <summary>
    /// One read batch: the lines read, where they started, and the offset where the following batch
    /// must begin.
    /// </summary>
    private sealed class ParsedChunk
    {
        public long StartLine { get; init; }
        public long StartOffset { get; init; }
        public long NextOffset { get; set; }
        public List<ParsedLine> Lines { get; } = new();
    }

    /// <summary>
    /// Lock guard that enters the gate on construction and exits on Dispose, logging wait and hold
    /// times when enabled and either reaches LockTimingLogThresholdMs.
    /// </summary>
    private struct TimedLockScope : IDisposable
    {
        private readonly object _gate;
        private readonly string _operation;
        private readonly bool _enabled;
        private readonly long _enterRequestTicks;
        private readonly long _enteredTicks;
        private bool _disposed;

        public TimedLockScope(object gate, string operation, bool enabled)
        {
            _gate = gate;
            _operation = operation;
            _enabled = enabled;
            _disposed = false;
            // Timestamps are taken only when timing is enabled, so the disabled path adds no clock
            // reads.
            _enterRequestTicks = enabled ? Stopwatch.GetTimestamp() : 0;
            Monitor.Enter(gate);
            _enteredTicks = enabled ? Stopwatch.GetTimestamp() : 0;
        }

        public void Dispose()
        {
            // Prevents a second Dispose from exiting the monitor twice.
            if (_disposed)
                return;

            _disposed = true;
            double holdMs = _enabled ? ElapsedMs(_enteredTicks) : 0;
            // The monitor is released before logging, so writing the log entry does not add to the
            // hold time or keep other threads waiting.
            Monitor.Exit(_gate);

            if (!_enabled)
                return;

            double waitMs = Stopwatch.GetElapsedTime(_enterRequestTicks, _enteredTicks).TotalMilliseconds;
            if (waitMs < LockTimingLogThresholdMs && holdMs < LockTimingLogThresholdMs)
                return;

            GalvomexLog.Debug(
                GalvomexLogCategory.Folding,
                "Folding lock timing",
                LogField.Safe("operation", _operation),
                LogField.Safe("waitMs", Math.Round(waitMs, 3)),
                LogField.Safe("holdMs", Math.Round(holdMs, 3)),
                LogField.Safe("totalMs", Math.Round(waitMs + holdMs, 3)));
        }
    }
}
