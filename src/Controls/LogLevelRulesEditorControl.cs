/*
 * Edits the settings' log-level rules in place, with an owner-drawn list above and a detail pane
 * below for the selected rule. Each list row shows an enable checkbox, the pattern, option chips
 * and two color swatches. List positions match positions in _settings.LogLevelRules, so add,
 * delete and move change that list and then call ReloadRules to rebuild the rows and pick a
 * selection. Edits to a single field write straight into the selected LogLevelRule and repaint
 * only its row. The _loading flag blocks the detail controls' change handlers while
 * LoadSelectedRule fills them, so those updates do not write back into a rule.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls;

public sealed class LogLevelRulesEditorControl : UserControl
{
    /// <summary>
    /// The control reads and writes _settings.LogLevelRules directly, and a ListBox index is used
    /// as an index into that list.
    /// </summary>
    private readonly AppSettings _settings;
    private ListBox _ruleList = null!;
    private TextBox _patternBox = null!;
    private CheckBox _enabledCheck = null!;
    private CheckBox _regexCheck = null!;
    private CheckBox _fullLineCheck = null!;
    private Button _foreColorButton = null!;
    private Button _backColorButton = null!;
    /// <summary>
    /// Set while controls are being filled from a rule, so that the TextChanged and CheckedChanged
    /// handlers skip writing values back.
    /// </summary>
    private bool _loading;

    public LogLevelRulesEditorControl(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        AutoScaleMode = AutoScaleMode.Font;
        Padding = new Padding(Dpi(4));

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        Control toolbar = BuildToolbar();

        // Each row holds two lines: the pattern, then the chips and swatches. For example, at 96
        // DPI with a Font.Height of 15 the height is Max(30 + 20, 58) = 58.
        _ruleList = new ListBox
        {
            Dock = DockStyle.Fill,
            DrawMode = DrawMode.OwnerDrawFixed,
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle,
            ItemHeight = Math.Max((Font.Height * 2) + Dpi(20), Dpi(58)),
            HorizontalScrollbar = false,
            Margin = Padding.Empty
        };
        _ruleList.DrawItem += DrawRuleItem;
        _ruleList.SelectedIndexChanged += (_, _) => LoadSelectedRule();
        // Selects the row under the pointer, and also toggles Enabled when the click lands in the
        // left 30 scaled pixels, where DrawRuleItem paints the checkbox. The bounds check rejects
        // clicks below the last row, where IndexFromPoint returns -1.
        _ruleList.MouseDown += (_, e) =>
        {
            int index = _ruleList.IndexFromPoint(e.Location);
            if (index < 0 || index >= _settings.LogLevelRules.Count)
                return;
            _ruleList.SelectedIndex = index;
            if (e.X <= Dpi(30))
                ToggleSelectedRule();
        };

        Control detailPane = BuildRuleDetailPane();

        Label hint = new()
        {
            Text = Lang.T("Settings.LogLevel.Hint"),
            Dock = DockStyle.Fill,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, Dpi(6), 0, 0)
        };

        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(_ruleList, 0, 1);
        layout.Controls.Add(detailPane, 0, 2);
        layout.Controls.Add(hint, 0, 3);
        Controls.Add(layout);

        // Runs last because it needs the list and every detail control to exist.
        ReloadRules();
    }

    /// <summary>
    /// Recomputes the row height with the same formula as the constructor. The null check covers a
    /// font change raised before the list is created.
    /// </summary>
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        if (_ruleList is not null)
            _ruleList.ItemHeight = Math.Max((Font.Height * 2) + Dpi(20), Dpi(58));
    }

    /// <summary>
    /// Scales a pixel value given at 96 DPI to the control's DPI; for example, at 144 DPI Dpi(30) =
    /// Round(30 × 1.5) = 45.
    /// </summary>
    private int Dpi(int value)
    {
        return (int)Math.Round(value * (this.DeviceDpi / 96.0F));
    }

    private Control BuildToolbar()
    {
        FlowLayoutPanel flow = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = Padding.Empty,
            Margin = new Padding(0, 0, 0, Dpi(4))
        };

        Button add = MakeSmallButton(Lang.T("Common.Add"));
        Button delete = MakeSmallButton(Lang.T("Common.DeleteRow"));
        Button up = MakeSmallButton(Lang.T("Common.MoveUp"));
        Button down = MakeSmallButton(Lang.T("Common.MoveDown"));
        add.Click += (_, _) => AddRule();
        delete.Click += (_, _) => DeleteRule();
        up.Click += (_, _) => MoveRule(-1);
        down.Click += (_, _) => MoveRule(1);

        flow.Controls.AddRange(new Control[] { add, delete, up, down });
        return flow;
    }

    /// <summary>
    /// Builds the pattern box, the three option checkboxes and the two color buttons, all bound to
    /// whichever rule SelectedRule returns.
    /// </summary>
    private Control BuildRuleDetailPane()
    {
        GroupBox group = new()
        {
            Text = Lang.T("Settings.LogLevel.ColPattern"),
            Dock = DockStyle.Fill,
            Height = Dpi(148),
            MinimumSize = new Size(0, Dpi(148)),
            Padding = new Padding(Dpi(8), Dpi(20), Dpi(8), Dpi(8)),
            Margin = new Padding(0, Dpi(8), 0, 0)
        };

        TableLayoutPanel inner = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _patternBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, Dpi(6))
        };
        // Each keystroke is copied into the rule as typed. Unlike AddRule, nothing is trimmed
        // here.
        _patternBox.TextChanged += (_, _) =>
        {
            if (_loading)
                return;
            LogLevelRule? rule = SelectedRule;
            if (rule is null)
                return;
            rule.Pattern = _patternBox.Text;
            RefreshRuleListRow();
        };

        FlowLayoutPanel optionsFlow = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        _enabledCheck = MakeDetailCheck(Lang.T("Settings.LogLevel.ColEnabled"));
        _regexCheck = MakeDetailCheck(Lang.T("Settings.LogLevel.ColIsRegex"));
        _fullLineCheck = MakeDetailCheck(Lang.T("Settings.LogLevel.ColFullLine"));
        // Each checkbox sets one property through UpdateSelectedRule, which does nothing while
        // _loading is set.
        _enabledCheck.CheckedChanged += (_, _) => UpdateSelectedRule(r => r.Enabled = _enabledCheck.Checked);
        _regexCheck.CheckedChanged += (_, _) => UpdateSelectedRule(r => r.IsRegex = _regexCheck.Checked);
        _fullLineCheck.CheckedChanged += (_, _) => UpdateSelectedRule(r => r.FullLine = _fullLineCheck.Checked);
        optionsFlow.Controls.AddRange(new Control[] { _enabledCheck, _regexCheck, _fullLineCheck });

        FlowLayoutPanel colorsFlow = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = new Padding(0, Dpi(2), 0, 0)
        };
        _foreColorButton = MakeColorButton(Lang.T("Settings.LogLevel.ColForeColor"));
        _backColorButton = MakeColorButton(Lang.T("Settings.LogLevel.ColBackColor"));
        _foreColorButton.Click += (_, _) => PickColor(foreground: true);
        _backColorButton.Click += (_, _) => PickColor(foreground: false);
        colorsFlow.Controls.AddRange(new Control[] { _foreColorButton, _backColorButton });

        inner.Controls.Add(_patternBox, 0, 0);
        inner.Controls.Add(optionsFlow, 0, 1);
        inner.Controls.Add(colorsFlow, 0, 2);
        group.Controls.Add(inner);
        return group;
    }

    private Button MakeSmallButton(string text)
    {
        Button button = new()
        {
            Text = text
        };
        DialogLayoutHelper.ConfigureButton(this, button, DialogLayoutHelper.StandardButtonWidth);
        return button;
    }

    private CheckBox MakeDetailCheck(string text)
    {
        return new CheckBox
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(0, 0, Dpi(12), Dpi(4))
        };
    }

    /// <summary>
    /// Tag keeps the original caption so that UpdateColorButton can put it back when the rule's
    /// color text is blank.
    /// </summary>
    private Button MakeColorButton(string text)
    {
        Button button = new()
        {
            Text = text,
            Tag = text
        };
        DialogLayoutHelper.ConfigureButton(this, button, DialogLayoutHelper.SideButtonWidth);
        button.AutoEllipsis = true;
        return button;
    }

    /// <summary>
    /// Returns null when nothing is selected or the index falls outside the rules list.
    /// </summary>
    private LogLevelRule? SelectedRule
    {
        get
        {
            int index = _ruleList.SelectedIndex;
            return index >= 0 && index < _settings.LogLevelRules.Count
                ? _settings.LogLevelRules[index]
                : null;
        }
    }

    /// <summary>
    /// Rebuilds every row from the rules list and clamps the requested selection: a negative value
    /// selects row 0, and a value past the end selects the last row. For example, with 3 rules,
    /// ReloadRules(7) selects index 2.
    /// </summary>
    private void ReloadRules(int selectedIndex = -1)
    {
        _loading = true;
        try
        {
            _ruleList.Items.Clear();
            foreach (LogLevelRule rule in _settings.LogLevelRules)
                _ruleList.Items.Add(new RuleRow(rule));
            if (_ruleList.Items.Count > 0)
                _ruleList.SelectedIndex = Math.Max(0, Math.Min(selectedIndex < 0 ? 0 : selectedIndex, _ruleList.Items.Count - 1));
        }
        finally
        {
            _loading = false;
        }

        // Called explicitly because an empty list, or an unchanged index, raises no
        // SelectedIndexChanged event, yet the detail pane still has to be refreshed or disabled.
        LoadSelectedRule();
    }

    /// <summary>
    /// Enables the detail controls only when a rule is selected, then fills them from the rule or
    /// from defaults. _loading makes the change events this raises return without touching any
    /// rule.
    /// </summary>
    private void LoadSelectedRule()
    {
        _loading = true;
        try
        {
            LogLevelRule? rule = SelectedRule;
            bool hasRule = rule is not null;
            _patternBox.Enabled = hasRule;
            _enabledCheck.Enabled = hasRule;
            _regexCheck.Enabled = hasRule;
            _fullLineCheck.Enabled = hasRule;
            _foreColorButton.Enabled = hasRule;
            _backColorButton.Enabled = hasRule;

            _patternBox.Text = rule?.Pattern ?? "";
            _enabledCheck.Checked = rule?.Enabled ?? false;
            _regexCheck.Checked = rule?.IsRegex ?? false;
            _fullLineCheck.Checked = rule?.FullLine ?? false;
            // With no rule, the fore button shows black and the back button shows its plain
            // caption on the system color.
            UpdateColorButton(_foreColorButton, rule?.ForeColor ?? "#000000");
            UpdateColorButton(_backColorButton, rule?.BackColor ?? "");
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// A cancelled prompt (null) or a blank entry adds nothing. Otherwise the trimmed pattern
    /// becomes a new enabled, plain-text, full-line rule with a black foreground and no background,
    /// appended at the end and selected.
    /// </summary>
    private void AddRule()
    {
        string? pattern = Prompt.ShowDialog(
            Lang.T("Settings.LogLevel.ColPattern"),
            Lang.T("Settings.Tab.LogLevel"),
            null,
            "");
        // string.IsNullOrWhiteSpace handles both the null from a cancelled dialog and
        // whitespace-only input.
        if (string.IsNullOrWhiteSpace(pattern))
            return;

        LogLevelRule rule = new()
        {
            Enabled = true,
            Pattern = pattern.Trim(),
            IsRegex = false,
            FullLine = true,
            ForeColor = "#000000",
            BackColor = ""
        };
        _settings.LogLevelRules.Add(rule);
        ReloadRules(_settings.LogLevelRules.Count - 1);
        _patternBox.Focus();
    }

    /// <summary>
    /// Removes the selected rule and keeps the selection at the same position, or on the new last
    /// row.
    /// </summary>
    private void DeleteRule()
    {
        int index = _ruleList.SelectedIndex;
        if (index < 0 || index >= _settings.LogLevelRules.Count)
            return;

        _settings.LogLevelRules.RemoveAt(index);
        // For example, deleting index 4 of 5 selects index 3. When the list becomes empty, Count -
        // 1 is -1 and no row is selected.
        ReloadRules(Math.Min(index, _settings.LogLevelRules.Count - 1));
    }

    /// <summary>
    /// Swaps the selected rule with its neighbour: a delta of -1 moves it up and +1 moves it down.
    /// Nothing happens at either end or when nothing is selected.
    /// </summary>
    private void MoveRule(int delta)
    {
        int from = _ruleList.SelectedIndex;
        int to = from + delta;
        if (from < 0 || to < 0 || to >= _settings.LogLevelRules.Count)
            return;

        LogLevelRule moving = _settings.LogLevelRules[from];
        _settings.LogLevelRules[from] = _settings.LogLevelRules[to];
        _settings.LogLevelRules[to] = moving;
        ReloadRules(to);
    }

    /// <summary>
    /// Used by the row's painted checkbox. LoadSelectedRule resyncs _enabledCheck, and because it
    /// sets _loading, the checkbox's own handler does not toggle the rule a second time.
    /// </summary>
    private void ToggleSelectedRule()
    {
        LogLevelRule? rule = SelectedRule;
        if (rule is null)
            return;

        rule.Enabled = !rule.Enabled;
        LoadSelectedRule();
        RefreshRuleListRow();
    }

    /// <summary>
    /// Central write path for the option checkboxes: it ignores events raised during loading or
    /// with no selection, then repaints the row.
    /// </summary>
    private void UpdateSelectedRule(Action<LogLevelRule> update)
    {
        if (_loading)
            return;
        LogLevelRule? rule = SelectedRule;
        if (rule is null)
            return;
        update(rule);
        RefreshRuleListRow();
    }

    /// <summary>
    /// Only the selected row needs repainting, because rows read their rule's values when drawn.
    /// </summary>
    private void RefreshRuleListRow()
    {
        int index = _ruleList.SelectedIndex;
        if (index >= 0)
            _ruleList.Invalidate(_ruleList.GetItemRectangle(index));
    }

    /// <summary>
    /// Seeds the dialog with the current color when it parses as a '#' color. After OK, it stores
    /// #RRGGBB and drops alpha; for example, R=255, G=128, B=0 gives "#FF8000".
    /// </summary>
    private void PickColor(bool foreground)
    {
        LogLevelRule? rule = SelectedRule;
        if (rule is null)
            return;

        string currentText = foreground ? rule.ForeColor : rule.BackColor;
        using ColorDialog dialog = new()
        {
            FullOpen = true
        };

        try
        {
            // Only '#'-prefixed text is tried; anything else leaves the dialog on its default
            // color.
            if (!string.IsNullOrWhiteSpace(currentText) && currentText.StartsWith("#", StringComparison.Ordinal))
                dialog.Color = ColorTranslator.FromHtml(currentText);
        }
        catch
        {
            // ColorDialog will use its default color if the configured value is invalid.
        }

        if (dialog.ShowDialog() != DialogResult.OK)
            return;

        string value = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        if (foreground)
            rule.ForeColor = value;
        else
            rule.BackColor = value;
        LoadSelectedRule();
        RefreshRuleListRow();
    }

    /// <summary>
    /// Paints one row. The checkbox sits at (7, 8) scaled, the pattern starts at x=30 on the top
    /// line, and the chips and swatches sit on a second line starting Font.Height + 12 pixels below
    /// the top.
    /// </summary>
    private void DrawRuleItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _ruleList.Items.Count)
            return;

        RuleRow row = (RuleRow)_ruleList.Items[e.Index];
        LogLevelRule rule = row.Rule;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        Color itemBackColor = selected ? SoftSelectionBackColor : SystemColors.Window;

        using (SolidBrush background = new(itemBackColor))
            e.Graphics.FillRectangle(background, e.Bounds);

        // Math.Max keeps the checkbox at least 14 pixels even when the DPI is below 96.
        int checkboxSize = Math.Max(14, Dpi(14));
        Rectangle checkboxBounds = new(e.Bounds.Left + Dpi(7), e.Bounds.Top + Dpi(8), checkboxSize, checkboxSize);
        ControlPaint.DrawCheckBox(e.Graphics, checkboxBounds, rule.Enabled ? ButtonState.Checked : ButtonState.Normal);

        int textLeft = e.Bounds.Left + Dpi(30);
        Rectangle patternBounds = new(
            textLeft,
            e.Bounds.Top + Dpi(6),
            e.Bounds.Right - textLeft - Dpi(8),
            Font.Height + Dpi(4));
        // A blank pattern is shown as "(empty)" so the row is never blank.
        string patternText = string.IsNullOrWhiteSpace(rule.Pattern) ? "(empty)" : rule.Pattern;
        TextRenderer.DrawText(e.Graphics, patternText, Font, patternBounds, SystemColors.ControlText,
            TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

        // chipX moves right past each chip that is drawn, so the swatches follow whichever chips
        // are shown.
        int chipY = e.Bounds.Top + Font.Height + Dpi(12);
        int chipX = textLeft;
        if (rule.IsRegex)
            chipX = DrawChip(e.Graphics, Lang.T("Settings.LogLevel.ColIsRegex"), chipX, chipY, Color.FromArgb(231, 242, 255), Color.FromArgb(0, 84, 153));
        if (rule.FullLine)
            chipX = DrawChip(e.Graphics, Lang.T("Settings.LogLevel.ColFullLine"), chipX, chipY, Color.FromArgb(238, 247, 238), Color.FromArgb(28, 105, 40));

        // A missing foreground falls back to a black swatch. A missing background falls back to
        // transparent, which DrawSwatch paints as a checkerboard.
        DrawSwatch(e.Graphics, chipX + Dpi(4), chipY + Dpi(2), rule.ForeColor, fallbackBlack: true);
        DrawSwatch(e.Graphics, chipX + Dpi(24), chipY + Dpi(2), rule.BackColor, fallbackBlack: false);

        if ((e.State & DrawItemState.Focus) != 0)
            e.DrawFocusRectangle();
    }

    private Color SoftSelectionBackColor => Color.FromArgb(214, 232, 255);

    /// <summary>
    /// Draws a filled, bordered label and returns the x for the next element: the chip's right edge
    /// plus 4 scaled pixels, so chips chain left to right.
    /// </summary>
    private int DrawChip(Graphics g, string text, int x, int y, Color backColor, Color foreColor)
    {
        Size size = TextRenderer.MeasureText(g, text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        Rectangle bounds = new(x, y, size.Width + Dpi(10), Font.Height + Dpi(4));
        using (SolidBrush bg = new(backColor))
            g.FillRectangle(bg, bounds);
        ControlPaint.DrawBorder(g, bounds, ControlPaint.Light(foreColor), ButtonBorderStyle.Solid);
        TextRenderer.DrawText(g, text, Font,
            new Rectangle(bounds.Left + Dpi(5), bounds.Top, bounds.Width - Dpi(10), bounds.Height),
            foreColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        return bounds.Right + Dpi(4);
    }

    /// <summary>
    /// Any color with zero alpha, including the transparent fallback, is shown as a gray
    /// checkerboard so it stays visible on any row background.
    /// </summary>
    private void DrawSwatch(Graphics g, int x, int y, string colorText, bool fallbackBlack)
    {
        Rectangle bounds = new(x, y, Dpi(14), Dpi(14));
        Color color = ParseColor(colorText, fallbackBlack ? Color.Black : Color.Transparent);
        if (color.A == 0)
        {
            using HatchBrush brush = new(HatchStyle.LargeCheckerBoard, Color.LightGray, Color.White);
            g.FillRectangle(brush, bounds);
        }
        else
        {
            using SolidBrush brush = new(color);
            g.FillRectangle(brush, bounds);
        }
        ControlPaint.DrawBorder(g, bounds, SystemColors.ControlDark, ButtonBorderStyle.Solid);
    }

    /// <summary>
    /// Shows the color as the button's background. An empty, unparsable or transparent color falls
    /// back to SystemColors.Control with black text.
    /// </summary>
    private void UpdateColorButton(Button button, string colorText)
    {
        Color color = ParseColor(colorText, Color.Empty);
        button.BackColor = color.IsEmpty || color.A == 0 ? SystemColors.Control : color;
        // Text is black on light colors (brightness > 0.55) and white on dark ones. For example,
        // "#000080" has brightness (0.502 + 0) / 2 ≈ 0.25, so it gets white text.
        button.ForeColor = color.IsEmpty || color.A == 0 || color.GetBrightness() > 0.55F
            ? Color.Black
            : Color.White;
        // The caption is the hex text itself, or the original caption from Tag when the text is
        // blank.
        button.Text = string.IsNullOrWhiteSpace(colorText) ? button.Tag?.ToString() ?? "" : colorText;
    }

    /// <summary>
    /// Only strings starting with '#' are passed to ColorTranslator.FromHtml; any other text, or a
    /// parse exception, returns the fallback.
    /// </summary>
    private static Color ParseColor(string colorText, Color fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(colorText) && colorText.StartsWith("#", StringComparison.Ordinal))
                return ColorTranslator.FromHtml(colorText);
        }
        catch
        {
            // Invalid persisted colors should not prevent the settings dialog from opening.
        }
        return fallback;
    }

    /// <summary>
    /// ListBox item that holds a reference to the rule, so DrawRuleItem always reads the rule's
    /// current values.
    /// </summary>
    private sealed class RuleRow
    {
        public RuleRow(LogLevelRule rule)
        {
            Rule = rule;
        }

        public LogLevelRule Rule { get; }
    }
}
