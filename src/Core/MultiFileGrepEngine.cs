/*
 * Searches every file under a folder that matches a filter for lines containing a plain text or
 * regex pattern, and hands each hit back through a callback as soon as it is found. SearchAsync
 * lists the files once, then scans them one after another, each on a thread-pool task that it
 * awaits before starting the next, and reports progress around each file. ScanFile guesses the
 * file's encoding and newline width from its opening bytes so it can track a byte offset along
 * with the number of every line. Cancellation stops the whole search, while any other failure
 * inside one file is logged and only that file is skipped.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Core;

// ── Result records ────────────────────────────────────────────────────────────

public sealed record GrepLineMatch(
    long LineNumber,
    long ByteOffset,
    string LineText);

public sealed record GrepFileResult(
    string FilePath,
    List<GrepLineMatch> Matches);

// ── Engine ────────────────────────────────────────────────────────────────────

/// <summary>
/// Sequential, file-by-file grep across a folder.
/// Each file is scanned on a worker thread via Task.Run.
/// </summary>
public static class MultiFileGrepEngine
{
    /// <summary>
    /// With a batch size of one, every match is flushed to the callback as its own result the
    /// moment it is found.
    /// </summary>
    private const int ResultBatchSize = 1;

    /// <summary>Search folder for lines matching pattern. Streams results file by file.</summary>
    public static async Task SearchAsync(
        string                folder,
        string                fileFilter,
        bool                  includeSubdirs,
        string                pattern,
        bool                  isRegex,
        bool                  caseSensitive,
        Action<GrepFileResult> onFileResult,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken     ct = default)
    {
        long searchStartTicks = Stopwatch.GetTimestamp();
        var files = EnumerateFiles(folder, fileFilter, includeSubdirs);
        int total = files.Count;
        int done  = 0;
        int filesWithMatches = 0;
        int totalMatches = 0;

        GalvomexLog.Info(GalvomexLogCategory.Grep, "Multi-file grep starting",
            LogField.PrivatePath("folder", folder),
            LogField.TextDigest("pattern", pattern),
            LogField.Safe("fileFilter", fileFilter),
            LogField.Safe("includeSubdirs", includeSubdirs),
            LogField.Safe("regex", isRegex),
            LogField.Safe("caseSensitive", caseSensitive),
            LogField.Safe("fileCount", total));

        try
        {
            // An invalid pattern fails the whole search here instead of every file on its own.
            if (isRegex) _ = new Regex(pattern);
            foreach (var path in files)
            {
                ct.ThrowIfCancellationRequested();
                // Progress goes out before each scan with the number of files already finished,
                // and again after it.
                progress?.Report((done, total));

                // ScanFile returns the file's hit count, so totalMatches sums hits across files;
                // onFileResult is invoked on the worker thread, not on the caller's context.
                int filesMatchedInFile = await Task.Run(() =>
                    ScanFile(path, pattern, isRegex, caseSensitive,
                        batch =>
                        {
                            if (batch.Matches.Count > 0)
                                onFileResult(batch);
                        },
                        ct), ct);

                done++;
                progress?.Report((done, total));

                if (filesMatchedInFile > 0)
                {
                    filesWithMatches++;
                    totalMatches += filesMatchedInFile;
                }
            }

            GalvomexLog.Info(GalvomexLogCategory.Grep, "Multi-file grep completed",
                LogField.PrivatePath("folder", folder),
                LogField.TextDigest("pattern", pattern),
                LogField.Safe("filesScanned", done),
                LogField.Safe("filesTotal", total),
                LogField.Safe("filesWithMatches", filesWithMatches),
                LogField.Safe("hits", totalMatches),
                LogField.Safe("elapsedMs", Math.Round(
                    Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
        }
        catch (OperationCanceledException)
        {
            GalvomexLog.Info(GalvomexLogCategory.Grep, "Multi-file grep cancelled",
                LogField.PrivatePath("folder", folder),
                LogField.TextDigest("pattern", pattern),
                LogField.Safe("filesScanned", done),
                LogField.Safe("filesTotal", total),
                LogField.Safe("hits", totalMatches),
                LogField.Safe("elapsedMs", Math.Round(
                    Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
            // Rethrown after logging with the partial counts, so the caller still sees the
            // cancellation.
            throw;
        }
        catch (Exception ex)
        {
            GalvomexLog.Exception(GalvomexLogCategory.Grep, ex, "Multi-file grep failed",
                LogField.PrivatePath("folder", folder),
                LogField.TextDigest("pattern", pattern),
                LogField.Safe("filesScanned", done),
                LogField.Safe("filesTotal", total),
                LogField.Safe("hits", totalMatches),
                LogField.Safe("elapsedMs", Math.Round(
                    Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
            throw;
        }
    }

    /// <summary>
    /// Each filter pattern is listed on its own and the results are merged without regard to case,
    /// so a file matched by two patterns is scanned only once, in case-insensitive sorted order.
    /// </summary>
    private static List<string> EnumerateFiles(string folder, string fileFilter, bool includeSubdirs)
    {
        var result = new List<string>();
        // Each folder is listed on its own, so one that denies access is skipped alone and the
        // rest of the walk goes on.
        IEnumerable<string> EnumerateReadable(string dir, string pattern)
        {
            string[] files, subdirs;
            try
            {
                files = Directory.GetFiles(dir, pattern);
                subdirs = includeSubdirs ? Directory.GetDirectories(dir) : Array.Empty<string>();
            }
            catch (UnauthorizedAccessException) { yield break; }
            foreach (var f in files) yield return f;
            foreach (var sub in subdirs)
                foreach (var f in EnumerateReadable(sub, pattern)) yield return f;
        }

        // fileFilter may be "*.txt", "*.log;*.txt", or "*.*"
        var parts = fileFilter.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // An empty filter, or one made only of separators, falls back to every file.
        if (parts.Length == 0) parts = new[] { "*.*" };

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts)
        {
            try
            {
                foreach (var f in EnumerateReadable(folder, part.Trim()))
                {
                    if (seen.Add(f)) result.Add(f);
                }
            }
            catch { /* permission or invalid pattern — skip */ }
        }

        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    private static int ScanFile(
        string path, string pattern, bool isRegex, bool caseSensitive,
        Action<GrepFileResult> onBatch, CancellationToken ct)
    {
        var matches = new List<GrepLineMatch>(capacity: ResultBatchSize);

        void FlushBatch()
        {
            if (matches.Count == 0) return;
            onBatch(new GrepFileResult(path, matches));
            // A new list is started instead of clearing the old one, because the callback may keep
            // the GrepFileResult that holds the old list.
            matches = new List<GrepLineMatch>(capacity: ResultBatchSize);
        }

        int hitCount = 0;
        try
        {
            // Detect encoding quickly
            var enc = Encoding.UTF8;
            using (var fs = File.OpenRead(path))
            {
                // Only the first 4 KB, or the whole file if smaller, feed the encoding guess; an
                // empty file keeps UTF-8.
                var buf = new byte[Math.Min(4096L, fs.Length)];
                int n = fs.Read(buf, 0, buf.Length);
                if (n > 0) enc = EncodingHelper.DetectEncoding(buf[..n]).Item1;
            }

            // Offsets start past the length of the detected encoding's preamble, e.g. 3 for an
            // encoding whose preamble is the UTF-8 byte-order mark.
            int bomLen = enc.GetPreamble().Length;
            int nlBytes = DetectNewlineBytes(path, enc, bomLen);

            Regex? regex = null;
            if (isRegex)
            {
                var opts = RegexOptions.Compiled | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
                // A match running past 5 seconds throws. It lands in the general catch, so the
                // file is logged and skipped, and hits already flushed stay delivered.
                regex = new Regex(pattern, opts, TimeSpan.FromSeconds(5));
            }
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            long byteOffset = bomLen;
            long lineNumber = 1L;

            using var reader = new StreamReader(path, enc, detectEncodingFromByteOrderMarks: true);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                ct.ThrowIfCancellationRequested();

                bool matched = isRegex
                    ? regex!.IsMatch(line)
                    : line.Contains(pattern, comparison);

                if (matched)
                {
                    // Only the first 300 characters of a long matching line are kept, with "..."
                    // appended; the byte offset still points at the start of the line.
                    var previewLine = line.Length > 300 ? line[..300] + "..." : line;
                    matches.Add(new GrepLineMatch(lineNumber, byteOffset, previewLine));
                    hitCount++;

                    if (matches.Count >= ResultBatchSize)
                        FlushBatch();
                }

                // Each line adds its encoded length plus the newline width found up front; e.g. in
                // UTF-8 with CRLF endings, the line "abc" moves the offset by 3 + 2 = 5 bytes.
                byteOffset += enc.GetByteCount(line) + nlBytes;
                lineNumber++;
            }

            FlushBatch();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Only non-cancellation errors reach here: the file is logged and skipped, the hits
            // counted so far are still returned, and matches already flushed stay delivered.
            GalvomexLog.Warn(GalvomexLogCategory.Grep, "ファイルスキャン失敗",
                LogField.PrivatePath("path", path),
                LogField.Safe("error", ex.Message));
        }

        return hitCount;
    }

    /// <summary>
    /// Reads up to 8 KB past the preamble and chooses CRLF if any CR LF pair appears, otherwise a
    /// lone CR, otherwise LF, which is also the result when the read fails. The width is the
    /// encoded size of that newline text, e.g. 2 bytes for CRLF in UTF-8 or 4 in UTF-16.
    /// </summary>
    private static int DetectNewlineBytes(string path, Encoding enc, int bomLen)
    {
        try
        {
            using var fs = File.OpenRead(path);
            fs.Position = bomLen;
            var buf = new byte[Math.Min(8192L, fs.Length - bomLen)];
            int n = fs.Read(buf, 0, buf.Length);
            string sample = enc.GetString(buf, 0, n);
            if (sample.Contains("\r\n")) return enc.GetByteCount("\r\n");
            if (sample.Contains("\r"))   return enc.GetByteCount("\r");
        }
        catch { }
        return enc.GetByteCount("\n");
    }
}
