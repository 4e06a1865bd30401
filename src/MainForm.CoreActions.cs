/*
 * Implements the form's search and navigation commands: backward text search, go to line or
 * offset, range extraction, timestamp jump and adding highlight rules. FindPrev checks the input
 * on the UI thread and starts a BackgroundWorker, which calls SearchPrevWithProgress; that method
 * runs ScanBackward once from the caret and, if nothing is found, again from the end of the file.
 * The worker's handlers compare a captured _documentGeneration with the current one, and
 * InvalidateDocumentOperations increments it, so results for a replaced document are dropped.
 * RangeSearch and GotoTimestamp read the whole file synchronously through the document's line
 * enumerator, and the other commands show a dialog and then move the view.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer
{
    partial class MainForm
    {
        private void FindPrev()
        {
            // In hex edit mode the search runs over bytes in the hex view, synchronously, and
            // never reaches the worker path below.
            if (_hexView.IsEditMode && _hexView.Visible)
            {
                if (_document == null) return;
                string hkeyword = _searchTextBox.Text.Trim();
                if (string.IsNullOrEmpty(hkeyword)) return;
                var masked = HexSearchEngine.ParseMaskedHexPattern(hkeyword);
                if (masked.HasValue)
                {
                    // The search limit is the last byte of a match starting one byte before the
                    // current hit, so the match under the cursor is not found again.
                    var prev = _hexView.FindBytesBackwardMasked(masked.Value.Item1, masked.Value.Item2, _hexSearchOffset + masked.Value.Item1.Length - 2);
                    HandleHexSearchResult(prev, masked.Value.Item1.Length);
                    return;
                }
                // hdense is passed to BuildHexSearchPattern together with the document's encoding,
                // and the helper turns the keyword into the bytes to look for; a null pattern
                // means nothing can be searched.
                bool hdense = IsHexPattern(hkeyword) || IsDenseHexPattern(hkeyword);
                var hpattern = BuildHexSearchPattern(hkeyword, hdense, _document.Encoding);
                if (hpattern == null) return;
                // Same limit arithmetic as the masked case: with the current hit at 100 and a
                // 4-byte pattern the limit is 102, the last byte of a match starting at 99.
                var prev2 = _hexView.FindBytesBackward(hpattern, _hexSearchOffset + hpattern.Length - 2);
                HandleHexSearchResult(prev2, hpattern.Length);
                return;
            }
            // A visible hex view that is not in edit mode has no text caret to search from, so the
            // command does nothing.
            if (_hexView.Visible && !_hexView.IsEditMode) return;

            // The worker uses this reference, so the search keeps reading the file that was open
            // when it started even if _document changes meanwhile.
            var capturedDoc = _document; // キャプチャ
            if (capturedDoc == null)
            {
                MessageBox.Show(this, Lang.T("Msg.FileNotOpen"), Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string keyword = _searchTextBox.Text;
            bool useRegex  = _regexToggleButton.Checked;
            if (string.IsNullOrWhiteSpace(keyword))
            {
                MessageBox.Show(this, Lang.T("Msg.SearchQuery"), Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The start timestamp feeds the elapsedMs field of every completion log below.
            long searchStartTicks = Stopwatch.GetTimestamp();
            // The caret's file offset is the exclusive end of the first backward pass; the line
            // value is only logged.
            long endLine   = _textView.GetCaretFileLine();
            long endOffset = _textView.GetCaretFileOffset();
            GalvomexLog.Info(GalvomexLogCategory.Search, "FindPrev starting",
                LogField.PrivatePath("path", capturedDoc.FilePath),
                LogField.TextDigest("pattern", keyword),
                LogField.Safe("regex", useRegex),
                LogField.Safe("endLine", endLine),
                LogField.Safe("endOffset", endOffset));
            // While a search runs the find button reads as Cancel, so a second call only requests
            // cancellation and starts no new search.
            if (_searchWorker != null && _searchWorker.IsBusy)
            {
                _searchWorker.CancelAsync();
                GalvomexLog.Info(GalvomexLogCategory.Search, "FindPrev cancellation requested",
                    LogField.PrivatePath("path", capturedDoc.FilePath));
                return;
            }

            // マクロ記録
            _macroRecorder.RecordFindPrev(keyword, useRegex, false, false, true, false, true);
            // Every handler below compares this snapshot with _documentGeneration, which
            // InvalidateDocumentOperations increments, and ignores events from a search whose
            // document was replaced.
            int searchGeneration = _documentGeneration;
            _searchWorker = new BackgroundWorker
            {
                WorkerReportsProgress    = true,
                WorkerSupportsCancellation = true,
            };

            // Runs on a pool thread. ScanBackward returns null when cancelled, so marking e.Cancel
            // here is what separates a cancellation from a plain "not found".
            _searchWorker.DoWork += (s, e) =>
            {
                var worker = (BackgroundWorker)s!;
                e.Result = SearchPrevWithProgress(capturedDoc, keyword, endLine, endOffset, useRegex, worker);
                if (worker.CancellationPending) e.Cancel = true;
            };

            _searchWorker.ProgressChanged += (_, e) =>
            {
                if (searchGeneration != _documentGeneration) return;
                _hitCountLabel.Text = Lang.T("Search.ReverseSearchingProgress", e.ProgressPercentage, e.UserState ?? "");
            };

            // Runs on the UI thread. e.Cancelled and e.Error are checked before e.Result is read.
            _searchWorker.RunWorkerCompleted += (_, e) =>
            {
                if (searchGeneration != _documentGeneration) return;
                _findNextButton.Text = Lang.T("Search.FindNext");

                if (e.Cancelled)
                {
                    _findNextButton.Text = Lang.T("Search.FindNext");
                    _hitCountLabel.Text  = Lang.T("Search.CancelledMsg");
                    GalvomexLog.Info(GalvomexLogCategory.Search, "FindPrev cancelled",
                        LogField.PrivatePath("path", capturedDoc.FilePath),
                        LogField.TextDigest("pattern", keyword),
                        LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
                    return;
                }

                if (e.Error != null)
                {
                    _findNextButton.Text = Lang.T("Search.FindNext");
                    GalvomexLog.Exception(GalvomexLogCategory.Search, e.Error, "FindPrev failed",
                        LogField.PrivatePath("path", capturedDoc.FilePath),
                        LogField.TextDigest("pattern", keyword),
                        LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
                    MessageBox.Show(this, Lang.T("Msg.SearchError", e.Error.Message), Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    UpdateAllStatus();   // BusyLabelを強制リセット
                    return;
                }

                // A null result means both passes finished without a match.
                var result = e.Result as SearchResult?;
                _findNextButton.Text = Lang.T("Search.FindNext");

                if (result == null)
                {
                    GalvomexLog.Info(GalvomexLogCategory.Search, "FindPrev completed with no match",
                        LogField.PrivatePath("path", capturedDoc.FilePath),
                        LogField.TextDigest("pattern", keyword),
                        LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
                    MessageBox.Show(this, Lang.T("Msg.NotFound"), Lang.T("Common.Search"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    UpdateAllStatus();   // BusyLabelを強制リセット
                    return;
                }

                // The result carries both the byte offset of the line and its line number, so the
                // view can scroll without counting lines itself.
                _textView.ScrollToFileOffset(result.Value.Offset, false, result.Value.LineNumber);
                _textView.SetCaretToSearchResult(
                    result.Value.LineNumber,
                    result.Value.CharIndex,
                    GetSearchMatchLength(result.Value.Text, result.Value.CharIndex, keyword, useRegex),
                    result.Value.Text,
                    result.Value.Offset);
                ApplySearchHighlight(keyword, useRegex);
                _textView.InvalidateView();
                UpdateLineStatus(result.Value.LineNumber);

                // ヒット番号をデクリメント
                if (_searchCountKeyword != keyword)
                {
                    _searchMatchIndex    = 0;
                    _searchMatchTotal    = -1;
                    _searchCountKeyword  = keyword;
                    StartSearchCountAsync(keyword);
                }
                // The index is clamped at 1. With a fresh keyword it goes from 0 to 1, and from 3
                // it goes to 2.
                _searchMatchIndex = Math.Max(1, _searchMatchIndex - 1);
                UpdateSearchCountLabel(keyword);
                GalvomexLog.Info(GalvomexLogCategory.Search, "FindPrev completed",
                    LogField.PrivatePath("path", capturedDoc.FilePath),
                    LogField.TextDigest("pattern", keyword),
                    LogField.Safe("line", result.Value.LineNumber),
                    LogField.Safe("offset", result.Value.Offset),
                    LogField.Safe("charIndex", result.Value.CharIndex),
                    LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(searchStartTicks).TotalMilliseconds, 3)));
            };

            // The find button becomes the cancel control until RunWorkerCompleted sets its text
            // back.
            _findNextButton.Text = Lang.T("Search.Cancel");
            _hitCountLabel.Text  = Lang.T("Search.ReverseSearching");
            _statusStrip.Update();
            _searchWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and returns the nearest matching line before endOffset,
        /// otherwise the last matching line of the file, otherwise null. Matching is always
        /// case-insensitive.
        /// </summary>
        private SearchResult? SearchPrevWithProgress(
            LargeFileDocument document,
            string keyword,
            long endLine,
            long endOffset,
            bool useRegex,
            BackgroundWorker worker)
        {
            Regex? regex = null;
            if (useRegex)
            {
                // An invalid pattern is rethrown with a localized message, which reaches
                // RunWorkerCompleted as e.Error and is shown in the error box.
                try { regex = new Regex(keyword, RegexOptions.IgnoreCase | RegexOptions.Compiled); }
                catch (ArgumentException ex) { throw new ArgumentException(Lang.T("Search.RegexError", ex.Message), ex); }
            }

            // The parsed query decides between the fast byte path and line-by-line string
            // matching.
            var query = SearchQuery.Parse(keyword, matchCase: false, isRegex: useRegex);

            // 高速パス: 単純contains は UTF-8/ASCII ByteScan を使用
            bool simpleByteScan = query.IsSimple && !useRegex &&
                keyword.All(c => c <= 127); // 非ASCII含む場合は文字列パスへ
            // Only ASCII keywords take the byte path, in the document's encoding. The pattern is
            // stored upper-cased for SearchByteScan.
            var patBytes = simpleByteScan ? document.Encoding.GetBytes(keyword.ToUpperInvariant()) : null;

            // All three paths decode or encode bytes with the document's encoding.
            var enc            = document.Encoding;
            var comparison     = StringComparison.OrdinalIgnoreCase;

            // 推定行数を進捗の分母に使う
            long totalEstimate = document.LineCountEstimate;
            long fileSize      = document.FileSize;
            string filePath    = document.FilePath;

            // endOffset: 後方検索の開始点
            endOffset = Math.Clamp(endOffset, 0, fileSize);

            // The query object goes to ScanBackward only when it is not simple and the regex
            // option is off; otherwise the keyword, byte pattern or regex does the matching.
            var simpleStr = query.IsSimple || useRegex ? null : query;

            // 1回目: endOffset の手前へ
            var result1 = ScanBackward(filePath, endOffset, keyword, patBytes, regex, enc, comparison,
                                       fileSize, worker, totalEstimate, simpleStr);
            if (result1 != null) return result1;

            // 2回目: ラップしてファイル末尾から再スキャン
            var result2 = ScanBackward(filePath, fileSize, keyword, patBytes, regex, enc, comparison,
                                       fileSize, worker, totalEstimate, simpleStr);
            return result2;
        }

        // ----------------------------------------------------------------
        // ScanBackward: end (exclusive offset) の直前から先頭に向けてスキャン
        // 最初に一致した行を返す。一致なければ null
        // ----------------------------------------------------------------
        private SearchResult? ScanBackward(
            string filePath,
            long endOffset,       // 検索範囲の終端（exclusive）
            string keyword,
            byte[]? patBytes,     // null なら文字列検索
            Regex? regex,
            Encoding enc,
            StringComparison comparison,
            long fileSize,
            BackgroundWorker worker,
            long totalEstimate,
            SearchQuery? query = null)
        {
            if (endOffset <= 0) return null;
            endOffset = Math.Min(endOffset, fileSize);

            // A separate stream with FileShare.ReadWrite lets the file stay open for writing
            // elsewhere while it is scanned.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.RandomAccess);

            const int ChunkSize = 8 * 1024 * 1024;
            long chunkEnd = endOffset;

            // Each round reads the bytes from chunkStart up to chunkEnd; the loop ends once the
            // file start has been read or a match is returned.
            while (chunkEnd > 0)
            {
                // Cancellation is checked once per chunk, so a cancel takes effect after at most
                // one 8 MiB chunk.
                if (worker.CancellationPending) return null;

                long chunkStart = Math.Max(0, chunkEnd - ChunkSize);
                int  chunkLen   = (int)(chunkEnd - chunkStart);
                fs.Seek(chunkStart, SeekOrigin.Begin);

                var buf = new byte[chunkLen];
                int read = fs.Read(buf, 0, chunkLen);

                // 行境界を列挙（CR、LF、CRLF対応）
                // (localIdx, fileOffset) のリストを先頭→末尾順で収集
                var lineStarts = new List<(int localIdx, long fileOffset)>();

                // chunkStart == 0 なら先頭行は localIdx=0 から始まる
                if (chunkStart == 0) lineStarts.Add((0, 0));

                // CR / LF を検出して行開始を記録
                var span = buf.AsSpan(0, read);
                int pos = 0;
                while (pos < read)
                {
                    int idxCR = span.Slice(pos).IndexOfAny((byte)'\n', (byte)'\r');
                    if (idxCR < 0) break;
                    int absPos = pos + idxCR;
                    if (buf[absPos] == (byte)'\n')
                    {
                        // LF: 次の行は absPos+1 から
                        long lineStart = chunkStart + absPos + 1;
                        if (lineStart < endOffset) lineStarts.Add((absPos + 1, lineStart));
                    }
                    else
                    {
                        // CR (または CRLF のCR部分)
                        // CRLFなら続くLF側で行開始を記録する
                        int nextIdx = absPos + 1;
                        // For CRLF the CR is skipped and the LF records the line start, so each
                        // CRLF gives one line start instead of two.
                        if (nextIdx < read && buf[nextIdx] == (byte)'\n')
                        {
                            pos = nextIdx;
                            continue;
                        }
                        long lineStart = chunkStart + absPos + 1;
                        if (lineStart < endOffset) lineStarts.Add((absPos + 1, lineStart));
                    }
                    pos = absPos + 1;
                }

                // 末尾から順に各行をチェック
                for (int li = lineStarts.Count - 1; li >= 0; li--)
                {
                    var (localStart, lineFileOffset) = lineStarts[li];

                    // 行末を探す
                    int localEnd = (li + 1 < lineStarts.Count)
                        ? lineStarts[li + 1].localIdx - 1
                        : read;
                    // The chunk's last line runs to the end of the read bytes, less a trailing LF.
                    if (li + 1 >= lineStarts.Count && localEnd > localStart && buf[localEnd - 1] == (byte)'\n') localEnd--;

                    // 改行文字を含む場合は除く
                    if (localEnd <= localStart) continue;
                    int lineEndTrimmed = localEnd;
                    // Removes the CR of a CRLF ending, so matching never sees it.
                    if (lineEndTrimmed > localStart && buf[lineEndTrimmed - 1] == (byte)'\r') lineEndTrimmed--;

                    // 行マッチ判定
                    bool matched;
                    string? lineText = null;
                    if (query != null && !query.IsSimple)
                    {
                        lineText = enc.GetString(buf, localStart, lineEndTrimmed - localStart);
                        matched  = query.Matches(lineText);
                    }
                    else
                    {
                        // Order of matchers: the upper-cased byte pattern for simple ASCII
                        // keywords, then the compiled regex, then a decoded, case-insensitive
                        // IndexOf.
                        matched = patBytes != null
                            ? SearchByteScan(buf, localStart, lineEndTrimmed - localStart, patBytes)
                            : regex != null
                                ? regex.IsMatch(enc.GetString(buf, localStart, lineEndTrimmed - localStart))
                                : enc.GetString(buf, localStart, lineEndTrimmed - localStart).IndexOf(keyword, comparison) >= 0;
                    }

                    if (matched)
                    {
                        // The line number is found by counting newlines from the start of the file
                        // up to this line, so it takes longer the further into the file the match
                        // is. It reuses the same stream, which no longer matters because the
                        // method returns right after.
                        long lineNumber = CountNewlinesBetween(fs, 0, lineFileOffset);
                        string text     = lineText ?? enc.GetString(buf, localStart, lineEndTrimmed - localStart);
                        // Character index of the match in the decoded text: the query's first
                        // index, a case-insensitive IndexOf clamped at 0, or the regex match
                        // index, with 0 when no match is found again.
                        int ci = query != null && !query.IsSimple
                            ? query.FindFirstIndex(text)
                            : regex == null
                                ? Math.Max(0, text.IndexOf(keyword, comparison))
                                : regex.Match(text) is { Success: true } mm ? mm.Index : 0;
                        return new SearchResult(lineNumber, ci, text, lineFileOffset);
                    }
                }

                // The next chunk ends at this chunk's first line start, so a line cut by the
                // chunk boundary is read whole there.
                chunkEnd = (chunkStart > 0 && lineStarts.Count > 0 && lineStarts[0].fileOffset < chunkEnd)
                    ? lineStarts[0].fileOffset
                    : chunkStart;

                // 進捗通知
                if (totalEstimate > 0)
                {
                    long remaining = fileSize - chunkEnd;
                    int pct = (int)Math.Min(99, remaining * 100 / fileSize);
                    worker.ReportProgress(pct, $"{(fileSize - chunkEnd) / 1024 / 1024:N0} MB スキャン済み");
                }
            }

            return null;
        }

        /// <summary>検索系操作の文書世代を進め、実行中のワーカーをキャンセルする。</summary>
        private void InvalidateDocumentOperations()
        {
            // Pending FindPrev handlers compare against this counter and drop their results after
            // it changes.
            _documentGeneration++;
            _searchWorker?.CancelAsync();
            _filterWorker?.CancelAsync();
            _searchCountCts?.Cancel();
            _findNextButton.Text = Lang.T("Search.FindNext");
            // The filter results belong to the old document, so the filter view is detached from
            // it.
            _filterView?.SetDocument(null);
        }
        /// <summary>
        /// 行テキストの charIndex 位置から始まる一致の長さを求めます（最小 1）。
        /// </summary>
        private static int GetSearchMatchLength(string text, int charIndex, string keyword, bool useRegex)
        {
            if (string.IsNullOrEmpty(text) || charIndex < 0 || charIndex >= text.Length)
                return Math.Max(1, keyword?.Length ?? 1);

            if (!useRegex)
                return Math.Max(1, keyword.Length);

            try
            {
                var regex = new Regex(keyword, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                var match = regex.Match(text, charIndex);
                if (match.Success && match.Index == charIndex && match.Length > 0)
                    return match.Length;
            }
            catch
            {
                // 無効な正規表現でも UI 操作を妨げない。
            }
            return 1;
        }

        /// <summary>
        /// The dialog takes and returns 1-based line numbers, while the text view works with
        /// 0-based ones.
        /// </summary>
        private void GoToLine()
        {
            if (_document == null)
            {
                MessageBox.Show(this, Lang.T("Msg.FileNotOpen"), Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            long currentLine = _textView.FirstVisibleLine + 1; // 表示用1始まり
            // The upper bound given to the dialog is the document's line estimate, not an exact
            // count.
            long maxLine = _document.LineCountEstimate;
            using var dlg = new GoToLineDialog(currentLine, maxLine);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            long target = dlg.LineNumber;
            // Zero or negative input goes to the first line.
            if (target <= 0) { target = 1; }
            // ジャンプ前の位置を履歴に保存
            _textView.PushNavHistory();
            _textView.GoToLine(target - 1); // 0始まりに変換
            // The macro stores the 1-based number the user entered.
            _macroRecorder.RecordJumpToLine(target);
        }

        private void GoToOffset()
        {
            // Only works while the hex toggle is on; there is no text-view equivalent here.
            if (_document == null || !_hexToggleButton.Checked) return;
            long current = _hexView.ActiveOffset ?? 0;
            var dlg = new GoToOffsetDialog(_document.FileSize, current);
            try
            {
                // A negative offset from the dialog is treated like cancelling.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Offset < 0) return;
                _hexView.ScrollToOffset(dlg.Offset, 1);
                UpdateHexStatus();
                _macroRecorder.RecordScrollToOffset(dlg.Offset);
            }
            finally { dlg.Dispose(); }
        }

        // ----------------------------------------------------------------
        // 範囲検索 (Big Docs改修支援1)
        // ----------------------------------------------------------------
        private void RangeSearch()
        {
            if (_document == null) return;
            using var dlg = new RangeSearchDialog();
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var startPat = dlg.StartPattern;
            var endPat   = dlg.EndPattern;
            if (string.IsNullOrWhiteSpace(startPat))
            {
                MessageBox.Show(this, Lang.T("Msg.NoStartPattern"), Lang.T("Common.Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool useRegex = _regexToggleButton.Checked;
            var comparison = StringComparison.OrdinalIgnoreCase;
            // Both regexes are built before scanning; a bad pattern shows its message and stops,
            // and no lines are read.
            Regex? startRx = null, endRx = null;
            if (useRegex)
            {
                try { startRx = new Regex(startPat, RegexOptions.IgnoreCase); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Lang.T("Common.Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (!string.IsNullOrEmpty(endPat))
                {
                    try { endRx = new Regex(endPat, RegexOptions.IgnoreCase); }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, Lang.T("Common.Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                }
            }

            var lines = new List<FilterView.FilterLine>();
            bool inRange = false;
            // The whole file is read on the UI thread, beginning at offset 0.
            foreach (var (lineNo, off, txt) in _document.EnumerateLinesFromOffsetWithOffset(0L))
            {
                bool matchStart = useRegex ? (startRx?.IsMatch(txt) ?? false) : txt.Contains(startPat, comparison);
                bool matchEnd   = !string.IsNullOrEmpty(endPat) ? (useRegex ? (endRx?.IsMatch(txt) ?? false) : txt.Contains(endPat, comparison)) : false;

                // 条件: 開始行は含む
                if (!inRange && matchStart)
                    inRange = true;

                if (inRange)
                    lines.Add(new FilterView.FilterLine(lineNo, off, txt));

                // 条件: 終了行は含むが、直後にinRangeをfalseにして次の開始を待つ
                // （開始行と同じ行でのマッチ開始は次行から、を防ぐ）
                if (inRange && matchEnd && !matchStart)
                    inRange = false;
            }

            if (lines.Count == 0)
            {
                MessageBox.Show(this, Lang.T("Msg.NoRangeResult"), Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Results are only shown when a filter view exists; the split panel is opened and the
            // filter button checked to match.
            if (_filterView != null)
            {
                _filterView.SetDocument(_document);
                _filterView.SetResults(lines);
                // The filter view's offsets become the text view's hit markers, starting from the
                // first hit.
                _textView.SetSearchHits(_filterView.GetHitOffsets(), 0);
                _hitCountLabel.Text = $"{lines.Count:N0} hits";
                if (_splitContainer != null) _splitContainer.Panel2Collapsed = false;
                _filterButton.Checked = true;
                if (lines.Count > 0)
                    _textView.ScrollToFileOffset(lines[0].Offset, true);
            }
        }

        // ----------------------------------------------------------------
        // タイムスタンプジャンプ (Big Docs改修支援2/3)
        // ----------------------------------------------------------------

        private void GotoTimestampDialog()
        {
            if (_document == null)
            {
                MessageBox.Show(this, Lang.T("Msg.FileNotOpen"), Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // ファイル先頭・末尾のタイムスタンプを候補として取得
            string firstTs = "", lastTs = "";
            try
            {
                var firstLine = _document.GetLineText(0);
                firstTs = ExtractTimestamp(firstLine);
                // 末尾: ファイル末尾から1行戻した位置の行を取る
                long prevOff = _document.GetNLinesBack(Math.Max(0, _document.FileSize - 1), 1);
                var lastLine = _document.ReadLineTextAt(prevOff);
                lastTs = ExtractTimestamp(lastLine);
            }
            catch { }
            using var dlg = new GotoTimestampDialog(firstTs, lastTs);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var input = dlg.TimestampInput;
            if (string.IsNullOrWhiteSpace(input)) return;
            GotoTimestamp(input);
        }

        /// <summary>
        /// Returns the first date-and-minute stamp found in the line, with a space or 'T' between
        /// date and time, or "" when there is none; seconds are not part of it.
        /// </summary>
        private static string ExtractTimestamp(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            // yyyy-MM-dd HH:mm 形式を行内から検出
            var m = System.Text.RegularExpressions.Regex.Match(line, @"\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}");
            return m.Success ? m.Value : "";
        }

        /// <summary>
        /// Parses the input, then moves the text view to the first line that contains the parsed
        /// minute in one of two date layouts. Without such a line it uses the first line containing
        /// the time with seconds, and shows a message if neither is found.
        /// </summary>
        private void GotoTimestamp(string input)
        {
            if (_document == null) return;
            // 日時をパース
            string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss",
                                  "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm", "MM/dd/yyyy HH:mm:ss" };
            // The fixed formats are tried first with the invariant culture; anything else falls
            // back to DateTime.TryParse with the current culture.
            if (!DateTime.TryParseExact(input.Trim(), formats,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt) &&
                !DateTime.TryParse(input.Trim(), out dt))
            {
                MessageBox.Show(this, Lang.T("Msg.InvalidDateFormat"), Lang.T("Common.Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // 複数の書式で部分一致検索
            string target1 = dt.ToString("yyyy-MM-dd HH:mm");
            string target2 = dt.ToString("yyyy/MM/dd HH:mm");
            // target3 holds the time alone, for logs without dates. Its first line is taken only
            // when no line carries the date as well.
            string target3 = dt.ToString("HH:mm:ss");

            // The scan runs from the start of the file and stops at the first line containing the
            // date and time. This is the earliest match, not the nearest time.
            long hit = -1;
            // Reads the file on the UI thread; a date match stops the loop at once, while a
            // time-only match is stored and the scan continues.
            foreach (var (_, off, txt) in _document.EnumerateLinesFromOffsetWithOffset(0L))
            {
                if (txt.Contains(target1, StringComparison.Ordinal) ||
                    txt.Contains(target2, StringComparison.Ordinal))
                {
                    hit = off;
                    break;
                }
                if (hit < 0 && txt.Contains(target3, StringComparison.Ordinal)) hit = off;
            }
            if (hit >= 0)
            {
                // The old position is saved before the jump so the navigation history can return
                // to it.
                _textView.PushNavHistory();
                _textView.ScrollToFileOffset(hit, true);
                _textView.InvalidateView();
                return;
            }
            MessageBox.Show(this, Lang.T("Msg.NoTimestamp"), Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void AddHighlightRule()
        {
            // The trimmed search box text, if any, is offered as the starting keyword.
            string? initialKeyword = _searchTextBox.Text.Trim().Length > 0 ? _searchTextBox.Text.Trim() : null;
            using var dlg = new AddHighlightDialog(initialKeyword, _document != null);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (string.IsNullOrWhiteSpace(dlg.Keyword)) return;
            // New rules always get dark red text on a pale yellow background; only the keyword,
            // case and regex options come from the dialog.
            var rule = new HighlightRule
            {
                Keyword   = dlg.Keyword,
                ForeColor = Color.DarkRed,
                BackColor = Color.FromArgb(255, 240, 200),
                MatchCase = dlg.MatchCase,
                IsRegex   = dlg.IsRegex,
                IsFileRule = dlg.IsFileScope
            };
            _highlightManager.AddRule(rule);

            // ルールを保存（ファイル単位またはグローバル設定）
            var saved = new SavedHighlightRule { Keyword = dlg.Keyword };
            // Colours are stored as #RRGGBB strings. "#FFF0C8" is the hex form of the background
            // above (255, 240, 200).
            saved.ForeColor = $"#{rule.ForeColor.R:X2}{rule.ForeColor.G:X2}{rule.ForeColor.B:X2}";
            saved.BackColor = "#FFF0C8";
            saved.MatchCase = dlg.MatchCase;
            saved.IsRegex   = dlg.IsRegex;
            // File-scope rules go to this file's list and are saved through the text view; other
            // rules go to the global settings, which are written to disk at once.
            if (dlg.IsFileScope)
            {
                _fileHighlightRules.Add(saved);
                _textView.SaveFileHighlightRules(_fileHighlightRules);
            }
            else
            {
                _settings.HighlightRules.Add(saved);
                _settings.Save();
            }
            _textView.InvalidateView();
            // マクロ記録
            if (dlg.IsFileScope)
                _macroRecorder.RecordAddFileHighlight(rule.Keyword, saved.ForeColor, saved.BackColor, rule.IsRegex, rule.MatchCase);
            else
                _macroRecorder.RecordAddHighlight(rule.Keyword, saved.ForeColor, saved.BackColor, rule.IsRegex, rule.MatchCase);
        }
    }
}
