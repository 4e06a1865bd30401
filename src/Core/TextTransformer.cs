/*
 * Applies one of a fixed set of conversions to a string and reports the outcome as a tuple instead
 * of throwing. Text is turned into bytes, and back, with UTF-8. Bad Base64 or hex, malformed
 * numbers and out-of-range timestamps come back as ok = false with the exception message.
 */
using System.Security.Cryptography;
using System.Text;

namespace LargeFileViewer.Core;

public enum TextTransformType
{
    Base64Encode,
    Base64Decode,
    UrlEncode,
    UrlDecode,
    HexEncode,
    HexDecode,
    ToUpper,
    ToLower,
    Sha256,
    Md5,
    UnixToDatetime,
}

/// <summary>Converts selected text for "transform copy" and the script API. Text is taken as UTF-8.</summary>
public static class TextTransformer
{
    public static (bool ok, string result, string err) Transform(string text, TextTransformType type)
    {
        // ArgumentOutOfRangeException, thrown for an unknown type or a timestamp out of range,
        // derives from ArgumentException, so it too ends up as an error tuple.
        try
        {
            // Base64 and Unix-time input is trimmed first. URL decoding turns "+" into a space
            // before unescaping, as form encoding does. Both hash cases give lowercase hex.
            string result = type switch
            {
                TextTransformType.Base64Encode => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)),
                TextTransformType.Base64Decode => Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim())),
                TextTransformType.UrlEncode => Uri.EscapeDataString(text),
                TextTransformType.UrlDecode => Uri.UnescapeDataString(text.Replace('+', ' ')),
                TextTransformType.HexEncode => Convert.ToHexString(Encoding.UTF8.GetBytes(text)),
                TextTransformType.HexDecode => Encoding.UTF8.GetString(HexToBytes(text)),
                TextTransformType.ToUpper => text.ToUpperInvariant(),
                TextTransformType.ToLower => text.ToLowerInvariant(),
                TextTransformType.Sha256 => Hash(SHA256.Create(), text),
                TextTransformType.Md5 => Hash(MD5.Create(), text),
                TextTransformType.UnixToDatetime => UnixToDateTime(text.Trim()),
                _ => throw new ArgumentOutOfRangeException(nameof(type)),
            };
            return (true, result, string.Empty);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            return (false, string.Empty, ex.Message);
        }
    }

    private static string Hash(HashAlgorithm algorithm, string text)
    {
        // Disposes the algorithm instance that the caller created for this one call.
        using (algorithm)
            return Convert.ToHexString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    // Whitespace and an optional "0x" prefix are ignored, so dumps like "48 65 6C" decode too.
    private static byte[] HexToBytes(string text)
    {
        // Whitespace is removed before the prefix check, so "  0x48 65" becomes "4865" and decodes
        // to two bytes.
        string hex = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
        // A pair that is not valid hex makes Convert.ToByte throw FormatException, which Transform
        // reports.
        if (hex.Length % 2 != 0) throw new FormatException("Odd number of hex digits.");
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    // Seconds, or milliseconds when the number has more than 10 digits; shown in local time.
    private static string UnixToDateTime(string text)
    {
        long value = long.Parse(text);
        // Abs applies the same digit rule to negative values: 1700000000 is read as seconds,
        // 1700000000000 as milliseconds.
        var utc = Math.Abs(value) > 9_999_999_999L
            ? DateTimeOffset.FromUnixTimeMilliseconds(value)
            : DateTimeOffset.FromUnixTimeSeconds(value);
        return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }
}
