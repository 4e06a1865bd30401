/*
 * Stores a color as a JSON hex string and converts implicitly to and from System.Drawing.Color.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LargeFileViewer.Models;

/// <summary>
/// Color のシリアライズ表現。
/// #RRGGBB(不透明時)または #AARRGGBB(透過あり)形式で JSON に保存する。
/// </summary>
[JsonConverter(typeof(SerializableColorConverter))]
public struct SerializableColor
{
    public int A { get; set; }
    public int R { get; set; }
    public int G { get; set; }
    public int B { get; set; }

    public static implicit operator SerializableColor(System.Drawing.Color c)
        => new SerializableColor { A = c.A, R = c.R, G = c.G, B = c.B };

    public static implicit operator System.Drawing.Color(SerializableColor c)
        => System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
}

public class SerializableColorConverter : JsonConverter<SerializableColor>
{
    public override SerializableColor Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
    {
        // A JSON null becomes opaque white.
        string hex = reader.GetString() ?? "#FFFFFFFF";
        hex = hex.TrimStart('#');
        // Six digits gain an opaque alpha. Other lengths are cut to 8 or left-padded with F, so
        // "#ABC" becomes FFFFFABC.
        if (hex.Length == 6) hex = "FF" + hex;
        if (hex.Length > 8) hex = hex[..8];
        else if (hex.Length < 8) hex = hex.PadLeft(8, 'F');

        // A leading alpha digit of 8 or above parses as a negative number, which FromArgb still
        // reads as the right bits. Non-hex characters throw.
        int argb = System.Convert.ToInt32(hex, 16);
        return (SerializableColor)System.Drawing.Color.FromArgb(argb);
    }

    public override void Write(Utf8JsonWriter writer, SerializableColor value, JsonSerializerOptions o)
    {
        System.Drawing.Color c = value;
        // Opaque colors are written as six digits, and the reader restores alpha FF, so the value
        // round-trips.
        string hex = c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        writer.WriteStringValue(hex);
    }
}
