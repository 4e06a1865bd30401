using LargeFileViewer.Core;

namespace LargeFileEditor.Core;

/// <summary>
/// Splits one logical line into the rows it takes on screen: at ColumnWidth characters in
/// WrapToColumn, at PixelWidth (measured with Font) in WrapToWindow, not at all in NoWrap.
/// The pieces always concatenate back to the original text. Results are cached per text.
/// </summary>
public class WrapEngine
{
    private readonly int _cacheSize;
    private readonly Dictionary<string, string[]> _cache = new();
    private readonly Dictionary<char, int> _charWidths = new();
    private WrapMode _mode = WrapMode.NoWrap;
    private int _columnWidth = 120;
    private int _pixelWidth;
    private int _tabWidth = 4;
    private int _spaceWidth = 8;
    private Font? _font;

    public WrapEngine(int cacheSize) => _cacheSize = Math.Max(1, cacheSize);

    public WrapMode Mode { get => _mode; set { if (_mode != value) { _mode = value; ClearCache(); } } }
    public int ColumnWidth { get => _columnWidth; set { if (_columnWidth != value) { _columnWidth = value; ClearCache(); } } }
    public int PixelWidth { get => _pixelWidth; set { if (_pixelWidth != value) { _pixelWidth = value; ClearCache(); } } }
    public int TabWidth { get => _tabWidth; set { if (_tabWidth != value) { _tabWidth = value; ClearCache(); } } }
    public int SpaceWidth { get => _spaceWidth; set { if (_spaceWidth != value) { _spaceWidth = value; ClearCache(); } } }
    public int LineHeight { get; set; }

    public Font? Font
    {
        get => _font;
        set { _font = value; _charWidths.Clear(); ClearCache(); }
    }

    public void ClearCache() => _cache.Clear();

    public string[] Split(string text)
    {
        text ??= string.Empty;
        if (_mode == WrapMode.NoWrap || text.Length == 0) return new[] { text };
        if (_cache.TryGetValue(text, out var cached)) return cached;

        // Columns and pixels are walked the same way: a tab advances to the next tab stop
        // (counted from the row start, since each row is drawn from the left edge).
        bool byColumn = _mode == WrapMode.WrapToColumn;
        int limit = byColumn ? Math.Max(1, _columnWidth) : Math.Max(1, _pixelWidth);
        int tabStep = Math.Max(1, _tabWidth) * (byColumn ? 1 : Math.Max(1, _spaceWidth));
        var rows = new List<string>();
        int rowStart = 0, pos = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            int next = c == '\t' ? (pos / tabStep + 1) * tabStep : pos + (byColumn ? 1 : CharWidth(c));
            if (next > limit && i > rowStart)
            {
                rows.Add(text.Substring(rowStart, i - rowStart));
                rowStart = i;
                next = c == '\t' ? tabStep : (byColumn ? 1 : CharWidth(c));
            }
            pos = next;
        }
        rows.Add(text.Substring(rowStart));

        var result = rows.ToArray();
        if (_cache.Count >= _cacheSize) _cache.Clear();
        _cache[text] = result;
        return result;
    }

    private int CharWidth(char c)
    {
        if (c == ' ' && _spaceWidth > 0) return _spaceWidth;
        if (_font == null) return Math.Max(1, _spaceWidth);
        if (!_charWidths.TryGetValue(c, out int w))
        {
            w = TextRenderer.MeasureText(c.ToString(), _font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
            _charWidths[c] = w;
        }
        return w;
    }
}
