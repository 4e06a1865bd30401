/*
 * A dialog that lists the macro_*.js files in one folder, shows the selected macro's code in an
 * editable text box, and lets the user run, rename, delete or save it. RefreshList reads every
 * matching file into _macros and fills the ListView in the same order. It then selects an item,
 * and UpdatePreview copies that item's code into the text box. UpdatePreview also records
 * _loadedPath and _loadedName, which later saves write to. _dirty marks user edits; changing the
 * selection, renaming or closing first offers to save them. Files are written to a temporary file
 * and then moved over the target.
 */
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>マクロ管理ダイアログ。一覧／プレビュー編集／実行・名前変更・削除 を行います。</summary>
public sealed class MacroManagerDialog : Form
{
    /// <summary>
    /// Kept in the same order as _list.Items, so a ListView index is used directly as an index into
    /// this list. RefreshList rebuilds both together.
    /// </summary>
    private readonly List<MacroItem> _macros = [];
    private readonly ScriptEngine _scriptEngine;
    /// <summary>
    /// Scanned by RefreshList. If the folder does not exist, the list is simply empty.
    /// </summary>
    private readonly string _macroFolder;

    private readonly ListView _list;
    private readonly TextBox _preview;
    private readonly Button _btnRun;
    private readonly Button _btnRename;
    private readonly Button _btnDelete;
    private readonly Button _btnSave;
    private readonly Label _emptyLabel;

    /// <summary>プレビュー編集欄に未保存の変更があるかどうか。</summary>
    private bool _dirty;
    /// <summary>プログラムからプレビュー欄を書き換えている間、TextChanged を抑止するフラグ。</summary>
    private bool _suppressTextChanged;
    /// <summary>現在プレビューに表示しているマクロのファイルパス。</summary>
    private string _loadedPath = "";
    /// <summary>現在プレビューに表示しているマクロの表示名。</summary>
    private string _loadedName = "";

    public MacroManagerDialog(ScriptEngine scriptEngine, string macroFolder)
    {
        _scriptEngine = scriptEngine;
        _macroFolder = macroFolder;

        Text = Lang.T("Macro.Manager.Title");
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        MinimizeBox = false;

        Load += (_, _) =>
        {
            // Scale relative to 96 DPI. At 144 DPI the scale is 1.5, giving at least 1050x720 and
            // a minimum size of 750x480. The window is only enlarged, never shrunk.
            float dpiScale = this.DeviceDpi / 96f;
            int baseWidth = (int)(700 * dpiScale);
            int baseHeight = (int)(480 * dpiScale);
            if (Width < baseWidth) Width = baseWidth;
            if (Height < baseHeight) Height = baseHeight;
            MinimumSize = new Size((int)(500 * dpiScale), (int)(320 * dpiScale));
        };

        _list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            GridLines = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Width = 220,
            Dock = DockStyle.None // 左ペイン内で配置
        };
        // A width of -2 sizes the column to its header; for the last or only column, the ListView
        // stretches it across the remaining width.
        _list.Columns.Add(Lang.T("Macro.Manager.ColName"), -2, HorizontalAlignment.Left);
        _list.SelectedIndexChanged += (_, _) =>
        {
            // This must run before UpdatePreview, because UpdatePreview overwrites the text box
            // and clears _dirty. At this point _loadedPath still names the macro that was showing
            // before.
            ConfirmDiscardOrSave();
            UpdatePreview();
            UpdateButtons();
        };
        _list.DoubleClick += (_, _) => DoRun();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
                DoRun();
            else if (e.KeyCode == Keys.Delete)
                DoDelete();
        };

        _emptyLabel = new Label
        {
            Text = Lang.T("Macro.Manager.Empty"),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = SystemColors.GrayText,
            Visible = false
        };

        // The label and the list share the panel. RefreshList shows exactly one of them, depending
        // on whether any macros were found.
        var leftPanel = new Panel { Dock = DockStyle.Left, Width = 220 };
        leftPanel.Controls.Add(_emptyLabel);
        leftPanel.Controls.Add(_list);
        _list.Dock = DockStyle.Fill;

        _preview = new TextBox
        {
            Multiline = true,
            ReadOnly = false,
            AcceptsTab = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9.5f),
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.FromArgb(220, 220, 220)
        };
        // Programmatic loads set _suppressTextChanged so that only user typing marks the macro as
        // edited.
        _preview.TextChanged += (_, _) =>
        {
            if (_suppressTextChanged)
                return;
            _dirty = true;
            UpdateButtons();
        };

        var splitter = new Splitter { Dock = DockStyle.Left, Width = 4 };

        _btnRun = new Button { Text = Lang.T("Macro.Manager.Run"), AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
        _btnRename = new Button { Text = Lang.T("Macro.Manager.Rename"), AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
        _btnDelete = new Button { Text = Lang.T("Macro.Manager.Delete"), AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
        _btnSave = new Button { Text = Lang.T("Macro.Manager.Save"), AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
        var btnClose = new Button { Text = Lang.T("Common.Close"), AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
        btnClose.Click += (_, _) => Close();

        _btnRun.Click += (_, _) => DoRun();
        _btnRename.Click += (_, _) => DoRename();
        _btnDelete.Click += (_, _) => DoDelete();
        _btnSave.Click += (_, _) => SaveEditedMacro(refreshList: true);

        var bottomPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(4)
        };
        // The flow runs right to left, so Close sits at the far right, followed by Delete, Rename,
        // Save and Run toward the left.
        bottomPanel.Controls.AddRange(new Control[]
        {
            btnClose, _btnDelete, _btnRename, _btnSave, _btnRun
        });

        // WinForms docks controls from the last added to the first. The bottom panel takes the
        // bottom edge, the left panel the left edge, the splitter sits to its right, and the
        // preview fills the rest. Reordering these calls changes the layout.
        Controls.Add(_preview);
        Controls.Add(splitter);
        Controls.Add(leftPanel);
        Controls.Add(bottomPanel);

        // Pressing Esc clicks Close, which goes through the unsaved-changes check in FormClosing.
        CancelButton = btnClose;

        // Cancel keeps the dialog open. Yes also keeps it open if the save fails. No closes the
        // dialog and discards the edits.
        FormClosing += (_, e) =>
        {
            if (!_dirty) return;
            var r = AskSaveChanges(MessageBoxButtons.YesNoCancel);
            if (r == DialogResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            if (r == DialogResult.Yes && !SaveEditedMacro(refreshList: true))
                e.Cancel = true;
        };

        RefreshList();
    }

    /// <summary>マクロ一覧を再読み込みし、指定があればその項目を選択します。</summary>
    public void RefreshList(string? selectFilePath = null)
    {
        _macros.Clear();
        if (Directory.Exists(_macroFolder))
        {
            // Sorted newest first by last write time, so a macro that was just saved moves to the
            // top of the list.
            foreach (var file in Directory.GetFiles(_macroFolder, "macro_*.js")
                .OrderBy(p => File.GetLastWriteTime(p))
                .Reverse())
            {
                // Files that cannot be read are skipped rather than stopping the scan.
                try
                {
                    string code = File.ReadAllText(file, System.Text.Encoding.UTF8);
                    string fallback = Path.GetFileNameWithoutExtension(file);
                    string name = ParseName(code, fallback);
                    _macros.Add(new MacroItem { FilePath = file, Name = name, Code = code });
                }
                catch { /* 読めないファイルはスキップ */ }
            }
        }

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var m in _macros)
            _list.Items.Add(new ListViewItem(m.Name) { ToolTipText = m.FilePath });
        _list.EndUpdate();

        bool empty = _macros.Count == 0;
        _list.Visible = !empty;
        _emptyLabel.Visible = empty;

        if (_list.Items.Count > 0)
        {
            int index = 0;
            // Paths are compared case-insensitively. If the path is not found, for example after a
            // delete, the first item is selected.
            if (selectFilePath != null)
            {
                int found = _macros.FindIndex(m => string.Equals(m.FilePath, selectFilePath, StringComparison.OrdinalIgnoreCase));
                if (found >= 0) index = found;
            }
            // Selecting an item raises SelectedIndexChanged, which runs the save check and loads
            // the preview.
            _list.Items[index].Selected = true;
        }

        UpdateButtons();
        // This is called again so that an empty list also clears the preview and makes it
        // read-only, since no selection event fires when there is nothing to select.
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        int idx = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;
        string code = (idx >= 0 && idx < _macros.Count) ? _macros[idx].Code : "";
        // The flag is reset in finally, so an exception while setting Text cannot leave change
        // tracking switched off.
        _suppressTextChanged = true;
        try
        {
            _preview.Text = code;
        }
        finally
        {
            _suppressTextChanged = false;
        }

        _loadedPath = (idx >= 0 && idx < _macros.Count) ? _macros[idx].FilePath : "";
        _loadedName = (idx >= 0 && idx < _macros.Count) ? _macros[idx].Name : "";
        _dirty = false;
        // With nothing selected there is no file to save to, so typing is blocked.
        _preview.ReadOnly = idx < 0;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        bool hasSelection = _list.SelectedIndices.Count > 0;
        _btnRun.Enabled = hasSelection;
        _btnRename.Enabled = hasSelection;
        _btnDelete.Enabled = hasSelection;
        _btnSave.Enabled = hasSelection && _dirty;
    }

    /// <summary>選択変更などで現在表示中のマクロを離れようとした時、未保存変更があれば保存するか確認します。</summary>
    private void ConfirmDiscardOrSave()
    {
        // Nothing to ask when there are no edits or no file is loaded.
        if (!_dirty || _loadedPath.Length == 0)
            return;
        // The file was removed outside the dialog, so the edits are dropped without a prompt.
        if (!File.Exists(_loadedPath))
        {
            _dirty = false;
            return;
        }
        // Only Yes and No are offered. No drops the edits. The list is not refreshed here because
        // the caller is mid selection change and reloads the preview itself.
        var r = AskSaveChanges(MessageBoxButtons.YesNo);
        if (r == DialogResult.Yes)
            SaveEditedMacro(refreshList: false);
        _dirty = false;
    }

    private DialogResult AskSaveChanges(MessageBoxButtons buttons = MessageBoxButtons.YesNoCancel)
    {
        // The macro's display name is passed into the localized message.
        return MessageBox.Show(this,
            Lang.T("Macro.Manager.UnsavedConfirm", _loadedName),
            Lang.T("Macro.Manager.UnsavedTitle"),
            buttons,
            MessageBoxIcon.Question);
    }

    /// <summary>プレビュー欄の編集内容を現在表示中のマクロファイルへ保存します。全角文字は UTF-8 で書き込みます。</summary>
    private bool SaveEditedMacro(bool refreshList = true)
    {
        if (_loadedPath.Length == 0)
            return false;
        // The file has disappeared. The user is warned and the edits are dropped, and returning
        // false stops FormClosing and DoRename from going ahead.
        if (!File.Exists(_loadedPath))
        {
            MessageBox.Show(this,
                Lang.T("Macro.Manager.Empty"),
                Lang.T("Common.Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            _dirty = false;
            return false;
        }

        try
        {
            string text = _preview.Text;
            WriteAllTextAtomic(_loadedPath, text);
            // The cached item is replaced, since its properties are init-only, so the preview can
            // be reloaded without a refresh. Name is kept as is; only RefreshList re-reads the
            // @name header.
            int savedIndex = _macros.FindIndex(m => string.Equals(m.FilePath, _loadedPath, StringComparison.OrdinalIgnoreCase));
            if (savedIndex >= 0)
                _macros[savedIndex] = new MacroItem { FilePath = _macros[savedIndex].FilePath, Name = _macros[savedIndex].Name, Code = text };
            _dirty = false;
            // Refreshing re-sorts the list by write time, and passing the path reselects the saved
            // macro at its new position.
            if (refreshList)
                RefreshList(_loadedPath);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    private void DoRun()
    {
        int idx = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;
        if (idx < 0 || idx >= _macros.Count) return;
        string path = _macros[idx].FilePath;
        // Close raises FormClosing, which can be cancelled. If the form is still visible
        // afterward, the macro is not run.
        Close();
        if (Visible)
            return;
        _scriptEngine.RunAsync(path);
    }

    private void DoRename()
    {
        int idx = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;
        if (idx < 0 || idx >= _macros.Count) return;

        // Pending edits are resolved first, because the rename rewrites the file from the cached
        // code.
        if (_dirty)
        {
            var r = AskSaveChanges(MessageBoxButtons.YesNoCancel);
            if (r == DialogResult.Cancel)
                return;
            if (r == DialogResult.Yes && !SaveEditedMacro(refreshList: true))
                return;
            _dirty = false;
            // A save with refresh can move the macro in the list, so the selected index is read
            // again.
            idx = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;
            if (idx < 0 || idx >= _macros.Count) return;
        }

        var item = _macros[idx];
        string newName = Prompt.ShowDialog(
            Lang.T("Macro.Manager.RenamePrompt"), Lang.T("Macro.Manager.Rename"), this, item.Name);
        // A blank or unchanged name leaves the file untouched.
        if (string.IsNullOrWhiteSpace(newName) || newName == item.Name)
            return;

        try
        {
            // Only the @name header inside the file changes; the file name stays the same.
            // RefreshList then reads the new display name from the header.
            string updated = UpdateNameComment(item.Code, newName);
            WriteAllTextAtomic(item.FilePath, updated);
            RefreshList(item.FilePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void DoDelete()
    {
        int idx = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;
        if (idx < 0 || idx >= _macros.Count) return;
        var item = _macros[idx];

        var r = MessageBox.Show(this,
            Lang.T("Macro.Manager.DeleteConfirm", item.Name),
            Lang.T("Macro.Manager.Delete"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (r != DialogResult.Yes) return;

        try
        {
            // After a delete, RefreshList is called without a path, so the first remaining macro
            // is selected.
            File.Delete(item.FilePath);
            RefreshList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>ヘッダーの <c>// @name</c> 行から表示名を取得します。無ければ fallback を返します。</summary>
    private static string ParseName(string code, string fallback)
    {
        // Splitting on \n leaves any \r at line ends, which Trim removes. For "// @name   Foo",
        // line[8..] is "   Foo", which becomes "Foo". The first non-empty match is returned.
        foreach (var rawLine in code.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.StartsWith("// @name", StringComparison.OrdinalIgnoreCase))
            {
                string rest = line[8..].Trim();
                if (!string.IsNullOrEmpty(rest))
                    return rest;
            }
        }
        return fallback;
    }

    /// <summary><c>// @name</c> 行を更新する。無ければ先頭に挿入する。</summary>
    private static string UpdateNameComment(string code, string newName)
    {
        // Line breaks are replaced so that the name stays on a single header line.
        newName = newName.Replace("\r", " ").Replace("\n", " ").Trim();
        var lines = code.Split('\n').ToList();
        bool found = false;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Trim().StartsWith("// @name", StringComparison.OrdinalIgnoreCase))
            {
                // The whole line is replaced, padding the value with spaces, and only the first
                // matching line is changed.
                lines[i] = "// @name        " + newName;
                found = true;
                break;
            }
        }
        if (!found)
            lines.Insert(0, "// @name        " + newName);
        // Rejoining with \n keeps the \r on untouched lines, so a CRLF file keeps CRLF line
        // endings except on the rewritten line.
        return string.Join("\n", lines);
    }

    /// <summary>他プロセスがスクリプトを再読込しても部分書きを読まないよう、tmp 経由で置換する（改行は触らない）。</summary>
    private static void WriteAllTextAtomic(string path, string text)
    {
        // A random suffix in the same folder keeps the move on the same volume and avoids clashing
        // with other temporary files.
        string tmp = path + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(tmp, text, System.Text.Encoding.UTF8);
            // overwrite: true replaces the existing macro in one move.
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone. It is removed only if the write
            // or move failed, and a cleanup error is ignored so the original exception still
            // reaches the caller.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* noop */ }
        }
    }

    /// <summary>
    /// Properties are init-only, so an updated macro is replaced in _macros with a new instance
    /// rather than changed in place.
    /// </summary>
    private sealed class MacroItem
    {
        public string FilePath { get; init; } = "";
        public string Name { get; init; } = "";
        public string Code { get; init; } = "";
    }
}
