/*
 * Shows a borderless, topmost command palette that filters a list of command entries as the user
 * types and runs the chosen entry's action. Each keystroke in the search box rebuilds the list
 * view from the filter result. The rebuilt list is kept in `_filtered`, whose indices line up
 * one-to-one with the list view rows, and `ExecuteSelected` relies on that match. The static
 * helpers turn a menu strip's enabled leaf items into entries: each entry's path joins the menu
 * captions, and its action clicks the menu item.
 */
using LargeFileViewer.Dialogs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LargeFileViewer.Dialogs;

public sealed class CommandPaletteForm : Form
{
    private readonly TextBox _searchBox;
    private readonly ListView _listView;
    private readonly Label _hintLabel;
    private readonly Panel _searchPanel;
    private readonly Panel _separatorTop;
    private readonly Panel _separatorBottom;

    /// <summary>
    /// Rebuilt by every Filter call, always in the same order as the list view items, so a selected
    /// row index is also an index into this list.
    /// </summary>
    private List<CommandEntry> _filtered = new();
    private readonly IReadOnlyList<CommandEntry> _allCommands;

    private Models.ViewerTheme? _theme;

    public CommandPaletteForm(IReadOnlyList<CommandEntry> commands, Models.ViewerTheme? theme = null)
    {
        _allCommands = commands;
        _theme = theme;

        Text = Utils.Lang.T("CommandPalette.Title");
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);

        // 検索ボックス
        _searchBox = new TextBox
        {
            Dock = DockStyle.Top,
            Font = new Font("Yu Gothic UI", 13F),
            BorderStyle = BorderStyle.None,
            PlaceholderText = Utils.Lang.T("CommandPalette.Placeholder")
        };
        _searchBox.TextChanged += (_, _) => Filter(_searchBox.Text);
        _searchBox.KeyDown += SearchBoxKeyDown;

        // ヒントラベル
        _hintLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 22,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.Gray,
            Font = SystemFonts.SmallCaptionFont,
            Padding = new Padding(6, 0, 0, 0),
            Text = Utils.Lang.T("CommandPalette.Hint")
        };

        // コマンドリスト
        _listView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.None,
            HideSelection = false,
            MultiSelect = false,
            OwnerDraw = false,
            Font = new Font("Yu Gothic UI", 10F)
        };
        // Both columns start one pixel wide, and ResizeColumns gives them their real widths once
        // the list has a client size.
        _listView.Columns.Add("cmd", 1);
        _listView.Columns.Add("shortcut", 1);
        _listView.ClientSizeChanged += (_, _) => ResizeColumns();
        _listView.DoubleClick += (_, _) => ExecuteSelected();
        _listView.KeyDown += ListKeyDown;

        // セパレーター
        _separatorTop = new Panel { Dock = DockStyle.Top, Height = 1 };
        _separatorBottom = new Panel { Dock = DockStyle.Bottom, Height = 1 };

        // レイアウト用パネル（検索ボックス）
        _searchPanel = new Panel { Dock = DockStyle.Top, Padding = new Padding(8, 6, 8, 6) };
        _searchPanel.Controls.Add(_searchBox);
        // The extra 12 pixels cover the panel's top and bottom padding of 6 each, so the text box
        // is not clipped.
        _searchPanel.Height = _searchBox.PreferredHeight + 12;

        // Z順: 後から追加したコントロールが手前
        Controls.Add(_listView);       // Fill（リスト）- 検索パネルの下に表示
        Controls.Add(_separatorBottom);
        Controls.Add(_hintLabel);
        Controls.Add(_separatorTop);
        Controls.Add(_searchPanel);    // Top（検索パネル）- 最前面

        Load += OnLoad;
        Shown += (_, _) =>
        {
            _searchBox.Focus();
            _searchBox.SelectAll();
        };

        // With KeyPreview on, the form's handler sees Escape even when the list or the search box
        // has focus.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); }
        };

        // 初期フィルター（全件表示）
        Filter("");
    }

    private void OnLoad(object? sender, EventArgs e)
    {
        // 親フォームの上部中央に配置
        var owner = Owner;
        // The width is at most 700 and at least 400. With an owner whose client width is 500,
        // Min(700, 460) gives 460, and Max(460, 400) keeps 460.
        int width = owner is not null ? Math.Min(700, owner.ClientSize.Width - 40) : 700;
        width = Math.Max(width, 400);
        const int height = 400;

        if (owner is not null)
        {
            var screen = Screen.FromControl(owner);
            // The palette is centred horizontally and placed a tenth of the way down the owner.
            // For example, an owner at X=100 that is 1000 wide gives x = 100 + (1000 − 460) / 2 =
            // 370.
            int x = owner.Location.X + (owner.Width - width) / 2;
            int y = owner.Location.Y + (int)(owner.Height * 0.1);
            // Clamping keeps the palette inside the owner's screen working area. Without an owner,
            // the location is left unchanged.
            x = Math.Clamp(x, screen.WorkingArea.Left, screen.WorkingArea.Right - width);
            y = Math.Clamp(y, screen.WorkingArea.Top, screen.WorkingArea.Bottom - height);
            Location = new Point(x, y);
        }

        Size = new Size(width, height);

        // テーマ適用（後から ApplyTheme で上書き可能）
        ApplyTheme(_theme);

        // カラム幅を再計算（テーマ適用後）
        ResizeColumns();
    }

    /// <summary>
    /// Can be called again after loading to recolour the palette. A null theme falls back to the
    /// system colours.
    /// </summary>
    public void ApplyTheme(Models.ViewerTheme? theme)
    {
        _theme = theme;
        var bg = theme?.Background ?? SystemColors.Window;
        var fg = theme?.Foreground ?? SystemColors.WindowText;
        var hfBg = theme?.HeaderFooterBg ?? SystemColors.Control;
        var hfFg = theme?.HeaderFooterFg ?? SystemColors.ControlText;
        // セパレーター用: 背景より少し明るい/暗い色
        var sep = Blend(bg, hfBg, 0.5f);

        BackColor = bg;
        ForeColor = fg;

        _searchPanel.BackColor = hfBg;
        _searchBox.BackColor = hfBg;
        _searchBox.ForeColor = fg;

        _listView.BackColor = bg;
        _listView.ForeColor = fg;

        _hintLabel.BackColor = hfBg;
        _hintLabel.ForeColor = hfFg;

        _separatorTop.BackColor = sep;
        _separatorBottom.BackColor = sep;
    }

    /// <summary>
    /// Linear interpolation per channel; the result is always opaque. With t = 0.5, the colours
    /// (30,30,30) and (50,50,50) give (40,40,40).
    /// </summary>
    private static Color Blend(Color a, Color b, float t) =>
        Color.FromArgb(
            (int)(a.R + (b.R - a.R) * t),
            (int)(a.G + (b.G - a.G) * t),
            (int)(a.B + (b.B - a.B) * t));

    private void Filter(string query)
    {
        // An empty or whitespace-only query lists every command, copied in its original order.
        _filtered = string.IsNullOrWhiteSpace(query)
            ? [.. _allCommands]
            : FuzzyFilter(_allCommands, query);

        _listView.BeginUpdate();
        _listView.Items.Clear();
        foreach (var cmd in _filtered)
        {
            var item = new ListViewItem(cmd.Path);
            item.SubItems.Add(cmd.Shortcut);
            _listView.Items.Add(item);
        }
        // The first row is preselected so that Enter works right away without any arrow key.
        if (_listView.Items.Count > 0)
            _listView.Items[0].Selected = true;
        _listView.EndUpdate();

        _hintLabel.Text = $"{Utils.Lang.T("CommandPalette.Hint")}  ({_filtered.Count})";
    }

    private static List<CommandEntry> FuzzyFilter(IReadOnlyList<CommandEntry> commands, string query)
    {
        // Splits on both the ASCII space and the ideographic space. Every token must appear
        // somewhere in the path or in the shortcut, ignoring case, but the order of the tokens
        // does not matter. For example, "op fi" matches the path "File  >  Open".
        var tokens = query.Split(new[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new List<CommandEntry>();
        foreach (var cmd in commands)
        {
            bool match = tokens.All(t =>
                cmd.Path.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                cmd.Shortcut.Contains(t, StringComparison.OrdinalIgnoreCase));
            if (match) result.Add(cmd);
        }
        return result;
    }

    private void SearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Down:
                MoveSelection(+1);
                e.Handled = true;
                break;
            case Keys.Up:
                MoveSelection(-1);
                e.Handled = true;
                break;
            case Keys.Enter:
                ExecuteSelected();
                e.Handled = true;
                break;
            case Keys.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    private void ListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter) { ExecuteSelected(); e.Handled = true; }
        else if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
    }

    private void MoveSelection(int delta)
    {
        int count = _listView.Items.Count;
        if (count == 0) return;
        // With nothing selected, current is −1, so Down selects row 0 and Up is clamped to row 0.
        // At either end of the list the selection stays put rather than wrapping around.
        int current = _listView.SelectedIndices.Count > 0 ? _listView.SelectedIndices[0] : -1;
        int next = Math.Clamp(current + delta, 0, count - 1);
        _listView.Items[next].Selected = true;
        _listView.Items[next].EnsureVisible();
    }

    private void ExecuteSelected()
    {
        int idx = _listView.SelectedIndices.Count > 0 ? _listView.SelectedIndices[0] : -1;
        // The bounds check keeps a stale or missing selection from indexing past the filtered
        // list.
        if (idx < 0 || idx >= _filtered.Count) return;
        var cmd = _filtered[idx];
        // The palette closes before the action runs, so anything the command opens appears without
        // the palette on top.
        Close();
        cmd.Execute?.Invoke();
    }

    private void ResizeColumns()
    {
        int width = _listView.ClientSize.Width;
        if (width <= 0) return;
        // The command column gets 72% of the width and the shortcut column the rest. For example,
        // 500 pixels gives 360 and 140.
        _listView.Columns[0].Width = (int)(width * 0.72);
        _listView.Columns[1].Width = width - _listView.Columns[0].Width;
    }

    // ── 静的ユーティリティ ────────────────────────────────────────────

    public static List<CommandEntry> CollectFromMenuStrip(MenuStrip menu)
    {
        var result = new List<CommandEntry>();
        foreach (ToolStripMenuItem top in menu.Items.OfType<ToolStripMenuItem>())
            CollectRecursive(top, StripAccelerator(top.Text ?? ""), result);
        return result;
    }

    private static void CollectRecursive(
        ToolStripMenuItem item, string path, List<CommandEntry> result)
    {
        // An item that is not available is skipped together with its entire submenu.
        if (!item.Available) return;

        // Only leaf items become entries. Items with submenus only add to the path, and disabled
        // leaves are left out.
        if (item.DropDownItems.Count == 0)
        {
            if (item.Enabled)
            {
                // The shortcut text prefers the item's display string, then falls back to the
                // formatted shortcut keys, and is empty when there are none.
                result.Add(new CommandEntry
                {
                    Path = path,
                    Shortcut = !string.IsNullOrWhiteSpace(item.ShortcutKeyDisplayString)
                                   ? item.ShortcutKeyDisplayString
                                   : item.ShortcutKeys == Keys.None ? "" : Utils.KeyBindingManager.KeyToString(item.ShortcutKeys),
                    Execute = () => { if (item.Enabled) item.PerformClick(); }
                });
            }
        }
        else
        {
            // OfType skips separators and other non-menu-item children.
            foreach (ToolStripMenuItem child in item.DropDownItems.OfType<ToolStripMenuItem>())
                CollectRecursive(child, path + "  >  " + StripAccelerator(child.Text ?? ""), result);
        }
    }

    private static string StripAccelerator(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // & = メニュー用アクセラレーターは除去、&& = 文字通りの & に変換
        return System.Text.RegularExpressions.Regex.Replace(text, @"&(.)", "$1")
                   .TrimEnd('.', ' ');
    }
}
