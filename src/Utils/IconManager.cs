/*
 * Loads named PNG icons, first from embedded assembly resources and then from a Resources/Icons
 * folder beside the assembly, and caches them by name. GetResized builds on Get, producing a
 * separate bitmap of the requested size and caching it under name plus size. Failed lookups are
 * cached as null, so a missing icon is not searched again until ClearCache, which disposes every
 * cached image, including ones already handed out to callers.
 */
using System.Drawing;
using System.IO;

namespace LargeFileViewer.Utils;

/// <summary>
/// 組み込みアイコンリソース (Resources/Icons/*.png) をロードするユーティリティ。
/// 実行時に埋め込みリソース → ファイルシステムの順で解決する。
/// </summary>
public static class IconManager
{
    private static readonly Dictionary<string, Image?> _cache = new();
    private static readonly Dictionary<string, Image?> _resizedCache = new();
    private static readonly System.Reflection.Assembly _asm =
        System.Reflection.Assembly.GetExecutingAssembly();

    /// <summary>
    /// Embedded resource names are this prefix, the icon name and ".png", joined as given.
    /// </summary>
    private const string ResourcePrefix = "LargeFileEditor.Resources.Icons.";

    /// <summary>リソース名から Image を取得する (キャッシュ付き)</summary>
    public static Image? Get(string name)
    {
        // A cached null also counts as a hit, so a known-missing icon returns null at once.
        if (_cache.TryGetValue(name, out Image? cached)) return cached;

        // 1) Assembly 埋め込みリソース
        string resName = ResourcePrefix + name + ".png";
        try
        {
            using var stream = _asm.GetManifestResourceStream(resName);
            if (stream != null)
            {
                var img = Image.FromStream(stream);
                _cache[name] = img;
                return img;
            }
        }
        catch { /* fall through */ }

        // 2) ファイルシステム (Resources/Icons フォルダ)
        try
        {
            // A null directory name falls back to the application base directory.
            string dir = Path.GetDirectoryName(_asm.Location) ?? AppContext.BaseDirectory;
            string filePath = Path.Combine(dir, "Resources", "Icons", name + ".png");
            if (File.Exists(filePath))
            {
                // ロック回避のためバイト列コピー
                var bytes = File.ReadAllBytes(filePath);
                using var ms = new MemoryStream(bytes);
                var img = Image.FromStream(ms);
                _cache[name] = img;
                return img;
            }
        }
        catch { /* fall through */ }

        _cache[name] = null;
        return null;
    }

    /// <summary>
    /// 指定サイズに揃えたアイコンを返す (キャッシュ付き)。
    /// </summary>
    public static Image? GetResized(string name, int width, int height)
    {
        // The size is part of the key, so "save" at 16×16 and at 24×24 are cached as "save_16x16"
        // and "save_24x24".
        string key = $"{name}_{width}x{height}";
        if (_resizedCache.TryGetValue(key, out Image? cached)) return cached;

        Image? src = Get(name);
        if (src == null)
        {
            _resizedCache[key] = null;
            return null;
        }

        Bitmap dst;
        // Even at equal size a new bitmap is made, so the two caches never hold the same object
        // and ClearCache disposes each image once.
        if (src.Width == width && src.Height == height)
        {
            // 既に同サイズならクローンするだけ (元ファイルに依存しない)
            dst = new Bitmap(src);
        }
        else
        {
            // The whole source is drawn into the full target rectangle, so it is stretched without
            // keeping its aspect ratio when the proportions differ.
            dst = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(dst);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.DrawImage(src,
                new Rectangle(0, 0, width, height),
                new Rectangle(0, 0, src.Width, src.Height),
                GraphicsUnit.Pixel);
        }

        _resizedCache[key] = dst;
        return dst;
    }

    /// <summary>アセンブリに含まれるリソース名の一覧を返す</summary>
    public static IEnumerable<string> ListResources()
        => _asm.GetManifestResourceNames();

    /// <summary>キャッシュをクリアしてリソースを再読み込みする</summary>
    public static void ClearCache()
    {
        foreach (var img in _cache.Values) img?.Dispose();
        _cache.Clear();
        foreach (var img in _resizedCache.Values) img?.Dispose();
        _resizedCache.Clear();
    }
}
