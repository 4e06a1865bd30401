/*
 * Decodes the bytes handed in for a cursor offset as integers, floats, timestamps, colours,
 * LEB128, a GUID, a CRC-32 and text previews, and shows them in a fixed-height strip of four text
 * rows. Callers push a buffer and offset with SetData or Clear. Both store that shared state and
 * call RefreshValues, which rebuilds every row label from it. The LE/BE radio buttons re-run the
 * same refresh with the other byte order. LayoutChildren places the labels at construction and on
 * each resize, and ApplyTheme recolours the children and repaints the separator that OnPaint
 * draws.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls;

/// <summary>
/// 数値型インスペクタ：カーソル位置のバイト列を各型で解釈して表示
/// </summary>
public sealed class HexDataInspector : UserControl
{
    /// <summary>
    /// Lenient decoder: invalid sequences become U+FFFD instead of throwing, and StringPreview uses
    /// those replacement characters to reject the UTF-8 reading.
    /// </summary>
    private static readonly Encoding Utf8PreviewEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);
    /// <summary>
    /// Resolved once; null when the runtime cannot supply the Shift_JIS code page, in which case
    /// StringPreview skips that fallback.
    /// </summary>
    private static readonly Encoding? ShiftJisPreviewEncoding = TryGetShiftJisEncoding();
    /// <summary>
    /// Upper bound checked by FileTimeStr, because DateTime.FromFileTimeUtc throws for larger tick
    /// counts.
    /// </summary>
    private static readonly long MaxFileTimeUtc = DateTime.MaxValue.ToFileTimeUtc();

    // --- UI ---
    private readonly Label _offsetLabel;
    private readonly RadioButton _leButton;
    private readonly RadioButton _beButton;
    private readonly Label _row1Label;
    private readonly Label _row2Label;
    private readonly Label _row3Label;
    private readonly Label _row4Label;

    // --- データ ---
    private bool _littleEndian = true;
    /// <summary>
    /// Bytes starting at the cursor, so index 0 belongs to _offset; an empty array means nothing is
    /// selected and every row shows placeholders.
    /// </summary>
    private byte[] _data = Array.Empty<byte>();
    private long _offset;
    /// <summary>
    /// Set only after all children exist, so any OnResize raised while the constructor sets Height
    /// returns early instead of positioning null labels.
    /// </summary>
    private bool _layoutReady;
    private ViewerTheme _theme = ViewerTheme.Light;

    public HexDataInspector()
    {
        // 高さ固定
        Height = 110;
        // Equal minimum and maximum heights pin the control at 110 while the width stays free.
        MinimumSize = new Size(0, 110);
        MaximumSize = new Size(int.MaxValue, 110);

        Font = new Font("Consolas", 8.5f);
        BackColor = SystemColors.Control;
        Padding = new Padding(4, 2, 4, 2);
        TabStop = false; // フォーカスを持たない
        DoubleBuffered = true;

        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);

        _offsetLabel = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = Lang.T("HexDataInspector.Offset") + ": ---",
            Dock = DockStyle.None,
            Height = 20,
            Font = new Font("Consolas", 8.5f, FontStyle.Bold),
        };

        _leButton = new RadioButton { Text = "LE", Checked = true, AutoSize = true, Font = new Font("Consolas", 8.5f), TabStop = false };
        _beButton = new RadioButton { Text = "BE", AutoSize = true, Font = new Font("Consolas", 8.5f), TabStop = false };
        // Only LE is hooked because the two buttons share a parent; selecting BE unchecks LE and
        // raises this same event.
        _leButton.CheckedChanged += (_, _) => { _littleEndian = _leButton.Checked; RefreshValues(); };

        _row1Label = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.None, Height = 18, Font = new Font("Consolas", 8.5f), ForeColor = SystemColors.ControlDarkDark };
        _row2Label = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.None, Height = 18, Font = new Font("Consolas", 8.5f), ForeColor = SystemColors.ControlDarkDark };
        _row3Label = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.None, Height = 18, Font = new Font("Consolas", 8.5f), ForeColor = SystemColors.ControlDarkDark };
        _row4Label = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.None, Height = 18, Font = new Font("Consolas", 8.5f), ForeColor = SystemColors.ControlDarkDark };
        Controls.Add(_offsetLabel);
        Controls.Add(_leButton);
        Controls.Add(_beButton);
        Controls.Add(_row1Label);
        Controls.Add(_row2Label);
        Controls.Add(_row3Label);
        Controls.Add(_row4Label);
        _layoutReady = true;
        LayoutChildren();
        ApplyTheme(ViewerTheme.Light);
        RefreshValues();
    }

    public void ApplyTheme(ViewerTheme theme)
    {
        _theme = theme;
        BackColor = theme.HexBackground;
        ForeColor = theme.HexAsciiColor;

        // Dims the text colour toward the background for value labels; with black text on white,
        // each channel becomes round(255 × 0.28) = 71.
        Color label = BlendColor(theme.HexAsciiColor, theme.HexBackground, 0.72);
        // Recolours all seven children first; the offset label and both radio buttons are then
        // overridden with their own colours.
        foreach (Control child in Controls)
        {
            child.BackColor = BackColor;
            child.ForeColor = label;
        }

        _offsetLabel.ForeColor = theme.HexOffsetColor;
        _leButton.ForeColor = theme.HexAsciiColor;
        _beButton.ForeColor = theme.HexAsciiColor;
        Invalidate();
    }

    /// <summary>指定オフセットのデータからすべての値を計算して表示する</summary>
    public void SetData(byte[] bytes, long offset)
    {
        // A null buffer is treated as empty, which clears the display like Clear does.
        bytes ??= Array.Empty<byte>();
        // Content comparison skips the relabel when a caller passes a fresh array holding the same
        // bytes at the same offset; the caller's array is kept by reference, not copied.
        if (_offset == offset && ByteArrayEquals(_data, bytes))
        {
            return;
        }

        _data = bytes;
        _offset = offset;
        RefreshValues();
    }

    public void Clear()
    {
        _data = Array.Empty<byte>();
        _offset = 0;
        RefreshValues();
    }

    private void LayoutChildren()
    {
        if (!_layoutReady)
        {
            return;
        }

        // Logical sizes are scaled to the current DPI, and each Math.Max keeps a floor for very
        // small scales.
        int margin = Math.Max(4, this.LogicalToDeviceUnits(8));
        int rowHeight = Math.Max(14, this.LogicalToDeviceUnits(18));
        int smallGap = Math.Max(2, this.LogicalToDeviceUnits(3));
        int offsetHeight = Math.Max(20, this.LogicalToDeviceUnits(22));
        // Top of the first value row; at 96 DPI it is 3 + 22 + 2 = 27.
        int first = smallGap + offsetHeight + Math.Max(1, this.LogicalToDeviceUnits(2));
        int available = Math.Max(1, ClientSize.Width - margin - margin);
        // The remaining height is split into four rows; at height 110 and 96 DPI that is (110 − 27
        // − 3) / 4 = 20 pixels each.
        int availableHeight = Math.Max(1, ClientSize.Height - first - Math.Max(2, this.LogicalToDeviceUnits(3)));
        int rowHeightActual = Math.Max(14, availableHeight / 4);
        // The offset label gets at least 190 or a quarter of the width, capped so 120 remain for
        // the radio buttons; width 600 gives available 584 and left width 190.
        int leftWidth = Math.Min(Math.Max(this.LogicalToDeviceUnits(190), available / 4), Math.Max(1, available - this.LogicalToDeviceUnits(120)));
        _offsetLabel.SetBounds(margin, smallGap, leftWidth, offsetHeight);
        int radioLeft = margin + leftWidth + this.LogicalToDeviceUnits(12);
        // Centres the LE button vertically within the offset label's band; BE follows to its right
        // on the same top.
        _leButton.Location = new Point(radioLeft, smallGap + Math.Max(0, (offsetHeight - _leButton.Height) / 2));
        _beButton.Location = new Point(_leButton.Right + this.LogicalToDeviceUnits(8), _leButton.Top);
        _row1Label.SetBounds(margin, first, available, rowHeightActual);
        _row2Label.SetBounds(margin, first + rowHeightActual, available, rowHeightActual);
        _row3Label.SetBounds(margin, first + rowHeightActual * 2, available, rowHeightActual);
        _row4Label.SetBounds(margin, first + rowHeightActual * 3, available, rowHeightActual);
    }

    private void RefreshValues()
    {
        // Offset is printed as at least eight hex digits, so 4096 shows as 0x00001000.
        _offsetLabel.Text = _data.Length == 0 ? Lang.T("HexDataInspector.Offset") + ": ---" : $"{Lang.T("HexDataInspector.Offset")}: 0x{_offset:X8}";

        if (_data.Length == 0)
        {
            _row1Label.Text = "u8:--- i8:--- u16:--- i16:--- u24:--- i24:---";
            _row2Label.Text = "u32:--- i32:--- u48:--- i48:--- u64:--- i64:---";
            _row3Label.Text = "f32:--- f64:--- LEB128:--- DOS:---";
            _row4Label.Text = "GUID:--- FILETIME:--- RGB565:--- RGBA:--- CRC32:--- CStr:---";
            return;
        }

        // Local copies keep one endianness and one buffer for the whole pass.
        bool le = _littleEndian;
        byte[] data = _data;

        // Each field needs as many bytes as its width; with a 3-byte buffer the u8 to i24 fields
        // are decoded and everything from u32 on shows "---".
        string s1u8 = data.Length >= 1 ? $"{data[0]}" : "---";
        string s1i8 = data.Length >= 1 ? $"{unchecked((sbyte)data[0])}" : "---";
        string s1u16 = data.Length >= 2 ? $"{U16(data, le)}" : "---";
        string s1i16 = data.Length >= 2 ? $"{I16(data, le)}" : "---";
        string s1u24 = data.Length >= 3 ? $"{U24(data, le)}" : "---";
        string s1i24 = data.Length >= 3 ? $"{I24(data, le)}" : "---";
        string s2u32 = data.Length >= 4 ? $"{U32(data, le)}" : "---";
        string s2i32 = data.Length >= 4 ? $"{I32(data, le)}" : "---";
        string s2u48 = data.Length >= 6 ? $"{U48(data, le)}" : "---";
        string s2i48 = data.Length >= 6 ? $"{I48(data, le)}" : "---";
        string s3f32 = data.Length >= 4 ? F32Str(data, le) : "---";
        string s3f64 = data.Length >= 8 ? F64Str(data, le) : "---";
        string s2u64 = data.Length >= 8 ? $"{U64(data, le):G}" : "---";
        string s2i64 = data.Length >= 8 ? $"{I64(data, le):G}" : "---";
        string guid = data.Length >= 16 ? GuidStr(data) : "---";
        string unix32 = data.Length >= 4 ? UnixTimeStr(U32(data, le)) : "---";
        string unix64 = data.Length >= 8 ? UnixTimeStr64(I64(data, le)) : "---";
        string filetime = data.Length >= 8 ? FileTimeStr(U64(data, le)) : "---";
        // CRC, LEB128 and both string previews use the whole buffer, so their results change with
        // how many bytes the caller supplies.
        string crc = $"{Crc32(data):X8}";
        string str8 = StringPreview(data);
        string leb = $"u:{Uleb128Str(data)} s:{Sleb128Str(data)}";
        // DOS date, DOS time and RGB565 all reinterpret the same first 16 bits.
        string dosDate = data.Length >= 2 ? DosDateStr(U16(data, le)) : "---";
        string dosTime = data.Length >= 2 ? DosTimeStr(U16(data, le)) : "---";
        string rgb565 = data.Length >= 2 ? Rgb565Str(U16(data, le)) : "---";
        // RGBA prints the first four bytes in buffer order and ignores the LE/BE choice.
        string rgba = data.Length >= 4 ? RgbaStr(data) : "---";
        string cstr = CStringPreview(data);

        _row1Label.Text = $"u8:{s1u8} i8:{s1i8} u16:{s1u16} i16:{s1i16} u24:{s1u24} i24:{s1i24}";
        _row2Label.Text = $"u32:{s2u32} i32:{s2i32} u48:{s2u48} i48:{s2i48} u64:{s2u64} i64:{s2i64}";
        _row3Label.Text = $"f32:{s3f32} f64:{s3f64} LEB128:{leb} DOS:{dosDate}/{dosTime}";
        _row4Label.Text = $"GUID:{guid} Unix32:{unix32} Unix64:{unix64} FILETIME:{filetime} RGB565:{rgb565} RGBA:{rgba} CRC32:{crc} CStr:{cstr} str:{str8}";
    }

    private static string GuidStr(byte[] d)
    {
        try
        {
            // The Guid(byte[]) layout reads the first three groups little-endian and the last
            // eight bytes in order, independent of the LE/BE toggle.
            var g = new Guid(d[..16]);
            return g.ToString();
        }
        catch
        {
            return "---";
        }
    }

    private static string UnixTimeStr(uint unixSec)
    {
        // No range check is needed because every uint second count lies inside the range
        // FromUnixTimeSeconds accepts.
        var dt = DateTimeOffset.FromUnixTimeSeconds(unixSec).UtcDateTime;
        return dt.ToString("yyyy-MM-dd HH:mm:ss");
    }

    private static string UnixTimeStr64(long unixSec)
    {
        // Bounds are the Unix seconds of DateTimeOffset.MinValue and MaxValue; FromUnixTimeSeconds
        // throws outside them.
        if (unixSec is < -62_135_596_800L or > 253_402_300_799L)
            return "---";
        var dt = DateTimeOffset.FromUnixTimeSeconds(unixSec).UtcDateTime;
        return dt.ToString("yyyy-MM-dd HH:mm:ss");
    }

    private static string FileTimeStr(ulong ft)
    {
        // Zero is shown as a placeholder rather than the FILETIME epoch.
        if (ft == 0)
            return "---";
        // This also rejects values with the top bit set, which would turn negative in the long
        // cast below.
        if (ft > (ulong)MaxFileTimeUtc)
            return "---";

        return DateTime.FromFileTimeUtc((long)ft).ToString("yyyy-MM-dd HH:mm:ss");
    }

    private static uint Crc32(byte[] data)
    {
        // Reflected CRC-32 with all-ones start and final inversion; the ASCII bytes "123456789"
        // give CBF43926.
        const uint poly = 0xEDB88320u;
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ poly : crc >> 1;
        }
        return ~crc;
    }

    private static string StringPreview(byte[] d)
    {
        // UTF-8 wins only with no replacement characters; otherwise Shift_JIS is tried under
        // looser rules, where replacements are allowed and tabs count as control characters.
        string utf8 = Utf8PreviewEncoding.GetString(d);
        if (LooksUsefulText(utf8, allowTabs: true, requireNoReplacement: true))
            return FormatPreview(utf8, "UTF-8");

        if (ShiftJisPreviewEncoding != null)
        {
            string sjis = ShiftJisPreviewEncoding.GetString(d);
            if (LooksUsefulText(sjis, allowTabs: false, requireNoReplacement: false))
                return FormatPreview(sjis, "SJIS");
        }

        return "---";
    }

    private static string CStringPreview(byte[] d)
    {
        // The C string ends at the first zero byte, or at the buffer end when none exists; a
        // leading zero yields "" at once.
        int end = Array.IndexOf<byte>(d, 0);
        if (end < 0)
            end = d.Length;
        if (end == 0)
            return "\"\"";
        // Only the bytes before the terminator are passed on, so the same UTF-8 or Shift_JIS
        // choice applies to them.
        var sliced = new byte[end];
        Array.Copy(d, sliced, end);
        return StringPreview(sliced);
    }

    private static string Uleb128Str(byte[] d)
    {
        ulong result = 0;
        int shift = 0;
        // At most 10 bytes are read, and the first byte with bit 7 clear ends the value; E5 8E 26
        // gives 101 + 14×128 + 38×16384 = 624485, shown as "624485(3B)".
        for (int i = 0; i < d.Length && i < 10; i++)
        {
            byte b = d[i];
            result |= ((ulong)(b & 0x7F)) << shift;
            if ((b & 0x80) == 0)
                return $"{result}({i + 1}B)";
            shift += 7;
            // A tenth byte that still has bit 7 set ends the loop here, and "---" is returned.
            if (shift >= 64)
                break;
        }
        return "---";
    }

    private static string Sleb128Str(byte[] d)
    {
        long result = 0;
        int shift = 0;
        byte b = 0;
        int i = 0;
        // After a break, i indexes the terminating byte; if no byte terminates, i stops at the
        // buffer length or at 10.
        for (; i < d.Length && i < 10; i++)
        {
            b = d[i];
            result |= (long)(b & 0x7F) << shift;
            shift += 7;
            if ((b & 0x80) == 0)
                break;
        }
        // Rejects a value that ran off the buffer or past 10 bytes without a terminating byte.
        if (i >= d.Length || i >= 10 || (b & 0x80) != 0)
            return "---";
        // Sign-extends from bit 6 of the last byte; the single byte 7F gives 127 | (−1 << 7) = −1,
        // shown as "-1(1B)".
        if (shift < 64 && (b & 0x40) != 0)
            result |= -1L << shift;
        return $"{result}({i + 1}B)";
    }

    private static bool LooksUsefulText(string s, bool allowTabs, bool requireNoReplacement)
    {
        if (string.IsNullOrEmpty(s))
            return false;

        // Visible means code ≥ 0x20 (including U+FFFD when not rejected), plus tab when allowed;
        // CR and LF count as neither.
        int visible = 0;
        int controls = 0;
        foreach (char ch in s)
        {
            if (requireNoReplacement && ch == '\uFFFD')
                return false;
            if (ch >= 0x20 || (allowTabs && ch == '\t'))
                visible++;
            else if (ch != '\r' && ch != '\n')
                controls++;
        }

        // At least one visible character, and at most max(1, length/4) control characters; an
        // 8-character string passes with 2 controls but fails with 3.
        return visible > 0 && controls <= Math.Max(1, s.Length / 4);
    }

    private static string FormatPreview(string s, string label)
    {
        // The preview stays on one line: CR is dropped, LF and tab become arrows, and anything
        // past 8 characters is cut with an ellipsis, e.g. "Hello, W…"(UTF-8).
        s = s.Replace("\r", "").Replace("\n", "↵").Replace("\t", "→");
        return $"\"{(s.Length > 8 ? s[..8] + "…" : s)}\"({label})";
    }

    private static Encoding? TryGetShiftJisEncoding()
    {
        try
        {
            // Throws when the runtime offers no Shift_JIS code page; the catch turns that into
            // null.
            return Encoding.GetEncoding("shift_jis");
        }
        catch
        {
            return null;
        }
    }

    private static bool ByteArrayEquals(byte[] a, byte[] b)
    {
        // The same array instance is equal without a byte loop.
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    private static string DosDateStr(ushort raw)
    {
        // Bits 15–9 hold years since 1980, bits 8–5 the month and bits 4–0 the day; only month
        // 1–12 and day 1–31 are checked.
        int y = ((raw >> 9) & 0x7F) + 1980;
        int m = (raw >> 5) & 0x0F;
        int d = raw & 0x1F;
        if (m < 1 || m > 12 || d < 1 || d > 31)
            return "---";
        return $"{y:D4}-{m:D2}-{d:D2}";
    }

    private static string DosTimeStr(ushort raw)
    {
        // Bits 15–11 hold the hour, bits 10–5 the minute and bits 4–0 two-second units; raw 29
        // gives 58 seconds, while 30 and 31 give 60 and 62 and are rejected.
        int h = (raw >> 11) & 0x1F;
        int m = (raw >> 5) & 0x3F;
        int s = (raw & 0x1F) * 2;
        if (h > 23 || m > 59 || s > 59)
            return "---";
        return $"{h:D2}:{m:D2}:{s:D2}";
    }

    private static string Rgb565Str(ushort raw)
    {
        int r5 = (raw >> 11) & 0x1F;
        int g6 = (raw >> 5) & 0x3F;
        int b5 = raw & 0x1F;
        // Widens each channel by repeating its high bits in the low bits, so 31 maps to 248 | 7 =
        // 255 and 16 maps to 128 | 4 = 132.
        int r8 = (r5 << 3) | (r5 >> 2);
        int g8 = (g6 << 2) | (g6 >> 4);
        int b8 = (b5 << 3) | (b5 >> 2);
        return $"#{r8:X2}{g8:X2}{b8:X2}";
    }

    private static string RgbaStr(byte[] d)
    {
        return $"#{d[0]:X2}{d[1]:X2}{d[2]:X2}{d[3]:X2}";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        // Draws a one-pixel separator across the top edge in the offset colour at 45% over the
        // background.
        using var pen = new Pen(BlendColor(_theme.HexOffsetColor, _theme.HexBackground, 0.45), 1);
        e.Graphics.DrawLine(pen, 0, 0, Width, 0);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutChildren();
    }

    private static ushort U16(byte[] d, bool le) => le ? BinaryPrimitives.ReadUInt16LittleEndian(d) : BinaryPrimitives.ReadUInt16BigEndian(d);
    private static short I16(byte[] d, bool le) => le ? BinaryPrimitives.ReadInt16LittleEndian(d) : BinaryPrimitives.ReadInt16BigEndian(d);
    private static uint U32(byte[] d, bool le) => le ? BinaryPrimitives.ReadUInt32LittleEndian(d) : BinaryPrimitives.ReadUInt32BigEndian(d);
    private static int I32(byte[] d, bool le) => le ? BinaryPrimitives.ReadInt32LittleEndian(d) : BinaryPrimitives.ReadInt32BigEndian(d);

    /// <summary>
    /// Built by hand because BinaryPrimitives has no 24-bit reader; in big-endian order d[0] is the
    /// high byte.
    /// </summary>
    private static uint U24(byte[] d, bool le) => le ? (uint)d[0] | ((uint)d[1] << 8) | ((uint)d[2] << 16) : (uint)d[2] | ((uint)d[1] << 8) | ((uint)d[0] << 16);
    private static int I24(byte[] d, bool le)
    {
        // For LE bytes 00 00 80, u is 0x800000 and the result is −8388608.
        uint u = U24(d, le);
        // 符号拡張: bit 23 が立っていれば負数
        return (u & 0x800000) != 0 ? unchecked((int)(u | 0xFF000000)) : (int)u;
    }

    private static ulong U48(byte[] d, bool le)
    {
        ulong result = 0;
        if (le)
            for (int i = 5; i >= 0; i--)
                result = (result << 8) | d[i];
        else
            for (int i = 0; i < 6; i++)
                result = (result << 8) | d[i];
        return result;
    }

    private static long I48(byte[] d, bool le)
    {
        ulong u = U48(d, le);
        // Six FF bytes give 0xFFFFFFFFFFFF, and with bit 47 set the result is −1.
        const ulong Signbit = 1UL << 47;
        // 符号拡張
        return (u & Signbit) != 0 ? unchecked((long)(u | 0xFFFF000000000000UL)) : (long)u;
    }

    private static ulong U64(byte[] d, bool le) => le ? BinaryPrimitives.ReadUInt64LittleEndian(d) : BinaryPrimitives.ReadUInt64BigEndian(d);
    private static long I64(byte[] d, bool le) => le ? BinaryPrimitives.ReadInt64LittleEndian(d) : BinaryPrimitives.ReadInt64BigEndian(d);

    private static string F32Str(byte[] d, bool le)
    {
        float f = le ? BinaryPrimitives.ReadSingleLittleEndian(d) : BinaryPrimitives.ReadSingleBigEndian(d);
        // Finite values are limited to 6 significant digits to keep the row short; NaN and
        // infinities use default formatting.
        return float.IsNaN(f) || float.IsInfinity(f) ? $"{f}" : $"{f:G6}";
    }

    private static string F64Str(byte[] d, bool le)
    {
        double f = le ? BinaryPrimitives.ReadDoubleLittleEndian(d) : BinaryPrimitives.ReadDoubleBigEndian(d);
        // Finite doubles are limited to 9 significant digits, so the shown value can be a rounded
        // one.
        return double.IsNaN(f) || double.IsInfinity(f) ? $"{f}" : $"{f:G9}";
    }

    private static Color BlendColor(Color front, Color back, double frontRatio)
    {
        // The ratio is clamped to 0–1, and alpha is always 255 regardless of either input's alpha.
        frontRatio = Math.Max(0d, Math.Min(1d, frontRatio));
        double backRatio = 1d - frontRatio;
        int r = (int)Math.Round((front.R * frontRatio) + (back.R * backRatio));
        int g = (int)Math.Round((front.G * frontRatio) + (back.G * backRatio));
        int b = (int)Math.Round((front.B * frontRatio) + (back.B * backRatio));
        return Color.FromArgb(255, r, g, b);
    }
}

public sealed class HexFieldHighlightRange
{
    /// <summary>
    /// Immutable byte range with a colour; a negative length becomes 0.
    /// </summary>
    public HexFieldHighlightRange(long offset, int length, Color color)
    {
        Offset = offset;
        Length = Math.Max(0, length);
        Color = color;
    }

    public long Offset { get; }
    public int Length { get; }
    public Color Color { get; }
}

public sealed class HexFieldJumpEventArgs : EventArgs
{
    /// <summary>
    /// Length is raised to at least 1 so a jump always covers a byte, and null highlights become an
    /// empty list for consumers to iterate.
    /// </summary>
    public HexFieldJumpEventArgs(long offset, int length, IReadOnlyList<HexFieldHighlightRange>? highlights = null)
    {
        Offset = offset;
        Length = Math.Max(1, length);
        Highlights = highlights ?? Array.Empty<HexFieldHighlightRange>();
    }

    public long Offset { get; }
    public int Length { get; }
    public IReadOnlyList<HexFieldHighlightRange> Highlights { get; }
}
