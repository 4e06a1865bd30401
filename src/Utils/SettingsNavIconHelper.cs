/*
 * Draws small line-art icons for a settings list and caches each finished image. A call first
 * checks the cache, keyed by icon key, pixel size and colour as ARGB. On a miss it draws at four
 * times the requested size, using a 16-unit coordinate grid, then scales the result down with
 * bicubic filtering into a new bitmap. That bitmap is stored and returned, so repeated calls with
 * the same arguments return the same instance. An unknown key gets a plain ring, which is cached
 * like any other.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace LargeFileViewer.Utils;

/// <summary>
/// Monoline icons for the settings navigation list, drawn in the row's text colour on a 16-unit
/// grid at 4x and scaled down, as ToolbarIconHelper draws its glyphs. Cached per key, size and
/// colour; callers must not dispose the shared images.
/// </summary>
public static class SettingsNavIconHelper
{
    /// <summary>
    /// Entries are only ever added, never removed; the colour is keyed as ARGB, so two Color values
    /// with the same ARGB share one image.
    /// </summary>
    private static readonly Dictionary<(string Key, int Size, int Argb), Image> _cache = new();

    public static Image GetIcon(string iconKey, int size, Color color)
    {
        var cacheKey = (iconKey, size, color.ToArgb());
        if (_cache.TryGetValue(cacheKey, out var cached)) return cached;

        // For size 16: hi = 64 and u = 4, so a grid point (8, 8) lands at pixel (32, 32), and the
        // 1.4-unit pen is 5.6 px wide before the 4:1 reduction.
        int hi = size * 4;
        float u = hi / 16f;
        // The large bitmap is only a drawing surface and is disposed on return; the scaled copy
        // below is what callers receive.
        using var bmp = new Bitmap(hi, hi, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.4f * u) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            using var brush = new SolidBrush(color);
            // These helpers take grid units and multiply by u, so the shapes below read as
            // coordinates on the 16-unit grid.
            void Line(float x1, float y1, float x2, float y2) => g.DrawLine(pen, x1 * u, y1 * u, x2 * u, y2 * u);
            void Rect(float x, float y, float w, float h) => g.DrawRectangle(pen, x * u, y * u, w * u, h * u);
            void Dot(float cx, float cy, float r) => g.FillEllipse(brush, (cx - r) * u, (cy - r) * u, 2 * r * u, 2 * r * u);

            switch (iconKey)
            {
                case "general": // gear: ring with eight teeth
                    g.DrawEllipse(pen, 5 * u, 5 * u, 6 * u, 6 * u);
                    for (int i = 0; i < 8; i++)
                    {
                        // Teeth run at 45-degree steps from radius 3, the ring's edge, out to 5.5;
                        // for example, i = 2 gives a = π/2 and a tooth from (8, 11) to (8, 13.5).
                        double a = i * Math.PI / 4;
                        Line(8 + 3 * (float)Math.Cos(a), 8 + 3 * (float)Math.Sin(a), 8 + 5.5f * (float)Math.Cos(a), 8 + 5.5f * (float)Math.Sin(a));
                    }
                    break;
                case "display": // monitor on a stand
                    Rect(2, 3, 12, 8);
                    Line(8, 11, 8, 13.5f);
                    Line(5, 13.5f, 11, 13.5f);
                    break;
                case "log": // page of lines
                    Rect(3, 2, 10, 12);
                    Line(5.5f, 5.5f, 10.5f, 5.5f);
                    Line(5.5f, 8, 10.5f, 8);
                    Line(5.5f, 10.5f, 9, 10.5f);
                    break;
                case "highlight": // marker stroke under a text line
                    // Alpha 110 of 255 makes the band translucent, so the line drawn over it stays
                    // visible.
                    using (var mark = new SolidBrush(Color.FromArgb(110, color)))
                        g.FillRectangle(mark, 2 * u, 6 * u, 12 * u, 5 * u);
                    Line(3, 8.5f, 13, 8.5f);
                    break;
                case "extension": // page with a folded corner
                    // The outline repeats its first point, because DrawLines draws an open path
                    // and does not close it.
                    g.DrawLines(pen, new[] { new PointF(3 * u, 2 * u), new PointF(10 * u, 2 * u), new PointF(13 * u, 5 * u), new PointF(13 * u, 14 * u), new PointF(3 * u, 14 * u), new PointF(3 * u, 2 * u) });
                    g.DrawLines(pen, new[] { new PointF(10 * u, 2 * u), new PointF(10 * u, 5 * u), new PointF(13 * u, 5 * u) });
                    break;
                case "tail": // arrow down onto the last line
                    Line(8, 2, 8, 10);
                    Line(5, 7, 8, 10);
                    Line(11, 7, 8, 10);
                    Line(3, 13.5f, 13, 13.5f);
                    break;
                case "advanced": // three sliders
                    for (int i = 0; i < 3; i++)
                    {
                        Line(2, 4 + 4 * i, 14, 4 + 4 * i);
                        // Rows sit at y = 4, 8 and 12, and each row puts its knob at a different x
                        // position (5, 11, then 7).
                        Dot(new[] { 5f, 11f, 7f }[i], 4 + 4 * i, 1.6f);
                    }
                    break;
                case "toolbar": // bar with three buttons
                    Rect(1.5f, 4, 13, 8);
                    for (int i = 0; i < 3; i++) Dot(4.5f + 3.5f * i, 8, 1.2f);
                    break;
                case "keys": // keyboard
                    Rect(1.5f, 4, 13, 8);
                    // The four key dots fall at x = 4, 6.7, 9.4 and 12.1, above a space bar at y =
                    // 9.5.
                    for (int i = 0; i < 4; i++) Dot(4 + 2.7f * i, 6.8f, 0.7f);
                    Line(5, 9.5f, 11, 9.5f);
                    break;
                case "ai": // four-point sparkle
                    g.FillPolygon(brush, new[] { new PointF(8 * u, 1.5f * u), new PointF(9.5f * u, 6.5f * u), new PointF(14.5f * u, 8 * u), new PointF(9.5f * u, 9.5f * u), new PointF(8 * u, 14.5f * u), new PointF(6.5f * u, 9.5f * u), new PointF(1.5f * u, 8 * u), new PointF(6.5f * u, 6.5f * u) });
                    break;
                default:
                    g.DrawEllipse(pen, 3 * u, 3 * u, 10 * u, 10 * u);
                    break;
            }
        }

        var outBmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        using (var og = Graphics.FromImage(outBmp))
        {
            og.Clear(Color.Transparent);
            og.InterpolationMode = InterpolationMode.HighQualityBicubic;
            og.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // The whole hi×hi source is drawn into size×size, a 4:1 reduction that turns the
            // antialiased strokes into soft, thin lines.
            og.DrawImage(bmp, new Rectangle(0, 0, size, size), new Rectangle(0, 0, hi, hi), GraphicsUnit.Pixel);
        }
        _cache[cacheKey] = outBmp;
        return outBmp;
    }
}
