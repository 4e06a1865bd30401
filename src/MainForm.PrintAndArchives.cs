/*
 * Prints and previews the open document page by page, and unpacks .gz, .zip and .tar.gz files into
 * temporary files for viewing. PrintPageHandler runs once per PrintPage event. It keeps its
 * position in the fields _printCurrentPage, _printCurrentOffset, _printCurrentLine and
 * _printPageOffsetCache, so each call continues where the previous one stopped. PrintFile and
 * PrintPreviewFile copy the text view's selection into _printSettings before building a print
 * document. The archive helpers report failures in a message box and return null. When an archive
 * holds several candidate files, they ask ShowEntryPicker which one to use. OpenFileAsHex switches
 * the window to the hex view and keeps a text document attached to the text and filter views.
 */
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Formats.Tar;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace LargeFileViewer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Lays out one printed page from the shared print position, then advances that position
        /// and decides whether more pages follow. Pages before PageRangeFrom are laid out without
        /// drawing, so that offsets still move forward.
        /// </summary>
        private void PrintPageHandler(PrintPageEventArgs e, LargeFileDocument doc, PrintSettings s)
        {
            // Returns how many leading characters of text fit in maxWidth. Each call consumes at
            // least one character, so a single glyph wider than the line still moves the wrap loop
            // forward.
            static int FindWrapBreak(Graphics px, string text, Font font, StringFormat fmt, float maxWidth)
            {
                // The wrap loop only calls this with non-empty text, so the zero result here never
                // stalls it.
                if (text.Length == 0) return 0;
                // Entire text fits — no break needed
                if (px.MeasureString(text, font, 99999, fmt).Width <= maxWidth) return text.Length;
                // Binary search for max chars that fit
                int lo = 1, hi = text.Length;
                // Example with 10 px per character and maxWidth 35 on "abcdefghij": lo=1, hi=10.
                // mid=6 is 60 px, so hi=5. mid=3 is 30 px, so lo=3. mid=4 is 40 px, so hi=3. The
                // result is 3.
                while (lo < hi)
                {
                    // Rounding up keeps lo=mid from repeating the same midpoint when hi is lo+1,
                    // which would otherwise loop forever.
                    int mid = (lo + hi + 1) / 2;
                    if (px.MeasureString(text[..mid], font, 99999, fmt).Width <= maxWidth)
                        lo = mid;
                    else
                        hi = mid - 1;
                }
                return Math.Max(1, lo);
            }

            // _previewRenderAbort ends the job at once, with no drawing and no change to the
            // shared position.
            if (_previewRenderAbort)
            {
                // preview window closed: stop iteration
                e.HasMorePages = false;
                _printHasMorePages = false;
                return;
            }

            // Page numbers are 1-based, because the counter is incremented before it is used.
            _printCurrentPage++;

            // Page start offset/line cache
            if (_printUsingCache &&
                _printPageOffsetCache.TryGetValue(_printCurrentPage, out var pg))
            {
                // With the cache on, a page whose start was recorded earlier resumes from the
                // stored byte offset and line. A missing entry falls through and keeps the current
                // position.
                _printCurrentOffset = pg.Item1;
                _printCurrentLine = pg.Item2;
            }
            else if (!_printUsingCache)
            {
                // With the cache off, each page's starting offset and line is recorded under its
                // number.
                _printPageOffsetCache ??= new Dictionary<int, (long, long)>();
                _printPageOffsetCache[_printCurrentPage] = (_printCurrentOffset, _printCurrentLine);
            }

            // Pages outside PageRangeFrom..PageRangeTo are still measured so that offsets advance,
            // but nothing is drawn on them.
            bool printThisPage = _printCurrentPage >= s.PageRangeFrom && _printCurrentPage <= s.PageRangeTo;
            Graphics g = e.Graphics;

            var marginBounds = e.MarginBounds;
            var contentStyle = s.PrintFont;
            float lineHeight = contentStyle.GetHeight(g);
            // Fits as many whole lines as the margin height allows, with at least one. For
            // example, a 900-unit margin height and 15-unit lines give 60 lines.
            int linesPerPage = Math.Max(1, (int)(marginBounds.Height / lineHeight));

            // Typographic format without wrapping. It is used for measuring and for plain drawing,
            // so measured widths match what is drawn.
            using var fmtContent = new StringFormat(StringFormat.GenericTypographic)
            {
                Trimming = StringTrimming.None,
                FormatFlags = StringFormatFlags.NoWrap
            };
            // Trims with an ellipsis when text is drawn into a bounded rectangle. It is used only
            // in Ellipsis mode.
            using var fmtWrap = new StringFormat(StringFormat.GenericTypographic)
            {
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };

            bool ellipsisMode = s.LongLineMode == LongLineHandling.Ellipsis;
            bool wrapMode = s.LongLineMode == LongLineHandling.Wrap;

            // Wrap mode: continuation lines are indented by the line-number column width
            // so wrapped text aligns under the first-column content (not the line-number gutter).
            string wrapIndent = wrapMode && s.ShowLineNumbers ? new string(' ', 8) : "";
            float wrapIndentWidth = wrapMode && s.ShowLineNumbers
                ? g.MeasureString(wrapIndent, contentStyle, 99999, fmtContent).Width
                : 0f;

            // Header and footer use a font 15% smaller than the content font, in the same family.
            using var headerFooterFont = new Font(contentStyle.FontFamily, contentStyle.Size * 0.85f, FontStyle.Regular, GraphicsUnit.Point);

            // Header
            if (printThisPage && s.ShowHeader)
            {
                string header = Path.GetFileName(doc.FilePath ?? "");
                // The file name is drawn one line above the top margin, and the rule just above
                // that margin. Both lie outside the clip that is set later.
                g.DrawString(header, headerFooterFont, Brushes.Gray, marginBounds.Left, marginBounds.Top - lineHeight - 2);
                g.DrawLine(Pens.LightGray, marginBounds.Left, marginBounds.Top - 2, marginBounds.Right, marginBounds.Top - 2);
            }

            long localLine = _printCurrentLine;
            long localOffset = _printCurrentOffset;
            // Selection-only printing stops at SelectionEndLine. Otherwise there is no line limit.
            long endLine = (s.SelectionOnly && s.SelectionEndLine >= 0) ? s.SelectionEndLine : long.MaxValue;
            // Example: 60 lines per page, localLine 95, endLine 99 gives min(60, 5) = 5 lines.
            // Once localLine passes endLine, the result is 0.
            int maxLinesThisPage = endLine == long.MaxValue
                ? linesPerPage
                : (int)Math.Max(0, Math.Min(linesPerPage, endLine - localLine + 1));
            // Past the end of the selection, nothing is read and the job ends.
            if (maxLinesThisPage <= 0)
            {
                e.HasMorePages = false;
                return;
            }

            // Reads at most maxLinesThisPage lines starting at the saved byte offset. localLine is
            // passed as the line number of the first one.
            var lines = doc.ReadVisibleLines(localOffset, maxLinesThisPage, null, 0, localLine, true);
            float y = marginBounds.Top;
            bool endOfPageWithoutCompletingLines = false;
            // The clip keeps body text inside the margins. The state is saved so that the footer,
            // drawn below the bottom margin, is not clipped.
            var savedState = g.Save();
            g.SetClip(marginBounds);
            foreach (var vline in lines)
            {
                // In Wrap mode this grows to cover every row of the wrapped line.
                float thisLineH = lineHeight; // single line height; Wrap mode may span several

                if (wrapMode)
                {
                    string fullText = vline.Text ?? "";
                    string prefixStr = s.ShowLineNumbers
                        ? $"{(vline.LineNumber ?? _printCurrentLine) + 1,6}  "
                        : "";
                    float prefixWidth = prefixStr.Length > 0
                        ? g.MeasureString(prefixStr, contentStyle, 99999, fmtContent).Width
                        : 0f;
                    // The first row loses the prefix width and later rows lose the indent width.
                    // Both are floored at 1 so that FindWrapBreak always gets a positive limit.
                    float firstLineMax = Math.Max(1f, marginBounds.Width - prefixWidth);
                    float contLineMax = Math.Max(1f, marginBounds.Width - wrapIndentWidth);

                    var wraps = new List<string>();
                    if (fullText.Length == 0)
                    {
                        // An empty line still takes one row, holding only its line number when
                        // numbers are shown.
                        wraps.Add(prefixStr);
                    }
                    else
                    {
                        int pos = 0;
                        bool isFirst = true;
                        while (pos < fullText.Length)
                        {
                            float maxW = isFirst ? firstLineMax : contLineMax;
                            string remain = fullText[pos..];
                            // Each pass measures the remaining text and cuts off as much as fits.
                            // The first cut is prefixed with the line number and later cuts with
                            // the indent.
                            int take = FindWrapBreak(g, remain, contentStyle, fmtContent, maxW);
                            wraps.Add(isFirst
                                ? prefixStr + remain[..take]
                                : wrapIndent + remain[..take]);
                            pos += take;
                            isFirst = false;
                        }
                    }

                    thisLineH = wraps.Count * lineHeight;
                    // If the wrapped line would overflow the bottom margin and something is
                    // already on the page, this page stops. The offset is rewound to the line's
                    // start and _printCurrentLine is not incremented, so the next page begins with
                    // the whole line. On an empty page the block prints anyway and is clipped, so
                    // printing still moves forward.
                    if (y + thisLineH > marginBounds.Bottom + 0.5f && y > marginBounds.Top)
                    {
                        _printCurrentOffset = vline.StartOffset;
                        endOfPageWithoutCompletingLines = true;
                        break;
                    }

                    float wy = y;
                    foreach (var wl in wraps)
                    {
                        // Rows are measured for pages outside the range but not drawn.
                        if (!printThisPage) break;
                        g.DrawString(wl, contentStyle, Brushes.Black, marginBounds.Left, wy, fmtContent);
                        wy += lineHeight;
                    }
                }
                else if (printThisPage)
                {
                    // Truncate/Ellipsis modes
                    string text = vline.Text ?? "";
                    string printed = s.ShowLineNumbers
                        ? $"{(vline.LineNumber ?? _printCurrentLine) + 1,6}  {text}"
                        : text;

                    if (ellipsisMode)
                    {
                        // Drawing into a rectangle as wide as the margin makes the
                        // EllipsisCharacter trimming take effect. The rectangle is one unit taller
                        // than a line.
                        g.DrawString(printed, contentStyle, Brushes.Black,
                            new RectangleF(marginBounds.Left, y, marginBounds.Width, lineHeight + 1), fmtWrap);
                    }
                    else
                    {
                        // Truncate mode draws from a point without wrapping. The clip set above
                        // cuts off whatever runs past the right margin.
                        g.DrawString(printed, contentStyle, Brushes.Black,
                            marginBounds.Left, y, fmtContent);
                    }
                }

                y += thisLineH;
                // Counts source lines, not wrapped rows. This matches the line numbers and the
                // selection limit.
                _printCurrentLine++;
            }

            g.Restore(savedState);

            // Advance print offset only if the page completed normally.
            // If we bailed mid-page, _printCurrentOffset was already rewound to a clean line start
            // and the next page must resume from there — otherwise the partial line gets skipped.
            if (!endOfPageWithoutCompletingLines && lines.Count > 0)
            {
                // Fall back to GetNextLineOffset(StartOffset) when NextOffset hasn't advanced.
                long lastNext = lines[^1].NextOffset;
                // If the last line's NextOffset did not move past this page's start, the next line
                // start is asked of the document from the last line's StartOffset instead.
                _printCurrentOffset = lastNext > localOffset
                    ? lastNext
                    : doc.GetNextLineOffset(lines[^1].StartOffset);
            }

            // Footer
            if (printThisPage && s.ShowFooter)
            {
                // The page number is centred under a grey rule just below the bottom margin.
                string pageNumStr = $"─  {_printCurrentPage}  ─";
                g.DrawLine(Pens.LightGray, marginBounds.Left, marginBounds.Bottom + 2, marginBounds.Right, marginBounds.Bottom + 2);
                var size = g.MeasureString(pageNumStr, headerFooterFont);
                g.DrawString(pageNumStr, headerFooterFont, Brushes.Gray,
                    marginBounds.Left + (marginBounds.Width - size.Width) / 2,
                    marginBounds.Bottom + 4);
            }

            // The line limit is SelectionEndLine+1 when printing a selection, else the document's
            // estimated line count.
            long lineEst = (s.SelectionOnly && s.SelectionEndLine >= 0) ? s.SelectionEndLine + 1 : doc.LineCountEstimate;
            // Printing ends when the page was not cut short and at least one holds: fewer lines
            // came back than fit a page, the line limit was reached, or the offset reached the end
            // of the file.
            bool isLastLine = !endOfPageWithoutCompletingLines &&
                              (lines.Count < linesPerPage ||
                               _printCurrentLine >= lineEst ||
                               _printCurrentOffset >= doc.FileSize);
            // PageRangeTo also ends the job, even when text remains.
            bool isLastPage = _printCurrentPage >= s.PageRangeTo;
            bool morePages = !isLastLine && !isLastPage;
            _printHasMorePages = morePages;
            // In single-page mode the event always reports no more pages. The real answer is still
            // stored in _printHasMorePages.
            e.HasMorePages = _printSinglePageMode ? false : morePages;
            // Nothing was drawn on a page before the range, so the next page goes on this sheet.
            if (!printThisPage && morePages) PrintPageHandler(e, doc, s);
        }

        /// <summary>
        /// Prints through the standard print dialog, using whatever settings are already in
        /// _printSettings.
        /// </summary>
        private void PrintFile()
        {
            if (_document == null)
            {
                MessageBox.Show(this, Lang.T("Msg.FileNotOpen"),
                    Lang.T("Msg.PrintTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The selection is copied in so that a selection-only print knows its lines. Without a
            // selection, SelectionOnly is cleared so the whole file prints.
            _printSettings.SelectionStartLine = _textView.SelectionStartLine;
            _printSettings.SelectionEndLine = _textView.SelectionEndLine;
            if (!_textView.HasSelection) _printSettings.SelectionOnly = false;

            using var pd = CreatePrintDocument();

            using var dlg = new PrintDialog
            {
                Document = pd,
                UseEXDialog = false
            };
            // Nothing prints unless the user confirms the dialog.
            if (dlg.ShowDialog(this) == DialogResult.OK)
                pd.Print();
        }

        /// <summary>
        /// Shows the print settings dialog first. Yes in that dialog goes straight to printing, OK
        /// opens a preview, and any other result does nothing.
        /// </summary>
        private void PrintPreviewFile()
        {
            if (_document == null)
            {
                MessageBox.Show(this, Lang.T("Msg.FileNotOpen"),
                    Lang.T("Msg.PrintPreviewTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _printSettings.SelectionStartLine = _textView.SelectionStartLine;
            _printSettings.SelectionEndLine = _textView.SelectionEndLine;

            // The dialog edits _printSettings in place. It is told whether a selection exists so
            // that it can offer selection-only printing.
            using var dlg = new PrintSettingsDialog(_printSettings, _textView.HasSelection);
            var dlgResult = dlg.ShowDialog(this);

            if (dlgResult == DialogResult.Yes)
            {
                // Print directly via PrintDialog
                using var pdNone = CreatePrintDocument();
                using var printDlg = new PrintDialog
                {
                    Document = pdNone,
                    UseEXDialog = false
                };
                if (printDlg.ShowDialog(this) == DialogResult.OK)
                    pdNone.Print();
                return;
            }

            if (dlgResult == DialogResult.OK)
            {
                // Warn before rendering a very large preview
                int estimatedPages = EstimatePrintPageCount();
                // Above 200 estimated pages the user must confirm. The default button is No, so
                // pressing Enter cancels.
                if (estimatedPages > 200)
                {
                    var warn = MessageBox.Show(this,
                        Lang.T("Msg.PrintPreviewTooManyPages", estimatedPages),
                        Lang.T("Msg.PrintPreviewTooManyPagesTitle"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (warn != DialogResult.Yes) return;
                }

                ShowPrintPreview();
            }
            // Any other result — do nothing
        }

        /// <summary>
        /// Gives a rough page count before rendering a preview. It uses a fixed A4 height rather
        /// than the chosen paper or the real font metrics.
        /// </summary>
        private int EstimatePrintPageCount()
        {
            // A4 page height (1169 hundredths of an inch) minus margins
            float printableHeight = 1169f - _printSettings.MarginTop - _printSettings.MarginBottom;
            // 1.2 is a conservative upper approximation of the GDI+ line height
            float lineHeight = _printSettings.PrintFont.SizeInPoints * 100f / 72f * 1.2f;
            // Example: margins of 100 and 100 leave 969. A 10 pt font gives 10*100/72*1.2 ≈ 16.7
            // per line, so 58 lines fit.
            int linesPerPage = Math.Max(1, (int)(printableHeight / lineHeight));
            long totalLines = (_printSettings.SelectionOnly && _printSettings.SelectionEndLine >= 0)
                ? _printSettings.SelectionEndLine - Math.Max(0, _printSettings.SelectionStartLine) + 1
                : (_document?.LineCountEstimate ?? 0);
            // Example: 10,000 lines at 58 per page is ceil(172.4) = 173 pages. At least one page
            // is always counted.
            long pages = Math.Max(1L, (long)Math.Ceiling((double)totalLines / linesPerPage));
            // PageRangeTo equal to int.MaxValue means no range was set. Otherwise the count is
            // capped at the size of the range.
            if (_printSettings.PageRangeTo < int.MaxValue)
                pages = Math.Min(pages, _printSettings.PageRangeTo - _printSettings.PageRangeFrom + 1);
            return (int)Math.Min(pages, int.MaxValue);
        }

        private void CleanupTempFile()
        {
            // Deletion errors are ignored. The path is cleared in every case, so a second call
            // does nothing.
            if (_tempFilePath == null) return;
            try { if (File.Exists(_tempFilePath)) File.Delete(_tempFilePath); } catch { }
            finally { _tempFilePath = null; }
        }

        /// <summary>
        /// Shows filePath in the hex view. A new text document is built only when no existing one
        /// is passed in. The timestamp taken first is used for the elapsed time in the completion
        /// log.
        /// </summary>
        private void OpenFileAsHex(string filePath, LargeFileDocument? existingDoc = null)
        {
            long startedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            GalvomexLog.Info(
                GalvomexLogCategory.FileOpen,
                "HEX file open starting",
                LogField.PrivatePath("path", filePath),
                LogField.Safe("hasExistingDocument", existingDoc != null));

            if (existingDoc == null)
            {
                // Release the previous document and its file handle
                _textView.Document = null;
                _document?.Dispose();

                // Default: UTF-8 without BOM
                var encoding = new UTF8Encoding(false, false);
                try
                {
                    // Detect encoding from the first 8KB
                    byte[] headBuf = new byte[8192];
                    using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    int bytesRead = fs.Read(headBuf, 0, headBuf.Length);
                    // The first 8 KB (or less for smaller files) is passed to detection. Any
                    // exception here, including the cast to UTF8Encoding, leaves the UTF-8 default
                    // in place.
                    encoding = (UTF8Encoding)EncodingHelper.DetectEncoding(headBuf[..bytesRead]).encoding;
                }
                catch { }
                _document = new LargeFileDocument(filePath, encoding, 2000, 200, 4 * 1024 * 1024);
                existingDoc = _document;
            }

            // Toolbar, menu, views and inspector are switched to hex mode together, so their
            // checked and visible states stay in step.
            _hexToggleButton.Checked = true;
            if (_hexMI != null) _hexMI.Checked = true;
            _textView.Visible = false;
            _hexView.Visible = true;
            if (_hexDataInspector != null) _hexDataInspector.Visible = true;

            _hexView.OpenFile(filePath);
            _hexLoadedFilePath = filePath;
            RefreshHexStructurePanelInstant(filePath);
            // The hex view reads the file itself. The text and filter views still get the
            // document, so they have content when the user leaves hex mode.
            _textView.Document = existingDoc;
            _filterView?.SetDocument(existingDoc);
            RefreshNavigatorContext();
            UpdateMenuState();
            UpdateAllStatus();
            GalvomexLog.Info(
                GalvomexLogCategory.FileOpen,
                "HEX file open completed",
                LogField.PrivatePath("path", filePath),
                LogField.Safe("size", existingDoc.FileSize),
                LogField.Safe("encoding", existingDoc.Encoding.WebName),
                LogField.Safe("codePage", existingDoc.Encoding.CodePage),
                LogField.Safe("elapsedMs", Math.Round(System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds, 3)));
        }

        /// <summary>
        /// Unpacks a .gz file into a new temporary file and returns its path, or null after showing
        /// an error.
        /// </summary>
        private string? DecompressGzToTemp(string gzPath)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Inner file name without .gz (file.txt.gz -> "file.txt")
                string innerName = Path.GetFileNameWithoutExtension(gzPath); // "file.txt" (from "file.txt.gz")
                string innerExt = Path.GetExtension(innerName);              // ".txt"
                // Example: "log.txt.gz" gives a random name ending in ".txt". "data.gz" has no
                // inner extension and also falls back to ".txt".
                string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + (innerExt.Length > 0 ? innerExt : ".txt"));

                using var srcStream = new FileStream(gzPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var gzStream = new GZipStream(srcStream, CompressionMode.Decompress);
                using var dest = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
                gzStream.CopyTo(dest);
                return tempPath;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Lang.T("Msg.DecompressError", ex.Message), Lang.T("Common.Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Unpacks one file from a zip into a temporary file. Returns its path and entry name, or
        /// two nulls on error, empty archive or cancel.
        /// </summary>
        private (string? tempPath, string? entryName) ExtractZipEntryToTemp(string zipPath)
        {
            try
            {
                using var zip = ZipFile.OpenRead(zipPath);
                // Skip directory and empty entries
                var entries = zip.Entries.Where(e => !e.FullName.EndsWith("/") && e.Length > 0).ToList();
                if (entries.Count == 0)
                {
                    MessageBox.Show(this, Lang.T("Msg.ZipNoEntries"), Lang.T("Common.Error"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return (null, null);
                }

                // With a single candidate the picker is skipped.
                int pickedIndex = entries.Count == 1
                    ? 0
                    : ShowEntryPicker(entries.Select(e => e.FullName).ToList());

                if (pickedIndex < 0) return (null, null); // friendly cancel — do not surface as error

                // The wait cursor is set only after the picker closes, so it never shows over the
                // picker.
                Cursor = Cursors.WaitCursor;
                var entry = entries[pickedIndex];
                string extractedExt = Path.GetExtension(entry.Name);
                string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + (extractedExt.Length > 0 ? extractedExt : ".txt"));

                using (var entryStream = entry.Open())
                using (var dest = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                    entryStream.CopyTo(dest);

                // The entry's full path inside the archive is returned, not just its file name.
                return (tempPath, entry.FullName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Lang.T("Msg.DecompressError", ex.Message), Lang.T("Common.Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return (null, null);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Unpacks one regular file from a .tar.gz. The compressed stream reads forward only, so
        /// the archive is read twice: once to list names and again to reach the chosen entry.
        /// </summary>
        private (string? tempPath, string? entryName) ExtractTarGzEntryToTemp(string tarGzPath)
        {
            try
            {
                // First pass: collect regular file entry names
                var entryNames = new List<string>();
                using (var src = new FileStream(tarGzPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var gz = new GZipStream(src, CompressionMode.Decompress))
                using (var tar = new TarReader(gz, leaveOpen: false))
                {
                    TarEntry? entry;
                    while ((entry = tar.GetNextEntry()) != null)
                    {
                        // Only regular file entries are offered. Directories, links and other
                        // entry types are skipped. Unlike zip, empty files are kept.
                        if (entry.EntryType == TarEntryType.RegularFile || entry.EntryType == TarEntryType.V7RegularFile)
                            entryNames.Add(entry.Name);
                    }
                }

                if (entryNames.Count == 0)
                {
                    MessageBox.Show(this, Lang.T("Msg.ZipNoEntries"), Lang.T("Common.Error"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return (null, null);
                }

                int pickedIndex = entryNames.Count == 1
                    ? 0
                    : ShowEntryPicker(entryNames);

                // Cancelling the picker returns two nulls without a message.
                if (pickedIndex < 0) return (null, null); // user cancelled picker

                string selectedEntryName = entryNames[pickedIndex];
                Cursor = Cursors.WaitCursor;

                // Second pass: extract the selected entry
                using var srcStream = new FileStream(tarGzPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var gzStream = new GZipStream(srcStream, CompressionMode.Decompress);
                using var tarReader = new TarReader(gzStream, leaveOpen: false);
                TarEntry? e;
                while ((e = tarReader.GetNextEntry()) != null)
                {
                    // The second pass takes the first entry with the chosen name that has data. If
                    // none has data, the loop ends and two nulls are returned without a message.
                    if (e.Name != selectedEntryName) continue;
                    if (e.DataStream == null) continue;

                    string innerExt2 = Path.GetExtension(selectedEntryName);
                    string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + (innerExt2.Length > 0 ? innerExt2 : ".txt"));
                    using var dest = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
                    // The entry's data must be copied while the reader is still positioned on that
                    // entry, before the next GetNextEntry call.
                    e.DataStream.CopyTo(dest);
                    return (tempPath, selectedEntryName);
                }

                return (null, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Lang.T("Msg.DecompressError", ex.Message), Lang.T("Common.Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return (null, null);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Shows a picker for archive entries. Returns the selected index, or -1 when cancelled.
        /// </summary>
        private int ShowEntryPicker(List<string> names)
        {
            int selected = -1;
            // Sizes are scaled from 96 DPI. For example, at 144 DPI the scale is 1.5 and the
            // client area becomes 630×480.
            float dpiScale = this.DeviceDpi / 96f;
            using var form = new Form
            {
                Text = Lang.T("Msg.ZipPickTitle"),
                ClientSize = new Size((int)Math.Round(420 * dpiScale), (int)Math.Round(320 * dpiScale)),
                MinimizeBox = false,
                MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Font,
                AutoScaleDimensions = new SizeF(7f, 15f),
                Padding = new Padding(8)
            };

            // Three rows: the prompt sized to its text, the list filling the remaining height, and
            // the button row sized to its buttons.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            int promptMaxWidth = (int)Math.Round(560 * dpiScale);
            var lbl = new Label
            {
                Text = Lang.T("Msg.ZipPickPrompt"),
                AutoSize = true,
                MaximumSize = new Size(promptMaxWidth, 0),
                Margin = new Padding(0, 0, 0, 6)
            };

            var lb = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            foreach (var n in names) lb.Items.Add(n);
            lb.SelectedIndex = 0;

            var ok = new Button { Text = Lang.T("Common.OK"), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
            DialogLayoutHelper.ConfigureButton(form, ok, DialogLayoutHelper.StandardButtonWidth);
            DialogLayoutHelper.ConfigureButton(form, cancel, DialogLayoutHelper.StandardButtonWidth);

            // Double-clicking an item sets DialogResult, which closes the modal form as if OK was
            // pressed.
            lb.DoubleClick += (_, _) => form.DialogResult = DialogResult.OK;

            var buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 8, 0, 0)
            };
            // With right-to-left flow, Cancel is added first so it sits rightmost and OK sits to
            // its left.
            buttonRow.Controls.Add(cancel);
            buttonRow.Controls.Add(ok);

            layout.Controls.Add(lbl, 0, 0);
            layout.Controls.Add(lb, 0, 1);
            layout.Controls.Add(buttonRow, 0, 2);
            form.Controls.Add(layout);

            // Enter triggers OK and Escape triggers Cancel.
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            // Any close other than OK with a selected item returns -1.
            if (form.ShowDialog(this) == DialogResult.OK && lb.SelectedIndex >= 0)
                selected = lb.SelectedIndex;

            return selected;
        }
    }
}
