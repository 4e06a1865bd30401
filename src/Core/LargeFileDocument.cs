/*
 * Serves a very large text file line by line, possibly while it grows, without loading it whole,
 * by mapping 0-based line numbers to byte offsets. A shared main stream, a sparse line→offset
 * index and a line-text cache are filled lazily by most read paths. Two background threads refine
 * this: an exact line scan and a sampled set of estimated anchors, each dropped when its
 * generation counter moves on. Navigation by offset works on raw LF/CR bytes, and decoding happens
 * one line at a time. RefreshFileSize and ResetForRotation keep the snapshot size, counts and
 * anchors in step with appended, shrunk or replaced files.
 */
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using LargeFileEditor.Core;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Core;

public sealed class LargeFileDocument : IDisposable
{
    private readonly string _filePath;
    /// <summary>
    /// Validated as positive in the constructor and reported in the scan log.
    /// </summary>
    private readonly int _indexInterval;
    /// <summary>
    /// Cap on the bytes gathered for one line by the line readers; a longer physical line is cut,
    /// and the next read returns the rest as a separate line.
    /// </summary>
    private readonly int _maxLineBytes;
    private readonly LineIndex _lineIndex;
    /// <summary>
    /// Decoded text keyed by line number, filled by the enumerating readers and checked first by
    /// GetLineText and GetLines.
    /// </summary>
    private readonly LineCache _lineCache;
    /// <summary>
    /// Incremented to cancel an estimated-anchor build in progress; a build publishes its result
    /// only if this still equals the value it took when it started.
    /// </summary>
    private volatile int _estimatedLineAnchorGeneration;
    /// <summary>
    /// Shared stream used by the sampling helpers, FindLineStartOffsetNear and ReadVisibleLines.
    /// The helpers that seek it restore its position, while ReadVisibleLines leaves it where
    /// reading stopped.
    /// </summary>
    private FileStream _stream;
    private Encoding _encoding;
    private bool _disposed;

    /// <summary>
    /// Estimated anchors are built only for files of at least 16 MiB that are estimated to hold
    /// more than one line; smaller files get the empty set.
    /// </summary>
    private const long EstimatedLineAnchorMinFileSize = 16L * 1024 * 1024;
    /// <summary>
    /// Bytes sampled from the middle of each segment; the same size is reused as the read buffer of
    /// the whole-file scans further down.
    /// </summary>
    private const int EstimatedLineAnchorSampleBytes = 256 * 1024;
    /// <summary>
    /// The segment count is fileSize / 128 MiB clamped to 8..32: for example, 1 GiB gives 8, 3 GiB
    /// gives 24 and 10 GiB gives 32.
    /// </summary>
    private const int EstimatedLineAnchorMinSegments = 8;
    private const int EstimatedLineAnchorMaxSegments = 32;
    private const long EstimatedLineAnchorTargetSegmentBytes = 128L * 1024 * 1024;

    /// <summary>
    /// The end of file as the document sees it. ReadVisibleLines, SkipLines and the counting
    /// helpers stop here, so bytes appended after the last refresh stay hidden from them. Only the
    /// constructor, Reopen, RefreshFileSize and ResetForRotation set it.
    /// </summary>
    private long _snapshotFileSize;
    /// <summary>
    /// Each exact scan captures the value it incremented and compares it once per chunk. Any later
    /// increment (a new scan, ResetExactLineCount, ResetForRotation or Dispose) makes the running
    /// scan quit without publishing a final count.
    /// </summary>
    private volatile int _lineCountGeneration;
    /// <summary>
    /// Read position inside _readBuffer and the number of valid bytes in it, used only by
    /// ReadBufferedByte.
    /// </summary>
    private int _bufferPos;
    private int _bufferLen;

    public bool IsDisposed => _disposed;
    public string FilePath => _filePath;
    public Encoding Encoding => _encoding;

    /// <summary>
    /// Compares the first bytes of the file with the current encoding's preamble and restores the
    /// stream position afterwards. An encoding without a preamble, a file shorter than the
    /// preamble, a short read or any I/O error all yield false.
    /// </summary>
    public bool HasBom
    {
        get
        {
            var pre = _encoding.GetPreamble();
            if (pre.Length == 0 || _snapshotFileSize < pre.Length) return false;
            try
            {
                var oldPos = _stream.Position;
                _stream.Seek(0, SeekOrigin.Begin);
                var buf = new byte[pre.Length];
                var read = _stream.Read(buf, 0, buf.Length);
                _stream.Seek(oldPos, SeekOrigin.Begin);
                if (read < pre.Length) return false;
                for (var i = 0; i < pre.Length; i++)
                    if (buf[i] != pre[i]) return false;
                return true;
            }
            catch { return false; }
        }
    }

    public long FileSize => _snapshotFileSize;

    /// <summary>
    /// Re-stat the file length from disk so auto-tail and appended-content accounting
    /// see bytes written since construction. Without this, the document keeps the
    /// constructor-time snapshot frozen forever and the viewer silently fails to
    /// extend its visible range when the source file grows.
    /// </summary>
    public void RefreshFileSize()
    {
        // The previous size drives every branch below; the incremental count covers exactly the
        // bytes in [prevSize, new size).
        var prevSize = _snapshotFileSize;
        var logEnabled = GalvomexLog.IsEnabled(GalvomexLogCategory.Tail, GalvomexLogLevel.Debug);
        // Timing is taken only when debug logging is on; otherwise the elapsed field is logged as
        // null.
        var startTicks = logEnabled ? Stopwatch.GetTimestamp() : 0L;

        try
        {
            // Detect file rotation: if underlying file shrank, reopen stream
            var actualLen = new FileInfo(_filePath).Length;
            // A path shorter than the open stream means the file was truncated or replaced under
            // the same name. The new stream is opened before the old one is disposed, so a failed
            // open keeps the old handle in use. Any failure is only logged, and the size below is
            // then read from whichever stream is current.
            if (actualLen < _stream.Length)
            {
                GalvomexLog.Info(GalvomexLogCategory.Tail, "File rotation candidate detected",
                    LogField.PrivatePath("path", _filePath),
                    LogField.Safe("pathSize", actualLen),
                    LogField.Safe("streamSize", _stream.Length),
                    LogField.Safe("snapshotSize", _snapshotFileSize));
                var newStream = OpenFileStream(_filePath);
                _stream.Dispose();
                _stream = newStream;
                GalvomexLog.Info(GalvomexLogCategory.Tail, "File stream reopened after rotation candidate",
                    LogField.PrivatePath("path", _filePath),
                    LogField.Safe("newStreamSize", _stream.Length));
            }
        }
        catch (Exception ex)
        {
            GalvomexLog.Debug(GalvomexLogCategory.Tail, "File size refresh path check failed",
                LogField.PrivatePath("path", _filePath),
                LogField.Safe("exceptionType", ex.GetType().FullName),
                LogField.Safe("hresult", ex.HResult),
                LogField.Private("exceptionMessage", ex.Message));
        }

        // The size comes from the stream rather than FileInfo, so it matches what reads through
        // the current handle can see. A shrink is only logged and leaves counts, index and cache
        // unchanged; ResetForRotation is what clears them.
        _snapshotFileSize = _stream.Length;
        if (_snapshotFileSize < prevSize)
        {
            GalvomexLog.Warn(GalvomexLogCategory.Tail, "File size decreased during refresh",
                LogField.PrivatePath("path", _filePath),
                LogField.Safe("previousSize", prevSize),
                LogField.Safe("newSize", _snapshotFileSize),
                LogField.Safe("lineExact", LineCountExact),
                LogField.Safe("lineEstimate", LineCountEstimate),
                LogField.Safe("elapsedMs", logEnabled ? Math.Round(Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds, 3) : null));
        }

        // An empty file returns here without touching the line count.
        if (_snapshotFileSize <= 0)
        {
            if (prevSize != _snapshotFileSize)
            {
                GalvomexLog.Info(GalvomexLogCategory.Tail, "File size refreshed",
                    LogField.PrivatePath("path", _filePath),
                    LogField.Safe("previousSize", prevSize),
                    LogField.Safe("newSize", _snapshotFileSize),
                    LogField.Safe("lineExact", LineCountExact),
                    LogField.Safe("elapsedMs", logEnabled ? Math.Round(Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds, 3) : null));
            }
            return;
        }

        // Incrementally count only the newly appended bytes when line count is
        // already exact, instead of rescanning the whole file.
        if (LineCountExact && _snapshotFileSize > prevSize)
        {
            // Worked example: before the append the file is 'a\nb' (3 bytes, 2 lines, no final
            // LF), and 'c\n' is appended. One LF lies in [3,5); the file did not end in LF before
            // but does now, so added becomes 0 and the count stays 2 (lines 'a' and 'bc').
            var added = CountNewlinesInRange(prevSize, _snapshotFileSize);
            // Correct for a trailing line without LF before and after the append.
            // prevSize == 0 means the file was empty before the refresh.
            var prevEndedWithLf = prevSize == 0
                || LastByteIs(_stream, prevSize - 1, (byte)'\n');
            var currEndedWithLf = LastByteIs(
                _stream, _snapshotFileSize - 1, (byte)'\n');
            if (prevEndedWithLf && !currEndedWithLf) added += 1;
            else if (!prevEndedWithLf && currEndedWithLf) added -= 1;
            // Because lines are numbered from 0, LineCountEstimate is also the number of the empty
            // line that begins at the new end of file, which is the pair registered just below.
            LineCountEstimate += added;
            // An anchor at the new end of file is recorded only when the file was not empty before
            // the append and now ends with LF.
            if (prevSize > 0 && currEndedWithLf) _lineIndex.Add(LineCountEstimate, _snapshotFileSize);
            GalvomexLog.Info(GalvomexLogCategory.Tail, "File append counted",
                LogField.PrivatePath("path", _filePath),
                LogField.Safe("previousSize", prevSize),
                LogField.Safe("newSize", _snapshotFileSize),
                LogField.Safe("deltaBytes", _snapshotFileSize - prevSize),
                LogField.Safe("deltaLines", added),
                LogField.Safe("lineEstimate", LineCountEstimate),
                LogField.Safe("elapsedMs", logEnabled ? Math.Round(Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds, 3) : null));
        }
        else if (!LineCountExact)
        {
            // Without an exact count the estimate is resampled from the file start. Both the live
            // and the initial estimate are replaced, because the estimated anchors and the
            // approximate lookups read the initial one.
            var recomputed = EstimateLineCount();
            LineCountEstimate = recomputed;
            InitialLineCountEstimate = recomputed;
            if (prevSize != _snapshotFileSize)
            {
                // TryEstimateLineNumberFromEstimatedAnchors rejects any set whose size differs
                // from FileSize, so a new build is started for the new size.
                RestartEstimatedLineAnchorBuild();
                GalvomexLog.Info(GalvomexLogCategory.Tail, "File size refreshed with estimated line count",
                    LogField.PrivatePath("path", _filePath),
                    LogField.Safe("previousSize", prevSize),
                    LogField.Safe("newSize", _snapshotFileSize),
                    LogField.Safe("lineEstimate", LineCountEstimate),
                    LogField.Safe("elapsedMs", logEnabled ? Math.Round(Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds, 3) : null));
            }
        }
        else if (prevSize != _snapshotFileSize)
        {
            GalvomexLog.Info(GalvomexLogCategory.Tail, "File size refreshed without line recount",
                LogField.PrivatePath("path", _filePath),
                LogField.Safe("previousSize", prevSize),
                LogField.Safe("newSize", _snapshotFileSize),
                LogField.Safe("lineExact", LineCountExact),
                LogField.Safe("lineEstimate", LineCountEstimate),
                LogField.Safe("elapsedMs", logEnabled ? Math.Round(Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds, 3) : null));
        }
    }

    /// <summary>
    /// Counts LF bytes from offset to the snapshot end and adds one when the file does not end in
    /// LF. For example, offset 0 of 'a\nb' gives 1 + 1 = 2. A lone CR is not a break here, unlike
    /// in the exact scan.
    /// </summary>
    public long CountLinesFromOffsetToEnd(long offset)
    {
        if (offset >= _snapshotFileSize)
            return 0;
        var lines = CountNewlinesInRange(offset, _snapshotFileSize);
        // Last byte without trailing newline → treat as additional line
        if (!LastByteIs(_stream, _snapshotFileSize - 1, (byte)'\n'))
            lines++;
        return lines;
    }

    /// <summary>
    /// Plain LF count in [start, end), with no correction for a last line that lacks an LF; an
    /// empty or reversed range gives 0.
    /// </summary>
    public long CountLinesBetweenOffsets(long start, long end)
    {
        if (start >= end)
            return 0;
        return CountNewlinesInRange(start, end);
    }

    /// <summary>
    /// Reads the single byte at offset and restores the stream position, so it works on the shared
    /// stream or on a scan stream in the middle of a read. A negative offset, end of stream
    /// (ReadByte returns -1) or any error gives false.
    /// </summary>
    private static bool LastByteIs(Stream stream, long offset, byte value)
    {
        if (offset < 0) return false;
        try
        {
            var oldPos = stream.Position;
            stream.Seek(offset, SeekOrigin.Begin);
            var b = stream.ReadByte();
            stream.Seek(oldPos, SeekOrigin.Begin);
            return b == value;
        }
        catch { return false; }
    }

    /// <summary>
    /// Counts LF bytes only in [startOffset, endOffset) through a separate stream. A bare CR is not
    /// counted here, and an I/O error returns the count so far.
    /// </summary>
    private long CountNewlinesInRange(long startOffset, long endOffset)
    {
        // Uses its own stream, so the shared stream's position is untouched and the method can run
        // on the scan thread.
        long count = 0;
        var buf = new byte[65536];
        try
        {
            using var fs = new FileStream(_filePath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
            fs.Seek(startOffset, SeekOrigin.Begin);
            var toRead = endOffset - startOffset;
            while (toRead > 0)
            {
                // A zero-byte read ends the loop early, for example when the file has shrunk below
                // endOffset.
                var read = fs.Read(buf, 0, (int)Math.Min(65536, toRead));
                if (read == 0) break;
                for (var i = 0; i < read; i++)
                    if (buf[i] == (byte)'\n') count++;
                toRead -= read;
            }
        }
        catch { }
        return count;
    }

    /// <summary>
    /// Zero and negative values are ignored, so this method cannot clear the estimate.
    /// </summary>
    public void SetLineCountEstimate(long count)
    {
        if (count > 0)
            LineCountEstimate = count;
    }
    /// <summary>
    /// The line count every lookup uses. It is exact once LineCountExact is true; otherwise it
    /// holds a sampled estimate or the exact scan's partial progress.
    /// </summary>
    public long LineCountEstimate { get; private set; }
    /// <summary>
    /// Sampled estimate used by approximate lookups while the scan's partial count is still below
    /// it; it is also the total the estimated anchors are scaled to.
    /// </summary>
    public long InitialLineCountEstimate { get; private set; }
    /// <summary>
    /// Set by the scan thread on completion. While it is true, RefreshFileSize counts appended
    /// bytes incrementally instead of resampling.
    /// </summary>
    public bool LineCountExact { get; private set; }
    public void ResetExactLineCount()
    {
        // Incrementing the generation stops a running scan, and clearing the flag means the next
        // StartExactLineCount is not skipped and starts over.
        LineCountExact = false;
        Interlocked.Increment(ref _lineCountGeneration);
    }

    /// <summary>
    /// Dispose the stream and reset all state for a fresh read (file rotation).
    /// After this call, the document is as if just created with no data.
    /// </summary>
    public void ResetForRotation()
    {
        var prevSize = _snapshotFileSize;
        var prevEstimate = LineCountEstimate;
        var prevGeneration = _lineCountGeneration;
        GalvomexLog.Info(GalvomexLogCategory.Tail, "Rotation reset starting",
            LogField.PrivatePath("path", _filePath),
            LogField.Safe("previousSize", prevSize),
            LogField.Safe("previousLineEstimate", prevEstimate),
            LogField.Safe("previousGeneration", prevGeneration));

        // Everything derived from the old content is dropped here, and the generation increment
        // makes any running exact scan quit.
        _lineIndex.Clear();
        _lineCache.Clear();
        InvalidateEstimatedLineAnchors();
        LineCountEstimate = 0;
        InitialLineCountEstimate = 0;
        LineCountExact = false;
        Interlocked.Increment(ref _lineCountGeneration);

        // Stale reader handle after rotation is recoverable: keep the old stream
        // and retry on the next RefreshFileSize tick rather than hard-failing.
        try
        {
            var fs = OpenFileStream(_filePath);
            _stream.Dispose();
            _stream = fs;
        }
        catch (Exception ex)
        {
            GalvomexLog.Warn(GalvomexLogCategory.Tail, "Rotation reset stream reopen failed; keeping existing stream",
                LogField.PrivatePath("path", _filePath),
                LogField.Safe("exceptionType", ex.GetType().FullName),
                LogField.Safe("hresult", ex.HResult),
                LogField.Private("exceptionMessage", ex.Message));
        }

        // The size is read from whichever stream survived, so after a failed reopen it is the old
        // handle's length.
        _snapshotFileSize = _stream.Length;
        GalvomexLog.Info(GalvomexLogCategory.Tail, "Rotation reset completed",
            LogField.PrivatePath("path", _filePath),
            LogField.Safe("previousSize", prevSize),
            LogField.Safe("newSize", _snapshotFileSize),
            LogField.Safe("generation", _lineCountGeneration));
    }

    /// <summary>
    /// Raised on the scan thread, every 50,000 counted lines and once on completion, so handlers
    /// run on that background thread.
    /// </summary>
    public event EventHandler LineCountUpdated;

    /// <summary>
    /// Counts lines exactly on a low-priority background thread. It adds an index anchor every 1000
    /// lines, publishes progress, then adds any growth picked up in the meantime. A call while the
    /// count is already exact does nothing; a call during a scan replaces that scan through the
    /// generation counter.
    /// </summary>
    public void StartExactLineCount()
    {
        if (LineCountExact)
        {
            GalvomexLog.Debug(GalvomexLogCategory.LineIndex, "LineIndex scan skipped",
                LogField.PrivatePath("path", _filePath),
                LogField.Safe("reason", "already-exact"),
                LogField.Safe("lineCount", LineCountEstimate));
            return;
        }
        var myGeneration = Interlocked.Increment(ref _lineCountGeneration);
        var filePath = _filePath;
        // The size is captured now; bytes appended and refreshed during the scan are counted when
        // the scan finishes.
        var fileSize = _snapshotFileSize;
        var scanStartTicks = Stopwatch.GetTimestamp();
        GalvomexLog.Info(GalvomexLogCategory.LineIndex, "LineIndex scan starting",
            LogField.PrivatePath("path", filePath),
            LogField.Safe("size", fileSize),
            LogField.Safe("generation", myGeneration),
            LogField.Safe("initialEstimate", LineCountEstimate),
            LogField.Safe("indexInterval", _indexInterval));

        var thread = new Thread(() =>
        {
            try
            {
                // Reads go 8 MiB at a time, and the stream's internal buffer is the same size.
                var bufSize = 8 * 1024 * 1024;
                var buf = new byte[bufSize];
                long totalLines = 0;

                using var fs = new FileStream(filePath, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite, bufSize, FileOptions.SequentialScan);

                var remainingBytes = fileSize;
                // True when the last break seen was a CR. An LF right after it, even across a
                // chunk boundary, is then treated as the second half of a CRLF and not counted
                // again.
                var lastEndByteIsCR = false;
                long byteOffset = 0;

                while (remainingBytes > 0)
                {
                    // 世代チェック: 別のスキャンが開始されていたら中断
                    if (_lineCountGeneration != myGeneration)
                        break;

                    // Reads are capped at the size captured before the thread started; growth
                    // during the scan is left to the catch-up step after the loop.
                    var chunkRead = fs.Read(buf, 0, (int)Math.Min(bufSize, remainingBytes));
                    if (chunkRead == 0) break;

                    var span = new ReadOnlySpan<byte>(buf, 0, chunkRead);
                    for (var i = 0; i < chunkRead; i++)
                    {
                        // idx is the distance from i to the next CR or LF. A non-zero distance
                        // means ordinary bytes came in between, which ends any pending CRLF. With
                        // no break in the rest of the chunk, the flag is cleared and the next read
                        // begins.
                        var idx = span[i..].IndexOfAny(new byte[] { 0x0A, 0x0D }); // 0x0A = LF, 0x0D = CR
                        if (idx < 0)
                        {
                            lastEndByteIsCR = false;
                            break;
                        }
                        else if (idx > 0)
                        {
                            lastEndByteIsCR = false;
                        }

                        // The for-loop's i++ then moves past the break byte.
                        i += idx;
                        var b = buf[i];

                        // Each CR counts a line, and each LF counts one unless it completes a
                        // CRLF; for 'a\r\nb\rc\n' that gives 3.
                        if (b == 0x0A)
                        {
                            if (!lastEndByteIsCR)
                            {
                                totalLines++;
                                if (totalLines % 1000 == 0)
                                {
                                    // Anchor offsets point just past the break, at the start of
                                    // the next line. Because totalLines counts breaks seen, it is
                                    // the 0-based number of the line that starts there.
                                    _lineIndex.Add(totalLines, byteOffset + i + 1);
                                    // Progress is published only while this scan is still current,
                                    // so a superseded scan cannot overwrite a newer count.
                                    if (totalLines % 50000 == 0 && _lineCountGeneration == myGeneration)
                                    {
                                        LineCountEstimate = totalLines;
                                        LineCountUpdated?.Invoke(this, EventArgs.Empty);
                                    }
                                }
                            }
                            else
                            {
                                // In a CRLF the CR already counted the line and may have added an
                                // anchor just after the CR. The same line number is registered
                                // again at the offset past the LF, which is where that line's text
                                // begins.
                                if (totalLines % 1000 == 0)
                                    _lineIndex.Add(totalLines, byteOffset + i + 1);
                            }
                            lastEndByteIsCR = false;
                        }
                        else
                        {
                            totalLines++;
                            lastEndByteIsCR = true;
                            if (totalLines % 1000 == 0)
                            {
                                _lineIndex.Add(totalLines, byteOffset + i + 1);
                                if (totalLines % 50000 == 0 && _lineCountGeneration == myGeneration)
                                {
                                    LineCountEstimate = totalLines;
                                    LineCountUpdated?.Invoke(this, EventArgs.Empty);
                                }
                            }
                        }
                    }
                    byteOffset += chunkRead;
                    remainingBytes -= chunkRead;
                }

                // A superseded scan exits here without setting LineCountExact or raising the final
                // event.
                if (_lineCountGeneration != myGeneration)
                {
                    GalvomexLog.Debug(GalvomexLogCategory.LineIndex, "LineIndex scan abandoned",
                        LogField.PrivatePath("path", filePath),
                        LogField.Safe("generation", myGeneration),
                        LogField.Safe("currentGeneration", _lineCountGeneration),
                        LogField.Safe("partialCount", totalLines),
                        LogField.Safe("byteOffset", byteOffset),
                        LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(scanStartTicks).TotalMilliseconds, 3)));
                    return;
                }

                // Last byte without trailing newline → additional line
                if (fileSize > 0)
                {
                    fs.Seek(fileSize - 1, SeekOrigin.Begin);
                    var lastByte = fs.ReadByte();
                    if (lastByte != 0x0A && lastByte != 0x0D)
                        totalLines++;
                }

                // Bytes picked up by RefreshFileSize while the scan ran are counted here, the same
                // way as its incremental path.
                var currentSize = _snapshotFileSize;
                if (currentSize > fileSize)
                {
                    var extra = CountNewlinesInRange(fileSize, currentSize);
                    // This catch-up counts LF only, as RefreshFileSize does, and reads the bytes
                    // at the ends of the range through the scan's own stream.
                    var prevEndedWithLf = fileSize == 0 || LastByteIs(fs, fileSize - 1, (byte)'\n');
                    var currEndedWithLf = LastByteIs(fs, currentSize - 1, (byte)'\n');
                    if (prevEndedWithLf && !currEndedWithLf) extra += 1;
                    else if (!prevEndedWithLf && currEndedWithLf) extra -= 1;
                    totalLines += extra;
                }

                // From here on, RefreshFileSize switches to incremental counting of appended
                // bytes.
                LineCountEstimate = totalLines;
                LineCountExact   = true;
                LineCountUpdated?.Invoke(this, EventArgs.Empty);

                GalvomexLog.Info(GalvomexLogCategory.LineIndex, "LineIndex scan completed",
                    LogField.PrivatePath("path", filePath),
                    LogField.Safe("size", fileSize),
                    LogField.Safe("generation", myGeneration),
                    LogField.Safe("lineCount", totalLines),
                    LogField.Safe("anchors", _lineIndex.Count),
                    LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(scanStartTicks).TotalMilliseconds, 3)));
            }
            catch (Exception ex)
            {
                // A failure is only logged: LineCountExact stays false, and the estimate keeps the
                // last partial value that was published.
                GalvomexLog.Exception(GalvomexLogCategory.LineIndex, ex, "LineIndex scan failed",
                    LogField.PrivatePath("path", filePath),
                    LogField.Safe("size", fileSize),
                    LogField.Safe("generation", myGeneration),
                    LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(scanStartTicks).TotalMilliseconds, 3)));
            }
        })
        { 
            // A background thread does not keep the process alive, and the lowest priority keeps
            // the scan from competing with foreground threads.
            IsBackground = true,
            Priority     = ThreadPriority.Lowest,
            Name = "LineCounter"
        };
        thread.Start();
    }
    /// <summary>
    /// Set from the first 8 KB at construction and again on Reopen.
    /// </summary>
    public bool MightBeBinary { get; private set; }

    /// <summary>
    /// Replaced as a whole and never changed in place, so a reader that copies the field once sees
    /// a consistent set. volatile makes the background thread's publish visible to readers.
    /// </summary>
    private volatile EstimatedLineAnchorSet _estimatedLineAnchors = EstimatedLineAnchorSet.Empty;

    /// <summary>
    /// The dominant line ending in the first 256 KB, with a suffix added when more than one kind
    /// was seen; empty files report the default.
    /// </summary>
    public string LineEnding { get; private set; } = "LF";

    /// <summary>
    /// Captures the name after 'charset=' or 'encoding=', allowing spaces and an opening quote. The
    /// name may contain letters, digits, dots, underscores and hyphens.
    /// </summary>
    private static readonly Regex _declaredEncodingRegex = new(
        @"(?:charset|encoding)\s*=\s*[""']?\s*([a-zA-Z0-9._\-]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Fill buffer for ReadBufferedByte.
    /// </summary>
    private byte[] _readBuffer = new byte[65536];

    /// <summary>
    /// Rented arrays can be longer than requested, so every user passes explicit lengths and
    /// returns the array in a finally block.
    /// </summary>
    private static readonly System.Buffers.ArrayPool<byte> _bytePool =
        System.Buffers.ArrayPool<byte>.Shared;

    /// <summary>
    /// Immutable result of one background build: anchors in ascending offset order from (0, 0) to
    /// the last line at the file end, plus the file size and line total they were built for.
    /// </summary>
    private sealed class EstimatedLineAnchorSet
    {
        public static readonly EstimatedLineAnchorSet Empty = new([], 0, 0, 0);

        public EstimatedLineAnchorSet(LineAnchor[] anchors, long fileSize, long totalLines, int generation)
        {
            Anchors = anchors;
            FileSize = fileSize;
            TotalLines = totalLines;
            Generation = generation;
        }

        public LineAnchor[] Anchors { get; }
        public long FileSize { get; }
        public long TotalLines { get; }
        public int Generation { get; }
        /// <summary>
        /// Interpolation needs at least two anchors and a non-empty file; Empty fails this test and
        /// stands for "no anchors".
        /// </summary>
        public bool IsUsable => Anchors.Length >= 2 && FileSize > 0 && TotalLines > 0;
    }

    public LargeFileDocument(
        string filePath, Encoding encoding, int cacheCapacity = 2_000,
        int indexInterval = 200, int maxLineBytes = 4_194_304)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException(Lang.T("Error.FilePathEmpty"), nameof(filePath));
        if (!File.Exists(filePath))              throw new FileNotFoundException(Lang.T("Error.FileNotFound"), filePath);
        if (cacheCapacity <= 0)                  throw new ArgumentOutOfRangeException(nameof(cacheCapacity));
        if (indexInterval <= 0)                  throw new ArgumentOutOfRangeException(nameof(indexInterval));
        if (maxLineBytes  <= 0)                  throw new ArgumentOutOfRangeException(nameof(maxLineBytes));

        _filePath      = filePath;
        _encoding      = encoding ?? throw new ArgumentNullException(nameof(encoding));
        _indexInterval = indexInterval;
        _maxLineBytes  = maxLineBytes;
        _lineIndex     = new LineIndex();
        _lineCache     = new LineCache(cacheCapacity);

        _stream = OpenFileStream(filePath);
        _lineIndex.Add(0, 0);
        _snapshotFileSize = _stream.Length;
        MightBeBinary  = DetectBinaryLikeContent();
        var estimated = EstimateLineCount();
        LineCountEstimate = estimated;
        InitialLineCountEstimate = estimated;
        LineEnding = DetectLineEnding();
        StartEstimatedLineAnchorBuild();
    }

    /// <summary>
    /// Increments both generations, so the exact scan stops at its next chunk and an anchor build
    /// discards its result; the enumerators check _disposed between lines. A second call does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        InvalidateEstimatedLineAnchors();
        Interlocked.Increment(ref _lineCountGeneration);
        _stream.Dispose();
        _disposed = true;
    }

    public void Reopen(Encoding encoding)
    {
        ThrowIfDisposed();
        _encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
        _stream.Dispose();
        _stream = OpenFileStream(_filePath);
        _lineCache.Clear();
        _lineIndex.Clear();
        _lineIndex.Add(0, 0);
        InvalidateEstimatedLineAnchors();
        MightBeBinary = DetectBinaryLikeContent();
        _snapshotFileSize = _stream.Length;
        var estimated = EstimateLineCount();
        LineCountEstimate = estimated;
        InitialLineCountEstimate = estimated;
        LineCountExact = false;
        StartEstimatedLineAnchorBuild();
    }

    // ── Public methods ──

    public string GetLineText(long lineNumber)
    {
        // Checks the cache first, then walks forward from the anchor FindNearestBefore returns,
        // caching every line it passes. A line past the end yields an empty string.
        ThrowIfDisposed();
        if (lineNumber < 0) throw new ArgumentOutOfRangeException(nameof(lineNumber));
        if (_lineCache.TryGet(lineNumber, out var cached)) return cached;
        // Returning from inside the foreach disposes the iterator, and with it the iterator's
        // FileStream.
        foreach (var (_, text) in EnumerateFromNearestAnchor(lineNumber, 1)) return text;
        return string.Empty;
    }

    /// <summary>
    /// Returns cached lines only when the whole run is cached. A single miss discards the partial
    /// list and rereads the full range from the nearest anchor. Near the end of file the list can
    /// hold fewer than count lines.
    /// </summary>
    public IReadOnlyList<string> GetLines(long startLine, int count)
    {
        ThrowIfDisposed();
        if (startLine < 0) throw new ArgumentOutOfRangeException(nameof(startLine));
        if (count < 0)     throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 0)    return Array.Empty<string>();

        var eager = new List<string>(count);
        var allCached = true;
        for (var i = 0; i < count; i++)
        {
            var lineNumber = startLine + i;
            if (_lineCache.TryGet(lineNumber, out var cached))
            {
                eager.Add(cached);
            }
            else
            {
                allCached = false;
                break;
            }
        }
        if (allCached)
            return eager;

        eager.Clear();
        foreach (var (_, text) in EnumerateFromNearestAnchor(startLine, count))
            eager.Add(text);
        return eager;
    }

    /// <summary>
    /// Resolves an exact byte offset. An indexed hit returns at once; otherwise lines are skipped
    /// forward from the nearest anchor, and each line start on the way is registered. A line beyond
    /// the end returns the live file length, which can exceed the snapshot size.
    /// </summary>
    public long GetLineStartOffset(long lineNumber)
    {
        ThrowIfDisposed();
        if (lineNumber < 0) throw new ArgumentOutOfRangeException(nameof(lineNumber));

        if (_lineIndex.TryGetExactOffset(lineNumber, out var exact)) return exact;

        var anchor = _lineIndex.FindNearestBefore(lineNumber);
        // A private stream leaves the shared stream's position untouched.
        using var fs = new FileStream(
            _filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 65_536, options: FileOptions.SequentialScan);
        fs.Seek(anchor.Offset, SeekOrigin.Begin);
        var currentLine = anchor.LineNumber;
        while (fs.Position < fs.Length)
        {
            var lineStart = fs.Position;
            SkipOneLine(fs, fs.Length, _maxLineBytes);
            _lineIndex.Add(currentLine, lineStart);
            if (currentLine == lineNumber)
                return lineStart;
            currentLine++;
        }
        return fs.Length;
    }

    /// <summary>
    /// Behaves like GetLineStartOffset when the target lies within maxScanLines of an anchor.
    /// Farther away it reads nothing: it interpolates linearly between the anchor and the end of
    /// file and sets isApproximate.
    /// </summary>
    public long GetLineStartOffsetFast(long lineNumber, int maxScanLines, out bool isApproximate)
    {
        ThrowIfDisposed();
        if (lineNumber < 0) throw new ArgumentOutOfRangeException(nameof(lineNumber));
        isApproximate = false;

        if (_lineIndex.TryGetExactOffset(lineNumber, out var exact))
            return exact;

        var anchor = _lineIndex.FindNearestBefore(lineNumber);
        var distance = lineNumber - anchor.LineNumber;
        if (distance <= maxScanLines)
        {
            using var fs = new FileStream(
                _filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                bufferSize: 65_536, options: FileOptions.SequentialScan);
            fs.Seek(anchor.Offset, SeekOrigin.Begin);
            var currentLine = anchor.LineNumber;
            while (fs.Position < fs.Length)
            {
                var lineStart = fs.Position;
                SkipOneLine(fs, fs.Length, _maxLineBytes);
                _lineIndex.Add(currentLine, lineStart);
                if (currentLine == lineNumber)
                    return lineStart;
                currentLine++;
            }
            return fs.Length;
        }

        isApproximate = true;
        var fileLength = _snapshotFileSize;
        // While the count runs, LineCountEstimate is the partial count so far; the initial
        // estimate is used until the count passes it.
        var totalLines = Math.Max(1L, LineCountExact ? LineCountEstimate : Math.Max(LineCountEstimate, InitialLineCountEstimate));
        var ratio = (double)(lineNumber - anchor.LineNumber) / Math.Max(1.0, (double)(totalLines - anchor.LineNumber));
        var guessed = anchor.Offset + (long)(ratio * Math.Max(0, fileLength - anchor.Offset));
        return Math.Clamp(guessed, anchor.Offset, fileLength);
    }

    /// <summary>
    /// Reads up to linesToScan lines, indexing and caching each, starting at the anchor
    /// FindNearestBefore returns rather than at lineNumber. If that anchor is far back, the scan
    /// can end before it reaches lineNumber.
    /// </summary>
    public void EnsureIndexedAroundLine(long lineNumber, int linesToScan = 2000)
    {
        ThrowIfDisposed();
        if (lineNumber < 0) throw new ArgumentOutOfRangeException(nameof(lineNumber));
        if (linesToScan < 0) throw new ArgumentOutOfRangeException(nameof(linesToScan));

        var anchor = _lineIndex.FindNearestBefore(lineNumber);
        using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65_536, FileOptions.SequentialScan);
        fs.Seek(anchor.Offset, SeekOrigin.Begin);
        var currentLine = anchor.LineNumber;

        for (var i = 0; fs.Position < fs.Length && i < linesToScan; i++)
        {
            var lineStart = fs.Position;
            var text = ReadOneLine(fs, _encoding, _maxLineBytes);
            _lineIndex.Add(currentLine, lineStart);
            _lineCache.Set(currentLine, text);
            currentLine++;
        }
    }

    /// <summary>
    /// Lazy: the stream opens on the first MoveNext and closes when enumeration ends or is
    /// abandoned. Lines before startLine are read and cached but not yielded, so the cost grows
    /// with the distance from the anchor.
    /// </summary>
    private IEnumerable<(long lineNumber, string text)> EnumerateFromNearestAnchor(long startLine, int count)
    {
        var anchor = _lineIndex.FindNearestBefore(startLine);

        using var fs = new FileStream(
            _filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 65_536, options: FileOptions.SequentialScan);
        fs.Seek(anchor.Offset, SeekOrigin.Begin);

        var currentLine = anchor.LineNumber;
        var yielded = 0;
        while (fs.Position < fs.Length)
        {
            var lineStart = fs.Position;
            var text = ReadOneLine(fs, _encoding, _maxLineBytes);

            // 読んだ行は常にインデックスとキャッシュへ追加
            _lineIndex.Add(currentLine, lineStart);
            _lineCache.Set(currentLine, text);

            if (currentLine >= startLine)
            {
                yield return (currentLine, text);

                yielded++;
                if (yielded >= count)
                    yield break;
            }

            currentLine++;
        }
    }

    // ── Core helpers ──

    private static FileStream OpenFileStream(string filePath)
    {
        // Sharing Write and Delete lets another process keep appending to the file, or rename or
        // delete it, while this handle stays open. After a rename the handle still reads the old
        // file until RefreshFileSize or ResetForRotation reopens the path.
        return new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, // ★リアルタイム読み取りを許可する
            bufferSize: 65_536,
            options: FileOptions.SequentialScan);
    }

    /// <summary>
    /// A CR directly followed by LF counts as one CRLF and skips the LF; a CR at the end of the
    /// sample counts as a lone CR even if an LF follows outside the sample. Ties go to CRLF, then
    /// CR, then LF, so a non-empty sample with no breaks at all reports CRLF. Example: 10 CRLF and
    /// 3 LF gives CRLF with the mixed suffix.
    /// </summary>
    private string DetectLineEnding()
    {
        var oldPos = _stream.Position;
        try
        {
            _stream.Seek(0, SeekOrigin.Begin);
            var sampleSize = (int)Math.Min(256 * 1024, _stream.Length);
            if (sampleSize == 0) return "LF";
            var buf = new byte[sampleSize];
            var read = _stream.Read(buf, 0, sampleSize);
            long crlfCount = 0, crCount = 0, lfCount = 0;
            for (var i = 0; i < read; i++)
            {
                if (buf[i] == (byte)'\r')
                {
                    if (i + 1 < read && buf[i + 1] == (byte)'\n') { crlfCount++; i++; }
                    else crCount++;
                }
                else if (buf[i] == (byte)'\n') lfCount++;
            }
            var total = (crlfCount > 0 ? 1 : 0) + (crCount > 0 ? 1 : 0) + (lfCount > 0 ? 1 : 0);
            var mixed = total > 1;
            var dominant = crlfCount >= crCount && crlfCount >= lfCount ? "CRLF" : crCount >= crlfCount && crCount >= lfCount ? "CR" : "LF";
            return mixed ? dominant + " (混在)" : dominant;
        }
        finally { _stream.Seek(oldPos, SeekOrigin.Begin); }
    }

    /// <summary>
    /// Any NUL byte in the first 8 KB marks the file as binary-like. So does a share of other
    /// control bytes (anything below 32 except LF, CR and TAB) above 5 %; for a full 8,192-byte
    /// sample that means more than 409 of them.
    /// </summary>
    private bool DetectBinaryLikeContent()
    {
        var oldPos = _stream.Position;
        try
        {
            _stream.Seek(0, SeekOrigin.Begin);
            var sampleSize = (int)Math.Min(8192, _stream.Length);
            if (sampleSize == 0) return false;
            var buf = new byte[sampleSize];
            var read = _stream.Read(buf, 0, sampleSize);
            var zeroCount = 0;
            var suspicious = 0;
            for (var i = 0; i < read; i++)
            {
                var b = buf[i];
                if (b == 0) { zeroCount++; continue; }
                var isWs = b == (byte)'\n' || b == (byte)'\r' || b == (byte)'\t';
                if (b < 32 && !isWs) suspicious++;
            }
            return zeroCount > 0 || suspicious > read / 20;
        }
        finally { _stream.Seek(oldPos, SeekOrigin.Begin); }
    }

    /// <summary>
    /// Counts LF in the first 256 KB. If the sample is the whole file, the count is exact: 'a\nb'
    /// gives 1 + 1 = 2. A larger file with no LF gets length divided by sample size, at least 2, so
    /// 10 MiB gives 40. Otherwise it extrapolates: 2,048 LFs in 262,144 bytes is 128 bytes per
    /// line, so a 1 GiB file estimates 8,388,608 lines. An empty file gives 0.
    /// </summary>
    private long EstimateLineCount()
    {
        var oldPos = _stream.Position;
        try
        {
            _stream.Seek(0, SeekOrigin.Begin);

            // Sample the first up-to-256 KB to estimate properly even for huge files
            const int sampleSize = 256 * 1024;
            var bytesToRead = (int)Math.Min(sampleSize, _stream.Length);
            if (bytesToRead == 0) return 0;

            var buffer = new byte[bytesToRead];
            var bytesRead = _stream.Read(buffer, 0, bytesToRead);

            long nlCount = 0;
            for (var i = 0; i < bytesRead; i++)
                if (buffer[i] == (byte)'\n') nlCount++;

            if (nlCount == 0)
                return bytesRead >= _stream.Length ? 1 : Math.Max(2, (int)(_stream.Length / Math.Max(1, bytesRead)));

            // For small files, the count is exact
            if (bytesRead >= _stream.Length)
            {
                var endedWithNewline = bytesRead > 0 && buffer[bytesRead - 1] == (byte)'\n';
                return endedWithNewline ? nlCount : nlCount + 1;
            }

            // For large files, extrapolate from sample
            var avgBytesPerLine = (double)bytesRead / nlCount;
            var estimatedLines = FileSize / avgBytesPerLine;
            return (long)Math.Max(1, estimatedLines);
        }
        finally { _stream.Seek(oldPos, SeekOrigin.Begin); }
    }
    /// <summary>
    /// Invalidating first means a build still running for the old size cannot publish over the new
    /// one.
    /// </summary>
    private void RestartEstimatedLineAnchorBuild()
    {
        InvalidateEstimatedLineAnchors();
        StartEstimatedLineAnchorBuild();
    }

    /// <summary>
    /// Readers see the empty set at once, and the increment stops an older build from publishing
    /// later.
    /// </summary>
    private void InvalidateEstimatedLineAnchors()
    {
        Interlocked.Increment(ref _estimatedLineAnchorGeneration);
        _estimatedLineAnchors = EstimatedLineAnchorSet.Empty;
    }

    /// <summary>
    /// Captures the size and initial estimate on the calling thread, so the build works on a fixed
    /// pair even if a refresh changes them mid-build. Small files, or estimates of 0 or 1 line, get
    /// the empty set without starting a thread.
    /// </summary>
    private void StartEstimatedLineAnchorBuild()
    {
        var fileSize = _snapshotFileSize;
        var totalLines = Math.Max(0, InitialLineCountEstimate);
        if (fileSize < EstimatedLineAnchorMinFileSize || totalLines <= 1)
        {
            _estimatedLineAnchors = EstimatedLineAnchorSet.Empty;
            return;
        }

        var myGeneration = Interlocked.Increment(ref _estimatedLineAnchorGeneration);
        var filePath = _filePath;
        var buildStartTicks = Stopwatch.GetTimestamp();
        var thread = new Thread(() =>
        {
            try
            {
                var anchors = BuildEstimatedLineAnchors(filePath, fileSize, totalLines);
                // A newer invalidation or build that started during this one wins, and this result
                // is dropped.
                if (_estimatedLineAnchorGeneration != myGeneration)
                    return;

                _estimatedLineAnchors = anchors.Length >= 2
                    ? new EstimatedLineAnchorSet(anchors, fileSize, totalLines, myGeneration)
                    : EstimatedLineAnchorSet.Empty;
                GalvomexLog.Debug(GalvomexLogCategory.LineIndex, "Estimated line anchors built",
                    LogField.PrivatePath("path", filePath),
                    LogField.Safe("size", fileSize),
                    LogField.Safe("totalLines", totalLines),
                    LogField.Safe("anchors", anchors.Length),
                    LogField.Safe("generation", myGeneration),
                    LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(buildStartTicks).TotalMilliseconds, 3)));
            }
            catch (Exception ex)
            {
                // A failed build clears the set only if it is still the current build.
                if (_estimatedLineAnchorGeneration == myGeneration)
                    _estimatedLineAnchors = EstimatedLineAnchorSet.Empty;
                GalvomexLog.Debug(GalvomexLogCategory.LineIndex, "Estimated line anchor build failed",
                    LogField.PrivatePath("path", filePath),
                    LogField.Safe("size", fileSize),
                    LogField.Safe("totalLines", totalLines),
                    LogField.Safe("generation", myGeneration),
                    LogField.Safe("exceptionType", ex.GetType().FullName),
                    LogField.Safe("hresult", ex.HResult),
                    LogField.Private("exceptionMessage", ex.Message),
                    LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(buildStartTicks).TotalMilliseconds, 3)));
            }
        })
        {
            IsBackground = true,
            Priority = ThreadPriority.Lowest,
            Name = "EstimatedLineAnchors"
        };
        thread.Start();
    }

    /// <summary>
    /// Splits the file into 8 to 32 equal segments and samples the middle of each to get lines per
    /// byte. It then scales the per-segment estimates so they sum to totalLines and emits one
    /// anchor per segment boundary. It returns an empty array when fewer than two segments give a
    /// usable sample or the estimates sum to zero.
    /// </summary>
    private static LineAnchor[] BuildEstimatedLineAnchors(string filePath, long fileSize, long totalLines)
    {
        var segments = (int)Math.Clamp(fileSize / Math.Max(1, EstimatedLineAnchorTargetSegmentBytes), EstimatedLineAnchorMinSegments, EstimatedLineAnchorMaxSegments);
        if (segments <= 1)
            return Array.Empty<LineAnchor>();

        var averageLinesPerByte = Math.Max(1.0, totalLines) / Math.Max(1L, fileSize);
        var segmentLineEstimates = new double[segments];
        var sampledSegments = 0;
        var buffer = _bytePool.Rent(EstimatedLineAnchorSampleBytes);
        try
        {
            using var fs = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                bufferSize: EstimatedLineAnchorSampleBytes, options: FileOptions.RandomAccess);
            for (var i = 0; i < segments; i++)
            {
                // i * fileSize is a long multiplication; the boundaries are integer fractions of
                // the size, so segment lengths differ by at most one byte.
                var segmentStart = (long)((i * fileSize) / segments);
                var segmentEnd = (long)(((i + 1) * fileSize) / segments);
                var segmentLength = Math.Max(0L, segmentEnd - segmentStart);
                if (segmentLength == 0)
                {
                    segmentLineEstimates[i] = 0;
                    continue;
                }

                var sampleLength = (int)Math.Min(EstimatedLineAnchorSampleBytes, segmentLength);
                // The sample is centred in its segment; a 128 MiB segment with a 256 KB sample
                // starts 64 MiB − 128 KB in.
                var sampleStart = segmentStart + Math.Max(0L, (segmentLength - sampleLength) / 2);
                var logicalLineBreaks = CountLogicalLineBreaksInSample(
                    fs, sampleStart, sampleLength, buffer, out var bytesRead);

                double estimatedLinesPerByte;
                // If nothing was read (for example because the file shrank), the whole-file
                // average is used.
                if (bytesRead <= 0)
                {
                    estimatedLinesPerByte = averageLinesPerByte;
                }
                else if (logicalLineBreaks >= 4)
                {
                    // 最低4行以上を数えられたサンプルのみ、自然な改行成長率として採用する。
                    estimatedLinesPerByte = (double)logicalLineBreaks / bytesRead;
                    sampledSegments++;
                }
                else
                {
                    // サンプルの改行が少なすぎる場合（長い行が続く範囲など）、
                    // そのローカル密度だけで全体の見積もりを作ると実体と大きくずれて
                    // 末尾付近のアンカーが過大評価される。
                    // 欠損時は全体平均と混ぜすげて外れ値を抑える。
                    var localLinesPerByte = (double)logicalLineBreaks / bytesRead;
                    // Example: with an average of 0.01 lines per byte and a sample of 2 breaks in
                    // 262,144 bytes, 0.0075 + 0.0000019 ≈ 0.0075. These blended segments do not
                    // count toward sampledSegments.
                    estimatedLinesPerByte = averageLinesPerByte * 0.75 + localLinesPerByte * 0.25;
                }

                segmentLineEstimates[i] = Math.Max(0.0, estimatedLinesPerByte * segmentLength);
            }
        }
        finally
        {
            _bytePool.Return(buffer);
        }

        // Only segments with at least 4 breaks count here; blended or empty samples alone cannot
        // produce anchors.
        if (sampledSegments < 2)
            return Array.Empty<LineAnchor>();

        var estimatedTotal = 0.0;
        for (var i = 0; i < segmentLineEstimates.Length; i++)
            estimatedTotal += segmentLineEstimates[i];

        if (estimatedTotal <= 0)
            return Array.Empty<LineAnchor>();

        // Example: totalLines 1,000,000 and segment estimates summing to 800,000 give a scale of
        // 1.25, so a segment estimated at 100,000 lines contributes 125,000.
        var scale = Math.Max(1.0, totalLines) / estimatedTotal;
        var anchors = new LineAnchor[segments + 1];
        anchors[0] = new LineAnchor(0, 0);

        var runningEstimate = 0.0;
        long previousLine = 0;
        for (var i = 0; i < segments; i++)
        {
            runningEstimate += segmentLineEstimates[i] * scale;
            var offset = (long)((i + 1L) * fileSize / segments);
            // Interior anchors are rounded and clamped so they never decrease and stay below
            // totalLines; the last anchor is pinned to the last line at the file end. The offsets
            // are segment boundaries, not line starts, so the line numbers only approximate
            // arbitrary byte positions.
            var line = i == segments - 1
                ? Math.Max(0L, totalLines - 1)
                : Math.Clamp((long)Math.Round(runningEstimate), previousLine, Math.Max(0L, totalLines - 1));
            anchors[i + 1] = new LineAnchor(line, offset);
            previousLine = line;
        }
        return anchors;
    }

    /// <summary>
    /// Seeds prevWasCR from the byte just before the sample, so an LF that opens the sample but
    /// closes a CRLF is not counted. read reports how many bytes were actually read.
    /// </summary>
    private static long CountLogicalLineBreaksInSample(
        FileStream fs, long start, int length, byte[] buffer, out int read)
    {
        if (length <= 0)
        {
            read = 0;
            return 0;
        }

        bool prevWasCR = false;
        if (start > 0)
        {
            fs.Seek(start - 1, SeekOrigin.Begin);
            prevWasCR = fs.ReadByte() == (int)'\r';
        }

        fs.Seek(start, SeekOrigin.Begin);
        read = fs.Read(buffer, 0, length);
        return CountLogicalLineBreaks(new ReadOnlySpan<byte>(buffer, 0, read), ref prevWasCR);
    }

    /// <summary>
    /// Uses the same rules as the exact scan: each CR counts, and each LF counts unless it directly
    /// follows a CR. prevWasCR carries over between calls, so a sample ending in CR followed by one
    /// starting with LF counts once. Example: 'a\r\nb\rc\n' counts 3.
    /// </summary>
    private static long CountLogicalLineBreaks(ReadOnlySpan<byte> span, ref bool prevWasCR)
    {
        long lines = 0;
        var i = 0;
        while (i < span.Length)
        {
            var remaining = span[i..];
            var idx = remaining.IndexOfAny((byte)'\n', (byte)'\r');
            if (idx < 0)
            {
                if (i >= span.Length)
                {
                    break;
                }

                prevWasCR = false;
                break;
            }

            if (idx > 0 && prevWasCR)
            {
                prevWasCR = false;
            }

            var b = span[i + idx];
            if (b == '\n')
            {
                if (!prevWasCR)
                    lines++;
                prevWasCR = false;
            }
            else
            {
                lines++;
                prevWasCR = true;
            }

            i += idx + 1;
        }

        return lines;
    }

    /// <summary>
    /// Collects bytes up to an LF, CR or CRLF, maxLineBytes or fileLen, returns them decoded
    /// without the terminator, and leaves the stream just after the terminator. The stream is read
    /// 32 KB at a time, so any overshoot is undone by moving Position back by the unread remainder.
    /// </summary>
    private static string ReadOneLine(FileStream stream, Encoding encoding, int maxLineBytes, long fileLen = long.MaxValue)
    {
        var chunk = _bytePool.Rent(32768);
        var buf   = new List<byte>(256);
        try
        {
            var done = false;
            while (!done && stream.Position < fileLen && buf.Count < maxLineBytes)
            {
                var read = stream.Read(chunk, 0, (int)Math.Min(32768, fileLen - stream.Position));
                if (read == 0) break;
                for (var i = 0; i < read; i++)
                {
                    var b = chunk[i];
                    if (b == (byte)'\n')
                    {
                        var remaining = read - i - 1;
                        if (remaining > 0) stream.Position -= remaining;
                        done = true;
                        break;
                    }
                    if (b == (byte)'\r')
                    {
                        if (i + 1 < read)
                        {
                            // Example: the chunk 'ab\r\ncd' is read whole (6 bytes), with the CR
                            // at i = 2 and an LF after it; remaining = 6 − 2 − 2 = 2, so Position
                            // moves back onto 'c'.
                            var remaining = chunk[i + 1] == (byte)'\n' ? read - i - 2 : read - i - 1;
                            if (remaining > 0) stream.Position -= remaining;
                        }
                        else
                        {
                            // A CR as the last byte of the chunk needs a one-byte peek to see
                            // whether an LF completes it; a byte other than LF is stepped back
                            // over so it starts the next line.
                            var remaining = read - i - 1;
                            if (remaining > 0) stream.Position -= remaining;
                            var next = stream.ReadByte();
                            if (next >= 0 && next != (byte)'\n')
                                stream.Position--;
                        }
                        done = true;
                        break;
                    }
                    buf.Add(b);
                    // At the cap the line is cut, and the next call returns the rest of the
                    // physical line as if it were a new line.
                    if (buf.Count >= maxLineBytes)
                    {
                        var remaining = read - i - 1;
                        if (remaining > 0) stream.Position -= remaining;
                        done = true;
                        break;
                    }
                }
            }

            var arr = buf.ToArray();
            // A DecoderFallbackException arises only when the encoding's fallback throws; the same
            // bytes are then decoded as Shift_JIS.
            try   { return encoding.GetString(arr); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding("shift_jis").GetString(arr); }
        }
        finally { _bytePool.Return(chunk); }
    }

    /// <summary>
    /// Moves the stream the same way ReadOneLine does, without decoding or keeping the bytes. It
    /// stops after the terminator, or after maxLineBytes bytes when the line is longer.
    /// </summary>
    private static void SkipOneLine(FileStream stream, long fileLen, int maxLineBytes)
    {
        var chunk = _bytePool.Rent(32768);
        var count = 0;
        try
        {
            while (stream.Position < fileLen && count < maxLineBytes)
            {
                var read = stream.Read(chunk, 0, (int)Math.Min(32768, fileLen - stream.Position));
                if (read == 0) return;
                for (var i = 0; i < read; i++)
                {
                    var b = chunk[i];
                    if (b == (byte)'\n')
                    {
                        var remaining = read - i - 1;
                        if (remaining > 0) stream.Position -= remaining;
                        return;
                    }
                    if (b == (byte)'\r')
                    {
                        if (i + 1 < read)
                        {
                            var remaining = chunk[i + 1] == (byte)'\n' ? read - i - 2 : read - i - 1;
                            // When the CR or CRLF ended the chunk exactly, nothing needs
                            // rewinding, and the return below applies.
                            if (remaining > 0) { stream.Position -= remaining; return; }
                        }
                        else
                        {
                            var remaining = read - i - 1;
                            if (remaining > 0) stream.Position -= remaining;
                            var next = stream.ReadByte();
                            if (next >= 0 && next != (byte)'\n')
                                stream.Position--;
                        }
                        return;
                    }
                    count++;
                    if (count >= maxLineBytes)
                    {
                        var remaining = read - i - 1;
                        if (remaining > 0) stream.Position -= remaining;
                        return;
                    }
                }
            }
        }
        finally { _bytePool.Return(chunk); }
    }

    /// <summary>
    /// A variant of ReadOneLine that keeps bytes in pooled arrays instead of a List. The buffer
    /// grows by doubling (by at least 1 KB) up to maxLineBytes, and only the bytes collected are
    /// decoded.
    /// </summary>
    private static string ReadOneLineFastForFolding(
        FileStream stream, Encoding encoding, int maxLineBytes, long fileLen = long.MaxValue)
    {
        var chunk = _bytePool.Rent(32768);
        var buf   = _bytePool.Rent(1024);
        var count = 0;
        try
        {
            var done = false;
            while (!done && stream.Position < fileLen && count < maxLineBytes)
            {
                var read = stream.Read(chunk, 0, (int)Math.Min(32768, fileLen - stream.Position));
                if (read == 0) break;
                for (var i = 0; i < read; i++)
                {
                    var b = chunk[i];
                    if (b == (byte)'\n')
                    {
                        var remaining = read - i - 1;
                        if (remaining > 0) stream.Position -= remaining;
                        done = true;
                        break;
                    }
                    if (b == (byte)'\r')
                    {
                        if (i + 1 < read)
                        {
                            var remaining = chunk[i + 1] == (byte)'\n' ? read - i - 2 : read - i - 1;
                            if (remaining > 0) stream.Position -= remaining;
                        }
                        else
                        {
                            var remaining = read - i - 1;
                            if (remaining > 0) stream.Position -= remaining;
                            var next = stream.ReadByte();
                            if (next >= 0 && next != (byte)'\n')
                                stream.Position--;
                        }
                        done = true;
                        break;
                    }
                    if (count >= buf.Length)
                    {
                        // Example: a 1,024-byte buffer grows to 2,048, then 4,096; with
                        // maxLineBytes at 3,000 the second growth asks for 3,000 instead. A rented
                        // buffer may already be larger than requested, which only delays growth.
                        var newSize = Math.Min(maxLineBytes, Math.Max(buf.Length * 2, buf.Length + 1024));
                        if (newSize <= buf.Length)
                        {
                            // Cannot grow any further, stop accumulating to prevent OOM
                            var remaining = read - i - 1;
                            if (remaining > 0) stream.Position -= remaining;
                            done = true;
                            break;
                        }
                        var newBuf = _bytePool.Rent(newSize);
                        Buffer.BlockCopy(buf, 0, newBuf, 0, count);
                        _bytePool.Return(buf);
                        buf = newBuf;
                    }
                    buf[count++] = b;
                    if (count >= maxLineBytes)
                    {
                        var remaining = read - i - 1;
                        if (remaining > 0) stream.Position -= remaining;
                        done = true;
                        break;
                    }
                }
            }

            try   { return encoding.GetString(buf, 0, count); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding("shift_jis").GetString(buf, 0, count); }
        }
        finally { _bytePool.Return(chunk); _bytePool.Return(buf); }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(LargeFileDocument));
    }

    /// <summary>
    /// Returns the start of the line containing offset, looking back at most 8 KB through the
    /// shared stream and restoring its position. Offsets are clamped into the file, and an offset
    /// at or past the end maps to the last byte's line, so the end of file gives the start of the
    /// last line.
    /// </summary>
    public long FindLineStartOffsetNear(long offset)
    {
        ThrowIfDisposed();
        var fileLength = _stream.Length;
        if (offset < 0) offset = 0;
        if (offset > fileLength) offset = fileLength;
        if (offset >= fileLength && fileLength > 0)
            offset = fileLength - 1;

        // Preserve stream position for other operations
        var saved = _stream.Position;
        try
        {
            return FindLineStartOffsetNearStream(_stream, offset, 8192);
        }
        finally
        {
            _stream.Seek(saved, SeekOrigin.Begin);
        }
    }

    /// <summary>
    /// Builds display rows from a byte offset. It snaps to a line start (unless the caller says
    /// offset already is one) and reads whole lines with the shared stream up to the snapshot end.
    /// With wrapping on, each line is split into sub-rows, and startSubLine rows are skipped in the
    /// first line only. Each row keeps its line's start and next offsets; the line number comes
    /// from the caller or from TryEstimateLineNumber and advances per line, not per row.
    /// </summary>
    public IReadOnlyList<LargeFileEditor.Core.VisibleLine> ReadVisibleLines(
        long startOffset, int maxLines, WrapEngine wrapEngine = null,
        int startSubLine = 0, long? startLineNumber = null,
        bool startOffsetIsLineStart = false)
    {
        ThrowIfDisposed();
        if (maxLines <= 0) return Array.Empty<LargeFileEditor.Core.VisibleLine>();

        var fileLen = _snapshotFileSize;
        long lineStart;

        if (startOffsetIsLineStart)
        {
            // Fast path: startOffset is exactly a line start, skip backwards seek
            lineStart = Math.Clamp(startOffset, 0L, fileLen);
        }
        else
        {
            lineStart = FindLineStartOffsetNear(startOffset);
        }

        // A start at the end of file moves back to the last line, so the tail of the file still
        // shows something.
        if (lineStart >= fileLen && lineStart > 0)
        {
            var adjustedStart = FindLineStartOffsetNear(lineStart - 1);
            lineStart = adjustedStart;
        }

        // The shared stream is left positioned after the last line read.
        _stream.Seek(lineStart, SeekOrigin.Begin);
        var result = new List<LargeFileEditor.Core.VisibleLine>(maxLines);
        long? lineNumber = startLineNumber ?? TryEstimateLineNumber(lineStart);
        var isFirstLine = true;

        while (_stream.Position < fileLen && result.Count < maxLines)
        {
            var startPos = _stream.Position;
            var text    = ReadOneLine(_stream, _encoding, _maxLineBytes, fileLen);
            var nextPos = _stream.Position;

            if (wrapEngine == null || wrapEngine.Mode == WrapMode.NoWrap)
            {
                result.Add(new LargeFileEditor.Core.VisibleLine
                {
                    StartOffset  = startPos,
                    NextOffset   = nextPos,
                    LineNumber   = lineNumber,
                    Text         = text,
                    SubLineIndex = 0,
                });
            }
            else
            {
                var subLines = wrapEngine.Split(text);
                var firstSubIdx = isFirstLine ? startSubLine : 0;
                for (var si = firstSubIdx; si < subLines.Length && result.Count < maxLines; si++)
                    result.Add(new LargeFileEditor.Core.VisibleLine
                    {
                        StartOffset  = startPos,
                        NextOffset   = nextPos,
                        LineNumber   = lineNumber,
                        Text         = subLines[si],
                        SubLineIndex = si,
                    });
            }

            isFirstLine = false;
            if (lineNumber.HasValue)
                lineNumber = lineNumber + 1;
        }
        return result;
    }

    /// <summary>
    /// Negative anchors and anchors at or beyond the snapshot end are ignored, so an offset past
    /// the known end never enters the index.
    /// </summary>
    public void RegisterLineAnchor(long lineNumber, long offset)
    {
        if (offset < 0 || offset >= _snapshotFileSize || lineNumber < 0)
            return;
        _lineIndex.Add(lineNumber, offset);
    }

    public bool TryGetNearestLineAnchorByOffset(long offset, out LineAnchor anchor)
    {
        if (offset < 0) offset = 0;
        return _lineIndex.TryFindNearestLineByOffset(offset, out anchor);
    }

    /// <summary>
    /// Estimates the 0-based line at a byte offset without reading the file. It interpolates
    /// between index anchors on both sides if there are any. With only a preceding anchor it uses
    /// the estimated anchors for gaps over 256 KB, otherwise a share of the remaining lines. With
    /// only a following anchor it uses the estimated anchors or a proportion from 0. With no
    /// anchors it uses the estimated anchors or a whole-file ratio. It returns null only when no
    /// anchor exists and the total or the size is zero.
    /// </summary>
    public long? TryEstimateLineNumber(long offset)
    {
        if (offset < 0)
        {
            offset = 0;
        }

        // Uses the same total as GetLineStartOffsetFast: the exact count, or while counting the
        // larger of the live and initial estimates.
        var totalLines = Math.Max(0, LineCountExact ? LineCountEstimate : Math.Max(LineCountEstimate, InitialLineCountEstimate));

        // With a known total the result is kept within [0, total − 1]; without one it is only kept
        // non-negative.
        long ClampLine(long line)
        {
            if (totalLines > 0)
            {
                return Math.Clamp(line, 0L, totalLines - 1L);
            }

            return Math.Max(0L, line);
        }

        var fileSize = Math.Max(0L, FileSize);
        if (fileSize > 0 && offset > fileSize)
        {
            offset = fileSize;
        }

        _lineIndex.GetBoundingAnchorsByOffset(offset, out var preceding, out var succeeding);

        if (preceding.HasValue || succeeding.HasValue)
        {
            if (preceding.HasValue && succeeding.HasValue)
            {
                var prev = preceding.Value;
                var next = succeeding.Value;

                if (prev.Offset == next.Offset)
                {
                    return ClampLine(prev.LineNumber);
                }

                var deltaOffset = next.Offset - prev.Offset;
                var deltaLine = next.LineNumber - prev.LineNumber;
                if (deltaOffset > 0 && deltaLine >= 0)
                {
                    var offsetDelta = offset - prev.Offset;
                    var estimated = prev.LineNumber + offsetDelta * deltaLine / deltaOffset;
                    return ClampLine(estimated);
                }
            }

            if (preceding.HasValue)
            {
                var prev = preceding.Value;
                // Within 256 KB of the anchor a local proportion is used; farther away the sampled
                // anchors are tried first.
                if (offset - prev.Offset > 256 * 1024 &&
                    TryEstimateLineNumberFromEstimatedAnchors(offset, totalLines, out var anchoredLine))
                {
                    return ClampLine(anchoredLine);
                }

                if (totalLines > 0 && fileSize > 0)
                {
                    var offsetDelta = offset - prev.Offset;
                    var remainedBytes = fileSize - prev.Offset;
                    var remainedLines = totalLines - prev.LineNumber;
                    if (remainedBytes > 0 && remainedLines > 0)
                    {
                        var estimated = offsetDelta * remainedLines / remainedBytes;
                        return ClampLine(prev.LineNumber + estimated);
                    }
                }

                return ClampLine(prev.LineNumber);
            }

            if (succeeding.HasValue)
            {
                if (TryEstimateLineNumberFromEstimatedAnchors(offset, totalLines, out var anchoredLine))
                {
                    return ClampLine(anchoredLine);
                }

                var next = succeeding.Value;
                if (next.Offset > 0 && next.LineNumber > 0)
                {
                    var proportionalEstimate = offset * next.LineNumber / next.Offset;
                    return ClampLine(proportionalEstimate);
                }

                return 0;
            }
        }

        if (totalLines > 0 && fileSize > 0)
        {
            if (TryEstimateLineNumberFromEstimatedAnchors(offset, totalLines, out var estimated))
            {
                return ClampLine(estimated);
            }

            // Example: an offset at 25 % of a file with 400,000 lines gives 100,000.
            return ClampLine((long)((offset / (double)fileSize) * totalLines));
        }

        return null;
    }

    private bool TryEstimateLineNumberFromEstimatedAnchors(long offset, long totalLines, out long lineNumber)
    {
        lineNumber = 0;
        var set = _estimatedLineAnchors;
        if (!set.IsUsable || set.FileSize != FileSize)
            return false;

        var anchors = set.Anchors;
        if (offset <= 0)
            return true;
        if (offset >= set.FileSize)
        {
            lineNumber = Math.Max(0, Math.Max(totalLines, set.TotalLines) - 1);
            return true;
        }

        var index = 0;
        var high = anchors.Length - 1;
        var insertionPoint = anchors.Length;
        while (index <= high)
        {
            var mid = index + (high - index) / 2;
            if (anchors[mid].Offset >= offset)
            {
                insertionPoint = mid;
                high = mid - 1;
            }
            else
            {
                index = mid + 1;
            }
        }

        if (insertionPoint <= 0)
        {
            var only = anchors[0];
            if (only.Offset <= 0)
                return true;
            lineNumber = offset * only.LineNumber / only.Offset;
            return true;
        }

        if (insertionPoint >= anchors.Length)
        {
            lineNumber = Math.Max(0, Math.Max(totalLines, set.TotalLines) - 1);
            return true;
        }

        var prev = anchors[insertionPoint - 1];
        var next = anchors[insertionPoint];
        var offsetDelta = next.Offset - prev.Offset;
        var lineDelta = next.LineNumber - prev.LineNumber;
        // Equal offsets or a decreasing pair of line numbers fall back to the predecessor's line.
        if (offsetDelta <= 0 || lineDelta < 0)
        {
            lineNumber = prev.LineNumber;
            return true;
        }

        var localOffset = offset - prev.Offset;
        var estimated = prev.LineNumber + localOffset * lineDelta / offsetDelta;
        lineNumber = estimated;
        return true;
    }

    /// <summary>
    /// Streams lines from the line containing startOffset to the live end of file, numbering,
    /// indexing and caching each one. The start moves back to just after the last LF within the
    /// preceding 4 KB, or stays at that window's start when there is none. Numbering uses an index
    /// anchor exactly at that offset, or else CountLinesTo, which scans from the nearest anchor.
    /// </summary>
    public IEnumerable<(long lineNumber, string text)> EnumerateLinesFromOffset(long startOffset)
    {
        ThrowIfDisposed();
        if (startOffset < 0) startOffset = 0;

        using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
        var fileLen = fs.Length;
        if (startOffset >= fileLen) yield break;

        // Align to line start: scan backwards for nearest newline
        var seekPos = startOffset;
        if (seekPos > 0)
        {
            fs.Seek(Math.Max(0, seekPos - 4096), SeekOrigin.Begin);
            var lastNlPos = fs.Position;
            var pos = fs.Position;
            // Reading stops at seekPos, so an LF at seekPos − 1 makes seekPos itself the line
            // start. Only LF is looked for; a lone CR does not end a line here.
            while (pos < seekPos)
            {
                var b = fs.ReadByte();
                if (b == '\n' && fs.Position <= seekPos)
                    lastNlPos = fs.Position;
                pos = fs.Position;
            }
            seekPos = lastNlPos;
        }

        fs.Seek(seekPos, SeekOrigin.Begin);
        long lineNumber = 0;
        // Numbering uses an indexed anchor at this offset, or otherwise counts the line breaks
        // before it.
        if (_lineIndex.TryFindNearestLineByOffset(seekPos, out var anchor) && anchor.Offset == seekPos)
            lineNumber = anchor.LineNumber;
        else
            lineNumber = CountLinesTo(seekPos);

        while (fs.Position < fileLen)
        {
            // Disposing the document ends enumeration before the next line is read.
            if (_disposed) yield break;
            var lineStart = fs.Position;
            var text = ReadOneLine(fs, _encoding, _maxLineBytes);
            _lineIndex.Add(lineNumber, lineStart);
            _lineCache.Set(lineNumber, text);
            yield return (lineNumber, text);
            lineNumber++;
        }
    }

    /// <summary>
    /// Reads the whole file once in 256 KB chunks and tracks the byte length of each LF-terminated
    /// line, LF included. For each line longer than thresholdBytes it records the line's start
    /// offset, its line number counted in LFs and its length, in that order. Cancellation is
    /// checked once per chunk and every 4,096 bytes, and returns what was found so far; disposing
    /// the document stops the scan.
    /// </summary>
    public IReadOnlyList<(long lineNumber, long offset, int logicalLength)> ScanLongLines(
        int thresholdBytes, IProgress<int>? progress = null, System.Threading.CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var buffer = new byte[EstimatedLineAnchorSampleBytes];
        var result = new List<(long, long, int)>();
        using var fs = new FileStream(_filePath, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
        long readPos = 0, lineStart = 0, lineNumber = 0, lastReport = 0;
        var currentLen = 0;
        var fileLen = fs.Length;
        int read;
        while ((read = fs.Read(buffer, 0, EstimatedLineAnchorSampleBytes)) > 0)
        {
            if (cancellationToken.IsCancellationRequested) return result;
            if (_disposed) break;
            for (var i = 0; i < read; i++)
            {
                // i & 0xFFF is 0 once every 4,096 bytes, which keeps the token check cheap.
                if ((i & 0xFFF) == 0 && cancellationToken.IsCancellationRequested) return result;
                currentLen++;
                if (buffer[i] == (byte)'\n')
                {
                    if (currentLen > thresholdBytes)
                        result.Add((lineStart, lineNumber, currentLen));
                    lineStart = readPos + i + 1;
                    lineNumber++;
                    currentLen = 0;
                }
            }
            readPos += read;
            if (progress != null)
            {
                // Example: halfway through the file this gives 50; a report fires only when the
                // percentage is at least 5 above the last one reported.
                var pct = (int)((double)readPos / Math.Max(1, fileLen) * 100);
                if (pct >= lastReport + 5) { lastReport = pct; progress.Report(pct); }
            }
        }
        // Last line without trailing newline
        if (currentLen > thresholdBytes)
            result.Add((lineStart, lineNumber, currentLen));
        return result;
    }

    /// <summary>
    /// Splits the file on LF, keeping the LF (and any CR) in the line bytes, runs
    /// AnalyzeEncodingLine on each line, and records problem lines with their start offset and
    /// number, a preview and the joined reasons. The last unterminated line is checked after the
    /// loop. Cancellation and progress work as in ScanLongLines.
    /// </summary>
    public IReadOnlyList<(long lineNumber, long offset, string preview, string reason)> ScanEncodingErrors(
        IProgress<int>? progress = null, System.Threading.CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var buffer = new byte[EstimatedLineAnchorSampleBytes];
        var result = new List<(long lineNumber, long offset, string preview, string reason)>();
        var lineBytes = new List<byte>(512);
        // A copy of the current encoding that throws on invalid bytes, so decode failures are
        // reported as failures instead of turning into U+FFFD.
        var strictEnc = GetStrictEncoding(_encoding);

        using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
        long readPos = 0, lineStart = 0, lineNumber = 0, lastReport = 0;
        var fileLen = fs.Length;
        int read;

        while ((read = fs.Read(buffer, 0, EstimatedLineAnchorSampleBytes)) > 0)
        {
            if (cancellationToken.IsCancellationRequested) return result;
            if (_disposed) break;
            for (var i = 0; i < read; i++)
            {
                if ((i & 0xFFF) == 0 && cancellationToken.IsCancellationRequested) return result;
                var b = buffer[i];
                lineBytes.Add(b);
                if (b != (byte)'\n') continue;
                var lineData = lineBytes.ToArray();
                if (AnalyzeEncodingLine(lineData, strictEnc, _encoding) is (true, var reason, var previewText))
                {
                    // Decoded text makes the better preview; when decoding failed, the raw bytes
                    // are shown with non-ASCII bytes replaced.
                    var preview = previewText != null ? TryGetPreviewFromText(previewText) : TryGetPreview(lineData);
                    result.Add((lineStart, lineNumber, preview, reason));
                }
                lineStart = readPos + i + 1;
                lineNumber++;
                lineBytes.Clear();
            }

            readPos += read;
            if (progress is not null)
            {
                var pct = (int)((double)readPos / Math.Max(1, fileLen) * 100);
                if (pct >= lastReport + 5)
                {
                    lastReport = pct;
                    progress.Report(pct);
                }
            }
        }

        if (lineBytes.Count > 0)
        {
            var lineData = lineBytes.ToArray();
            if (AnalyzeEncodingLine(lineData, strictEnc, _encoding) is (true, var reason, var previewText))
            {
                var preview = previewText != null ? TryGetPreviewFromText(previewText) : TryGetPreview(lineData);
                result.Add((lineStart, lineNumber, preview, reason));
            }
        }
        return result;
    }

    /// <summary>
    /// A strict decode failure is reported on its own. A line that decodes is checked for U+FFFD,
    /// stray control characters, a charset declaration naming another encoding, and mojibake
    /// patterns. When any of these hold for a line with non-ASCII bytes and at most 8 KB, other
    /// encodings are tried and a clearly better one is named. Reasons are joined with ' / ', and no
    /// reasons means no problem.
    /// </summary>
    private static (bool ProblemLine, string Reason, string? PreviewText) AnalyzeEncodingLine(byte[] data, Encoding strictEnc, Encoding currentEncoding)
    {
        var decode = TryDecodeBytesDetailed(data, strictEnc);
        if (!decode.Success)
            return (true, decode.Reason, null);

        var reasons = new List<string>(4);
        var hasReplacement = ContainsReplacementCharacter(decode.PreviewText);
        var hasControl = ContainsSuspiciousControlChars(decode.PreviewText);
        var hasMojibake = ContainsCommonMojibakePatterns(decode.PreviewText);
        if (hasReplacement) reasons.Add(Lang.T("Error.ReplacementChar"));
        if (hasControl) reasons.Add(Lang.T("Error.InvalidControlChar"));

        var declaredEncoding = TryExtractDeclaredEncodingName(data);
        var declaredMismatch = !string.IsNullOrEmpty(declaredEncoding) &&
            !EncodingMatchesDeclared(currentEncoding, declaredEncoding);
        if (declaredMismatch) reasons.Add(Lang.T("Error.DeclaredCharsetMismatch", declaredEncoding));
        if (hasMojibake) reasons.Add(Lang.T("Error.MojibakePattern"));

        if (ShouldTryAlternativeEncoding(data, hasReplacement, hasControl, declaredMismatch, hasMojibake)
            && TryFindBetterEncodingCandidate(data, decode.PreviewText, currentEncoding, out var suspectedName))
        {
            reasons.Add(Lang.T("Error.MojibakeSuspected", suspectedName));
        }

        return reasons.Count > 0
            ? (true, string.Join(" / ", reasons), decode.PreviewText)
            : (false, "", decode.PreviewText);
    }

    /// <summary>
    /// Encodings returned by Encoding.GetEncoding are read-only, so the fallback can only be
    /// changed on a Clone. If that fails, the original encoding is returned, and decoding keeps its
    /// own fallback.
    /// </summary>
    private static Encoding GetStrictEncoding(Encoding enc)
    {
        try
        {
            var strict = (Encoding)enc.Clone();
            strict.DecoderFallback = DecoderFallback.ExceptionFallback;
            return strict;
        }
        catch { return enc; }
    }

    /// <summary>
    /// A DecoderFallbackException means bytes a strict encoding cannot decode; any other exception
    /// gets a separate reason.
    /// </summary>
    private static (bool Success, string PreviewText, string Reason) TryDecodeBytesDetailed(byte[] data, Encoding enc)
    {
        try
        {
            var text = enc.GetString(data);
            return (true, text, "");
        }
        catch (DecoderFallbackException) { return (false, "", Lang.T("Error.DecodeError")); }
        catch { return (false, "", Lang.T("Error.InvalidBytes")); }
    }

    /// <summary>
    /// Drops the decoded text that TryDecodeBytesDetailed returns.
    /// </summary>
    private static (bool Success, string Reason) TryDecodeBytes(byte[] data, Encoding enc)
    {
        var detailed = TryDecodeBytesDetailed(data, enc);
        return (detailed.Success, detailed.Reason);
    }

    /// <summary>
    /// ASCII-only preview of at most 80 bytes, stopping at the first CR or LF; every byte outside
    /// 32–126 becomes '?'. Any exception yields a fixed placeholder.
    /// </summary>
    private static string TryGetPreview(byte[] data)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            var len = Math.Min(data.Length, 80);
            for (var i = 0; i < len; i++)
            {
                var b = data[i];
                if (b == (byte)'\r' || b == (byte)'\n') break;
                sb.Append(b >= 32 && b < 127 ? (char)b : '?');
            }
            return sb.ToString();
        }
        catch { return "(読み取り不可)"; }
    }

    /// <summary>
    /// Text preview of at most 80 characters, stopping at the first CR or LF, with suspicious
    /// control characters shown as '?'.
    /// </summary>
    private static string TryGetPreviewFromText(string text)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            var len = Math.Min(text.Length, 80);
            for (var i = 0; i < len; i++)
            {
                var c = text[i];
                if (c == '\r' || c == '\n') break;
                sb.Append(IsSuspiciousControlChar(c) ? '?' : c);
            }
            return sb.ToString();
        }
        catch { return "(読み取り不可)"; }
    }

    private static bool ContainsReplacementCharacter(string text)
    {
        return text.IndexOf('\uFFFD') >= 0;
    }

    private static bool ContainsSuspiciousControlChars(string text)
    {
        foreach (var c in text)
        {
            if (IsSuspiciousControlChar(c))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Flags C0 controls other than CR, LF and TAB, plus DEL and the C1 range U+0080–U+009F.
    /// </summary>
    private static bool IsSuspiciousControlChar(char c)
    {
        if (c == '\r' || c == '\n' || c == '\t')
            return false;
        return (c >= 0 && c < ' ') || (c >= '\u007F' && c <= '\u009F');
    }

    /// <summary>
    /// Runs three checks in order: the Japanese pattern list, adjacent character pairs, and a fixed
    /// set of literal sequences; any hit returns true.
    /// </summary>
    private static bool ContainsCommonMojibakePatterns(string text)
    {
        if (ContainsJapaneseMojibakePatterns(text))
            return true;

        for (var i = 0; i < text.Length - 1; i++)
        {
            var current = text[i];
            var next = text[i + 1];

            // UTF-8 text reinterpreted with a single-byte legacy codepage produces
            // sequences like U+00C3 U+00A9 or U+00E2 U+20AC.
            if ((current == '\u00C3' || current == '\u00C2') && (next >= '\u00A0' || char.IsLetterOrDigit(next)))
                return true;
            if (current == '\u00E2' && (next == '\u20AC' || next == '\u201E'))
                return true;
            if (current == '\u00EF' && next == '\u00BB')
                return true;
        }

        return text.Contains("â€™", StringComparison.Ordinal) || text.Contains("â€œ", StringComparison.Ordinal) || text.Contains("â€\u009D", StringComparison.Ordinal) || text.Contains("â€“", StringComparison.Ordinal) || text.Contains("â€”", StringComparison.Ordinal) ||
               text.Contains("ï»¿", StringComparison.Ordinal);
    }

    /// <summary>
    /// Counts occurrences of a fixed list of single characters, repeats included, and reports a hit
    /// once two are found: one listed character appearing twice counts, as do two different ones
    /// appearing once each.
    /// </summary>
    private static bool ContainsJapaneseMojibakePatterns(string text)
    {
        ReadOnlySpan<string> patterns =
        [
            "縺","繧","繝","縲","譁","荳","螟","蟄","髫","驥",
            "隧","莠","蜀","逕","迚","鬘","驛","霑","蛹","莉"
        ];
        var hits = 0;
        foreach (var pattern in patterns)
        {
            var idx = text.IndexOf(pattern, StringComparison.Ordinal);
            while (idx >= 0)
            {
                hits++;
                if (hits >= 2)
                    return true;
                idx = text.IndexOf(pattern, idx + pattern.Length, StringComparison.Ordinal);
            }
        }
        return false;
    }

    private static bool HasNonAsciiBytes(byte[] data)
    {
        foreach (var b in data)
        {
            if (b >= 0x80)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Alternatives are tried only for lines that contain non-ASCII bytes, are no longer than 8,192
    /// bytes, and already show at least one of the four problems.
    /// </summary>
    private static bool ShouldTryAlternativeEncoding(
        byte[] data,
        bool hasReplacementChar,
        bool hasInvalidControl,
        bool hasDeclaredMismatch,
        bool hasMojibakePattern)
    {
        if (!HasNonAsciiBytes(data) || data.Length > 8192)
            return false;

        return hasReplacementChar || hasInvalidControl || hasDeclaredMismatch || hasMojibakePattern;
    }

    /// <summary>
    /// Decodes the first 1 KB as ASCII (other bytes become '?') and returns the name after the
    /// first charset= or encoding=; for example, an XML declaration with encoding="UTF-8" gives
    /// 'UTF-8'. If none is found it returns null.
    /// </summary>
    private static string? TryExtractDeclaredEncodingName(byte[] data)
    {
        try
        {
            var sampleLen = Math.Min(data.Length, 1024);
            var sample = Encoding.ASCII.GetString(data, 0, sampleLen);
            var m = _declaredEncodingRegex.Match(sample);
            if (!m.Success) return null;
            var name = m.Groups[1].Value.Trim();
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch { return null; }
    }

    /// <summary>
    /// Names that Encoding.GetEncoding can resolve are compared by code page, so differently
    /// written names for one encoding, such as 'UTF-8' and 'utf-8', match. Unknown names fall back
    /// to comparing normalised names with the current encoding's WebName.
    /// </summary>
    private static bool EncodingMatchesDeclared(Encoding currentEncoding, string declaredEncodingName)
    {
        try
        {
            var declared = Encoding.GetEncoding(declaredEncodingName);
            return declared.CodePage == currentEncoding.CodePage;
        }
        catch
        {
            var declaredNorm = NormalizeEncodingName(declaredEncodingName);
            var currentNorm = NormalizeEncodingName(currentEncoding.WebName);
            return declaredNorm == currentNorm;
        }
    }

    /// <summary>
    /// Lower-cases the name and strips underscores, hyphens and spaces, so 'Shift_JIS' and
    /// 'shift-jis' both become 'shiftjis'.
    /// </summary>
    private static string NormalizeEncodingName(string value)
    {
        return value.Trim().ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");
    }

    /// <summary>
    /// Scores the current decoding, then each alternative that decodes strictly. A candidate must
    /// beat the best score so far by at least 25 points, so small gains never produce a report. It
    /// returns the display name of the last candidate to clear that bar.
    /// </summary>
    private static bool TryFindBetterEncodingCandidate(
        byte[] data,
        string currentText,
        Encoding currentEncoding,
        out string candidateName)
    {
        candidateName = null;
        var currentScore = ScoreTextPlausibility(currentText);
        var bestScore = currentScore;
        string bestName = null;

        foreach (var enc in GetAlternativeEncodings(currentEncoding))
        {
            var strict = GetStrictEncoding(enc);
            var decode = TryDecodeBytesDetailed(data, strict);
            if (!decode.Success) continue;
            var score = ScoreTextPlausibility(decode.PreviewText);
            if (score >= bestScore + 25)
            {
                bestScore = score;
                bestName = GetEncodingDisplayName(enc);
            }
        }

        if (bestName is null) return false;
        candidateName = bestName;
        return true;
    }

    private static IEnumerable<Encoding> GetAlternativeEncodings(Encoding currentEncoding)
    {
        var currentCodePage = currentEncoding.CodePage;
        // Fixed candidate code pages, tried in this order; the current code page is skipped, and
        // any the runtime cannot provide is dropped by TryGetEncoding.
        int[] candidates = [65001, 932, 51932, 50220, 1252, 28591];
        foreach (var cp in candidates)
        {
            if (cp == currentCodePage)
                continue;
            var enc = TryGetEncoding(cp);
            if (enc is not null)
                yield return enc;
        }
    }

    private static Encoding? TryGetEncoding(int codePage)
    {
        try { return Encoding.GetEncoding(codePage); }
        catch { return null; }
    }

    private static string GetEncodingDisplayName(Encoding encoding)
    {
        // The known candidates get localised names; any other encoding shows its web name.
        return encoding.CodePage switch
        {
            65001 => Lang.T("Encoding.Utf8"),
            932 => Lang.T("Encoding.ShiftJis"),
            51932 => Lang.T("Encoding.EucJp"),
            50220 => Lang.T("Encoding.Jis"),
            1252 => Lang.T("Encoding.Windows1252"),
            28591 => Lang.T("Encoding.Latin1"),
            _ => encoding.WebName
        };
    }

    /// <summary>
    /// Scores the first 1,024 characters: U+FFFD −40, suspicious control −30, CR/LF/TAB 0,
    /// printable ASCII +2, other letters, digits or whitespace +3, other punctuation or symbols +1,
    /// and +2 more for kana and CJK ideographs. Then −30 if mojibake patterns appear anywhere in
    /// the text. Example: 'abc' scores 6, and one kana character scores 5.
    /// </summary>
    private static int ScoreTextPlausibility(string text)
    {
        var score = 0;
        var sampleLen = Math.Min(text.Length, 1024);
        for (var i = 0; i < sampleLen; i++)
        {
            var c = text[i];
            if (c == '\uFFFD')
            {
                score -= 40;
                continue;
            }
            if (IsSuspiciousControlChar(c))
            {
                score -= 30;
                continue;
            }
            if (c == '\r' || c == '\n' || c == '\t')
                continue;

            if (c >= ' ' && c <= '~')
            {
                score += 2;
                continue;
            }
            if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c))
                score += 3;
            else if (char.IsPunctuation(c) || char.IsSymbol(c))
                score += 1;
            if ((c >= '\u3040' && c <= '\u30FF') || (c >= '\u4E00' && c <= '\u9FFF'))
                score += 2;
        }

        if (ContainsCommonMojibakePatterns(text))
            score -= 30;

        return score;
    }

    /// <summary>
    /// Reads the file once and keeps the first 200 bytes of each LF-terminated line. For each line
    /// it calls onLine with the start offset, the index of the first rule that matches within those
    /// bytes (−1 for none) and the full byte length including the LF. Rules are tested in list
    /// order, and null rules are skipped. A trailing line without an LF is reported only if it has
    /// bytes.
    /// </summary>
    public void ScanLinesForMinimap(IReadOnlyList<byte[]> ruleBytes,
        Action<long, int, int> onLine)
    {
        ThrowIfDisposed();
        var buffer = new byte[EstimatedLineAnchorSampleBytes];

        using var fs = new FileStream(_filePath, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);

        long readPos = 0;
        long lineStart = 0;
        int maxLineLen = 200;

        int lineLen = 0;
        byte[] lineBuf = new byte[maxLineLen];
        var totalRead = 0;
        int read;

        while ((read = fs.Read(buffer, 0, EstimatedLineAnchorSampleBytes)) > 0)
        {
            if (_disposed) return;
            for (var i = 0; i < read; i++)
            {
                var b = buffer[i];
                totalRead++;

                // Bytes past the first 200 still count toward the length, but rules cannot match
                // them.
                if (lineLen < maxLineLen)
                    lineBuf[lineLen++] = b;

                if (b == (byte)'\n')
                {
                    var matchedIdx = -1;
                    for (var rb = 0; rb < ruleBytes.Count; rb++)
                    {
                        var rp = ruleBytes[rb];
                        if (rp == null) continue;
                        if (ContainsUpperAscii(lineBuf, lineLen, rp))
                        {
                            matchedIdx = rb;
                            break;
                        }
                    }

                    onLine(lineStart, matchedIdx, totalRead);
                    lineStart = readPos + i + 1;
                    lineLen = 0;
                    totalRead = 0;
                }
            }
            readPos += read;
        }

        // Last line without trailing newline
        if (lineLen > 0)
        {
            var matchedIdx = -1;
            for (var rb = 0; rb < ruleBytes.Count; rb++)
            {
                var rp = ruleBytes[rb];
                if (rp == null) continue;
                if (ContainsUpperAscii(lineBuf, lineLen, rp))
                {
                    matchedIdx = rb;
                    break;
                }
            }
            onLine(lineStart, matchedIdx, totalRead);
        }
    }

    /// <summary>
    /// Naive substring search over the first len bytes that upper-cases the line's ASCII letters
    /// only. Pattern bytes are used as given, so a lower-case ASCII letter in a pattern can never
    /// match. An empty pattern matches any line.
    /// </summary>
    private static bool ContainsUpperAscii(byte[] buf, int len, byte[] pattern)
    {
        var pLen = pattern.Length;
        if (len < pLen) return false;
        var limit = len - pLen;
        for (var i = 0; i <= limit; i++)
        {
            var match = true;
            for (var j = 0; j < pLen; j++)
            {
                var b = buf[i + j];
                // Uppercase
                if (b >= (byte)'a' && b <= (byte)'z') b -= 32;
                if (b != pattern[j]) { match = false; break; }
            }
            if (match) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads every line from the file start without updating the index or cache; the loop checks
    /// the live length, so lines appended during enumeration are also read.
    /// </summary>
    public IEnumerable<(long lineNumber, long offset, string line)> EnumerateLinesForMinimap()
    {
        ThrowIfDisposed();
        using var fs = new FileStream(_filePath, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);

        long lineNumber = 0;

        while (fs.Position < fs.Length)
        {
            if (_disposed) yield break;
            var offset = fs.Position;
            var text   = ReadOneLine(fs, _encoding, _maxLineBytes);
            yield return (lineNumber, offset, text);
            lineNumber++;
        }
    }

    /// <summary>
    /// Works like EnumerateLinesFromOffset but also yields each line's start offset. A start just
    /// after an LF is kept as it is; otherwise the start moves back to just after the last LF
    /// within 4 KB, or to that window's start when there is none.
    /// </summary>
    public IEnumerable<(long lineNumber, long offset, string text)>
        EnumerateLinesFromOffsetWithOffset(long startOffset)
    {
        ThrowIfDisposed();

        using var fs = new FileStream(_filePath, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);

        var fileLen = fs.Length;
        if (startOffset >= fileLen) yield break;

        if (startOffset > 0)
        {
            var probe = Math.Max(0, startOffset - 1);
            fs.Seek(probe, SeekOrigin.Begin);
            var prevByte = fs.ReadByte();
            if (prevByte == '\n' || probe == 0)
            {
                startOffset = fs.Position;
            }
            else
            {
                fs.Seek(Math.Max(0, startOffset - 4096), SeekOrigin.Begin);
                var lastNl = fs.Position;
                var pos    = fs.Position;
                while (pos < startOffset)
                {
                    var b = fs.ReadByte();
                    if (b == '\n' && fs.Position <= startOffset) lastNl = fs.Position;
                    pos = fs.Position;
                }
                startOffset = lastNl;
            }
        }

        fs.Seek(startOffset, SeekOrigin.Begin);
        long lineNumber = 0;
        if (_lineIndex.TryFindNearestLineByOffset(startOffset, out var anchor) && anchor.Offset == startOffset)
            lineNumber = anchor.LineNumber;
        else
            lineNumber = CountLinesTo(startOffset);

        while (fs.Position < fileLen)
        {
            if (_disposed) yield break;
            var lineOffset = fs.Position;
            var text       = ReadOneLine(fs, _encoding, _maxLineBytes);
            _lineIndex.Add(lineNumber, lineOffset);
            _lineCache.Set(lineNumber, text);
            yield return (lineNumber, lineOffset, text);
            lineNumber++;
        }
    }

    /// <summary>
    /// Aligns the start the same way as EnumerateLinesFromOffsetWithOffset, but yields only raw
    /// offsets and text, with no numbering, indexing or caching, using the pooled-buffer reader.
    /// </summary>
    public IEnumerable<(long Offset, string Text)> EnumerateRawLinesFromOffset(long startOffset)
    {
        ThrowIfDisposed();

        using var fs = new FileStream(_filePath, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);

        var fileLen = fs.Length;
        if (startOffset >= fileLen) yield break;

        if (startOffset > 0)
        {
            var probe = Math.Max(0, startOffset - 1);
            fs.Seek(probe, SeekOrigin.Begin);
            var prevByte = fs.ReadByte();
            if (prevByte == '\n' || probe == 0)
            {
                startOffset = fs.Position;
            }
            else
            {
                fs.Seek(Math.Max(0, startOffset - 4096), SeekOrigin.Begin);
                var lastNl = fs.Position;
                var pos    = fs.Position;
                while (pos < startOffset)
                {
                    var b = fs.ReadByte();
                    if (b == '\n' && fs.Position <= startOffset) lastNl = fs.Position;
                    pos = fs.Position;
                }
                startOffset = lastNl;
            }
        }

        fs.Seek(startOffset, SeekOrigin.Begin);

        while (fs.Position < fileLen)
        {
            if (_disposed) yield break;
            var lineStart = fs.Position;
            var text      = ReadOneLineFastForFolding(fs, _encoding, _maxLineBytes);
            yield return (lineStart, text);
        }
    }

    /// <summary>
    /// Reads the shared stream one byte at a time through _readBuffer, refilling it when used up,
    /// and returns −1 at end of stream. Its buffer state is kept apart from the stream position.
    /// </summary>
    private int ReadBufferedByte()
    {
        if (_bufferPos >= _bufferLen)
        {
            _bufferLen = _stream.Read(_readBuffer, 0, _readBuffer.Length);
            _bufferPos = 0;
            if (_bufferLen == 0) return -1;
        }
        return _readBuffer[_bufferPos++];
    }

    /// <summary>
    /// Snaps offset to its line start through the shared stream, then reads that one line with a
    /// separate stream; an offset outside the file gives an empty string.
    /// </summary>
    public string ReadLineTextAt(long offset)
    {
        ThrowIfDisposed();
        var fileLen = _stream.Length;
        if (offset < 0 || offset >= fileLen) return string.Empty;

        var lineStart = FindLineStartOffsetNear(offset);
        using var fs = new FileStream(_filePath, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.RandomAccess);
        fs.Seek(lineStart, SeekOrigin.Begin);
        return ReadOneLine(fs, _encoding, _maxLineBytes);
    }

    /// <summary>
    /// Returns the start of the line after the one containing currentOffset, found through a 4 KB
    /// look-back and SkipOneLine. Offsets outside the file come back unchanged, and on the last
    /// line the result is the file end.
    /// </summary>
    public long GetNextLineOffset(long currentOffset)
    {
        ThrowIfDisposed();
        if (currentOffset < 0 || currentOffset >= _stream.Length) return currentOffset;
        using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.RandomAccess);

        var lineStart = FindLineStartOffsetNearStream(fs, currentOffset);
        fs.Seek(lineStart, SeekOrigin.Begin);
        SkipOneLine(fs, fs.Length, _maxLineBytes);
        return fs.Position;
    }

    /// <summary>
    /// Moves n lines forward by counting only LF bytes in 1 MiB reads, starting from the line start
    /// nearest currentOffset, and returns the offset after the nth LF. moved reports the LFs
    /// passed. If the snapshot end comes first, that end is returned, with moved 0 when there was
    /// no progress. Example: n = 3 with two LFs left before a 1,000-byte end returns 1,000 with
    /// moved = 2.
    /// </summary>
    public long SkipLines(long currentOffset, int n, out int moved)
    {
        ThrowIfDisposed();
        moved = 0;
        var fileLen = _snapshotFileSize;
        if (currentOffset >= fileLen || n <= 0)
            return currentOffset;

        var buffer = new byte[1 << 20];
        using var fs = new FileStream(
            _filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 1 << 20, options: FileOptions.SequentialScan);

        // Snap to a line start first.
        var lineStart = FindLineStartOffsetNearStream(fs, currentOffset);
        if (lineStart >= fileLen)
            return currentOffset;
        fs.Seek(lineStart, SeekOrigin.Begin);

        long lastOffset = lineStart;
        int linesored = n;
        while (linesored > 0 && fs.Position < fileLen)
        {
            int read = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, fileLen - fs.Position));
            if (read == 0)
                break;
            long bufBase = fs.Position - read;
            var span = new ReadOnlySpan<byte>(buffer, 0, read);
            var i = 0;
            while (i < read)
            {
                var rel = span[i..].IndexOf((byte)'\n');
                if (rel < 0)
                    break;
                lastOffset = bufBase + i + rel + 1;
                moved++;
                linesored--;
                if (linesored == 0)
                    return Math.Min(lastOffset, fileLen);
                i += rel + 1;
            }
            // After a chunk with no further LF, the result advances to the end of what was read,
            // so an incomplete skip stops at the file end even without a final LF.
            lastOffset = fs.Position;
        }
        long result = Math.Min(lastOffset, fileLen);
        if (result == lineStart)
            moved = 0;

        return result;
    }

    private static long FindLineStartOffsetNearStream(FileStream stream, long offset)
        => FindLineStartOffsetNearStream(stream, offset, 4096);

    /// <summary>
    /// Walks backwards in 64 KB chunks from offset, counting line starts strictly before it, and
    /// returns the nth; if the file start comes first it returns 0. A line start exactly at offset
    /// is skipped, so from a line start n = 1 gives the previous line, and from mid-line it gives
    /// the current line's start. Example: 'a\nb\nc\n' with offset 4 and n = 1 returns 2.
    /// </summary>
    public long GetNLinesBack(long offset, int n)
    {
        ThrowIfDisposed();
        if (offset <= 0) return 0;
        if (n <= 0)
            return 0;
        var chunkSize = 65536;
        var chunk = new byte[chunkSize];
        using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, bufferSize: chunkSize, options: FileOptions.RandomAccess);
        var fileLen = fs.Length;
        var pos = Math.Min(offset, fileLen);
        var cr = 0;
        var havePending = false;
        while (pos > 0 && cr < n)
        {
            var chunkStart = Math.Max(0, pos - chunkSize);
            var toRead = (int)(pos - chunkStart);
            fs.Seek(chunkStart, SeekOrigin.Begin);
            var read = fs.Read(chunk, 0, toRead);
            if (read <= 0)
                break;
            for (var i = read - 1; i >= 0; i--)
            {
                var b = chunk[i];
                if (b == (byte)'\n')
                {
                    var startPos = chunkStart + i + 1;
                    if (startPos < offset)
                    {
                        cr++;
                        if (cr == n)
                            return startPos;
                    }
                    // havePending records that the byte just after the current one, visited
                    // earlier on the way back, was an LF. A CR at the end of one chunk therefore
                    // still sees an LF at the start of the higher chunk read before it.
                    havePending = true;
                }
                else if (b == (byte)'\r')
                {
                    var followedByLf = i + 1 < read && chunk[i + 1] == (byte)'\n'
                                       || havePending;
                    // A CR followed by LF is not a break of its own; the LF already counted it.
                    if (!followedByLf)
                    {
                        var startPos = chunkStart + i + 1;
                        if (startPos < offset)
                        {
                            cr++;
                            if (cr == n)
                                return startPos;
                        }
                    }
                    havePending = false;
                }
                else
                {
                    havePending = false;
                }
            }
            pos = chunkStart;
        }
        return 0;
    }

    /// <summary>
    /// Forward variant over the fixed range [forcedScanStart, offset), read into one buffer. It
    /// records every line start before offset (0 at the file start, and the position after each LF,
    /// CR or CRLF) and returns the nth from the last, or the first one recorded when there are
    /// fewer than n. Example: starts [0, 2, 4] with n = 1 give 4.
    /// </summary>
    private long GetNLinesBack(long offset, int n, long forcedScanStart)
    {
        ThrowIfDisposed();
        if (offset <= 0 || n <= 0)
            return 0;

        var scanStart = Math.Max(0L, forcedScanStart);
        var lengthToRead = (int)(offset - scanStart);
        if (lengthToRead <= 0)
            return 0;

        using var fs = new FileStream(
            _filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: Math.Max(lengthToRead, 4096), options: FileOptions.RandomAccess);
        fs.Seek(scanStart, SeekOrigin.Begin);
        var chunk = new byte[lengthToRead];
        var read = fs.Read(chunk, 0, lengthToRead);

        // Scan forward and record line starts in [scanStart, offset)
        var lineStarts = new List<long>();
        if (scanStart == 0)
            lineStarts.Add(0L);

        for (var i = 0; i < read; i++)
        {
            if (chunk[i] == (byte)'\n')
            {
                var nextStart = scanStart + i + 1;
                if (nextStart < offset)
                    lineStarts.Add(nextStart);
            }
            else if (chunk[i] == (byte)'\r')
            {
                var nextStart = scanStart + i + 1;
                if (i + 1 < read && chunk[i + 1] == (byte)'\n') { i++; nextStart++; }
                if (nextStart < offset)
                    lineStarts.Add(nextStart);
            }
        }

        // With no break in the range, the range start is returned.
        if (lineStarts.Count == 0)
            return scanStart == 0 ? 0 : scanStart;

        var targetIndex = lineStarts.Count - n;
        return targetIndex <= 0
            ? lineStarts[0]
            : lineStarts[targetIndex];
    }

    /// <summary>
    /// Snaps to the current line start through the shared stream, then skips up to n lines with
    /// SkipOneLine, stopping at the live end of file.
    /// </summary>
    public long GetNLinesForward(long offset, int n)
    {
        ThrowIfDisposed();
        if (n <= 0) return offset;
        var lineStart = FindLineStartOffsetNear(offset);
        using var fs = new FileStream(
            _filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 65536, options: FileOptions.SequentialScan);
        fs.Seek(lineStart, SeekOrigin.Begin);
        for (var i = 0; i < n; i++)
        {
            if (fs.Position >= fs.Length) break;
            SkipOneLine(fs, fs.Length, _maxLineBytes);
        }
        return Math.Min(fs.Position, fs.Length);
    }

    /// <summary>
    /// Returns −1 when the current line is the first one; otherwise it returns the start of the
    /// line holding the byte just before the current line start. Example: 'ab\ncd' at offset 4 has
    /// its line start at 3, and byte 2 leads back to 0.
    /// </summary>
    public long GetPreviousLineOffset(long currentOffset)
    {
        ThrowIfDisposed();
        if (currentOffset <= 0) return -1;
        var lineStart = FindLineStartOffsetNear(currentOffset);
        if (lineStart <= 0) return -1;
        var prevLineStart = FindLineStartOffsetNear(lineStart - 1);
        return prevLineStart;
    }

    /// <summary>
    /// Gives the 0-based number of the line starting at offset. It starts from the index anchor
    /// TryFindNearestLineByOffset gives, then counts breaks up to offset with the exact scan's
    /// rules: a CR counts, an LF right after a CR does not. An anchor at or beyond offset is
    /// returned as is; without an anchor, counting starts at 0 from the file start.
    /// </summary>
    public long CountLinesTo(long offset)
    {
        ThrowIfDisposed();
        if (offset <= 0) return 0;

        long count = 0;
        long scanStart = 0;
        if (_lineIndex.TryFindNearestLineByOffset(offset, out var anchor))
        {
            count = anchor.LineNumber;
            scanStart = anchor.Offset;
        }
        if (scanStart >= offset) return count;

        var chunkSize = 1 << 20;
        var chunk     = new byte[chunkSize];
        using var fs  = new FileStream(_filePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, bufferSize: chunkSize, options: FileOptions.SequentialScan);
        fs.Seek(scanStart, SeekOrigin.Begin);

        // Carries a CR at the end of one read into the next, so the LF of a CRLF split across
        // reads is not counted twice.
        var lastEndedWithCR = false;
        while (fs.Position < offset)
        {
            var toRead = (int)Math.Min(chunkSize, offset - fs.Position);
            var read = fs.Read(chunk, 0, toRead);
            if (read == 0) break;
            var span = new ReadOnlySpan<byte>(chunk, 0, read);
            var i = 0;
            while (i < read)
            {
                var idx = span[i..].IndexOfAny(new byte[] { 0x0A, 0x0D });
                if (idx < 0)
                {
                    lastEndedWithCR = false;
                    break;
                }

                if (idx > 0 && lastEndedWithCR)
                    lastEndedWithCR = false;

                var b = chunk[i + idx];
                if (b == 0x0A)
                {
                    if (!lastEndedWithCR) count++;
                    lastEndedWithCR = false;
                }
                else
                {
                    count++;
                    lastEndedWithCR = true;
                }
                i += idx + 1;
            }
        }
        return count;
    }

    /// <summary>
    /// Scans [offset − windowSize, offset) forward and returns the position after the last line
    /// break seen, so the byte at offset itself is never inspected. An LF always ends a line; a CR
    /// ends one unless the previous byte was also a CR, and in a CRLF the LF moves the start past
    /// the pair. With no break in the window, the window start is returned, which can be mid-line.
    /// Example: 'ab\ncd' with offset 4 gives 3.
    /// </summary>
    private static long FindLineStartOffsetNearStream(FileStream stream, long offset, int windowSize)
    {
        var fileLength = stream.Length;
        if (offset <= 0 || fileLength <= 0)
            return 0;
        if (offset > fileLength) offset = fileLength;
        if (offset >= fileLength) offset = fileLength - 1;

        var start  = Math.Max(0, offset - windowSize);
        var length = (int)Math.Max(0, offset - start);
        if (length == 0) return start;

        var buf = _bytePool.Rent(length);
        try
        {
            stream.Seek(start, SeekOrigin.Begin);
            var read = stream.Read(buf, 0, length);

            var lineStart = start;
            var prevCr    = -1;
            for (var i = 0; i < read; i++)
            {
                var b = buf[i];
                if (b == (byte)'\n') lineStart = start + i + 1;
                else if (prevCr != (byte)'\r' && b == (byte)'\r')
                    lineStart = start + i + 1;
                prevCr = b;
            }
            return lineStart;
        }
        finally { _bytePool.Return(buf); }
    }
}
