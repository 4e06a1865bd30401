/*
 * Writes diagnostic log lines to a file from a background task, while callers only format and
 * enqueue. Initialize resets the shared static state, resolves the file path and starts
 * WriterLoop. The level, category mask and privacy flag it stores are read on calling threads by
 * IsEnabled and the field formatters. Write builds a line and hands it to EnqueueRaw, which bounds
 * the queue and releases a semaphore; WriterLoop then drains the queue and rotates the file when
 * it grows past the size limit. Metric aggregates values per key into about one summary line per
 * second, and Shutdown cancels the loop and waits briefly for it to drain.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace LargeFileViewer.Diagnostics;

internal static class GalvomexLog
{
    private static readonly ConcurrentQueue<(string Line, GalvomexLogLevel Level)> Queue = new();
    /// <summary>
    /// Holds per-key running totals for Metric, keyed "category:name:unit". Each Initialize clears
    /// it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MetricState> Metrics = new();
    /// <summary>
    /// The semaphore is released once per enqueued line and once by Shutdown. Because WriterLoop
    /// drains every queued line on each wake-up, later wake-ups can find the queue already empty.
    /// </summary>
    private static readonly SemaphoreSlim Signal = new(0);
    private static readonly object InitLock = new();
    private static CancellationTokenSource? _cts;
    private static Task? _writerTask;
    private static GalvomexLogOptions _options = new();
    private static string? _logPath;
    /// <summary>
    /// The queue's size is tracked with Interlocked operations so EnqueueRaw can test it against
    /// _maxQueueLength.
    /// </summary>
    private static int _queueLength;
    private static int _droppedMessages;
    private static bool _enabled;
    private static bool _includePrivate;
    private static int _levelValue = (int)GalvomexLogLevel.Off;
    private static long _categoryMask;
    /// <summary>
    /// These are defaults only; Initialize replaces them from the options, with floors of 100 lines
    /// and 1 MiB.
    /// </summary>
    private static int _maxQueueLength = 10000;
    private static long _maxFileBytes = 5L * 1024 * 1024;
    private const int HashHexLength = 12;

    public static bool Enabled => Volatile.Read(ref _enabled);
    public static string? LogPath => _logPath;

    public static void Initialize(GalvomexLogOptions options)
    {
        lock (InitLock)
        {
            // Any earlier writer is stopped, with a wait of up to two seconds, before the state
            // below is reset.
            Shutdown();

            _options = options;
            _logPath = null;
            _queueLength = 0;
            _droppedMessages = 0;
            Metrics.Clear();
            Volatile.Write(ref _includePrivate, options.IncludePrivate);
            _levelValue = (int)options.Level;
            _categoryMask = BuildCategoryMask(options);
            // A MaxQueueLength of 20 becomes 100 and a MaxFileBytes of 0 becomes 1 MiB, so neither
            // the cap nor rotation can be switched off this way.
            _maxQueueLength = Math.Max(100, options.MaxQueueLength);
            _maxFileBytes = Math.Max(1L * 1024 * 1024, options.MaxFileBytes);
            // Logging stays disabled until the writer task exists, so no line is queued while the
            // path or task is half set up.
            Volatile.Write(ref _enabled, false);

            if (!options.Enabled || options.Level == GalvomexLogLevel.Off)
                return;

            try
            {
                _logPath = ResolveLogPath(options);
                string? directory = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                _cts = new CancellationTokenSource();
                // The token is taken here: the task may start only after Shutdown has cleared _cts.
                CancellationToken token = _cts.Token;
                _writerTask = Task.Run(() => WriterLoop(token));
                // Must become true before the header lines, because EnqueueRaw discards everything
                // while logging is disabled.
                Volatile.Write(ref _enabled, true);

                EnqueueRaw($"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Galvomex diagnostic log started =====", GalvomexLogLevel.Info);
                EnqueueRaw($"Level={options.Level} Private={options.IncludePrivate}", GalvomexLogLevel.Info);
                if (options.Categories.Count > 0)
                    EnqueueRaw("Categories=" + string.Join(",", options.Categories), GalvomexLogLevel.Info);
            }
            catch
            {
                // Any failure in resolving the path, creating the directory or starting the task
                // leaves logging off; callers see Enabled false instead of an exception.
                Volatile.Write(ref _enabled, false);
                _cts?.Dispose();
                _cts = null;
                _writerTask = null;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsEnabled(GalvomexLogCategory category, GalvomexLogLevel level)
    {
        if (!Volatile.Read(ref _enabled))
            return false;

        if ((int)level < Volatile.Read(ref _levelValue))
            return false;

        // Warn and above bypass the category filter, so errors are written even for categories
        // that were not listed.
        if (level >= GalvomexLogLevel.Warn)
            return true;

        long mask = Volatile.Read(ref _categoryMask);
        // A mask of 0 means no usable category was given, so every category passes.
        if (mask == 0)
            return true;

        int categoryValue = (int)category;
        // Values outside 0..62 have no bit in the mask and always pass; the uint cast turns
        // negative values into large ones. BuildCategoryMask skips the same values.
        if ((uint)categoryValue >= 63)
            return true;

        return (mask & (1L << categoryValue)) != 0;
    }

    public static void Trace(GalvomexLogCategory category, string message, params LogField[] fields)
        => Write(GalvomexLogLevel.Trace, category, message, fields);

    public static void Debug(GalvomexLogCategory category, string message, params LogField[] fields)
        => Write(GalvomexLogLevel.Debug, category, message, fields);

    public static void Info(GalvomexLogCategory category, string message, params LogField[] fields)
        => Write(GalvomexLogLevel.Info, category, message, fields);

    public static void Warn(GalvomexLogCategory category, string message, params LogField[] fields)
        => Write(GalvomexLogLevel.Warn, category, message, fields);

    public static void Error(GalvomexLogCategory category, string message, params LogField[] fields)
        => Write(GalvomexLogLevel.Error, category, message, fields);

    public static void Critical(GalvomexLogCategory category, string message, params LogField[] fields)
        => Write(GalvomexLogLevel.Critical, category, message, fields);

    public static void Exception(GalvomexLogCategory category, Exception ex, string message, params LogField[] fields)
        => WriteException(GalvomexLogLevel.Error, category, ex, message, fields);

    public static void CriticalException(GalvomexLogCategory category, Exception ex, string message, params LogField[] fields)
        => WriteException(GalvomexLogLevel.Critical, category, ex, message, fields);

    /// <summary>
    /// The gate is at Trace, so when the configured level is above Trace nothing is aggregated and
    /// no slow warning is written either.
    /// </summary>
    public static void Metric(GalvomexLogCategory category, string name, double value, string unit = "ms", double slowThreshold = 0, params LogField[] fields)
    {
        if (!IsEnabled(category, GalvomexLogLevel.Trace))
            return;

        long now = Stopwatch.GetTimestamp();
        // One state exists per category, name and unit, so the same name measured in "ms" and in
        // "bytes" aggregates separately.
        var state = Metrics.GetOrAdd($"{category}:{name}:{unit}", _ => new MetricState(now));
        MetricSnapshot? flush = null;
        lock (state.Gate)
        {
            state.Count++;
            state.Total += value;
            if (value < state.Min)
                state.Min = value;
            if (value > state.Max)
                state.Max = value;

            // A summary is taken once at least one second of Stopwatch ticks has passed since the
            // last one, and it includes the current value. Example: the first call creates the
            // state with value 4, then 6 arrives at 0.6 s and 2 at 1.1 s. The third call flushes
            // count=3, avg=4, min=2, max=6.
            if (now - state.LastFlushTicks >= Stopwatch.Frequency)
            {
                flush = new MetricSnapshot(state.Count, state.Total, state.Min, state.Max);
                state.Count = 0;
                state.Total = 0;
                state.Min = double.MaxValue;
                state.Max = 0;
                state.LastFlushTicks = now;
            }
        }

        // The slow warning does not depend on the summary. Each value at or above a positive
        // threshold logs its own Warn line, and a threshold of 0 turns this off.
        if (slowThreshold > 0 && value >= slowThreshold)
        {
            Write(GalvomexLogLevel.Warn, category, $"Slow {name}", CombineMetricFields(fields,
                LogField.Safe("value", Math.Round(value, 3)),
                LogField.Safe("unit", unit),
                LogField.Safe("threshold", slowThreshold)));
        }

        if (flush is MetricSnapshot snapshot)
        {
            double avg = snapshot.Count == 0 ? 0 : snapshot.Total / snapshot.Count;
            Write(GalvomexLogLevel.Trace, category, $"{name} summary", CombineMetricFields(fields,
                LogField.Safe("count", snapshot.Count),
                LogField.Safe("avg", Math.Round(avg, 3)),
                LogField.Safe("min", Math.Round(snapshot.Min, 3)),
                LogField.Safe("max", Math.Round(snapshot.Max, 3)),
                LogField.Safe("unit", unit)));
        }
    }

    public static void Shutdown()
    {
        // Both references are taken and cleared first, so a repeated Shutdown finds no writer and
        // only resets the flags.
        CancellationTokenSource? cts = _cts;
        Task? writer = _writerTask;
        _cts = null;
        _writerTask = null;

        if (cts is null)
        {
            Volatile.Write(ref _enabled, false);
            _levelValue = (int)GalvomexLogLevel.Off;
            return;
        }

        try
        {
            // Queued while logging is still enabled and before cancellation, so the writer's last
            // drain puts the drop count in the file.
            if (_droppedMessages > 0)
                EnqueueRaw($"DroppedMessages={_droppedMessages}", GalvomexLogLevel.Warn);

            // Cancel plus a Release wakes a writer blocked on the semaphore, so it drains what
            // remains and exits. The wait is bounded at two seconds, after which shutdown goes on
            // regardless.
            cts.Cancel();
            Signal.Release();
            writer?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Normal shutdown must never impact viewer behavior.
        }
        finally
        {
            Volatile.Write(ref _enabled, false);
            _levelValue = (int)GalvomexLogLevel.Off;
            _categoryMask = 0;
            cts.Dispose();
        }
    }

    private static void WriteException(GalvomexLogLevel level, GalvomexLogCategory category, Exception ex, string message, params LogField[] fields)
    {
        if (!IsEnabled(category, level))
            return;

        // The four exception fields come first. The message and stack trace are Private, so they
        // show as *** unless private data is enabled.
        var exceptionFields = new LogField[fields.Length + 4];
        exceptionFields[0] = LogField.Safe("exceptionType", ex.GetType().FullName);
        exceptionFields[1] = LogField.Safe("hresult", ex.HResult);
        exceptionFields[2] = LogField.Private("exceptionMessage", ex.Message);
        exceptionFields[3] = LogField.Private("stackTrace", ex.StackTrace);
        Array.Copy(fields, 0, exceptionFields, 4, fields.Length);
        Write(level, category, message, exceptionFields);
    }

    private static void Write(GalvomexLogLevel level, GalvomexLogCategory category, string message, params LogField[] fields)
    {
        if (!IsEnabled(category, level))
            return;

        // A line looks like: timestamp, then the level upper-cased and padded to eight characters,
        // then category, message and fields, e.g. "... [WARN    ] [Io] Slow read value=12.5
        // unit=ms threshold=10".
        var sb = new StringBuilder(256);
        sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        sb.Append(' ');
        sb.Append('[').Append(level.ToString().ToUpperInvariant().PadRight(8)).Append("] ");
        sb.Append('[').Append(category).Append("] ");
        sb.Append(message);

        foreach (LogField field in fields)
            AppendField(sb, field);

        EnqueueRaw(sb.ToString(), level);
    }

    private static LogField[] CombineMetricFields(LogField[] extraFields, params LogField[] metricFields)
    {
        // With no extra fields the metric array is returned as is. Otherwise the metric fields
        // come first and the caller's fields follow.
        if (extraFields.Length == 0)
            return metricFields;

        var combined = new LogField[metricFields.Length + extraFields.Length];
        Array.Copy(metricFields, 0, combined, 0, metricFields.Length);
        Array.Copy(extraFields, 0, combined, metricFields.Length, extraFields.Length);
        return combined;
    }

    private static void AppendField(StringBuilder sb, LogField field)
    {
        bool includePrivate = Volatile.Read(ref _includePrivate);

        // Path and TextDigest kinds do their own masking, so their Privacy value is never
        // consulted.
        if (field.Kind == LogFieldKind.Path)
        {
            AppendPathField(sb, field, includePrivate);
            return;
        }

        if (field.Kind == LogFieldKind.TextDigest)
        {
            AppendTextDigestField(sb, field);
            return;
        }

        sb.Append(' ').Append(field.Key).Append('=');

        // Sensitive values are masked whatever the private-data setting; Private values are masked
        // only when it is off.
        if (field.Privacy == LogFieldPrivacy.Sensitive)
        {
            sb.Append("***");
            return;
        }

        if (field.Privacy == LogFieldPrivacy.Private && !includePrivate)
        {
            sb.Append("***");
            return;
        }

        sb.Append(FormatScalarValue(field.Value));
    }

    private static void AppendPathField(StringBuilder sb, LogField field, bool includePrivate)
    {
        string? path = Convert.ToString(field.Value, CultureInfo.InvariantCulture);
        // An empty or whitespace path prints key=null in both modes.
        if (string.IsNullOrWhiteSpace(path))
        {
            sb.Append(' ').Append(field.Key).Append("=null");
            return;
        }

        if (includePrivate)
        {
            sb.Append(' ').Append(field.Key).Append('=').Append(FormatScalarValue(path));
            return;
        }

        // Without private data, the full path is masked but the file name, extension and a
        // 12-hex-digit directory hash stay. For key "path" and C:\data\a.log this gives "path=***
        // pathFile=a.log pathExt=.log pathDirHash=" followed by the hash, so entries from one
        // directory can be matched. If a Path call throws, name and extension come out empty and
        // no hash is written.
        string fileName;
        string extension;
        string? directory;
        try
        {
            fileName = Path.GetFileName(path);
            extension = Path.GetExtension(path);
            directory = Path.GetDirectoryName(path);
        }
        catch
        {
            fileName = string.Empty;
            extension = string.Empty;
            directory = null;
        }

        sb.Append(' ').Append(field.Key).Append("=***");
        sb.Append(' ').Append(field.Key).Append("File=").Append(FormatScalarValue(fileName));
        sb.Append(' ').Append(field.Key).Append("Ext=").Append(FormatScalarValue(extension));
        if (!string.IsNullOrEmpty(directory))
            sb.Append(' ').Append(field.Key).Append("DirHash=").Append(HashShort(directory));
    }

    /// <summary>
    /// The text itself is never written: only its length, line count and hash, which are enough to
    /// tell whether two logged texts match.
    /// </summary>
    private static void AppendTextDigestField(StringBuilder sb, LogField field)
    {
        string? text = Convert.ToString(field.Value, CultureInfo.InvariantCulture);
        sb.Append(' ').Append(field.Key).Append("=***");

        if (text is null)
        {
            sb.Append(' ').Append(field.Key).Append("Length=0");
            return;
        }

        sb.Append(' ').Append(field.Key).Append("Length=").Append(text.Length);
        sb.Append(' ').Append(field.Key).Append("Lines=").Append(CountLines(text));
        sb.Append(' ').Append(field.Key).Append("Hash=").Append(HashShort(text));
    }

    /// <summary>
    /// CR and LF become literal \r and \n so each entry stays on one line, and text over 1000
    /// characters is cut to 1000 followed by "...". Quotes are added only for empty text or text
    /// containing whitespace, '"' or '='; inner quotes get a backslash, so a b becomes "a b".
    /// </summary>
    private static string FormatScalarValue(object? value)
    {
        if (value is null)
            return "null";

        string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        text = text.Replace("\r", "\\r").Replace("\n", "\\n");

        if (text.Length > 1000)
            text = text[..1000] + "...";

        if (!NeedsQuote(text))
            return text;

        return "\"" + text.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Counts '\n' characters plus one, so "a\nb" and "a\n" both give 2. CR alone is not counted,
    /// and empty text gives 0.
    /// </summary>
    private static int CountLines(string text)
    {
        if (text.Length == 0)
            return 0;

        int lines = 1;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
                lines++;
        }
        return lines;
    }

    /// <summary>
    /// Takes the first 6 bytes of the SHA-256 of the UTF-8 text and writes them as 12 upper-case
    /// hex characters. Any failure returns the fixed "hash-error" marker instead of throwing.
    /// </summary>
    private static string HashShort(string text)
    {
        try
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return Convert.ToHexString(hash, 0, Math.Min(hash.Length, 6));
        }
        catch
        {
            return "hash-error";
        }
    }

    private static bool NeedsQuote(string text)
    {
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c) || c == '"' || c == '=')
                return true;
        }

        return text.Length == 0;
    }

    private static void EnqueueRaw(string line, GalvomexLogLevel level)
    {
        if (!Enabled)
            return;

        // The counter is raised before the cap test, so concurrent callers each see a distinct
        // count. With a cap of 100 and 100 lines queued, an Info line sees 101, undoes the
        // increment and counts a drop. A Warn line is queued anyway, because Warn and above are
        // not subject to the cap.
        int currentLength = Interlocked.Increment(ref _queueLength);
        if (currentLength > _maxQueueLength && level < GalvomexLogLevel.Warn)
        {
            Interlocked.Decrement(ref _queueLength);
            Interlocked.Increment(ref _droppedMessages);
            return;
        }

        Queue.Enqueue((line, level));
        Signal.Release();
    }

    private static async Task WriterLoop(CancellationToken ct)
    {
        StreamWriter? writer = null;

        try
        {
            while (true)
            {
                try
                {
                    // Cancellation ends the loop only once the queue is empty. Otherwise the
                    // exception is swallowed and the rest is written; the next pass hits the
                    // cancelled wait again and exits.
                    await Signal.WaitAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    if (Queue.IsEmpty)
                        break;
                }

                // The file is opened on the first wake-up, and the same writer is reused until
                // rotation replaces it.
                writer ??= OpenWriter();

                while (Queue.TryDequeue(out var item))
                {
                    Interlocked.Decrement(ref _queueLength);
                    // Rotation is checked before each line, against the length of the underlying
                    // stream.
                    RotateIfNeeded(ref writer);
                    await writer.WriteLineAsync(item.Line).ConfigureAwait(false);
                }

                // One flush per drained batch, not per line.
                await writer.FlushAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            // Diagnostics must never take down the app.
        }
        finally
        {
            try
            {
                writer?.Dispose();
            }
            catch
            {
                // ignore
            }
        }
    }

    private static StreamWriter OpenWriter()
    {
        // Initialize sets _logPath before the task starts; the fallback resolves a new path from
        // the stored options.
        string path = _logPath ?? ResolveLogPath(_options);
        // Append mode keeps the existing content, FileShare.ReadWrite lets other processes open
        // the file while it is written, and no byte-order mark is emitted.
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        return new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = false };
    }

    private static void RotateIfNeeded(ref StreamWriter writer)
    {
        // Without a resolved path or a positive size limit, nothing is rotated.
        if (_logPath is null || _maxFileBytes <= 0)
            return;

        try
        {
            if (writer.BaseStream.Length < _maxFileBytes)
                return;

            // The old writer is disposed first so the file can be moved. The time is inserted into
            // the name, so galvomex_x.log rotated at 14:03:07 becomes galvomex_x_140307.log in the
            // same folder, replacing any file with that name. A new file is then opened at the
            // original path.
            writer.Dispose();
            string directory = Path.GetDirectoryName(_logPath) ?? string.Empty;
            string rotated = Path.Combine(
                directory,
                Path.GetFileNameWithoutExtension(_logPath) + "_" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture) + Path.GetExtension(_logPath));
            File.Move(_logPath, rotated, overwrite: true);
            writer = OpenWriter();
        }
        catch
        {
            // If the dispose or the move fails, writing resumes by reopening the original path in
            // append mode.
            writer = OpenWriter();
        }
    }

    private static string ResolveLogPath(GalvomexLogOptions options)
    {
        // An explicit LogPath wins. Otherwise the file goes under LogDirectory, or else
        // LocalApplicationData\Galvomex\logs, named from the current time and process id, e.g.
        // galvomex_<yyyyMMdd_HHmmss>_1234.log.
        if (!string.IsNullOrWhiteSpace(options.LogPath))
            return Path.GetFullPath(options.LogPath);

        string directory = !string.IsNullOrWhiteSpace(options.LogDirectory)
            ? Path.GetFullPath(options.LogDirectory!)
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galvomex",
                "logs");

        string fileName = "galvomex_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Environment.ProcessId + ".log";
        return Path.Combine(directory, fileName);
    }

    /// <summary>
    /// Sets one bit per category value from 0 to 62; other values are skipped, and IsEnabled lets
    /// those through. If no category fits, the mask stays 0 and nothing is filtered.
    /// </summary>
    private static long BuildCategoryMask(GalvomexLogOptions options)
    {
        long mask = 0;
        foreach (GalvomexLogCategory category in options.Categories)
        {
            int value = (int)category;
            if ((uint)value < 63)
                mask |= 1L << value;
        }
        return mask;
    }

    /// <summary>
    /// Holds the running aggregate for one Metric key, and every field is read and written under
    /// Gate. Min starts at double.MaxValue so the first value replaces it.
    /// </summary>
    private sealed class MetricState
    {
        public MetricState(long now)
        {
            LastFlushTicks = now;
        }

        public object Gate { get; } = new();
        public long Count;
        public double Total;
        public double Min = double.MaxValue;
        public double Max;
        public long LastFlushTicks;
    }

    /// <summary>
    /// An immutable copy taken under the lock, so the summary line is written after the lock is
    /// released.
    /// </summary>
    private readonly struct MetricSnapshot
    {
        public MetricSnapshot(long count, double total, double min, double max)
        {
            Count = count;
            Total = total;
            Min = min;
            Max = max;
        }

        public long Count { get; }
        public double Total { get; }
        public double Min { get; }
        public double Max { get; }
    }
}
