/*
 * Lets the user edit a copy of a viewer theme's colors in a resizable dialog, with a drawn sample
 * of the text view that repaints as colors change. The constructor clones the base theme, and
 * BuildUI lays out a name box, the preview panel, a scrolling list of color rows built by
 * reflection from GetGroups, and the button bar. Each color row writes its choice back into the
 * shared _theme object and calls RefreshPreview, which repaints and hands a clone to the optional
 * preview callback. Reset restores colors from the preset of the same name, Save writes JSON to a
 * chosen file, and OK writes JSON to the themes folder and exposes the edited theme as
 * ResultTheme.
 */
namespace LargeFileViewer.Dialogs;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

public sealed class ThemeEditorDialog : Form
{
    /// <summary>
    /// Working theme that every edit writes into, obtained from Clone of the base theme;
    /// ResultTheme refers to this same object.
    /// </summary>
    private readonly ViewerTheme _theme;
    /// <summary>
    /// Optional callback invoked from RefreshPreview after each color change or reset, so the
    /// caller can show the edit live.
    /// </summary>
    private readonly Action<ViewerTheme>? _onPreview;
    /// <summary>
    /// Built-in preset whose Name equals the base theme's name, or null when none matches; it is
    /// the source for Reset and disables that button when null.
    /// </summary>
    private readonly ViewerTheme? _originalPreset;
    private Panel _previewPanel = null!;
    private TextBox _nameBox = null!;
    /// <summary>
    /// One entry per color row built by AddGroups, keyed by property name, so OnReset can repaint
    /// each swatch and hex label after changing many colors at once.
    /// </summary>
    private readonly List<(string propName, Panel swatch, Label hexLabel)> _swatches = new();

    public ViewerTheme ResultTheme { get; private set; }
    /// <summary>
    /// Path of the last JSON file written by Save or OK; stays null if neither wrote a file.
    /// </summary>
    public string? SavedJsonPath { get; private set; }

    public ThemeEditorDialog(ViewerTheme baseTheme, Action<ViewerTheme>? onPreview = null)
    {
        _theme = baseTheme.Clone();
        ResultTheme = _theme;
        _onPreview = onPreview;
        // Matching is by exact name, so a base theme whose name differs from every preset gets no
        // preset and the reset button is disabled.
        _originalPreset = Array.Find(ViewerTheme.Presets, p => p.Name == baseTheme.Name);

        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);

        Text = Lang.T("ThemeEditor.Title");
        Size = new Size(540, 680);
        MinimumSize = new Size(480, 560);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;

        BuildUI();
    }

    private void BuildUI()
    {
        // Top: theme name
        var topFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(8, 8, 8, 4)
        };
        topFlow.Controls.Add(new Label { Text = Lang.T("ThemeEditor.ThemeName"), AutoSize = true, Margin = new Padding(0, 4, 6, 0) });
        _nameBox = new TextBox { Text = _theme.Name, Width = 220, Margin = Padding.Empty };
        DialogLayoutHelper.ConfigureInput(this, _nameBox, false);
        // Keeps the theme name in sync on every keystroke; OnReset's assignment to the box also
        // fires this.
        _nameBox.TextChanged += (_, _) => { _theme.Name = _nameBox.Text; };
        topFlow.Controls.Add(_nameBox);

        // Live preview
        _previewPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 130,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(8, 0, 8, 4)
        };
        _previewPanel.Paint += DrawPreview;

        // Scrollable property area
        var scrollPanel = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(4)
        };
        // Running vertical position shared with AddGroups through ref; each header and color row
        // advances it.
        int y = 4;
        AddGroups(scrollPanel, ref y);

        // Bottom buttons
        var saveBtn = new Button { Text = Lang.T("ThemeEditor.BtnSave"), AutoSize = true };
        DialogLayoutHelper.ConfigureButton(this, saveBtn, DialogLayoutHelper.WideButtonWidth);
        saveBtn.Click += OnSave;
        var resetBtn = new Button { Text = Lang.T("ThemeEditor.BtnReset"), Enabled = _originalPreset != null };
        DialogLayoutHelper.ConfigureButton(this, resetBtn, DialogLayoutHelper.WideButtonWidth);
        resetBtn.Click += OnReset;
        var okBtn = new Button { Text = "OK", DialogResult = DialogResult.OK };
        DialogLayoutHelper.ConfigureButton(this, okBtn, DialogLayoutHelper.StandardButtonWidth);
        okBtn.Click += OnOk;
        var cancelBtn = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        DialogLayoutHelper.ConfigureButton(this, cancelBtn, DialogLayoutHelper.StandardButtonWidth);

        var btnPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 40
        };
        saveBtn.Location = new Point(8, 8);
        resetBtn.Location = new Point(saveBtn.Right + 6, 8);
        btnPanel.Controls.Add(saveBtn);
        btnPanel.Controls.Add(resetBtn);
        // RightToLeft flow puts the first added control, Cancel, at the far right with OK to its
        // left.
        var rightFlow = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = true, Anchor = AnchorStyles.Right | AnchorStyles.Top };
        rightFlow.Controls.Add(cancelBtn);
        rightFlow.Controls.Add(okBtn);
        btnPanel.Controls.Add(rightFlow);
        // Recomputed on every resize so the OK and Cancel group stays 8 pixels from the bar's
        // right edge.
        btnPanel.SizeChanged += (_, _) =>
        {
            rightFlow.Location = new Point(btnPanel.Width - rightFlow.Width - 8, 6);
        };

        // Enter triggers OK's click, which saves to the themes folder; Escape triggers Cancel,
        // which closes with DialogResult.Cancel and writes nothing.
        AcceptButton = okBtn;
        CancelButton = cancelBtn;

        // Docking is laid out from the last added control backward, so the button bar takes the
        // bottom, the name row the top, the preview sits under it, and the scroll panel, added
        // first, fills what remains.
        Controls.Add(scrollPanel);
        Controls.Add(_previewPanel);
        Controls.Add(topFlow);
        Controls.Add(btnPanel);
    }

    private void DrawPreview(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = _previewPanel.ClientRectangle;
        int lineNumberWidth = 36;
        int lineHeight = 20;
        int startY = 2;

        // Only these text-view colors appear in the sample; the other colors edited here do not
        // change the preview.
        var bgColor = (Color)_theme.Background;
        var fgColor = (Color)_theme.Foreground;
        var lnBg = (Color)_theme.LineNumberBg;
        var lnFg = (Color)_theme.LineNumberFg;
        var curLineBg = (Color)_theme.CurrentLineBg;
        var selBg = (Color)_theme.SelectionBg;
        var bookmarkBg = (Color)_theme.BookmarkColor;

        using var bgBrush = new SolidBrush(bgColor);
        using var fgBrush = new SolidBrush(fgColor);
        using var lnBgBrush = new SolidBrush(lnBg);
        using var lnFgBrush = new SolidBrush(lnFg);
        using var curLineBrush = new SolidBrush(curLineBg);
        using var selBrush = new SolidBrush(selBg);
        using var bookmarkBrush = new SolidBrush(bookmarkBg);

        // Full background first, then the line-number gutter painted over its left 36 pixels.
        g.FillRectangle(bgBrush, r);
        g.FillRectangle(lnBgBrush, 0, 0, lineNumberWidth, r.Height);

        using var font = new Font("Consolas", 8.5F);
        string[] lines = new[] { "public class App {", "    string name = \"\";", "    return true;", "    // comment", "}" };
        // Row 1 is drawn as selected and row 2 as the current line, so both highlight colors are
        // visible together.
        int[] lineStyles = new[] { 0, 2, 1, 0, 0 }; // 0 = normal, 1 = current line, 2 = selection

        for (int i = 0; i < lines.Length; i++)
        {
            // Rows are 20 pixels apart from a 2-pixel top margin, e.g. the third row starts at 2 +
            // 2 × 20 = 42.
            int y = startY + i * lineHeight;
            if (lineStyles[i] == 1)
                g.FillRectangle(curLineBrush, lineNumberWidth, y, r.Width - lineNumberWidth, lineHeight);
            else if (lineStyles[i] == 2)
                g.FillRectangle(selBrush, lineNumberWidth, y, r.Width - lineNumberWidth, lineHeight);

            // Bookmark marker is a 4-pixel-wide strip on the first row against the gutter's right
            // edge (x 32 to 36), inset 2 pixels top and bottom.
            if (i == 0)
                g.FillRectangle(bookmarkBrush, lineNumberWidth - 4, y + 2, 4, lineHeight - 4);

            var ln = (i + 1).ToString();
            var lnSize = g.MeasureString(ln, font);
            // Line number is right-aligned by subtracting its measured width plus a 4-pixel gap
            // from the gutter width, and centered vertically in the 20-pixel row.
            g.DrawString(ln, font, lnFgBrush, lineNumberWidth - lnSize.Width - 4, y + (lineHeight - lnSize.Height) / 2);
            g.DrawString(lines[i], font, fgBrush, lineNumberWidth + 4, y + (lineHeight - font.Height) / 2f);
        }

        using var borderPen = new Pen(SystemColors.ControlDark);
        // Divider between gutter and text uses a system color, not a theme color.
        g.DrawLine(borderPen, lineNumberWidth, 0, lineNumberWidth, r.Height);
    }

    private void RefreshPreview()
    {
        // Invalidate schedules a repaint through DrawPreview.
        _previewPanel?.Invalidate();
        // The callback receives the result of Clone rather than the working theme itself.
        _onPreview?.Invoke(_theme.Clone());
    }

    /// <summary>
    /// Each entry pairs a localized section title with (ViewerTheme property name, label resource
    /// key) pairs; names must match public SerializableColor properties because AddGroups looks
    /// them up by reflection. BookmarkColor is listed in two groups, so it gets two rows.
    /// </summary>
    private static (string section, (string propName, string labelKey)[] props)[] GetGroups() => new[]
    {
        (Lang.T("ThemeEditor.GroupTextView"), new[]
        {
            ("Background", "ThemeEditor.Prop.Background"),
            ("Foreground", "ThemeEditor.Prop.Foreground"),
            ("LineNumberFg", "ThemeEditor.Prop.LineNumberFg"),
            ("LineNumberBg", "ThemeEditor.Prop.LineNumberBg"),
            ("CurrentLineBg", "ThemeEditor.Prop.CurrentLineBg"),
            ("SelectionBg", "ThemeEditor.Prop.SelectionBg"),
            ("BookmarkColor", "ThemeEditor.Prop.BookmarkColor"),
            ("CaretColor", "ThemeEditor.Prop.CaretColor"),
            ("UnderlineColor", "ThemeEditor.Prop.UnderlineColor"),
            ("ControlCharColor", "ThemeEditor.Prop.ControlCharColor"),
        }),
        (Lang.T("ThemeEditor.GroupHeaderRuler"), new[]
        {
            ("HeaderFooterBg", "ThemeEditor.Prop.HeaderFooterBg"),
            ("HeaderFooterFg", "ThemeEditor.Prop.HeaderFooterFg"),
            ("RulerBg", "ThemeEditor.Prop.RulerBg"),
            ("RulerFg", "ThemeEditor.Prop.RulerFg"),
        }),
        (Lang.T("ThemeEditor.GroupHex"), new[]
        {
            ("HexBackground", "ThemeEditor.Prop.HexBackground"),
            ("HexOffsetColor", "ThemeEditor.Prop.HexOffsetColor"),
            ("HexNullColor", "ThemeEditor.Prop.HexNullColor"),
            ("HexPrintable", "ThemeEditor.Prop.HexPrintable"),
            ("HexControlColor", "ThemeEditor.Prop.HexControlColor"),
            ("HexAsciiColor", "ThemeEditor.Prop.HexAsciiColor"),
            ("HexSelectionBg", "ThemeEditor.Prop.HexSelectionBg"),
            ("HexRowHighlight", "ThemeEditor.Prop.HexRowHighlight"),
        }),
        (Lang.T("ThemeEditor.GroupSyntax"), new[]
        {
            ("SyntaxKey", "ThemeEditor.Prop.SyntaxKey"),
            ("SyntaxString", "ThemeEditor.Prop.SyntaxString"),
            ("SyntaxNumber", "ThemeEditor.Prop.SyntaxNumber"),
            ("SyntaxBool", "ThemeEditor.Prop.SyntaxBool"),
            ("SyntaxNull", "ThemeEditor.Prop.SyntaxNull"),
            ("SyntaxBracket", "ThemeEditor.Prop.SyntaxBracket"),
            ("SyntaxDelimiter", "ThemeEditor.Prop.SyntaxDelimiter"),
            ("FoldIndicator", "ThemeEditor.Prop.FoldIndicator"),
        }),
        (Lang.T("ThemeEditor.GroupScrollbar"), new[]
        {
            ("BookmarkColor", "ThemeEditor.Prop.BookmarkColor"),
            ("ScrollbarSearchColor", "ThemeEditor.Prop.ScrollbarSearchColor"),
            ("ScrollbarFilterColor", "ThemeEditor.Prop.ScrollbarFilterColor"),
        }),
    };

    private void AddGroups(Panel panel, ref int y)
    {
        var type = typeof(ViewerTheme);
        var headerFont = new Font(Font, FontStyle.Bold);
        foreach (var (section, props) in GetGroups())
        {
            var header = new Label
            {
                Text = section, Location = new Point(8, y), AutoSize = true,
                Font = headerFont, ForeColor = SystemColors.ControlDarkDark
            };
            panel.Controls.Add(header);
            // Header height plus 2 pixels separates the title from its first row.
            y += header.PreferredHeight + 2;

            foreach (var (propName, labelKey) in props)
            {
                var prop = type.GetProperty(propName);
                // A name with no matching property is skipped and gets no row.
                if (prop == null) continue;
                // The cast expects the property to be a SerializableColor; its conversion to Color
                // feeds the swatch and hex text.
                var current = (SerializableColor)prop.GetValue(_theme)!;
                var c = (Color)current;
                var label = new Label
                {
                    Text = Lang.T(labelKey), Location = new Point(20, y + 4), Width = 200, AutoSize = false,
                    Cursor = Cursors.Hand
                };
                // Row columns: label at x 20 and 200 wide, swatch at 224, hex text at 248.
                var swatch = new Panel
                {
                    Location = new Point(224, y + 2), Size = new Size(20, 20),
                    BackColor = c, BorderStyle = BorderStyle.FixedSingle,
                    Cursor = Cursors.Hand
                };
                var hexLbl = new Label
                {
                    Text = ColorToHex(c), Location = new Point(248, y + 4), Width = 70,
                    ForeColor = SystemColors.GrayText, Font = new Font("Consolas", 8.5F),
                    Cursor = Cursors.Hand
                };

                var captured = propName;
                // Shared by the label, swatch and hex text, so clicking any of them opens the
                // picker seeded with the swatch's current color. Only when the picker returns OK
                // does it update the row, write the color into _theme by reflection and refresh
                // the preview; cancelling leaves everything unchanged.
                EventHandler handler = (_, _) =>
                {
                    using var cd = new ColorDialog { Color = swatch.BackColor, FullOpen = true };
                    if (cd.ShowDialog(this) == DialogResult.OK)
                    {
                        var nc = cd.Color;
                        swatch.BackColor = nc;
                        hexLbl.Text = ColorToHex(nc);
                        type.GetProperty(captured)!.SetValue(_theme, (SerializableColor)nc);
                        RefreshPreview();
                    }
                };
                swatch.Click += handler;
                hexLbl.Click += handler;
                label.Click += handler;

                _swatches.Add((propName, swatch, hexLbl));
                panel.Controls.Add(label);
                panel.Controls.Add(swatch);
                panel.Controls.Add(hexLbl);
                // Each row is 26 pixels high, and each group ends with an extra 10-pixel gap.
                y += 26;
            }
            y += 10;
        }
    }

    private void OnReset(object? sender, EventArgs e)
    {
        if (_originalPreset == null) return;
        var src = _originalPreset;
        var type = typeof(ViewerTheme);
        // Copies every public SerializableColor property from the preset, including ones with no
        // row here, so the whole palette returns to the preset.
        foreach (var prop in type.GetProperties())
        {
            if (prop.PropertyType != typeof(SerializableColor)) continue;
            prop.SetValue(_theme, prop.GetValue(src));
        }
        _theme.Name = src.Name;
        // Setting the box text also raises TextChanged, which assigns the same name again.
        _nameBox.Text = src.Name;
        // Update swatches
        foreach (var (propName, swatch, hexLbl) in _swatches)
        {
            var prop = type.GetProperty(propName);
            if (prop == null) continue;
            var c = (Color)(SerializableColor)prop.GetValue(_theme)!;
            swatch.BackColor = c;
            hexLbl.Text = ColorToHex(c);
        }
        RefreshPreview();
    }

    private void OnSave(object? sender, EventArgs e)
    {
        // Default file name is the theme name plus .json, without the character filtering that OK
        // applies.
        using var dlg = new SaveFileDialog
        {
            Title = Lang.T("ThemeEditor.SaveDialogTitle"),
            Filter = "JSON|*.json",
            FileName = _theme.Name + ".json",
            InitialDirectory = AppPaths.ThemesDir,
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // Creates the chosen folder if needed before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(dlg.FileName)!);
            _theme.SaveToJson(dlg.FileName);
            // Save leaves the dialog open; this path is kept until a later Save or OK replaces it.
            SavedJsonPath = dlg.FileName;
        }
    }

    private void OnOk(object? sender, EventArgs e)
    {
        // Persist into the user's custom themes folder.
        try
        {
            Directory.CreateDirectory(AppPaths.ThemesDir);
            // Splitting on invalid file-name characters and joining the pieces deletes them, e.g.
            // "My:Theme?" becomes "MyTheme"; a result that is empty or only whitespace falls back
            // to "custom".
            var safe = string.Concat(_theme.Name.Split(Path.GetInvalidFileNameChars()));
            if (string.IsNullOrWhiteSpace(safe)) safe = "custom";
            var path = Path.Combine(AppPaths.ThemesDir, safe + ".json");
            _theme.SaveToJson(path);
            SavedJsonPath = path;
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, so the dialog still closes with DialogResult.OK
            // and returns the edited theme even when nothing was written.
            LargeFileViewer.Diagnostics.GalvomexLog.Warn(LargeFileViewer.Diagnostics.GalvomexLogCategory.Settings, "テーマ保存失敗",
                LargeFileViewer.Diagnostics.LogField.Safe("error", ex.Message));
        }
        // Assigned whether or not the save succeeded.
        ResultTheme = _theme;
    }

    /// <summary>
    /// Alpha is included only when the color is not fully opaque: red with alpha 128 gives
    /// "#80FF0000", opaque red gives "#FF0000".
    /// </summary>
    private static string ColorToHex(Color c) => c.A != 255
        ? $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}"
        : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}
