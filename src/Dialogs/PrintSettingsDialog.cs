/*
 * Builds a modal options form over a shared print settings object, with font, check boxes, page
 * range, margins in millimetres, a long-line choice, a live page sketch and three buttons. Every
 * control starts from the settings object. A picked font is written back at once, and the other
 * values are written only when Print or Preview runs ApplySettings. The two buttons close the form
 * with different results, Yes for Print and OK for Preview, so the caller can tell them apart.
 * Margins are kept in hundredths of an inch in the settings and shown here as whole millimetres.
 */
using LargeFileViewer.Utils;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Pre-print options. Writes the chosen values back into the owner pad's
/// PrintSettings; the actual printing is then done by the caller.
/// </summary>
public sealed class PrintSettingsDialog : Form
{
    private readonly PrintSettings _settings;
    private readonly CheckBox _chkLineNumbers, _chkHeader, _chkFooter, _chkSelectionOnly;
    private readonly TextBox _txtFont, _txtPageRange;
    private readonly Button _btnFont;
    private readonly Button _btnOK, _btnPrint, _btnCancel;
    private readonly RadioButton _rdClip, _rdEllipsis, _rdWrap;
    /// <summary>
    /// Filled in the constructor in the fixed order Top, Bottom, Left, Right; DrawPreview and
    /// ApplySettings both read by index, so the order must not change. The empty start lets
    /// DrawPreview's length checks work if a paint comes early.
    /// </summary>
    private NumericUpDown[] _marginInputs = Array.Empty<NumericUpDown>();  // mm: Top, Bottom, Left, Right
    /// <summary>
    /// Assigned in the constructor before any Paint or Invalidate hook can use it, which is why the
    /// null-forgiving initialiser is acceptable.
    /// </summary>
    private Panel _previewPanel = null!;

    public PrintSettingsDialog(PrintSettings settings, bool hasSelection)
    {
        _settings = settings;

        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);  // design at 100% DPI

        Text = Lang.T("Print.DialogTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = hasSelection ? 12 : 11,
            Padding = new Padding(8),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        // Column 0 holds the labels, column 1 stretches to take the remaining width, and column 2
        // sizes to the font button.
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Advanced with row++ on the last control placed in each row, so rows stay in the order
        // they are added.
        int row = 0;

        // Font
        mainLayout.Controls.Add(MakeLabel(Lang.T("Print.Font")), 0, row);
        // Read-only so the font can only change through the font dialog, which keeps this text and
        // the settings font in step.
        _txtFont = new TextBox { Text = FormatFont(settings.PrintFont), ReadOnly = true, Dock = DockStyle.Fill };
        DialogLayoutHelper.ConfigureInput(this, _txtFont, true);
        mainLayout.Controls.Add(_txtFont, 1, row);
        _btnFont = new Button { Text = Lang.T("Print.FontSelect"), AutoSize = true, Dock = DockStyle.Fill };
        DialogLayoutHelper.ConfigureButton(this, _btnFont, DialogLayoutHelper.WideButtonWidth);
        _btnFont.Click += SelectFont;
        mainLayout.Controls.Add(_btnFont, 2, row++);

        // Check boxes
        _chkLineNumbers = AddCheck(mainLayout, row++, Lang.T("Print.ShowLineNumbers"), settings.ShowLineNumbers);
        _chkHeader = AddCheck(mainLayout, row++, Lang.T("Print.ShowHeader"), settings.ShowHeader);
        _chkFooter = AddCheck(mainLayout, row++, Lang.T("Print.ShowFooter"), settings.ShowFooter);
        if (hasSelection)
            _chkSelectionOnly = AddCheck(mainLayout, row++, Lang.T("Print.SelectionOnly"), settings.SelectionOnly);
        else
            _chkSelectionOnly = new CheckBox();  // dummy, never shown

        // Page range
        mainLayout.Controls.Add(MakeLabel(Lang.T("Print.PageRange")), 0, row);
        _txtPageRange = new TextBox
        {
            Text = settings.PageRange,
            Dock = DockStyle.Fill,
            PlaceholderText = Lang.T("Print.PageRangeHint")
        };
        DialogLayoutHelper.ConfigureInput(this, _txtPageRange, true);
        // Spans columns 1 and 2 because this row has no button.
        mainLayout.SetColumnSpan(_txtPageRange, 2);
        mainLayout.Controls.Add(_txtPageRange, 1, row++);

        // Margins (mm input)
        mainLayout.Controls.Add(MakeLabel(Lang.T("Print.Margin")), 0, row);
        var marginGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0)
        };
        marginGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        marginGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        marginGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        marginGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        marginGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        marginGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // MakeMarginNum converts each stored value to millimetres and clamps it to 5..500 before
        // it reaches the spinner.
        var numTop = MakeMarginNum(settings.MarginTop);
        var numBottom = MakeMarginNum(settings.MarginBottom);
        var numLeft = MakeMarginNum(settings.MarginLeft);
        var numRight = MakeMarginNum(settings.MarginRight);
        _marginInputs = new[] { numTop, numBottom, numLeft, numRight };

        marginGrid.Controls.Add(MakeInlineLabel(Lang.T("Print.MarginTop")), 0, 0);
        marginGrid.Controls.Add(numTop, 1, 0);
        marginGrid.Controls.Add(MakeInlineLabel(Lang.T("Print.MarginBottom")), 2, 0);
        marginGrid.Controls.Add(numBottom, 3, 0);
        marginGrid.Controls.Add(MakeInlineLabel(Lang.T("Print.MarginLeft")), 0, 1);
        marginGrid.Controls.Add(numLeft, 1, 1);
        marginGrid.Controls.Add(MakeInlineLabel(Lang.T("Print.MarginRight")), 2, 1);
        marginGrid.Controls.Add(numRight, 3, 1);

        mainLayout.SetColumnSpan(marginGrid, 2);
        mainLayout.Controls.Add(marginGrid, 1, row++);

        // Long line handling
        mainLayout.Controls.Add(MakeLabel(Lang.T("Print.LongLine")), 0, row);
        var radioPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            // Mono's table layout doesn't widen columns for spanned controls; wrapping keeps all three visible.
            WrapContents = true
        };
        // All three radios share radioPanel and so form one group. If LongLineMode matches none of
        // them, none is checked and ApplySettings falls back to Clip.
        _rdClip = new RadioButton
        {
            Text = Lang.T("Print.LongLineClip"), AutoSize = true,
            Margin = new Padding(0, 2, 12, 2), Checked = settings.LongLineMode == LongLineHandling.Clip
        };
        _rdEllipsis = new RadioButton
        {
            Text = Lang.T("Print.LongLineEllipsis"), AutoSize = true,
            Margin = new Padding(0, 2, 12, 2), Checked = settings.LongLineMode == LongLineHandling.Ellipsis
        };
        _rdWrap = new RadioButton
        {
            Text = Lang.T("Print.LongLineWrap"), AutoSize = true,
            Margin = new Padding(0, 2, 0, 2), Checked = settings.LongLineMode == LongLineHandling.Wrap
        };
        radioPanel.Controls.Add(_rdClip);
        radioPanel.Controls.Add(_rdEllipsis);
        radioPanel.Controls.Add(_rdWrap);
        mainLayout.SetColumnSpan(radioPanel, 2);
        mainLayout.Controls.Add(radioPanel, 1, row++);

        // Live preview: full page (white), margin area (dashed guide),
        // selected elements (header/footer/line numbers).
        _previewPanel = new Panel
        {
            MinimumSize = new Size(0, 155),
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 8, 0, 4),
            BackColor = Color.FromArgb(220, 220, 225)
        };
        // The sketch is drawn from the live control values on every paint, not from the settings,
        // so it shows changes the user has not applied yet.
        _previewPanel.Paint += (_, e) => DrawPreview(e.Graphics);
        mainLayout.SetColumnSpan(_previewPanel, 3);
        mainLayout.Controls.Add(_previewPanel, 0, row++);

        // Only inputs that the sketch draws trigger a repaint: line numbers, header, footer,
        // margins and, in SelectFont, the font. Page range, selection and long-line mode are not
        // drawn.
        _chkLineNumbers.CheckedChanged += (_, _) => _previewPanel.Invalidate();
        _chkHeader.CheckedChanged += (_, _) => _previewPanel.Invalidate();
        _chkFooter.CheckedChanged += (_, _) => _previewPanel.Invalidate();
        foreach (var n in _marginInputs)
            n.ValueChanged += (_, _) => _previewPanel.Invalidate();

        // Separator line
        var separator = new Panel { Height = 1, BackColor = SystemColors.ControlDark, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6) };
        mainLayout.SetColumnSpan(separator, 3);
        mainLayout.Controls.Add(separator, 0, row++);

        // Buttons
        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        _btnCancel = new Button { Text = Lang.T("Print.BtnCancel"), DialogResult = DialogResult.Cancel };
        // Print and Preview copy the control values into the settings in their Click handlers, and
        // their DialogResult then closes the modal form. Cancel skips ApplySettings, so only a
        // font already picked survives it.
        _btnPrint = new Button { Text = Lang.T("Print.BtnPrint"), DialogResult = DialogResult.Yes };
        _btnOK = new Button { Text = Lang.T("Print.BtnPreview"), DialogResult = DialogResult.OK };
        DialogLayoutHelper.ConfigureButton(this, _btnCancel, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, _btnPrint, DialogLayoutHelper.WideButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, _btnOK, DialogLayoutHelper.WideButtonWidth);
        _btnPrint.Click += (_, _) => ApplySettings();
        _btnOK.Click += (_, _) => ApplySettings();
        buttonPanel.Controls.AddRange(new Control[] { _btnCancel, _btnPrint, _btnOK });
        mainLayout.SetColumnSpan(buttonPanel, 3);
        mainLayout.Controls.Add(buttonPanel, 0, row);

        Controls.Add(mainLayout);

        // Enter acts as Preview (OK) and Escape as Cancel.
        AcceptButton = _btnOK;
        CancelButton = _btnCancel;
    }

    /// <summary>
    /// Each check box spans all three columns and is returned so the constructor can keep it in a
    /// field.
    /// </summary>
    private CheckBox AddCheck(TableLayoutPanel layout, int row, string text, bool value)
    {
        var chk = new CheckBox { Text = text, Checked = value, AutoSize = true, Anchor = AnchorStyles.Left };
        layout.SetColumnSpan(chk, 3);
        layout.Controls.Add(chk, 0, row);
        return chk;
    }

    private Label MakeLabel(string text) =>
        new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0, 6, 6, 0) };

    private static Label MakeInlineLabel(string text) =>
        new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 4, 0) };

    /// <summary>
    /// The chosen font goes straight into the shared settings rather than waiting for
    /// ApplySettings, so it stays even if the form is later cancelled.
    /// </summary>
    private void SelectFont(object? sender, EventArgs e)
    {
        using var dlg = new FontDialog
        {
            Font = _settings.PrintFont,
            ShowEffects = false
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _settings.PrintFont = dlg.Font;
            _txtFont.Text = FormatFont(dlg.Font);
            _previewPanel.Invalidate();
        }
    }

    /// <summary>
    /// Draws a scaled A4 page: a shadow, the white sheet, the tinted printable area inside the
    /// margins, optional header and footer bands, and grey bars standing in for text lines and line
    /// numbers.
    /// </summary>
    private void DrawPreview(Graphics g)
    {
        var area = _previewPanel.ClientRectangle;
        g.Clear(Color.FromArgb(220, 220, 225));
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Portrait page (A4 proportions), centered.
        const float aspect = 297f / 210f;
        // Fits the page in the panel with 20 px spare across and 16 px spare down. For a 400x155
        // panel, 139/1.414 gives width 98 and height 138, placed at x 151 and y 8.
        int pageW = Math.Min(area.Width - 20, (int)((area.Height - 16) / aspect));
        int pageH = (int)(pageW * aspect);
        // When the width limit wins, casting can still leave the height one pixel too tall, so the
        // height is fitted again and the width recomputed from it.
        if (pageH > area.Height - 16)
        {
            pageH = area.Height - 16;
            pageW = (int)(pageH / aspect);
        }
        if (pageW <= 0 || pageH <= 0) return;

        int pageX = (area.Width - pageW) / 2, pageY = (area.Height - pageH) / 2;

        using var shadow = new SolidBrush(Color.FromArgb(100, 0, 0, 0));
        g.FillRectangle(shadow, pageX + 4, pageY + 4, pageW, pageH);
        g.FillRectangle(Brushes.White, pageX, pageY, pageW, pageH);
        g.DrawRectangle(Pens.Gray, pageX, pageY, pageW - 1, pageH - 1);

        // Margins in mm -> px scale factors.
        float scaleX = pageW / 210f, scaleY = pageH / 297f;
        // The 25 mm fallback applies only if the spinner array has not been filled yet.
        float mTop = _marginInputs.Length > 0 ? (float)_marginInputs[0].Value : 25f;
        float mBottom = _marginInputs.Length > 1 ? (float)_marginInputs[1].Value : 25f;
        float mLeft = _marginInputs.Length > 2 ? (float)_marginInputs[2].Value : 25f;
        float mRight = _marginInputs.Length > 3 ? (float)_marginInputs[3].Value : 25f;

        // Clamping keeps every margin line on the page, because spinners allow up to 500 mm, more
        // than A4 is wide or tall. A 25 mm top margin at 0.465 px/mm gives 11 px.
        int marginX = Math.Clamp(pageX + (int)(mLeft * scaleX), pageX, pageX + pageW);
        int marginXR = Math.Clamp(pageX + pageW - (int)(mRight * scaleX), pageX, pageX + pageW);
        int marginY = Math.Clamp(pageY + (int)(mTop * scaleY), pageY, pageY + pageH);
        int marginYB = Math.Clamp(pageY + pageH - (int)(mBottom * scaleY), pageY, pageY + pageH);

        int taW = marginXR - marginX;
        int taH = marginYB - marginY;
        // If the margins leave two pixels or less, only the blank page is shown.
        if (taW <= 2 || taH <= 2) return;

        // Printable area
        using var marginTint = new SolidBrush(Color.FromArgb(235, 242, 255));
        g.FillRectangle(marginTint, marginX, marginY, taW, taH);
        using var dashPen = new Pen(Color.CornflowerBlue, 1) { DashStyle = DashStyle.Dash };
        g.DrawRectangle(dashPen, marginX, marginY, taW - 1, taH - 1);

        // Header / footer / line-number hints
        bool showHeader = _chkHeader.Checked;
        bool showFooter = _chkFooter.Checked;
        // The bands stand for about 6 mm of paper, but never less than 3 px so they stay visible.
        int headerH = Math.Max(3, (int)(6f * scaleY));
        int footerH = Math.Max(3, (int)(6f * scaleY));

        using var bandTint = new SolidBrush(Color.FromArgb(190, 215, 245));
        if (showHeader)
            g.FillRectangle(bandTint, marginX, marginY, taW, headerH);
        if (showFooter)
            g.FillRectangle(bandTint, marginX, marginYB - footerH, taW, footerH);

        // The body starts below the header band, or 2 px inside the margin when there is no
        // header. The footer sets the bottom limit in the same way.
        int bodyY = marginY + (showHeader ? headerH + 2 : 2);
        int bottomLimit = marginYB - (showFooter ? footerH + 2 : 2);

        // Row height derived from the selected font size
        float fontPt = _settings.PrintFont?.SizeInPoints ?? 9f;
        // Points become millimetres (/72*25.4), then pixels, with 1.25 added for line spacing. A 9
        // pt font gives 3.175 mm, then 1.47 px, then 1.84 px, which the floor raises to 2 px.
        float rowH = Math.Max(2, fontPt / 72f * 25.4f * scaleY * 1.25f);

        bool showLines = _chkLineNumbers.Checked;
        // The number column takes 9% of the printable width, with a minimum of 4 px.
        int numberW = showLines ? Math.Max(4, (int)(taW * 0.09f)) : 0;
        int textX = marginX + numberW + (showLines ? 3 : 2);
        int textMaxW = marginXR - textX - 2;

        using var numberBrush = new SolidBrush(Color.FromArgb(150, 160, 185));
        using var textBrush = new SolidBrush(Color.FromArgb(110, 130, 170));

        // The clip keeps text bars out of the footer band and margins. The old clip is put back
        // afterwards, because the Graphics object belongs to the Paint event.
        var oldClip = g.Clip;
        g.SetClip(new Rectangle(marginX, bodyY, taW, bottomLimit - bodyY));

        float y = bodyY;
        int line = 1;
        // Only rows that fit fully above the bottom limit are drawn.
        while (y + rowH <= bottomLimit)
        {
            int iy = (int)y;
            int barH = Math.Max(1, (int)rowH - 1);

            // Line number
            if (showLines && numberW > 0)
                g.FillRectangle(numberBrush, marginX + 1, iy, numberW - 1, barH);

            // Simulated text lines with varying widths
            float widthFactor = 0.35f + 0.6f * ((line * 13 + 7) % 17) / 17f;
            int segW = (int)(textMaxW * widthFactor);
            g.FillRectangle(textBrush, textX, iy, segW, barH);

            y += rowH;
            line++;
        }

        g.Clip = oldClip;
    }

    /// <summary>
    /// Copies every control into the shared settings. Page range is trimmed first, and
    /// ParsePageRange is called after it so it works on the trimmed text.
    /// </summary>
    private void ApplySettings()
    {
        _settings.ShowLineNumbers = _chkLineNumbers.Checked;
        _settings.ShowHeader = _chkHeader.Checked;
        _settings.ShowFooter = _chkFooter.Checked;
        _settings.SelectionOnly = _chkSelectionOnly.Checked;
        _settings.PageRange = _txtPageRange.Text.Trim();
        _settings.ParsePageRange();
        _settings.LongLineMode = _rdEllipsis.Checked ? LongLineHandling.Ellipsis :
                                  _rdWrap.Checked ? LongLineHandling.Wrap :
                                  LongLineHandling.Clip;
        // The check guards against an unfilled array. Spinner values are whole numbers, so the int
        // cast drops nothing.
        if (_marginInputs.Length == 4)
        {
            // A round trip can drift: 100 hundredths becomes 25 mm, which comes back as 98.
            _settings.MarginTop = MmToHundredths((int)_marginInputs[0].Value);
            _settings.MarginBottom = MmToHundredths((int)_marginInputs[1].Value);
            _settings.MarginLeft = MmToHundredths((int)_marginInputs[2].Value);
            _settings.MarginRight = MmToHundredths((int)_marginInputs[3].Value);
        }
    }

    private static string FormatFont(Font f) => $"{f.Name}  {f.Size}pt";

    private static NumericUpDown MakeMarginNum(int hundredths)
    {
        return new NumericUpDown
        {
            Width = 56, Minimum = 5, Maximum = 500,
            Value = Math.Max(5, Math.Min(500, HundredthsToMm(hundredths))),
            Margin = new Padding(0, 0, 8, 0)
        };
    }

    /// <summary>
    /// Hundredths of an inch to millimetres, rounded: 100 gives 25.4, which rounds to 25.
    /// </summary>
    private static int HundredthsToMm(int h) => (int)Math.Round(h * 25.4 / 100);
    /// <summary>
    /// Millimetres to hundredths of an inch, rounded: 25 mm gives 2500/25.4 = 98.4, which rounds to
    /// 98.
    /// </summary>
    private static int MmToHundredths(int mm) => (int)Math.Round(mm * 100 / 25.4);
}
