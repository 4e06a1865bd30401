/*
 * A modal editor for one file's highlight rules. The constructor copies the incoming list, shows
 * each rule as a grid row with a keyword, regex and case flags and two hex colour cells, and wires
 * grid events to SyncRules. SyncRules rebuilds the private list from the grid when a cell changes,
 * a row is removed, a colour is picked or OK is clicked, so Result follows the grid rather than
 * the caller's list. Cancel does not undo edits that were already synced into Result.
 */
namespace LargeFileViewer.Dialogs;

public sealed class FileHighlightDialog : Form
{
    /// <summary>
    /// Owned working copy. SyncRules clears and refills it in place, so Result keeps returning the
    /// same list instance.
    /// </summary>
    private readonly List<Models.SavedHighlightRule> _rules;

    /// <summary>
    /// Returns the live list, not a copy, so it shows edits made while the dialog is open.
    /// </summary>
    public List<Models.SavedHighlightRule> Result => _rules;

    public FileHighlightDialog(string fileName, List<Models.SavedHighlightRule> rules)
    {
        // Copying keeps SyncRules from clearing the caller's list. The rule objects stay shared
        // until the first sync replaces them with new ones.
        _rules       = [.. rules];
        AutoScaleMode       = AutoScaleMode.Font;
        // With Font scaling, the fixed pixel sizes below are treated as designed for a 7x15 font
        // and are scaled when the system font differs.
        AutoScaleDimensions = new SizeF(7f, 15f);
        Text          = Utils.Lang.T("FileHighlight.Title", fileName);
        Size          = new Size(680, 460);
        MinimumSize   = new Size(500, 300);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;

        // ── DataGridView ──────────────────────────────────
        var grid = new DataGridView
        {
            Dock  = DockStyle.Fill,
            AllowUserToAddRows    = true,
            AllowUserToDeleteRows = true,
            AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.None,
            AutoSizeRowsMode      = DataGridViewAutoSizeRowsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight   = Dpi(50),
            RowHeadersWidth       = Dpi(28),
            BackgroundColor       = SystemColors.Window,
            BorderStyle           = BorderStyle.Fixed3D
        };
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // Row height is the larger of font height plus 8 and 28 scaled pixels. At 96 DPI with a
        // 15-pixel font, that is max(23, 28) = 28.
        grid.RowTemplate.Height = Math.Max(Font.Height + Dpi(8), Dpi(28));

        // 컬럼 정의
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText  = Utils.Lang.T("Settings.Highlight.ColKeyword"),
            Name        = "Keyword",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight  = 100,
            MinimumWidth = Dpi(180),
        });
        // Checkbox cells hold bool values. SyncRules treats anything other than boxed true,
        // including null in a freshly typed row, as false.
        grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText  = Utils.Lang.T("Settings.Highlight.ColIsRegex"),
            Name        = "IsRegex",
            Width       = Dpi(58),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText  = Utils.Lang.T("Settings.Highlight.ColMatchCase"),
            Name        = "MatchCase",
            Width       = Dpi(86),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        // Colour cells hold plain text. The formatting and double-click handlers only act on
        // values starting with '#', the "#RRGGBB" form that the picker writes.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText  = Utils.Lang.T("Settings.Highlight.ColForeColor"),
            Name        = "ForeColor",
            Width       = Dpi(110),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText  = Utils.Lang.T("Settings.Highlight.ColBackColor"),
            Name        = "BackColor",
            Width       = Dpi(110),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });

        // 행 채우기
        foreach (var r in _rules)
            grid.Rows.Add(r.Keyword, r.IsRegex, r.MatchCase, r.ForeColor, r.BackColor);

        // 선택 색상 = 일반 색상 (선택해도 배경색 유지)
        grid.DefaultCellStyle.SelectionBackColor = grid.DefaultCellStyle.BackColor;
        // Plain cells look the same when selected. The colour cells set their own selection
        // colours again in CellFormatting.
        grid.DefaultCellStyle.SelectionForeColor = grid.DefaultCellStyle.ForeColor;

        // 색상 Cell 배경 = 값 색상, 글자 = 밝기 기반 대비
        grid.CellFormatting += (_, e) =>
        {
            // Header cells are formatted with RowIndex -1 and are skipped.
            if (e.RowIndex < 0) return;
            var colName = grid.Columns[e.ColumnIndex].Name;
            if (colName == "ForeColor" || colName == "BackColor")
            {
                // Null values, or text without a leading '#' such as "Red", keep the default
                // style.
                if (e.Value is string hex && hex.StartsWith('#'))
                {
                    try
                    {
                        // FromHtml throws on malformed hex such as "#GG0000". The empty catch
                        // leaves the cell's default colours in that case.
                        Color bg = ColorTranslator.FromHtml(hex);
                        // GetBrightness is HSL lightness from 0 to 1. For #FFFF00 it is exactly
                        // 0.5, which is not above 0.5, so the text is white. For #FFFFFF it is 1,
                        // so the text is black.
                        Color fg = bg.GetBrightness() > 0.5f ? Color.Black : Color.White;
                        if (e.CellStyle != null)
                        {
                            e.CellStyle.BackColor = bg;
                            e.CellStyle.ForeColor = fg;
                            // Without these, the grid-wide selection colours set above would hide
                            // the value colour while the cell is selected.
                            e.CellStyle.SelectionBackColor = bg;
                            e.CellStyle.SelectionForeColor = fg;
                        }
                    }
                    catch { }
                }
            }
        };

        // 색상 셀 더블클릭 → ColorDialog
        grid.CellDoubleClick += (_, e) =>
        {
            // Double-clicks on a header carry RowIndex -1 and are ignored.
            if (e.RowIndex < 0) return;
            var colName = grid.Columns[e.ColumnIndex].Name;
            if (colName != "ForeColor" && colName != "BackColor") return;

            var cell = grid.Rows[e.RowIndex].Cells[colName];
            string current = cell.Value?.ToString() ?? "";
            using var dlg = new ColorDialog { FullOpen = true };
            // Preselects the current colour. A value that cannot be parsed leaves the picker at
            // its default.
            try { if (current.StartsWith('#')) dlg.Color = ColorTranslator.FromHtml(current); } catch { }
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Commits any cell edit in progress before the new value is written.
                grid.EndEdit();
                var newCell = grid.Rows[e.RowIndex].Cells[colName];
                // Writes uppercase "#RRGGBB" and drops alpha. For example, R=255, G=128, B=0 gives
                // "#FF8000".
                newCell.Value = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
                grid.InvalidateRow(e.RowIndex);
                // Invalidating and then updating repaints the row right away, so CellFormatting
                // recolours the cell.
                grid.Update();
                // Syncs explicitly, so Result holds the picked colour without relying on
                // CellValueChanged.
                SyncRules(grid);
            }
        };

        // 셀 값 변경/행 삭제 → Result 즉시 갱신
        grid.CellValueChanged += (_, _) => SyncRules(grid);
        // Removing rows raises RowsRemoved rather than CellValueChanged, so this handler is what
        // keeps Result current after deletions.
        // Mono removes the grid's new row when it is bound and every row when it is disposed; a
        // user's removal always leaves the new row in the removed row's place.
        grid.RowsRemoved      += (_, e) => { if (e.RowIndex < grid.Rows.Count) SyncRules(grid); };

        // ── 하단 버튼 ──────────────────────────────────────
        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = Dpi(52) };

        // In a modal dialog, a button's DialogResult closes the form with that result after its
        // Click handlers run.
        var okBtn = new Button
        {
            Text       = Utils.Lang.T("Common.OK"),
            DialogResult = DialogResult.OK
        };
        var cancelBtn = new Button
        {
            Text       = Utils.Lang.T("Common.Cancel"),
            DialogResult = DialogResult.Cancel
        };

        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize      = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents  = false,
            Padding       = new Padding(0, Dpi(8), Dpi(8), Dpi(8)),
        };

        Utils.DialogLayoutHelper.ConfigureButton(this, okBtn, Utils.DialogLayoutHelper.StandardButtonWidth);
        // Mono's grid raises CellValueChanged while a typed row is still the new row, so OK syncs again.
        okBtn.Click += (_, _) => SyncRules(grid);
        Utils.DialogLayoutHelper.ConfigureButton(this, cancelBtn, Utils.DialogLayoutHelper.StandardButtonWidth);

        // Right-to-left flow places the first-added Cancel at the far right, with OK to its left.
        buttonRow.Controls.Add(cancelBtn);
        buttonRow.Controls.Add(okBtn);

        var deleteBtn = new Button { Text = Utils.Lang.T("Common.DeleteRow") };
        Utils.DialogLayoutHelper.ConfigureButton(this, deleteBtn, Utils.DialogLayoutHelper.SideButtonWidth);
        deleteBtn.Click += (_, _) =>
        {
            var row = grid.CurrentRow;
            // The new-row placeholder cannot be removed. A real removal raises RowsRemoved, which
            // syncs Result.
            if (row != null && !row.IsNewRow) grid.Rows.Remove(row);
        };

        var leftRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            AutoSize      = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents  = false,
            Padding       = new Padding(Dpi(8), Dpi(8), 0, Dpi(8)),
        };
        leftRow.Controls.Add(deleteBtn);

        btnPanel.Controls.Add(buttonRow);
        btnPanel.Controls.Add(leftRow);

        // Docking is applied to the last-added control first. So the bottom panel takes its
        // height, and the Fill grid gets the rest.
        Controls.Add(grid);
        Controls.Add(btnPanel);
        // Enter acts as OK and runs its sync handler. Escape acts as Cancel.
        AcceptButton = okBtn;
        CancelButton = cancelBtn;
    }

    /// <summary>
    /// Rebuilds the whole list in grid order instead of tracking single edits. Rows with a blank
    /// keyword are dropped even if they have colours set. Null colour cells fall back to "#000000"
    /// for the text and "#FFFF00" for the background.
    /// </summary>
    private void SyncRules(DataGridView grid)
    {
        _rules.Clear();
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            string kw = row.Cells["Keyword"].Value?.ToString() ?? "";
            if (string.IsNullOrEmpty(kw)) continue;
            _rules.Add(new Models.SavedHighlightRule
            {
                Keyword   = kw,
                IsRegex   = row.Cells["IsRegex"].Value  is true,
                MatchCase = row.Cells["MatchCase"].Value is true,
                ForeColor = row.Cells["ForeColor"].Value?.ToString() ?? "#000000",
                BackColor = row.Cells["BackColor"].Value?.ToString() ?? "#FFFF00",
            });
        }
    }

    /// <summary>
    /// Scales a 96-DPI pixel count to the form's current DPI. At 144 DPI, Dpi(28) = 42. At 120 DPI,
    /// Dpi(58) = 72.5, which Math.Round's default to-even rounding makes 72.
    /// </summary>
    private int Dpi(int px) => (int)Math.Round(px * (this.DeviceDpi / 96f));

}
