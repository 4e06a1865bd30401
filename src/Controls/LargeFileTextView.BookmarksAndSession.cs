/*
 * Keeps per-file bookmarks keyed by byte offset, a back/forward history of scroll positions,
 * clipboard copying of the selected lines, hand-off to an external editor, and JSON storage of
 * bookmarks, session position and highlight rules for each opened file. Bookmarks live in the
 * _bookmarks dictionary: adding, removing and clearing rewrite the bookmark file and repaint. The
 * public RemoveBookmark, CopyLine and AppendCopyLine wrap internal Core methods and record to
 * MacroRecorder only when the Core call reports success. LoadSession scrolls to the saved offset
 * at once, then counts the exact line on a background task and applies it on the UI thread only if
 * nothing moved meanwhile. Most members do nothing while no document is loaded.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using LargeFileViewer.Core;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls
{
    /// <summary>
    /// 仮想スクロール対応の大容量テキスト表示コントロール
    /// </summary>
    public partial class LargeFileTextView : UserControl
    {
        /// <summary>
        /// Returns a new list sorted by ascending offset, so later changes to _bookmarks do not
        /// alter a list already handed out.
        /// </summary>
        public IReadOnlyList<(long Offset, long LineHint, string Preview, string Comment)> GetBookmarksWithInfo()
        {
            return _bookmarks.Values
                .OrderBy(e => e.Offset)
                .Select(e => (e.Offset, e.LineHint, e.Preview, e.Comment))
                .ToList();
        }

        public void AddBookmarkAtLine(long lineNumber0, string comment = "")
        {
            if (_document == null) return;
            // The key is the byte offset where the line starts. A second bookmark on the same line
            // maps to the same key.
            long offset = _document.GetLineStartOffset(lineNumber0);
            string previewTemp = _document.GetLineText(lineNumber0);
            // Keeps at most the first 50 characters. A 120-character line stores 50 characters and
            // a 30-character line stores all 30.
            string preview = previewTemp.Length > 50 ? previewTemp.Substring(0, 50) : previewTemp;
            // An existing bookmark at this offset is left as it is: its comment is not replaced,
            // and nothing is saved, repainted or raised.
            if (_bookmarks.ContainsKey(offset)) return;
            _bookmarks[offset] = new BookmarkEntry(offset, lineNumber0, preview, comment);
            SaveBookmarks();
            Invalidate();
            BookmarksChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only scrolls. No macro step is recorded here, unlike RemoveBookmark.
        /// </summary>
        public void JumpToBookmark(long offset)
        {
            JumpToOffset(offset);
        }

        public void RemoveBookmark(long offset)
        {
            // A step is recorded only when a bookmark was actually removed, so removing an unknown
            // offset leaves no trace in a macro.
            if (RemoveBookmarkCore(offset))
                MacroRecorder?.RecordRemoveBookmarkAt(offset);
        }

        /// <summary>
        /// Returns false without saving when the offset is not a key. Unlike AddBookmarkAtLine and
        /// ClearAllBookmarks, this does not raise BookmarksChanged.
        /// </summary>
        internal bool RemoveBookmarkCore(long offset)
        {
            if (!_bookmarks.Remove(offset)) return false;
            SaveBookmarks();
            Invalidate();
            return true;
        }

        /// <summary>
        /// Finds the first bookmark strictly after the first visible offset, not after the caret,
        /// and wraps to the smallest one. With bookmarks at 100, 500 and 900, a view at 500 goes to
        /// 900 and a view at 950 wraps to 100.
        /// </summary>
        public void JumpToNextBookmark()
        {
            if (_bookmarks.Count == 0) return;
            long curOffset = _firstVisibleOffset;
            long? next = null;
            long? firstWrap = null;
            foreach (long b in _bookmarks.Keys.OrderBy(o => o))
            {
                // The first key in ascending order is the smallest, which is kept as the wrap
                // target.
                if (firstWrap == null) firstWrap = b;
                if (b > curOffset && next == null) { next = b; break; }
            }
            // firstWrap is set whenever the loop runs, and the Count check above guarantees that
            // it runs.
            JumpToOffset(next ?? firstWrap!.Value);
        }

        /// <summary>
        /// Mirrors JumpToNextBookmark with keys in descending order and a strictly smaller test.
        /// With bookmarks at 100, 500 and 900, a view at 500 goes to 100 and a view at 50 wraps to
        /// 900.
        /// </summary>
        public void JumpToPreviousBookmark()
        {
            if (_bookmarks.Count == 0) return;
            long curOffset = _firstVisibleOffset;
            long? next = null;
            long? firstWrap = null;
            foreach (long b in _bookmarks.Keys.OrderByDescending(o => o))
            {
                if (firstWrap == null) firstWrap = b;
                if (b < curOffset && next == null) { next = b; break; }
            }
            JumpToOffset(next ?? firstWrap!.Value);
        }

        private void JumpToOffset(long offset)
        {
            if (_document == null) return;
            // For a bookmarked offset, the stored LineHint is passed along, so the scroll has a
            // line number for that offset. Any other offset gets a null hint.
            if (_bookmarks.TryGetValue(offset, out var _entry))
                ScrollToFileOffset(offset, true, _entry.LineHint, false, true, null, true);
            else
                ScrollToFileOffset(offset, true, null, false, true, null, true);
            Invalidate();
        }

        /// <summary>外部から指定行番号へジャンプする（ファイル一覧からの選択時などに使用）</summary>
        public void ScrollToLine(long lineNumber)
        {
            if (_document == null) return;
            // Moves the caret to the target line. Only the selection end is set on the next line.
            SetCaretLine(lineNumber);                  // キャレット（カーソル位置）を目標行に移動
            _selectionEndLine = lineNumber;            // 選択終端のみ固定

            // 行番号からバイトオフセットを近似計算
            long approxOffset = 0;
            if (_document.LineCountEstimate > 0 && _document.FileSize > 0)
            {
                approxOffset = (_document.FileSize * lineNumber) / Math.Max(1, _document.LineCountEstimate);
                approxOffset = Math.Max(0, Math.Min(approxOffset, _document.FileSize));
            }

            FirstVisibleOffset = approxOffset;
            Invalidate();
        }

        /// <summary>ルーラーデータ（アプリ側から注入）</summary>
        public List<ColumnGuide> ColumnGuides
        {
            get => _columnGuides;
            // A null value is replaced by an empty list, so readers of _columnGuides never see
            // null.
            set { _columnGuides = value ?? new List<ColumnGuide>(); Invalidate(); }
        }

        // ---------------------------------------------------------------
        // スクロール履歴（戻る/進む）
        // ---------------------------------------------------------------

        /// <summary>現在の FirstVisibleOffset を履歴に積む。戻る/進む中は積まない。</summary>
        public void PushNavHistory()
        {
            // While NavigateBack or NavigateForward is scrolling, nothing is recorded.
            if (_navSuppressPush) return;
            long offset = _firstVisibleOffset;

            // 現在位置と同じオフセットなら何もしない
            if (_navCurrent != null && _navCurrent.Value == offset) return;

            // 戻った位置から新しいジャンプを行うと、現在位置より後ろの履歴は切り捨てる。
            if (_navCurrent != null)
            {
                // Drops every node after the current one. With history A, B, C and current B after
                // going back, pushing D leaves A, B, D, so C can no longer be reached by going
                // forward.
                while (_navHistory.Last != null && _navHistory.Last != _navCurrent)
                    _navHistory.RemoveLast();
            }

            _navHistory.AddLast(offset);
            // The new node becomes current. The cap that follows trims from the front, so the
            // current node, being last, survives while MaxNavHistory is at least 1.
            _navCurrent = _navHistory.Last;

            // 上限を超えたら古いものを削除
            while (_navHistory.Count > MaxNavHistory)
                _navHistory.RemoveFirst();
        }

        /// <summary>スクロール履歴で1つ前の位置に戻る</summary>
        public void NavigateBack()
        {
            // The place being left is kept first, so Forward comes back to it: callers push only
            // the place they jump from.
            PushNavHistory();
            // With no earlier entry, the method returns after the push above, so the current place
            // is still recorded.
            if (_navCurrent?.Previous == null) return;
            _navCurrent = _navCurrent.Previous;
            // ScrollToFileOffset may call PushNavHistory. The flag stops a back or forward move
            // from being recorded as a new jump that would cut off the forward history. The place is
            // not clamped to the last page, so the view lands on the recorded place itself.
            _navSuppressPush = true;
            // The flag is set before this call and cleared right after it, so a push made inside
            // the scroll is ignored.
            ScrollToFileOffset(_navCurrent.Value, immediate: false, clampToBottom: false);
            _navSuppressPush = false;
        }

        /// <summary>スクロール履歴で1つ先の位置に進む</summary>
        public void NavigateForward()
        {
            // Does not push first, unlike NavigateBack. Going forward only walks nodes that
            // already exist.
            if (_navCurrent?.Next == null) return;
            _navCurrent = _navCurrent.Next;
            _navSuppressPush = true;
            ScrollToFileOffset(_navCurrent.Value, immediate: false, clampToBottom: false);
            _navSuppressPush = false;
        }

        /// <summary>戻る可能か</summary>
        public bool CanNavBack => _navCurrent != null && (_navCurrent.Previous != null || _navCurrent.Value != _firstVisibleOffset);
        /// <summary>進む可能か</summary>
        public bool CanNavForward => _navCurrent?.Next != null;

        // ---------------------------------------------------------------
        // 選択操作
        // ---------------------------------------------------------------

        /// <summary>選択中のテキストをクリップボードにコピー（行番号付きは「行番号: テキスト」形式）</summary>
        public void CopyLine(bool withLineNumber)
        {
            // A macro step is recorded only when text actually reached the clipboard.
            if (CopyLineCore(withLineNumber))
                MacroRecorder?.RecordCopySelection(withLineNumber);
        }

        internal bool CopyLineCore(bool withLineNumber, bool showWarning = true)
        {
            // Fails when there is no document or when either end of the selection is unset.
            if (_document == null || _selectionStartLine == null || _selectionEndLine == null) return false;

            if (MaxCopyLines > 0)
            {
                long selectedCount = Math.Abs(_selectionEndLine.Value - _selectionStartLine.Value) + 1L;
                if (selectedCount > MaxCopyLines)
                {
                    // With showWarning false, an oversized selection fails silently and only the
                    // false result tells the caller.
                    if (showWarning)
                        MessageBox.Show(
                            Lang.T("Copy.TooManyLines", $"{selectedCount:N0}", $"{MaxCopyLines:N0}"),
                            Lang.T("Copy.LimitTitle"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    return false;
                }
            }

            string toCopy = GetSelectedText(withLineNumber);

            // An empty selection text counts as failure, so nothing is written and no macro step
            // follows.
            if (string.IsNullOrEmpty(toCopy)) return false;
            ClipboardHelper.SetText(toCopy);
            return true;
        }

        /// <summary>選択中のテキストをクリップボードの末尾に改行付きで追加する</summary>
        public void AppendCopyLine(bool withLineNumber = false)
        {
            if (AppendCopyLineCore(withLineNumber))
                MacroRecorder?.RecordAppendCopySelection(withLineNumber);
        }

        /// <summary>
        /// Applies the same selection and line-limit checks as CopyLineCore, but appends to the
        /// existing clipboard text instead of replacing it.
        /// </summary>
        internal bool AppendCopyLineCore(bool withLineNumber = false, bool showWarning = true)
        {
            if (_document == null || _selectionStartLine == null || _selectionEndLine == null) return false;

            if (MaxCopyLines > 0)
            {
                long selectedCount = Math.Abs(_selectionEndLine.Value - _selectionStartLine.Value) + 1L;
                if (selectedCount > MaxCopyLines)
                {
                    if (showWarning)
                        MessageBox.Show(
                            Lang.T("Copy.TooManyLines", $"{selectedCount:N0}", $"{MaxCopyLines:N0}"),
                            Lang.T("Copy.LimitTitle"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    return false;
                }
            }

            string newText = GetSelectedText(withLineNumber);
            if (string.IsNullOrEmpty(newText)) return false;
            // Existing clipboard text is read only when the clipboard holds text. Any other
            // content is treated as empty and gets replaced.
            string existing = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            // Joining rule: with no existing text, only the new text is used. Text ending in "\n",
            // which includes "\r\n", is joined directly. Any other text gets Environment.NewLine
            // in between, so "a" plus "b" becomes "a", a newline, then "b".
            string combined = string.IsNullOrEmpty(existing) ? newText :
                               existing.EndsWith("\n") ? existing + newText :
                               existing + Environment.NewLine + newText;
            ClipboardHelper.SetText(combined);
            return true;
        }

        /// <summary>
        /// Always uses the selection without line numbers, and applies no MaxCopyLines check.
        /// </summary>
        private void CopyTransformed(TextTransformType type)
        {
            string sel = GetSelectedText();
            if (string.IsNullOrEmpty(sel)) return;

            // Transform returns success, result and error together. Only on success is the
            // clipboard written and a macro step recorded, under the name from
            // TransformTypeToScriptName.
            var (ok, result, err) = TextTransformer.Transform(sel, type);
            if (ok)
            {
                ClipboardHelper.SetText(result);
                MacroRecorder?.RecordCopyTransformed(TransformTypeToScriptName(type));
            }
            else
            {
                // A null error message is shown as an empty string.
                MessageBox.Show(Lang.T("Transform.Error", err ?? ""), Lang.T("Common.UnknownError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Maps each transform to the name written into recorded macros. Any type not listed here
        /// is recorded as "toupper".
        /// </summary>
        private static string TransformTypeToScriptName(TextTransformType type) => type switch
        {
            TextTransformType.Base64Encode  => "base64encode",
            TextTransformType.Base64Decode  => "base64decode",
            TextTransformType.UrlEncode     => "urlencode",
            TextTransformType.UrlDecode     => "urldecode",
            TextTransformType.HexEncode     => "hexencode",
            TextTransformType.HexDecode     => "hexdecode",
            TextTransformType.ToUpper       => "toupper",
            TextTransformType.ToLower       => "tolower",
            TextTransformType.Sha256        => "sha256",
            TextTransformType.Md5           => "md5",
            TextTransformType.UnixToDatetime => "unixdatetime",
            _ => "toupper"
        };

        /// <summary>現在行（カーソル位置）を外部エディタで開く</summary>
        public void OpenInExternalEditor()
        {
            // ★ 外部アプリ連携
            if (_document == null) return;
            // The editor is chosen in order: the ExternalEditorPath setting, then the EDITOR
            // environment variable, then notepad.exe.
            string editorPath = ExternalEditorPath;
            if (string.IsNullOrWhiteSpace(editorPath))
                editorPath = Environment.GetEnvironmentVariable("EDITOR") ?? "notepad.exe";
            // The default argument template passes only the quoted file path, so line and column
            // are sent only when a custom template uses {line} or {col}.
            string template = string.IsNullOrEmpty(ExternalEditorArgs) ? "\"{file}\"" : ExternalEditorArgs;

            long lineNum = (_selectionStartLine >= 0 ? _selectionStartLine.Value : _approxFirstVisibleLine) + 1; // 1-based
            int  colNum  = _selectionStartCol + 1;                               // 1-based
            string filePath = _document.FilePath;
            // The placeholders are replaced as plain text. Each one can appear any number of
            // times, or not at all.
            string args = template.Replace("{file}", filePath)
                                  .Replace("{line}", lineNum.ToString())
                                  .Replace("{col}",  colNum.ToString());

            try
            {
                // With UseShellExecute false, editorPath is started as a program rather than
                // opened through a shell file association.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = editorPath,
                    Arguments = args,
                    UseShellExecute = false
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Any start failure, such as a missing editor, ends in an error dialog rather than
                // an exception.
                MessageBox.Show(Lang.T("ExternalEditor.Error", ex.Message), Lang.T("ExternalEditor.ErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>すべてのブックマークを削除する</summary>
        public void ClearAllBookmarks()
        {
            // An empty set is a no-op: no file write, no repaint and no BookmarksChanged event.
            if (_bookmarks.Count == 0) return;
            _bookmarks.Clear();
            SaveBookmarks();
            Invalidate();
            BookmarksChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>一覧取得/削除/総数表示に共通の安定ソートで取得</summary>
        public IReadOnlyList<long> GetBookmarks()
        {
            // Returns the offsets in ascending order, the same order that GetBookmarksWithInfo and
            // SaveBookmarks use.
            return _bookmarks.Keys.OrderBy(o => o).ToList().AsReadOnly();
        }

        /// <summary>セッションファイルを削除してファイルの先頭へ戻す</summary>
        public void ResetSession()
        {
            if (_document == null) return;
            try
            {
                // Failures to find or delete the session file are ignored. The view still returns
                // to the top.
                string sessionPath = GetSessionFilePath();
                if (System.IO.File.Exists(sessionPath)) System.IO.File.Delete(sessionPath);
            }
            catch { }
            // Scrolls to offset 0 with a line hint of 0.
            ScrollToFileOffset(0, true, 0, true, true, null, true);
        }

        /// <summary>ブックマークファイルを削除してリセット</summary>
        public void ResetBookmarks()
        {
            if (_document == null) return;
            // Deletes the bookmark file instead of saving an empty one. No BookmarksChanged event
            // is raised here.
            _bookmarks.Clear();
            try
            {
                string bPath = GetBookmarkFilePath();
                if (System.IO.File.Exists(bPath)) System.IO.File.Delete(bPath);
            }
            catch { }
            Invalidate();
        }

        // ---------------------------------------------------------------
        // ファイル別ブックマーク保存/復元
        // ---------------------------------------------------------------
        private string GetBookmarkFilePath()
        {
            // Creates the folder on every call. The file name is the first 16 hex characters (64
            // bits) of the SHA-256 hash of the path's UTF-8 bytes. The same path string always
            // maps to the same file, while a differently spelled path to the same file maps
            // elsewhere.
            string dir = AppPaths.BookmarksDir;
            Directory.CreateDirectory(dir);
            byte[] hash = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(_document!.FilePath));
            string keyHash = Convert.ToHexString(hash)[..16];
            return Path.Combine(dir, keyHash + ".bookmarks.json");
        }

        // ---------------------------------------------------------------
        // セッション保存／復元（番地ブックマークと並列）
        // ---------------------------------------------------------------
        private string GetSessionFilePath()
        {
            // Uses the same naming scheme as GetBookmarkFilePath, with a different folder and
            // suffix, so a file's bookmarks and session never overwrite each other.
            string dir = AppPaths.SessionsDir;
            Directory.CreateDirectory(dir);
            byte[] hash = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(_document!.FilePath));
            string keyHash = Convert.ToHexString(hash)[..16];
            return Path.Combine(dir, keyHash + ".session.json");
        }

        public void SaveSession(string? searchText = null, string? encodingName = null)
        {
            if (_document == null) return;
            var sw = Stopwatch.StartNew();
            try
            {
                // These property names become the JSON keys that LoadSession reads back: FileSize,
                // ScrollOffset, ApproxLine, SearchText and EncodingName. Timestamp is written but
                // never read.
                var session = new
                {
                    FilePath = _document.FilePath,
                    FileSize = _document.FileSize,
                    ScrollOffset = _firstVisibleOffset,
                    ApproxLine = _approxFirstVisibleLine,
                    SearchText = searchText ?? string.Empty,
                    EncodingName = encodingName ?? _document.Encoding.WebName,
                    Timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                };
                string json = JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true });
                string path = GetSessionFilePath();
                // Overwrites any earlier session for this file.
                File.WriteAllText(path, json);
                LargeFileViewer.Diagnostics.GalvomexLog.Info(LargeFileViewer.Diagnostics.GalvomexLogCategory.Session, "Session saved",
                    LargeFileViewer.Diagnostics.LogField.PrivatePath("path", _document.FilePath),
                    LargeFileViewer.Diagnostics.LogField.PrivatePath("sessionPath", path),
                    LargeFileViewer.Diagnostics.LogField.Safe("fileSize", _document.FileSize),
                    LargeFileViewer.Diagnostics.LogField.Safe("scrollOffset", _firstVisibleOffset),
                    LargeFileViewer.Diagnostics.LogField.Safe("approxLine", _approxFirstVisibleLine),
                    LargeFileViewer.Diagnostics.LogField.Safe("encoding", encodingName ?? _document.Encoding.WebName),
                    LargeFileViewer.Diagnostics.LogField.TextDigest("searchText", searchText),
                    LargeFileViewer.Diagnostics.LogField.Safe("elapsedMs", Math.Round(sw.Elapsed.TotalMilliseconds, 3)));
            }
            catch (Exception ex)
            {
                // Save errors are only logged. The caller never sees an exception.
                LargeFileViewer.Diagnostics.GalvomexLog.Exception(LargeFileViewer.Diagnostics.GalvomexLogCategory.Session, ex, "Session save failed",
                    LargeFileViewer.Diagnostics.LogField.PrivatePath("path", _document.FilePath),
                    LargeFileViewer.Diagnostics.LogField.Safe("elapsedMs", Math.Round(sw.Elapsed.TotalMilliseconds, 3)));
            }
        }

        /// <summary>
        /// Returns true once the file has been parsed, even when the position was not restored.
        /// Returns false when there is no document, no session file, or a read or parse error. Both
        /// out values start as null.
        /// </summary>
        public bool LoadSession(out string? searchText, out string? encodingName)
        {
            searchText = null;
            encodingName = null;
            if (_document == null) return false;

            string path = GetSessionFilePath();
            if (!System.IO.File.Exists(path))
            {
                LargeFileViewer.Diagnostics.GalvomexLog.Debug(LargeFileViewer.Diagnostics.GalvomexLogCategory.Session, "Session file not found",
                    LargeFileViewer.Diagnostics.LogField.PrivatePath("path", _document.FilePath),
                    LargeFileViewer.Diagnostics.LogField.PrivatePath("sessionPath", path));
                return false;
            }

            var sw = Stopwatch.StartNew();
            try
            {
                string json = File.ReadAllText(path);
                var session = JsonDocument.Parse(json);
                var root = session.RootElement;

                // A missing FileSize reads as 0.
                long savedSize = root.TryGetProperty("FileSize", out var sizeEl) ? sizeEl.GetInt64() : 0;

                // The size change is taken relative to the saved size, and Math.Max keeps the
                // divisor at least 1. Saved 1,000,000 against current 1,040,000 gives 0.04, so the
                // position is used. Current 1,060,000 gives 0.06, so the position is skipped but
                // search text and encoding are still returned.
                double sizeDiffRatio = (double)Math.Abs(_document.FileSize - savedSize) / Math.Max(1, savedSize);
                bool positionValid = sizeDiffRatio < 0.05;

                bool positionRestored = false;
                if (positionValid && root.TryGetProperty("ScrollOffset", out var offsetElement))
                {
                    long restoredOffset = offsetElement.GetInt64();
                    long restoredLine = root.TryGetProperty("ApproxLine", out var lineElement) ? lineElement.GetInt64() : 0;
                    // Accepts offsets from 0 up to and including FileSize.
                    if (restoredOffset >= 0 && restoredOffset <= _document.FileSize)
                    {
                        // 即時表示：保存された大まかなバイトオフセット位置を即描画する。
                        // 厳密な行番号（ApproxLine）は UI を固めないよう、スクロールバーヒントにだけ渡す。
                        long restoreScrollHint = Math.Max(0, restoredLine);
                        ScrollToFileOffset(restoredOffset, true, restoreScrollHint, true, true, null, true);
                        positionRestored = true;

                        // 厳密な行番号はバックグラウンドで算出する。
                        // 完了時にドキュメントや表示位置が変わっていれば結果は反映しない。
                        var capturedDoc = _document;
                        // Reads the offset after the scroll, so the comparison later uses the
                        // position the view actually reached, which may differ from
                        // restoredOffset.
                        var capturedOffset = _firstVisibleOffset;
                        Task.Run(() =>
                        {
                            try
                            {
                                // The line anchor is registered in the document even if the UI
                                // result below is thrown away.
                                long exact = capturedDoc.CountLinesTo(capturedOffset);
                                capturedDoc.RegisterLineAnchor(exact, capturedOffset);
                                // BeginInvoke needs a window handle, so without one the exact line
                                // is not applied to the view.
                                if (IsHandleCreated)
                                {
                                    BeginInvoke(new Action(() =>
                                    {
                                        // Runs on the UI thread. A different document, or a scroll
                                        // since capture, makes the result stale, so it is dropped.
                                        if (ReferenceEquals(_document, capturedDoc) &&
                                            _firstVisibleOffset == capturedOffset)
                                        {
                                            _approxFirstVisibleLine = exact;
                                            MarkViewportDirty();
                                            UpdateScrollBars();
                                            Invalidate();
                                        }
                                    }));
                                }
                            }
                            catch
                            {
                                // 厳密化に失敗しても、保存された即時表示位置はそのまま維持する。
                            }
                        });
                    }
                }

                // Search text and encoding are read whether or not the position was restored.
                if (root.TryGetProperty("SearchText", out var searchProp)) searchText = searchProp.GetString();
                if (root.TryGetProperty("EncodingName", out var encProp)) encodingName = encProp.GetString();

                LargeFileViewer.Diagnostics.GalvomexLog.Info(LargeFileViewer.Diagnostics.GalvomexLogCategory.Session, "Session loaded",
                    LargeFileViewer.Diagnostics.LogField.PrivatePath("path", _document.FilePath),
                    LargeFileViewer.Diagnostics.LogField.PrivatePath("sessionPath", path),
                    LargeFileViewer.Diagnostics.LogField.Safe("savedSize", savedSize),
                    LargeFileViewer.Diagnostics.LogField.Safe("currentSize", _document.FileSize),
                    LargeFileViewer.Diagnostics.LogField.Safe("sizeDiff", Math.Round(sizeDiffRatio, 6)),
                    LargeFileViewer.Diagnostics.LogField.Safe("positionValid", positionValid),
                    LargeFileViewer.Diagnostics.LogField.Safe("positionRestored", positionRestored),
                    LargeFileViewer.Diagnostics.LogField.Safe("firstOffset", _firstVisibleOffset),
                    LargeFileViewer.Diagnostics.LogField.Safe("approxLine", _approxFirstVisibleLine),
                    LargeFileViewer.Diagnostics.LogField.Safe("encoding", encodingName),
                    LargeFileViewer.Diagnostics.LogField.TextDigest("searchText", searchText),
                    LargeFileViewer.Diagnostics.LogField.Safe("elapsedMs", Math.Round(sw.Elapsed.TotalMilliseconds, 3)));

                return true;
            }
            catch (Exception ex)
            {
                LargeFileViewer.Diagnostics.GalvomexLog.Exception(LargeFileViewer.Diagnostics.GalvomexLogCategory.Session, ex, "Session load failed",
                    LargeFileViewer.Diagnostics.LogField.PrivatePath("path", _document.FilePath),
                    LargeFileViewer.Diagnostics.LogField.PrivatePath("sessionPath", path),
                    LargeFileViewer.Diagnostics.LogField.Safe("elapsedMs", Math.Round(sw.Elapsed.TotalMilliseconds, 3)));
                // Failures are logged and reported as false rather than thrown.
                return false;
            }
        }

        // ---------------------------------------------------------------
        // ファイル別ハイライト保存／復元
        // ---------------------------------------------------------------
        private string GetFileHighlightFilePath()
        {
            // Shares the sessions folder with the session file and is told apart by the
            // ".filehighlight.json" suffix.
            string dir = AppPaths.SessionsDir;
            Directory.CreateDirectory(dir);
            byte[] hash = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(_document!.FilePath));
            string keyHash = Convert.ToHexString(hash)[..16];
            return Path.Combine(dir, keyHash + ".filehighlight.json");
        }

        /// <summary>ファイル別ハイライトルールを JSON で保存する</summary>
        public void SaveFileHighlightRules(List<SavedHighlightRule> rules)
        {
            // Any write or serialization error is ignored.
            if (_document == null) return;
            try
            {
                string json = JsonSerializer.Serialize(rules, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(GetFileHighlightFilePath(), json);
            }
            catch { }
        }

        /// <summary>ファイル別ハイライトルールを読み込む</summary>
        public List<SavedHighlightRule> LoadFileHighlightRules()
        {
            // Never returns null: an empty list stands for no document, no file, unreadable JSON
            // or a JSON null.
            if (_document == null) return new List<SavedHighlightRule>();
            try
            {
                string path = GetFileHighlightFilePath();
                if (!File.Exists(path)) return new List<SavedHighlightRule>();
                string json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<List<SavedHighlightRule>>(json) ?? new List<SavedHighlightRule>();
            }
            catch { }
            return new List<SavedHighlightRule>();
        }

        private void SaveBookmarks()
        {
            if (_document == null) return;
            try
            {
                // The current file size is repeated in every entry as SavedFileSize. LoadBookmarks
                // reads it from the first entry only.
                var data = new
                {
                    FilePath = _document.FilePath,
                    Entries = _bookmarks.Values
                        .OrderBy(e => e.Offset)
                        .Select(e => new { e.Offset, e.LineHint, e.Preview, e.Comment, SavedFileSize = _document.FileSize })
                };
                // With no bookmarks, Entries is an empty array, and LoadBookmarks stops early on
                // such a file.
                string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(GetBookmarkFilePath(), json);
            }
            catch { }
        }

        /// <summary>
        /// Merges into _bookmarks without clearing it. A loaded entry replaces an existing bookmark
        /// with the same offset.
        /// </summary>
        private void LoadBookmarks()
        {
            if (_document == null) return;
            string path = GetBookmarkFilePath();
            if (!File.Exists(path)) return;
            try
            {
                string json = File.ReadAllText(path);
                var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("Entries", out var entries)) return;
                // Offset, LineHint, Preview and SavedFileSize are required, so a missing key
                // throws. The list is built in full before anything is added, so such a file adds
                // no bookmarks at all. Comment is optional and defaults to empty.
                var loaded = entries.EnumerateArray().Select(e =>
                    (Offset: e.GetProperty("Offset").GetInt64(),
                     LineHint: e.GetProperty("LineHint").GetInt64(),
                     Preview: e.GetProperty("Preview").GetString() ?? string.Empty,
                     Comment: e.TryGetProperty("Comment", out var comment) ? comment.GetString() ?? "" : "",
                     SavedFileSize: e.GetProperty("SavedFileSize").GetInt64())).ToList();
                if (loaded.Count == 0) return;

                // ファイルサイズが5%以上変わっていたら警告
                long savedSize = loaded[0].SavedFileSize;
                long curSize = _document.FileSize;
                // Uses the same relative measure as LoadSession, but warns at 0.05 or more. Saved
                // 2,000,000 against current 2,100,000 gives exactly 0.05, which triggers the
                // prompt.
                double diff = (double)Math.Abs(curSize - savedSize) / Math.Max(1, savedSize);
                // With ShowBookmarkSizeWarning off, the entries load with no prompt.
                if (diff >= 0.05 && ShowBookmarkSizeWarning)
                {
                    var result = MessageBox.Show(
                        Lang.T("Bookmark.SizeChangedMsg", $"{savedSize:N0}", $"{curSize:N0}"),
                        Lang.T("Bookmark.SizeChangedTitle"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Answering No loads nothing from the file.
                    if (result == DialogResult.No) return;
                }

                // Keeps offsets in 0..curSize, excluding curSize itself. Entries beyond the end of
                // a shrunk file are dropped.
                foreach (var (Offset, LineHint, Preview, Comment, _) in loaded)
                    if (Offset >= 0 && Offset < curSize)
                        _bookmarks[Offset] = new BookmarkEntry(Offset, LineHint, Preview, Comment);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // ユーティリティ
        // ---------------------------------------------------------------
        /// <summary>指定行が選択範囲内かどうかを返す</summary>
        private bool IsLineInSelection(long lineNumber)
        {
            if (_selectionStartLine == null || _selectionEndLine == null) return false;
            long lo = Math.Min(_selectionStartLine.Value, _selectionEndLine.Value);
            long hi = Math.Max(_selectionStartLine.Value, _selectionEndLine.Value);
            return lineNumber >= lo && lineNumber <= hi;
        }

        /// <summary>選択範囲のテキストを行番号なしで返す</summary>
        public string GetSelectedText()
        {
            // Matches the line-number-free selection that CopyTransformed uses.
            return GetSelectedText(withLineNumbers: false);
        }

        /// <summary>現在行（カーソル位置行）のテキストを返す</summary>
        public string GetCurrentLineText()
        {
            if (_document == null) return string.Empty;
            // Prefers the selection start and falls back to the first visible line. Any exception
            // from reading the line, for example an out-of-range number, gives an empty string.
            long line = _selectionStartLine ?? _approxFirstVisibleLine;
            try { return _document.GetLineText(line); } catch { return string.Empty; }
        }
    }
}
