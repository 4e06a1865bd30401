/*
 * Builds a read-only, two-column reference table of actions and their key text, shown as a
 * resizable dialog with a single Close button. Section header rows are marked by setting the row
 * Tag to true, and that marker drives the bold gray styling pass and both selection handlers. Rows
 * for configurable actions read the current bindings from KeyBindingManager while the constructor
 * runs, so the table shows the bindings in effect when the dialog is opened. The Vi and less
 * sections are fixed text, and the grid and button panel are stacked in a two-row
 * TableLayoutPanel.
 */
using LargeFileViewer.Utils;
using Lang = LargeFileViewer.Utils.Lang;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Displays all keyboard shortcuts with their actual key values in a table.
/// Section header rows (Tag=true) have a gray background and bold text.
/// </summary>
internal sealed class ShortcutListDialog : Form
{
    /// <summary>
    /// Everything is built here in one pass: grid setup, columns, rows, header styling, event
    /// wiring, then layout. The styling pass must come after every row is added because it walks
    /// grid.Rows only once.
    /// </summary>
    public ShortcutListDialog()
    {
        Text            = Lang.T("ShortcutList.Title");
        // AutoScaleMode.Font scales the dialog against this font, so the two settings belong
        // together.
        Font            = SystemFonts.MessageBoxFont!;
        AutoScaleMode   = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox     = true;
        MinimizeBox     = false;
        StartPosition   = FormStartPosition.CenterParent;
        // MinimumSize bounds the whole window while ClientSize sets only the inner area, so the
        // opening size is comfortably above the minimum.
        MinimumSize     = new Size(460, 440);
        ClientSize      = new Size(500, 620);

        // Rows are neither added, deleted nor resized by the user, and AutoSizeRowsMode.None keeps
        // the fixed heights assigned below from being recalculated.
        var grid = new DataGridView
        {
            Dock                    = DockStyle.Fill,
            ReadOnly                = true,
            AllowUserToAddRows      = false,
            AllowUserToDeleteRows   = false,
            AllowUserToResizeRows   = false,
            RowHeadersVisible       = false,
            SelectionMode           = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect             = false,
            AutoSizeRowsMode        = DataGridViewAutoSizeRowsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            BackgroundColor         = SystemColors.Window,
            BorderStyle             = BorderStyle.None,
            GridColor               = SystemColors.ControlLight,
            CellBorderStyle         = DataGridViewCellBorderStyle.SingleHorizontal,
            Margin                  = Padding.Empty,
            DefaultCellStyle        =
            {
                Padding = new Padding(4, 2, 4, 2),
            },
        };
        // Row height is the larger of the font height plus 8 and a DPI-adjusted 24. For example, a
        // font 20 px high gives 28, which wins whenever Dpi(this, 24) returns less than 28.
        grid.RowTemplate.Height = Math.Max(grid.Font.Height + 8, DialogLayoutHelper.Dpi(this, 24));
        // The initializer set AutoSize, but ColumnHeadersHeight is ignored in that mode, so
        // resizing is switched off before the explicit height is set.
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = Math.Max(grid.Font.Height + 10, DialogLayoutHelper.Dpi(this, 26));

        // The two Fill columns split the width by weight, about 68 to 32. Once the key column
        // reaches its DPI-scaled 150 px minimum, it holds that width and the action column absorbs
        // any further shrinking.
        var actionCol = new DataGridViewTextBoxColumn
        {
            HeaderText   = Lang.T("ShortcutList.ColAction"),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight   = 68,
            SortMode     = DataGridViewColumnSortMode.NotSortable,
        };
        var keyCol = new DataGridViewTextBoxColumn
        {
            HeaderText   = Lang.T("ShortcutList.ColKey"),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight   = 32,
            MinimumWidth = DialogLayoutHelper.Dpi(this, 150),
            SortMode     = DataGridViewColumnSortMode.NotSortable,
        };
        // Rows.Add assigns values by position, so AddSection, AddRow and AddStaticRow all depend
        // on the action column coming first.
        grid.Columns.Add(actionCol);
        grid.Columns.Add(keyCol);

        // ── File operations ──────────────────────────────────────────
        AddSection(grid, Lang.T("ShortcutList.Section.File"));
        // Each string is an action identifier handed to KeyBindingManager for both the display
        // name and the bound key.
        AddRow(grid, "FileOpen");
        AddRow(grid, "FileOpenNewWindow");
        AddRow(grid, "Close");
        AddRow(grid, "Reload");
        AddRow(grid, "FileInfo");
        AddRow(grid, "Print");
        AddRow(grid, "PrintPreview");
        AddRow(grid, "ResetSession");
        AddRow(grid, "FileExit");

        // ── Search ────────────────────────────────────────────────────
        AddSection(grid, Lang.T("ShortcutList.Section.Search"));
        AddRow(grid, "FindDialog");
        AddRow(grid, "FindNext");
        AddRow(grid, "FindPrev");
        AddRow(grid, "RangeSearch");
        AddRow(grid, "GoToLine");
        AddRow(grid, "GoToTimestamp");
        AddRow(grid, "GoToOffset");
        AddRow(grid, "MultiFileGrep");
        AddRow(grid, "Aggregate");
        AddRow(grid, "RegexExtract");

        // ── View Toggles ──────────────────────────────────────────────
        AddSection(grid, Lang.T("ShortcutList.Section.View"));
        AddRow(grid, "ToggleHex");
        AddRow(grid, "ToggleWrap");
        AddRow(grid, "ToggleFilter");
        AddRow(grid, "NavigatorPanel");
        AddRow(grid, "FoldToggle");
        AddRow(grid, "CollapseAll");
        AddRow(grid, "ExpandAll");
        AddRow(grid, "TailMode");
        AddRow(grid, "ToggleLineNumbers");
        AddRow(grid, "ToggleHeader");
        AddRow(grid, "ToggleRuler");
        AddRow(grid, "ToggleFooter");
        AddRow(grid, "ToggleControlChars");
        AddRow(grid, "ToggleMinimap");
        AddRow(grid, "ToggleColumnView");

        // ── Tools ─────────────────────────────────────────────────────
        AddSection(grid, Lang.T("ShortcutList.Section.Tools"));
        AddRow(grid, "ToggleBookmark");
        AddRow(grid, "NextBookmark");
        AddRow(grid, "BookmarkList");
        AddRow(grid, "AddHighlight");
        AddRow(grid, "FileHighlight");
        AddRow(grid, "LongLine");
        AddRow(grid, "EncError");
        AddRow(grid, "OpenExternalEditor");
        AddRow(grid, "OpenSettings");
        AddRow(grid, "ViMode");
        AddRow(grid, "AiScript");
        AddRow(grid, "AiQuestion");
        AddRow(grid, "AiHighlight");
        AddRow(grid, "ProcessMonitor");
        AddRow(grid, "ShortcutList");

        // ── Scroll Navigation ─────────────────────────────────────────
        AddSection(grid, Lang.T("ShortcutList.Section.Scroll"));
        AddRow(grid, "ScrollUp");
        AddRow(grid, "ScrollDown");
        AddRow(grid, "PageUp");
        AddRow(grid, "PageDown");
        AddRow(grid, "GoToTop");
        AddRow(grid, "GoToBottom");

        // ── Window ────────────────────────────────────────────────────
        AddSection(grid, Lang.T("ShortcutList.Section.Window"));
        AddRow(grid, "AlwaysOnTop");
        AddRow(grid, "NavBack");
        AddRow(grid, "NavForward");
        AddRow(grid, "TileH");
        AddRow(grid, "TileV");
        AddRow(grid, "WindowList");

        // ── Vi mode shortcuts (when Vi mode is enabled) ───────────────
        AddSection(grid, Lang.T("About.Shortcut.ViSection"));
        AddStaticRow(grid, Lang.T("About.Shortcut.ViScrollUpDown"), "j / k");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViPageDown"), "Ctrl+F / Space");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViPageUp"), "Ctrl+B / b");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViHalfDown"), "Ctrl+D / d");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViHalfUp"), "Ctrl+U / u");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViGoToBottom"), "G");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViGoToTop"), "gg");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViScreenPos"), "H / M / L");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViSearchFwd"), Lang.T("About.Shortcut.ViPatternFwd"));
        AddStaticRow(grid, Lang.T("About.Shortcut.ViSearchBack"), Lang.T("About.Shortcut.ViPatternBack"));
        AddStaticRow(grid, Lang.T("About.Shortcut.ViSearchNav"), "n / N");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViGoToLine"), Lang.T("About.Shortcut.ViLineNum"));
        AddStaticRow(grid, Lang.T("About.Shortcut.ViQuit"), ":q / :q!");

        // The less section reuses several Vi label keys but pairs them with different key text.
        AddSection(grid, Lang.T("About.Shortcut.LessSection"));
        AddStaticRow(grid, Lang.T("About.Shortcut.ViScrollUpDown"), "j / k");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViPageDown"), "f / Space");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViPageUp"), "b");
        AddStaticRow(grid, Lang.T("About.Shortcut.LessHalfPage"), "d / u");
        AddStaticRow(grid, Lang.T("About.Shortcut.LessGoTopBottom"), "g / G");
        AddStaticRow(grid, Lang.T("About.Shortcut.LessGoToLine"), "Ng");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViSearchFwd"), "/ pattern");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViSearchBack"), "? pattern");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViSearchNav"), "n / N");
        AddStaticRow(grid, Lang.T("About.Shortcut.LessTailFollow"), "F");
        AddStaticRow(grid, Lang.T("About.Shortcut.ViQuit"), "q");

        // ── Header rows: bold + gray background ──────────────────────────────
        var  boldFont  = new Font(grid.DefaultCellStyle.Font ?? SystemFonts.DefaultFont, FontStyle.Bold);
        Color headerBg = SystemColors.ControlLight;
        foreach (DataGridViewRow row in grid.Rows)
        {
            // Rows added by AddRow or AddStaticRow have a null Tag, so the pattern fails and they
            // take the else branch.
            if (row.Tag is bool b && b)
            {
                row.DefaultCellStyle.BackColor         = headerBg;
                // Selection colors match the normal colors, so a header row looks unchanged even
                // if it is briefly selected.
                row.DefaultCellStyle.SelectionBackColor = headerBg;
                row.DefaultCellStyle.SelectionForeColor = SystemColors.ControlText;
                row.DefaultCellStyle.Font               = boldFont;
                // Bold text can be taller than the template allows, so header rows take the larger
                // of the bold font height plus 8 and the template height.
                row.Height = Math.Max(boldFont.Height + 8, grid.RowTemplate.Height);
                row.ReadOnly = true;
            }
            else
            {
                // Normal rows are set to the template height explicitly, so both kinds of row get
                // a defined height.
                row.Height = grid.RowTemplate.Height;
            }
        }

        // Prevent selection of header rows
        grid.SelectionChanged += (_, _) =>
        {
            // MultiSelect is off, so at most one row is checked. Deselecting a header leaves the
            // grid with no selection.
            foreach (DataGridViewRow row in grid.SelectedRows)
                if (row.Tag is bool isHeader && isHeader) row.Selected = false;
        };

        // Clicking a header row clears the selection.
        grid.CellClick += (_, e) =>
        {
            // RowIndex is -1 for clicks on the column header, so the bounds check comes before
            // indexing grid.Rows.
            if (e.RowIndex >= 0 && grid.Rows[e.RowIndex].Tag is bool b && b)
            {
                grid.ClearSelection();
            }
        };

        // Close button
        var btnClose = new Button
        {
            Text         = Lang.T("Common.Close"),
            DialogResult = DialogResult.Cancel,
        };
        // DialogResult.Cancel makes a click close the dialog when it is shown modally, with no
        // click handler needed.
        DialogLayoutHelper.ConfigureButton(this, btnClose, DialogLayoutHelper.StandardButtonWidth);

        // RightToLeft flow pins the lone button to the right edge of the panel.
        var btnPanel = new FlowLayoutPanel
        {
            Dock           = DockStyle.Fill,
            AutoSize       = true,
            AutoSizeMode   = AutoSizeMode.GrowAndShrink,
            FlowDirection  = FlowDirection.RightToLeft,
            WrapContents   = false,
            Padding        = new Padding(8, 6, 2, 2),
            Margin         = Padding.Empty,
        };
        btnPanel.Controls.Add(btnClose);

        // Row 0 takes 100 percent of the leftover height for the grid, and row 1 autosizes to fit
        // the button panel.
        var listTable = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            ColumnCount = 1,
            RowCount    = 2,
            Padding     = new Padding(8),
        };
        listTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        listTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        listTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        listTable.Controls.Add(grid, 0, 0);
        listTable.Controls.Add(btnPanel, 0, 1);

        Controls.Add(listTable);
        // Setting the same button as both Accept and Cancel lets Enter and Esc each close the
        // dialog.
        AcceptButton = btnClose;
        CancelButton = btnClose;
    }

    /// <summary>
    /// Adds a section-header row: Action = title, Key = "". Tag=true marks it
    /// as a header (rendered with gray background and bold text).
    /// </summary>
    private static void AddSection(DataGridView grid, string title)
    {
        // Rows.Add returns the new row's index, which is used to set the Tag that the styling pass
        // and both selection handlers check. The key cell is left empty.
        int idx = grid.Rows.Add(title, "");
        grid.Rows[idx].Tag = true;
    }

    /// <summary>Adds a row with the current key binding values.</summary>
    private static void AddRow(DataGridView grid, string action)
    {
        // A Keys.None binding shows the localized unassigned text instead of a key string.
        // Otherwise KeyToString formats the bound key.
        string actionName = KeyBindingManager.GetActionName(action);
        Keys   key        = KeyBindingManager.GetKey(action);
        string keyText    = key == Keys.None ? Lang.T("ShortcutList.Unassigned") : KeyBindingManager.KeyToString(key);
        grid.Rows.Add(actionName, keyText);
    }

    /// <summary>Adds a row with static text (for Vi/Less mode reference).</summary>
    private static void AddStaticRow(DataGridView grid, string actionText, string keyText)
    {
        // Rows added here get no Tag, so they are styled and selected like ordinary rows.
        grid.Rows.Add(actionText, keyText);
    }
}
