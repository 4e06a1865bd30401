/*
 * Locates the first offset of a byte pattern in a file, starting at a given offset and optionally
 * wrapping back to the start, and returns null when nothing is found or the file can't be read.
 * Text is encoded to bytes, and hex strings are parsed either strictly into exact bytes or into
 * value/mask pairs that allow '?' nibbles. Exact patterns go through FindBytes and a
 * Horspool-style SearchForward. Masked patterns go through FindBytesMasked and a byte-by-byte
 * SearchForwardMasked. Both search paths open the file per call and read it in overlapping chunks.
 */
using System;
using System.IO;

namespace LargeFileViewer.Core;

/// <summary>
/// Searches files for text and hex byte patterns.
/// </summary>
public sealed class HexSearchEngine
{
    /// <summary>
    /// Size of each chunk read from disk; the search buffers add the pattern length so a chunk can
    /// hold a match that begins near its end.
    /// </summary>
    private const int BufferSize = 256 * 1024;

    /// <summary>
    /// Finds the first occurrence of <paramref name="text"/> in the file, using <paramref name="encoding"/> to convert to bytes.
    /// </summary>
    public long? FindText(string filePath, long startOffset, string text, System.Text.Encoding encoding, bool wrapAround = true)
    {
        // Empty text returns null before any encoding or file access.
        if (string.IsNullOrEmpty(text))
            return null;

        byte[] pattern;
        // Any exception while encoding the text is treated as "not found" rather than surfaced.
        try
        {
            pattern = encoding.GetBytes(text);
        }
        catch
        {
            return null;
        }

        return FindBytes(filePath, startOffset, pattern, wrapAround);
    }

    /// <summary>
    /// Finds the first occurrence of hex pattern. Accepts "19 64 01 11" or "1964 01 11" (spaces ignored) or compact "1964 0111".
    /// </summary>
    public long? FindHex(string filePath, long startOffset, string hexPattern, bool wrapAround = true)
    {
        // Uses the strict parser, so a pattern containing '?' yields null here and no search is
        // run.
        byte[] pattern = ParseHexPattern(hexPattern);
        if (pattern == null || pattern.Length == 0)
            return null;

        return FindBytes(filePath, startOffset, pattern, wrapAround);
    }

    /// <summary>Returns true if <paramref name="hexPattern"/> is a valid hex pattern (pairs of a–f0–9). Allows "19 64 01 11" or compact "1964 0111".</summary>
    public static bool IsValidHexPattern(string? hexPattern) => ParseHexPattern(hexPattern) != null;

    /// <summary>Length of the search pattern in bytes (for status messages).</summary>
    public static int GetPatternLength(string pattern, bool isHex) => isHex ? ParseMaskedHexPattern(pattern)?.Pattern.Length ?? ParseHexPattern(pattern)?.Length ?? 0 : pattern.Length;

    /// <summary>
    /// Returns null unless the pattern has at least one '?' nibble, since ParseMaskedHexPattern
    /// rejects fully specified patterns; those must go through FindHex.
    /// </summary>
    public long? FindHexWildcard(string filePath, long startOffset, string hexPattern, bool wrapAround = true)
    {
        var parsed = ParseMaskedHexPattern(hexPattern);
        if (parsed == null || parsed.Value.Pattern.Length == 0)
            return null;

        return FindBytesMasked(filePath, startOffset, parsed.Value.Pattern, parsed.Value.Masks, wrapAround);
    }

    /// <summary>
    /// Same parse-and-search path as FindHexWildcard, so half-byte masks such as "4?" are accepted
    /// here as well.
    /// </summary>
    public long? FindHexMasked(string filePath, long startOffset, string hexPattern, bool wrapAround = true)
    {
        var parsed = ParseMaskedHexPattern(hexPattern);
        if (parsed == null || parsed.Value.Pattern.Length == 0)
            return null;

        return FindBytesMasked(filePath, startOffset, parsed.Value.Pattern, parsed.Value.Masks, wrapAround);
    }

    public static bool ContainsWildcard(string? hexPattern) => !string.IsNullOrWhiteSpace(hexPattern) && hexPattern.IndexOf('?') >= 0;

    /// <summary>
    /// Accepts only whole-byte wildcards: a mask of 0x00 marks a wildcard, 0xFF an exact byte, and
    /// any half mask (0xF0 or 0x0F) makes the result null.
    /// </summary>
    public static (byte[] Pattern, bool[] Wildcards)? ParseWildcardHexPattern(string? hexPattern)
    {
        var parsed = ParseMaskedHexPattern(hexPattern);
        if (parsed == null)
            return null;

        var wildcards = new bool[parsed.Value.Masks.Length];
        for (var i = 0; i < wildcards.Length; i++)
        {
            if (parsed.Value.Masks[i] == 0)
                wildcards[i] = true;
            else if (parsed.Value.Masks[i] != 0xFF)
                return null;
        }

        return (parsed.Value.Pattern, wildcards);
    }

    /// <summary>
    /// Produces one value byte and one mask byte per token; a set mask bit means that bit must
    /// match in the file.
    /// </summary>
    public static (byte[] Pattern, byte[] Masks)? ParseMaskedHexPattern(string? hexPattern)
    {
        if (string.IsNullOrWhiteSpace(hexPattern))
            return null;

        var tokens = NormalizeMaskedHexTokens(hexPattern);
        if (tokens == null || tokens.Count == 0)
            return null;

        var bytes = new byte[tokens.Count];
        var masks = new byte[tokens.Count];
        var hasExactNibble = false;
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token == "?")
                token = "??";
            if (token.Length != 2)
                return null;

            var hi = ParseHexNibble(token[0]);
            var lo = ParseHexNibble(token[1]);
            // ParseHexNibble returns -1 for '?', so a negative nibble is only an error when the
            // character isn't '?'.
            if ((hi < 0 && token[0] != '?') || (lo < 0 && token[1] != '?'))
                return null;

            // Example: token "4?" gives value 0x40 and mask 0xF0, which matches any byte from 0x40
            // to 0x4F.
            byte value = 0;
            byte mask = 0;
            if (token[0] != '?')
            {
                value |= (byte)(hi << 4);
                mask |= 0xF0;
            }
            if (token[1] != '?')
            {
                value |= (byte)lo;
                mask |= 0x0F;
            }

            bytes[i] = value;
            masks[i] = mask;
            if (mask != 0xFF)
                hasExactNibble = true;
        }

        // Null when every nibble is fixed (all masks 0xFF), so callers fall back to the exact-byte
        // parser; GetPatternLength relies on this ordering.
        if (!hasExactNibble)
            return null;
        return (bytes, masks);
    }

    private long? FindBytes(string filePath, long startOffset, byte[] pattern, bool wrapAround)
    {
        if (pattern.Length == 0)
            return null;

        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long fileSize = fs.Length;
            if (fileSize == 0)
                return null;
            // Clamps the start into the file, e.g. -5 becomes 0 and an offset past the end becomes
            // fileSize - 1.
            startOffset = Math.Max(0, Math.Min(startOffset, fileSize - 1));

            long from = SearchForward(fs, startOffset, fileSize, pattern);
            if (from >= 0)
                return from;

            // No wrap pass is needed from offset 0, because the first pass already covered the
            // whole file.
            if (wrapAround && startOffset > 0)
            {
                // The wrap range ends pattern.Length - 1 bytes past the start, so every match
                // beginning before it still fits fully; with start 100 and a 4-byte pattern, bytes
                // 0..103 are scanned.
                long wrapEnd = startOffset + pattern.Length - 1;
                long found = SearchForward(fs, 0, wrapEnd, pattern);
                if (found >= 0)
                    return found;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    private long SearchForward(FileStream fs, long startOffset, long endOffset, byte[] pattern)
    {
        int patternLen = pattern.Length;
        if (patternLen == 0)
            return -1;

        // Horspool shift table: a byte absent from the pattern (or only at its last position)
        // shifts by the full length; for "ABCD", A shifts 3, B 2, C 1, and every other byte 4.
        int[] badChar = new int[256];
        for (int i = 0; i < 256; i++)
            badChar[i] = patternLen;
        for (int i = 0; i < patternLen - 1; i++)
            badChar[pattern[i]] = patternLen - 1 - i;

        byte[] buffer = new byte[BufferSize + patternLen];
        long pos = startOffset;
        while (pos <= endOffset - patternLen + 1)
        {
            fs.Seek(pos, SeekOrigin.Begin);
            // endOffset is treated as an inclusive last index, hence the +1; reading past the file
            // end just returns fewer bytes.
            int toRead = (int)Math.Min(buffer.Length, endOffset - pos + 1);
            int read = fs.Read(buffer, 0, toRead);
            if (read < patternLen)
                break;

            int limit = read - patternLen;
            int j = 0;
            while (j <= limit)
            {
                int k = patternLen - 1;
                while (k >= 0 && buffer[j + k] == pattern[k])
                    k--;
                if (k < 0)
                    return pos + j;
                // The shift is chosen by the buffer byte aligned with the pattern's last position,
                // whether or not the mismatch happened there.
                j += badChar[buffer[j + patternLen - 1]];
            }
            // The next chunk starts patternLen - 1 bytes before this one's end, so a match
            // straddling the boundary is still seen whole.
            pos += read - patternLen + 1;
        }

        return -1;
    }

    private long? FindBytesWildcard(string filePath, long startOffset, byte[] pattern, bool[] wildcards, bool wrapAround)
    {
        var masks = new byte[wildcards.Length];
        for (var i = 0; i < masks.Length; i++)
            masks[i] = wildcards[i] ? (byte)0x00 : (byte)0xFF;

        return FindBytesMasked(filePath, startOffset, pattern, masks, wrapAround);
    }

    private long? FindBytesMasked(string filePath, long startOffset, byte[] pattern, byte[] masks, bool wrapAround)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long fileSize = fs.Length;
            if (fileSize == 0)
                return null;
            startOffset = Math.Max(0, Math.Min(startOffset, fileSize - 1));

            long from = SearchForwardMasked(fs, startOffset, fileSize, pattern, masks);
            if (from >= 0)
                return from;

            if (wrapAround && startOffset > 0)
            {
                long wrapEnd = startOffset + pattern.Length - 1;
                long found = SearchForwardMasked(fs, 0, wrapEnd, pattern, masks);
                if (found >= 0)
                    return found;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    private long SearchForwardWildcard(FileStream fs, long startOffset, long endOffset, byte[] pattern, bool[] wildcards)
    {
        var masks = new byte[wildcards.Length];
        for (var i = 0; i < masks.Length; i++)
            masks[i] = wildcards[i] ? (byte)0x00 : (byte)0xFF;

        return SearchForwardMasked(fs, startOffset, endOffset, pattern, masks);
    }

    private long SearchForwardMasked(FileStream fs, long startOffset, long endOffset, byte[] pattern, byte[] masks)
    {
        int patternLen = pattern.Length;
        var buffer = new byte[BufferSize + patternLen];
        long pos = startOffset;

        while (pos <= endOffset - patternLen + 1)
        {
            fs.Seek(pos, SeekOrigin.Begin);
            int toRead = (int)Math.Min(buffer.Length, endOffset - pos + 1);
            int read = fs.Read(buffer, 0, toRead);
            if (read < patternLen)
                break;

            int limit = read - patternLen;
            for (int j = 0; j <= limit; j++)
            {
                bool match = true;
                for (int k = 0; k < patternLen; k++)
                {
                    int mask = masks[k];
                    // A zero mask skips the comparison entirely; otherwise only the masked bits of
                    // file byte and pattern byte are compared.
                    if (mask != 0 && (buffer[j + k] & mask) != (pattern[k] & mask))
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                    return pos + j;
            }

            // Advances by at least one byte so the loop always moves forward, with the same
            // overlap as the exact search.
            pos += Math.Max(1, read - patternLen + 1);
        }

        return -1;
    }

    private static System.Collections.Generic.List<string>? NormalizeMaskedHexTokens(string hexPattern)
    {
        // Hyphens act as separators like spaces, so "19-64" and "19 64" split the same way.
        var normalized = hexPattern
            .Replace("-", " ")
            .Trim();
        var spaced = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (spaced.Length == 0)
            return null;

        var tokens = new System.Collections.Generic.List<string>();
        // A single token is compact form split into pairs, so "19?4" yields "19" and "?4"; an odd
        // length is rejected.
        if (spaced.Length == 1)
        {
            var single = StripHexPrefix(spaced[0]);
            if (single.Length == 1 && single == "?")
            {
                tokens.Add("??");
                return tokens;
            }

            if (single.Length == 0 || single.Length % 2 != 0)
                return null;

            for (var i = 0; i < single.Length; i += 2)
                tokens.Add(single.Substring(i, 2));
            return tokens;
        }

        foreach (var token in spaced)
        {
            var clean = StripHexPrefix(token);
            if (clean.Length == 1 && clean == "?")
            {
                tokens.Add("??");
                continue;
            }

            // With several tokens, each must be exactly one byte (two chars) or a lone '?', so
            // "1964 01" is rejected on this path.
            if (clean.Length != 2)
                return null;

            tokens.Add(clean);
        }

        return tokens;
    }

    private static string StripHexPrefix(string token)
    {
        token = token.Trim();
        // Strips only a leading "0x"/"0X" from each token, after trimming it.
        return token.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? token.Substring(2)
            : token;
    }

    private static int ParseHexNibble(char c)
    {
        if (c >= '0' && c <= '9')
            return c - '0';
        if (c >= 'a' && c <= 'f')
            return c - 'a' + 10;
        if (c >= 'A' && c <= 'F')
            return c - 'A' + 10;
        // Returns -1 for any non-hex character, including '?', and callers check for this.
        return -1;
    }

    private static byte[]? ParseHexPattern(string? hexPattern)
    {
        if (string.IsNullOrWhiteSpace(hexPattern))
            return null;

        // Remove spaces, hyphens, and "0x"; accept even-length hex
        var normalized = hexPattern
            .Replace(" ", "")
            .Replace("-", "")
            .Replace("0x", "")
            .Replace("0X", "")
            .Trim();

        // After the separators are removed, an odd digit count can't form whole bytes, so it
        // yields null.
        if (normalized.Length == 0 || normalized.Length % 2 != 0)
            return null;

        var bytes = new byte[normalized.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            var pair = normalized.Substring(i * 2, 2);
            // Each pair is parsed on its own, so any non-hex character, '?' included, rejects the
            // whole pattern.
            if (!byte.TryParse(pair, System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                return null;
        }
        return bytes;
    }
}
