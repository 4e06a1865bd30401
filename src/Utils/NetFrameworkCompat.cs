// Members of .NET 8 that .NET Framework 4.8 (and Mono's Windows Forms) lack, as C# 14 extension
// members, so that the call sites stay as they are written.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LargeFileViewer;

/// <summary>
/// Each extension block adds static or instance members to an existing type, so a call such as
/// Math.Clamp or text.Contains('x') binds here only when the type itself has no matching member.
/// </summary>
public static class NetFrameworkCompat
{
    extension(Math)
    {
        // Returns min when value is below it, max when it is above, and value otherwise; e.g.
        // Clamp(12, 0, 10) gives 10.
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
        // A NaN value fails both comparisons and comes back unchanged.
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(Stopwatch)
    {
        // Measures from a timestamp taken with Stopwatch.GetTimestamp up to now by passing the
        // current timestamp to the two-argument overload.
        public static TimeSpan GetElapsedTime(long startingTimestamp) =>
            Stopwatch.GetElapsedTime(startingTimestamp, Stopwatch.GetTimestamp());

        // Scales the raw tick difference by TicksPerSecond / Frequency; at a Frequency of
        // 1,000,000 the factor is 10, so a difference of 500 becomes 5,000 ticks (0.5 ms), and the
        // cast truncates any fraction.
        public static TimeSpan GetElapsedTime(long startingTimestamp, long endingTimestamp) =>
            new TimeSpan((long)((endingTimestamp - startingTimestamp) * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
    }

    extension(Environment)
    {
        // Each read queries the current process afresh.
        public static int ProcessId => Process.GetCurrentProcess().Id;
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] inArray) => Convert.ToHexString(inArray, 0, inArray.Length);

        // Writes two uppercase hex digits per byte, so {0x0A, 0xFF} gives "0AFF"; the builder is
        // sized to length * 2 up front.
        public static string ToHexString(byte[] inArray, int offset, int length)
        {
            var sb = new StringBuilder(length * 2);
            for (int i = offset; i < offset + length; i++) sb.Append(inArray[i].ToString("X2"));
            return sb.ToString();
        }
    }

    extension(SHA256)
    {
        // Creates and disposes a hashing instance on each call; the result is 32 bytes.
        public static byte[] HashData(byte[] source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }
    }

    extension(RandomNumberGenerator)
    {
        // The random bytes are filled into a temporary array, because the GetBytes used here takes
        // byte[], and are then copied into the span.
        public static void Fill(Span<byte> data)
        {
            var bytes = new byte[data.Length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            bytes.CopyTo(data);
        }
    }

    extension(File)
    {
        // With overwrite set, an existing destination is deleted before the move; without it, the
        // two-argument File.Move throws when the destination exists.
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }
    }

    extension(Enum)
    {
        public static TEnum[] GetValues<TEnum>() where TEnum : struct, Enum => (TEnum[])Enum.GetValues(typeof(TEnum));
    }

    extension(Array)
    {
        // Resets every element across the array's whole length to its default value.
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(string s)
    {
        // IndexOf(char) compares ordinally, so 'a' does not match 'A'.
        public bool Contains(char value) => s.IndexOf(value) >= 0;
        // An empty string returns false rather than indexing past its end.
        public bool StartsWith(char value) => s.Length > 0 && s[0] == value;
        // Wraps the separator in a one-element array so that the char[] overload can be used.
        public string[] Split(char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);

        // Turns the separator into a one-character string; e.g. Join(',', ["a", "b"]) gives "a,b".
        public static string Join(char separator, IEnumerable<string> values) => string.Join(separator.ToString(), values);
    }

    extension(Encoding encoding)
    {
        // Counts the bytes of only that substring by copying its chars into a new array;
        // ToCharArray throws when index and count reach outside the string.
        public int GetByteCount(string s, int index, int count) => encoding.GetByteCount(s.ToCharArray(index, count));
    }

    extension(GroupCollection groups)
    {
        // Yields every group in collection order, including group 0, the whole match.
        public IEnumerable<Group> Values => groups.Cast<Group>();
    }

    extension(HttpContent content)
    {
        // The token is checked once before the read begins and is not passed to the read itself.
        public Task<string> ReadAsStringAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return content.ReadAsStringAsync();
        }
    }

    extension(Stream stream)
    {
        // When the memory wraps a managed array, its segment is written without copying; other
        // memory is first copied into a new array.
        public Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
        {
            if (MemoryMarshal.TryGetArray(buffer, out ArraySegment<byte> segment))
                return stream.WriteAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken);
            var copy = buffer.ToArray();
            return stream.WriteAsync(copy, 0, copy.Length, cancellationToken);
        }
    }

    extension<TSource>(IEnumerable<TSource> source)
    {
        // Stops at the first item the predicate accepts and returns defaultValue if there is none.
        public TSource FirstOrDefault(Func<TSource, bool> predicate, TSource defaultValue)
        {
            foreach (var item in source) if (predicate(item)) return item;
            return defaultValue;
        }

        // Scans the whole sequence and keeps the last match; with 1, 2, 3 and an odd-number
        // predicate it returns 3.
        public TSource LastOrDefault(Func<TSource, bool> predicate, TSource defaultValue)
        {
            var found = defaultValue;
            foreach (var item in source) if (predicate(item)) found = item;
            return found;
        }
    }

    extension(BinaryPrimitives)
    {
        // Reads the four bytes as an int in the named byte order, then reinterprets its bits as a
        // float; GetBytes and ToSingle both use the machine's order, so the bits survive the round
        // trip.
        public static float ReadSingleLittleEndian(ReadOnlySpan<byte> source) =>
            BitConverter.ToSingle(BitConverter.GetBytes(BinaryPrimitives.ReadInt32LittleEndian(source)), 0);
        public static float ReadSingleBigEndian(ReadOnlySpan<byte> source) =>
            BitConverter.ToSingle(BitConverter.GetBytes(BinaryPrimitives.ReadInt32BigEndian(source)), 0);
        // The long read in the named byte order is reinterpreted directly as the double's bit
        // pattern.
        public static double ReadDoubleLittleEndian(ReadOnlySpan<byte> source) =>
            BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source));
        public static double ReadDoubleBigEndian(ReadOnlySpan<byte> source) =>
            BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(source));
    }

    extension(TextRenderer)
    {
        // Copies the span into a string for the string overload, so only the span's chars are
        // drawn.
        public static void DrawText(IDeviceContext dc, ReadOnlySpan<char> text, Font font, Point pt, Color foreColor, TextFormatFlags flags) =>
            TextRenderer.DrawText(dc, text.ToString(), font, pt, foreColor, flags);
        public static void DrawText(IDeviceContext dc, ReadOnlySpan<char> text, Font font, Point pt, Color foreColor, Color backColor, TextFormatFlags flags) =>
            TextRenderer.DrawText(dc, text.ToString(), font, pt, foreColor, backColor, flags);
    }

    extension(Application)
    {
        // Does nothing and returns false, so callers see the mode as not applied.
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    /// <summary>
    /// Maps each TextBox to its placeholder without keeping the box alive; an entry goes away once
    /// its box is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    // Mono's TextBox has no cue banner: the text is kept but not drawn.
    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var text) ? text : string.Empty;
            set
            {
                // Remove comes before Add because ConditionalWeakTable.Add throws when the key is
                // already present; a null value is stored as empty.
                Placeholders.Remove(textBox);
                Placeholders.Add(textBox, value ?? string.Empty);
            }
        }
    }

    // Mono's Windows Forms has no per-control DPI: the screen's DPI stands for it. It is read without
    // the control's handle, which reading it must not create.
    private static readonly Lazy<int> ScreenDpi = new(() =>
    {
        // Computed once on first use and shared by every control afterwards; DpiX is rounded to an
        // int.
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(g.DpiX);
    });

    extension(Control control)
    {
        public int DeviceDpi => ScreenDpi.Value;

        // Scales by DPI / 96; at 144 DPI a value of 10 gives 15, and at 120 DPI it gives 12.5,
        // which Math.Round's default round-half-to-even turns into 12.
        public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * control.DeviceDpi / 96.0);
    }
}

/// <summary>The DPI modes of Application.SetHighDpiMode; Mono has no per-monitor DPI.</summary>
public enum HighDpiMode
{
    /// <summary>
    /// The members exist only so that calls to SetHighDpiMode compile; the shim ignores whichever
    /// one is passed.
    /// </summary>
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}

/// <summary>What the .NET 8 Windows Forms build generates for Program.Main.</summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// SetCompatibleTextRenderingDefault must run before the first window is created, or it throws.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
