/*
 * Part of the main window that manages per-file highlight rules, encoding switches, pushing
 * settings onto the views and controls, the tray icon, and coordination between several open
 * windows. Highlight rules come from settings or from a dialog, get converted to colour-bearing
 * rules, and are registered with the shared highlight manager, with file rules kept apart from
 * global ones. Changing the encoding reopens the document and then refreshes the text view, hex
 * view and status in turn. Window features work across `_allWindows`: paired windows follow each
 * other's scrolling, windows can be tiled, and a list lets the user switch between them.
 */
using System.Text;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Models;

namespace LargeFileViewer;

#region file MainForm.FileHighlight.cs
public partial class MainForm
{
    /// <summary>
    /// ファイルハイライトルール入力ダイアログを表示し、OKなら設定・ビューに反映する。
    /// </summary>
    private void ShowFileHighlightDialog()
    {
        // Without an open document there is no file name to show and no file to attach rules to,
        // so the dialog is not opened.
        if (_document == null) return;

        var fileName = Path.GetFileName(_document.FilePath);
        // The dialog gets only the bare file name and the current rule list. The rules it returns
        // replace that list as a whole.
        using var dlg = new LargeFileViewer.Dialogs.FileHighlightDialog(fileName, _fileHighlightRules);
        // Cancelling leaves the rules, saved settings, highlight manager and macro recording
        // untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        _fileHighlightRules = dlg.Result;

        // 設定に即時反映
        _textView.SaveFileHighlightRules(_fileHighlightRules);

        // ハイライトマネージャに再登録
        _highlightManager.ClearFileRules();
        // `ApplyFileHighlightRules` only adds rules, so the file rules are cleared first. Together
        // the two calls rebuild the file rules from the edited list.
        ApplyFileHighlightRules();
        _textView.InvalidateView();

        if (_macroRecorder.IsRecording)
        {
            // One clear followed by one add per rule records the complete new list rather than a
            // difference from the old one.
            _macroRecorder.RecordClearFileHighlights();
            // An empty foreground is recorded as "#000000" and an empty background as "". These
            // are the same defaults `ApplyFileHighlightRules` uses when it builds the rules.
            foreach (var r in _fileHighlightRules)
                _macroRecorder.RecordAddFileHighlight(
                    r.Keyword,
                    string.IsNullOrEmpty(r.ForeColor) ? "#000000" : r.ForeColor,
                    string.IsNullOrEmpty(r.BackColor) ? "" : r.BackColor,
                    r.IsRegex, r.MatchCase);
        }
    }

    /// <summary>
    /// 現在のファイル用ハイライトルールをマネージャに登録する。
    /// </summary>
    private void ApplyFileHighlightRules()
    {
        // Each stored rule is converted on its own. An empty list adds nothing.
        foreach (var sr in _fileHighlightRules)
        {
            // `ColorTranslator.FromHtml` throws on a colour string it cannot parse. The per-rule
            // try means only that rule is dropped, and the remaining rules are still added.
            try
            {
                // An empty foreground becomes black and an empty background becomes null, meaning
                // no background fill. `IsFileRule` marks these rules, unlike the global rules
                // built in `ApplySettings`.
                var rule = new LargeFileViewer.Models.HighlightRule
                {
                    Keyword = sr.Keyword,
                    ForeColor = System.Drawing.ColorTranslator.FromHtml(
                                    string.IsNullOrEmpty(sr.ForeColor) ? "#000000" : sr.ForeColor),
                    BackColor = string.IsNullOrEmpty(sr.BackColor)
                                    ? (System.Drawing.Color?)null
                                    : System.Drawing.ColorTranslator.FromHtml(sr.BackColor),
                    MatchCase   = sr.MatchCase,
                    IsRegex     = sr.IsRegex,
                    IsFileRule  = true
                };
                _highlightManager.AddRule(rule);
            }
            catch { /* 不正な色指定は無視 */ }
        }
    }
}
#endregion

#region file MainForm.cs
public partial class MainForm
{
    #region private void EncodingComboBox_SelectedIndexChanged(object sender, EventArgs e)
    private void EncodingComboBox_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Without an open document there is nothing to reopen.
        if (_document == null) return;
        var enc = GetSelectedEncoding();
        if (enc == null) return;
        // Picking the encoding the document already uses is a no-op, so the file is not reopened
        // or recounted. WebName is compared ignoring case, and the preamble length tells UTF-8 with
        // and without a BOM apart.
        if (enc.WebName.Equals(_document.Encoding.WebName, StringComparison.OrdinalIgnoreCase)
            && enc.GetPreamble().Length == _document.Encoding.GetPreamble().Length) return;

        // A manual choice clears the fallback flag before reopening.
        _encodingFallback = false; // 手動エンコーディング選択時はリセット
        // The raw timestamp is taken here so both the success and failure logs can report the
        // elapsed time.
        var encSw = System.Diagnostics.Stopwatch.GetTimestamp();
        // The file path is logged through `PrivatePath`; encoding names and code pages are logged
        // as plain fields.
        GalvomexLog.Info(GalvomexLogCategory.Encoding, "Encoding change starting",
            LogField.PrivatePath("path", _document.FilePath),
            LogField.Safe("fromEncoding", _document.Encoding.WebName),
            LogField.Safe("fromCodePage", _document.Encoding.CodePage),
            LogField.Safe("toEncoding", enc.WebName),
            LogField.Safe("toCodePage", enc.CodePage));
        try
        {
            // The wait cursor is restored in the finally block, whether the reopen succeeds or
            // throws.
            Cursor = Cursors.WaitCursor;
            // The document is reopened first. Only then are the text view, the hex view's
            // encoding, the redraw and the status bar refreshed from it, so they see the new
            // encoding.
            _document.Reopen(enc);
            _textView.Document = _document;
            _hexView.TextEncoding = _document.Encoding;
            _textView.InvalidateView();
            UpdateAllStatus();
            // The exact line count is started last, after the view already shows the reopened
            // document.
            _document.StartExactLineCount();
            // エンコーディング変更をマクロに記録
            if (!_suppressEncodingMacroRecord)
                _macroRecorder.RecordSetEncoding(_document.Encoding.WebName);
            // Elapsed time is rounded to three decimal places of milliseconds. For example,
            // 12.34567 ms is logged as 12.346.
            GalvomexLog.Info(GalvomexLogCategory.Encoding, "Encoding change completed",
                LogField.PrivatePath("path", _document.FilePath),
                LogField.Safe("encoding", _document.Encoding.WebName),
                LogField.Safe("codePage", _document.Encoding.CodePage),
                LogField.Safe("lineEstimate", _document.LineCountEstimate),
                LogField.Safe("elapsedMs", Math.Round(System.Diagnostics.Stopwatch.GetElapsedTime(encSw).TotalMilliseconds, 3)));
        }
        catch (Exception ex)
        {
            // On failure the error is logged with the target encoding and shown to the user. The
            // cursor is still reset by the finally block.
            GalvomexLog.Exception(GalvomexLogCategory.Encoding, ex, "Encoding change failed",
                LogField.PrivatePath("path", _document.FilePath),
                LogField.Safe("targetEncoding", enc.WebName),
                LogField.Safe("targetCodePage", enc.CodePage),
                LogField.Safe("elapsedMs", Math.Round(System.Diagnostics.Stopwatch.GetElapsedTime(encSw).TotalMilliseconds, 3)));
            MessageBox.Show(this, LargeFileViewer.Utils.Lang.T("Msg.ReloadError", ex.Message),
                LargeFileViewer.Utils.Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }
    #endregion

    #region private Encoding GetSelectedEncoding()
    private Encoding GetSelectedEncoding()
    {
        // Falls back to UTF-8 when nothing is selected or the selected item is not an
        // `EncodingItem`.
        return (_encodingComboBox.SelectedItem as EncodingItem)?.Encoding ?? Encoding.UTF8;
    }
    #endregion

    #region private void ApplySettings(AppSettings s)
    private void ApplySettings(AppSettings s)
    {
        // One Font instance is built from the settings and shared by the text view and, if
        // present, the hex view.
        var font = new Font(s.FontName, s.FontSize);
        _textView.Font = font;
        if (_hexView != null) _hexView.Font = font;
        _textView.ShowHeader = s.ShowHeader;
        _textView.ShowRuler = s.ShowRuler;
        _textView.ShowFooter = s.ShowFooter;
        _textView.ShowLineNumbers = s.ShowLineNumbers;
        _textView.ShowControlChars = s.ShowControlChars;
        _textView.ShowLf = s.ShowLf;
        _textView.ShowCr = s.ShowCr;
        _textView.ShowTab = s.ShowTab;
        _textView.ShowSpace = s.ShowSpace;
        _textView.TabWidth = s.TabWidth;
        _textView.SetLogLevelRules(s.LogLevelRules);
        // Only global rules are cleared and rebuilt here; file rules registered by
        // `ApplyFileHighlightRules` are not touched. An empty foreground defaults to black and an
        // empty background to none.
        _highlightManager.ClearGlobalRules();
        foreach (var sr in s.HighlightRules)
        {
            // A rule whose colour does not parse is skipped, and the loop moves on to the next
            // one.
            try
            {
                var rule = new Models.HighlightRule
                {
                    Keyword    = sr.Keyword,
                    ForeColor  = ColorTranslator.FromHtml(string.IsNullOrEmpty(sr.ForeColor) ? "#000000" : sr.ForeColor),
                    BackColor  = string.IsNullOrEmpty(sr.BackColor) ? null : ColorTranslator.FromHtml(sr.BackColor),
                    MatchCase  = sr.MatchCase,
                    IsRegex    = sr.IsRegex
                };
                _highlightManager.AddRule(rule);
            }
            catch { /* 不正な色指定はスキップ */ }
        }
        _textView.LineNumberAreaWidth = s.LineNumberAreaWidth;
        _textView.CaretBlinkInterval = s.CaretBlinkInterval;
        _textView.MaxCopyLines = s.MaxCopyLines;
        _textView.AutoCopyOnSelect = s.AutoCopyOnSelect;
        _textView.LongLineHighlightChars = s.LongLineHighlightChars;
        _textView.ColumnGuides = s.ColumnGuides;
        _textView.FooterItems = s.FooterItems;
        // The toolbar item list is copied into the form's own settings before `ApplyToolbarLayout`
        // is called.
        _settings.ToolbarItems = s.ToolbarItems;
        ApplyToolbarLayout();
        _textView.WheelScrollLines = s.WheelScrollLines;
        _textView.ScrollBarSmallChange = s.ScrollBarSmallChange;
        _textView.ScrollBarPageLines = s.ScrollBarPageLines;
        _textView.ViMode = s.ViMode;
        _textView.ViBindingStyle = s.ViBindingStyle;
        _textView.ViKeyPriority = s.ViKeyPriority;
        // Menu item references are null-checked, since this method may run when they do not exist.
        if (_viModeMIRef != null) _viModeMIRef.Checked = s.ViMode;
        if (_ctrlMIRef != null) _ctrlMIRef.Checked = s.ShowControlChars;
        // Applying settings always leaves the hex menu item unchecked; hex mode is not switched
        // here.
        if (_hexMI != null) _hexMI.Checked = false; // ApplySettings では Hex モード変更しない
        _ctrlCharsButton.Checked = s.ShowControlChars;
        // Any wrap value other than "NoWrap" counts as wrapping.
        bool isWrap     = s.WrapMode != "NoWrap";
        bool isWindow   = s.WrapMode == "WrapToWindow";
        bool isColumn   = s.WrapMode == "WrapToColumn";
        _wrapToggleButton.Checked = isWrap;
        // When wrapping is on but the value is neither "WrapToWindow" nor "WrapToColumn", the
        // window button is the one shown checked.
        _wrapWindowButton.Checked = isWindow || (!isColumn && isWrap);
        _wrapColumnButton.Checked = isColumn;
        // The window and column buttons are only visible while wrapping. The column-width box is
        // only visible in column mode.
        _wrapWindowButton.Visible = isWrap;
        _wrapColumnButton.Visible = isWrap;
        _wrapColumnTextBox.Text = s.WrapColumn.ToString();
        _wrapColumnTextBox.Visible = isColumn;
        if (_wrapNoWrapMI  != null) _wrapNoWrapMI.Checked  = !isWrap;
        if (_wrapWindowMI  != null) _wrapWindowMI.Checked  = isWindow;
        if (_wrapColumnMI  != null) _wrapColumnMI.Checked  = isColumn;
        // The minimap button copies the menu item's check state rather than a settings value.
        if (_minimapMI     != null) _minimapButton.Checked = _minimapMI.Checked;
        _textView.SyntaxHighlightEnabled = s.SyntaxHighlight;
        _textView.PauseOnScroll = s.TailPauseOnScroll;
        _textView.TailHighlightNewLines = s.TailHighlightNewLines;
        // `ParseSettingColor` supplies the fallback colour when the stored value is empty or
        // unparsable.
        _textView.TailNewLineColor      = ParseSettingColor(s.TailNewLineColor, Color.FromArgb(0, 180, 220));
        _textView.TailPollIntervalMs     = s.TailPollIntervalMs;
        _textView.TailWatchPattern       = s.TailWatchPattern;
        _textView.TailWatchIsRegex       = s.TailWatchIsRegex;
        _textView.TailWatchBookmark      = s.TailWatchBookmark;
        _textView.TailWatchStop          = s.TailWatchStop;
        var llColor = ParseSettingColor(s.LongLineHighlightColor, Color.FromArgb(255, 100, 0));
        // The stored colour's alpha is replaced with 30 out of 255, making a faint overlay. For
        // example, the default (255,100,0) becomes ARGB(30,255,100,0).
        _textView.LongLineHighlightColor = Color.FromArgb(30, llColor.R, llColor.G, llColor.B);
        var csvColor = ParseSettingColor(s.CsvEvenRowColor, Color.FromArgb(100, 160, 255));
        // Same approach with alpha 20. For example, the default (100,160,255) becomes
        // ARGB(20,100,160,255).
        _textView.CsvEvenRowColor = Color.FromArgb(20, csvColor.R, csvColor.G, csvColor.B);
        // The search colours are only replaced when the settings list is non-empty; an empty list
        // keeps the current array. Any entry that does not parse becomes yellow.
        if (s.SearchHighlightColors.Count > 0)
            _searchHighlightColors = s.SearchHighlightColors
                .Select(h => ParseSettingColor(h, Color.Yellow))
                .ToArray();
        if (_scriptEngine != null)
        {
            _scriptEngine.TimeoutSeconds = s.ScriptTimeoutSeconds;
            _scriptEngine.MemoryLimitMB = s.ScriptMemoryLimitMB;
        }
        _textView.ShowBookmarkSizeWarning = s.BookmarkSizeWarning;
        // Column mode takes precedence, then window mode; anything else maps to `NoWrap`.
        _textView.WrapEngine.Mode = isColumn ? Core.WrapMode.WrapToColumn : isWindow ? Core.WrapMode.WrapToWindow : Core.WrapMode.NoWrap;
        _textView.WrapEngine.ColumnWidth = s.WrapColumn;
        _fileStatusLabel.Text = ViModeStatusText();
        if (_hexView != null)
        {
            _hexView.BytesPerRow = s.HexBytesPerRow;
            _hexView.CaretBlinkInterval = s.CaretBlinkInterval;
            _hexView.MaxPasteMB = s.HexEditMaxPasteMB;
            // The toggle shows "32" for 32 or more bytes per row and "16" otherwise. For example,
            // a setting of 24 displays "16".
            bool is32 = s.HexBytesPerRow >= 32;
            _hexBytesButton.Checked = is32;
            _hexBytesButton.Text    = is32 ? "32" : "16";
        }
        // The theme is resolved once and applied to each view or dialog that currently exists. The
        // null-conditional calls skip the ones that do not.
        var theme = ResolveTheme(s);
        _textView.ApplyTheme(theme);
        _hexView?.ApplyTheme(theme);
        _hexStructureView?.ApplyTheme(theme);
        _hexDataInspector?.ApplyTheme(theme);
        _filterView?.ApplyTheme(theme);
        _symbolNavigatorView?.ApplyTheme(theme);
        _processMonitorDialog?.ApplyTheme(theme);
        _textView.ExternalEditorPath = s.ExternalEditor;
        _textView.ExternalEditorArgs = s.ExternalEditorArgs;
        ApplyFileWatcher(s.WatchFileChanges);
        // Icons are replaced after the theme has been applied, so they match it.
        ApplyIcons(); // テーマに合わせてアイコン差し替え
        _textView.InvalidateView();
        // 開いているダイアログの設定を最新に更新（Show() 済みのインスタンスに反映）
        _filterView?.SetAppSettings(s);
        _aiScriptDialog?.UpdateSettings(s);
        _aiQuestionDialog?.UpdateSettings(s);
        _findDialog?.UpdateSettings(s);
        UpdateMenuState();
        // Tray icon visibility follows the resident-in-tray setting.
        if (_trayIcon != null) _trayIcon.Visible = s.ResidentInTray;
    }
    #endregion

    #region private static Color ParseSettingColor(string hex, Color fallback)
    private static Color ParseSettingColor(string? hex, Color fallback)
    {
        // Null or empty input returns the fallback without attempting to parse.
        if (string.IsNullOrEmpty(hex)) return fallback;
        // Text that `FromHtml` rejects also yields the fallback rather than an exception.
        try { return ColorTranslator.FromHtml(hex); }
        catch { return fallback; }
    }
    #endregion

    #region private void InitTrayIcon()
    /// <summary>
    /// Creates the tray icon. `BuildTrayContextMenu` is called only after `_trayIcon` is assigned,
    /// because it writes to `_trayIcon` with a null-forgiving access.
    /// </summary>
    private void InitTrayIcon()
    {
        _trayIcon = new NotifyIcon { Text = "Galvomex" };
        using var stream = GetType().Assembly
            .GetManifestResourceStream("LargeFileEditor.Resources.Galvomex.ico");
        // Without the resource the tray takes the window's default icon: Mono shows no tray icon
        // that has none.
        _trayIcon.Icon = stream != null ? new Icon(stream) : Icon;
        // Double-clicking the tray icon restores the window.
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
        BuildTrayContextMenu();
        // The icon starts visible only when the resident-in-tray setting is on.
        _trayIcon.Visible = _settings.ResidentInTray;
    }
    #endregion

    #region private void BuildTrayContextMenu()
    private void BuildTrayContextMenu()
    {
        var ctx = new ContextMenuStrip();

        var recentMenu = new ToolStripMenuItem(LargeFileViewer.Utils.Lang.T("Tray.RecentFiles"));
        // The recent-files submenu is rebuilt every time it opens, so it always reflects the
        // current list.
        recentMenu.DropDownOpening += (_, _) => UpdateTrayRecentMenu(recentMenu);
        ctx.Items.Add(recentMenu);

        ctx.Items.Add(new ToolStripSeparator());

        var openItem = new ToolStripMenuItem(LargeFileViewer.Utils.Lang.T("Tray.OpenFile"));
        // The window is shown before the open dialog runs.
        openItem.Click += (_, _) => { ShowFromTray(); OpenFile(); };
        ctx.Items.Add(openItem);

        ctx.Items.Add(new ToolStripSeparator());

        var exitItem = new ToolStripMenuItem(LargeFileViewer.Utils.Lang.T("Tray.Exit"));
        exitItem.Click += (_, _) => ExitApplication();
        ctx.Items.Add(exitItem);

        _trayIcon!.ContextMenuStrip = ctx;
    }
    #endregion

    #region private void UpdateTrayRecentMenu(ToolStripMenuItem parent)
    /// <summary>
    /// Prefers `RecentEntries` when it has any items and otherwise falls back to `RecentFiles`,
    /// taking at most ten paths from either.
    /// </summary>
    private void UpdateTrayRecentMenu(ToolStripMenuItem parent)
    {
        parent.DropDownItems.Clear();
        var entries = _settings.RecentEntries.Count > 0
            ? _settings.RecentEntries.Take(10).Select(e => e.FilePath).ToList()
            : _settings.RecentFiles.Take(10).ToList();

        // With no recent paths, a single disabled placeholder item is shown instead.
        if (entries.Count == 0)
        {
            parent.DropDownItems.Add(new ToolStripMenuItem(LargeFileViewer.Utils.Lang.T("Tray.NoRecent")) { Enabled = false });
            return;
        }
        foreach (var path in entries)
        {
            var captured = path;
            // The menu shows only the file name; the full path goes in the tooltip, so files with
            // the same name can still be told apart.
            var item = new ToolStripMenuItem(Path.GetFileName(captured))
            {
                ToolTipText = captured
            };
            // Restores the window before opening the chosen path.
            item.Click += (_, _) => { ShowFromTray(); OpenFile(captured, null, true); };
            parent.DropDownItems.Add(item);
        }
    }
    #endregion

    #region private void HideToTray()
    private void HideToTray()
    {
        // Without a tray icon the window is never hidden, since there would be no way to bring it
        // back.
        if (_trayIcon is null) return;
        // The icon is made visible even when the resident-in-tray setting is off, so a hidden
        // window can always be restored.
        _trayIcon.Visible = true;
        ShowInTaskbar = false;
        Hide();
    }
    #endregion

    #region private void ShowFromTray()
    /// <summary>
    /// Reverses `HideToTray`. A minimized window is set back to Normal before it is activated.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }
    #endregion

    #region private void ExitApplication()
    private void ExitApplication()
    {
        // The flag is raised before `Close` is called; it is the only difference from an ordinary
        // close here.
        _forceClose = true;
        Close();
    }
    #endregion

    #region private void OpenNewWindow(string? filePath = null)
    private void OpenNewWindow(string? filePath = null)
    {
        // A new window gets either a one-element path array or an empty one.
        var win = new MainForm(filePath != null ? new[] { filePath } : []);
        win.Show();
        // After the new window is shown, every undisposed window in `_allWindows` refreshes its
        // menu state.
        foreach (var w in _allWindows.Where(w => !w.IsDisposed))
            w.UpdateMenuState();
    }
    #endregion

    #region sync scroll

    private void OnFirstVisibleLineChanged(object? sender, long line)
    {
        // Returns when this window is itself being scrolled by its partner, so a move is not
        // echoed back.
        if (_isSyncScrolling || _syncTarget == null || _syncTarget.IsDisposed) return;
        // Setting the flag on the target makes the target's own handler return when `GoToLine`
        // moves it, which stops a ping-pong between the two windows.
        _syncTarget._isSyncScrolling = true;
        try { _syncTarget._textView.GoToLine(line); }
        finally { _syncTarget._isSyncScrolling = false; }
    }

    /// <summary>
    /// Pairing is mutual. The current partner is unlinked first, both directions, if it still
    /// points back here. The new partner is then linked both ways and jumped to this window's first
    /// visible line. For example, with A paired to B, choosing C clears A↔B, links A↔C, and moves C
    /// to A's line.
    /// </summary>
    private void SetSyncTarget(MainForm? newTarget)
    {
        if (_syncTarget != null && !_syncTarget.IsDisposed)
        {
            var prev = _syncTarget;
            _syncTarget = null;
            if (prev._syncTarget == this) prev._syncTarget = null;
        }
        else _syncTarget = null;

        // Passing null or a disposed form only unlinks the current partner.
        if (newTarget == null || newTarget.IsDisposed) return;
        _syncTarget = newTarget;
        newTarget._syncTarget = this;
        newTarget._textView.GoToLine(_textView.ApproxFirstVisibleLine);
    }

    /// <summary>
    /// Rebuilt on each open. Other live windows are listed by title, with the current partner
    /// checked.
    /// </summary>
    private void BuildSyncScrollMenu(ToolStripMenuItem parent)
    {
        parent.DropDownItems.Clear();
        // When no other window is open, a single disabled item is shown instead.
        var others = _allWindows.Where(w => w != this && !w.IsDisposed).ToList();
        if (others.Count == 0)
        {
            parent.DropDownItems.Add(
                new ToolStripMenuItem(LargeFileViewer.Utils.Lang.T("Menu.Window.SyncNoOther")) { Enabled = false });
            return;
        }
        foreach (var win in others)
        {
            var item = new ToolStripMenuItem(win.Text)
            {
                Checked      = _syncTarget == win,
                CheckOnClick = false
            };
            var captured = win;
            // Clicking the current partner unpairs; clicking any other window pairs with it.
            item.Click += (_, _) => SetSyncTarget(_syncTarget == captured ? null : captured);
            parent.DropDownItems.Add(item);
        }
        // The cancel entry appears only while a partner is set.
        if (_syncTarget != null)
        {
            parent.DropDownItems.Add(new ToolStripSeparator());
            var cancel = new ToolStripMenuItem(LargeFileViewer.Utils.Lang.T("Menu.Window.SyncCancel"));
            cancel.Click += (_, _) => SetSyncTarget(null);
            parent.DropDownItems.Add(cancel);
        }
    }

    #endregion

    #region private void TileWindows(bool horizontal)

    /// <summary>表示中のウィンドウをモニター作業領域内に並べる。horizontal=true で左右並べ。</summary>
    private void TileWindows(bool horizontal)
    {
        // Only visible, undisposed windows are arranged; fewer than two leaves everything as it
        // is.
        var wins = _allWindows.Where(w => !w.IsDisposed && w.Visible).ToList();
        if (wins.Count < 2) return;

        // Uses the working area of the screen showing this window, which excludes the taskbar.
        var wa = Screen.FromControl(this).WorkingArea;
        if (horizontal)
        {
            // Integer division gives each window an equal width. For example, 1920 px across 3
            // windows gives 640 each, while 1000 px gives 333 each and leaves 1 px unused.
            int w = wa.Width / wins.Count;
            for (int i = 0; i < wins.Count; i++)
            {
                // The window is restored to Normal before its bounds are set, so the new size
                // applies to a restored window rather than a maximized or minimized one.
                wins[i].WindowState = FormWindowState.Normal;
                wins[i].Bounds = new Rectangle(wa.Left + w * i, wa.Top, w, wa.Height);
            }
        }
        else
        {
            // Same split vertically. For example, a 1040 px height across 2 windows gives 520 px
            // rows.
            int h = wa.Height / wins.Count;
            for (int i = 0; i < wins.Count; i++)
            {
                wins[i].WindowState = FormWindowState.Normal;
                wins[i].Bounds = new Rectangle(wa.Left, wa.Top + h * i, wa.Width, h);
            }
        }
    }

    #endregion

    #region private void ShowWindowList()

    private void ShowWindowList()
    {
        var wins = _allWindows.Where(w => !w.IsDisposed && w.Visible).ToList();
        // The scale factor is relative to 96 DPI. At 144 DPI it is 1.5, giving a 750×450 client
        // area.
        var dpiScale = this.DeviceDpi / 96f;

        using var dlg = new Form
        {
            Text                 = LargeFileViewer.Utils.Lang.T("WindowList.Title"),
            StartPosition        = FormStartPosition.CenterParent,
            FormBorderStyle      = FormBorderStyle.FixedDialog,
            MaximizeBox          = false,
            MinimizeBox          = false,
            AutoScaleMode        = AutoScaleMode.Dpi,
            AutoScaleDimensions  = new SizeF(7f, 15f),
            ClientSize           = new Size((int)Math.Round(500f * dpiScale), (int)Math.Round(300f * dpiScale)),
            Padding              = new Padding(8)
        };

        var table = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            ColumnCount = 1,
            RowCount    = 2,
            Padding     = Padding.Empty
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        foreach (var w in wins)
        {
            // A window without a document is listed with a placeholder label.
            var display = w._document?.FilePath ?? "(ファイルなし)";
            list.Items.Add(display);
        }

        // The chosen window is activated once the list has closed: ShowDialog activates the owner
        // again when it returns.
        MainForm? chosen = null;
        // A double-click records the window and closes the dialog straight away.
        list.DoubleClick += (_, _) =>
        {
            int i = list.SelectedIndex;
            // `SelectedIndex` is -1 when nothing is selected, and then nothing is chosen.
            if (i >= 0 && i < wins.Count)
            {
                chosen = wins[i];
                dlg.Close();
            }
        };

        // The button's `DialogResult` closes the dialog; its Click handler records the selection
        // before that.
        var btn = new Button
        {
            Text         = LargeFileViewer.Utils.Lang.T("MainForm.WindowSwitch"),
            DialogResult = DialogResult.OK
        };
        LargeFileViewer.Utils.DialogLayoutHelper.ConfigureButton(dlg, btn, LargeFileViewer.Utils.DialogLayoutHelper.WideButtonWidth);
        btn.Click += (_, _) =>
        {
            int i = list.SelectedIndex;
            if (i >= 0 && i < wins.Count)
                chosen = wins[i];
        };

        // Right-to-left flow keeps the button at the right edge.
        var flow = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            AutoSize      = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents  = false,
            Margin        = Padding.Empty
        };
        flow.Controls.Add(btn);

        table.Controls.Add(list, 0, 0);
        table.Controls.Add(flow, 0, 1);
        dlg.Controls.Add(table);
        // Pressing Enter triggers the switch button.
        dlg.AcceptButton = btn;

        dlg.ShowDialog(this);
        // When the dialog closes without a selection, `chosen` stays null and nothing is
        // activated.
        chosen?.BringToFront();
        chosen?.Activate();
    }

    #endregion

    #region private void ApplyExtensionPreset(string filePath)

    /// <summary>
    /// Nothing changes when auto-apply is off. The extension is lowercased, so "App.LOG" looks up
    /// ".log".
    /// </summary>
    private void ApplyExtensionPreset(string filePath)
    {
        if (!_settings.AutoApplyExtensionPreset) return;
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // When a matching non-empty preset exists, its rules are placed ahead of the global
        // log-level rules and the status bar names the extension. Otherwise the global rules alone
        // are applied and the status text is cleared.
        if (_settings.ExtensionPresets.TryGetValue(ext, out var rules) && rules.Count > 0)
        {
            // テンポラリルール（プリセット）を既存グローバルルールに追加
            var combined = new List<LargeFileViewer.Models.LogLevelRule>(rules);
            combined.AddRange(_settings.LogLevelRules);
            _textView.SetLogLevelRules(combined);
            _fileStatusLabel.Text = LargeFileViewer.Utils.Lang.T("Status.AutoApply", ext);
        }
        else
        {
            _textView.SetLogLevelRules(_settings.LogLevelRules);
            _fileStatusLabel.Text = string.Empty;
        }
    }

    #endregion
}
#endregion
