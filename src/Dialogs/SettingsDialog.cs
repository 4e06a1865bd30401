/*
 * Implements a modal settings form that edits a JSON-cloned copy of AppSettings and hands that
 * copy back through Result. BuildUI builds each section as a TabPage, moves its controls into a
 * plain panel, and lists the panels in an owner-drawn ListBox that shows one page at a time. Most
 * controls write straight into the copy from their change events. The grids and editor controls
 * instead sync on edits, or in FormClosing when the dialog ends with OK. Some actions reach
 * outside the copy: key changes go through KeyBindingManager at once, folder buttons and session
 * cleanup touch the disk, and the AI page sends HTTP requests. Reset All overwrites chosen groups
 * with values from a new AppSettings and closes the dialog with OK.
 */
using System.Diagnostics;
using System.Text.Json;
using LargeFileViewer.Controls;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;
using System.Collections.Generic;
using System.Linq;

namespace LargeFileViewer.Dialogs;

public sealed class SettingsDialog : Form
{
    /// <summary>
    /// Working copy made by CloneSettings. Every control reads its starting value from here and
    /// writes its changes back here, so the caller's own object stays untouched.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Invoked by the Export button with no arguments; a null callback makes the button do nothing.
    /// </summary>
    private readonly Action? _onExport;
    /// <summary>
    /// Invoked by the Import button. A true return closes this dialog with Cancel; false or a null
    /// callback leaves it open.
    /// </summary>
    private readonly Func<bool>? _onImport;
    /// <summary>
    /// Passed on to ThemeEditorDialog so it can show a theme while the theme is being edited.
    /// </summary>
    private readonly Action<ViewerTheme>? _onThemePreview;

    /// <summary>
    /// Returns the working copy the controls edit, not a further clone, so it also holds changes
    /// made before a Cancel; the caller decides by DialogResult whether to use it.
    /// </summary>
    public AppSettings Result => _settings;

    /// <summary>
    /// The fields are stored before BuildUI runs because the page builders and their event handlers
    /// read _settings and the callbacks.
    /// </summary>
    public SettingsDialog(AppSettings settings, Action? onExport = null, Func<bool>? onImport = null, Action<ViewerTheme>? onThemePreview = null)
    {
        _settings = CloneSettings(settings);
        _onExport = onExport;
        _onImport = onImport;
        _onThemePreview = onThemePreview;
        // With AutoScaleMode.Font, the form scales its fixed pixel sizes whenever the real font
        // differs from the 7x15 font metrics declared on the next line.
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("Settings.Title");
        Size = new Size(860, 770);
        MinimumSize = new Size(720, 580);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;

        // BuildUI runs last and builds every page at once, so all pages' controls and handlers
        // exist for the dialog's whole life, even for a page that is never shown.
        BuildUI();
    }

    private void BuildUI()
    {
        // One entry per page, in display order. The same list backs the navigation items, so a
        // ListBox index is also an index into pages. Both general pages share the "general" icon
        // key.
        var pages = new List<SettingsPageEntry>
        {
            CreateSettingsPage(BuildGeneral1Tab(), "general"),
            CreateSettingsPage(BuildGeneral2Tab(), "general"),
            CreateSettingsPage(BuildDisplayTab(), "display"),
            CreateSettingsPage(BuildLogLevelTab(), "log"),
            CreateSettingsPage(BuildHighlightTab(), "highlight"),
            CreateSettingsPage(BuildExtensionPresetTab(), "extension"),
            CreateSettingsPage(BuildTailTab(), "tail"),
            CreateSettingsPage(BuildAdvancedTab(), "advanced"),
            CreateSettingsPage(BuildToolbarTab(), "toolbar"),
            CreateSettingsPage(BuildKeyBindingsTab(), "keys"),
            CreateSettingsPage(BuildAiTab(), "ai"),
        };

        // ItemHeight is the larger of the font height plus 14 scaled pixels and 30 scaled pixels;
        // at 96 DPI with a 15-pixel font that is max(29, 30) = 30. IntegralHeight false lets the
        // list fill its cell instead of snapping to whole rows.
        var nav = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = Math.Max(Font.Height + DpiScale(14), DpiScale(30)),
            IntegralHeight = false,
            BackColor = SystemColors.Control,
            ForeColor = SystemColors.ControlText
        };
        // The entries themselves are the items. DrawItem casts them back, and
        // SettingsPageEntry.ToString supplies plain text wherever the list needs it.
        nav.Items.AddRange(pages.Cast<object>().ToArray());

        var navHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = SystemColors.Control,
            Padding = new Padding(0, DpiScale(6), 0, DpiScale(6))
        };
        navHost.Controls.Add(nav);

        // In high-contrast mode the title uses the system window colour instead of the fixed light
        // blue, matching the selected-row colour in DrawItem.
        var pageTitle = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(Font, FontStyle.Bold),
            Padding = new Padding(DpiScale(12), 0, DpiScale(8), 0),
            BackColor = SystemInformation.HighContrast
                ? SystemColors.Window
                : Color.FromArgb(226, 238, 250)
        };

        // The band copies the title label's back colour so the FixedSingle border frames one solid
        // block.
        var pageTitleBand = new Panel
        {
            Dock = DockStyle.Top,
            Height = DpiScale(38),
            BackColor = pageTitle.BackColor,
            BorderStyle = BorderStyle.FixedSingle
        };
        pageTitleBand.Controls.Add(pageTitle);

        // Empty spacer between the title band and the page content.
        var pageTitleCellPadding = new Panel
        {
            Dock = DockStyle.Top,
            Height = DpiScale(8)
        };

        var pageContent = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = SystemColors.Control
        };

        // Every page is added to the same content panel, each filling it and hidden;
        // SelectedIndexChanged then shows exactly one of them.
        foreach (var page in pages)
        {
            page.Page.Dock = DockStyle.Fill;
            page.Page.Visible = false;
            pageContent.Controls.Add(page.Page);
        }

        var pageHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(DpiScale(8), DpiScale(6), DpiScale(8), DpiScale(6))
        };
        // Docking runs from the last-added control to the first. Adding the Fill panel first and
        // the two Top panels after it puts the title band at the very top, the spacer under it,
        // and the content in the rest.
        pageHost.Controls.Add(pageContent);
        pageHost.Controls.Add(pageTitleCellPadding);
        pageHost.Controls.Add(pageTitleBand);

        var shellLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(DpiScale(8), DpiScale(8), DpiScale(8), 0)
        };
        // The left column is a fixed 150 scaled pixels for navigation; the right column takes the
        // rest.
        shellLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, DpiScale(150)));
        shellLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shellLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shellLayout.Controls.Add(navHost, 0, 0);
        shellLayout.Controls.Add(pageHost, 1, 0);

        // Owner-draw handler for each navigation row: background, a selection bar on the selected
        // row, an icon, then the page title.
        nav.DrawItem += (_, e) =>
        {
            // The ListBox can raise DrawItem with index -1, for example when it has focus but no
            // items; such calls draw nothing.
            if (e.Index < 0 || e.Index >= nav.Items.Count)
                return;

            var entry = (SettingsPageEntry)nav.Items[e.Index];

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool highContrast = SystemInformation.HighContrast;

            var selectedBg = highContrast
                ? SystemColors.Highlight
                : Color.FromArgb(226, 238, 250);
            var selectedText = highContrast
                ? SystemColors.HighlightText
                : SystemColors.ControlText;
            var indicatorColor = highContrast
                ? SystemColors.Highlight
                : Color.FromArgb(88, 137, 190);

            // High contrast uses the system highlight pair. Otherwise a selected row gets a light
            // blue background with normal text, and unselected rows use the list's own colours.
            var rowBg = selected ? selectedBg : nav.BackColor;
            var textColor = selected ? selectedText : nav.ForeColor;

            using (var bgBrush = new SolidBrush(rowBg))
                e.Graphics.FillRectangle(bgBrush, e.Bounds);

            if (selected)
            {
                using var indicatorBrush = new SolidBrush(indicatorColor);
                // The selection indicator is a bar 3 scaled pixels wide along the left edge of the
                // row.
                e.Graphics.FillRectangle(indicatorBrush, e.Bounds.Left, e.Bounds.Top, DpiScale(3), e.Bounds.Height);
            }

            // The icon is square, at least 18 scaled pixels and at least the font height plus 2.
            // It is centred vertically; Math.Max(0, ...) keeps it at the row's top when it is
            // taller than the row. It is tinted with the text colour, so it follows selection and
            // contrast.
            var iconSize = Math.Max(DpiScale(18), nav.Font.Height + DpiScale(2));
            var iconRect = new Rectangle(
                e.Bounds.Left + DpiScale(10),
                e.Bounds.Top + Math.Max(0, (e.Bounds.Height - iconSize) / 2),
                iconSize,
                iconSize);
            var icon = SettingsNavIconHelper.GetIcon(entry.IconKey, iconSize, textColor);
            e.Graphics.DrawImage(icon, iconRect);

            // The text starts 40 scaled pixels from the left, past the icon, and its width leaves
            // 6 more pixels on the right (40 + 6 = 46). Long titles are cut with an ellipsis.
            var textRect = new Rectangle(
                e.Bounds.Left + DpiScale(40),
                e.Bounds.Top,
                Math.Max(0, e.Bounds.Width - DpiScale(46)),
                e.Bounds.Height);
            TextRenderer.DrawText(
                e.Graphics,
                entry.Title,
                nav.Font,
                textRect,
                textColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };

        // Shows the page with the selected index, hides every other page and copies that page's
        // title into the band. Out-of-range indices, including -1 when the selection is cleared,
        // leave the current page showing.
        nav.SelectedIndexChanged += (_, _) =>
        {
            var selectedIndex = nav.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= pages.Count)
                return;
            for (int idx = 0; idx < pages.Count; idx++)
                pages[idx].Page.Visible = idx == selectedIndex;
            pageTitle.Text = pages[selectedIndex].Title;
            pages[selectedIndex].Page.BringToFront();
        };
        // Set only after the handler is attached, so the handler runs once here and the dialog
        // opens on the first page with its title filled in.
        nav.SelectedIndex = 0;

        var btnPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 50
        };
        // OK and Cancel carry DialogResult values, so clicking them closes the modal dialog with
        // that result without any click handler.
        var btnOk = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            AutoSize = true
        };
        var btnCancel = new Button
        {
            Text = Lang.T("Common.Cancel"),
            DialogResult = DialogResult.Cancel,
            AutoSize = true
        };
        var btnResetAll = new Button
        {
            Text = Lang.T("Settings.Reset.Button"),
            AutoSize = true
        };
        // Reset has no DialogResult; its handler decides whether the dialog closes.
        btnResetAll.Click += OnResetAllClick;

        DialogLayoutHelper.ConfigureButton(this, btnOk, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, btnCancel, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, btnResetAll, DialogLayoutHelper.WideButtonWidth);

        // Reset sits alone on the left. The right flow runs right to left, so Cancel, added first,
        // ends at the far right with OK to its left.
        var leftBtnFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(8, 8, 0, 8)
        };
        leftBtnFlow.Controls.Add(btnResetAll);

        var rightBtnFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 8, 8, 8)
        };
        rightBtnFlow.Controls.AddRange(new Control[] { btnCancel, btnOk });

        btnPanel.Controls.Add(leftBtnFlow);
        btnPanel.Controls.Add(rightBtnFlow);

        // AcceptButton and CancelButton map Enter and Escape to OK and Cancel.
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        // The Fill shell is added before the Bottom button panel, so the button panel is docked
        // first and the shell fills the space above it.
        Controls.Add(shellLayout);
        Controls.Add(btnPanel);
    }

    /// <summary>
    /// Turns a built TabPage into a plain panel page. The panel takes the tab's padding and
    /// receives the tab's child controls, and the tab's text becomes the page title.
    /// </summary>
    private SettingsPageEntry CreateSettingsPage(TabPage tabPage, string iconKey)
    {
        var page = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = SystemColors.Control,
            Padding = tabPage.Padding
        };
        // ToList takes a snapshot first, because removing controls from a collection while
        // enumerating that same collection would break the enumeration. Each moved child keeps its
        // event handlers, since they belong to the control and not to the tab.
        foreach (Control child in tabPage.Controls.Cast<Control>().ToList())
        {
            tabPage.Controls.Remove(child);
            page.Controls.Add(child);
        }

        // The emptied TabPage is not added anywhere; only the panel is shown.
        return new SettingsPageEntry(tabPage.Text, page, iconKey);
    }

    /// <summary>
    /// Builds the first general page: font, external editor with argument presets, file watching,
    /// the recent-files limit, vi options, session saving and tray behaviour. r is the row index
    /// and goes up by one for each added row.
    /// </summary>
    private TabPage BuildGeneral1Tab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.General1"));
        // The panel provides the scrolling while the table inside it auto-sizes to its content.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var tbl = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8)
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Pins the table's width to the scroll panel's client width, so the filling column
        // stretches and the table grows only downward; a maximum height of 0 means no height
        // limit. A width of 0 or less, before layout or while minimized, is skipped so the table
        // is not squeezed to nothing.
        scroll.SizeChanged += (_, _) =>
        {
            int w = scroll.ClientSize.Width;
            if (w <= 0) return;
            tbl.MinimumSize = new Size(w, 0);
            tbl.MaximumSize = new Size(w, 0);
        };

        int r = 0;
        // The font name box is read-only; the font name changes only through the FontDialog.
        var fontBox = new TextBox { Text = _settings.FontName, ReadOnly = true, Dock = DockStyle.Fill };
        // F0 shows the size with no decimals, so 9.75 is shown as "10", while the stored size
        // keeps its fraction.
        var fontSizeBox = new TextBox
        {
            Text = _settings.FontSize.ToString("F0"),
            Width = DpiScale(50),
            Margin = new Padding(4, 0, 4, 0)
        };
        var btnFont = new Button { Text = Lang.T("Settings.General.FontSelect"), AutoSize = true };
        btnFont.Click += (_, _) =>
        {
            // FixedPitchOnly limits the dialog to monospaced fonts, and it opens at the current
            // name and size.
            using var dlg = new FontDialog
            {
                Font = new Font(_settings.FontName, _settings.FontSize),
                ShowEffects = false,
                FixedPitchOnly = true
            };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // Name and size reach the working copy only on OK, and then both text boxes are
                // refreshed.
                _settings.FontName = dlg.Font.Name;
                _settings.FontSize = dlg.Font.Size;
                fontBox.Text = dlg.Font.Name;
                fontSizeBox.Text = dlg.Font.Size.ToString("F0");
            }
        };
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.General.Font")),
            MakeInputPanel(fontBox, fontSizeBox, btnFont));

        var editorBox = new TextBox
        {
            Text = _settings.ExternalEditor,
            Dock = DockStyle.Fill,
            PlaceholderText = Lang.T("Settings.General.EditorPlaceholder")
        };
        // Every keystroke is copied into the working copy, so partly typed paths are stored too.
        editorBox.TextChanged += (_, _) => _settings.ExternalEditor = editorBox.Text;
        var btnEditor = new Button { Text = Lang.T("Settings.General.EditorBrowse"), AutoSize = true };
        btnEditor.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Filter = Lang.T("Settings.General.EditorFilter"),
                Title = Lang.T("Settings.General.EditorDialogTitle")
            };
            // A chosen file is written to the setting and shown in the box; the box's TextChanged
            // then stores the same value again.
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _settings.ExternalEditor = dlg.FileName;
                editorBox.Text = dlg.FileName;
            }
        };
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.General.ExternalEditor")),
            MakeInputPanel(editorBox, btnEditor));

        // Presets come from editor_presets.json next to the executable; an empty list leaves only
        // the custom entry.
        var presets = LoadEditorPresets();
        var presetCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill
        };
        // Index 0 is the custom entry, so preset i appears at combo index i + 1.
        presetCombo.Items.Add(Lang.T("Settings.General.EditorPresetCustom"));
        foreach (var (name, _) in presets)
            presetCombo.Items.Add(name);
        // The first preset whose arguments exactly equal the saved arguments is selected, shifted
        // by one for the custom entry; if none matches, custom is selected. If the saved arguments
        // equal the second preset's, FindIndex gives 1 and the combo shows index 2.
        int presetIdx = presets.FindIndex(p => p.Args == _settings.ExternalEditorArgs);
        presetCombo.SelectedIndex = presetIdx >= 0 ? presetIdx + 1 : 0;
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.General.EditorPreset")), presetCombo);

        var argsBox = new TextBox
        {
            Text = _settings.ExternalEditorArgs,
            Dock = DockStyle.Fill,
            PlaceholderText = Lang.T("Settings.General.EditorArgsPlaceholder")
        };
        // Set while a preset writes into the args box, so the box's TextChanged does not switch
        // the combo back to custom.
        bool updatingFromPreset = false;
        // Typing stores the text and switches the combo to custom, since the arguments may no
        // longer match any preset. That switch raises SelectedIndexChanged with index 0, which
        // maps to -1 and changes nothing.
        argsBox.TextChanged += (_, _) =>
        {
            _settings.ExternalEditorArgs = argsBox.Text;
            if (!updatingFromPreset)
                presetCombo.SelectedIndex = 0;
        };
        // Choosing a preset copies its arguments into the box and the setting; choosing custom
        // (index 0, mapped to -1) keeps the current arguments. This handler is attached after the
        // initial selection, so opening the dialog never rewrites the saved arguments.
        presetCombo.SelectedIndexChanged += (_, _) =>
        {
            int idx = presetCombo.SelectedIndex - 1;
            if (idx >= 0 && idx < presets.Count)
            {
                updatingFromPreset = true;
                argsBox.Text = presets[idx].Args;
                _settings.ExternalEditorArgs = presets[idx].Args;
                updatingFromPreset = false;
            }
        };
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.General.EditorArgs")), argsBox);
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.General.WatchFileChanges"), _settings.WatchFileChanges, v => _settings.WatchFileChanges = v));
        var maxRecentBox = new TextBox { Text = _settings.MaxRecentFiles.ToString(), Width = DpiScale(55) };
        // Text that is not a positive integer is ignored and the setting keeps its last valid
        // value; typing "0" or clearing the box leaves the previous count in place.
        maxRecentBox.TextChanged += (_, _) =>
        {
            if (int.TryParse(maxRecentBox.Text, out int v) && v > 0)
                _settings.MaxRecentFiles = v;
        };
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.General.RecentFilesMax")), maxRecentBox);
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.General.ShiftOpenNewWindow"), _settings.ShiftOpenInNewWindow, v => _settings.ShiftOpenInNewWindow = v));
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.General.ViMode"), _settings.ViMode, v => _settings.ViMode = v));
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.General.ViKeyPriority"), _settings.ViKeyPriority, v => _settings.ViKeyPriority = v));
        var viStyleCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        viStyleCombo.Items.Add("vi/vim");
        viStyleCombo.Items.Add("less");
        // The combo index is the enum's numeric value, so the item order vi/vim, less must match
        // the enum values 0 and 1.
        viStyleCombo.SelectedIndex = (int)_settings.ViBindingStyle;
        viStyleCombo.SelectedIndexChanged += (_, _) =>
            _settings.ViBindingStyle = (ViBindingStyle)viStyleCombo.SelectedIndex;
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.General.ViBindingStyle")), viStyleCombo);
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.General.SaveSession"), _settings.SaveSessionEnabled, v => _settings.SaveSessionEnabled = v));

        TlpAddSpan(tbl, r++, new Label
        {
            Text = Lang.T("Settings.General.ResidentSection"),
            AutoSize = true,
            Padding = new Padding(0, 8, 0, 0)
        });
        // The minimize checkbox is created before the resident checkbox so that checkbox's
        // callback can enable or disable it, but it is added to the table later so it appears
        // below.
        var chkMinimize = MakeTlpCheck(Lang.T("Settings.General.MinimizeToTray"),
            _settings.MinimizeToTray, v => _settings.MinimizeToTray = v);
        // Minimize-to-tray can be changed only while resident-in-tray is on; disabling the
        // checkbox leaves its stored value as it is.
        chkMinimize.Enabled = _settings.ResidentInTray;
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.General.ResidentInTray"),
            _settings.ResidentInTray, v =>
            {
                _settings.ResidentInTray = v;
                chkMinimize.Enabled = v;
            }));
        TlpAddSpan(tbl, r++, chkMinimize);

        scroll.Controls.Add(tbl);
        tab.Controls.Add(scroll);
        return tab;
    }

    /// <summary>
    /// Builds the second general page: language, file-open behaviour, export and import, the user
    /// data folders when not portable, and the update check.
    /// </summary>
    private TabPage BuildGeneral2Tab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.General2"));
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var tbl = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8)
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        scroll.SizeChanged += (_, _) =>
        {
            int w = scroll.ClientSize.Width;
            if (w <= 0) return;
            tbl.MinimumSize = new Size(w, 0);
            tbl.MaximumSize = new Size(w, 0);
        };

        int r = 0;

        var langCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        // The same index maps a combo item to its language, both when filling the combo and when
        // reading the selection back.
        var langs = Lang.ScanAvailableLanguages();
        // If no scanned language has the saved code, the first language is selected.
        int langIdx = 0;
        for (int i = 0; i < langs.Count; i++)
        {
            langCombo.Items.Add(langs[i].Name);
            if (langs[i].Code == _settings.Language) langIdx = i;
        }
        // SelectedIndex is set only when at least one language exists, because index 0 is out of
        // range on an empty combo. The handler is attached afterwards, so this does not write the
        // setting.
        if (langCombo.Items.Count > 0) langCombo.SelectedIndex = langIdx;
        // Only the code is stored; the hint below tells the user that the change takes effect
        // after a restart.
        langCombo.SelectedIndexChanged += (_, _) =>
        {
            int idx = langCombo.SelectedIndex;
            if (idx >= 0 && idx < langs.Count) _settings.Language = langs[idx].Code;
        };
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.General.Language")), langCombo);
        var langHint = new Label
        {
            Text = Lang.T("Settings.General.LanguageRestart"),
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 6)
        };
        TlpAddSpan(tbl, r++, langHint, new Padding(0, 0, 0, 6));

        TlpAddSpan(tbl, r++, new Label
        {
            Text = Lang.T("Settings.General.FileOpenSection"),
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0)
        });
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.General.BookmarkSizeWarning"),
            _settings.BookmarkSizeWarning, v => _settings.BookmarkSizeWarning = v));
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.General.ShowBinaryDetectionDialog"),
            _settings.ShowBinaryDetectionDialog, v => _settings.ShowBinaryDetectionDialog = v));

        var compressedCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        compressedCombo.Items.Add(Lang.T("Settings.General.CompressedFileAction.Ask"));
        compressedCombo.Items.Add(Lang.T("Settings.General.CompressedFileAction.OpenEntry"));
        compressedCombo.Items.Add(Lang.T("Settings.General.CompressedFileAction.OpenAsBinary"));
        // As with the vi style, the combo index is the enum value, so the three items must keep
        // the enum's order.
        compressedCombo.SelectedIndex = (int)_settings.CompressedFileAction;
        compressedCombo.SelectedIndexChanged += (_, _) =>
            _settings.CompressedFileAction = (CompressedFileAction)compressedCombo.SelectedIndex;
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.General.CompressedFileAction")), compressedCombo);

        TlpAddSpan(tbl, r++, new Label
        {
            Text = Lang.T("Settings.General.DataSection"),
            AutoSize = true
        });
        var btnExport = new Button
        {
            Text = Lang.T("Settings.General.Export"),
            AutoSize = true,
            Margin = new Padding(0, 0, 4, 0)
        };
        btnExport.Click += (_, _) => _onExport?.Invoke();
        var btnImport = new Button
        {
            Text = Lang.T("Settings.General.Import"),
            AutoSize = true,
            Margin = Padding.Empty
        };
        // The import callback decides whether the dialog closes: true sets DialogResult to Cancel,
        // which closes the modal dialog.
        btnImport.Click += (_, _) =>
        {
            if (_onImport?.Invoke() == true)
                DialogResult = DialogResult.Cancel;
        };
        DialogLayoutHelper.ConfigureButton(this, btnExport, DialogLayoutHelper.WideButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, btnImport, DialogLayoutHelper.WideButtonWidth);
        var exportRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty
        };
        exportRow.Controls.AddRange([btnExport, btnImport]);
        TlpAddSpan(tbl, r++, exportRow);

        // The folder buttons and session cleanup are shown only when the application is not
        // running as portable.
        if (!AppPaths.IsPortable)
        {
            var divider = new Label
            {
                Height = 1,
                Dock = DockStyle.Fill,
                BackColor = SystemColors.ControlDark
            };
            TlpAddSpan(tbl, r++, divider, new Padding(0, 8, 0, 8));

            TlpAddSpan(tbl, r++, new Label
            {
                Text = Lang.T("Settings.General.UserDataSection"),
                AutoSize = true
            });
            var pathLabel = new Label
            {
                Text = AppPaths.DataRoot,
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 0, 0, 4)
            };
            TlpAddSpan(tbl, r++, pathLabel);
            var btnOpenData = new Button
            {
                Text = Lang.T("Settings.General.OpenUserDataFolder"),
                AutoSize = true,
                Margin = new Padding(0, 0, 4, 0)
            };
            DialogLayoutHelper.ConfigureButton(this, btnOpenData, DialogLayoutHelper.WideButtonWidth);
            // The folder is created first so the shell has something to open; UseShellExecute
            // makes Process.Start hand the folder path to the shell instead of trying to run it.
            btnOpenData.Click += (_, _) =>
            {
                Directory.CreateDirectory(AppPaths.DataRoot);
                Process.Start(new ProcessStartInfo
                {
                    FileName = AppPaths.DataRoot,
                    UseShellExecute = true
                });
            };
            var btnOpenLang = new Button
            {
                Text = Lang.T("Settings.General.OpenUserLangFolder"),
                AutoSize = true,
                Margin = new Padding(0, 0, 4, 0)
            };
            DialogLayoutHelper.ConfigureButton(this, btnOpenLang, DialogLayoutHelper.WideButtonWidth);
            btnOpenLang.Click += (_, _) =>
            {
                Directory.CreateDirectory(AppPaths.UserLangDir);
                Process.Start(new ProcessStartInfo
                {
                    FileName = AppPaths.UserLangDir,
                    UseShellExecute = true
                });
            };
            var btnOpenScripts = new Button
            {
                Text = Lang.T("Settings.General.OpenUserScriptsFolder"),
                AutoSize = true,
                Margin = Padding.Empty
            };
            DialogLayoutHelper.ConfigureButton(this, btnOpenScripts, DialogLayoutHelper.WideButtonWidth);
            btnOpenScripts.Click += (_, _) =>
            {
                Directory.CreateDirectory(AppPaths.UserScriptsDir);
                Process.Start(new ProcessStartInfo
                {
                    FileName = AppPaths.UserScriptsDir,
                    UseShellExecute = true
                });
            };
            var cfgFlow = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = Padding.Empty
            };
            cfgFlow.Controls.Add(btnOpenData);
            cfgFlow.Controls.Add(btnOpenLang);
            cfgFlow.Controls.Add(btnOpenScripts);
            TlpAddSpan(tbl, r++, cfgFlow);
            var btnCleanup = new Button
            {
                Text = Lang.T("Settings.General.CleanupSessions"),
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0)
            };
            DialogLayoutHelper.ConfigureButton(this, btnCleanup, DialogLayoutHelper.WideButtonWidth);
            // The button is passed as owner so the message boxes can find the dialog through
            // FindForm.
            btnCleanup.Click += (_, _) => CleanupOrphanedSessions(btnCleanup);
            TlpAddSpan(tbl, r++, btnCleanup);
        }

        var divider2 = new Label
        {
            Height = 1,
            Dock = DockStyle.Fill,
            BackColor = SystemColors.ControlDark
        };
        TlpAddSpan(tbl, r++, divider2, new Padding(0, 8, 0, 8));
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.General.AutoUpdate"), _settings.UpdateCheckEnabled,
            v => _settings.UpdateCheckEnabled = v));

        scroll.Controls.Add(tbl);
        tab.Controls.Add(scroll);
        return tab;
    }

    /// <summary>
    /// Adds a label and input row with fixed margins and one AutoSize row style. The caller passes
    /// the row index and must keep it one past the previous row.
    /// </summary>
    private static void TlpAddRow(TableLayoutPanel tbl, int row, Control label, Control input)
    {
        tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        label.Margin = new Padding(0, 4, 8, 4);
        input.Margin = new Padding(0, 2, 0, 4);
        tbl.Controls.Add(label, 0, row);
        tbl.Controls.Add(input, 1, row);
    }

    /// <summary>
    /// Form for a row whose left cell is not a label. With preserveMargin the caller's margins are
    /// kept, which the indented control-character checkboxes need; otherwise both sides get the
    /// same compact margins.
    /// </summary>
    private static void TlpAddRow(TableLayoutPanel tbl, int row, Control left, Control right, bool preserveMargin)
    {
        tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (!preserveMargin)
        {
            left.Margin = new Padding(0, 2, 8, 2);
            right.Margin = new Padding(0, 2, 0, 2);
        }
        tbl.Controls.Add(left, 0, row);
        tbl.Controls.Add(right, 1, row);
    }

    /// <summary>
    /// Adds one control spanning both columns, with a 2-pixel top and bottom margin unless the
    /// caller passes another.
    /// </summary>
    private static void TlpAddSpan(TableLayoutPanel tbl, int row, Control ctrl, Padding? margin = null)
    {
        tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ctrl.Margin = margin ?? new Padding(0, 2, 0, 2);
        tbl.Controls.Add(ctrl, 0, row);
        tbl.SetColumnSpan(ctrl, 2);
    }

    private static Label MakeTlpLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// Returns the fallback for null, empty or unparsable text. ColorTranslator.FromHtml takes
    /// "#RRGGBB" and also named colours, so "red" parses too.
    /// </summary>
    private static Color ParseColor(string hex, Color fallback)
    {
        if (string.IsNullOrEmpty(hex)) return fallback;
        try { return ColorTranslator.FromHtml(hex); }
        catch { return fallback; }
    }

    /// <summary>
    /// Colour swatch button: its BackColor is both the shown colour and the dialog's starting
    /// colour. onChange runs only on OK with the picked colour; the callers format it as "#RRGGBB",
    /// which drops alpha.
    /// </summary>
    private static Button MakeColorButton(Color initial, Action<Color> onChange)
    {
        var btn = new Button
        {
            BackColor = initial,
            Width = 60,
            Height = 22,
            FlatStyle = FlatStyle.Flat
        };
        btn.FlatAppearance.BorderColor = SystemColors.ControlDark;
        btn.Click += (_, _) =>
        {
            using var dlg = new ColorDialog { FullOpen = true, Color = btn.BackColor };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                btn.BackColor = dlg.Color;
                onChange(dlg.Color);
            }
        };
        return btn;
    }

    /// <summary>
    /// Scales a 96-DPI pixel value to the form's current DPI and rounds; at 144 DPI, DpiScale(14) =
    /// round(14 × 1.5) = 21.
    /// </summary>
    private int DpiScale(int px) => (int)Math.Round(px * (this.DeviceDpi / 96F));

    /// <summary>
    /// The starting value is set in the initializer before the handler is attached, so creating the
    /// checkbox does not call onChange; after that, every Checked change reaches it.
    /// </summary>
    private static CheckBox MakeTlpCheck(string text, bool value, Action<bool> onChange)
    {
        var cb = new CheckBox { Text = text, Checked = value, AutoSize = true, Dock = DockStyle.Fill };
        cb.CheckedChanged += (_, _) => onChange(cb.Checked);
        return cb;
    }

    /// <summary>
    /// Lets a page builder place a filling control next to fixed-width buttons.
    /// </summary>
    private Panel MakeInputPanel(Control fillControl, params Control[] rightControls)
        => DialogLayoutHelper.CreateInputPanel(this, fillControl, rightControls);

    /// <summary>
    /// Builds the view page: theme choice and editing, header, footer, ruler, line numbers,
    /// control-character markers, tab width, column guides and footer items.
    /// </summary>
    private TabPage BuildDisplayTab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.View"));
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var tbl = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8)
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        scroll.SizeChanged += (_, _) =>
        {
            int w = scroll.ClientSize.Width;
            if (w <= 0) return;
            tbl.MinimumSize = new Size(w, 0);
            tbl.MaximumSize = new Size(w, 0);
        };

        int r = 0;

        var themeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        // Built-in presets are listed first, so combo indices below Presets.Length are presets in
        // the same order; the custom-colours button relies on this.
        foreach (var p in ViewerTheme.Presets)
            themeCombo.Items.Add(p.Name);

        // A JSON theme used before is added as an extra entry if its file still loads and its name
        // is not already listed; a file that fails to load is skipped without a message.
        if (!string.IsNullOrEmpty(_settings.LastThemeJsonPath))
        {
            var (jsonTheme, _) = ViewerTheme.LoadFromJson(_settings.LastThemeJsonPath);
            if (jsonTheme != null && !themeCombo.Items.Contains(jsonTheme.Name))
                themeCombo.Items.Add(jsonTheme.Name);
        }

        // The entry that matches the saved theme name is selected, or the first entry if none
        // does. The change handler is attached afterwards, so this does not rewrite the settings.
        int themeIdx = 0;
        for (int i = 0; i < themeCombo.Items.Count; i++)
            if (themeCombo.Items[i]?.ToString() == _settings.LastThemeName) { themeIdx = i; break; }
        themeCombo.SelectedIndex = themeIdx;
        // Stores the chosen name. When the name belongs to a built-in preset the JSON path is
        // cleared, so the old file is not loaded again; choosing the JSON entry keeps its path.
        themeCombo.SelectedIndexChanged += (_, _) =>
        {
            int sel = themeCombo.SelectedIndex;
            if (sel < 0) return;
            var name = themeCombo.Items[sel]?.ToString() ?? "";
            _settings.LastThemeName = name;
            if (!ViewerTheme.Presets.All(p => p.Name != name))
                _settings.LastThemeJsonPath = "";
        };

        var btnCustomColors = new Button { Text = Lang.T("Settings.View.ThemeCustom"), AutoSize = true };
        // The editor starts from the saved JSON theme if it loads, otherwise from the selected
        // preset. An index at or past Presets.Length, which is a JSON or edited entry, falls back
        // to the light theme.
        btnCustomColors.Click += (_, _) =>
        {
            ViewerTheme baseTheme;
            if (!string.IsNullOrEmpty(_settings.LastThemeJsonPath))
            {
                var (loaded, _) = ViewerTheme.LoadFromJson(_settings.LastThemeJsonPath);
                if (loaded != null) baseTheme = loaded;
                else
                {
                    int si = themeCombo.SelectedIndex;
                    baseTheme = si >= 0 && si < ViewerTheme.Presets.Length ? ViewerTheme.Presets[si] : ViewerTheme.Light;
                }
            }
            else
            {
                int si = themeCombo.SelectedIndex;
                baseTheme = si >= 0 && si < ViewerTheme.Presets.Length ? ViewerTheme.Presets[si] : ViewerTheme.Light;
            }
            using var editor = new ThemeEditorDialog(baseTheme, _onThemePreview);
            // On OK the edited theme's name is added if it is new and then selected, which runs
            // the change handler when the selection moves. The JSON path is assigned after that,
            // so the handler's clearing of the path cannot undo it.
            if (editor.ShowDialog(this) == DialogResult.OK)
            {
                _settings.LastThemeName = editor.ResultTheme.Name;
                if (!themeCombo.Items.Contains(editor.ResultTheme.Name))
                    themeCombo.Items.Add(editor.ResultTheme.Name);
                themeCombo.SelectedItem = editor.ResultTheme.Name;
                if (!string.IsNullOrEmpty(editor.SavedJsonPath))
                    _settings.LastThemeJsonPath = editor.SavedJsonPath;
            }
        };

        var btnLoadTheme = new Button { Text = Lang.T("Settings.View.JsonTheme"), AutoSize = true };
        // Loads a theme file the user picks. A file that does not load shows the loader's error,
        // or a generic message when the loader gives none.
        btnLoadTheme.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "JSON|*.json",
                InitialDirectory = AppPaths.ThemesDir,
            };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                var (theme, error) = ViewerTheme.LoadFromJson(dlg.FileName);
                if (theme != null)
                {
                    var themesDir = AppPaths.ThemesDir;
                    Directory.CreateDirectory(themesDir);
                    // The file is copied into the themes folder under its own file name,
                    // overwriting any file with the same name, and the setting points at the copy
                    // rather than at the original. A file picked from the themes folder itself
                    // is already the copy.
                    var dest = Path.Combine(themesDir, Path.GetFileName(dlg.FileName));
                    if (Path.GetFullPath(dlg.FileName) != Path.GetFullPath(dest))
                        File.Copy(dlg.FileName, dest, overwrite: true);
                    _settings.LastThemeName = theme.Name;
                    _settings.LastThemeJsonPath = dest;
                    if (!themeCombo.Items.Contains(theme.Name))
                        themeCombo.Items.Add(theme.Name);
                    themeCombo.SelectedItem = theme.Name;
                }
                else
                {
                    MessageBox.Show(this, Lang.T("Settings.View.ThemeLoadError", error ?? Lang.T("Common.UnknownError")),
                        Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        };

        TlpAddRow(tbl, r++,
            MakeTlpLabel(Lang.T("Settings.View.Theme")),
            MakeInputPanel(themeCombo, btnCustomColors, btnLoadTheme));

        // Header and footer share one row, each checkbox in its own column with compact margins.
        TlpAddRow(tbl, r++,
            MakeTlpCheck(Lang.T("Settings.View.ShowHeader"), _settings.ShowHeader, v => _settings.ShowHeader = v),
            MakeTlpCheck(Lang.T("Settings.View.ShowFooter"), _settings.ShowFooter, v => _settings.ShowFooter = v),
            preserveMargin: false);

        TlpAddRow(tbl, r++,
            MakeTlpCheck(Lang.T("Settings.View.ShowRuler"), _settings.ShowRuler, v => _settings.ShowRuler = v),
            MakeTlpCheck(Lang.T("Settings.View.ShowLineNumbers"), _settings.ShowLineNumbers, v => _settings.ShowLineNumbers = v),
            preserveMargin: false);

        TlpAddSpan(tbl, r++, MakeSectionLabel(Lang.T("Settings.View.ControlCharsSection")),
            new Padding(0, 8, 0, 2));
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.View.ShowControlChars"), _settings.ShowControlChars,
            v => _settings.ShowControlChars = v), new Padding(0, 2, 0, 2));

        // The four marker checkboxes get a 20-pixel left indent so they sit under the main
        // control-character checkbox, and preserveMargin keeps that indent.
        var chkLf = MakeTlpCheck(Lang.T("Settings.View.LfLabel"), _settings.ShowLf, v => _settings.ShowLf = v);
        var chkCr = MakeTlpCheck(Lang.T("Settings.View.CrLabel"), _settings.ShowCr, v => _settings.ShowCr = v);
        var chkTab = MakeTlpCheck(Lang.T("Settings.View.TabLabel"), _settings.ShowTab, v => _settings.ShowTab = v);
        var chkSpace = MakeTlpCheck(Lang.T("Settings.View.ShowSpace"), _settings.ShowSpace, v => _settings.ShowSpace = v);
        foreach (var cb in new[] { chkLf, chkCr, chkTab, chkSpace })
            cb.Margin = new Padding(20, 1, 0, 1);
        TlpAddRow(tbl, r++, chkLf, chkCr, preserveMargin: true);
        TlpAddRow(tbl, r++, chkTab, chkSpace, preserveMargin: true);

        // The saved width is clamped to 1..16 because NumericUpDown.Value throws outside
        // Minimum..Maximum. A saved 0 shows as 1 and is stored as 1 only if the user changes the
        // value.
        var tabWidthNum = new NumericUpDown
        {
            Minimum = 1, Maximum = 16,
            Value = Math.Max(1, Math.Min(16, _settings.TabWidth)),
            Width = DpiScale(60)
        };
        tabWidthNum.ValueChanged += (_, _) => _settings.TabWidth = (int)tabWidthNum.Value;
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.View.TabWidth")), tabWidthNum);

        TlpAddSpan(tbl, r++, MakeSectionLabel(Lang.T("Settings.Tab.ColumnGuides")), new Padding(0, 12, 0, 2));
        TlpAddSpan(tbl, r++, BuildColumnGuidesSection());

        TlpAddSpan(tbl, r++, MakeSectionLabel(Lang.T("Settings.Tab.Footer")), new Padding(0, 12, 0, 2));
        TlpAddSpan(tbl, r++, BuildFooterItemsSection());

        scroll.Controls.Add(tbl);
        tab.Controls.Add(scroll);
        return tab;
    }

    /// <summary>
    /// Bold section heading in the form's font; MakeTlpLabel labels use the regular weight.
    /// </summary>
    private Label MakeSectionLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font(Font, FontStyle.Bold)
    };

    /// <summary>
    /// The footer editor is given the working copy's FooterItems; nothing is read back from it
    /// here. Its height is a fixed 196 scaled pixels inside the auto-sized table.
    /// </summary>
    private Control BuildFooterItemsSection()
    {
        var ctrl = new FooterItemsEditorControl(_settings.FooterItems)
        {
            Dock = DockStyle.Fill,
            Height = DpiScale(196),
            Font = Font
        };

        return ctrl;
    }

    /// <summary>
    /// Builds the column-guide editor: a two-column grid mirrored into _settings.ColumnGuides, with
    /// Add and Delete buttons to its right.
    /// </summary>
    private Panel BuildColumnGuidesSection()
    {
        var panel = new Panel { Height = DpiScale(96), Dock = DockStyle.Fill };

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            RowHeadersVisible = false,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.Fixed3D,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        grid.RowTemplate.Height = Font.Height + 8;
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = Lang.T("Settings.ColumnGuides.ColColumn"),
            Name = "Column",
            Width = DpiScale(80),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = Lang.T("Settings.ColumnGuides.ColColor"),
            Name = "Color"
        });

        // True while ReloadGuides rebuilds the grid. Rebuilding raises grid events, and a sync at
        // that point would rebuild ColumnGuides from a half-filled grid while ReloadGuides is
        // still enumerating that list.
        bool reloadingGuides = false;
        // Fills the grid before any handler is attached.
        ReloadGuides();

        // Selection colours are set to the normal colours so a selected row looks the same; colour
        // cells override this per cell.
        grid.DefaultCellStyle.SelectionBackColor = grid.DefaultCellStyle.BackColor;
        grid.DefaultCellStyle.SelectionForeColor = grid.DefaultCellStyle.ForeColor;

        // Edits are copied straight into ColumnGuides.
        grid.CellValueChanged += (_, _) => { if (!reloadingGuides) SyncGuidesFromGrid(grid); };
        // Mono's grid removes its rows while the dialog is disposed; that must not empty the list.
        grid.RowsRemoved += (_, _) => { if (!reloadingGuides && !Disposing) SyncGuidesFromGrid(grid); };
        // Double-clicking a colour cell (column 1) opens a colour picker; header clicks (row -1)
        // and the column cells do nothing.
        grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 1) return;
            // An empty cell starts the picker at mid grey. Text not starting with '#' leaves the
            // picker at its own default, and unparsable hex is ignored.
            var currentColor = grid.Rows[e.RowIndex].Cells[1].Value?.ToString() ?? "#808080";
            using var dlg = new ColorDialog { FullOpen = true };
            try
            {
                if (currentColor.StartsWith("#"))
                    dlg.Color = ColorTranslator.FromHtml(currentColor);
            }
            catch { }
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // EndEdit commits any typing in progress first, so it cannot overwrite the picked
            // value afterwards.
            grid.EndEdit();
            var cell = grid.Rows[e.RowIndex].Cells[1];
            // The picked colour is stored as uppercase "#RRGGBB"; R 255, G 128, B 0 gives
            // "#FF8000".
            cell.Value = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
            grid.InvalidateRow(e.RowIndex);
            // The row is repainted at once, and then the list is synced and the cell colours are
            // set again from the new value.
            grid.Update();
            SyncGuidesFromGrid(grid);
            ApplyGuideColors(grid);
        };

        // Paints each colour cell in its own colour, with black or white text chosen by luma
        // (0.299 R + 0.587 G + 0.114 B). "#FFFF00" gives 255 × 0.886 ≈ 225.9, above 128, so its
        // text is black. Empty or unparsable values keep the default style.
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 1) return;
            var val = e.Value?.ToString() ?? "";
            if (string.IsNullOrEmpty(val)) return;
            try
            {
                var col = ColorTranslator.FromHtml(val);
                var luma = col.R * 0.299 + col.G * 0.587 + col.B * 0.114;
                var fore = luma > 128 ? Color.Black : Color.White;
                if (e.CellStyle != null)
                {
                    e.CellStyle.BackColor = col;
                    e.CellStyle.ForeColor = fore;
                    e.CellStyle.SelectionBackColor = col;
                    e.CellStyle.SelectionForeColor = fore;
                }
            }
            catch { }
        };

        // Local function so the Add and Delete handlers can rebuild the grid from the settings
        // list; finally clears the flag even if adding a row throws.
        void ReloadGuides()
        {
            reloadingGuides = true;
            try
            {
                grid.Rows.Clear();
                foreach (var g in _settings.ColumnGuides)
                    grid.Rows.Add(g.Column, g.Color);
                ApplyGuideColors(grid);
            }
            finally
            {
                reloadingGuides = false;
            }
        }

        var btnAdd = new Button { Text = Lang.T("Common.Add") };
        DialogLayoutHelper.ConfigureStackButton(this, btnAdd, DialogLayoutHelper.SideButtonWidth);
        // A new guide always starts at column 80 in grey and is appended to the settings list,
        // then the grid is rebuilt from that list.
        btnAdd.Click += (_, _) =>
        {
            _settings.ColumnGuides.Add(new ColumnGuide { Column = 80, Color = "#808080" });
            ReloadGuides();
        };

        var btnDel = new Button { Text = Lang.T("Common.DeleteRow") };
        DialogLayoutHelper.ConfigureStackButton(this, btnDel, DialogLayoutHelper.SideButtonWidth);
        // After each rebuild the rows match ColumnGuides one to one, so the current row's index is
        // used as the list index; the range check covers the times they differ.
        btnDel.Click += (_, _) =>
        {
            if (grid.CurrentRow == null) return;
            int idx = grid.CurrentRow.Index;
            if (idx >= 0 && idx < _settings.ColumnGuides.Count)
            {
                _settings.ColumnGuides.RemoveAt(idx);
                ReloadGuides();
            }
        };

        var btnPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(DpiScale(8), 0, 0, 0)
        };
        btnPanel.Controls.AddRange([btnAdd, btnDel]);

        // The grid takes the remaining width and the button stack a fixed 140 scaled pixels.
        var tbl = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = Padding.Empty
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, DpiScale(140)));
        tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tbl.Controls.Add(grid, 0, 0);
        tbl.Controls.Add(btnPanel, 1, 0);
        panel.Controls.Add(tbl);

        return panel;
    }

    /// <summary>
    /// Rebuilds ColumnGuides from the grid rows in order. A row whose column is not an integer or
    /// is below 1, such as "0" or "abc", is left out of the settings while it still shows in the
    /// grid; an empty colour becomes grey.
    /// </summary>
    private void SyncGuidesFromGrid(DataGridView grid)
    {
        _settings.ColumnGuides.Clear();
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            if (!int.TryParse(row.Cells["Column"].Value?.ToString(), out int col)) continue;
            if (col < 1) continue;
            string color = row.Cells["Color"].Value?.ToString() ?? "#808080";
            _settings.ColumnGuides.Add(new ColumnGuide { Column = col, Color = color });
        }
    }

    /// <summary>
    /// Sets the same luma-based colours as CellFormatting directly on each colour cell's style, so
    /// the colours stay on the cells themselves; unparsable colours are skipped.
    /// </summary>
    private static void ApplyGuideColors(DataGridView grid)
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            var val = row.Cells["Color"].Value?.ToString() ?? "";
            if (string.IsNullOrEmpty(val)) continue;
            try
            {
                var col = ColorTranslator.FromHtml(val);
                var luma = col.R * 0.299 + col.G * 0.587 + col.B * 0.114;
                var fore = luma > 128 ? Color.Black : Color.White;
                row.Cells["Color"].Style.BackColor = col;
                row.Cells["Color"].Style.ForeColor = fore;
                row.Cells["Color"].Style.SelectionBackColor = col;
                row.Cells["Color"].Style.SelectionForeColor = fore;
            }
            catch { }
        }
    }

    /// <summary>
    /// The log-level page is entirely the editor control, which is given the whole working copy.
    /// </summary>
    private TabPage BuildLogLevelTab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.LogLevel"));
        var ctrl = new LogLevelRulesEditorControl(_settings)
        {
            Dock = DockStyle.Fill,
            Font = Font
        };
        tab.UseVisualStyleBackColor = true;
        tab.Controls.Add(ctrl);
        return tab;
    }

    /// <summary>
    /// Rebuilds LogLevelRules from a grid with columns named Enabled, Pattern, IsRegex, FullLine,
    /// ForeColor and BackColor. Empty checkbox cells mean enabled, not regex and full line; rows
    /// with an empty pattern are dropped.
    /// </summary>
    private void SyncRulesFromGrid(DataGridView grid)
    {
        _settings.LogLevelRules.Clear();
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            var rule = new LogLevelRule
            {
                Enabled = row.Cells["Enabled"].Value as bool? ?? true,
                Pattern = row.Cells["Pattern"].Value?.ToString() ?? "",
                IsRegex = row.Cells["IsRegex"].Value as bool? ?? false,
                FullLine = row.Cells["FullLine"].Value as bool? ?? true,
                ForeColor = row.Cells["ForeColor"].Value?.ToString() ?? "#000000",
                BackColor = row.Cells["BackColor"].Value?.ToString() ?? ""
            };
            if (!string.IsNullOrEmpty(rule.Pattern))
                _settings.LogLevelRules.Add(rule);
        }
    }

    private static void UpdateRowColor(DataGridViewRow row, LogLevelRule rule)
    {
    }

    /// <summary>
    /// Builds the keyword highlight page: an editable grid mirrored into HighlightRules, with a
    /// delete button above it.
    /// </summary>
    private TabPage BuildHighlightTab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.Highlight"));
        // AllowUserToAddRows gives the grid a trailing new row, which every sync skips.
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = true,
            AllowUserToDeleteRows = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            RowHeadersWidth = 24,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.Fixed3D
        };
        grid.RowTemplate.Height = Font.Height + 8;

        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("Settings.Highlight.ColKeyword"), Name = "Keyword" });
        grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = Lang.T("Settings.Highlight.ColIsRegex"), Name = "IsRegex", AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader });
        grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = Lang.T("Settings.Highlight.ColMatchCase"), Name = "MatchCase", AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("Settings.Highlight.ColForeColor"), Name = "ForeColor", Width = DpiScale(80), AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("Settings.Highlight.ColBackColor"), Name = "BackColor", Width = DpiScale(80), AutoSizeMode = DataGridViewAutoSizeColumnMode.None });

        // The rows are filled before any handler is attached, so loading them does not start a
        // sync.
        foreach (var r in _settings.HighlightRules)
        {
            grid.Rows.Add(r.Keyword, r.IsRegex, r.MatchCase, r.ForeColor, r.BackColor);
        }

        grid.DefaultCellStyle.SelectionBackColor = grid.DefaultCellStyle.BackColor;
        grid.DefaultCellStyle.SelectionForeColor = grid.DefaultCellStyle.ForeColor;

        // Colour cells whose value starts with '#' are painted in that colour. The text colour
        // follows HSL brightness, not luma: pure blue "#0000FF" has brightness (1 + 0) / 2 = 0.5,
        // which is not above 0.5, so its text is white.
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var colName = grid.Columns[e.ColumnIndex].Name;
            if (colName == "ForeColor" || colName == "BackColor")
            {
                var val = e.Value as string;
                if (val != null && val.StartsWith("#"))
                {
                    try
                    {
                        var col = ColorTranslator.FromHtml(val);
                        var fore = col.GetBrightness() > 0.5f ? Color.Black : Color.White;
                        if (e.CellStyle != null)
                        {
                            e.CellStyle.BackColor = col;
                            e.CellStyle.ForeColor = fore;
                            e.CellStyle.SelectionBackColor = col;
                            e.CellStyle.SelectionForeColor = fore;
                        }
                    }
                    catch {}
                }
            }
        };
        // Double-clicking a ForeColor or BackColor cell opens a colour picker seeded from the
        // cell; other columns and the header row do nothing. The result is written as "#RRGGBB"
        // after EndEdit, the row is repainted and the rules are synced.
        grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var colName = grid.Columns[e.ColumnIndex].Name;
            if (colName != "ForeColor" && colName != "BackColor") return;

            var current = grid.Rows[e.RowIndex].Cells[colName].Value?.ToString() ?? "";
            using var dlg = new ColorDialog { FullOpen = true };
            try
            {
                if (current.StartsWith("#")) dlg.Color = ColorTranslator.FromHtml(current);
            }
            catch { }

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                grid.EndEdit();
                var cell = grid.Rows[e.RowIndex].Cells[colName];
                cell.Value = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
                grid.InvalidateRow(e.RowIndex);
                grid.Update();
                SyncHighlightRules(grid);
            }
        };
        grid.CellValueChanged += (_, _) => { SyncHighlightRules(grid); };
        // Mono removes the grid's new row when it is bound and every row when it is disposed; a
        // user's removal always leaves the new row in the removed row's place.
        grid.RowsRemoved += (_, e) => { if (e.RowIndex < grid.Rows.Count) SyncHighlightRules(grid); };
        // Mono's grid raises CellValueChanged while a typed row is still the new row, so OK syncs again,
        // unless Reset replaced the rule list (the grid still shows the old rules).
        var shownRules = _settings.HighlightRules;
        FormClosing += (_, _) => { if (DialogResult == DialogResult.OK && _settings.HighlightRules == shownRules) SyncHighlightRules(grid); };

        // Deletes the current row unless it is the new-row placeholder; the removal raises
        // RowsRemoved, which syncs the rules.
        var btnDelete = new Button { Text = Lang.T("Common.DeleteRow") };
        DialogLayoutHelper.ConfigureButton(this, btnDelete, DialogLayoutHelper.WideButtonWidth);
        btnDelete.Margin = new Padding(2);
        btnDelete.Click += (_, _) =>
        {
            var row = grid.CurrentRow;
            if (row != null && !row.IsNewRow)
                grid.Rows.Remove(row);
        };

        // Docked Top and added after the grid, so it is docked first and sits above the grid, and
        // the grid fills the rest.
        var bottomPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(2)
        };
        bottomPanel.Controls.Add(btnDelete);

        tab.Controls.Add(grid);
        tab.Controls.Add(bottomPanel);
        return tab;
    }

    /// <summary>
    /// Replaces HighlightRules with the grid's rows in order, skipping the new row and rows with an
    /// empty keyword. Empty checkbox cells mean off, and empty colour cells become "#000000" text
    /// on "#FFFF00".
    /// </summary>
    private void SyncHighlightRules(DataGridView grid)
    {
        _settings.HighlightRules.Clear();
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            string keyword = row.Cells["Keyword"].Value?.ToString() ?? "";
            if (string.IsNullOrEmpty(keyword)) continue;
            _settings.HighlightRules.Add(new SavedHighlightRule
            {
                Keyword = keyword,
                IsRegex = row.Cells["IsRegex"].Value as bool? ?? false,
                MatchCase = row.Cells["MatchCase"].Value as bool? ?? false,
                ForeColor = row.Cells["ForeColor"].Value?.ToString() ?? "#000000",
                BackColor = row.Cells["BackColor"].Value?.ToString() ?? "#FFFF00"
            });
        }
    }

    /// <summary>
    /// The extension preset page is entirely the editor control, which is given the whole working
    /// copy.
    /// </summary>
    private TabPage BuildExtensionPresetTab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.ExtPreset"));
        var editor = new ExtensionPresetEditorControl(_settings)
        {
            Dock = DockStyle.Fill,
            Font = Font
        };
        tab.UseVisualStyleBackColor = true;

        tab.Controls.Add(editor);
        return tab;
    }

    /// <summary>
    /// Builds the advanced page: numeric limits, hex-edit options, colours, scrolling, search and
    /// script settings, grouped under bold section headings.
    /// </summary>
    private TabPage BuildAdvancedTab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.Advanced"));
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 4, 0) };
        var tbl = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8)
        };
        // Here the label column takes the free width and the input column is a fixed 96 pixels,
        // the reverse of the other pages.
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
        scroll.SizeChanged += (_, _) =>
        {
            int w = scroll.ClientSize.Width;
            if (w <= 0) return;
            tbl.MinimumSize = new Size(w, 0);
            tbl.MaximumSize = new Size(w, 0);
        };

        int r = 0;

        // Adds a bold heading row and, below it, a 10-pixel divider row, both spanning the two
        // columns, and moves r on by two so the row indices stay in step with the row styles.
        void Section(string title)
        {
            var label = new Label
            {
                Text = title,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(0, 12, 0, 0)
            };
            tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tbl.Controls.Add(label, 0, r);
            tbl.SetColumnSpan(label, 2);

            var divider = new Label
            {
                Height = 1,
                BackColor = SystemColors.ControlDark,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 4)
            };
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
            tbl.Controls.Add(divider, 0, r + 1);
            tbl.SetColumnSpan(divider, 2);
            r += 2;
        }

        // Adds a labelled NumericUpDown for an integer setting. The saved value is clamped into
        // min..max only for display, because NumericUpDown rejects out-of-range values; the setter
        // runs only when the user changes the value.
        void NumRow(string label, int currentVal, int min, int max, Action<int> setter, string tooltip = "")
        {
            var num = new NumericUpDown { Dock = DockStyle.Fill, Minimum = min, Maximum = max, Value = Math.Clamp(currentVal, min, max) };
            if (!string.IsNullOrEmpty(tooltip))
                new ToolTip().SetToolTip(num, tooltip);
            num.ValueChanged += (_, _) => setter((int)num.Value);
            TlpAddRow(tbl, r++, MakeTlpLabel(label), num);
        }

        Section(Lang.T("Settings.Advanced.Section.Perf"));
        // Stored in bytes, edited in whole megabytes: 8,388,608 bytes shows as 8, and choosing 16
        // stores 16 × 1024 × 1024 = 16,777,216. Integer division rounds a value that is not a
        // whole number of megabytes down for display.
        NumRow(Lang.T("Settings.Advanced.MaxLineBytes"), _settings.MaxLineBytesPerRow / (1024 * 1024), 1, 128,
            v => _settings.MaxLineBytesPerRow = v * 1024 * 1024, Lang.T("Settings.Advanced.MaxLineBytesTooltip"));
        NumRow(Lang.T("Settings.Advanced.WrapCacheSize"), _settings.WrapCacheSize, 50, 2000,
            v => _settings.WrapCacheSize = v, Lang.T("Settings.Advanced.WrapCacheTooltip"));
        NumRow(Lang.T("Settings.Advanced.LineIndexInterval"), _settings.LineIndexInterval, 50, 1000,
            v => _settings.LineIndexInterval = v, Lang.T("Settings.Advanced.LineIndexTooltip"));
        // Stored in bytes, edited in kilobytes: 262,144 bytes shows as 256, within a range of
        // 64..4096 KB.
        NumRow(Lang.T("Settings.Advanced.HexSearchBuffer"), _settings.HexSearchBufferSize / 1024, 64, 4096,
            v => _settings.HexSearchBufferSize = v * 1024, Lang.T("Settings.Advanced.HexSearchBufferTooltip"));

        Section(Lang.T("Settings.Advanced.Section.View"));
        NumRow(Lang.T("Settings.Advanced.LineNumberWidth"), _settings.LineNumberAreaWidth, 40, 200,
            v => _settings.LineNumberAreaWidth = v, Lang.T("Settings.Advanced.LineNumberWidthTooltip"));

        var hexBytesCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill
        };
        hexBytesCombo.Items.AddRange(new object[] { "16", "32" });
        // Only 16 and 32 are offered; any stored value other than 32 shows as 16.
        hexBytesCombo.SelectedItem = _settings.HexBytesPerRow == 32 ? "32" : "16";
        hexBytesCombo.SelectedIndexChanged += (_, _) =>
            _settings.HexBytesPerRow = hexBytesCombo.SelectedItem?.ToString() == "32" ? 32 : 16;
        new ToolTip().SetToolTip(hexBytesCombo, Lang.T("Settings.Advanced.HexBytesPerRowTooltip"));
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.Advanced.HexBytesPerRow")), hexBytesCombo);

        Section(Lang.T("Settings.Advanced.Section.HexEdit"));

        TlpAddRow(
            tbl, r++,
            MakeTlpLabel(Lang.T("Settings.Advanced.HexEditCreateBackup")),
            MakeTlpCheck(string.Empty, _settings.HexEditCreateBackup, v => _settings.HexEditCreateBackup = v));
        // TlpAddRow has already been passed r++, so r - 1 is the row just added, and column 1 of
        // that row holds its checkbox, which gets the tooltip.
        var chkBackupTip = tbl.GetControlFromPosition(1, r - 1);
        if (chkBackupTip != null)
            new ToolTip().SetToolTip(chkBackupTip, Lang.T("Settings.Advanced.HexEditCreateBackupTooltip"));

        TlpAddRow(
            tbl, r++,
            MakeTlpLabel(Lang.T("Settings.Advanced.HexEditInsertDefault")),
            MakeTlpCheck(string.Empty, _settings.HexEditInsertModeDefault, v => _settings.HexEditInsertModeDefault = v));
        var chkInsertTip = tbl.GetControlFromPosition(1, r - 1);
        if (chkInsertTip != null)
            new ToolTip().SetToolTip(chkInsertTip, Lang.T("Settings.Advanced.HexEditInsertDefaultTooltip"));

        NumRow(Lang.T("Settings.Advanced.HexEditMaxPasteMB"), _settings.HexEditMaxPasteMB, 0, 2048,
            v => _settings.HexEditMaxPasteMB = v, Lang.T("Settings.Advanced.HexEditMaxPasteMBTooltip"));
        TlpAddRow(
            tbl, r++,
            MakeTlpLabel(Lang.T("Settings.Advanced.HexEditConfirmOnStart")),
            MakeTlpCheck(string.Empty, _settings.HexEditConfirmOnStart, v => _settings.HexEditConfirmOnStart = v));
        var chkStartTip = tbl.GetControlFromPosition(1, r - 1);
        if (chkStartTip != null)
            new ToolTip().SetToolTip(chkStartTip, Lang.T("Settings.Advanced.HexEditConfirmOnStartTooltip"));

        NumRow(Lang.T("Settings.Advanced.MinimapWidth"), _settings.MinimapWidth, 40, 200,
            v => _settings.MinimapWidth = v, Lang.T("Settings.Advanced.MinimapWidthTooltip"));
        NumRow(Lang.T("Settings.Advanced.CaretBlink"), _settings.CaretBlinkInterval, 100, 2000,
            v => _settings.CaretBlinkInterval = v, Lang.T("Settings.Advanced.CaretBlinkTooltip"));

        // Colours are edited through swatch buttons. An unparsable saved colour shows a fixed
        // fallback, and nothing is stored until the user picks a colour.
        TlpAddRow(tbl, r++,
            MakeTlpLabel(Lang.T("Settings.Advanced.CsvEvenRowColor")),
            MakeColorButton(ParseColor(_settings.CsvEvenRowColor, Color.FromArgb(100, 160, 255)),
                c => _settings.CsvEvenRowColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}"));

        Section(Lang.T("Settings.Advanced.Section.Copy"));
        NumRow(Lang.T("Settings.Advanced.MaxCopyLines"), _settings.MaxCopyLines, 0, 1000000,
            v => _settings.MaxCopyLines = v, Lang.T("Settings.Advanced.MaxCopyLinesTooltip"));
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.Advanced.AutoCopyOnSelect"), _settings.AutoCopyOnSelect,
            v => _settings.AutoCopyOnSelect = v));

        NumRow(Lang.T("Settings.Advanced.LongLineThreshold"), _settings.LongLineThresholdKB, 1, 10240,
            v => _settings.LongLineThresholdKB = v, Lang.T("Settings.Advanced.LongLineThresholdTooltip"));
        NumRow(Lang.T("Settings.Advanced.LongLineHighlight"), _settings.LongLineHighlightChars, 0, 10000,
            v => _settings.LongLineHighlightChars = v, Lang.T("Settings.Advanced.LongLineHighlightTooltip"));
        TlpAddRow(tbl, r++,
            MakeTlpLabel(Lang.T("Settings.Advanced.LongLineHighlightColor")),
            MakeColorButton(ParseColor(_settings.LongLineHighlightColor, Color.FromArgb(255, 100, 0)),
                c => _settings.LongLineHighlightColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}"));

        Section(Lang.T("Settings.Advanced.Section.Scroll"));
        NumRow(Lang.T("Settings.Advanced.WheelLines"), _settings.WheelScrollLines, 1, 20,
            v => _settings.WheelScrollLines = v, Lang.T("Settings.Advanced.WheelLinesTooltip"));
        NumRow(Lang.T("Settings.Advanced.ScrollBarSmall"), _settings.ScrollBarSmallChange, 1, 10,
            v => _settings.ScrollBarSmallChange = v, Lang.T("Settings.Advanced.ScrollBarSmallTooltip"));
        NumRow(Lang.T("Settings.Advanced.ScrollBarPage"), _settings.ScrollBarPageLines, 0, 200,
            v => _settings.ScrollBarPageLines = v, Lang.T("Settings.Advanced.ScrollBarPageTooltip"));

        Section(Lang.T("Settings.Advanced.Section.Search"));
        var searchColorsPanel = new Panel { Dock = DockStyle.Fill, Height = 30 };
        var searchColorsLabel = new Label
        {
            Text = Lang.T("Settings.Advanced.SearchHighlightColors"),
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Dock = DockStyle.Left,
            Padding = new Padding(0, 5, 0, 0)
        };
        var colorFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 2, 0, 2)
        };
        // One swatch per existing entry, so the number of search colours is set by the saved list.
        // idx is copied on each pass because a for-loop variable is shared by every closure and
        // would hold Count in all of them by the time they run.
        for (int i = 0; i < _settings.SearchHighlightColors.Count; i++)
        {
            int idx = i;
            var btn = MakeColorButton(ParseColor(_settings.SearchHighlightColors[idx], Color.Yellow),
                c => _settings.SearchHighlightColors[idx] = $"#{c.R:X2}{c.G:X2}{c.B:X2}");
            colorFlow.Controls.Add(btn);
        }
        // The Right-docked swatches are added before the Left-docked label; since both are
        // edge-docked, the label stays at the left and the swatches at the right.
        searchColorsPanel.Controls.Add(colorFlow);
        searchColorsPanel.Controls.Add(searchColorsLabel);
        TlpAddSpan(tbl, r++, searchColorsPanel);

        Section(Lang.T("Settings.Advanced.Section.Script"));
        NumRow(Lang.T("Settings.Advanced.ScriptTimeout"), _settings.ScriptTimeoutSeconds, 5, 3600,
            v => _settings.ScriptTimeoutSeconds = v, Lang.T("Settings.Advanced.ScriptTimeoutTooltip"));
        NumRow(Lang.T("Settings.Advanced.ScriptMemoryLimit"), _settings.ScriptMemoryLimitMB, 64, 4096,
            v => _settings.ScriptMemoryLimitMB = v, Lang.T("Settings.Advanced.ScriptMemoryLimitTooltip"));
        // Built directly, with a tooltip and its own margin, and placed spanning both columns the
        // way TlpAddSpan places controls.
        var chkAutoLog = new CheckBox
        {
            Text = Lang.T("Settings.Advanced.AutoOpenScriptLog"),
            AutoSize = true,
            Checked = _settings.AutoOpenScriptLog,
            Margin = new Padding(0, 2, 0, 2)
        };
        new ToolTip().SetToolTip(chkAutoLog, Lang.T("Settings.Advanced.AutoOpenScriptLogTooltip"));
        chkAutoLog.CheckedChanged += (_, _) => _settings.AutoOpenScriptLog = chkAutoLog.Checked;
        tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tbl.Controls.Add(chkAutoLog, 0, r);
        tbl.SetColumnSpan(chkAutoLog, 2);
        r++;

        scroll.Controls.Add(tbl);
        tab.Controls.Add(scroll);
        return tab;
    }

    /// <summary>
    /// Builds the tail page: pause on scroll, new-line highlighting and its colour, the poll
    /// interval, and the watch pattern with its actions. The page title is the literal text "tail",
    /// not a looked-up string.
    /// </summary>
    private TabPage BuildTailTab()
    {
        var tab = new TabPage("tail");
        // This table is docked Top inside the tab with no scroll panel, so the page does not
        // scroll.
        var tbl = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8)
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        int r = 0;

        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.Tail.PauseOnScroll"), _settings.TailPauseOnScroll,
            v => _settings.TailPauseOnScroll = v));

        Color tailColor;
        // An unparsable saved colour falls back to a fixed colour for the swatch only; the setting
        // keeps its value until a colour is picked.
        try { tailColor = ColorTranslator.FromHtml(_settings.TailNewLineColor); }
        catch { tailColor = Color.FromArgb(0, 180, 220); }
        // The swatch is created before the highlight checkbox so the checkbox's callback can
        // enable and disable it; it can be used only while highlighting is on.
        var colorBtn = new Button
        {
            BackColor = tailColor,
            FlatStyle = FlatStyle.Flat,
            Width = 60,
            Height = 22,
            Enabled = _settings.TailHighlightNewLines
        };
        colorBtn.FlatAppearance.BorderColor = SystemColors.ControlDark;
        colorBtn.Click += (_, _) =>
        {
            using var dlg = new ColorDialog { FullOpen = true, Color = colorBtn.BackColor };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                colorBtn.BackColor = dlg.Color;
                _settings.TailNewLineColor = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
            }
        };

        var chkHighlight = MakeTlpCheck(Lang.T("Settings.Tail.HighlightNewLines"), _settings.TailHighlightNewLines,
            v => { _settings.TailHighlightNewLines = v; colorBtn.Enabled = v; });
        TlpAddSpan(tbl, r++, chkHighlight);

        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.Tail.HighlightNewLines.Color")), colorBtn);

        // Poll interval in milliseconds, 500..10000 in steps of 500. The saved value is clamped
        // for display, so 200 shows as 500.
        var pollBox = new NumericUpDown
        {
            Minimum = 500, Maximum = 10000, Increment = 500,
            Value = Math.Clamp(_settings.TailPollIntervalMs, 500, 10000),
            Width = 80,
            DecimalPlaces = 0
        };
        pollBox.ValueChanged += (_, _) => _settings.TailPollIntervalMs = (int)pollBox.Value;
        var pollUnit = new Label
        {
            Text = Lang.T("Settings.Tail.PollIntervalUnit"),
            AutoSize = true,
            Margin = new Padding(4, 4, 0, 0)
        };
        var pollFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty
        };
        pollFlow.Controls.Add(pollBox);
        pollFlow.Controls.Add(pollUnit);
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.Tail.PollInterval")), pollFlow);

        TlpAddSpan(tbl, r++, new Label
        {
            Text = Lang.T("Settings.Tail.WatchSection"),
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 2)
        });

        var watchBox = new TextBox
        {
            Text = _settings.TailWatchPattern,
            Dock = DockStyle.Fill,
            PlaceholderText = Lang.T("Settings.Tail.WatchPattern.Placeholder")
        };
        // Stored as typed on every keystroke; the regex checkbox below decides how it is read.
        watchBox.TextChanged += (_, _) => _settings.TailWatchPattern = watchBox.Text;
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.Tail.WatchPattern")), watchBox);
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.Tail.WatchIsRegex"), _settings.TailWatchIsRegex,
            v => _settings.TailWatchIsRegex = v));
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.Tail.WatchBookmark"), _settings.TailWatchBookmark,
            v => _settings.TailWatchBookmark = v));
        TlpAddSpan(tbl, r++, MakeTlpCheck(Lang.T("Settings.Tail.WatchStop"), _settings.TailWatchStop,
            v => _settings.TailWatchStop = v));

        tab.Controls.Add(tbl);
        return tab;
    }

    /// <summary>
    /// The toolbar page is the editor control. Its items are copied into the settings only when the
    /// dialog closes with OK, including the OK close that Reset All makes.
    /// </summary>
    private TabPage BuildToolbarTab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.Toolbar"));
        var editor = new ToolbarItemsEditorControl(_settings.ToolbarItems, _settings)
        {
            Dock = DockStyle.Fill,
            Font = Font
        };
        // Runs in FormClosing, so a Cancel leaves ToolbarItems as they were cloned.
        FormClosing += (_, _) =>
        {
            if (DialogResult == DialogResult.OK)
                _settings.ToolbarItems = editor.GetItems();
        };
        tab.UseVisualStyleBackColor = true;
        tab.Controls.Add(editor);
        return tab;
    }

    /// <summary>
    /// Builds the key binding page: a read-only grid of actions under group headers, where
    /// double-clicking a row captures a new key, and a button that restores every default.
    /// </summary>
    private TabPage BuildKeyBindingsTab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.Keys"));
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var hint = new Label
        {
            Text = Lang.T("Settings.Keys.Hint"),
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(8, 8, 8, 4)
        };

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.Fixed3D
        };
        grid.RowTemplate.Height = Font.Height + 8;
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("Settings.Keys.ColAction"), Name = "Action", FillWeight = 50 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("Settings.Keys.ColKey"), Name = "Key", FillWeight = 30 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lang.T("Settings.Keys.ColDefault"), Name = "Default", FillWeight = 30 });

        // Group header rows carry a bool Tag and action rows carry the action name as a string
        // Tag; the handlers below tell them apart by the Tag's type.
        void AddGroupHeader(string langKey)
        {
            int idx = grid.Rows.Add(Lang.T(langKey), "", "");
            var hdr = grid.Rows[idx];
            hdr.Tag = true;
        }

        // Adds one action row with its display name, current key and default key. An action with
        // no default gets default(Keys), Keys.None, as its default. A row whose key differs from
        // the default is shown in blue.
        void AddRow(string action)
        {
            var current = KeyBindingManager.GetKey(action);
            KeyBindingManager.Defaults.TryGetValue(action, out var def);
            int idx = grid.Rows.Add(
                KeyBindingManager.DisplayNames[action],
                KeyBindingManager.KeyToString(current),
                KeyBindingManager.KeyToString(def));
            grid.Rows[idx].Tag = action;
            if (current != def)
                grid.Rows[idx].DefaultCellStyle.ForeColor = System.Drawing.Color.Blue;
        }

        AddGroupHeader("ShortcutList.Section.File");
        AddRow("FileOpen");
        AddRow("FileOpenNewWindow");
        AddRow("Close");
        AddRow("Reload");
        AddRow("ResetSession");
        AddRow("FileInfo");
        AddRow("Print");
        AddRow("PrintPreview");
        AddRow("FileExit");

        AddGroupHeader("ShortcutList.Section.Search");
        AddRow("FindDialog");
        AddRow("FindNext");
        AddRow("FindPrev");
        AddRow("RangeSearch");
        AddRow("GoToLine");
        AddRow("GoToTimestamp");
        AddRow("GoToOffset");
        AddRow("MultiFileGrep");
        AddRow("Aggregate");
        AddRow("RegexExtract");
        AddRow("NavBack");
        AddRow("NavForward");

        AddGroupHeader("ShortcutList.Section.View");
        AddRow("ToggleHex");
        AddRow("ToggleWrap");
        AddRow("ToggleFilter");
        AddRow("NavigatorPanel");
        AddRow("FoldToggle");
        AddRow("CollapseAll");
        AddRow("ExpandAll");
        AddRow("TailMode");
        AddRow("ToggleLineNumbers");
        AddRow("ToggleHeader");
        AddRow("ToggleRuler");
        AddRow("ToggleFooter");
        AddRow("ToggleControlChars");
        AddRow("ToggleMinimap");
        AddRow("ToggleColumnView");

        AddGroupHeader("ShortcutList.Section.Tools");
        AddRow("ToggleBookmark");
        AddRow("NextBookmark");
        AddRow("BookmarkList");
        AddRow("AddHighlight");
        AddRow("FileHighlight");
        AddRow("LongLine");
        AddRow("EncError");
        AddRow("OpenExternalEditor");
        AddRow("OpenSettings");
        AddRow("ViMode");
        AddRow("AiScript");
        AddRow("AiQuestion");
        AddRow("AiHighlight");
        AddRow("ProcessMonitor");
        AddRow("ShortcutList");

        AddGroupHeader("ShortcutList.Section.Scroll");
        AddRow("ScrollUp");
        AddRow("ScrollDown");
        AddRow("PageUp");
        AddRow("PageDown");
        AddRow("GoToTop");
        AddRow("GoToBottom");

        AddGroupHeader("ShortcutList.Section.Window");
        AddRow("AlwaysOnTop");
        AddRow("TileH");
        AddRow("TileV");
        AddRow("WindowList");

        // Header rows get a bold font, a light background that stays the same when selected, a
        // height to fit the bold font, and read-only state.
        var headerBgFont = new Font(grid.DefaultCellStyle.Font ?? System.Drawing.SystemFonts.DefaultFont, FontStyle.Bold);
        var headerBg = System.Drawing.SystemColors.ControlLight;
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.Tag is bool)
            {
                row.DefaultCellStyle.BackColor = headerBg;
                row.DefaultCellStyle.SelectionBackColor = headerBg;
                row.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.ControlText;
                row.DefaultCellStyle.Font = headerBgFont;
                row.Height = headerBgFont.Height + 8;
                row.ReadOnly = true;
            }
        }

        // A header row is deselected as soon as it becomes selected, so only action rows stay
        // selected.
        grid.SelectionChanged += (_, _) =>
        {
            foreach (DataGridViewRow row in grid.SelectedRows)
            {
                if (row.Tag is bool) row.Selected = false;
            }
        };

        // Double-clicking an action row opens a small key-capture form; header rows have no string
        // Tag and are ignored.
        grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var row = grid.Rows[e.RowIndex];
            var action = row.Tag as string;
            if (action == null) return;

            // KeyPreview lets the form see every key before any child control does.
            using var inputDlg = new Form
            {
                Text = Lang.T("Settings.Keys.InputTitle"),
                Size = new System.Drawing.Size(320, 120),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                KeyPreview = true
            };

            var lbl = new Label
            {
                Text = Lang.T("Settings.Keys.InputPrompt", KeyBindingManager.DisplayNames[action]),
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            inputDlg.Controls.Add(lbl);

            Keys? capturedKey = null;
            // Escape cancels. Pressing only Ctrl, Shift or Alt is ignored, so a modifier can be
            // held before the main key. The first other key is converted by FromKeyEvent, and
            // setting DialogResult closes the form.
            inputDlg.KeyDown += (_, ke) =>
            {
                if (ke.KeyCode == Keys.Escape) { inputDlg.DialogResult = DialogResult.Cancel; return; }
                if (ke.KeyCode == Keys.ControlKey || ke.KeyCode == Keys.ShiftKey || ke.KeyCode == Keys.Menu) return;
                capturedKey = KeyBindingManager.FromKeyEvent(ke);
                ke.Handled = true;
                inputDlg.DialogResult = DialogResult.OK;
            };

            // The new key goes to KeyBindingManager at once and is also recorded in the working
            // copy. KeyBindings holds only overrides, so choosing the action's default removes its
            // entry and restores the normal text colour.
            if (inputDlg.ShowDialog(this) == DialogResult.OK && capturedKey.HasValue)
            {
                KeyBindingManager.SetKey(action, capturedKey.Value);
                row.Cells["Key"].Value = KeyBindingManager.KeyToString(capturedKey.Value);
                KeyBindingManager.Defaults.TryGetValue(action, out var def);
                if (capturedKey.Value != def)
                    _settings.KeyBindings[action] = (int)capturedKey.Value;
                else
                    _settings.KeyBindings.Remove(action);
                row.DefaultCellStyle.ForeColor = capturedKey.Value != def
                    ? System.Drawing.Color.Blue
                    : System.Drawing.SystemColors.ControlText;
            }
        };

        var resetBtn = new Button
        {
            Text = Lang.T("Settings.Keys.ResetAll"),
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(8, 4, 8, 8)
        };
        // Every action row goes back to its default through KeyBindingManager and loses the blue
        // override colour, and all stored overrides are cleared.
        resetBtn.Click += (_, _) =>
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                var action = row.Tag as string;
                if (action == null) continue;
                KeyBindingManager.Defaults.TryGetValue(action, out var def);
                KeyBindingManager.SetKey(action, def);
                row.Cells["Key"].Value = KeyBindingManager.KeyToString(def);
                row.DefaultCellStyle.ForeColor = SystemColors.ControlText;
            }
            _settings.KeyBindings.Clear();
        };

        layout.Controls.Add(hint, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        layout.Controls.Add(resetBtn, 0, 2);
        tab.Controls.Add(layout);

        return tab;
    }

/// <summary>
/// Deletes session files whose recorded source file no longer exists. Each "*.session.json" is
/// parsed for FilePath; files that cannot be read or parsed, or that have no FilePath, are left
/// alone.
/// </summary>
private static void CleanupOrphanedSessions(Control owner)
{
    var sessionDir = AppPaths.SessionsDir;
    // With no sessions folder there is nothing to remove, so the same "none" message is shown.
    if (!Directory.Exists(sessionDir))
    {
        MessageBox.Show(owner.FindForm(), Lang.T("Settings.General.CleanupNone"),
            Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
    }

    var orphaned = new List<string>();
    foreach (var file in Directory.GetFiles(sessionDir, "*.session.json"))
    {
        try
        {
            var json = File.ReadAllText(file);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("FilePath", out var fp))
            {
                var path = fp.GetString();
                if (!string.IsNullOrEmpty(path) && !File.Exists(path))
                {
                    // The two extensions are stripped one at a time to get the shared base name:
                    // "abc.session.json" becomes "abc.session" and then "abc".
                    var hash = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(file));
                    orphaned.Add(hash);
                }
            }
        }
        catch { }
    }

    if (orphaned.Count == 0)
    {
        MessageBox.Show(owner.FindForm(), Lang.T("Settings.General.CleanupNone"),
            Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
    }

    // The count shown is the number of orphaned sessions; nothing is deleted unless the user
    // answers Yes.
    var result = MessageBox.Show(owner.FindForm(),
        Lang.T("Settings.General.CleanupConfirm", orphaned.Count),
        Lang.T("Common.Confirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
    if (result != DialogResult.Yes) return;

    // For each base name, both the session file and its ".filehighlight.json" file are deleted if
    // present. deleted counts files, so a session with both files adds 2; a delete that fails is
    // skipped.
    int deleted = 0;
    foreach (var hash in orphaned)
    {
        foreach (var suffix in new[] { ".session.json", ".filehighlight.json" })
        {
            var path = Path.Combine(sessionDir, hash + suffix);
            try { if (File.Exists(path)) { File.Delete(path); deleted++; } } catch { }
        }
    }
    MessageBox.Show(owner.FindForm(), Lang.T("Settings.General.CleanupDone", deleted),
        Lang.T("Common.Complete"), MessageBoxButtons.OK, MessageBoxIcon.Information);
}

/// <summary>
/// Puts the chosen setting groups back to the values of a new AppSettings after a confirmation,
/// then closes the dialog with OK so the caller takes the reset copy.
/// </summary>
private void OnResetAllClick(object? sender, EventArgs e)
{
    using var dlg = new ResetSettingsDialog();
    if (dlg.ShowDialog(this) != DialogResult.OK) return;
    var selected = dlg.SelectedCategories;
    // Nothing selected, or no Yes in the confirmation, leaves the dialog open and unchanged.
    if (selected.Count == 0) return;

    var confirm = MessageBox.Show(Lang.T("Settings.Reset.Confirm"),
        Lang.T("Settings.Reset.ConfirmTitle"),
        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
    if (confirm != DialogResult.Yes) return;

    var defaults = new AppSettings();
    // Each selected index names one group, 0 through 7; any other index matches no case and is
    // ignored. List and dictionary settings get new collection objects copied from the new
    // AppSettings.
    foreach (var idx in selected)
    {
        switch (idx)
        {
            case 0:
                _settings.FontName = defaults.FontName;
                _settings.FontSize = defaults.FontSize;
                _settings.ExternalEditor = defaults.ExternalEditor;
                _settings.ExternalEditorArgs = defaults.ExternalEditorArgs;
                _settings.WatchFileChanges = defaults.WatchFileChanges;
                _settings.MaxRecentFiles = defaults.MaxRecentFiles;
                _settings.SaveSessionEnabled = defaults.SaveSessionEnabled;
                _settings.ShiftOpenInNewWindow = defaults.ShiftOpenInNewWindow;
                _settings.FoldingMode = defaults.FoldingMode;
                _settings.SyntaxHighlight = defaults.SyntaxHighlight;
                _settings.BookmarkSizeWarning = defaults.BookmarkSizeWarning;
                break;
            case 1:
                _settings.ShowHeader = defaults.ShowHeader;
                _settings.ShowRuler = defaults.ShowRuler;
                _settings.ShowFooter = defaults.ShowFooter;
                _settings.ShowLineNumbers = defaults.ShowLineNumbers;
                _settings.ShowControlChars = defaults.ShowControlChars;
                _settings.ShowLf = defaults.ShowLf;
                _settings.ShowCr = defaults.ShowCr;
                _settings.ShowTab = defaults.ShowTab;
                _settings.ShowSpace = defaults.ShowSpace;
                _settings.TabWidth = defaults.TabWidth;
                _settings.LastThemeName = defaults.LastThemeName;
                _settings.LastThemeJsonPath = defaults.LastThemeJsonPath;
                _settings.WrapMode = defaults.WrapMode;
                _settings.WrapColumn = defaults.WrapColumn;
                break;
            case 2:
                _settings.LogLevelRules = new List<LogLevelRule>(defaults.LogLevelRules);
                break;
            case 3:
                _settings.HighlightRules = new List<SavedHighlightRule>(defaults.HighlightRules);
                break;
            case 4:
                _settings.ExtensionPresets = new Dictionary<string, List<LogLevelRule>>(defaults.ExtensionPresets);
                _settings.AutoApplyExtensionPreset = defaults.AutoApplyExtensionPreset;
                break;
            case 5:
                _settings.TailPauseOnScroll = defaults.TailPauseOnScroll;
                _settings.TailHighlightNewLines = defaults.TailHighlightNewLines;
                _settings.TailNewLineColor = defaults.TailNewLineColor;
                _settings.TailPollIntervalMs = defaults.TailPollIntervalMs;
                break;
            case 6:
                _settings.MaxLineBytesPerRow = defaults.MaxLineBytesPerRow;
                _settings.WrapCacheSize = defaults.WrapCacheSize;
                _settings.LineIndexInterval = defaults.LineIndexInterval;
                _settings.HexSearchBufferSize = defaults.HexSearchBufferSize;
                _settings.LineNumberAreaWidth = defaults.LineNumberAreaWidth;
                _settings.HexBytesPerRow = defaults.HexBytesPerRow;
                _settings.MinimapWidth = defaults.MinimapWidth;
                _settings.CaretBlinkInterval = defaults.CaretBlinkInterval;
                _settings.MaxCopyLines = defaults.MaxCopyLines;
                _settings.WheelScrollLines = defaults.WheelScrollLines;
                _settings.ScrollBarSmallChange = defaults.ScrollBarSmallChange;
                _settings.ScrollBarPageLines = defaults.ScrollBarPageLines;
                _settings.LongLineHighlightChars = defaults.LongLineHighlightChars;
                _settings.LongLineHighlightColor = defaults.LongLineHighlightColor;
                _settings.LongLineThresholdKB = defaults.LongLineThresholdKB;
                _settings.SearchHighlightColors = new List<string>(defaults.SearchHighlightColors);
                _settings.CsvEvenRowColor = defaults.CsvEvenRowColor;
                _settings.ScriptTimeoutSeconds = defaults.ScriptTimeoutSeconds;
                _settings.ScriptMemoryLimitMB = defaults.ScriptMemoryLimitMB;
                break;
            case 7:
                _settings.KeyBindings = new Dictionary<string, int>(defaults.KeyBindings);
                break;
        }
    }

    // The page controls still show the old values, since nothing refreshes them before the dialog
    // closes. The FormClosing handlers still run; when the highlight rules were reset, the
    // highlight handler sees the replaced list and skips its sync.
    DialogResult = DialogResult.OK;
    Close();
}

/// <summary>
/// Adds an absolutely positioned label, placed 3 pixels lower than other controls at the same y.
/// </summary>
private static Label AddLabel(Control parent, string text, int x, int y)
{
    var lbl = new Label { Text = text, Location = new Point(x, y + 3), AutoSize = true };
    parent.Controls.Add(lbl);
    return lbl;
}

/// <summary>
/// Adds an absolutely positioned text box of the given width to parent.
/// </summary>
private static TextBox AddTextBox(Control parent, string text, int x, int y, int width)
{
    var tb = new TextBox { Text = text, Location = new Point(x, y), Width = width };
    parent.Controls.Add(tb);
    return tb;
}

/// <summary>
/// Absolutely positioned counterpart of MakeTlpCheck: adds the checkbox to parent and reports every
/// change.
/// </summary>
private static CheckBox AddCheck(Control parent, string text, int x, int y, bool value, Action<bool> onChange)
{
    var cb = new CheckBox { Text = text, Checked = value, Location = new Point(x, y), AutoSize = true };
    cb.CheckedChanged += (_, _) => onChange(cb.Checked);
    parent.Controls.Add(cb);
    return cb;
}

/// <summary>
/// Deep copy through a JSON round trip, so edits in the dialog never reach the caller's object; if
/// deserialization gives null, a new AppSettings is used. Only what the serializer writes survives
/// the copy, so properties it skips come back at their default values.
/// </summary>
private static AppSettings CloneSettings(AppSettings src)
{
    var json = JsonSerializer.Serialize(src);
    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
}

    /// <summary>
    /// Reads editor_presets.json from the executable's folder as an array of objects with "name"
    /// and "args". A missing or unreadable file, invalid JSON, or a root that is not an array gives
    /// an empty list. Entries with a blank name are skipped, and a missing args becomes empty.
    /// </summary>
    private static List<(string Name, string Args)> LoadEditorPresets()
    {
        try
        {
            var exeDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath)!;
            var filePath = Path.Combine(exeDir, "editor_presets.json");
            if (!File.Exists(filePath)) return [];
            var json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var list = new List<(string, string)>();
            foreach (var elem in doc.RootElement.EnumerateArray())
            {
                var name = elem.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                var args = elem.TryGetProperty("args", out var a) ? a.GetString() ?? "" : "";
                if (!string.IsNullOrWhiteSpace(name))
                    list.Add((name, args));
            }
            return list;
        }
        catch { return []; }
    }

    /// <summary>
    /// Each read calls the loader again; the AI page reads it when filling the provider combo and
    /// in every LoadProvider call.
    /// </summary>
    private static IReadOnlyList<AiProviderPreset> AiPresets => AiProviderPresetLoader.Load();

    /// <summary>
    /// Builds the AI page: an enable switch, the provider choice, per-provider URL, key, model and
    /// timeout, model fetching and a connection test. Each provider's values live in AiProviders,
    /// keyed by provider name.
    /// </summary>
    private TabPage BuildAiTab()
    {
        var tab = new TabPage(Lang.T("Settings.Tab.AI"));
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var tbl = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8)
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        int r = 0;

        // Created with a no-op callback; the real handler is attached near the end, after the
        // starting enabled state has been applied.
        var chkEnabled = MakeTlpCheck(Lang.T("Settings.AI.Enabled"), _settings.AiEnabled, _ => { });
        TlpAddSpan(tbl, r++, chkEnabled, new Padding(0, 4, 0, 8));

        var cmbProvider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        foreach (var p in AiPresets) cmbProvider.Items.Add(p.Name);
        // Selects the saved provider by name; if it is not among the presets, the first one is
        // selected.
        cmbProvider.SelectedItem = _settings.AiSelectedProvider;
        if (cmbProvider.SelectedIndex < 0) cmbProvider.SelectedIndex = 0;
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.AI.Provider")), cmbProvider);

        var txtUrl = new TextBox { Dock = DockStyle.Fill };
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.AI.Url")), txtUrl);

        // Shown masked, like a password field.
        var txtKey = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.AI.ApiKey")), txtKey);

        var txtModel = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems
        };
        var btnFetchModels = new Button { Text = "↻", Width = DpiScale(28), Height = DpiScale(23), Padding = Padding.Empty };
        // Fetches the model list from the provider's models endpoint into the model combo. The
        // button is disabled and shows an ellipsis while the request runs, and finally restores it
        // whatever happens.
        btnFetchModels.Click += async (_, _) =>
        {
            btnFetchModels.Enabled = false;
            var prev = btnFetchModels.Text;
            btnFetchModels.Text = "…";
            try
            {
                var cfg = CurrentCfg(cmbProvider);
                var providerName = cmbProvider.SelectedItem?.ToString() ?? "";
                bool isClaude = providerName == "Claude";
                // A trailing slash is trimmed before the path is added, so a URL ending in "/v1/"
                // gives one ending in "/v1/models". The one provider name the code checks for gets
                // "/v1/models" added instead of "/models".
                var baseUrl = txtUrl.Text.Trim().TrimEnd('/');
                var modelsUrl = isClaude ? baseUrl + "/v1/models" : baseUrl + "/models";
                using var http = new System.Net.Http.HttpClient();
                http.Timeout = TimeSpan.FromSeconds(8);
                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, modelsUrl);
                // That provider takes its key in an x-api-key header along with a version header.
                // The others get a Bearer authorization header, or none when the key is empty.
                if (isClaude)
                {
                    req.Headers.Add("x-api-key", cfg.ApiKey);
                    req.Headers.Add("anthropic-version", "2023-06-01");
                }
                else if (!string.IsNullOrEmpty(cfg.ApiKey))
                    http.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cfg.ApiKey);
                // The status code is not checked: the body is parsed as JSON whatever it holds,
                // and a non-JSON body throws into the catch below. Model ids are read from each
                // object in the root "data" array.
                var res = await http.SendAsync(req);
                var body = await res.Content.ReadAsStringAsync();
                var doc = System.Text.Json.JsonDocument.Parse(body);
                var models = new List<string>();
                if (doc.RootElement.TryGetProperty("data", out var data))
                    foreach (var item in data.EnumerateArray())
                        if (item.TryGetProperty("id", out var id))
                            models.Add(id.GetString() ?? "");
                if (models.Count > 0)
                {
                    // The models are sorted case-insensitively. The typed model text is saved
                    // before the items are cleared and put back afterwards, so refreshing the list
                    // keeps the current choice.
                    models.Sort(StringComparer.OrdinalIgnoreCase);
                    var prevModel = txtModel.Text;
                    txtModel.Items.Clear();
                    foreach (var m in models)
                        txtModel.Items.Add(m);
                    txtModel.Text = prevModel;
                }
                else
                    MessageBox.Show(Lang.T("Settings.AI.FetchModelsEmpty"),
                        Lang.T("Settings.AI.FetchModelsTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure, such as a network error, the 8-second timeout or unexpected JSON,
                // is reported with its message.
                MessageBox.Show(Lang.T("Settings.AI.FetchModelsError", ex.Message),
                    Lang.T("Settings.AI.FetchModelsTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                btnFetchModels.Text = prev;
                btnFetchModels.Enabled = true;
            }
        };
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.AI.Model")),
            MakeInputPanel(txtModel, btnFetchModels));

        // LoadProvider replaces the initial 60 with the selected provider's clamped timeout before
        // the page is shown.
        var numTimeout = new NumericUpDown { Minimum = 10, Maximum = 1800, Value = 60, Width = 80, Increment = 10 };
        var timeoutFlow = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false
        };
        timeoutFlow.Controls.Add(numTimeout);
        timeoutFlow.Controls.Add(new Label { Text = Lang.T("Settings.AI.TimeoutUnit"), AutoSize = true, Margin = new Padding(4, 4, 0, 0) });
        TlpAddRow(tbl, r++, MakeTlpLabel(Lang.T("Settings.AI.Timeout")), timeoutFlow);

        var lblStatus = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(4, 4, 0, 0) };
        var btnTest = new Button { Text = Lang.T("Settings.AI.TestConnection"), AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
        // Tests the values now in the boxes rather than the stored config: it builds a temporary
        // config and asks the backend made for the selected provider whether it is available. The
        // label then shows success, failure or the exception message.
        btnTest.Click += async (_, _) =>
        {
            btnTest.Enabled = false;
            lblStatus.Text = Lang.T("Settings.AI.Testing");
            lblStatus.ForeColor = SystemColors.GrayText;
            try
            {
                var cfg = new AiProviderConfig
                {
                    Url = txtUrl.Text.Trim(),
                    ApiKey = txtKey.Text,
                    Model = txtModel.Text.Trim(),
                    TimeoutSec = (int)numTimeout.Value
                };
                var backend = AiBackendFactory.Create(cmbProvider.SelectedItem?.ToString() ?? "Ollama", cfg);
                bool ok = await backend.IsAvailableAsync();
                lblStatus.Text = ok ? Lang.T("Settings.AI.TestOk") : Lang.T("Settings.AI.TestFail");
                lblStatus.ForeColor = ok ? Color.Green : Color.Crimson;
            }
            catch (Exception ex)
            {
                lblStatus.Text = Lang.T("Settings.AI.TestError", ex.Message);
                lblStatus.ForeColor = Color.Crimson;
            }
            finally { btnTest.Enabled = true; }
        };
        var statusFlow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        statusFlow.Controls.Add(btnTest);
        statusFlow.Controls.Add(lblStatus);
        TlpAddSpan(tbl, r++, statusFlow, new Padding(0, 8, 0, 0));

        var lblHint = new Label
        {
            Text = Lang.T("Settings.AI.OllamaHint"),
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 8, 0, 0)
        };
        TlpAddSpan(tbl, r++, lblHint);

        // Sets the stored provider to the combo's selection, so an unknown saved name is replaced
        // by the first preset, and fills the boxes. This runs before the TextChanged and
        // SelectedIndexChanged handlers are attached, so filling the boxes writes nothing back.
        LoadProvider(_settings.AiSelectedProvider = cmbProvider.SelectedItem!.ToString()!);

        // Every control here except the hint and status labels follows the enable checkbox.
        var dependents = new[] { (Control)cmbProvider, txtUrl, txtKey, txtModel, btnFetchModels, numTimeout, btnTest };
        void SetEnabled(bool enabled)
        {
            foreach (var c in dependents) c.Enabled = enabled;
        }
        SetEnabled(_settings.AiEnabled);
        chkEnabled.CheckedChanged += (_, _) => { _settings.AiEnabled = chkEnabled.Checked; SetEnabled(chkEnabled.Checked); };

        // Switching providers stores the name and reloads the boxes. SelectedItem is already the
        // new provider by then, so the TextChanged writes raised while loading go into the new
        // provider's config.
        cmbProvider.SelectedIndexChanged += (_, _) =>
        {
            var name = cmbProvider.SelectedItem?.ToString() ?? "Ollama";
            _settings.AiSelectedProvider = name;
            LoadProvider(name);
        };
        // Each field writes into the config of whichever provider is selected when the change
        // happens.
        txtUrl.TextChanged += (_, _) => CurrentCfg(cmbProvider).Url = txtUrl.Text.Trim();
        txtKey.TextChanged += (_, _) => CurrentCfg(cmbProvider).ApiKey = txtKey.Text;
        txtModel.TextChanged += (_, _) => CurrentCfg(cmbProvider).Model = txtModel.Text.Trim();
        numTimeout.ValueChanged += (_, _) => CurrentCfg(cmbProvider).TimeoutSec = (int)numTimeout.Value;

        scroll.Controls.Add(tbl);
        tab.Controls.Add(scroll);
        return tab;

        // Local function declared after the return, which C# allows. On a provider's first use it
        // creates and stores a config from the preset's URL and default model, then shows that
        // config. Preset models fill the combo only when the preset has at least one; the timeout
        // is clamped to the control's 10..1800 range.
        void LoadProvider(string name)
        {
            var preset = AiPresets.FirstOrDefault(p => p.Name == name);
            if (!_settings.AiProviders.TryGetValue(name, out var cfg))
            {
                cfg = new AiProviderConfig
                {
                    Url = preset?.Url ?? "",
                    Model = preset?.DefaultModel ?? ""
                };
                _settings.AiProviders[name] = cfg;
            }

            txtUrl.Text = cfg.Url;
            txtKey.Text = cfg.ApiKey;
            txtModel.Items.Clear();
            if (preset?.Models is [_, ..] models)
                foreach (var m in models)
                    txtModel.Items.Add(m);
            txtModel.Text = cfg.Model;
            numTimeout.Value = Math.Clamp(cfg.TimeoutSec, 10, 1800);
            lblStatus.Text = "";
            // The hint is visible for one provider name only.
            lblHint.Visible = name == "Ollama";
        }
    }

    /// <summary>
    /// Returns the stored config of the selected provider, creating an empty one if it is missing;
    /// a null selection falls back to a fixed provider name.
    /// </summary>
    private AiProviderConfig CurrentCfg(ComboBox cmbProvider)
    {
        var name = cmbProvider.SelectedItem?.ToString() ?? "Ollama";
        if (!_settings.AiProviders.ContainsKey(name))
            _settings.AiProviders[name] = new AiProviderConfig();
        return _settings.AiProviders[name];
    }

    /// <summary>
    /// Navigation item: the page title, the panel shown for it, and the key that
    /// SettingsNavIconHelper uses to find its icon.
    /// </summary>
    private sealed class SettingsPageEntry
    {
        public SettingsPageEntry(string title, Control page, string iconKey)
        {
            Title = title;
            Page = page;
            IconKey = iconKey;
        }

        public string Title { get; }

        public Control Page { get; }

        public string IconKey { get; }

        /// <summary>
        /// Gives the ListBox readable text for the item outside the owner-drawn painting.
        /// </summary>
        public override string ToString() => Title;
    }
}
