/*
 * Wraps a System.Drawing colour as one ARGB integer, converting implicitly to and from Color and
 * comparing by that integer alone, so named and unnamed colours with equal ARGB are equal.
 */
using System.Drawing;

namespace LargeFileViewer.Models;

/// <summary>
/// System.Drawing.Color の薄いラッパ構造体。
/// 色は ARGB int で保持する。
/// </summary>
public readonly struct SerializableColor : IEquatable<SerializableColor> {

	public int Argb { get; }

	public SerializableColor(int argb) => this.Argb = argb;

	public SerializableColor(Color color) => this.Argb = unchecked((int)(uint)color.ToArgb());

	/// <summary>
	/// Converting back yields an unnamed Color: Color.Black comes back as an ARGB-only colour that
	/// Color's own equality treats as different from Color.Black.
	/// </summary>
	public static implicit operator Color(SerializableColor sc) => Color.FromArgb(sc.Argb);
	public static implicit operator SerializableColor(Color color) => new(color);

	public bool Equals(SerializableColor other) => this.Argb == other.Argb;
	public override bool Equals(object? obj) => obj is SerializableColor sc && this.Equals(sc);
	public override int GetHashCode() => this.Argb;
	public override string ToString() => Color.FromArgb(this.Argb).ToString();

	public static bool operator ==(SerializableColor left, SerializableColor right) => left.Equals(right);
	public static bool operator !=(SerializableColor left, SerializableColor right) => !left.Equals(right);
}
