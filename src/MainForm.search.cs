/*
 * Runs one find step for the current document in one of three ways. In hex edit mode the hex
 * view's edit buffer is searched; in hex view mode the file is searched through _hexSearchEngine.
 * Both are synchronous and step from _hexSearchOffset by one byte. In text mode a BackgroundWorker
 * streams the file line by line from the caret, forward through ScanForwardWithOpts or backward
 * through ScanBackwardWithOpts, testing each line with MatchLineWithOpts, with an optional
 * wrap-around pass. _documentGeneration is captured at start so progress and results from a search
 * on a replaced document are dropped, and a call made while a search is running only cancels it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LargeFileViewer.Core;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm
{
    private void FindWithOptions(string keyword, SearchOptions opts, bool forward)
    {
        // The document is captured once, so the worker and its callbacks use the same document
        // even if _document changes during the search.
        var capturedDoc = _document;
        if (capturedDoc == null)
            return;

        if (string.IsNullOrWhiteSpace(keyword))
            return;

        // ── HEX EDIT MODE: search the in-memory/streamed edit buffer of the hex
        //    view, then return without falling through to the text-mode scan.
        if (_hexView.Visible && _hexView.IsEditMode)
        {
            // The next search starts one byte past the last hit going forward, or one byte before
            // it going back, never below 0: a last hit at 100 gives 101 forward and 99 backward.
            long nextStart = forward ? _hexSearchOffset + 1 : Math.Max(0, _hexSearchOffset - 1);
            // A non-null result means the keyword is a masked hex pattern, whose value bytes and
            // mask bytes are searched together.
            var masked = HexSearchEngine.ParseMaskedHexPattern(keyword);

            if (masked != null)
            {
                // Masked edit-mode search: forward or reverse.
                var (maskedBytes, maskBytes) = masked.Value;
                long? mres = forward
                    ? _hexView.FindBytesForwardMasked(maskedBytes, maskBytes, nextStart)
                    : _hexView.FindBytesBackwardMasked(maskedBytes, maskBytes, nextStart);
                AddSearchHistory(keyword);
                _findDialog?.AddToHistory(keyword);
                _searchTextBox.Text = keyword;
                HandleHexSearchResult(mres, maskedBytes.Length);
            }
            else
            {
                // hexMode and the document encoding both go into BuildHexSearchPattern; when it
                // returns null nothing is searched or added to history.
                bool hexMode = IsHexPattern(keyword) || IsDenseHexPattern(keyword);
                var pattern = BuildHexSearchPattern(keyword, hexMode, capturedDoc.Encoding);
                if (pattern != null)
                {
                    // Direction-aware: "F4 05 00"+↓ searches FORWARD with autoscroll.
                    long? result = forward
                        ? _hexView.FindBytesForward(pattern, nextStart)
                        : _hexView.FindBytesBackward(pattern, nextStart);
                    AddSearchHistory(keyword);
                    _findDialog?.AddToHistory(keyword);
                    _searchTextBox.Text = keyword;
                    HandleHexSearchResult(result, pattern.Length);
                }
            }
            // Edit mode never falls through to the text-mode scan.
            return;
        }

        // ── HEX VIEW MODE (non-edit): search the file through the hex search
        //    engine. No TextView scan.
        if (_hexView.Visible && !_hexView.IsEditMode)
        {
            // Precedence is masked hex first, then plain hex, then text encoded in the document's
            // encoding.
            bool hexMode = IsHexPattern(keyword) || IsDenseHexPattern(keyword);
            long hexStartOffset = forward
                ? _hexSearchOffset + 1
                : Math.Max(0, _hexSearchOffset - 1);
            long? result;
            int patternLength;
            var r3 = HexSearchEngine.ParseMaskedHexPattern(keyword);
            if (r3 != null)
            {
                result = _hexSearchEngine.FindHexMasked(
                    capturedDoc.FilePath, hexStartOffset, keyword, true);
                patternLength = r3.Value.Item1.Length;
            }
            else if (hexMode)
            {
                result = _hexSearchEngine.FindHex(
                    capturedDoc.FilePath, hexStartOffset, keyword, true);
                patternLength = HexSearchEngine.GetPatternLength(keyword, hexMode);
            }
            else
            {
                result = _hexSearchEngine.FindText(
                    capturedDoc.FilePath, hexStartOffset, keyword, capturedDoc.Encoding, true);
                // The text match length is the keyword's byte count in the document encoding, e.g.
                // "é" is 2 bytes in UTF-8.
                patternLength = capturedDoc.Encoding.GetByteCount(keyword);
            }
            AddSearchHistory(keyword);
            _findDialog?.AddToHistory(keyword);
            _searchTextBox.Text = keyword;
            HandleHexSearchResult(result, patternLength);
            return;
        }

        // Large-file text-mode streaming scan.
        long searchStartTicks = Stopwatch.GetTimestamp();

        // With a search still running, this call only requests cancellation and returns; the
        // keyword is not recorded and a new search needs another call.
        if (_searchWorker != null && _searchWorker.IsBusy)
        {
            _searchWorker.CancelAsync();
            GalvomexLog.Info(GalvomexLogCategory.Search,
                "FindWithOptions cancellation requested",
                LogField.PrivatePath("path", capturedDoc.FilePath));
            return;
        }

        AddSearchHistory(keyword);
        _findDialog?.AddToHistory(keyword);
        _searchTextBox.Text = keyword;

        long startOffset;
        long startLine;
        if (forward)
        {
            // Forward search starts on the line after the caret line, so a hit on the caret line
            // itself is not found again; the line counter starts one past the caret line to match.
            startOffset = capturedDoc.GetNextLineOffset(_textView.GetCaretFileOffset());
            startLine = _textView.GetCaretFileLine() + 1;
        }
        else
        {
            // Backward search starts one byte before the caret. startLine is computed here too,
            // but only the forward scan uses it.
            startOffset = Math.Max(0, _textView.GetCaretFileOffset() - 1);
            startLine = Math.Max(0, _textView.GetCaretFileLine() - 1);
        }

        Regex? rx = null;
        CompareInfo? ci = null;
        CompareOptions cmpOpts = CompareOptions.None;

        if (opts.IsRegex)
        {
            // The regex is built once here and reused for every line of the scan.
            var regexOpts = RegexOptions.Compiled;
            if (!opts.MatchCase) regexOpts |= RegexOptions.IgnoreCase;
            // With NormalizeWidth the pattern gets the same FormKC normalization as each line in
            // MatchLineWithOpts, so "ＡＢ" becomes "AB" and matches half-width text.
            string patternSrc = opts.NormalizeWidth
                ? keyword.Normalize(NormalizationForm.FormKC)
                : keyword;
            // An invalid pattern reports the parser message in the find dialog and starts no scan;
            // the keyword has already been added to history.
            try { rx = new Regex(patternSrc, regexOpts); }
            catch (ArgumentException ex)
            {
                _findDialog?.ShowStatus(Lang.T("FindDialog.RegexError", ex.Message), isError: true);
                return;
            }
        }
        else if (opts.NormalizeWidth)
        {
            // Width-insensitive plain search compares with the invariant culture using
            // IgnoreWidth, plus IgnoreCase unless MatchCase is set.
            ci = CultureInfo.InvariantCulture.CompareInfo;
            cmpOpts = CompareOptions.IgnoreWidth;
            if (!opts.MatchCase) cmpOpts |= CompareOptions.IgnoreCase;
        }

        // 录制 Find 动作
        if (forward)
            _macroRecorder.RecordFindNext(keyword, opts.IsRegex, opts.MatchCase, opts.WholeWord, opts.WrapAround, opts.NormalizeWidth);
        else
            _macroRecorder.RecordFindPrev(keyword, opts.IsRegex, opts.MatchCase, opts.WholeWord, opts.WrapAround, opts.NormalizeWidth);

        // The generation captured here is compared in ProgressChanged and RunWorkerCompleted to
        // drop events from a search on a document that has since been replaced.
        int gen = _documentGeneration;
        _searchWorker = new BackgroundWorker
        {
            WorkerReportsProgress = true,
            WorkerSupportsCancellation = true
        };

        // These locals are what the worker and completion lambdas capture.
        string capKeyword = keyword;
        var capOpts = opts;
        Regex? capRx = rx;
        CompareInfo? capCi = ci;
        CompareOptions capCmpOpts = cmpOpts;
        bool capForward = forward;
        // The path is logged as a private field and the pattern only as a digest.
        GalvomexLog.Info(GalvomexLogCategory.Search, "FindWithOptions starting",
            LogField.PrivatePath("path", capturedDoc.FilePath),
            LogField.TextDigest("pattern", keyword),
            LogField.Safe("forward", forward),
            LogField.Safe("regex", opts.IsRegex),
            LogField.Safe("matchCase", opts.MatchCase),
            LogField.Safe("normalizeWidth", opts.NormalizeWidth),
            LogField.Safe("wrapAround", opts.WrapAround),
            LogField.Safe("startLine", startLine),
            LogField.Safe("startOffset", startOffset));

        _searchWorker.DoWork += (sender, e) =>
        {
            var worker = (BackgroundWorker)sender!;
            SearchResult? result;

            // capturedDoc is the exact document this search targets,
            // so its FileSize is the bound of the scan.
            long longFileThreshold = capturedDoc.FileSize;

            // Start past the end of the file => restart from the beginning.
            long r = startOffset >= longFileThreshold ? 0 : startOffset;
            long l = startOffset >= longFileThreshold ? 0 : startLine;

            if (capForward)
            {
                result = ScanForwardWithOpts(capturedDoc.FilePath, r, l, null,
                    capKeyword, capOpts, capRx, capCi, capCmpOpts,
                    capturedDoc.Encoding, longFileThreshold, worker, capturedDoc.LineCountEstimate);

                if (result == null && capOpts.WrapAround && r > 0)
                {
                    result = ScanForwardWithOpts(capturedDoc.FilePath, 0, 0, l,
                        capKeyword, capOpts, capRx, capCi, capCmpOpts,
                        capturedDoc.Encoding, longFileThreshold, worker, capturedDoc.LineCountEstimate);
                }
            }
            else
            {
                // The backward scan gets no start line; its wrap pass restarts at the end of the
                // file without a stop bound.
                result = ScanBackwardWithOpts(capturedDoc.FilePath, startOffset,
                    capKeyword, capOpts, capRx, capCi, capCmpOpts,
                    capturedDoc.Encoding, longFileThreshold, worker, capturedDoc.LineCountEstimate);

                if (result == null && capOpts.WrapAround)
                {
                    result = ScanBackwardWithOpts(capturedDoc.FilePath, longFileThreshold,
                        capKeyword, capOpts, capRx, capCi, capCmpOpts,
                        capturedDoc.Encoding, longFileThreshold, worker, capturedDoc.LineCountEstimate);
                }
            }

            // When cancellation was requested, e.Cancel is set, and the completion handler returns
            // before reading Result, which throws on a cancelled run.
            e.Result = result;
            if (worker.CancellationPending) e.Cancel = true;
        };

        _searchWorker.ProgressChanged += (_, e) =>
        {
            // Progress from a search on a replaced document is not shown.
            if (gen != _documentGeneration) return;
            _findDialog?.ShowStatus(
                Lang.T("Search.SearchingProgress", e.ProgressPercentage, e.UserState ?? ""),
                isError: false);
        };

        _searchWorker.RunWorkerCompleted += (_, e) =>
        {
            if (gen != _documentGeneration) return;    // 文档已切换，丢弃结果
            _findNextButton.Text = Lang.T("Search.FindNext");

            // A cancelled search is only logged; no status text is shown.
            if (e.Cancelled)
            {
                GalvomexLog.Info(GalvomexLogCategory.Search,
                    "FindWithOptions cancelled",
                    LogField.PrivatePath("path", capturedDoc.FilePath),
                    LogField.TextDigest("pattern", capKeyword),
                    LogField.Safe("elapsedMs",
                        Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
                return;
            }

            // An exception thrown in DoWork arrives here as e.Error and is shown as an error
            // status.
            if (e.Error != null)
            {
                GalvomexLog.Exception(GalvomexLogCategory.Search, e.Error,
                    "FindWithOptions failed",
                    LogField.PrivatePath("path", capturedDoc.FilePath),
                    LogField.TextDigest("pattern", capKeyword),
                    LogField.Safe("elapsedMs",
                        Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
                _findDialog?.ShowStatus(e.Error.Message, isError: true);
                return;
            }

            // A null result, from either scan pass, means no match was found.
            if (e.Result is not SearchResult res)
            {
                _findDialog?.ShowStatus(Lang.T("FindDialog.NotFound"), isError: false);
                _hitCountLabel.Text = Lang.T("Search.NotFound");
                GalvomexLog.Info(GalvomexLogCategory.Search,
                    "FindWithOptions completed with no match",
                    LogField.PrivatePath("path", capturedDoc.FilePath),
                    LogField.TextDigest("pattern", capKeyword),
                    LogField.Safe("elapsedMs",
                        Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
                return;
            }

            _findDialog?.ClearStatus();

            // Highlighting is applied before scrolling and caret placement.
            ApplySearchHighlight(capKeyword, capOpts.IsRegex);

            {
                _textView.ScrollToFileOffset(res.Offset, true, res.LineNumber, false, true, null, true);

                // The match length is taken from the line text because a regex match can differ in
                // length from the keyword.
                int matchLen = GetSearchMatchLength(res.Text, res.CharIndex, capKeyword, capOpts.IsRegex);
                _textView.SetCaretToSearchResult(
                    res.LineNumber, res.CharIndex, matchLen, res.Text, res.Offset);

                _textView.InvalidateView();
            }

            _hitCountLabel.Text = Lang.T(
                "Search.FoundAt", res.LineNumber + 1);

            GalvomexLog.Info(GalvomexLogCategory.Search,
                "FindWithOptions completed",
                LogField.PrivatePath("path", capturedDoc.FilePath),
                LogField.TextDigest("pattern", capKeyword),
                LogField.Safe("line", res.LineNumber),
                LogField.Safe("offset", res.Offset),
                LogField.Safe("charIndex", res.CharIndex),
                LogField.Safe("elapsedMs",
                    Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
        };

        // The call returns at once; the result is handled in RunWorkerCompleted.
        _searchWorker.RunWorkerAsync();
    }

    // ------------------------------------------------------------------
    // 带选项的行匹配
    // ------------------------------------------------------------------

    /// <summary>
    /// 用 SearchOptions 匹配一行文本，返回 (found, charIndex)。
    /// WholeWord 以字母/数字/下划线为词字符手动检验边界。
    /// rx 非 null 时用正则匹配；ci 非 null 时用 CompareInfo+CompareOptions；
    /// 两者均 null 时降级到 String.IndexOf。
    /// </summary>
    private static (bool found, int idx) MatchLineWithOpts(
        string text, string keyword, SearchOptions opts,
        Regex? rx, CompareInfo? ci, CompareOptions cmpOpts)
    {
        int idx;

        // In the regex path the returned index refers to the normalized text when NormalizeWidth
        // is set.
        if (rx != null)
        {
            // NormalizeWidth 需先归一化文本
            string target = opts.NormalizeWidth
                ? text.Normalize(NormalizationForm.FormKC)
                : text;
            // With WholeWord, matches that are not bounded by non-word characters are skipped via
            // NextMatch until one passes or none remain.
            var m = rx.Match(target);
            // whole-word 边界检验
            while (m.Success && opts.WholeWord && !FindWordBoundary(target, m.Index, m.Length))
                m = m.NextMatch();
            if (!m.Success) return (false, 0);
            idx = m.Index;
            return (true, idx);
        }
        else if (ci != null)
        {
            // The CompareInfo path uses the culture-aware options prepared by FindWithOptions.
            idx = ci.IndexOf(text, keyword, cmpOpts);
        }
        else
        {
            var cmp = opts.MatchCase
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;
            // Without regex or width options, the search is ordinal, ignoring case unless
            // MatchCase is set.
            idx = text.IndexOf(keyword, cmp);
        }

        // whole-word 边界检验（ci/plain 路径）
        while (idx >= 0 && opts.WholeWord && !FindWordBoundary(text, idx, keyword.Length))
            idx = ci != null
                ? ci.IndexOf(text, keyword, idx + 1, cmpOpts)
                : text.IndexOf(keyword, idx + 1,
                    opts.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

        // For WholeWord, a rejected hit restarts the search one character later: in "concat cat"
        // the hit at 3 is rejected because it follows "n", and the next hit at 7 is accepted.
        if (idx < 0) return (false, 0);

        return (true, idx);
    }

    /// <summary>
    /// 检查 text[index, index+length) 两侧是否为词边界。
    /// </summary>
    private static bool FindWordBoundary(string text, int index, int length)
    {
        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        // The start and end of the text count as word boundaries; otherwise the neighbours must
        // not be letters, digits or "_".
        return (index == 0 || !IsWordChar(text[index - 1]))
            && (index + length >= text.Length || !IsWordChar(text[index + length]));
    }

    // ------------------------------------------------------------------
    // 带选项的大文件扫描
    // ------------------------------------------------------------------

    /// <summary>
    /// 带 SearchOptions 的正向扫描（支持终止行 + 取消）。
    /// 从 startOffset 开始按块读取 filePath，逐行用 MatchLineWithOpts 匹配。
    /// </summary>
    private SearchResult? ScanForwardWithOpts(
        string filePath, long startOffset, long startLine, long? stopLine,
        string keyword, SearchOptions opts, Regex? rx, CompareInfo? ci, CompareOptions cmpOpts,
        Encoding enc, long fileSize, BackgroundWorker worker, long totalEstimate)
    {
        // The buffer holds an 8 MiB read plus room for a carried partial line; it grows when a
        // carried line is longer than 64 KiB.
        const int windowSize = 64 * 1024;
        const int readSize = 8 * 1024 * 1024;
        byte[] buffer = new byte[windowSize + readSize];
        byte[] remainder = Array.Empty<byte>();
        long currentLine = startLine;
        long remainderStartOffset = 0;

        using var fs = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            64 * 1024, FileOptions.SequentialScan);
        // Line counting is relative: startOffset must be the start of line startLine.
        fs.Seek(startOffset, SeekOrigin.Begin);

        // The bound is the captured fileSize, not the stream length, so bytes appended after the
        // search started are not scanned.
        while (fs.Position < fileSize)
        {
            if (worker.CancellationPending)
                return null;

            long chunkBaseOffset = fs.Position;
            int remainderLength = remainder.Length;
            // A 100 KiB carried line grows the buffer to 100 KiB plus 8 MiB, so the full read
            // still fits after it.
            if (remainderLength + readSize > buffer.Length)
                Array.Resize(ref buffer, remainderLength + readSize);

            // The carried partial line goes to the front of the buffer and new bytes follow it, so
            // the line continues in one piece.
            if (remainderLength > 0)
                Array.Copy(remainder, 0, buffer, 0, remainderLength);

            int bytesRead = fs.Read(buffer, remainderLength, readSize);
            if (bytesRead == 0)
                break;

            int totalLength = remainderLength + bytesRead;
            int lineStart = 0;
            remainder = Array.Empty<byte>();

            while (lineStart < totalLength)
            {
                // Lines are split on LF only; a CR before it is removed below.
                int newlineIndex = Array.IndexOf(buffer, (byte)'\n', lineStart, totalLength - lineStart);
                bool incomplete;
                int lineEnd;

                if (newlineIndex < 0)
                {
                    incomplete = true;
                    lineEnd = totalLength;
                }
                else
                {
                    incomplete = false;
                    lineEnd = newlineIndex;
                }

                // A line with no LF is carried into the next read unless the stream has reached
                // fileSize, in which case it is handled as the last line.
                if (incomplete && fs.Position < fileSize)
                {
                    remainder = buffer[lineStart..totalLength];
                    // remainderStartOffset is the file offset of buffer[0] on the next pass. With
                    // a chunk at 0 and a last line starting at 8,388,000 without LF, 608 bytes are
                    // carried and buffer[0] then stands for offset 8,388,000.
                    remainderStartOffset = remainderLength == 0
                        ? chunkBaseOffset + lineStart
                        : remainderStartOffset + lineStart;
                    break;
                }

                // The stop line itself is not examined; the wrap pass ends just before it.
                if (stopLine.HasValue && currentLine >= stopLine.Value)
                    return null;

                long lineByteOffset = remainderLength == 0
                    ? chunkBaseOffset + lineStart
                    : remainderStartOffset + lineStart;

                // A trailing CR is dropped so CRLF lines match the same as LF lines.
                int actualLineEnd = (lineEnd > lineStart && buffer[lineEnd - 1] == (byte)'\r')
                    ? lineEnd - 1 : lineEnd;
                int nextLineStart = lineEnd + 1;

                string lineText = enc.GetString(buffer, lineStart, actualLineEnd - lineStart);

                var (found, charIdx) = MatchLineWithOpts(lineText, keyword, opts, rx, ci, cmpOpts);

                if (found)
                {
                    // The result holds the line number, the character index in the decoded line,
                    // the line text and the byte offset of the line start.
                    return new SearchResult(currentLine, charIdx, lineText, lineByteOffset);
                }

                currentLine++;
                lineStart = nextLineStart;

                // Progress is reported every 50,000 lines, capped at 99 percent: position 4 GiB of
                // 8 GiB reports 50.
                if (worker.WorkerReportsProgress && totalEstimate > 0 && (currentLine % 50000) == 0)
                {
                    int pct = (int)Math.Min(99, fs.Position * 100L / fileSize);
                    worker.ReportProgress(pct, $"{currentLine:N0} / {totalEstimate:N0} 行");
                }
            }
        }

        // Reaching the end of the file, or a read that returns no bytes, without a match yields
        // null.
        return null;
    }
}
