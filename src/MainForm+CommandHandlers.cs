/*
 * Handles three main-window commands: a backward keyword scan through a file, a dialog that resets
 * per-file session state, and opening a file, including compressed ones. ScanBackwardWithOpts
 * walks from an end offset toward the file start in 8 MB chunks, splits each chunk into lines, and
 * tests them last-first with MatchLineWithOpts, reporting progress through the BackgroundWorker.
 * ResetSessionDialog collects checkbox choices in a modal form and then applies each checked reset
 * to the text view, document, highlight manager and settings. OpenFile leaves HEX edit mode,
 * routes archives either to the HEX view or to extraction into a temp file, detects the encoding
 * from a sample of up to 64 KB, syncs the encoding combo box, records the recent entry, and passes
 * the path and encoding to the OpenFile(string, Encoding) overload.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm : Form
{
    /// <summary>
    /// Scan backward from endOffset in 8 MB chunks and return the last line before it
    /// that matches the keyword; null when nothing matches or the worker is cancelled.
    /// </summary>
    private SearchResult? ScanBackwardWithOpts(string filePath, long endOffset, string keyword,
        SearchOptions opts, Regex? rx, CompareInfo ci, CompareOptions cmpOpts, Encoding enc,
        long fileSize, BackgroundWorker worker, long totalEstimate)
    {
        // Nothing lies before offset 0, so there is nothing to scan.
        if (endOffset <= 0) return null;

        // Clamping to the file size also covers an empty file: limit becomes 0, the loop never
        // runs, and the progress division by fileSize is never reached.
        long limit = Math.Min(endOffset, fileSize);
        // The file is opened for random access and shared for read/write so that a file another
        // process is still writing can be scanned.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.RandomAccess);

        const long chunkSize = 8L * 1024 * 1024; // 8 MB chunks
        long pos = limit;
        while (pos > 0)
        {
            // Cancellation is checked once per chunk, so a cancel takes effect within at most one
            // 8 MB read plus its line tests.
            if (worker.CancellationPending) return null;

            // Each chunk covers [readStart, pos), so the cast on the next line fits in an int
            // because the length is at most 8 MB.
            long readStart = Math.Max(0, pos - chunkSize);
            int readLen = (int)(pos - readStart);
            stream.Seek(readStart, SeekOrigin.Begin);
            var buffer = new byte[readLen];
            // Read may return fewer bytes than requested, so from here on the code uses read
            // rather than readLen as the buffer length.
            int read = stream.Read(buffer, 0, readLen);

            // Line starts inside the chunk: (index in buffer, file offset)
            var lineStarts = new List<(int index, long offset)>();
            // Offset 0 has no preceding newline, so it must be added as a line start by hand when
            // the chunk reaches the file start.
            if (readStart == 0) lineStarts.Add((0, 0));

            var span = new ReadOnlySpan<byte>(buffer, 0, read);
            int scanStart = 0;
            while (scanStart < read)
            {
                int idx = span.Slice(scanStart).IndexOfAny((byte)'\n', (byte)'\r');
                if (idx < 0) break;
                int at = scanStart + idx;
                // A CR that is followed by an LF inside this buffer is skipped so that a CRLF pair
                // gives one boundary, placed after the LF. A lone CR or a lone LF each counts as a
                // boundary.
                if (buffer[at] == (byte)'\r' && at + 1 < read && buffer[at + 1] == (byte)'\n')
                {
                    scanStart = at + 1; // CRLF: the LF marks the line boundary
                    continue;
                }
                // A newline at the very last byte before limit would start a line at limit itself,
                // which is outside the search range, so it is not recorded. For example, with
                // limit 100 and an LF at offset 99, nextStart is 100 and is dropped.
                long nextStart = readStart + at + 1;
                if (nextStart < limit)
                    lineStarts.Add((at + 1, nextStart));
                scanStart = at + 1;
            }

            // Lines are tested from the highest offset downward, so the first match is the nearest
            // one before endOffset.
            for (int i = lineStarts.Count - 1; i >= 0; i--)
            {
                var (start, offset) = lineStarts[i];
                // The end is the byte before the next line start, i.e. the newline itself is
                // excluded; the last line in the chunk runs to the end of the read bytes, less a
                // trailing LF, and is cut at the chunk's upper edge only when longer than a chunk.
                int end = i + 1 < lineStarts.Count ? lineStarts[i + 1].index - 1 : read;
                if (i + 1 >= lineStarts.Count && end > start && buffer[end - 1] == (byte)'\n') end--;
                // Empty lines, such as two consecutive newlines, are never matched.
                if (end <= start) continue;

                int textEnd = end;
                if (buffer[textEnd - 1] == (byte)'\r') textEnd--;
                var text = enc.GetString(buffer, start, textEnd - start);
                // MatchLineWithOpts decides the match using the passed regex, compare info and
                // options. Only its flag and start position are used here.
                var (matched, matchStart) = MatchLineWithOpts(text, keyword, opts, rx, ci, cmpOpts);
                if (matched)
                {
                    // The line number is worked out only once a match is found, by counting
                    // newlines from the file start to the matched line's offset.
                    long lineNum = CountNewlinesBetween(stream, 0, offset);
                    return new SearchResult(lineNum, matchStart, text, offset);
                }
            }

            // The next chunk ends at this chunk's first line start, so the partial line at the start
            // of this chunk is read whole in the next chunk (at the cost of rereading); a chunk with
            // no usable line start makes the next chunk end where this one began.
            pos = lineStarts.Count > 0 && lineStarts[0].offset > readStart && lineStarts[0].offset < pos
                ? lineStarts[0].offset
                : readStart;
            // Progress is the share of the file behind pos, capped at 99. For example, with
            // fileSize 1000 MB and pos 800 MB it reports 20.
            if (totalEstimate > 0)
                worker.ReportProgress((int)Math.Min(99, (fileSize - pos) * 100 / fileSize), $"{(fileSize - pos) / 1024 / 1024:N0} MB スキャン済み");
        }

        // Reached when the whole range down to offset 0 has been tested without a match.
        return null;
    }

    /// <summary>
    /// Show the reset-session dialog and (if confirmed) clear selected session state:
    /// search, encoding, bookmarks, per-file highlight rules, and recent-files history.
    /// </summary>
    private void ResetSessionDialog()
    {
        // Without an open document there is no file-specific state to reset, so the dialog is not
        // shown.
        if (_document == null) return; // no open file → no per-file state to clear

        var fileName = Path.GetFileName(_document.FilePath);
        // This is the scale relative to 96 DPI. At 144 DPI it is 1.5, which makes descMaxW 840
        // pixels.
        float sdpiR = this.DeviceDpi / 96f;
        int descMaxW = (int)Math.Round(560f * sdpiR);

        // The form auto-sizes to its single-column layout. The MinimumSize values set below keep
        // it from shrinking narrower than its longest checkbox text.
        using var dlg = new Form
        {
            Text                = Lang.T("ResetSession.Title"),
            FormBorderStyle     = FormBorderStyle.FixedDialog,
            StartPosition       = FormStartPosition.CenterParent,
            MinimizeBox         = false,
            MaximizeBox         = false,
            AutoScaleMode       = AutoScaleMode.Font,
            AutoScaleDimensions = new SizeF(7f, 15f),
            AutoSize            = true,
            AutoSizeMode        = AutoSizeMode.GrowAndShrink,
            Padding             = new Padding(12),
        };

        var layout = new TableLayoutPanel
        {
            Dock       = DockStyle.Fill,
            AutoSize   = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount   = 7,
            Padding    = Padding.Empty,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (int r = 0; r < 7; r++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var descLabel = new Label
        {
            Text        = Lang.T("ResetSession.Desc", fileName),
            AutoSize    = true,
            Dock        = DockStyle.Top,
            MaximumSize = new Size(descMaxW, 0),
            Margin      = new Padding(0, 0, 0, 4),
        };

        var chkScroll = new CheckBox
        {
            Text       = Lang.T("ResetSession.ChkScroll"),
            AutoSize   = true,
            Checked    = true,
            Margin     = new Padding(8, 2, 0, 2),
            MaximumSize = new Size(descMaxW, 0),
        };
        var chkEncoding = new CheckBox
        {
            Text       = Lang.T("ResetSession.ChkEncoding"),
            AutoSize   = true,
            Checked    = true,
            Margin     = new Padding(8, 2, 0, 2),
            MaximumSize = new Size(descMaxW, 0),
        };
        var chkBookmarks = new CheckBox
        {
            Text       = Lang.T("ResetSession.ChkBookmarks"),
            AutoSize   = true,
            Checked    = true,
            Margin     = new Padding(8, 2, 0, 2),
            MaximumSize = new Size(descMaxW, 0),
        };
        var chkFileHighlight = new CheckBox
        {
            Text       = Lang.T("ResetSession.ChkFileHighlight"),
            AutoSize   = true,
            Checked    = true,
            Margin     = new Padding(8, 2, 0, 2),
            MaximumSize = new Size(descMaxW, 0),
        };
        // History is the only option left unchecked by default. When checked, it removes the
        // current file from the recent list, which persists beyond this session.
        var chkHistory = new CheckBox
        {
            Text       = Lang.T("ResetSession.ChkHistory"),
            AutoSize   = true,
            Checked    = false,
            Margin     = new Padding(8, 2, 0, 8),
            MaximumSize = new Size(descMaxW, 0),
        };

        // 各チェックボックスの自然幅から最大を用いてダイアログ幅を確定（テキストがクリップされないよう）
        int indentPx = (int)Math.Round(28f * sdpiR);
        // The widest measured checkbox label, plus space for the check glyph and a margin, sets
        // the width so that no label is clipped.
        int maxCheckTextW = new[]
        {
            TextRenderer.MeasureText(chkScroll.Text, chkScroll.Font).Width,
            TextRenderer.MeasureText(chkEncoding.Text, chkEncoding.Font).Width,
            TextRenderer.MeasureText(chkBookmarks.Text, chkBookmarks.Font).Width,
            TextRenderer.MeasureText(chkFileHighlight.Text, chkFileHighlight.Font).Width,
            TextRenderer.MeasureText(chkHistory.Text, chkHistory.Font).Width,
        }.Max() + indentPx + 8;
        // The layout's minimum is capped at descMaxW so that a very long translation wraps rather
        // than widening the dialog without bound.
        layout.MinimumSize = new Size(Math.Min(maxCheckTextW, descMaxW), 0);
        // The dialog is at least 400 logical pixels wide, scaled by DPI, even when all labels are
        // short.
        int sessionMinW = Math.Max(maxCheckTextW + dlg.Padding.Horizontal + 24,
                                   (int)Math.Round(400f * sdpiR));
        dlg.MinimumSize = new Size(sessionMinW, 0);

        var btnReset = new Button { Text = Lang.T("ResetSession.BtnReset"), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        // テキスト長に合わせて自動調整し、下限値で最小幅を確保（DPI 追従）
        DialogLayoutHelper.ConfigureButton(dlg, btnReset, DialogLayoutHelper.WideButtonWidth);
        DialogLayoutHelper.ConfigureButton(dlg, btnCancel, DialogLayoutHelper.StandardButtonWidth);

        // ResetSession も破壊的操作なので 警告色（赤）で Reset 側を強調する。
        btnReset.BackColor = Color.FromArgb(220, 53, 69);
        btnReset.ForeColor = Color.White;
        btnReset.FlatStyle = FlatStyle.Flat;
        var buttonRow = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            AutoSize      = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents  = false,
        };
        // With RightToLeft flow, the first control added sits at the right edge, so Cancel ends up
        // rightmost with Reset to its left.
        buttonRow.Controls.Add(btnCancel);
        buttonRow.Controls.Add(btnReset);

        layout.Controls.Add(descLabel, 0, 0);
        layout.Controls.Add(chkScroll, 0, 1);
        layout.Controls.Add(chkEncoding, 0, 2);
        layout.Controls.Add(chkBookmarks, 0, 3);
        layout.Controls.Add(chkFileHighlight, 0, 4);
        layout.Controls.Add(chkHistory, 0, 5);
        layout.Controls.Add(buttonRow, 0, 6);

        dlg.Controls.Add(layout);
        dlg.AcceptButton = btnReset;
        dlg.CancelButton = btnCancel;

        // Closing or cancelling the dialog leaves every piece of state as it was.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        bool any = false;
        // スクロール位置 + エンコード: 既存の ResetSession() を流用
        if (chkScroll.Checked || chkEncoding.Checked)
        {
            // Scroll and encoding share this one ResetSession call, so checking either one also
            // clears the search box.
            _textView.ResetSession();
            _searchTextBox.Text = "";
            any = true;
        }
        // エンコードも戻す場合は自動検出をやり直して反映
        if (chkEncoding.Checked && _document != null)
        {
            // Encoding is re-detected the same way OpenFile does it, from up to the first 64 KB.
            // Any exception in this block is swallowed, which leaves whichever steps had already
            // run in effect.
            try
            {
                var buf = new byte[65536];
                using var s = new FileStream(_document.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                int n = s.Read(buf, 0, buf.Length);
                var (enc, _) = EncodingHelper.DetectEncoding(buf[..n]);
                // The steps run in order: reopen with the detected encoding, rebind both views,
                // jump to the top, refresh status, then restart the exact line count for the
                // reopened document.
                _document.Reopen(enc);
                _textView.Document = _document;
                _hexView.TextEncoding = _document.Encoding;
                _textView.ScrollToFileOffset(0, true, 0, true, true, null, true);
                UpdateAllStatus();
                _document.StartExactLineCount();
                // The match is made by code page plus preamble length. If nothing matches,
                // FindIndex returns -1, which clears the combo box selection.
                _encodingComboBox.SelectedIndex = _encodingComboBox.Items.Cast<EncodingItem>().ToList()
                    .FindIndex(i => i.Encoding.CodePage == enc.CodePage && i.Encoding.GetPreamble().Length == enc.GetPreamble().Length);
            }
            catch { /* best-effort */ }
        }
        if (chkBookmarks.Checked) { _textView.ResetBookmarks(); any = true; }
        if (chkFileHighlight.Checked)
        {
            // An empty list is stored and handed to the text view, and the manager's file rules
            // are cleared, so all three hold the same empty rule set.
            _fileHighlightRules = new List<SavedHighlightRule>();
            _textView.SaveFileHighlightRules(_fileHighlightRules);
            _highlightManager.ClearFileRules();
            any = true;
        }
        // 最近使用したファイル履歴の削除（現在開いているファイルのみ）
        if (chkHistory.Checked && _document != null)
        {
            // Only the current file's entry is removed. The settings are saved at once and the
            // menu is rebuilt so that it shows the change immediately.
            _settings.RemoveRecentEntry(_document.FilePath);
            _settings.Save();
            UpdateRecentFilesMenu(_recentFilesMenu);
            any = true;
        }
        // Status is refreshed once after all chosen resets, and only if at least one of them ran.
        if (any) UpdateAllStatus();
    }

    /// <summary>Open dialog: show a file picker then open the chosen file.</summary>
    private void OpenFile()
    {
        // The first filter, All Files, is the one selected when the dialog opens. The other two
        // narrow the list to text and log files, or to the compressed types that the overload can
        // extract.
        using var dlg = new OpenFileDialog
        {
            Title = Lang.T("FileDialog.OpenTitle"),
            Filter = "All Files (*.*)|*.*|Text / Log (*.txt;*.log;*.csv)|*.txt;*.log;*.csv|Compressed (*.gz;*.tgz;*.zip)|*.gz;*.tgz;*.zip",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        // All real work, including decompression, happens in the overload.
        OpenFile(dlg.FileName);
    }

    /// <summary>Open a file, first extracting compressed files to a temporary file.</summary>
    private async void OpenFile(string filePath, string? overrideDisplayName = null, bool addToRecent = true)
    {
        // If leaving HEX edit mode is refused or fails, the open is abandoned before any state is
        // touched.
        if (!await ConfirmAndLeaveHexEditModeAsync()) return; // HEX 編集モードから離脱失敗 → ファイルを開かない

        GalvomexLog.Info(GalvomexLogCategory.FileOpen, "File open requested",
            LogField.PrivatePath("path", filePath),
            LogField.Safe("extension", Path.GetExtension(filePath)));
        // Any temp file from a previously opened archive is cleaned up before a new one may be
        // created.
        CleanupTempFile();
        // Kept so that a failed or cancelled extraction can put back the open document's names.
        var (oldDisplayName, oldDisplayPath) = (_displayName, _textView.DisplayFilePath);
        // Names are cleared up front. A plain file then opens with no display override unless
        // overrideDisplayName is given.
        _displayName = null;
        _textView.DisplayFilePath = null;
        var sourcePath = filePath;

        // Decide what to do with a compressed file (.gz / .tgz / .zip)
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // This first check only decides the route (ask, HEX, or extract). The extraction itself
        // happens in the second check below.
        if (ext is ".gz" or ".tgz" or ".zip")
        {
            var action = _settings.CompressedFileAction;
            if (action == CompressedFileAction.AskEveryTime)
            {
                // Yes means extract, No means open the archive bytes in HEX, and Cancel stops the
                // open.
                var result = MessageBox.Show(
                    Lang.T("FileDialog.CompressedMsg"),
                    Lang.T("FileDialog.CompressedTitle"),
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);

                if (result == DialogResult.Cancel)
                    return; // cancel open

                if (result == DialogResult.No)
                {
                    // Open as binary HEX directly - skip decompression
                    GalvomexLog.Info(GalvomexLogCategory.FileOpen, "File open routed to HEX", LogField.PrivatePath("path", filePath), LogField.Safe("reason", "compressed-user-choice"));
                    // The HEX route skips encoding detection and overrideDisplayName. The recent
                    // list still records the archive path.
                    OpenFileAsHex(filePath, null);  // compressed file itself, never display-deciphered
                    if (addToRecent)
                    {
                        _settings.AddRecentFile(sourcePath);
                        UpdateRecentFilesMenu();
                    }
                    return;
                }
                // result == Yes → fall through to decompress
            }
            else if (action == CompressedFileAction.OpenAsBinary)
            {
                GalvomexLog.Info(GalvomexLogCategory.FileOpen, "File open routed to HEX", LogField.PrivatePath("path", filePath), LogField.Safe("reason", "compressed-setting"));
                OpenFileAsHex(filePath, null);  // compressed file itself, never display-deciphered
                if (addToRecent)
                {
                    _settings.AddRecentFile(sourcePath);
                    UpdateRecentFilesMenu();
                }
                return;
            }
            // else: CompressedFileAction.Decompress → fall through
        }

        if (ext is ".gz" or ".tgz" or ".zip")
        {
            var archiveName = Path.GetFileName(filePath);
            string? temp;
            // For a zip, the display name shows "archive (entry)" when the helper reports an entry
            // name, and just the archive name otherwise.
            if (ext == ".zip")
            {
                var (t, innerName) = ExtractZipEntryToTemp(filePath);
                temp = t;
                if (innerName != null)
                {
                    _displayName = archiveName + " (" + Path.GetFileName(innerName) + ")";
                    _textView.DisplayFilePath = sourcePath + " (" + innerName + ")";
                }
                else
                {
                    _displayName = _textView.DisplayFilePath = archiveName;
                }
            }
            else if (ext == ".tgz")
            {
                var (t, innerName) = ExtractTarGzEntryToTemp(filePath);
                temp = t;
                if (innerName != null)
                {
                    _displayName = archiveName + " (" + Path.GetFileName(innerName) + ")";
                    _textView.DisplayFilePath = sourcePath + " (" + innerName + ")";
                }
                else
                {
                    _displayName = _textView.DisplayFilePath = archiveName;
                }
            }
            else
            {
                // .gz: check if it's a tar.gz by peeking at the inner extension
                var innerName = Path.GetFileNameWithoutExtension(filePath);
                var isTarGz   = Path.GetExtension(innerName).Equals(".tar", StringComparison.OrdinalIgnoreCase);
                if (isTarGz)
                {
                    var (t, innerNameEntry) = ExtractTarGzEntryToTemp(filePath);
                    temp = t;
                    if (innerNameEntry != null)
                    {
                        _displayName = archiveName + " (" + Path.GetFileName(innerNameEntry) + ")";
                        _textView.DisplayFilePath = sourcePath + " (" + innerNameEntry + ")";
                    }
                    else
                    {
                        _displayName = _textView.DisplayFilePath = archiveName;
                    }
                }
                else
                {
                    temp = DecompressGzToTemp(filePath);
                    _displayName = archiveName;
                    _textView.DisplayFilePath = sourcePath;
                }
            }
            // When extraction yields no file, the previous names are put back and nothing is
            // opened. The recent list is left unchanged.
            if (temp == null)
            {
                (_displayName, _textView.DisplayFilePath) = (oldDisplayName, oldDisplayPath);
                GalvomexLog.Warn(GalvomexLogCategory.FileOpen, "Archive extraction produced no file", LogField.PrivatePath("path", sourcePath), LogField.Safe("extension", ext));
                return;
            }
            // From here on filePath names the extracted temp copy, while sourcePath keeps the
            // archive path for logging and the recent list.
            _tempFilePath = temp;
            filePath = temp;
        }
        // Detect encoding from a sample, falling back to UTF-8 on error
        var encoding = Encoding.UTF8;
        int sampleBytes = 0;
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            int toRead = 65536;
            byte[] sample = new byte[toRead];
            int read = fs.Read(sample, 0, toRead);
            sampleBytes = read;
            // The sample is trimmed to the bytes actually read, so short files are not padded with
            // zeros. An empty file gives an empty sample.
            sample = sample[..read];
            var (enc, fbk) = EncodingHelper.DetectEncoding(sample);
            encoding = enc;
            _encodingFallback = fbk;
        }
        catch (Exception ex)
        {
            encoding = new UTF8Encoding(false, throwOnInvalidBytes: false);
            _encodingFallback = false;
            GalvomexLog.Warn(GalvomexLogCategory.Encoding, "Encoding detection failed; using UTF-8 fallback",
                LogField.PrivatePath("path", filePath),
                LogField.Safe("exceptionType", ex.GetType().FullName),
                LogField.Safe("hresult", ex.HResult),
                LogField.Private("exceptionMessage", ex.Message));
        }

        GalvomexLog.Info(GalvomexLogCategory.Encoding, "Encoding detected",
            LogField.PrivatePath("path", filePath),
            LogField.PrivatePath("sourcePath", sourcePath),
            LogField.Safe("encoding", encoding.WebName),
            LogField.Safe("codePage", encoding.CodePage),
            LogField.Safe("fallback", _encodingFallback),
            LogField.Safe("sampleBytes", sampleBytes),
            LogField.Safe("compressed", !string.Equals(filePath, sourcePath, StringComparison.OrdinalIgnoreCase)));
        // Sync combo box selection (robust match by CodePage + preamble length)
        _suppressEncodingMacroRecord = true;
        try
        {
            for (int i = 0; i < _encodingComboBox.Items.Count; i++)
            {
                // Matching on preamble length as well as code page tells UTF-8 with a BOM
                // (preamble 3) apart from UTF-8 without one (preamble 0), since both use code page
                // 65001.
                if (_encodingComboBox.Items[i] is EncodingItem item
                    && item.Encoding.CodePage == encoding.CodePage
                    && item.Encoding.GetPreamble().Length == encoding.GetPreamble().Length)
                {
                    _encodingComboBox.SelectedIndex = i;
                    break;
                }
            }
        }
        finally { _suppressEncodingMacroRecord = false; }

        // The source path is recorded, not the temp path, so reopening from the recent menu
        // extracts the archive again.
        if (addToRecent)
        {
            _settings.AddRecentFile(sourcePath);
            UpdateRecentFilesMenu();
        }

        // A caller-supplied name replaces both the list name and the path shown in the view,
        // including any archive-derived names set above.
        if (overrideDisplayName != null)
        {
            _displayName = overrideDisplayName;
            _textView.DisplayFilePath = overrideDisplayName;
        }

        // The overload receives the temp path for archives, and the encoding found by detection or
        // the UTF-8 fallback.
        OpenFile(filePath, encoding);
    }
}
