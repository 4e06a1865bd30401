/*
 * Handles several main-window jobs: startup arguments, background line filtering, ZIP export and
 * import of settings and bookmarks, the settings dialog, a single process monitor window and the
 * recent-files menu. Command-line handling opens the file before it jumps to a line, searches or
 * seeks a timestamp, so those steps act on the newly opened document. Export and import each show
 * a small modal checkbox dialog and stage files in a fresh temp folder. Import and the settings
 * dialog both replace _settings, then reload key bindings, menus, settings and the open file's
 * extension preset. OpenSettings passes ExportSettings, ImportSettings and PreviewTheme to the
 * settings dialog as callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm : Form
{
    private void HandleCommandLineArgs(string[] args)
    {
        string? openPath = null;
        long? gotoLine = null;
        string? searchText = null;
        string? timestampArg = null;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // The ++i consumes the value even when it does not parse as a number, so "--line abc"
            // is dropped rather than being tried as a file path. A flag given as the last argument
            // fails the bounds check and is then rejected by the "--" test below.
            if (arg == "--line" && i + 1 < args.Length)
            {
                if (long.TryParse(args[++i], out var l))
                    gotoLine = l;
                continue;
            }
            if (arg == "--search" && i + 1 < args.Length)
            {
                searchText = args[++i];
                continue;
            }
            if ((arg == "--goto-timestamp" || arg == "--ts") && i + 1 < args.Length)
            {
                timestampArg = args[++i];
                continue;
            }
            // Unknown "--" options and paths that do not exist are ignored without any message.
            if (!arg.StartsWith("--") && File.Exists(arg))
                openPath = arg;
        }

        if (openPath != null)
            OpenFile(openPath);

        // The argument is one-based, so 10 becomes 9; zero or a negative number clamps to 0.
        if (gotoLine.HasValue)
            _textView.GoToLine(Math.Max(0, gotoLine.Value - 1));

        if (searchText != null)
        {
            _searchTextBox.Text = searchText;
            FindNext();
        }

        if (timestampArg != null)
            GotoTimestamp(timestampArg);
    }

    /// <summary>
    /// Runs the pattern through the filter view on a BackgroundWorker and, on completion, pushes
    /// the results into the filter list, the text view's hit markers and the hit counter. A blank
    /// pattern clears the results at once without starting a worker. A new call asks the previous
    /// worker to cancel and replaces the field with a new one.
    /// </summary>
    private void RunFilter(string pattern)
    {
        if (_filterView is null || _document is null)
            return;

        if (string.IsNullOrWhiteSpace(pattern))
        {
            _filterView.SetResults([]);
            ResetSearchLabel();
            return;
        }

        _filterWorker?.CancelAsync();
        _filterWorker = new BackgroundWorker { WorkerSupportsCancellation = true };

        // Read here on the UI thread because DoWork runs on a pool thread, where WinForms controls
        // must not be touched.
        var isRegex = _regexToggleButton.Checked;
        _filterWorker.DoWork += (_, e) =>
        {
            if (_filterView is null) return;
            var results = _filterView.BuildResults(pattern, isRegex, ignoreCase: true);
            e.Result = results;
        };

        // Started from the UI thread, this handler runs on that thread, so it can update controls
        // directly.
        _filterWorker.RunWorkerCompleted += (_, e) =>
        {
            // Cancelled is tested before Result because reading Result of a cancelled run throws.
            if (e.Cancelled || e.Result is null) return;
            if (_filterView is null) return;
            if (e.Result is not List<FilterView.FilterLine> results) return;
            _filterView.SetResults(results);
            _textView.SetSearchHits(_filterView.GetHitOffsets(), 0);
            // The N0 format adds group separators for the current culture, for example 12345 shows
            // as "12,345 hits".
            _hitCountLabel.Text = $"{results.Count:N0} hits";
        };

        _filterWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Lets the user choose which of settings, bookmarks and highlights to export, then asks for a
    /// target path. It copies the chosen files into a temp folder and zips that folder to the
    /// target. Any exception during staging or zipping is caught and shown as an error message.
    /// </summary>
    private void ExportSettings()
    {
        // Caps checkbox width at 560 logical pixels; at 144 DPI this is 840 physical pixels.
        var contentWidth = (int)Math.Round(560 * (this.DeviceDpi / 96f));
        using var dialog = new Form
        {
            Text = Lang.T("Export.DialogTitle"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            AutoScaleMode = AutoScaleMode.Font,
            AutoScaleDimensions = new SizeF(7f, 15f),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12)
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 4,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (var i = 0; i < 4; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var chkSettings = new CheckBox
        {
            Text = Lang.T("Export.Settings"),
            Checked = true,
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 2),
            MaximumSize = new Size(contentWidth, 0)
        };
        var chkBookmarks = new CheckBox
        {
            Text = Lang.T("Export.Bookmarks"),
            Checked = true,
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 2),
            MaximumSize = new Size(contentWidth, 0)
        };
        var chkHighlights = new CheckBox
        {
            Text = Lang.T("Export.Highlight"),
            Checked = true,
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 8),
            MaximumSize = new Size(contentWidth, 0)
        };
        // Adds room for the check glyph and its gap. Labels measuring 150, 170 and 120 at 96 DPI
        // give a preferred width of 170 + 28 = 198.
        var checkboxExtra = (int)Math.Round(28 * (this.DeviceDpi / 96f));
        var preferredCheckboxWidth = Math.Max(TextRenderer.MeasureText(chkSettings.Text, chkSettings.Font).Width,
            Math.Max(TextRenderer.MeasureText(chkBookmarks.Text, chkBookmarks.Font).Width,
                TextRenderer.MeasureText(chkHighlights.Text, chkHighlights.Font).Width))
            + checkboxExtra;
        // The minimum never exceeds contentWidth, so a long translated label wraps inside the cap
        // instead of widening the dialog.
        layout.MinimumSize = new Size(Math.Min(preferredCheckboxWidth, contentWidth), 0);
        layout.MaximumSize = new Size(contentWidth, 0);

        // Adds the 24 px horizontal padding plus 24 more, with a floor of 360 scaled. With 198:
        // 198 + 24 + 24 = 246, so the dialog is 360 wide at 96 DPI.
        var dialogWidth = Math.Max(
            preferredCheckboxWidth + dialog.Padding.Horizontal + 24,
            (int)Math.Round(360 * (this.DeviceDpi / 96f)));
        dialog.MinimumSize = new Size(dialogWidth, 0);

        var btnOk = new Button { Text = Lang.T("Export.Button"), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        DialogLayoutHelper.ConfigureButton(dialog, btnOk, DialogLayoutHelper.WideButtonWidth);
        DialogLayoutHelper.ConfigureButton(dialog, btnCancel, DialogLayoutHelper.StandardButtonWidth);
        var buttonsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        // With RightToLeft flow the first control added sits rightmost, so Cancel is on the right
        // and OK to its left.
        buttonsPanel.Controls.Add(btnCancel);
        buttonsPanel.Controls.Add(btnOk);

        layout.Controls.Add(chkSettings, 0, 0);
        layout.Controls.Add(chkBookmarks, 0, 1);
        layout.Controls.Add(chkHighlights, 0, 2);
        layout.Controls.Add(buttonsPanel, 0, 3);

        dialog.Controls.Add(layout);
        // Enter triggers export and Escape cancels.
        dialog.AcceptButton = btnOk;
        dialog.CancelButton = btnCancel;

        // Cancelling here or in the save dialog returns before anything is written.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        using var dlg = new SaveFileDialog
        {
            Title = Lang.T("FileDialog.ExportTitle"),
            Filter = "ZIP|*.zip",
            FileName = $"Galvomex_export_{DateTime.Now:yyyyMMdd_HHmmss}.zip"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // The temp folder name uses the first 8 hex digits of a new GUID, so repeated exports
            // do not share a folder.
            var tmp = Path.Combine(Path.GetTempPath(), "GalvomexExport_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(tmp);

            // A settings file that does not exist yet is left out of the ZIP without an error.
            if (chkSettings.Checked)
            {
                var src = AppPaths.SettingsFile;
                if (File.Exists(src))
                    File.Copy(src, Path.Combine(tmp, "settings.json"), true);
            }

            if (chkBookmarks.Checked)
            {
                var src = AppPaths.BookmarksDir;
                if (Directory.Exists(src))
                {
                    var dst = Path.Combine(tmp, "bookmarks");
                    Directory.CreateDirectory(dst);
                    // Only top-level files matching *.bookmarks.json are copied; subfolders and
                    // other files are skipped.
                    foreach (var f in Directory.GetFiles(src, "*.bookmarks.json"))
                        File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
                }
            }

            // highlights are stored inside settings.json — if not needed, strip them
            if (!chkHighlights.Checked && chkSettings.Checked)
            {
                // Highlights exist only inside settings.json, so the highlight box changes the
                // export only when settings are also exported. Only the staged copy is edited; the
                // live settings file is untouched.
                var stPath = Path.Combine(tmp, "settings.json");
                if (File.Exists(stPath))
                {
                    var json = File.ReadAllText(stPath);
                    var st = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json);
                    if (st != null)
                    {
                        st.HighlightRules.Clear();
                        // The file is written back indented, so its formatting can differ from the
                        // source file even though only the highlight list was emptied.
                        File.WriteAllText(stPath, System.Text.Json.JsonSerializer.Serialize(st, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                    }
                }
            }

            // CreateFromDirectory throws if the target file already exists, so a file the user
            // chose to overwrite is deleted first.
            if (File.Exists(dlg.FileName))
                File.Delete(dlg.FileName);
            System.IO.Compression.ZipFile.CreateFromDirectory(tmp, dlg.FileName);
            Directory.Delete(tmp, true);

            MessageBox.Show(
                this,
                Lang.T("Msg.ExportDone", dlg.FileName),
                Lang.T("Common.Complete"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                Lang.T("Msg.ExportError", ex.Message),
                Lang.T("Common.Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Asks for a ZIP first, then for which parts to import. It returns true only when extraction
    /// and applying finish; a cancel or any exception returns false. Any exception is shown as an
    /// error message.
    /// </summary>
    private bool ImportSettings()
    {
        // Same DPI-based sizing as the export dialog.
        var contentWidth = (int)Math.Round(560 * (this.DeviceDpi / 96f));
        using var dlg = new OpenFileDialog
        {
            Title = Lang.T("FileDialog.ImportTitle"),
            Filter = "ZIP|*.zip"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;

        using var dialog = new Form
        {
            Text = Lang.T("Import.DialogTitle"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            AutoScaleMode = AutoScaleMode.Font,
            AutoScaleDimensions = new SizeF(7f, 15f),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12)
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 4,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (var i = 0; i < 4; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var chkSettings = new CheckBox
        {
            Text = Lang.T("Import.Settings"),
            Checked = true,
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 2),
            MaximumSize = new Size(contentWidth, 0)
        };
        var chkBookmarks = new CheckBox
        {
            Text = Lang.T("Import.Bookmarks"),
            Checked = true,
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 2),
            MaximumSize = new Size(contentWidth, 0)
        };
        var chkHighlights = new CheckBox
        {
            Text = Lang.T("Import.Highlight"),
            Checked = true,
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 8),
            MaximumSize = new Size(contentWidth, 0)
        };
        var checkboxExtra = (int)Math.Round(28 * (this.DeviceDpi / 96f));
        var preferredCheckboxWidth = Math.Max(TextRenderer.MeasureText(chkSettings.Text, chkSettings.Font).Width,
            Math.Max(TextRenderer.MeasureText(chkBookmarks.Text, chkBookmarks.Font).Width,
                TextRenderer.MeasureText(chkHighlights.Text, chkHighlights.Font).Width))
            + checkboxExtra;
        layout.MinimumSize = new Size(Math.Min(preferredCheckboxWidth, contentWidth), 0);
        layout.MaximumSize = new Size(contentWidth, 0);

        var dialogWidth = Math.Max(
            preferredCheckboxWidth + dialog.Padding.Horizontal + 24,
            (int)Math.Round(360 * (this.DeviceDpi / 96f)));
        dialog.MinimumSize = new Size(dialogWidth, 0);

        var btnOk = new Button { Text = Lang.T("Import.Button"), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        DialogLayoutHelper.ConfigureButton(dialog, btnOk, DialogLayoutHelper.WideButtonWidth);
        DialogLayoutHelper.ConfigureButton(dialog, btnCancel, DialogLayoutHelper.StandardButtonWidth);
        var buttonsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        buttonsPanel.Controls.Add(btnCancel);
        buttonsPanel.Controls.Add(btnOk);

        layout.Controls.Add(chkSettings, 0, 0);
        layout.Controls.Add(chkBookmarks, 0, 1);
        layout.Controls.Add(chkHighlights, 0, 2);
        layout.Controls.Add(buttonsPanel, 0, 3);

        dialog.Controls.Add(layout);
        dialog.AcceptButton = btnOk;
        dialog.CancelButton = btnCancel;

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return false;

        try
        {
            // Extraction goes into a folder named with 8 hex digits of a new GUID.
            var tmp = Path.Combine(Path.GetTempPath(), "GalvomexImport_" + Guid.NewGuid().ToString("N")[..8]);
            // The staging folder is new, so extraction has nothing to overwrite (net48 has no
            // overwrite overload).
            System.IO.Compression.ZipFile.ExtractToDirectory(dlg.FileName, tmp);

            // A ZIP without settings.json leaves the current settings in place, and a JSON file
            // that deserializes to null is skipped.
            if (chkSettings.Checked)
            {
                var stPath = Path.Combine(tmp, "settings.json");
                if (File.Exists(stPath))
                {
                    var json = File.ReadAllText(stPath);
                    var st = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json);
                    if (st != null)
                    {
                        // The imported settings replace the current ones entirely, so with this
                        // box cleared the result has no highlight rules at all, not the rules that
                        // were in use before.
                        if (!chkHighlights.Checked)
                            st.HighlightRules.Clear();

                        // _settings is assigned before the reload calls below because they read
                        // from it. It is saved before anything else is applied.
                        _settings = st;
                        _settings.Save();
                        KeyBindingManager.Load(_settings.KeyBindings);
                        ApplyKeyBindingsToMenus();
                        ApplySettings(_settings);
                        if (_document != null)
                            ApplyExtensionPreset(_document.FilePath);
                    }
                }
            }

            if (chkBookmarks.Checked)
            {
                var bmSrc = Path.Combine(tmp, "bookmarks");
                if (Directory.Exists(bmSrc))
                {
                    // Imported bookmark files overwrite files with the same name; other existing
                    // bookmark files stay.
                    var bmDst = AppPaths.BookmarksDir;
                    Directory.CreateDirectory(bmDst);
                    foreach (var f in Directory.GetFiles(bmSrc, "*.bookmarks.json"))
                        File.Copy(f, Path.Combine(bmDst, Path.GetFileName(f)), true);
                }
            }

            Directory.Delete(tmp, true);

            MessageBox.Show(
                this,
                Lang.T("Msg.ImportDone"),
                Lang.T("Common.Complete"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                Lang.T("Msg.ImportError", ex.Message),
                Lang.T("Common.Error"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Hides the drop-down of every top-level menu item. Refresh then repaints the window at once,
    /// so closed menus do not stay visible until the next paint.
    /// </summary>
    private void CloseAllMenus()
    {
        foreach (ToolStripItem item in _menuStrip.Items)
        {
            if (item is ToolStripMenuItem top)
                top.HideDropDown();
        }
        Refresh();
    }

    private void OpenSettings()
    {
        // Theme name, highlight signature and language are captured before the dialog runs,
        // because dlg.Result replaces _settings and the old values would be lost.
        var previousThemeName = _settings.LastThemeName;
        var previousHighlightSignature = HighlightRulesSignature(_settings.HighlightRules);
        string oldLanguage = _settings.Language;
        // Export, import and live theme preview are passed in as callbacks, so the dialog can call
        // them while it is still open.
        using var dlg = new SettingsDialog(_settings, ExportSettings, ImportSettings, PreviewTheme);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            // On cancel the theme resolved from the unchanged settings undoes the live preview.
            PreviewTheme(ResolveTheme(_settings));
            return;
        }

        _settings = dlg.Result;
        // A theme change is reported whenever the name differs by ordinal comparison; highlight
        // changes below are reported only while recording.
        if (!string.Equals(previousThemeName, _settings.LastThemeName, StringComparison.Ordinal))
            _macroRecorder.RecordSetTheme(_settings.LastThemeName);

        // Any change to the rule list is recorded as a clear followed by one add per rule, so
        // replay rebuilds the whole list. An empty fore color is recorded as "#000000" and an
        // empty back color as "".
        if (_macroRecorder.IsRecording && !string.Equals(previousHighlightSignature, HighlightRulesSignature(_settings.HighlightRules), StringComparison.Ordinal))
        {
            _macroRecorder.RecordClearGlobalHighlights();
            foreach (var rule in _settings.HighlightRules)
            {
                _macroRecorder.RecordAddHighlight(
                    rule.Keyword,
                    string.IsNullOrEmpty(rule.ForeColor) ? "#000000" : rule.ForeColor,
                    string.IsNullOrEmpty(rule.BackColor) ? "" : rule.BackColor,
                    rule.IsRegex,
                    rule.MatchCase);
            }
        }

        // Same apply order as after an import, except that the save comes after the settings are
        // applied.
        KeyBindingManager.Load(_settings.KeyBindings);
        ApplyKeyBindingsToMenus();
        ApplySettings(_settings);
        if (_document != null)
            ApplyExtensionPreset(_document.FilePath);
        _settings.Save();
        // The language change only triggers a message; the new texts are not applied to the open
        // window here.
        if (_settings.Language != oldLanguage)
            MessageBox.Show(this, Lang.T("Settings.General.LanguageChangedMsg"),
                Lang.T("Common.Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Builds one string for a rule list, with fields joined by U+0002 and rules by U+0001. Two
    /// lists match only when they hold the same rules in the same order. A rule with keyword ERROR,
    /// fore color #FF0000, empty back color, IsRegex false and MatchCase true gives
    /// "ERROR␂#FF0000␂␂False␂True".
    /// </summary>
    private static string HighlightRulesSignature(IEnumerable<SavedHighlightRule> rules)
        => string.Join(
            "\u0001",
            rules.Select(r => $"{r.Keyword}\u0002{r.ForeColor}\u0002{r.BackColor}\u0002{r.IsRegex}\u0002{r.MatchCase}"));

    /// <summary>
    /// Keeps a single modeless monitor window. A live window is restored from minimized and brought
    /// to the front. Once the window closes, FormClosed clears the field, so the next call creates
    /// a new one.
    /// </summary>
    private void ShowProcessMonitor()
    {
        if (_processMonitorDialog is { IsDisposed: false })
        {
            if (_processMonitorDialog.WindowState == FormWindowState.Minimized)
                _processMonitorDialog.WindowState = FormWindowState.Normal;
            _processMonitorDialog.Activate();
            return;
        }

        _processMonitorDialog = new ProcessMonitorDialog();
        _processMonitorDialog.ApplyTheme(ResolveTheme(_settings));
        _processMonitorDialog.FormClosed += (_, _) => _processMonitorDialog = null;
        // Showing the window with this form as owner keeps it above the main window and minimizes
        // it together with the main window.
        _processMonitorDialog.Show(this);
    }

    /// <summary>
    /// Rebuilds the menu from _settings.RecentFiles in list order. An empty list gets only a
    /// disabled placeholder and no clear item.
    /// </summary>
    private void UpdateRecentFilesMenu()
    {
        _recentFilesMenu.DropDownItems.Clear();
        if (_settings.RecentFiles.Count == 0)
        {
            _recentFilesMenu.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Menu.File.RecentNone")) { Enabled = false });
            return;
        }

        foreach (var path in _settings.RecentFiles)
        {
            var captured = path;
            // The label shows only the file name, so files with the same name in different folders
            // are told apart by the tooltip's full path.
            var item = new ToolStripMenuItem(Path.GetFileName(path), null, (_, _) => OpenFile(captured))
            {
                ToolTipText = path
            };
            _recentFilesMenu.DropDownItems.Add(item);
        }

        _recentFilesMenu.DropDownItems.Add(new ToolStripSeparator());
        // Clears the list in memory and rebuilds the menu, which then shows the disabled
        // placeholder.
        _recentFilesMenu.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Menu.File.RecentClear"), null, (_, _) =>
        {
            _settings.RecentFiles.Clear();
            UpdateRecentFilesMenu();
        }));
    }
}
