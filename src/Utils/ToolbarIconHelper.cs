using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using LargeFileViewer.Models;

namespace LargeFileViewer.Utils
{
    /// <summary>
    /// Centralised icon source for toolbar buttons and the tab/bookmark navigation
    /// list. Returns Windows 11 Fluent monoline PNGs (Resources/Icons/icon_*.png)
    /// when available, falling back to Segoe MDL2 Assets glyph rendering for any
    /// type without a PNG. Resized lazily and cached per (type, size).
    /// </summary>
    public static class ToolbarIconHelper
    {
        private const string DocFont = "Segoe MDL2 Assets";
        private const string BodyFont = "Segoe UI";

        /// <summary>
        /// ToolbarItemType -> PNG resource name (without the Resources/Icons/ prefix
        /// or .png extension). Any type not listed here falls through to the glyph
        /// path so the app keeps working even if a PNG is intentionally absent.
        /// </summary>
        private static readonly Dictionary<ToolbarItemType, string> IconNames = new()
        {
            [ToolbarItemType.Open]          = "icon_open",
            [ToolbarItemType.Reload]        = "icon_reload",
            [ToolbarItemType.PrintPreview]  = "icon_print_preview",
            [ToolbarItemType.FileInfo]      = "icon_file_info",
            [ToolbarItemType.Search]        = "icon_search",
            [ToolbarItemType.FindDialog]    = "icon_find_dialog",
            [ToolbarItemType.FindNext]      = "icon_find_next",
            [ToolbarItemType.FindPrev]      = "icon_find_prev",
            [ToolbarItemType.RangeSearch]   = "icon_range_search",
            [ToolbarItemType.GoToLine]      = "icon_goto_line",
            [ToolbarItemType.GoToTimestamp] = "icon_goto_timestamp",
            [ToolbarItemType.NavBack]       = "icon_nav_back",
            [ToolbarItemType.NavForward]    = "icon_nav_forward",
            [ToolbarItemType.Filter]        = "icon_filter",
            [ToolbarItemType.Navigator]     = "icon_nav",
            [ToolbarItemType.MultiFileGrep]   = "icon_multi_file_grep",
            [ToolbarItemType.Aggregate]       = "icon_aggregate",
            [ToolbarItemType.RegexExtract]    = "icon_regex_extract",
            [ToolbarItemType.BookmarkList]  = "icon_bookmark",
            [ToolbarItemType.BookmarkToggle] = "icon_bookmark_toggle",
            [ToolbarItemType.NextBookmark]  = "icon_bookmark_next",
            [ToolbarItemType.Highlight]     = "icon_highlight",
            [ToolbarItemType.FileHighlight] = "icon_file_highlight",
            [ToolbarItemType.LongLine]      = "icon_long_line",
            [ToolbarItemType.EncodingError] = "icon_encoding_error",
            [ToolbarItemType.ColumnView]    = "icon_column_view",
            [ToolbarItemType.HexView]       = "icon_hex_view",
            [ToolbarItemType.Tail]          = "icon_tail",
            [ToolbarItemType.ControlChars]  = "icon_pilcrow",
            [ToolbarItemType.Minimap]  = "icon_minimap",
            [ToolbarItemType.FoldToggle] = "icon_fold",
            [ToolbarItemType.WrapToggle] = "icon_wrap",
            [ToolbarItemType.AiQuestion]  = "icon_ai_question",
            [ToolbarItemType.AiScript]    = "icon_ai_script",
            [ToolbarItemType.AiHighlight] = "icon_ai_highlight",
            [ToolbarItemType.ExternalEditor] = "icon_external_editor",
            [ToolbarItemType.AlwaysOnTop] = "icon_always_on_top",
            [ToolbarItemType.Encoding]      = "icon_encoding",
        };

        // ── Glyph fallback ────────────────────────────────────────────────────
        // Each entry: (glyph char, font family). Segoe MDL2 Assets is the
        // first choice because it's bundled with modern Windows; types with no
        // suitable MDL2 glyph use a graphically similar character in Segoe UI.
        private static readonly Dictionary<ToolbarItemType, (string Glyph, string Font)> Defs = new()
        {
            [ToolbarItemType.Open]          = ("\uE8E5", DocFont),
            [ToolbarItemType.Reload]        = ("\uE72C", DocFont),
            [ToolbarItemType.PrintPreview]  = ("\uE749", DocFont),
            [ToolbarItemType.FileInfo]      = ("\uE946", DocFont),
            [ToolbarItemType.Search]        = ("\uE721", DocFont),
            [ToolbarItemType.FindDialog]    = ("\uE721", DocFont),
            [ToolbarItemType.FindNext]      = ("\uE721", DocFont),
            [ToolbarItemType.FindPrev]      = ("\uE76B", DocFont),
            [ToolbarItemType.RangeSearch]   = ("\uE71E", DocFont),
            [ToolbarItemType.GoToLine]      = ("\uE8BC", DocFont),
            [ToolbarItemType.GoToTimestamp] = ("\uE787", DocFont),
            [ToolbarItemType.NavBack]       = ("\uE72B", DocFont),
            [ToolbarItemType.NavForward]    = ("\uE72A", DocFont),
            [ToolbarItemType.Filter]        = ("\uE71C", DocFont),
            [ToolbarItemType.MultiFileGrep]   = ("\uE896", DocFont),
            [ToolbarItemType.Aggregate]       = ("\uE9F9", DocFont),
            [ToolbarItemType.RegexExtract]    = ("\uE783", DocFont),
            [ToolbarItemType.BookmarkList]  = ("\uE8D3", DocFont),
            [ToolbarItemType.BookmarkToggle] = ("\uE734", DocFont),
            [ToolbarItemType.NextBookmark]  = ("\uE735", DocFont),
            [ToolbarItemType.Navigator]     = ("\uE81D", DocFont),
            [ToolbarItemType.AiQuestion]    = ("\uE8B8", DocFont),
            [ToolbarItemType.AiScript]      = ("\uE932", DocFont),
            [ToolbarItemType.AiHighlight]   = ("\uE706", DocFont),
            [ToolbarItemType.Highlight]     = ("\uE706", DocFont),
            [ToolbarItemType.FileHighlight] = ("\uE896", DocFont),
            [ToolbarItemType.LongLine]      = ("\uE8EC", DocFont),
            [ToolbarItemType.EncodingError] = ("\uE7BA", DocFont),
            [ToolbarItemType.Minimap]       = ("▤", BodyFont),     // no MDL2 glyph, fall back to block char
            [ToolbarItemType.FoldToggle]    = ("▸", BodyFont),     // small right-pointing triangle
            [ToolbarItemType.WrapToggle]    = ("↵", BodyFont),      // carriage-return arrow for line wrap
            [ToolbarItemType.ExternalEditor] = ("\uE70F", DocFont),   // Edit
            [ToolbarItemType.AlwaysOnTop] = ("\uE840", DocFont),      // Pin
            [ToolbarItemType.ControlChars]  = ("¶", BodyFont),       // pilcrow — no MDL2 glyph, fall back to Segoe UI
            [ToolbarItemType.Encoding]      = ("A", BodyFont),       // fallback if PNG missing
        };

        /// <summary>
        /// Holds only drawn images (custom icons and glyphs). PNG results come from IconManager and
        /// are never added here, so ClearCache never disposes them.
        /// </summary>
        private static readonly Dictionary<(ToolbarItemType Type, int Size), Image> _cache = new();

        /// <summary>
        /// Get an icon Image for the specified toolbar type. First tries the
        /// Resources/Icons/icon_*.png source (resized with high-quality bicubic),
        /// then falls back to custom-drawn icons or MDL2/Segoe glyph rendering,
        /// then to null.
        /// </summary>
        public static Image? GetIcon(ToolbarItemType type, int size = 16)
        {
            // PNG lookup runs before the cache check, so a type with a PNG never reaches the glyph
            // cache. Its caching and disposal are up to IconManager.
            if (IconNames.TryGetValue(type, out var pngName))
            {
                var resized = IconManager.GetResized(pngName, size, size);
                if (resized != null) return resized;
                // PNG missing from Resources/Icons — fall through to glyph path.
            }
            // Cache by (type, size) and return the shared cached image. The cache
            // grows by one entry per (type, size) — a few dozen, stable for the
            // session — so it is not a per-call leak. Callers must not dispose
            // the shared instance.
            var key = (type, size);
            // A cached image is shared by every caller. Disposing it would break every toolbar
            // button that holds the same instance.
            if (_cache.TryGetValue(key, out var cached)) return cached;

            // Synthesised icons (variant search magnifiers, fold rail) are
            // hand-drawn so each state gets its own distinct visual.
            var custom = RenderCustomIcon(type, size);
            // Custom drawings take priority over Defs. FindNext, FindDialog and RangeSearch also
            // have Defs entries, but those entries are used only through GetFallbackGlyph when no
            // PNG exists.
            if (custom != null)
            {
                _cache[key] = custom;
                return custom;
            }

            // A type with no PNG, no custom drawing and no Defs entry returns null and is not
            // cached, so later calls repeat the lookup. ColumnView, HexView and Tail are covered
            // only when their PNGs load.
            if (!Defs.TryGetValue(type, out var def)) return null;

            // If the font is substituted, RenderGlyph returns a blank bitmap rather than null.
            // That blank bitmap is cached for this (type, size) until ClearCache.
            var bmp = RenderGlyph(def.Glyph, def.Font, size);
            _cache[key] = bmp;
            return bmp;
        }

        /// <summary>
        /// Return a resized PNG icon by its Resources/Icons/ name (without the .png
        /// suffix).
        /// </summary>
        public static Image? GetNamedIcon(string iconName, int size = 16)
            => IconManager.GetResized(iconName, size, size);

        /// <summary>
        /// Returns the Defs character whether or not its font is installed. Callers that show it as
        /// text get no substitution check.
        /// </summary>
        public static string? GetFallbackGlyph(ToolbarItemType type)
            => Defs.TryGetValue(type, out var def) ? def.Glyph : null;

        /// <summary>
        /// Plain-text fallback for menu items that still have no usable Unicode
        /// symbol in common fonts. Keeping this separate from Defs lets us use
        /// documented MDL2 codepoints for the newer icons without pretending a
        /// fallback glyph renders on every machine.
        /// </summary>
        public static string? GetFallbackText(ToolbarItemType type)
        {
            // These three types have no Defs entry, so without these cases the fallback would be
            // null and the menu item would show no symbol at all.
            return type switch
            {
                ToolbarItemType.ColumnView => "CSV",
                ToolbarItemType.HexView => "HEX",
                ToolbarItemType.Tail => "tail",
                _ => GetFallbackGlyph(type)
            };
        }

        private static Bitmap RenderGlyph(string glyph, string fontFamily, int size)
        {
            // Render at 4x then downscale for crisp anti-aliasing.
            int hi = size * 4;
            // The premultiplied ARGB format keeps the transparent background correct when the
            // image is scaled down with bicubic filtering.
            var bmp = new Bitmap(hi, hi, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // A glyph box of 78% of the canvas leaves margin for glyphs that extend past their
                // em box. With size 16, hi is 64 and the font is about 49.9 px.
                float fsize = hi * 0.78f;

                // Verify the font is actually available. If the family name maps
                // to a different font than what we asked for, the GDI Font constructor
                // silently substitutes and the glyph would render as a box.
                // Detect the substitution by checking the resolved family name.
                try
                {
                    using var font = new Font(fontFamily, fsize, GraphicsUnit.Pixel);
                    // Font substitution shows up only in the resolved name, so a mismatch is
                    // treated as the font being unavailable.
                    if (!font.Name.Equals(fontFamily, StringComparison.OrdinalIgnoreCase))
                    {
                        // This early return leaves the using block and disposes the Graphics. The
                        // supersampled bitmap must be disposed here because the shared dispose at
                        // the end is skipped.
                        bmp.Dispose();
                        return new Bitmap(size, size, PixelFormat.Format32bppPArgb);
                    }
                    // NoClip lets glyph parts that overhang the layout rectangle still draw. The
                    // downscale step crops at the canvas edge anyway.
                    var sf = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center,
                        FormatFlags = StringFormatFlags.NoClip
                    };
                    // SystemBrushes.ControlText follows the current system colour when the glyph
                    // is drawn. A later theme change is not picked up until the cache is cleared.
                    g.DrawString(glyph, font, SystemBrushes.ControlText,
                        new RectangleF(0, 0, hi, hi), sf);
                }
                catch { /* draw nothing on any error */ }
            }

            var outBmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
            using (var og = Graphics.FromImage(outBmp))
            {
                og.Clear(Color.Transparent);
                og.InterpolationMode = InterpolationMode.HighQualityBicubic;
                og.SmoothingMode = SmoothingMode.HighQuality;
                og.PixelOffsetMode = PixelOffsetMode.HighQuality;
                og.CompositingQuality = CompositingQuality.HighQuality;
                // The whole 4× canvas maps onto size×size, so each output pixel averages a 4×4
                // block. For size 16 that is 64→16.
                og.DrawImage(bmp, new Rectangle(0, 0, size, size),
                    new Rectangle(0, 0, hi, hi), GraphicsUnit.Pixel);
            }
            bmp.Dispose();
            return outBmp;
        }

        private enum SearchVariant { Next, Dialog, Range }

        private static Bitmap? RenderCustomIcon(ToolbarItemType type, int size)
        {
            return type switch
            {
                ToolbarItemType.FindNext => RenderSearchVariantIcon(size, SearchVariant.Next),
                ToolbarItemType.FindDialog => RenderSearchVariantIcon(size, SearchVariant.Dialog),
                ToolbarItemType.RangeSearch => RenderSearchVariantIcon(size, SearchVariant.Range),
                ToolbarItemType.FoldToggle => RenderFoldToggleIcon(size),
                _ => null
            };
        }

        /// <summary>
        /// Toolbar magnifier with a dark glass/handle and a blue variant mark.
        /// Variants are intentionally different enough to be understandable in
        /// the toolbar: Next means "go forward", Dialog means "search options",
        /// Range means "filter a line range".
        /// </summary>
        private static Bitmap RenderSearchVariantIcon(int size, SearchVariant variant)
        {
            // Design coordinates are laid out on a 16-unit grid. Multiplying by u=4 fills the hi
            // canvas only when size is 16, so other sizes scale the same drawing: smaller sizes
            // crop it, larger sizes leave empty space.
            int hi = size * 4;                  // match the 4× supersampling rule
            // u is fixed at 4 rather than derived from size. For example, at size 24 the canvas is
            // 96 px but the drawing still spans about 64 px.
            float u = 4f;                       // single design coordinate == one final pixel

            var bmp = new Bitmap(hi, hi, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using var outline = new Pen(Color.FromArgb(32, 32, 32), 1.75f * u)
                { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                using var blue = new Pen(Color.FromArgb(0, 120, 212), 1.65f * u)
                { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                using var accent = new SolidBrush(Color.FromArgb(0, 120, 212));

                // The lens occupies about 2.1–9.5 units. The handle starts at 8.4 so it overlaps
                // the rim and joins it without a gap.
                var lens = new RectangleF(2.1f * u, 2.1f * u, 7.4f * u, 7.4f * u);
                g.DrawEllipse(outline, lens);
                // The handle runs diagonally to 13.3, which leaves the upper-right area (x ≥ ~10)
                // free for the blue variant marks.
                g.DrawLine(outline, 8.4f * u, 8.4f * u, 13.3f * u, 13.3f * u);

                switch (variant)
                {
                    case SearchVariant.Next:
                        // Classic "next match" down arrow beside the glass.
                        g.DrawLine(blue, 12.3f * u, 2.2f * u, 12.3f * u, 8.3f * u);
                        // The arrowhead tips end at 8.5, slightly below the 8.3 shaft end, so the
                        // round caps merge into one point.
                        g.DrawLine(blue, 9.9f * u, 6.0f * u, 12.3f * u, 8.5f * u);
                        g.DrawLine(blue, 14.7f * u, 6.0f * u, 12.3f * u, 8.5f * u);
                        break;

                    case SearchVariant.Dialog:
                        // A compact sliders/options mark, deliberately unlike
                        // the Next arrow. It says "search settings", not
                        // "move to another match".
                        g.DrawLine(blue, 11.0f * u, 2.8f * u, 15.0f * u, 2.8f * u);
                        g.DrawLine(blue, 11.0f * u, 5.2f * u, 15.0f * u, 5.2f * u);
                        g.DrawLine(blue, 11.0f * u, 7.6f * u, 15.0f * u, 7.6f * u);
                        // Each knob sits on one slider line at a different x, which makes the mark
                        // read as sliders and not a list. The knob centres are at y 2.8, 5.2 and
                        // 7.6.
                        g.FillEllipse(accent, 12.0f * u, 1.9f * u, 1.8f * u, 1.8f * u);
                        g.FillEllipse(accent, 13.4f * u, 4.3f * u, 1.8f * u, 1.8f * u);
                        g.FillEllipse(accent, 11.2f * u, 6.7f * u, 1.8f * u, 1.8f * u);
                        break;

                    case SearchVariant.Range:
                        // Opening and closing brackets mark a filtered line
                        // range. Keeping the lens makes it read as search, not
                        // as generic go-to or selection.
                        g.DrawLine(blue, 10.3f * u, 2.3f * u, 10.3f * u, 8.8f * u);
                        // The two verticals at x 10.3 and 15.0 span 2.3–8.8. The short serifs
                        // added below turn them into "[" and "]".
                        g.DrawLine(blue, 15.0f * u, 2.3f * u, 15.0f * u, 8.8f * u);
                        // The crossbar at 5.5 is the vertical midpoint of 2.3–8.8 and joins the
                        // two brackets.
                        g.DrawLine(blue, 10.3f * u, 5.5f * u, 15.0f * u, 5.5f * u);
                        g.DrawLine(blue, 10.3f * u, 2.3f * u, 11.6f * u, 2.3f * u);
                        g.DrawLine(blue, 10.3f * u, 8.8f * u, 11.6f * u, 8.8f * u);
                        g.DrawLine(blue, 13.7f * u, 2.3f * u, 15.0f * u, 2.3f * u);
                        g.DrawLine(blue, 13.7f * u, 8.8f * u, 15.0f * u, 8.8f * u);
                        break;
                }
            }

            var outBmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
            using (var og = Graphics.FromImage(outBmp))
            {
                og.Clear(Color.Transparent);
                og.InterpolationMode = InterpolationMode.HighQualityBicubic;
                og.SmoothingMode = SmoothingMode.HighQuality;
                og.PixelOffsetMode = PixelOffsetMode.HighQuality;
                og.CompositingQuality = CompositingQuality.HighQuality;
                og.DrawImage(bmp, new Rectangle(0, 0, size, size),
                    new Rectangle(0, 0, hi, hi), GraphicsUnit.Pixel);
            }
            bmp.Dispose();
            return outBmp;
        }

        /// <summary>
        /// Code-folding icon: a small gutter with a fold rail, outline rows and
        /// a blue collapsed code-block marker. It reads as text folding rather
        /// than a generic expand/bullet symbol.
        /// </summary>
        private static Bitmap RenderFoldToggleIcon(int size)
        {
            int hi = size * 4;
            // This uses the same 16-unit grid and fixed u=4 as the search icons, with the same
            // behaviour at sizes other than 16.
            float u = 4f;

            var bmp = new Bitmap(hi, hi, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using var text = new Pen(Color.FromArgb(36, 36, 36), 1.35f * u)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round,
                    LineJoin = LineJoin.Round
                };
                using var accent = new Pen(Color.FromArgb(0, 120, 212), 1.6f * u)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round,
                    LineJoin = LineJoin.Round
                };
                using var rail = new SolidBrush(Color.FromArgb(90, 90, 90));
                using var blue = new SolidBrush(Color.FromArgb(0, 120, 212));

                // Nudge only the "fold" icon down in its supersampled
                // coordinates so it sits visually centred next to the other
                // toolbar symbols.
                float yf = 0.8f * u;

                // Gutter rail + fold ticks/dots.
                g.DrawLine(text, 3.9f * u, 2.7f * u + yf, 3.9f * u, 12.0f * u + yf);
                g.DrawLine(text, 3.9f * u, 5.1f * u + yf, 7.2f * u, 5.1f * u + yf);
                g.DrawLine(text, 3.9f * u, 10.6f * u + yf, 7.2f * u, 10.6f * u + yf);
                // The top rail dot is centred on the rail at x 3.9 (2.8 + 1.1). The tick dots are
                // centred at 7.5, just beyond the tick ends at 7.2.
                g.FillEllipse(rail, 2.8f * u, 2.0f * u + yf, 2.2f * u, 2.2f * u);
                g.FillEllipse(rail, 6.6f * u, 4.2f * u + yf, 1.8f * u, 1.8f * u);
                g.FillEllipse(rail, 6.6f * u, 9.7f * u + yf, 1.8f * u, 1.8f * u);

                // Code rows above and below the collapsed block.
                g.DrawLine(text, 9.0f * u, 4.3f * u + yf, 13.6f * u, 4.3f * u + yf);
                g.DrawLine(text, 9.0f * u, 6.1f * u + yf, 12.4f * u, 6.1f * u + yf);
                g.DrawLine(text, 9.0f * u, 10.0f * u + yf, 13.6f * u, 10.0f * u + yf);
                g.DrawLine(text, 9.0f * u, 11.8f * u + yf, 12.4f * u, 11.8f * u + yf);

                // Small collapsed block marker.
                var marker = new[]
                {
                    new PointF(11.2f * u, 7.0f * u + yf),
                    new PointF(14.0f * u, 8.4f * u + yf),
                    new PointF(11.2f * u, 9.8f * u + yf)
                };
                // The triangle's tip, x 14.0, y 8.4, lies on the accent line's y, so the line runs
                // through the marker's point.
                g.FillPolygon(blue, marker);
                g.DrawLine(accent, 10.2f * u, 8.4f * u + yf, 14.6f * u, 8.4f * u + yf);
            }

            var outBmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
            using (var og = Graphics.FromImage(outBmp))
            {
                og.Clear(Color.Transparent);
                og.InterpolationMode = InterpolationMode.HighQualityBicubic;
                og.SmoothingMode = SmoothingMode.HighQuality;
                og.PixelOffsetMode = PixelOffsetMode.HighQuality;
                og.CompositingQuality = CompositingQuality.HighQuality;
                og.DrawImage(bmp, new Rectangle(0, 0, size, size),
                    new Rectangle(0, 0, hi, hi), GraphicsUnit.Pixel);
            }
            bmp.Dispose();
            return outBmp;
        }

        /// <summary>
        /// Disposes only the glyph and custom images held here. Any caller still holding one of
        /// these instances is left with a disposed image, so call this only when the icons are
        /// being rebuilt.
        /// </summary>
        public static void ClearCache()
        {
            // Values are read while iterating and the clear happens after, so the dictionary is
            // not changed during enumeration.
            foreach (var img in _cache.Values) img.Dispose();
            _cache.Clear();
        }
    }
}
