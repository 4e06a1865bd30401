/*
 * Picks a text encoding for a byte sample and lists the encodings offered for manual choice.
 * DetectEncoding checks byte-order marks first, then accepts the sample as UTF-8 if its multibyte
 * sequences are well formed, and only then compares two Japanese scores: the share of well-formed
 * double-byte pairs under Shift-JIS rules and under EUC-JP rules. The returned flag is true only
 * when none of these tests decided and UTF-8 was chosen by default.
 */
using System.Text;

namespace LargeFileViewer.Utils;

/// <summary>
/// BOM とバイト列を検査してエンコーディングを自動判定するヘルパ。
/// </summary>
public static class EncodingHelper
{
    /// <summary>ドロップダウンリストに並ぶ対応エンコーディング一覧</summary>
    public static IReadOnlyList<EncodingEntry> GetSupportedEncodings()
    {
        // Code-page encodings such as Shift-JIS, EUC-JP and windows-1252 can only be obtained by
        // name from Encoding.GetEncoding after this provider is registered, so registration must
        // come first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Both UTF-8 entries decode invalid bytes to replacement characters instead of throwing;
        // the first writes no BOM and the second does.
        return new List<EncodingEntry>
        {
            new(new UTF8Encoding(false, throwOnInvalidBytes: false), "Encoding.Utf8"),
            new(new UTF8Encoding(true,  throwOnInvalidBytes: false), "Encoding.Utf8Bom"),
            new(Encoding.Unicode,           "Encoding.Utf16Le"),
            new(Encoding.BigEndianUnicode,  "Encoding.Utf16Be"),
            new(Encoding.GetEncoding("shift_jis"),     "Encoding.ShiftJis"),
            new(Encoding.GetEncoding("euc-jp"),         "Encoding.EucJp"),
            new(Encoding.GetEncoding("iso-2022-jp"),    "Encoding.Jis"),
            new(Encoding.GetEncoding("gb2312"),         "Encoding.Gb2312"),
            new(Encoding.GetEncoding("big5"),           "Encoding.Big5"),
            new(Encoding.GetEncoding("euc-kr"),         "Encoding.EucKr"),
            new(Encoding.GetEncoding("windows-1252"),   "Encoding.Windows1252"),
            new(Encoding.GetEncoding("iso-8859-1"),     "Encoding.Latin1"),
        };
    }

    /// <summary>先頭バイト列からエンコーディングを推測する</summary>
    public static (Encoding encoding, bool isFallback) DetectEncoding(byte[] sample)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // An empty or null sample defaults to UTF-8 without BOM and is not reported as a fallback.
        if (sample == null || sample.Length == 0)
            return (new UTF8Encoding(false, throwOnInvalidBytes: false), false);

        // BOM チェック
        if (sample.Length >= 3 && sample[0] == 0xEF && sample[1] == 0xBB && sample[2] == 0xBF)
            return (new UTF8Encoding(true, throwOnInvalidBytes: false), false);
        if (sample.Length >= 2 && sample[0] == 0xFF && sample[1] == 0xFE)
            return (Encoding.Unicode, false);
        if (sample.Length >= 2 && sample[0] == 0xFE && sample[1] == 0xFF)
            return (Encoding.BigEndianUnicode, false);

        // UTF-8 として有効なバイト列か検査
        bool utf8Valid = IsValidUtf8(sample);
        // Pure ASCII also passes this test, so it is reported as UTF-8 and never reaches the
        // Japanese scores.
        if (utf8Valid) return (new UTF8Encoding(false, throwOnInvalidBytes: false), false);

        // 日本語バイト列ヒューリスティック
        double sjisScore = ScoreShiftJis(sample);
        double eucScore  = ScoreEucJp(sample);
        // Ties go to Shift-JIS. Example: bytes 82 A0 give Shift-JIS 1 valid pair of 1, score 1.0,
        // while EUC-JP finds no byte in A1–FE to start a pair and scores 0.
        if (sjisScore > 0 && sjisScore >= eucScore)
            return (Encoding.GetEncoding("shift_jis"), false);
        if (eucScore > 0)
            return (Encoding.GetEncoding("euc-jp"), false);

        // 判定不能 → UTF-8 フォールバック
        return (new UTF8Encoding(false, throwOnInvalidBytes: false), true);
    }

    // ── UTF-8 有効性検査 ────────────────────────────
    private static bool IsValidUtf8(byte[] data)
    {
        int i = 0;
        while (i < data.Length)
        {
            byte b = data[i];
            if (b < 0x80) { i++; continue; }
            int extra;
            // The lead byte's high bits give the number of continuation bytes: 110xxxxx needs 1,
            // 1110xxxx needs 2, 11110xxx needs 3; any other byte at or above 0x80, including a
            // stray continuation byte, fails.
            if ((b & 0xE0) == 0xC0) extra = 1;
            else if ((b & 0xF0) == 0xE0) extra = 2;
            else if ((b & 0xF8) == 0xF0) extra = 3;
            else return false;
            for (int j = 1; j <= extra; j++)
            {
                // A sequence cut off at the end of the sample is accepted, as the sample may end mid-character.
                if (i + j >= data.Length) return true;
                // Each continuation byte must match 10xxxxxx; for example C3 followed by 28 fails
                // because 0x28 & 0xC0 is 0.
                if ((data[i + j] & 0xC0) != 0x80)
                    return false;
            }
            i += extra + 1;
        }
        return true;
    }

    // ── Shift-JIS スコアリング ───────────────────────
    private static double ScoreShiftJis(byte[] data)
    {
        int valid = 0, invalid = 0;
        int i = 0;
        while (i < data.Length)
        {
            byte b = data[i];
            // Lead bytes are 81–9F and E0–FC; a next byte in 40–7E or 80–FC makes the pair valid,
            // and the pair is stepped over as a unit either way.
            bool lead = (b >= 0x81 && b <= 0x9F) || (b >= 0xE0 && b <= 0xFC);
            if (lead)
            {
                if (i + 1 >= data.Length) { i++; continue; }
                byte b2 = data[i + 1];
                if ((b2 >= 0x40 && b2 <= 0x7E) || (b2 >= 0x80 && b2 <= 0xFC))
                    valid++;
                else
                    invalid++;
                i += 2;
            }
            else
            {
                i++;
            }
        }
        int total = valid + invalid;
        // A sample with no lead bytes scores 0, which DetectEncoding treats as no evidence for
        // this encoding.
        return total == 0 ? 0.0 : (double)valid / total;
    }

    // ── EUC-JP スコアリング ──────────────────────────
    private static double ScoreEucJp(byte[] data)
    {
        int valid = 0, invalid = 0;
        int i = 0;
        while (i < data.Length)
        {
            byte b = data[i];
            if (b >= 0xA1 && b <= 0xFE)
            {
                if (i + 1 >= data.Length) { i++; continue; }
                byte b2 = data[i + 1];
                if (b2 >= 0xA1 && b2 <= 0xFE)
                    valid++;
                else
                    invalid++;
                i += 2;
            }
            else
            {
                i++;
            }
        }
        int total = valid + invalid;
        return total == 0 ? 0.0 : (double)valid / total;
    }
}
