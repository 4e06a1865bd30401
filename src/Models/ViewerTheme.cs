/*
 * Holds every colour the viewer is given as SerializableColor properties, with initial values that
 * a plain new instance keeps, as does any property absent from a loaded JSON file. Nine static
 * preset properties each build a fresh instance through an object initializer, and Presets gathers
 * them in a fixed order. SaveToJson, LoadFromJson and Clone share one JsonSerializerOptions
 * instance, so all three use the same registered converter and the same case-insensitive property
 * matching. Colours from Color constants and FromArgb convert implicitly on assignment, which
 * keeps only the ARGB value.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LargeFileViewer.Models;

/// <summary>
/// ビューアの全表示色を一元管理するテーマクラス。
/// JSON ファイルへの保存・読み込みと組み込みプリセットを提供する。
/// </summary>
public sealed class ViewerTheme {

	// ── テーマ識別名 ────────────────────────────────────────────────
	public string Name { get; set; } = "Custom";

	// ── 本文エリア ──────────────────────────────────────────────────
	public SerializableColor Background { get; set; } = Color.White;
	/// <summary>
	/// These body, scrollbar, header, ruler, auxiliary and hex initial values equal the ones the
	/// Light preset sets, so a bare new ViewerTheme() matches Light in those areas; its syntax and
	/// fold colours differ from Light.
	/// </summary>
	public SerializableColor Foreground { get; set; } = Color.Black;
	public SerializableColor LineNumberFg { get; set; } = Color.DimGray;
	public SerializableColor LineNumberBg { get; set; } = Color.FromArgb(245, 245, 245);
	/// <summary>
	/// Four-argument FromArgb takes alpha first: alpha 25 of 255 is about 10% opacity over RGB
	/// (100, 149, 237), whereas three-argument calls and named constants give alpha 255.
	/// </summary>
	public SerializableColor CurrentLineBg { get; set; } = Color.FromArgb(25, 100, 149, 237);
	public SerializableColor SelectionBg { get; set; } = Color.FromArgb(200, 173, 216, 230);

	// ── 特殊行色 ────────────────────────────────────────────────────
	public SerializableColor BookmarkColor { get; set; } = Color.RoyalBlue;
	/// <summary>
	/// FromArgb throws ArgumentException when a component lies outside 0 to 255; these initializers
	/// run in the constructor, so an out-of-range value would make every construction fail,
	/// including each preset access and each JSON load.
	/// </summary>
	public SerializableColor ScrollbarSearchColor { get; set; } = Color.FromArgb(255, 140, 0);
	public SerializableColor ScrollbarFilterColor { get; set; } = Color.FromArgb(0, 180, 180);

	// ── ヘッダー/フッター/ルーラー ───────────────────────────────────
	public SerializableColor HeaderFooterBg { get; set; } = Color.FromArgb(240, 240, 240);
	public SerializableColor HeaderFooterFg { get; set; } = Color.DimGray;
	public SerializableColor RulerBg { get; set; } = Color.FromArgb(248, 248, 248);
	public SerializableColor RulerFg { get; set; } = Color.Gray;

	// ── 補助色 ──────────────────────────────────────────────────────
	public SerializableColor ControlCharColor { get; set; } = Color.FromArgb(160, 100, 149, 237);
	public SerializableColor CaretColor { get; set; } = Color.Black;
	public SerializableColor UnderlineColor { get; set; } = Color.SteelBlue;

	// ── Hex 表示 ────────────────────────────────────────────────────
	public SerializableColor HexBackground { get; set; } = Color.White;
	public SerializableColor HexOffsetColor { get; set; } = Color.FromArgb(100, 100, 200);
	public SerializableColor HexNullColor { get; set; } = Color.FromArgb(140, 140, 145);
	public SerializableColor HexPrintable { get; set; } = Color.Black;
	public SerializableColor HexControlColor { get; set; } = Color.FromArgb(180, 60, 60);
	public SerializableColor HexAsciiColor { get; set; } = Color.FromArgb(0, 120, 0);
	/// <summary>
	/// Unlike SelectionBg, the hex selection colour starts opaque, since named Color constants
	/// carry alpha 255.
	/// </summary>
	public SerializableColor HexSelectionBg { get; set; } = Color.SteelBlue;
	/// <summary>
	/// Light, TokyoNight and OneDark set an opaque row highlight; the other six presets use a
	/// four-argument value with alpha between 20 and 50.
	/// </summary>
	public SerializableColor HexRowHighlight { get; set; } = Color.FromArgb(240, 248, 255);

	// ── JSON シンタックス色 ─────────────────────────────────────────
	public SerializableColor SyntaxKey { get; set; } = Color.FromArgb(86, 156, 214);
	/// <summary>
	/// Together with SyntaxKey, these JSON syntax defaults form a dark palette unlike Light's:
	/// SyntaxKey through SyntaxBracket equal Dark's values, while SyntaxDelimiter is 180 here
	/// against Dark's 150.
	/// </summary>
	public SerializableColor SyntaxString { get; set; } = Color.FromArgb(206, 145, 120);
	public SerializableColor SyntaxNumber { get; set; } = Color.FromArgb(181, 206, 168);
	public SerializableColor SyntaxBool { get; set; } = Color.FromArgb(86, 156, 214);
	public SerializableColor SyntaxNull { get; set; } = Color.FromArgb(128, 128, 128);
	public SerializableColor SyntaxBracket { get; set; } = Color.FromArgb(255, 215, 0);
	public SerializableColor SyntaxDelimiter { get; set; } = Color.FromArgb(180, 180, 180);

	// ── PowerShell シンタックス色 ────────────────────────────────
	public SerializableColor SyntaxKeyword { get; set; } = Color.FromArgb(197, 134, 192);  // キーワード
	/// <summary>
	/// Dark, Monokai, Nord, TokyoNight and OneDark do not set SyntaxKeyword or the four colours
	/// below, so they keep these initial values; Light, Solarized, GithubLight and Sepia override
	/// all five.
	/// </summary>
	public SerializableColor SyntaxComment { get; set; } = Color.FromArgb(106, 153, 85);   // コメント
	public SerializableColor SyntaxVariable { get; set; } = Color.FromArgb(156, 220, 254); // 変数
	public SerializableColor SyntaxOperator { get; set; } = Color.FromArgb(212, 212, 212); // 演算子
	public SerializableColor SyntaxCmdlet { get; set; } = Color.FromArgb(220, 220, 170);   // コマンドレット

	// ── 折りたたみインジケーター ─────────────────────────────
	public SerializableColor FoldIndicator { get; set; } = Color.FromArgb(128, 128, 128);

	// ── 組み込みプリセット ───────────────────────────────────────────
	public static ViewerTheme Light => new() {
		Name = "Light",
		Background = Color.White,
		Foreground = Color.Black,
		LineNumberFg = Color.DimGray,
		LineNumberBg = Color.FromArgb(245, 245, 245),
		CurrentLineBg = Color.FromArgb(25, 100, 149, 237),
		SelectionBg = Color.FromArgb(200, 173, 216, 230),
		BookmarkColor = Color.RoyalBlue,
		ScrollbarSearchColor = Color.FromArgb(255, 140, 0),
		ScrollbarFilterColor = Color.FromArgb(0, 180, 180),
		HeaderFooterBg = Color.FromArgb(240, 240, 240),
		HeaderFooterFg = Color.DimGray,
		RulerBg = Color.FromArgb(248, 248, 248),
		RulerFg = Color.Gray,
		ControlCharColor = Color.FromArgb(160, 100, 149, 237),
		CaretColor = Color.Black,
		UnderlineColor = Color.SteelBlue,
		HexBackground = Color.White,
		HexOffsetColor = Color.FromArgb(100, 100, 200),
		HexNullColor = Color.FromArgb(140, 140, 145),
		HexPrintable = Color.Black,
		HexControlColor = Color.FromArgb(180, 60, 60),
		HexAsciiColor = Color.FromArgb(0, 120, 0),
		HexSelectionBg = Color.SteelBlue,
		HexRowHighlight = Color.FromArgb(240, 248, 255),
		SyntaxKey = Color.FromArgb(0, 0, 180),
		SyntaxString = Color.FromArgb(163, 21, 21),
		SyntaxNumber = Color.FromArgb(9, 134, 88),
		SyntaxBool = Color.FromArgb(0, 0, 180),
		SyntaxNull = Color.FromArgb(128, 128, 128),
		SyntaxBracket = Color.FromArgb(50, 50, 50),
		SyntaxDelimiter = Color.FromArgb(160, 160, 160),
		SyntaxKeyword = Color.FromArgb(175, 0, 219),
		SyntaxComment = Color.FromArgb(0, 128, 0),
		SyntaxVariable = Color.FromArgb(0, 16, 128),
		SyntaxOperator = Color.FromArgb(100, 100, 100),
		SyntaxCmdlet = Color.FromArgb(121, 94, 38),
		FoldIndicator = Color.FromArgb(150, 150, 150),
	};

	/// <summary>
	/// Each access builds a new instance, so changing a returned preset never alters what the next
	/// access returns. It leaves the five PowerShell colours at their initial values. CurrentLineBg
	/// and HexRowHighlight are white at alpha 40, about 16% opacity.
	/// </summary>
	public static ViewerTheme Dark => new() {
		Name = "Dark",
		Background = Color.FromArgb(30, 30, 30),
		Foreground = Color.FromArgb(212, 212, 212),
		LineNumberFg = Color.FromArgb(133, 133, 133),
		LineNumberBg = Color.FromArgb(37, 37, 38),
		CurrentLineBg = Color.FromArgb(40, 255, 255, 255),
		SelectionBg = Color.FromArgb(180, 38, 79, 120),
		BookmarkColor = Color.CornflowerBlue,
		ScrollbarSearchColor = Color.FromArgb(255, 160, 40),
		ScrollbarFilterColor = Color.FromArgb(0, 200, 200),
		HeaderFooterBg = Color.FromArgb(45, 45, 48),
		HeaderFooterFg = Color.FromArgb(180, 180, 180),
		RulerBg = Color.FromArgb(37, 37, 38),
		RulerFg = Color.FromArgb(120, 120, 120),
		ControlCharColor = Color.FromArgb(160, 147, 199, 230),
		CaretColor = Color.White,
		UnderlineColor = Color.CornflowerBlue,
		HexBackground = Color.FromArgb(30, 30, 30),
		HexOffsetColor = Color.FromArgb(150, 150, 255),
		HexNullColor = Color.FromArgb(100, 100, 105),
		HexPrintable = Color.FromArgb(212, 212, 212),
		HexControlColor = Color.FromArgb(220, 100, 100),
		HexAsciiColor = Color.FromArgb(100, 200, 100),
		HexSelectionBg = Color.FromArgb(38, 79, 120),
		HexRowHighlight = Color.FromArgb(40, 255, 255, 255),
		SyntaxKey = Color.FromArgb(86, 156, 214),
		SyntaxString = Color.FromArgb(206, 145, 120),
		SyntaxNumber = Color.FromArgb(181, 206, 168),
		SyntaxBool = Color.FromArgb(86, 156, 214),
		SyntaxNull = Color.FromArgb(128, 128, 128),
		SyntaxBracket = Color.FromArgb(255, 215, 0),
		SyntaxDelimiter = Color.FromArgb(150, 150, 150),
		FoldIndicator = Color.FromArgb(120, 120, 120),
	};

	/// <summary>
	/// Sets Name and all 37 colour properties, so no initial value survives in it. CurrentLineBg
	/// and HexRowHighlight reuse LineNumberBg's RGB (238, 232, 213) at alpha 30, roughly 12%
	/// opacity.
	/// </summary>
	public static ViewerTheme Solarized => new() {
		Name = "Solarized",
		Background = Color.FromArgb(253, 246, 227),
		Foreground = Color.FromArgb(101, 123, 131),
		LineNumberFg = Color.FromArgb(147, 161, 161),
		LineNumberBg = Color.FromArgb(238, 232, 213),
		CurrentLineBg = Color.FromArgb(30, 238, 232, 213),
		SelectionBg = Color.FromArgb(150, 147, 161, 161),
		BookmarkColor = Color.FromArgb(38, 139, 210),
		ScrollbarSearchColor = Color.FromArgb(203, 75, 22),
		ScrollbarFilterColor = Color.FromArgb(42, 161, 152),
		HeaderFooterBg = Color.FromArgb(238, 232, 213),
		HeaderFooterFg = Color.FromArgb(147, 161, 161),
		RulerBg = Color.FromArgb(245, 240, 225),
		RulerFg = Color.FromArgb(147, 161, 161),
		ControlCharColor = Color.FromArgb(160, 108, 113, 196),
		CaretColor = Color.FromArgb(101, 123, 131),
		UnderlineColor = Color.FromArgb(38, 139, 210),
		HexBackground = Color.FromArgb(253, 246, 227),
		HexOffsetColor = Color.FromArgb(38, 139, 210),
		HexNullColor = Color.FromArgb(155, 148, 130),
		HexPrintable = Color.FromArgb(101, 123, 131),
		HexControlColor = Color.FromArgb(220, 50, 47),
		HexAsciiColor = Color.FromArgb(133, 153, 0),
		HexSelectionBg = Color.FromArgb(108, 113, 196),
		HexRowHighlight = Color.FromArgb(30, 238, 232, 213),
		SyntaxKey = Color.FromArgb(38, 139, 210),
		SyntaxString = Color.FromArgb(203, 75, 22),
		SyntaxNumber = Color.FromArgb(133, 153, 0),
		SyntaxBool = Color.FromArgb(38, 139, 210),
		SyntaxNull = Color.FromArgb(101, 123, 131),
		SyntaxBracket = Color.FromArgb(181, 137, 0),
		SyntaxDelimiter = Color.FromArgb(147, 161, 161),
		SyntaxKeyword = Color.FromArgb(133, 59, 148),
		SyntaxComment = Color.FromArgb(147, 161, 161),
		SyntaxVariable = Color.FromArgb(38, 139, 210),
		SyntaxOperator = Color.FromArgb(101, 123, 131),
		SyntaxCmdlet = Color.FromArgb(181, 137, 0),
		FoldIndicator = Color.FromArgb(147, 161, 161),
	};

	/// <summary>
	/// Leaves the five PowerShell colours at their initial values. CurrentLineBg and
	/// HexRowHighlight are white at alpha 50, about 20% opacity, the highest CurrentLineBg alpha
	/// among the nine presets.
	/// </summary>
	public static ViewerTheme Monokai => new() {
		Name = "Monokai",
		Background = Color.FromArgb(39, 40, 34),
		Foreground = Color.FromArgb(248, 248, 242),
		LineNumberFg = Color.FromArgb(117, 113, 94),
		LineNumberBg = Color.FromArgb(45, 46, 40),
		CurrentLineBg = Color.FromArgb(50, 255, 255, 255),
		SelectionBg = Color.FromArgb(180, 73, 72, 62),
		BookmarkColor = Color.FromArgb(102, 217, 239),
		ScrollbarSearchColor = Color.FromArgb(249, 38, 114),
		ScrollbarFilterColor = Color.FromArgb(102, 217, 239),
		HeaderFooterBg = Color.FromArgb(50, 51, 44),
		HeaderFooterFg = Color.FromArgb(117, 113, 94),
		RulerBg = Color.FromArgb(45, 46, 40),
		RulerFg = Color.FromArgb(117, 113, 94),
		ControlCharColor = Color.FromArgb(160, 174, 129, 255),
		CaretColor = Color.FromArgb(248, 248, 242),
		UnderlineColor = Color.FromArgb(102, 217, 239),
		HexBackground = Color.FromArgb(39, 40, 34),
		HexOffsetColor = Color.FromArgb(102, 217, 239),
		HexNullColor = Color.FromArgb(80, 80, 72),
		HexPrintable = Color.FromArgb(248, 248, 242),
		HexControlColor = Color.FromArgb(249, 38, 114),
		HexAsciiColor = Color.FromArgb(166, 226, 46),
		HexSelectionBg = Color.FromArgb(73, 72, 62),
		HexRowHighlight = Color.FromArgb(50, 255, 255, 255),
		SyntaxKey = Color.FromArgb(102, 217, 239),
		SyntaxString = Color.FromArgb(230, 219, 116),
		SyntaxNumber = Color.FromArgb(174, 129, 255),
		SyntaxBool = Color.FromArgb(102, 217, 239),
		SyntaxNull = Color.FromArgb(117, 113, 94),
		SyntaxBracket = Color.FromArgb(249, 38, 114),
		SyntaxDelimiter = Color.FromArgb(117, 113, 94),
		FoldIndicator = Color.FromArgb(117, 113, 94),
	};

	/// <summary>組み込みプリセットを配列で返す。</summary>
	public static ViewerTheme[] Presets => [Light, Dark, Solarized, Monokai, GithubLight, Nord, TokyoNight, OneDark, Sepia];

	/// <summary>
	/// Being declared after Presets does no harm: presets are properties evaluated on each access,
	/// not static fields initialized in textual order. Sets all 37 colour properties; SelectionBg
	/// at alpha 180 is about 71% opacity over RGB (188, 224, 255), which HexSelectionBg repeats
	/// opaque.
	/// </summary>
	public static ViewerTheme GithubLight => new() {
		Name = "GitHub Light",
		Background = Color.FromArgb(255, 255, 255),
		Foreground = Color.FromArgb(36, 41, 47),
		LineNumberFg = Color.FromArgb(106, 115, 125),
		LineNumberBg = Color.FromArgb(246, 248, 250),
		CurrentLineBg = Color.FromArgb(30, 255, 251, 199),
		SelectionBg = Color.FromArgb(180, 188, 224, 255),
		BookmarkColor = Color.FromArgb(3, 102, 214),
		ScrollbarSearchColor = Color.FromArgb(255, 140, 0),
		ScrollbarFilterColor = Color.FromArgb(0, 160, 160),
		HeaderFooterBg = Color.FromArgb(246, 248, 250),
		HeaderFooterFg = Color.FromArgb(106, 115, 125),
		RulerBg = Color.FromArgb(250, 251, 252),
		RulerFg = Color.FromArgb(149, 157, 165),
		ControlCharColor = Color.FromArgb(160, 3, 102, 214),
		CaretColor = Color.FromArgb(36, 41, 47),
		UnderlineColor = Color.FromArgb(3, 102, 214),
		HexBackground = Color.FromArgb(255, 255, 255),
		HexOffsetColor = Color.FromArgb(3, 102, 214),
		HexNullColor = Color.FromArgb(140, 143, 148),
		HexPrintable = Color.FromArgb(36, 41, 47),
		HexControlColor = Color.FromArgb(207, 34, 46),
		HexAsciiColor = Color.FromArgb(26, 127, 55),
		HexSelectionBg = Color.FromArgb(188, 224, 255),
		HexRowHighlight = Color.FromArgb(20, 255, 251, 199),
		SyntaxKey = Color.FromArgb(0, 92, 197),
		SyntaxString = Color.FromArgb(3, 101, 40),
		SyntaxNumber = Color.FromArgb(5, 80, 174),
		SyntaxBool = Color.FromArgb(0, 92, 197),
		SyntaxNull = Color.FromArgb(149, 157, 165),
		SyntaxBracket = Color.FromArgb(36, 41, 47),
		SyntaxDelimiter = Color.FromArgb(149, 157, 165),
		SyntaxKeyword = Color.FromArgb(207, 34, 46),
		SyntaxComment = Color.FromArgb(106, 115, 125),
		SyntaxVariable = Color.FromArgb(5, 80, 174),
		SyntaxOperator = Color.FromArgb(36, 41, 47),
		SyntaxCmdlet = Color.FromArgb(130, 80, 0),
		FoldIndicator = Color.FromArgb(149, 157, 165),
	};

	/// <summary>
	/// Leaves the five PowerShell colours at their initial values. SyntaxNull equals Foreground
	/// (216, 222, 233), and HexNullColor equals LineNumberFg (76, 86, 106).
	/// </summary>
	public static ViewerTheme Nord => new() {
		Name = "Nord",
		Background = Color.FromArgb(46, 52, 64),
		Foreground = Color.FromArgb(216, 222, 233),
		LineNumberFg = Color.FromArgb(76, 86, 106),
		LineNumberBg = Color.FromArgb(59, 66, 82),
		CurrentLineBg = Color.FromArgb(40, 255, 255, 255),
		SelectionBg = Color.FromArgb(160, 67, 76, 94),
		BookmarkColor = Color.FromArgb(136, 192, 208),
		ScrollbarSearchColor = Color.FromArgb(235, 203, 139),
		ScrollbarFilterColor = Color.FromArgb(88, 192, 180),
		HeaderFooterBg = Color.FromArgb(59, 66, 82),
		HeaderFooterFg = Color.FromArgb(136, 192, 208),
		RulerBg = Color.FromArgb(59, 66, 82),
		RulerFg = Color.FromArgb(76, 86, 106),
		ControlCharColor = Color.FromArgb(160, 136, 192, 208),
		CaretColor = Color.FromArgb(236, 239, 244),
		UnderlineColor = Color.FromArgb(136, 192, 208),
		HexBackground = Color.FromArgb(46, 52, 64),
		HexOffsetColor = Color.FromArgb(136, 192, 208),
		HexNullColor = Color.FromArgb(76, 86, 106),
		HexPrintable = Color.FromArgb(216, 222, 233),
		HexControlColor = Color.FromArgb(191, 97, 106),
		HexAsciiColor = Color.FromArgb(163, 190, 140),
		HexSelectionBg = Color.FromArgb(67, 76, 94),
		HexRowHighlight = Color.FromArgb(40, 255, 255, 255),
		SyntaxKey = Color.FromArgb(129, 161, 193),
		SyntaxString = Color.FromArgb(163, 190, 140),
		SyntaxNumber = Color.FromArgb(180, 142, 173),
		SyntaxBool = Color.FromArgb(129, 161, 193),
		SyntaxNull = Color.FromArgb(216, 222, 233),
		SyntaxBracket = Color.FromArgb(235, 203, 139),
		SyntaxDelimiter = Color.FromArgb(136, 192, 208),
		FoldIndicator = Color.FromArgb(136, 192, 208),
	};

	/// <summary>
	/// Leaves the five PowerShell colours at their initial values. HexRowHighlight is the opaque
	/// (35, 40, 60), while CurrentLineBg is white at alpha 40.
	/// </summary>
	public static ViewerTheme TokyoNight => new() {
		Name = "Tokyo Night",
		Background = Color.FromArgb(26, 27, 38),
		Foreground = Color.FromArgb(192, 202, 245),
		LineNumberFg = Color.FromArgb(86, 95, 137),
		LineNumberBg = Color.FromArgb(31, 32, 44),
		CurrentLineBg = Color.FromArgb(40, 255, 255, 255),
		SelectionBg = Color.FromArgb(160, 40, 52, 87),
		BookmarkColor = Color.FromArgb(122, 162, 247),
		ScrollbarSearchColor = Color.FromArgb(255, 158, 100),
		ScrollbarFilterColor = Color.FromArgb(0, 200, 210),
		HeaderFooterBg = Color.FromArgb(36, 40, 59),
		HeaderFooterFg = Color.FromArgb(86, 95, 137),
		RulerBg = Color.FromArgb(31, 32, 44),
		RulerFg = Color.FromArgb(86, 95, 137),
		ControlCharColor = Color.FromArgb(160, 122, 162, 247),
		CaretColor = Color.FromArgb(192, 202, 245),
		UnderlineColor = Color.FromArgb(122, 162, 247),
		HexBackground = Color.FromArgb(26, 27, 38),
		HexOffsetColor = Color.FromArgb(122, 162, 247),
		HexNullColor = Color.FromArgb(60, 65, 90),
		HexPrintable = Color.FromArgb(192, 202, 245),
		HexControlColor = Color.FromArgb(247, 118, 142),
		HexAsciiColor = Color.FromArgb(158, 206, 106),
		HexSelectionBg = Color.FromArgb(40, 52, 87),
		HexRowHighlight = Color.FromArgb(35, 40, 60),
		SyntaxKey = Color.FromArgb(122, 162, 247),
		SyntaxString = Color.FromArgb(158, 206, 106),
		SyntaxNumber = Color.FromArgb(255, 158, 100),
		SyntaxBool = Color.FromArgb(122, 162, 247),
		SyntaxNull = Color.FromArgb(100, 108, 145),
		SyntaxBracket = Color.FromArgb(187, 154, 247),
		SyntaxDelimiter = Color.FromArgb(100, 108, 145),
		FoldIndicator = Color.FromArgb(100, 108, 145),
	};

	/// <summary>
	/// Leaves the five PowerShell colours at their initial values. LineNumberBg, HeaderFooterBg and
	/// RulerBg all share (33, 37, 43), and HexRowHighlight is the opaque (45, 50, 60).
	/// </summary>
	public static ViewerTheme OneDark => new() {
		Name = "One Dark",
		Background = Color.FromArgb(40, 44, 52),
		Foreground = Color.FromArgb(171, 178, 191),
		LineNumberFg = Color.FromArgb(99, 109, 131),
		LineNumberBg = Color.FromArgb(33, 37, 43),
		CurrentLineBg = Color.FromArgb(40, 255, 255, 255),
		SelectionBg = Color.FromArgb(160, 62, 68, 82),
		BookmarkColor = Color.FromArgb(97, 175, 239),
		ScrollbarSearchColor = Color.FromArgb(209, 154, 92),
		ScrollbarFilterColor = Color.FromArgb(86, 182, 194),
		HeaderFooterBg = Color.FromArgb(33, 37, 43),
		HeaderFooterFg = Color.FromArgb(99, 109, 131),
		RulerBg = Color.FromArgb(33, 37, 43),
		RulerFg = Color.FromArgb(99, 109, 131),
		ControlCharColor = Color.FromArgb(160, 97, 175, 239),
		CaretColor = Color.FromArgb(171, 178, 191),
		UnderlineColor = Color.FromArgb(97, 175, 239),
		HexBackground = Color.FromArgb(40, 44, 52),
		HexOffsetColor = Color.FromArgb(97, 175, 239),
		HexNullColor = Color.FromArgb(70, 76, 88),
		HexPrintable = Color.FromArgb(171, 178, 191),
		HexControlColor = Color.FromArgb(224, 108, 117),
		HexAsciiColor = Color.FromArgb(152, 195, 121),
		HexSelectionBg = Color.FromArgb(62, 68, 82),
		HexRowHighlight = Color.FromArgb(45, 50, 60),
		SyntaxKey = Color.FromArgb(97, 175, 239),
		SyntaxString = Color.FromArgb(152, 195, 121),
		SyntaxNumber = Color.FromArgb(209, 154, 92),
		SyntaxBool = Color.FromArgb(97, 175, 239),
		SyntaxNull = Color.FromArgb(92, 99, 112),
		SyntaxBracket = Color.FromArgb(198, 120, 221),
		SyntaxDelimiter = Color.FromArgb(92, 99, 112),
		FoldIndicator = Color.FromArgb(92, 99, 112),
	};

	/// <summary>
	/// Sets all 37 colour properties. SyntaxString and SyntaxNumber repeat Light's (163, 21, 21)
	/// and (9, 134, 88); CurrentLineBg and HexRowHighlight share RGB (200, 160, 80) at alpha 30 and
	/// 20.
	/// </summary>
	public static ViewerTheme Sepia => new() {
		Name = "Sepia",
		Background = Color.FromArgb(250, 244, 228),
		Foreground = Color.FromArgb(75, 55, 35),
		LineNumberFg = Color.FromArgb(175, 155, 120),
		LineNumberBg = Color.FromArgb(240, 234, 218),
		CurrentLineBg = Color.FromArgb(30, 200, 160, 80),
		SelectionBg = Color.FromArgb(150, 210, 180, 120),
		BookmarkColor = Color.FromArgb(160, 100, 40),
		ScrollbarSearchColor = Color.FromArgb(180, 80, 20),
		ScrollbarFilterColor = Color.FromArgb(60, 140, 120),
		HeaderFooterBg = Color.FromArgb(235, 229, 213),
		HeaderFooterFg = Color.FromArgb(140, 110, 70),
		RulerBg = Color.FromArgb(245, 239, 223),
		RulerFg = Color.FromArgb(175, 155, 120),
		ControlCharColor = Color.FromArgb(160, 160, 100, 40),
		CaretColor = Color.FromArgb(75, 55, 35),
		UnderlineColor = Color.FromArgb(160, 100, 40),
		HexBackground = Color.FromArgb(250, 244, 228),
		HexOffsetColor = Color.FromArgb(130, 80, 30),
		HexNullColor = Color.FromArgb(165, 155, 130),
		HexPrintable = Color.FromArgb(75, 55, 35),
		HexControlColor = Color.FromArgb(180, 60, 40),
		HexAsciiColor = Color.FromArgb(60, 120, 60),
		HexSelectionBg = Color.FromArgb(200, 170, 100),
		HexRowHighlight = Color.FromArgb(20, 200, 160, 80),
		SyntaxKey = Color.FromArgb(86, 86, 148),
		SyntaxString = Color.FromArgb(163, 21, 21),
		SyntaxNumber = Color.FromArgb(9, 134, 88),
		SyntaxBool = Color.FromArgb(86, 86, 148),
		SyntaxNull = Color.FromArgb(150, 140, 120),
		SyntaxBracket = Color.FromArgb(120, 100, 60),
		SyntaxDelimiter = Color.FromArgb(160, 148, 128),
		SyntaxKeyword = Color.FromArgb(133, 59, 90),
		SyntaxComment = Color.FromArgb(150, 130, 100),
		SyntaxVariable = Color.FromArgb(80, 90, 150),
		SyntaxOperator = Color.FromArgb(120, 100, 60),
		SyntaxCmdlet = Color.FromArgb(150, 90, 30),
		FoldIndicator = Color.FromArgb(160, 148, 128),
	};

	// ── JSON シリアライズ/デシリアライズ ────────────────────────────

	private static readonly JsonSerializerOptions _jsonOptions = new() {
		WriteIndented = true,
		PropertyNameCaseInsensitive = true,
		// SerializableColor にはカスタム Converter を適用する。
		Converters = { new SerializableColorConverter() },
	};

	/// <summary>テーマを JSON ファイルに保存する（親ディレクトリが無ければ自動作成）。</summary>
	public void SaveToJson(string path) {
		// GetDirectoryName returns an empty string for a bare file name such as theme.json and
		// null for a root path; the guard skips CreateDirectory in both cases, since it throws on
		// either.
		string? dir = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(dir)) {
			// Creates any missing intermediate folders as well, and does nothing when the folder
			// already exists.
			Directory.CreateDirectory(dir);
		}
		// The shared options give indented output and the registered colour converter; with no
		// naming policy set, property names are written exactly as declared.
		string json = JsonSerializer.Serialize(this, _jsonOptions);
		// Overwrites any existing file; IO and serialization exceptions are not caught and reach
		// the caller, unlike in LoadFromJson.
		File.WriteAllText(path, json);
	}

	/// <summary>JSON ファイルからテーマをデシリアライズする。失敗時はテーマが null で、理由を返す。</summary>
	public static (ViewerTheme? Theme, string? Failure) LoadFromJson(string path) {
		// Checked first so a missing file yields a message instead of an exception; if the file
		// vanishes before the read, the catch below still turns that into a message.
		if (!File.Exists(path)) {
			return (null, "ファイルが見つかりません: " + path);
		}
		try {
			string json = File.ReadAllText(path);
			// The parameterless constructor runs first, so properties missing from the JSON keep
			// their initial values, and unknown properties are ignored by default.
			// Case-insensitive matching lets "background" bind to Background. A file holding only
			// a Name thus gets Light's body colours with the dark-style syntax colours.
			var result = JsonSerializer.Deserialize<ViewerTheme>(json, _jsonOptions);
			// Deserialize returns null for the JSON literal null; in every return path Theme is
			// non-null exactly when Failure is null.
			return (result, result == null ? "デシリアライズ結果が null でした。" : null);
		} catch (Exception ex) {
			// Any exception inside the try, such as malformed JSON, a value the converter rejects
			// or an access error, becomes its message with a null theme.
			return (null, ex.Message);
		}
	}

	/// <summary>JSON ラウンドトリップでコピーを返す。</summary>
	public ViewerTheme Clone() {
		// Serializing to text and reading it back yields an instance that shares no state with
		// this one, with Name included, since every property has a public setter.
		string json = JsonSerializer.Serialize(this, _jsonOptions);
		// Serializing a non-null object never produces the JSON literal null, so the
		// null-forgiving operator holds; converter or parse errors propagate here, unlike in
		// LoadFromJson.
		return JsonSerializer.Deserialize<ViewerTheme>(json, _jsonOptions)!;
	}
}
