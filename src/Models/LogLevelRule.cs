/*
 * Describes one highlighting rule: a pattern, either plain text or a regex, matched
 * case-insensitively against text, with a foreground color and an optional background color given
 * as "#RRGGBB" strings. Callers can test a line with IsMatch, get match spans from GetMatchRanges,
 * or get raw pattern bytes from GetPatternBytes when the pattern is plain ASCII. The compiled
 * regex and the pattern bytes are cached per instance and rebuilt whenever Pattern changes.
 */
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace LargeFileViewer.Models;

public sealed class LogLevelRule
{
    /// <summary>
    /// Holds the compiled regex and the Pattern string it was built from. The two are compared on
    /// each call, so editing Pattern causes a rebuild.
    /// </summary>
    private Regex? _cachedRegex;
    private string? _cachedPattern;

    public bool Enabled { get; set; } = true;
    public bool IsRegex { get; set; }
    public string Pattern { get; set; } = "";
    public bool FullLine { get; set; } = true;
    public string ForeColor { get; set; } = "#000000";
    public string BackColor { get; set; } = "";

    // Cache uppercase ASCII pattern bytes for byte-level matching
    private byte[]? _patternBytes;
    /// <summary>
    /// Records which Pattern the cached bytes belong to. It is also set when the result was null,
    /// so a non-ASCII pattern is not re-checked on every call.
    /// </summary>
    private string? _patternBytesFor;

    public Color GetForeColor()
    {
        return ParseColor(ForeColor, Color.Black);
    }

    public Color? GetBackColor()
    {
        // An empty BackColor means no background at all. A nonempty value that cannot be parsed
        // yields Transparent rather than null.
        return string.IsNullOrEmpty(BackColor) ? null : ParseColor(BackColor, Color.Transparent);
    }

    private static Color ParseColor(string hex, Color fallback)
    {
        try
        {
            // Only six hex digits after the '#' is stripped are accepted. "#FFF" or an eight-digit
            // value falls through to the fallback, and bad hex digits throw into the empty catch.
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
                return Color.FromArgb(
                    Convert.ToInt32(hex.Substring(0, 2), 16),
                    Convert.ToInt32(hex.Substring(2, 2), 16),
                    Convert.ToInt32(hex.Substring(4, 2), 16));
        }
        catch { }
        return fallback;
    }

    /// <summary>Returns uppercase ASCII pattern bytes for byte-level matching, or null for non-ASCII/regex.</summary>
    public byte[]? GetPatternBytes()
    {
        if (IsRegex || string.IsNullOrEmpty(Pattern))
            return null;
        // A cache hit also returns a cached null for a non-ASCII pattern.
        if (_patternBytesFor == Pattern)
            return _patternBytes;
        _patternBytesFor = Pattern;
        // UTF8 byte count == char count iff all chars <= 0x7F — fast ASCII test
        if (Encoding.UTF8.GetByteCount(Pattern) != Pattern.Length)
        {
            _patternBytes = null;
            return null;
        }
        // Stores the uppercased form, so "warn" gives the bytes of "WARN". Matching these bytes
        // against text is left to the caller.
        _patternBytes = Encoding.ASCII.GetBytes(Pattern.ToUpperInvariant());
        return _patternBytes;
    }

    public bool IsMatch(string text)
    {
        if (!Enabled || string.IsNullOrEmpty(Pattern))
            return false;

        if (IsRegex)
        {
            if (_cachedRegex == null || _cachedPattern != Pattern)
            {
                // An invalid regex returns false without caching anything. It is compiled again,
                // and fails again, on every call until Pattern changes.
                try { _cachedRegex = new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled); }
                catch { return false; }
                _cachedPattern = Pattern;
            }
            return _cachedRegex.IsMatch(text);
        }

        // Plain patterns use a case-insensitive ordinal substring test.
        return text.Contains(Pattern, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Returns the (start, length) ranges of all matches within <paramref name="text"/>.</summary>
    public IReadOnlyList<(int Start, int Length)> GetMatchRanges(string text)
    {
        if (!Enabled || string.IsNullOrEmpty(Pattern) || string.IsNullOrEmpty(text))
            return Array.Empty<(int, int)>();

        var result = new List<(int, int)>();

        if (IsRegex)
        {
            if (_cachedRegex == null || _cachedPattern != Pattern)
            {
                // Uses the same cache as IsMatch. An invalid pattern gives an empty list.
                try { _cachedRegex = new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled); }
                catch { return result; }
                _cachedPattern = Pattern;
            }
            foreach (Match m in _cachedRegex.Matches(text))
                result.Add((m.Index, m.Length));
        }
        else
        {
            int start = 0;
            while (true)
            {
                int idx = text.IndexOf(Pattern, start, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;
                result.Add((idx, Pattern.Length));
                // The search resumes after the whole match, so hits never overlap: "aaaa" with
                // pattern "aa" gives (0,2) and (2,2).
                start = idx + Pattern.Length;
            }
        }

        return result;
    }
}
