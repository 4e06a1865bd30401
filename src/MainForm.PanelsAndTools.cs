/*
 * Handles the main window's side panels and tool dialogs: the settings dialog with live theme
 * preview, the recent-files menu, closing and reloading the open document, splitter sizing for the
 * navigator and HEX structure panels, DPI-based toolbar sizing, update checks, and the launchers
 * for search, aggregation, extraction, AI and command-palette windows. Most of these methods read
 * or reset the shared `_document`, `_settings`, `_textView` and `_hexView` fields, and many do
 * nothing or show a message when no document is open. The find, multi-file grep and AI dialogs are
 * kept in fields and reused while not disposed. Both splitter helpers scale their pixel sizes by
 * `DeviceDpi / 96` before clamping them to the container width.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm : Form
{
    private void OpenSettingsDialog()
    {
        // The language is captured before the dialog can replace `_settings`, so a change can be
        // detected afterwards and the user told about it.
        string oldLanguage = _settings.Language;
        // `PreviewTheme` is passed in so the dialog can repaint every view while the user is still
        // choosing a theme.
        using var dlg = new SettingsDialog(_settings, onThemePreview: PreviewTheme);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // On OK the dialog's result object replaces the current settings, is persisted, and
            // only then applied to the UI.
            _settings = dlg.Result;
            _settings.Save();
            ApplySettings();
            if (_settings.Language != oldLanguage)
                MessageBox.Show(this, Lang.T("Settings.General.LanguageChangedMsg"),
                    Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            // キャンセル時はライブプレビューの変更を元のテーマに戻す
            var theme = ResolveTheme(_settings);
            // Cancelling re-applies the theme resolved from the unchanged settings to each view
            // that `PreviewTheme` touched, undoing the live preview.
            _textView.ApplyTheme(theme);
            _hexView.ApplyTheme(theme);
            _hexStructureView?.ApplyTheme(theme);
            _hexDataInspector?.ApplyTheme(theme);
            _filterView?.ApplyTheme(theme);
            _symbolNavigatorView?.ApplyTheme(theme);
            _processMonitorDialog?.ApplyTheme(theme);
        }
    }

    /// <summary>
    /// Live-preview callback for the settings dialog. The optional panels use null-conditional
    /// calls because they may not have been created yet.
    /// </summary>
    private void PreviewTheme(ViewerTheme theme)
    {
        _textView.ApplyTheme(theme);
        _hexView.ApplyTheme(theme);
        _hexStructureView?.ApplyTheme(theme);
        _hexDataInspector?.ApplyTheme(theme);
        _filterView?.ApplyTheme(theme);
        _symbolNavigatorView?.ApplyTheme(theme);
        _processMonitorDialog?.ApplyTheme(theme);
        // The text and HEX views are refreshed explicitly so the previewed colours show
        // immediately rather than on the next paint.
        _textView.Refresh();
        _hexView.Refresh();
    }

    /// <summary>
    /// Rebuilds the given menu from scratch on every call, so it can be reused for the main menu
    /// and the command palette's copy.
    /// </summary>
    private void UpdateRecentFilesMenu(ToolStripMenuItem parent)
    {
        parent.DropDownItems.Clear();

        // まず _settings.RecentEntries を使う（最終閲覧行付き）
        var entries = _settings.RecentEntries;

        // 旧フォーマット（RecentFiles のみ）なら変換して表示
        if (entries.Count == 0 && _settings.RecentFiles.Count > 0)
        {
            // Paths from the older list are added as entries without a line number, skipping any
            // path already present.
            foreach (var f in _settings.RecentFiles)
            {
                if (!entries.Any(e => e.FilePath == f))
                    entries.Add(new RecentFileEntry { FilePath = f });
            }
        }

        // With no history at all a single disabled placeholder item is shown and nothing else is
        // built.
        if (entries.Count == 0)
        {
            parent.DropDownItems.Add(new ToolStripMenuItem("(履歴なし)") { Enabled = false });
            return;
        }

        foreach (var entry in entries)
        {
            // Missing files stay in the list but are disabled and greyed, so they can still be
            // seen and cleared.
            bool exists = File.Exists(entry.FilePath);
            string fileName = Path.GetFileName(entry.FilePath);
            string dir = Path.GetDirectoryName(entry.FilePath) ?? "";

            // 表示テキスト: ファイル名  [前回閲覧]  行:番号
            string display = $"{fileName}  [{entry.LastOpenedDisplay}]";
            // `ApproxLine` is zero-based and is shown one-based only when positive; for example
            // 1233 shows as "行:1,234", while 0 adds no line part.
            if (entry.ApproxLine > 0)
                display += $"  行:{entry.ApproxLine + 1:N0}";

            var item = new ToolStripMenuItem(display)
            {
                ToolTipText = entry.FilePath,
                Enabled = exists,
                ForeColor = exists ? SystemColors.ControlText : SystemColors.GrayText
            };

            // The path is copied into a local so each click handler keeps the path of its own
            // entry.
            string captured = entry.FilePath;

            // Entries with a directory part get a submenu holding the folder (disabled, one point
            // smaller), an Open command and a reveal-in-Explorer command.
            if (!string.IsNullOrEmpty(dir))
            {
                var dirItem = new ToolStripMenuItem("  " + dir)
                {
                    Enabled = false,
                    ForeColor = SystemColors.GrayText,
                    Font = new Font(parent.Font.FontFamily, parent.Font.Size - 1)
                };
                item.DropDownItems.Add(dirItem);
                item.DropDownItems.Add(new ToolStripSeparator());
                var openItem = new ToolStripMenuItem(Lang.T("Recent.Open"));
                openItem.Click += (_, _) =>
                {
                    CloseAllMenus(); OpenFile(captured, null, true);
                };
                var revealItem = new ToolStripMenuItem(Lang.T("Recent.ShowInExplorer"));
                revealItem.Click += (_, _) =>
                {
                    // Explorer's `/select,` switch opens the folder with this file selected; a
                    // failure to start Explorer is ignored.
                    try { Process.Start("explorer", $"/select,\"{captured}\""); } catch { }
                };
                item.DropDownItems.Add(openItem);
                item.DropDownItems.Add(revealItem);
            }

            // Only existing files get a click handler on the top-level item itself.
            if (exists)
                item.Click += (_, _) =>
                {
                    CloseAllMenus(); OpenFile(captured, null, true);
                };

            parent.DropDownItems.Add(item);
        }

        parent.DropDownItems.Add(new ToolStripSeparator());
        // Clearing empties both the old and new history lists and rebuilds this same menu, so the
        // placeholder appears straight away.
        parent.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Menu.File.RecentClear"), null, (_, _) =>
        {
            _settings.RecentFiles.Clear();
            _settings.RecentEntries.Clear();
            UpdateRecentFilesMenu(parent);
        }));
    }

    /// <summary>
    /// クエリが HEX パターン（xx yy zz 形式）かどうかを判定する。
    /// 1〜2文字の16進数がスペース区切りで2トークン以上続く形式。
    /// </summary>
    private static bool IsHexPattern(string query)
    {
        // Empty tokens are dropped, so repeated spaces do not matter. For example "4A  5 ff" is
        // accepted, while "4A" (one token) and "ABC 12" (a three-character token) are not.
        var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2) return false;
        return tokens.All(p => p.Length <= 2 && p.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f'));
    }

    /// <summary>
    /// スペースなしの連続16進文字列（"9489949E68"など）かどうかを判定する。
    /// 偶数長(2文字以上)かつすべてが16進文字なら true。
    /// </summary>
    private static bool IsDenseHexPattern(string query)
    {
        // For example "9489949E68" (10 hex characters) is accepted, while "ABC" is rejected for
        // its odd length and "0x12" for the 'x'.
        return query.Length >= 2
            && query.Length % 2 == 0
            && query.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Async void event-style entry point; it stops early if there is no document or the user
    /// declines to leave HEX edit mode.
    /// </summary>
    private async void CloseFile()
    {
        if (_document == null) return;
        if (!await ConfirmAndLeaveHexEditModeAsync()) return;

        // ファイル別ハイライトをUIの最新状態でSaveしてからクリア
        _textView.SaveFileHighlightRules(_fileHighlightRules);
        // A new list is assigned rather than clearing the old one, so the rules just saved are not
        // emptied in place.
        _fileHighlightRules = new List<SavedHighlightRule>();
        _highlightManager.ClearFileRules();

        // Pending document operations are invalidated before the document is disposed, then every
        // view and search counter is detached or reset.
        InvalidateDocumentOperations();
        _document.Dispose();
        _document = null;
        _displayName = null;
        _encodingFallback = false;
        _searchMatchIndex = 0;
        _searchMatchTotal = -1;
        _searchCountKeyword = null;
        _searchCountCts?.Cancel();
        _textView.DisplayFilePath = null;
        _textView.Document = null;
        _hexView.OpenFile(null);
        _hexStructureView?.SetFile(null);
        _symbolNavigatorView?.SetContext(null, null, null);
        UpdateAllStatus();
        UpdateMenuState();
    }

    /// <summary>
    /// Keeps the toolbar button and the menu item checked in step with the panel state.
    /// </summary>
    private void ToggleNavigatorPanel(bool show)
    {
        _navigatorButton.Checked = show;
        if (_navigatorMI != null) _navigatorMI.Checked = show;

        if (_rootSplitContainer != null)
        {
            if (show)
            {
                // The splitter is sized after Panel2 is shown, so the navigator opens at its
                // computed width instead of the one Mono sets when Panel2 is shown.
                _rootSplitContainer.Panel2Collapsed = false;
                ConfigureNavigatorSplitterLayout();
            }
            else
            {
                _rootSplitContainer.Panel2Collapsed = true;
            }
        }

        // Showing the panel loads the current document into the navigator; hiding it clears the
        // context but still passes the folding manager along.
        if (show)
            RefreshNavigatorContext();
        else
            _symbolNavigatorView?.SetContext(null, null, _textView.Folding);
    }

    /// <summary>
    /// Puts the navigator in Panel2 at a preferred 320 px (DPI-scaled) with a minimum of 220 px,
    /// never taking more than Panel1 can give up. For example, at 96 DPI with a 1000 px client, 4
    /// px splitter and 25 px Panel1 minimum: available = 971, Panel2 minimum = 220, width = 320,
    /// distance = 1000 - 4 - 320 = 676, within [25, 776].
    /// </summary>
    private void ConfigureNavigatorSplitterLayout()
    {
        int Scale(int px) => (int)Math.Round(px * (this.DeviceDpi / 96f));

        if (_rootSplitContainer == null)
            return;

        int clientWidth = Math.Max(0, _rootSplitContainer.ClientSize.Width);
        int splitterWidth = Math.Max(1, _rootSplitContainer.SplitterWidth);
        int panel1Min = Math.Max(0, _rootSplitContainer.Panel1MinSize);
        int available = Math.Max(0, clientWidth - splitterWidth - panel1Min);
        // When the container is too narrow to hold both panels, the layout is left alone.
        if (available <= 1)
            return;

        int minWidth = Scale(220);
        int preferredWidth = Scale(320);
        // The minimum is capped at `available - 1` so the later clamp keeps a valid range on
        // narrow windows.
        int panel2Min = Math.Min(minWidth, Math.Max(0, available - 1));
        _rootSplitContainer.Panel2MinSize = panel2Min;

        int panel2Width = Math.Clamp(preferredWidth, panel2Min, available);
        int distance = clientWidth - splitterWidth - panel2Width;
        int maxDistance = clientWidth - splitterWidth - panel2Min;
        distance = Math.Clamp(distance, panel1Min, maxDistance);
        if (distance >= panel1Min && distance <= maxDistance)
            _rootSplitContainer.SplitterDistance = distance;
    }

    /// <summary>
    /// Panel1 holds the structure tree and Panel2 the HEX view. The HEX side is kept at least 560
    /// px wide, and the tree is kept between 180 and 420 px with a default of 300 px (all
    /// DPI-scaled). At 96 DPI with a 1200 px client and 4 px splitter: Panel2 minimum 560, Panel1
    /// minimum 180, maximum distance 636, so a current distance of 500 is reset to 300.
    /// </summary>
    private void ConfigureHexStructureSplitterLayout(bool forceReset = false)
    {
        int Scale(int px) => (int)Math.Round(px * (this.DeviceDpi / 96f));

        if (_hexSplitContainer == null)
            return;

        int clientWidth = Math.Max(0, _hexSplitContainer.ClientSize.Width);
        int splitterWidth = Math.Max(1, _hexSplitContainer.SplitterWidth);
        int hexMinWidth = Scale(560);
        int structureMinWidth = Scale(180);
        int structureDefaultWidth = Scale(300);
        int structureMaxWidth = Scale(420);

        int maxPanel2 = Math.Max(0, clientWidth - splitterWidth - 1);
        // On narrow windows each minimum shrinks to fit. For example a 600 px client gives a
        // Panel2 minimum of 560 and a Panel1 minimum of only 36, so every distance clamps to 36.
        int panel2Min = Math.Min(hexMinWidth, maxPanel2);
        _hexSplitContainer.Panel2MinSize = panel2Min;

        int remaining = Math.Max(0, clientWidth - splitterWidth - panel2Min);
        int panel1Min = Math.Min(structureMinWidth, Math.Max(0, remaining));
        _hexSplitContainer.Panel1MinSize = panel1Min;

        int maxDistance = Math.Max(panel1Min, clientWidth - splitterWidth - panel2Min);
        int defaultDistance = Math.Clamp(structureDefaultWidth, panel1Min, maxDistance);
        int upperDistance = Math.Clamp(structureMaxWidth, panel1Min, maxDistance);

        int current = _hexSplitContainer.SplitterDistance;
        // Without `forceReset`, a user-chosen splitter position is kept unless it falls outside
        // the allowed range.
        bool reset = forceReset || current < panel1Min || current > upperDistance;
        if (!reset)
            return;

        try
        {
            // A distance the container rejects raises `ArgumentException`, which is ignored so the
            // current position is kept.
            _hexSplitContainer.SplitterDistance = Math.Min(defaultDistance, upperDistance);
        }
        catch (ArgumentException)
        {
        }
    }

    private void ToggleHexStructurePanel(bool visible)
    {
        if (_hexSplitContainer == null)
            return;

        // Layout is suspended so the splitter is sized before Panel1 appears; the early return
        // inside `try` still runs `ResumeLayout` in `finally`.
        _hexSplitContainer.SuspendLayout();
        try
        {
            if (!visible)
            {
                _hexSplitContainer.Panel1Collapsed = true;
                return;
            }

            ConfigureHexStructureSplitterLayout(forceReset: true);
            _hexSplitContainer.Panel1Collapsed = false;
        }
        finally
        {
            _hexSplitContainer.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Rebinds the structure tree to a new file without a visible intermediate state. When there is
    /// no split container, only the view's file is set.
    /// </summary>
    private void RefreshHexStructurePanelInstant(string? filePath)
    {
        GalvomexLog.Info(GalvomexLogCategory.Hex, "HEX structure panel refresh requested",
            LogField.PrivatePath("path", filePath), LogField.Safe("hasSplitContainer", _hexSplitContainer != null));

        if (_hexSplitContainer == null)
        {
            _hexStructureView?.SetFile(filePath);
            return;
        }

        _hexSplitContainer.SuspendLayout();
        SuspendLayout();
        try
        {
            // Panel1 を一旦折り畳んだ状態でローカル幅上限を先に反映し、
            // うっすら表示される縮退状態を発生させない。
            _hexSplitContainer.Panel1Collapsed = true;
            ConfigureHexStructureSplitterLayout(forceReset: true);

            // 構造ツリーを先に再バインドしてから描画再開する。
            _hexStructureView?.SetFile(filePath);
            _hexSplitContainer.Panel1Collapsed = false;
        }
        finally
        {
            // Both layouts resume without running layout and are then laid out explicitly, so one
            // pass runs after both are resumed; invalidating the children forces the panels to
            // repaint.
            _hexSplitContainer.ResumeLayout(false);
            ResumeLayout(false);
            _hexSplitContainer.PerformLayout();
            PerformLayout();
            _hexSplitContainer.Invalidate(invalidateChildren: true);
        }
    }

    /// <summary>
    /// The folding manager is handed to the navigator even while it is hidden; the document itself
    /// is only attached when the navigator button is checked.
    /// </summary>
    private void RefreshNavigatorContext()
    {
        if (_symbolNavigatorView == null)
            return;

        _symbolNavigatorView.SetFoldingManager(_textView.Folding);
        if (!_navigatorButton.Checked)
            return;

        if (_document == null)
        {
            _symbolNavigatorView.SetContext(null, null, null);
            return;
        }

        _symbolNavigatorView.SetContext(_document, _document.FilePath, _textView.Folding);
    }

    /// <summary>
    /// The toolbar sizes are updated before the icons are rebuilt, so the icons are made at the new
    /// `ImageScalingSize`.
    /// </summary>
    protected void OnDpiChanged(EventArgs e)
    {
        ScaleToolbarForDpi();
        InitToolbarIcons();
    }

    /// <summary>
    /// Gives 20 px at 96 DPI and 30 px at 144 DPI, and never less than 20 px.
    /// </summary>
    private int GetToolbarIconSize()
    {
        float scale = this.DeviceDpi / 96f;
        return Math.Max(20, (int)Math.Round(20 * scale));
    }

    private void ScaleToolbarForDpi()
    {
        float scale = this.DeviceDpi / 96f;
        _searchTextBox.Width = (int)Math.Round(200 * scale);
        // The encoding combo box widths are fixed pixel values and are not DPI-scaled, unlike the
        // search box.
        _encodingComboBox.Width = 150;
        _encodingComboBox.ComboBox.DropDownWidth = 340;
        int iconSize = GetToolbarIconSize();
        _toolStrip.ImageScalingSize = new System.Drawing.Size(iconSize, iconSize);
    }

    private async Task CheckUpdateAutoAsync()
    {
        // The atomic flag lets only the first call run the check, however many times this is
        // invoked.
        if (Interlocked.CompareExchange(ref _autoUpdateCheckStarted, 1, 0) != 0)
            return;
        // The check waits eight seconds before starting.
        await Task.Delay(TimeSpan.FromSeconds(8));
        // The settings instance is captured before the await, so the check and the save use the
        // same object even if `_settings` is replaced meanwhile.
        var checkedSettings = _settings;
        try
        {
            var info = await UpdateCheckService.CheckAsync(checkedSettings, manual: false);
            if (_uiContext != null)
            {
                // The notification dialog is posted to the UI synchronization context because the
                // code after the await may not be on the UI thread. The skip action marks the
                // version in the current `_settings` and saves it.
                _uiContext.Post(_ =>
                {
                    if (info != null)
                        new UpdateNotifyDialog(info,
                            UpdateCheckService.CurrentVersion,
                            () => { UpdateCheckService.MarkSkipped(_settings, info); _settings.Save(); }
                        ).Show(this);
                }, null);
                return;
            }
            checkedSettings.Save();
        }
        catch { /* 自動チェック失敗は無視 */ }
    }

    /// <summary>
    /// The settings are saved after every successful check. Any exception is reported to the user
    /// with its message instead of being ignored.
    /// </summary>
    private async Task CheckUpdateManualAsync()
    {
        try
        {
            var info = await UpdateCheckService.CheckAsync(_settings, manual: true);
            _settings.Save();
            if (info != null)
                new UpdateNotifyDialog(info, UpdateCheckService.CurrentVersion, () =>
                {
                    UpdateCheckService.MarkSkipped(_settings, info);
                    _settings.Save();
                }).Show(this);
            else
                MessageBox.Show(this, Lang.T("Update.AlreadyLatest",
                    UpdateCheckService.CurrentVersion.ToString(3)),
                    Lang.T("Update.Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Lang.T("Update.CheckFailed", ex.Message),
                Lang.T("Update.Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Async void like `CloseFile`; it reopens the same path with its current encoding so changes
    /// made on disk are picked up.
    /// </summary>
    private async void ReloadFile()
    {
        if (_document == null) return;
        if (!await ConfirmAndLeaveHexEditModeAsync()) return;

        // The start timestamp feeds the elapsed-milliseconds fields of both the completion and
        // failure log entries.
        long startedTicks = Stopwatch.GetTimestamp();
        GalvomexLog.Info(GalvomexLogCategory.FileOpen, "File reload starting",
            LogField.PrivatePath("path", _document.FilePath), LogField.Safe("encoding", _document.Encoding.WebName),
            LogField.Safe("codePage", _document.Encoding.CodePage), LogField.Safe("previousSize", _document.FileSize),
            LogField.Safe("previousLineEstimate", _document.LineCountEstimate), LogField.Safe("previousLineExact", _document.LineCountExact));
        try
        {
            Cursor = Cursors.WaitCursor;
            // Pending operations are invalidated before `Reopen` so none of them run against the
            // old content.
            InvalidateDocumentOperations();
            _document.Reopen(_document.Encoding);
            _textView.Document = _document;
            _hexView.TextEncoding = _document.Encoding;
            // The HEX view is reopened only if it had already loaded this same file.
            if (_hexLoadedFilePath == _document.FilePath) _hexView.OpenFile(_document.FilePath);
            _filterView?.SetDocument(_document);
            // Folds hold offsets of the old text, so they are parsed again (or dropped when off).
            if (_textView.Folding != null) StartFolding(_document.FilePath);
            else { _foldingManager?.Dispose(); _foldingManager = null; }
            _textView.InvalidateView();
            UpdateAllStatus();
            // The exact line count is restarted only after the views and status are updated from
            // the reopened document.
            _document.StartExactLineCount();
            GalvomexLog.Info(GalvomexLogCategory.FileOpen, "File reload completed", LogField.PrivatePath("path", _document.FilePath),
                LogField.Safe("size", _document.FileSize), LogField.Safe("lineEstimate", _document.LineCountEstimate),
                LogField.Safe("lineExact", _document.LineCountExact), LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(startedTicks).TotalMilliseconds, 3)));
        }
        catch (Exception ex)
        {
            GalvomexLog.Exception(GalvomexLogCategory.FileOpen, ex, "File reload failed", LogField.PrivatePath("path", _document.FilePath), LogField.Safe("elapsedMs", Math.Round(Stopwatch.GetElapsedTime(startedTicks).TotalMilliseconds, 3)));
            MessageBox.Show(this, Lang.T("Msg.ReloadError", ex.Message),
                Lang.T("Common.Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    private void ShowFileInfo()
    {
        if (_document == null) return;
        // The line counts are read once here; the dialog gets the values as they are at the moment
        // it opens.
        var exact = _document.LineCountExact;
        var estimate = _document.LineCountEstimate;
        using var dlg = new FileInfoDialog(_document, exact, estimate);
        dlg.ShowDialog(this);
    }

    private void OpenMultiFileGrep()
    {
        // Only one grep window exists at a time; an open one is brought to the front instead of a
        // second being created.
        if (_multiGrepDialog != null && !_multiGrepDialog.IsDisposed)
        {
            _multiGrepDialog.Activate();
            return;
        }
        // The folder of the current file, if any, is the dialog's starting directory.
        string directory = _document == null
            ? ""
            : Path.GetDirectoryName(_document.FilePath) ?? "";
        // Results from the grep dialog open in the main window through `OpenFileAndJumpToOffset`.
        _multiGrepDialog = new MultiFileGrepDialog(
            directory,
            (path, offset) => OpenFileAndJumpToOffset(path, offset),
            _settings.SearchHistory,
            AddSearchHistory);
        _multiGrepDialog.Show(this);
    }

    private void OpenPatternAggregate()
    {
        if (_document == null)
        {
            MessageBox.Show(this, Lang.T("Msg.FileNotOpen"),
                Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // 選択範囲（現在の文字列選択から行範囲）を集計対象に渡す
        long? selectionStartLine = null;
        long? selectionEndLine = null;
        long sl = _textView.SelectionStartLine;
        long el = _textView.SelectionEndLine;
        // A range is passed only when the selection starts and ends on different lines; no
        // selection or a one-line selection leaves both bounds null.
        if (sl >= 0 && el >= 0 && sl != el)
        {
            selectionStartLine = sl;
            selectionEndLine = el;
        }
        var dlg = new PatternAggregateDialog(
            _document,
            onJump: offset =>
            {
                // The current position is pushed first so navigation back returns to where the
                // user was before the jump.
                _textView.PushNavHistory();
                _textView.ScrollToFileOffset(offset, highlight: true, usePrecomputedLine: false, lineNumber: null,
                    onDemandRegionScan: true, forceCenter: true, precomputedLine: null);
                Activate();
            },
            onSendToFilter: lines =>
            {
                // Sending to the filter fills the filter panel with the lines, marks their hits in
                // the text view from index 0, expands the filter panel and updates the hit count
                // label.
                if (_filterView == null) return;
                _filterView.SetDocument(_document);
                _filterView.SetResults(lines);
                _textView.SetSearchHits(_filterView.GetHitOffsets(), 0);
                if (_splitContainer != null) _splitContainer.Panel2Collapsed = false;
                _filterButton.Checked = true;
                _hitCountLabel.Text = $"{lines.Count:N0} hits";
                Activate();
            },
            selStart: selectionStartLine,
            selEnd: selectionEndLine,
            history: _settings.SearchHistory,
            onAddHistory: AddSearchHistory
        );
        dlg.Show(this);
    }

    private void OpenRegexExtract()
    {
        if (_document == null)
        {
            MessageBox.Show(this, Lang.T("Msg.FileNotOpen"),
                Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The same multi-line selection rule as the pattern aggregate dialog decides the range
        // passed here.
        long? selectionStartLine = null;
        long? selectionEndLine = null;
        long sl = _textView.SelectionStartLine;
        long el = _textView.SelectionEndLine;
        if (sl >= 0 && el >= 0 && sl != el)
        {
            selectionStartLine = sl;
            selectionEndLine = el;
        }
        var dlg = new RegexExtractDialog(
            _document,
            selectionStartLine, selectionEndLine,
            _settings.SearchHistory, AddSearchHistory);
        dlg.Show(this);
    }

    /// <summary>
    /// If the path is the open file, the view only scrolls (with history pushed); otherwise the
    /// file is opened first.
    /// </summary>
    private void OpenFileAndJumpToOffset(string filePath, long byteOffset)
    {
        if (_document != null && PathsEqual(_document.FilePath, filePath))
        {
            _textView.PushNavHistory();
            _textView.ScrollToFileOffset(byteOffset, highlight: true, usePrecomputedLine: false, lineNumber: null,
                onDemandRegionScan: true, forceCenter: true, precomputedLine: null);
            Activate();
            return;
        }
        // 別ファイル
        OpenFile(filePath, null, true);
        // For a different file, offset 0 does not trigger a scroll.
        if (byteOffset > 0)
            _textView.ScrollToFileOffset(byteOffset, highlight: true, usePrecomputedLine: false, lineNumber: null,
                onDemandRegionScan: true, forceCenter: true, precomputedLine: null);
    }

    /// <summary>
    /// Paths are normalised to full paths before comparing; if normalisation throws, the raw
    /// strings are compared. The comparison ignores case, so "C:\Logs\a.txt" equals
    /// "c:\logs\A.TXT".
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            left = Path.GetFullPath(left);
            right = Path.GetFullPath(right);
        }
        catch { }
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private void OpenFindDialog()
    {
        // The dialog and its `FindRequested` handler are created once; later calls reuse them
        // until the window is disposed.
        if (_findDialog == null || _findDialog.IsDisposed)
        {
            _findDialog = new FindDialog();
            _findDialog.FindRequested += (_, args) =>
            {
                FindWithOptions(args.Pattern, args.Options, args.Forward);
            };
            _findDialog.SetSettings(_settings);
        }

        // History is refreshed on every open, and the trimmed toolbar query seeds the pattern.
        _findDialog.SetHistory(_settings.SearchHistory);
        string currentQuery = _searchTextBox.Text.Trim();
        _findDialog.ActivateWithPattern(currentQuery);
    }

    /// <summary>
    /// True only when the search box is both on the toolbar and visible.
    /// </summary>
    private bool IsSearchBoxVisibleOnToolbar()
        => _toolStrip.Items.Contains(_searchTextBox) && _searchTextBox.Visible;

    // ── AI Q&A ────────────────────────────────────────────────────────────

    private void OpenAiQuestionDialog()
    {
        // If AI is disabled in settings, only a message is shown and no dialog is created.
        if (!_settings.AiEnabled)
        {
            MessageBox.Show(this, Lang.T("AiQuestion.NotEnabled"),
                Lang.T("Menu.Tools.AiQuestion"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_aiQuestionDialog == null || _aiQuestionDialog.IsDisposed)
        {
            _aiQuestionDialog = new AiQuestionDialog(_settings);
            // The dialog can ask for a fresh context later; the callback rebuilds it from the
            // current selection or caret line.
            _aiQuestionDialog.GetContextCallback = () =>
                _aiQuestionDialog.SetContext(BuildAiContext());
            _aiQuestionDialog.JumpToLineCallback = lineNum =>
            {
                // Lines from the dialog are one-based and are converted to the view's zero-based
                // index, clamped at 0.
                _textView.GoToLine(Math.Max(0, lineNum - 1));
                Activate();
            };
        }
        _aiQuestionDialog.ActivateWithContext(BuildAiContext());
    }

    /// <summary>AI に渡す文脈テキスト。行番号付きの選択範囲優先、選択なしならキャレット行。</summary>
    private string BuildAiContext()
    {
        string sel = _textView.GetSelectedText();
        if (string.IsNullOrWhiteSpace(sel))
        {
            long line = (_textView.CaretLine ?? 0) + 1;
            return $"[Line {line}] {_textView.GetCurrentLineText()}";
        }
        // 行番号を付加して表示用に統一（AI は行番号で再度ジャンプできる）
        long startLine = _textView.SelectionStartLine + 1; // 1-based
        string[] lines = sel.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        int count = lines.Length;
        if (count > 0 && string.IsNullOrEmpty(lines[count - 1])) count--; // 末尾の空行を除外
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < count; i++)
            sb.AppendLine($"[Line {startLine + i}] {lines[i]}");
        return sb.ToString().TrimEnd();
    }

    private void OpenCommandPalette()
    {
        // Menus whose items change at run time (recent files, scripts, sync scroll) are rebuilt
        // first, so the commands collected from the menu strip are current.
        if (_paletteRecentMenuMI != null)
            UpdateRecentFilesMenu(_paletteRecentMenuMI);
        RebuildScriptMenu();
        if (_syncScrollMI != null)
            BuildSyncScrollMenu(_syncScrollMI);

        var commands = CommandPaletteForm.CollectFromMenuStrip(_menuStrip);
        // The palette is modal and disposed by `using` after it closes; it takes the theme
        // resolved from the current settings.
        using var palette = new CommandPaletteForm(commands, ResolveTheme(_settings));
        palette.Owner = this;
        palette.ShowDialog(this);
    }
}
