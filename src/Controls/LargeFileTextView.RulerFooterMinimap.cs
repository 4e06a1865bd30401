/*
 * Draws three side regions of the text view: the ruler above the text, the status footer below it,
 * and the minimap strip to the right. It also runs two background scans that feed them. The ruler
 * shows spreadsheet-style column letters when column view is on, and character-position ticks
 * otherwise, plus arrow markers for column guides. StartBuildMinimapAsync renders bitmaps off the
 * UI thread through BuildMinimapBitmap and hands them to DrawMinimap through _minimapCache.
 * StartLogRuleScanAsync fills _logRuleHits. Both scans pass results back with BeginInvoke and call
 * Invalidate so the next paint uses them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using WrapMode = LargeFileViewer.Core.WrapMode;
using System.Drawing.Text;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LargeFileViewer.Core;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls
{
    public partial class LargeFileTextView : UserControl
    {
        /// <summary>
        /// Paints the ruler band between the header and the text. It uses the same
        /// _horizontalOffsetPixels as the text, so labels stay aligned with scrolled content, and
        /// the band spans the client width minus the vertical scrollbar.
        /// </summary>
        private void DrawRuler(Graphics g, Rectangle textArea)
        {
            if (!ShowRuler) return;

            int rulerTop = TopPadding + HeaderHeight;
            int rulerHeight = RulerHeight;
            Rectangle rulerRect = new Rectangle(0, rulerTop, ClientRectangle.Width - _vScrollBar.Width, rulerHeight);

            using var bgBrush = new SolidBrush(_theme.RulerBg);
            g.FillRectangle(bgBrush, rulerRect);

            using var borderPen = new Pen(_theme.LineNumberBg);
            g.DrawLine(borderPen, 0, rulerRect.Bottom - 1, rulerRect.Right, rulerRect.Bottom - 1);

            using var font = new Font(this.Font.FontFamily, this.Font.Size * 0.75f);
            // Centers the smaller ruler font vertically inside the band.
            int textY = rulerTop + (rulerHeight - font.Height) / 2;

            if (_columnViewEnabled && _columnWidths != null && _columnWidths.Length > 0)
            {
                // Column positions are summed left to right from the scrolled origin, so x may
                // start negative when the view is scrolled right.
                int x = textArea.Left - _horizontalOffsetPixels;
                for (int i = 0; i < _columnWidths.Length; i++)
                {
                    int colWidth = _columnWidths[i];
                    int right = x + colWidth;
                    // Only columns that overlap the text area are painted, but x still advances
                    // past hidden columns so later columns keep their correct positions.
                    if (right > textArea.Left && x < textArea.Right)
                    {
                        // The column holding the CSV selection's start cell gets the selection
                        // background and the normal foreground colour, so it stands out from the
                        // other labels.
                        bool sel = i == _csvSelStartCell;
                        if (sel)
                        {
                            using var selBrush = new SolidBrush(_theme.SelectionBg);
                            g.FillRectangle(selBrush, new Rectangle(x, rulerTop, colWidth, rulerHeight - 1));
                        }

                        string colName = GetExcelColumnName(i);
                        var rect = new Rectangle(x, textY, colWidth, font.Height);
                        TextRenderer.DrawText(g, colName, font, rect, sel ? _theme.Foreground : _theme.RulerFg,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

                        using var sep = new Pen(_theme.LineNumberBg); // 区切り線
                        // The separator sits at right - 1, which keeps it inside the column's own
                        // last pixel instead of the next column's first.
                        g.DrawLine(sep, right - 1, rulerTop, right - 1, rulerRect.Bottom - 1);
                    }
                    x += colWidth;
                    // Columns are laid out in increasing x, so once the running edge passes the
                    // text area nothing further can be visible.
                    if (x >= textArea.Right) break;
                }
            }
            else
            {
                // Math.Max keeps the divisions below from dividing by zero before a character
                // width is known.
                int charWidth = Math.Max(1, _charWidth);
                // startIndex is the first character column under the left edge, and numChars adds
                // 10 spare columns. With an offset of 95 px and 8 px characters, startIndex is 11;
                // an 800 px area gives 110, so i runs 11..121.
                int startIndex = _horizontalOffsetPixels / charWidth;
                int numChars = textArea.Width / charWidth + 10;
                for (int i = startIndex; i <= startIndex + numChars; i++)
                {
                    int x = textArea.Left - _horizontalOffsetPixels + i * charWidth;
                    // Positions scrolled past either edge are skipped rather than clipped, so
                    // partial labels are never drawn.
                    if (x < textArea.Left || x > textArea.Right) continue;

                    // i is zero-based, so labels read 1, 11, 21 and so on, each with a 3 px tick.
                    // Every other multiple of 5 gets a 2 px tick without a label.
                    if (i % 10 == 0)
                    {
                        string label = (i + 1).ToString();
                        TextRenderer.DrawText(g, label, font, new Point(x, textY), _theme.RulerFg, TextFormatFlags.NoPadding);
                        using var tickPen = new Pen(_theme.RulerFg);
                        g.DrawLine(tickPen, x, rulerRect.Bottom - 3, x, rulerRect.Bottom - 1);
                    }
                    else if (i % 5 == 0)
                    {
                        using var tickPen = new Pen(_theme.RulerFg);
                        g.DrawLine(tickPen, x, rulerRect.Bottom - 2, x, rulerRect.Bottom - 1);
                    }
                }
            }

            // カラムガイド描画
            if (_columnGuides.Count > 0 && _charWidth > 0)
            {
                // Guide columns are 1-based, so column 1 sits at the text origin. With 8 px
                // characters, column 81 lands 640 px to the right of it.
                int textAreaLeft = textArea.Left - _horizontalOffsetPixels;
                int arrowSize = Math.Max(5, rulerHeight - 2);
                int halfArrow = Math.Max(3, arrowSize / 2);
                int arrowTop = rulerRect.Top + 1;
                // The clip and smoothing mode are changed only for the arrows and restored
                // afterwards, so triangles near the edges cannot spill over the gutter or
                // scrollbar.
                Region savedClip = g.Clip;
                g.SetClip(new Rectangle(textArea.Left, rulerRect.Top, textArea.Width, rulerRect.Height));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                for (int gi = 0; gi < _columnGuides.Count; gi++)
                {
                    var guide = _columnGuides[gi];
                    int guideX = textAreaLeft + (guide.Column - 1) * _charWidth;
                    if (guideX < textArea.Left || guideX > textArea.Right) continue;
                    // The guide being dragged is drawn fully opaque (alpha 255), the others at
                    // alpha 200.
                    bool isDragging = _draggingGuideIndex == gi;
                    Color arrowColor = isDragging
                        ? Color.FromArgb(255, guide.GetColor())
                        : Color.FromArgb(200, guide.GetColor());
                    using var arrowBrush = new SolidBrush(arrowColor);
                    // 下向き三角形
                    Point[] tri = new Point[]
                    {
                        new Point(guideX - halfArrow, arrowTop),
                        new Point(guideX + halfArrow, arrowTop),
                        new Point(guideX, arrowTop + arrowSize)
                    };
                    g.FillPolygon(arrowBrush, tri);
                }
                g.SmoothingMode = SmoothingMode.None;
                g.Clip = savedClip;
            }
        }

        /// <summary>
        /// Converts a zero-based index to bijective base-26 letters. Decrementing n before the
        /// modulo lets 'Z' be reached. Index 25 gives n=26, then 25, then 'Z'. Index 26 gives n=27,
        /// then 26, then 'A', and n=1 gives 'A', so the result is "AA". Index 27 gives "AB".
        /// </summary>
        private static string GetExcelColumnName(int colIndex)
        {
            var sb = new StringBuilder();
            for (int n = colIndex + 1; n > 0; n /= 26)
            {
                n--;
                sb.Insert(0, (char)('A' + n % 26));
            }
            return sb.ToString();
        }

        /// <summary>フッターに表示する項目設定リスト</summary>
        public List<FooterItemSetting> FooterItems
        {
            get => _footerItems;
            // Assigning null restores the default footer list instead of storing null.
            set => _footerItems = value ?? AppSettings.DefaultFooterItems();
        }

        /// <summary>
        /// Positions the footer above the horizontal scrollbar and the bottom padding. The
        /// background and top border are painted even without a document, so the band never shows
        /// stale pixels.
        /// </summary>
        private void DrawFooter(Graphics g, LargeFileDocument? doc, long? currentLine)
        {
            if (!ShowFooter) return;

            int footerTop = ClientRectangle.Height - _hScrollBar.Height- FooterHeight - BottomPadding;
            Rectangle footerRect = new Rectangle(0, footerTop, ClientRectangle.Width - _vScrollBar.Width, FooterHeight);

            using var bgBrush = new SolidBrush(_theme.HeaderFooterBg);
            g.FillRectangle(bgBrush, footerRect);
            using var borderPen = new Pen(_theme.LineNumberBg);
            g.DrawLine(borderPen, 0, footerRect.Top, footerRect.Right, footerRect.Top);

            if (doc == null) return;

            using var font = new Font(this.Font.FontFamily, this.Font.Size * 0.85f);

            // 各項目を文字列化
            var lineCount = doc.LineCountExact ? $"{doc.LineCountEstimate:N0}" : Lang.T("Footer.LineCountApprox", $"{doc.LineCountEstimate:N0}");
            // currentLine is zero-based and is shown one-based.
            string linePart = currentLine.HasValue
                ? Lang.T("Footer.LineInfo", $"{currentLine.Value + 1:N0}", lineCount)
                : Lang.T("Footer.LineInfoNoLine", lineCount);
            string colPart = Lang.T("Footer.ColInfo", GetStatusColumn() + 1);
            long mmOffset = GetStatusOffset();
            // The offset is shown in uppercase hexadecimal without a prefix.
            string offsetPart = Lang.T("Footer.OffsetInfo", $"{mmOffset:X}");
            string selPart = "";
            if (_selectionStartLine.HasValue && _selectionEndLine.HasValue && _selectionStartLine.Value != _selectionEndLine.Value)
            {
                if (_selectionStartLine != null && _selectionEndLine != null)
                {
                    long lines = Math.Abs(_selectionEndLine.Value - _selectionStartLine.Value) + 1;
                    selPart = Lang.T("Footer.SelectionInfo", $"{lines:N0}");
                }
            }
            else if (_selectionStartLine.HasValue && _selectionEndLine.HasValue && _selectionStartLine.Value == _selectionEndLine.Value)
            {
                int count = Math.Abs(_selectionEndCol - _selectionStartCol);
                if (count > 0) selPart = Lang.T("Footer.SelectionCharsInfo", $"{count:N0}");
            }
            long bmFileSize = doc.FileSize;
            // Sizes of 1048576 bytes or more show as MB with one decimal (1572864 gives "1.5 MB").
            // From 1024 bytes they show as KB (2048 gives "2.0 KB"), and below that as raw bytes.
            string bmPart = bmFileSize >= 1048576
                ? $"{bmFileSize / 1024.0 / 1024.0:F1} MB"
                : bmFileSize >= 1024
                    ? $"{bmFileSize / 1024.0:F1} KB"
                    : $"{bmFileSize} B";
            // Uses the encoding's web name in upper case, for example "UTF-8", followed by " BOM"
            // when the file starts with one.
            string encPart = doc.Encoding.WebName.ToUpperInvariant() + (doc.HasBom ? " BOM" : "");
            string lePart = doc.LineEnding;
            string charPart = GetCharInfo(doc, currentLine);

            var parts = new List<string>();
            // Pieces follow the order of _footerItems. Disabled items and empty pieces, such as a
            // blank selection, are dropped so no double separator appears.
            foreach (var item in _footerItems)
            {
                if (!item.Enabled) continue;
                string? part = item.Type switch
                {
                    FooterItemType.LineInfo   => linePart,
                    FooterItemType.ColInfo    => colPart,
                    FooterItemType.CharInfo   => charPart,
                    FooterItemType.Offset     => offsetPart,
                    FooterItemType.Selection  => selPart,
                    FooterItemType.FileSize   => bmPart,
                    FooterItemType.Encoding   => encPart,
                    FooterItemType.LineEnding => lePart,
                    _                         => null
                };
                if (!string.IsNullOrEmpty(part)) parts.Add(part);
            }

            // Pieces are joined with three spaces and given a two-space margin on each side.
            string info = "  " + string.Join("   ", parts) + "  ";
            TextRenderer.DrawText(g, info, font,
                new Rectangle(footerRect.Left, footerRect.Top, footerRect.Width, footerRect.Height),
                _theme.HeaderFooterFg, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Reads the character under the status column from _lastVisibleLines, the lines kept from
        /// the last paint, instead of rebuilding the page. If the line is not among them, or the
        /// column is past its end, the result is empty. Any exception also yields an empty string,
        /// so footer painting is never interrupted.
        /// </summary>
        private string GetCharInfo(LargeFileDocument doc, long? lineNumber)
        {
            try
            {
                if (!lineNumber.HasValue) return "";
                int colIndex = GetStatusColumn();
                // visibleLines から対象行のテキストを取得（BuildCurrentPage を呼ばない）
                string lineText = "";
                foreach (var vl in _lastVisibleLines)
                {
                    // Entries without a line number compare as -1.
                    if (vl.LineNumber.GetValueOrDefault(-1) == lineNumber.Value)
                    {
                        lineText = vl.Text ?? "";
                        break;
                    }
                }
                if (lineText.Length == 0) return "";
                if (colIndex < 0 || colIndex >= lineText.Length) return "";

                char c = lineText[colIndex];
                string charStr;
                int codePoint;
                // A valid surrogate pair is treated as one character and both halves are encoded.
                // For example, high D83D and low DE00 give U+1F600.
                if (char.IsHighSurrogate(c) && colIndex + 1 < lineText.Length && char.IsLowSurrogate(lineText[colIndex + 1]))
                {
                    charStr = lineText.Substring(colIndex, 2);
                    codePoint = char.ConvertToUtf32(c, lineText[colIndex + 1]);
                }
                else
                {
                    charStr = c.ToString();
                    codePoint = (int)c;
                }

                // エンコーディングで実際にバイト列に変換して表示
                var charBytes = doc.Encoding.GetBytes(charStr);
                string hexBytes = string.Join(" ", Array.ConvertAll(charBytes, b => $"{b:X2}"));

                // Control characters show only their code point and bytes, not the raw character.
                string isPrint = char.IsControl(c) ? "" : $"'{charStr}' ";
                return $"U+{codePoint:X4} {isPrint}[{hexBytes}]";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The strip starts at the text area's right edge plus RightPadding and has the same size
        /// StartBuildMinimapAsync builds for. The cache is drawn unscaled when sizes match, and
        /// stretched when the view was resized after the build.
        /// </summary>
        private void DrawMinimap(Graphics g)
        {
            if (_document == null || _document.FileSize <= 0) return;

            var textArea = GetTextAreaBounds();
            int startX = textArea.Right + RightPadding;
            int top = textArea.Top;
            int bottom = textArea.Bottom;
            int totalH = bottom - top;
            int mmW = MinimapWidth - RightPadding;

            if (totalH <= 0 || mmW <= 0) return;

            // 背景
            using var bgBrush = new SolidBrush(Color.FromArgb(220, _theme.LineNumberBg.R, _theme.LineNumberBg.G, _theme.LineNumberBg.B));
            g.FillRectangle(bgBrush, startX, top, mmW, totalH);

            // While a build runs, or before any cache exists, a status message and progress bar
            // replace the map. The message includes the percentage only below 100.
            if (_minimapBuilding || _minimapCache == null)
            {
                // 構築中のステータス表示
                using var font = new Font(this.Font.FontFamily, 8f);
                string buildMsg = _minimapProgress < 100
                    ? Lang.T("Footer.MinimapBuilding", _minimapProgress)
                    : Lang.T("Footer.MinimapBuildingNoProgress");
                TextRenderer.DrawText(g, buildMsg, font,
                    new Rectangle(startX, top + totalH / 2 - 20, mmW, 20),
                    _theme.LineNumberFg, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                // プログレスバー
                int barW = mmW - 8;
                int barX = startX + 4;
                int barY = top + totalH / 2 + 2;
                const int barH = 6;
                using var barBg = new SolidBrush(Color.FromArgb(60, _theme.LineNumberFg.R, _theme.LineNumberFg.G, _theme.LineNumberFg.B));
                g.FillRectangle(barBg, barX, barY, barW, barH);
                // Progress is clamped to 0..100 before scaling: a 72 px bar at 50 % fills 36 px.
                int fillW = (int)(barW * Math.Max(0, Math.Min(100, _minimapProgress)) / 100f);
                if (fillW > 0)
                {
                    using var barFg = new SolidBrush(Color.FromArgb(180, 100, 149, 237));
                    g.FillRectangle(barFg, barX, barY, fillW, barH);
                }
            }
            else
            {
                // キャッシュ済みビットマップを描画
                if (_minimapCache.Height != totalH || _minimapCache.Width != mmW)
                    g.DrawImage(_minimapCache, startX, top, mmW, totalH);
                else
                    g.DrawImageUnscaled(_minimapCache, startX, top);

                // ビューポートウィンドウ
                float vpStart = (float)_firstVisibleOffset / Math.Max(1, _document.FileSize) * totalH;
                float vpH = Math.Max(4, (float)VisibleLineCount / Math.Max(1, _document.LineCountEstimate) * totalH);
                // The top is clamped so a 4 px window still fits at the bottom, and the height is
                // trimmed to the space left below the top.
                vpStart = Math.Max(0, Math.Min(vpStart, totalH - 4));
                vpH = Math.Min(vpH, totalH - vpStart);

                using var vpBrush = new SolidBrush(Color.FromArgb(60, 100, 149, 237));
                g.FillRectangle(vpBrush, startX, top + vpStart, mmW, vpH);
                using var vpBorderPen = new Pen(Color.FromArgb(180, 100, 149, 237), 1);
                g.DrawRectangle(vpBorderPen, startX, top + vpStart, mmW - 1, vpH - 1);
            }

            // 左罫線
            using var borderPen = new Pen(Color.FromArgb(80, _theme.LineNumberFg.R, _theme.LineNumberFg.G, _theme.LineNumberFg.B));
            g.DrawLine(borderPen, startX - 1, top, startX - 1, bottom);
        }

        /// <summary>
        /// Cancels any running scan and clears the hits at once, so markers from older rules vanish
        /// before new ones arrive. Only full-line rules with a back colour take part, and a colour
        /// that cannot be parsed falls back to red.
        /// </summary>
        private void StartLogRuleScanAsync()
        {
            _logRuleScanCts?.Cancel();
            _logRuleHits = new List<(long, Color)>();

            var terminalRules = _logLevelRules.Where(r => r.FullLine && !string.IsNullOrEmpty(r.BackColor)).ToList();
            if (terminalRules.Count == 0 || _document == null)
            {
                Invalidate();
                return;
            }

            var ruleColors = terminalRules.Select(r => { try { return ColorTranslator.FromHtml(r.BackColor!); } catch { return Color.Red; } }).ToList();

            _logRuleScanCts = new CancellationTokenSource();
            var ct = _logRuleScanCts.Token;
            // The document is captured so a later document switch does not change what the worker
            // reads.
            var doc = _document;
            Task.Run(() =>
            {
                var hits = new List<(long, Color)>();
                int count = 0;
                foreach (var (_, offset, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
                {
                    if (ct.IsCancellationRequested) return;
                    for (int ri = 0; ri < terminalRules.Count; ri++)
                    {
                        // The first matching rule wins, so each matching line adds exactly one hit
                        // at its starting byte offset.
                        if (terminalRules[ri].IsMatch(lineText))
                        {
                            hits.Add((offset, ruleColors[ri]));
                            break;
                        }
                    }
                    count++;
                    // 1万行ごとに途中結果を反映
                    if (count % 10000 == 0 && !IsDisposed)
                    {
                        var snap = new List<(long, Color)>(hits);
                        BeginInvoke(new Action(() => { if (!ct.IsCancellationRequested) { _logRuleHits = snap; Invalidate(); } }));
                    }
                }

                if (!ct.IsCancellationRequested && !IsDisposed)
                {
                    BeginInvoke(new Action(() => { _logRuleHits = hits; Invalidate(); }));
                }
            }, ct);
        }

        /// <summary>
        /// ミニマップをバックグラウンドで構築する。
        /// 1回目の結果を即時表示し、有効な正規表現ルールがあれば2回目の構築で更新する。
        /// </summary>
        private void StartBuildMinimapAsync()
        {
            // Rules, theme colours and sizes are captured on the UI thread before Task.Run, so the
            // worker does not read control state. Pass one reports its raw percentage and is set
            // to 50 when its bitmap is installed. Pass two is mapped onto 50..100.
            if (_document == null) return;

            _minimapBuilding = true;
            _minimapProgress = 0;
            Invalidate();

            var doc = _document;
            var allRules = _logLevelRules.ToList();
            var fgColor = (Color)_theme.Foreground;
            var bgColor = (Color)_theme.LineNumberBg;
            long fileSize = doc.FileSize;
            var textAreaBounds = GetTextAreaBounds();
            int mmW = MinimapWidth - RightPadding;
            int mmH = textAreaBounds.Bottom - textAreaBounds.Top;
            // With no room for a map, the building flag is cleared and nothing is built;
            // _minimapDirty keeps its value.
            if (mmW <= 0 || mmH <= 0)
            {
                _minimapBuilding = false;
                return;
            }

            var ruleBytes = allRules.Select(r => r.GetPatternBytes()).ToList();
            // Each rule's back colour is used when set, otherwise its fore colour, keeping indexes
            // aligned with ruleBytes.
            var ruleColors = allRules.Select(r => r.GetBackColor() ?? r.GetForeColor()).ToList();

            Task.Run(() =>
            {
                try
                {
                    var bmp1 = BuildMinimapBitmap(mmW, mmH, bgColor, fgColor, fileSize, doc, ruleBytes, ruleColors, false, pct =>
                    {
                        if (!IsHandleCreated || IsDisposed) return;
                        BeginInvoke(new Action(() => { _minimapProgress = pct; Invalidate(); }));
                    });
                    if (bmp1 == null || doc.IsDisposed) return;
                    if (!IsHandleCreated || IsDisposed) { bmp1.Dispose(); return; }

                    BeginInvoke(new Action(() =>
                    {
                        // On the UI thread the bitmap is thrown away if the document changed
                        // during the build. Otherwise the previous cache is disposed before being
                        // replaced.
                        if (_document != doc || doc.IsDisposed) { bmp1.Dispose(); return; }
                        _minimapCache?.Dispose();
                        _minimapCache = bmp1;
                        _minimapProgress = 50;
                        Invalidate();
                    }));

                    // 有効な正規表現ルールがなければ1回目で完了
                    bool hasRegexRule = allRules.Any(r => r.Enabled && r.IsRegex);
                    if (!hasRegexRule)
                    {
                        if (IsHandleCreated && !IsDisposed)
                        {
                            BeginInvoke(new Action(() =>
                            {
                                _minimapBuilding = false;
                                _minimapProgress = 100;
                                _minimapDirty = false;
                                Invalidate();
                            }));
                        }
                        return;
                    }

                    var bmp2 = BuildMinimapBitmap(mmW, mmH, bgColor, fgColor, fileSize, doc, ruleBytes, ruleColors, true, pct =>
                    {
                        if (!IsHandleCreated || IsDisposed) return;
                        BeginInvoke(new Action(() =>
                        {
                            _minimapProgress = 50 + pct / 2; Invalidate();
                        }));
                    });

                    if (bmp2 == null || doc.IsDisposed) return;
                    if (!IsHandleCreated || IsDisposed) { bmp2.Dispose(); return; }

                    BeginInvoke(new Action(() =>
                    {
                        if (_document != doc || doc.IsDisposed) { bmp2.Dispose(); return; }
                        _minimapCache?.Dispose();
                        _minimapCache = bmp2;
                        _minimapBuilding = false;
                        _minimapProgress = 100;
                        _minimapDirty = false;
                        Invalidate();
                    }));
                }
                catch (ObjectDisposedException) { }
                catch
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(() => { _minimapBuilding = false; Invalidate(); }));
                }
            });
        }

        /// <summary>
        /// Maps each line to a pixel row by its byte offset as a fraction of file size. Only the
        /// first line landing on a row is drawn, and later lines on that row are skipped through
        /// lastY. Bar width grows with the line's byte length, where 200 bytes fill the full width,
        /// with a minimum of 2 px. For an 80 px map, a 50-byte line gives 20 px and a 1000-byte
        /// line is clamped to 80.
        /// </summary>
        private static Bitmap? BuildMinimapBitmap(
            int mmW, int mmH,
            Color bgColor, Color fgColor,
            long fileSize,
            LargeFileDocument doc,
            IReadOnlyList<byte[]> ruleBytes,
            IReadOnlyList<Color> ruleColors,
            bool pass2,
            Action<int> onProgress)
        {
            var bmp = new Bitmap(mmW, mmH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                // 背景色で初期化
                using (var bg = new SolidBrush(Color.FromArgb(220, bgColor.R, bgColor.G, bgColor.B)))
                    g.FillRectangle(bg, 0, 0, mmW, mmH);

                int lastY = -1;
                long lastProgress = 0;

                // ルールごとの描画ブラシを事前生成（末尾はどのルールにも該当しない行用）
                var brushes = new SolidBrush[ruleColors.Count + 1];
                for (int i = 0; i < ruleColors.Count; i++)
                    brushes[i] = new SolidBrush(Color.FromArgb(180, ruleColors[i]));
                brushes[ruleColors.Count] = new SolidBrush(Color.FromArgb(100, fgColor));
                try
                {
                    doc.ScanLinesForMinimap(
                        ruleBytes,
                        (offset, colorIdx, lineByteLen) =>
                        {
                            if (doc.IsDisposed) return;
                            int y = (int)((float)offset / Math.Max(1L, fileSize) * mmH);
                            y = Math.Clamp(y, 0, mmH - 1);
                            if (y == lastY) return;
                            lastY = y;

                            var brush = colorIdx >= 0 ? brushes[colorIdx] : brushes[ruleColors.Count];
                            int barW = Math.Clamp(lineByteLen * mmW / 200, 2, mmW);
                            g.FillRectangle(brush, 0, y, barW, 1);

                            // 進捗報告（5%刻み）
                            int pct = (int)((float)offset / Math.Max(1L, fileSize) * 100);
                            // Progress is reported only when it has risen by at least 5 points
                            // since the last report, which limits UI callbacks.
                            if (pct >= lastProgress + 5)
                            {
                                lastProgress = pct;
                                onProgress(pct);
                            }
                        });
                }
                finally
                {
                    // Brushes are released in finally, so a scan that throws does not leak them.
                    foreach (var b in brushes) b?.Dispose();
                }

                // If the document was disposed mid-scan, the partial bitmap is released and null
                // is returned; both callers treat null as a reason to stop.
                if (doc.IsDisposed) { bmp.Dispose(); return null; }
                return bmp;
            }
        }

        // 検索密度キャッシュを破棄
        private void InvalidateSearchDensityCache() => _searchDensityCache = null;
    }
}
