/*
 * Drives the real main window and its dialogs end to end, reading private fields with F, calling
 * private methods with Call, and running the message loop with Pump until a condition holds or a
 * timeout passes. MainForm is built after the settings it should see are written to disk, so each
 * test calls Save before Form. A modal dialog blocks the calling thread, so those tests start a
 * WinForms timer whose ticks find the top modal form and fill in, accept or close it. Every window
 * a test opens goes into _forms, which Dispose releases before resetting the static key bindings.
 */
using System.Diagnostics;
using System.Reflection;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

// Tools, customisation, window and help jobs (J56-J82) through the real MainForm and dialogs.
public class JobsToolsTests : IDisposable
{
    /// <summary>
    /// Reaches public and private instance members, so F and Call can read MainForm internals;
    /// static members are not matched.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory and files
    /// such as a.log never collide.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jt-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Kept here so Dispose can release the windows even when an assertion fails partway through.
    /// </summary>
    readonly List<Form> _forms = new();

    /// <summary>
    /// Each test starts from default settings on disk; a test that needs other settings calls Save
    /// again before opening a form.
    /// </summary>
    public JobsToolsTests() => Save(new AppSettings());

    public void Dispose()
    {
        foreach (var f in _forms) f.Dispose();
        // Loads a freshly constructed binding set into the static KeyBindingManager, so bindings
        // loaded during one test do not carry into the next.
        KeyBindingManager.Load(new());
    }

    static void Save(AppSettings s)
    {
        Directory.CreateDirectory(AppPaths.DataRoot);
        // Set on every saved settings object, whatever the caller passed, so captions looked up
        // through Lang.T resolve in one known language.
        s.Language = "en";
        s.UpdateCheckEnabled = false;
        s.Save();
    }
    /// <summary>
    /// A missing field makes GetField return null and the call then throws, so a renamed field
    /// fails the test loudly rather than silently.
    /// </summary>
    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;
    /// <summary>
    /// The method is looked up by name alone, so a name with several overloads throws instead of
    /// choosing one.
    /// </summary>
    static object? Call(object o, string name, params object?[] a) => o.GetType().GetMethod(name, Any)!.Invoke(o, a);
    /// <summary>
    /// Depth-first list of every descendant control, each placed before its own children; the root
    /// control itself is not included.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    /// <summary>
    /// Flattens nested drop-down menus in the same order; separators and other non-menu items are
    /// skipped.
    /// </summary>
    static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection c) =>
        c.OfType<ToolStripMenuItem>().SelectMany(m => Items(m.DropDownItems).Prepend(m));
    /// <summary>
    /// Runs the message loop in 10 ms steps until the condition holds or ms elapses, then returns
    /// the condition's final value. Pump(() =&gt; false, n) is therefore a plain n-millisecond wait
    /// that keeps events flowing.
    /// </summary>
    static bool Pump(Func<bool> until, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return until();
    }

    MainForm Form(string? name = null)
    {
        var args = new List<string>();
        if (name != null)
        {
            args.Add(Path.Combine(_dir, name));
            File.WriteAllLines(args[0], Enumerable.Range(1, 300).Select(i => "line " + i));
        }
        var f = new MainForm(args.ToArray());
        _forms.Add(f);
        f.Show();
        // With no file there is nothing to load, so the condition holds at once.
        Pump(() => name == null || F<object?>(f, "_document") != null);
        Pump(() => false, 200);
        return f;
    }
    static LargeFileTextView View(MainForm f) => F<LargeFileTextView>(f, "_textView");

    [Fact]
    public void ExternalEditor_GetsTheTemplateFilledWithFileAndLine()
    {
        // The editor is a shell script that writes its arguments into ed.out, so the test can read
        // back exactly the command line it received.
        var script = Path.Combine(_dir, "ed.sh");
        var output = Path.Combine(_dir, "ed.out");
        File.WriteAllText(script, $"#!/bin/sh\necho \"$@\" > {output}\n");
        // The script has to be executable before the main window can start it.
        Process.Start("chmod", "+x " + script)!.WaitForExit();
        Save(new AppSettings { ExternalEditor = script, ExternalEditorArgs = "-l {line} -c {col} {file}" });
        var f = Form("a.log");
        View(f).GoToLine(40);
        // A short wait so the jump is handled before the menu command reads the position.
        Pump(() => false, 300);
        F<ToolStripMenuItem>(f, "_extEditMI").PerformClick();
        // The editor runs as a separate process, so the output file is polled until its contents
        // appear.
        Assert.True(Pump(() => File.Exists(output) && File.ReadAllText(output).Length > 0));
        Assert.Equal($"-l 41 -c 1 {Path.Combine(_dir, "a.log")}", File.ReadAllText(output).Trim());
    }

    [Fact]
    public void CommandPalette_FindsAndRunsAMenuCommand()
    {
        var f = Form();
        // The palette is built from the main window's own menu strip, so running an entry runs the
        // real menu command.
        using var palette = new CommandPaletteForm(CommandPaletteForm.CollectFromMenuStrip(F<MenuStrip>(f, "_menuStrip")));
        palette.Show();
        // The search text narrows the list so that ExecuteSelected reaches the always-on-top
        // command.
        All(palette).OfType<TextBox>().First().Text = "on top";
        Call(palette, "ExecuteSelected");
        // Always on top (J75) sets TopMost and the toolbar button together.
        Assert.True(f.TopMost);
        Assert.True(F<ToolStripButton>(f, "_alwaysOnTopToolbarButton").Checked);
    }

    [Fact]
    public void ThemeEditor_SavesJsonThatLoadsBack()
    {
        // Nine presets are expected; preset 3 is round-tripped below.
        Assert.Equal(9, ViewerTheme.Presets.Length);
        using var dlg = new ThemeEditorDialog(ViewerTheme.Presets[3]);
        // Called the way a button click would call it, with a null sender.
        Call(dlg, "OnOk", null, EventArgs.Empty);
        // The saved file must lie under the themes directory and load back with the preset's name
        // and background.
        var (theme, _) = ViewerTheme.LoadFromJson(dlg.SavedJsonPath!);
        Assert.StartsWith(AppPaths.ThemesDir, dlg.SavedJsonPath);
        Assert.Equal(ViewerTheme.Presets[3].Name, theme!.Name);
        Assert.Equal(ViewerTheme.Presets[3].Background.ToString(), theme.Background.ToString());
    }

    [Fact]
    public void Settings_ThemeEditorPreviewsOnTheViewAndCancelUndoesIt()
    {
        var f = Form("a.log");
        var before = View(f).BackColor;
        Color? previewed = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // Each tick handles the current innermost modal form. The first is the settings dialog: it
        // selects the theme page and preset 1, then clicks Custom. Next comes the editor: Reset is
        // pressed, the view's color is recorded and the editor is closed. After that, any other
        // modal form, including the settings dialog itself, is closed without OK, which
        // OpenSettings must treat as a cancel.
        timer.Tick += (_, _) =>
        {
            // The editor opens on top of the settings dialog, so the last modal form is the
            // innermost one.
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
            if (top is ThemeEditorDialog editor)
            {
                // The view's color is read while the editor is still open. It must already show
                // preset 1, the preset chosen in settings.
                All(editor).OfType<Button>().First(b => b.Text == Lang.T("ThemeEditor.BtnReset")).PerformClick();
                previewed = View(f).BackColor;
                editor.Close();
            }
            else if (top is SettingsDialog dlg && previewed == null)
            {
                // The navigation list comes first; page 2 holds the theme.
                All(dlg).OfType<ListBox>().First().SelectedIndex = 2;
                // The theme combo is the one that lists preset 1's name.
                All(dlg).OfType<ComboBox>().First(c => c.Items.Contains(ViewerTheme.Presets[1].Name)).SelectedIndex = 1;
                // The editor opens modally, so the click runs after this tick.
                dlg.BeginInvoke(() => All(dlg).OfType<Button>().First(b => b.Text == Lang.T("Settings.View.ThemeCustom")).PerformClick());
            }
            else top?.Close();
        };
        timer.Start();
        Call(f, "OpenSettings");
        // During the preview the view showed preset 1's background.
        Assert.Equal(((Color)ViewerTheme.Presets[1].Background).ToArgb(), previewed?.ToArgb());
        // Closing the dialogs without OK must restore the original color.
        Assert.Equal(before, View(f).BackColor);
    }

    [Fact]
    public void Settings_HighlightRuleTypedIntoTheNewRowIsKept()
    {
        var f = Form("a.log");
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Stopping the timer makes the handler act only once.
            if (Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal) is not SettingsDialog dlg) return;
            timer.Stop();
            // Page 4 holds the highlight rules.
            All(dlg).OfType<ListBox>().First().SelectedIndex = 4;
            var grid = All(dlg).OfType<DataGridView>().First(g => g.Columns.Contains("Keyword"));
            // The grid's new-row placeholder; text typed there becomes a rule only if the edit is
            // committed.
            grid.CurrentCell = grid.Rows[grid.NewRowIndex].Cells["Keyword"];
            grid.BeginEdit(true);
            grid.EditingControl.Text = "ERROR";
            // Commits the cell before the dialog is accepted, so the typed text is in the grid
            // when OK reads it.
            grid.EndEdit();
            dlg.AcceptButton.PerformClick();
        };
        timer.Start();
        Call(f, "OpenSettings");
        // Exactly one rule must be saved, with keyword ERROR, and no empty rule from the
        // placeholder row.
        Assert.Equal(["ERROR"], F<AppSettings>(f, "_settings").HighlightRules.Select(r => r.Keyword));
    }

    [Fact]
    public void CustomKeyBinding_ReachesMenuAndShortcutList()
    {
        var s = new AppSettings();
        // Bindings are stored as the int value of the Keys flags, keyed by command name.
        s.KeyBindings["GoToLine"] = (int)(Keys.Control | Keys.L);
        Save(s);
        var f = Form();
        // Menu items carry their command name in Tag; the GoToLine item must show the custom
        // shortcut.
        Assert.Equal(Keys.Control | Keys.L, Items(F<MenuStrip>(f, "_menuStrip").Items).First(m => m.Tag as string == "GoToLine").ShortcutKeys);
        using var list = new ShortcutListDialog();
        list.Show();
        var rows = All(list).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>();
        // The shortcut list must show the command's display name together with the text form
        // "Ctrl+L".
        Assert.Contains(rows, r => r.Cells[0].Value as string == KeyBindingManager.DisplayNames["GoToLine"] && r.Cells[1].Value as string == "Ctrl+L");
    }

    [Fact]
    public void ToolbarSetting_ShowsButtonsInItsOrder()
    {
        // ExternalEditor is listed before HexView, so its button must come first; Tail is marked
        // hidden, so its button must be absent from the strip.
        Save(new AppSettings { ToolbarItems = [new() { Type = ToolbarItemType.ExternalEditor, Visible = true }, new() { Type = ToolbarItemType.HexView, Visible = true }, new() { Type = ToolbarItemType.Tail, Visible = false }] });
        var f = Form();
        var items = F<ToolStrip>(f, "_toolStrip").Items;
        int ext = items.IndexOf(F<ToolStripItem>(f, "_extEditToolbarButton"));
        // The range check also fails when the external editor button is missing, because IndexOf
        // then returns -1.
        Assert.InRange(ext, 0, items.IndexOf(F<ToolStripItem>(f, "_hexToggleButton")) - 1);
        Assert.DoesNotContain(F<ToolStripItem>(f, "_tailButton"), items.Cast<ToolStripItem>());
    }

    [Fact]
    public void Windows_TileSyncScrollAndList()
    {
        var a = Form("a.log");
        var b = Form("b.log");
        // Called with false, the asserts expect the windows stacked one above the other with the
        // same left edge.
        Call(a, "TileWindows", false);
        Assert.Equal(a.Left, b.Left);
        // The -1 allows the frames to overlap by one pixel.
        Assert.True(b.Top >= a.Bottom - 1);

        Call(a, "SetSyncTarget", b);
        View(b).GoToLine(120);
        Assert.True(Pump(() => View(a).ApproxFirstVisibleLine == 120));

        List<string>? listed = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The window list is the only modal form at this point; it reports full file paths.
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
            if (dlg == null) return;
            listed = All(dlg).OfType<ListBox>().First().Items.Cast<string>().ToList();
            dlg.Close();
        };
        timer.Start();
        Call(a, "ShowWindowList");
        Assert.Contains(Path.Combine(_dir, "a.log"), listed!);
        Assert.Contains(Path.Combine(_dir, "b.log"), listed!);
    }

    [Fact]
    public void SyncScroll_PastTheEndOfAShorterFileStopsAtItsLastLine()
    {
        var a = Form("a.log");
        var path = Path.Combine(_dir, "c.log");
        // 50 lines, so the last zero-based line index is 49.
        File.WriteAllLines(path, Enumerable.Range(1, 50).Select(i => "c " + i));
        // Opened directly rather than through Form so the test can wait for the exact line count,
        // which clamping to the last line depends on.
        var c = new MainForm([path]);
        _forms.Add(c);
        c.Show();
        Assert.True(Pump(() => F<LargeFileDocument?>(c, "_document")?.LineCountExact == true));
        Call(a, "SetSyncTarget", c);
        View(a).GoToLine(199);
        Assert.True(Pump(() => View(c).ApproxFirstVisibleLine != 0));
        Assert.Equal(49, View(c).ApproxFirstVisibleLine);
        // The shorter window's clamped line is not sent back to the window the user scrolled.
        Pump(() => false, 500);
        Assert.Equal(199, View(a).ApproxFirstVisibleLine);
    }

    // J70/J65: the AI Script window, closed (hidden), leaves a menu script's error alone and still
    // takes its own run's error.
    [Fact]
    public void AiScript_ActsOnlyOnTheRunsItStarted()
    {
        // AI is enabled so the dialog can be opened; the setting is switched off again afterwards,
        // and the dialog opened here is the one tested.
        Save(new AppSettings { AiEnabled = true });
        var f = Form("a.log");
        Call(f, "OpenAiScriptDialog");
        F<AppSettings>(f, "_settings").AiEnabled = false;
        var dlg = F<AiScriptDialog>(f, "_aiScriptDialog");
        var code = F<TextBox>(dlg, "_codeBox");
        code.Text = "throw new Error('own');";
        dlg.Hide();
        // This run is started from the script engine rather than from the dialog and fails with
        // its own error.
        var menuRun = F<ScriptEngine>(f, "_scriptEngine").RunCodeAsync("throw new Error('menu');", "menu");
        Assert.True(Pump(() => menuRun.IsCompleted));
        Pump(() => false, 300);
        // The hidden dialog's code box must not receive the error of a run it did not start.
        Assert.Equal("throw new Error('own');", code.Text);
        Call(dlg, "OnRunClick", null, EventArgs.Empty);
        // The dialog's own run reports its error into the code box as a "// " comment line next to
        // the code.
        Assert.True(Pump(() => code.Text.Contains("own") && code.Text.Contains("// ")), code.Text);
    }

    [Fact]
    public void WindowList_SwitchActivatesTheChosenWindow()
    {
        // Activation is the window manager's job; Debian's openbox manages the display for this test.
        using var wm = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false })!;
        try
        {
            var a = Form("a.log");
            var b = Form("b.log");
            // Asked again until the window manager, started just above, takes it.
            Assert.True(Pump(() => { if (System.Windows.Forms.Form.ActiveForm != a) a.Activate(); return System.Windows.Forms.Form.ActiveForm == a; }));
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
                if (dlg == null) return;
                // Choosing b's path and accepting asks the list to switch to that window.
                All(dlg).OfType<ListBox>().First().SelectedItem = Path.Combine(_dir, "b.log");
                dlg.AcceptButton.PerformClick();
            };
            timer.Start();
            Call(a, "ShowWindowList");
            // Activation passes through the window manager and happens later, so the test polls
            // for it.
            Assert.True(Pump(() => System.Windows.Forms.Form.ActiveForm == b));
        }
        finally { wm.Kill(); }
    }

    [Fact]
    public void ViMode_MenuToggleShowsInTheStatusBar()
    {
        var f = Form("a.log");
        var item = F<ToolStripMenuItem>(f, "_viModeMIRef");
        item.PerformClick();
        // The status label reads "vi" while vi mode is on and is empty once it is switched off
        // again.
        Assert.Equal("vi", F<ToolStripStatusLabel>(f, "_fileStatusLabel").Text);
        item.PerformClick();
        Assert.Equal("", F<ToolStripStatusLabel>(f, "_fileStatusLabel").Text);
    }

    [Fact]
    public void ViMode_GShowsTheLastPageWithItsLineNumbers()
    {
        var f = Form("a.log");
        F<ToolStripMenuItem>(f, "_viModeMIRef").PerformClick();
        // OnKeyPress is protected, so it is called through reflection; 'G' jumps to the last page.
        Call(View(f), "OnKeyPress", new KeyPressEventArgs('G'));
        Pump(() => false, 200);
        var lines = File.ReadAllText(Path.Combine(_dir, "a.log")).Substring(0, (int)View(f).FirstVisibleOffset);
        Assert.Equal(lines.Count(c => c == '\n'), View(f).FirstVisibleLine);
    }

    [Fact]
    public void ViMode_DScrollsHalfAPageAsTheShortcutListSays()
    {
        var f = Form("a.log");
        F<ToolStripMenuItem>(f, "_viModeMIRef").PerformClick();
        Call(View(f), "OnKeyPress", new KeyPressEventArgs('d'));
        Assert.Equal(View(f).VisibleLineCount / 2, View(f).FirstVisibleLine);
    }

    [Fact]
    public void ScriptMenu_OpenFolderOpensTheUserScriptsFolder()
    {
        var f = Form();
        // Builds the script menu so that its open-folder item exists.
        Call(f, "RebuildScriptMenu");
        // The folder is removed first, so the command itself has to create it.
        if (Directory.Exists(AppPaths.UserScriptsDir)) Directory.Delete(AppPaths.UserScriptsDir, true);
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts stubs first on PATH, using the ':' Unix separator, so programs the command launches
        // are found there first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + path);
        // PATH is restored even if the click throws.
        try { Items(F<ToolStripMenuItem>(f, "_scriptMenuMI").DropDownItems).First(i => i.Text == Lang.T("Script.OpenFolder")).PerformClick(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.True(Directory.Exists(AppPaths.UserScriptsDir));
    }

    [Fact]
    public void ViMode_CtrlShiftBStillTogglesTheBookmark()
    {
        var f = Form("a.log");
        F<ToolStripMenuItem>(f, "_viModeMIRef").PerformClick();
        View(f).GoToLine(40);
        // The bookmark's comment prompt is confirmed as it opens.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // Every tick accepts whatever modal prompt is open, here the bookmark comment prompt.
        timer.Tick += (_, _) => Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal)?.AcceptButton?.PerformClick();
        timer.Start();
        // 0x100 is WM_KEYDOWN, carrying B as the key.
        var msg = Message.Create(View(f).Handle, 0x100, (IntPtr)(int)Keys.B, IntPtr.Zero);
        // Ctrl+Shift+B is passed as key data straight to ProcessCmdKey, the route a command
        // shortcut takes, while vi mode is on.
        View(f).GetType().GetMethod("ProcessCmdKey", Any)!.Invoke(View(f), [msg, Keys.Control | Keys.Shift | Keys.B]);
        Assert.Single(View(f).GetBookmarks());
    }

    [Fact]
    public void About_ShowsVersionAndSupportLink()
    {
        using var about = new AboutDialog();
        about.Show();
        // The expected text is built from Major.Minor.Build of the running version.
        var v = UpdateCheckService.CurrentVersion;
        Assert.Contains(All(about), c => c.Text == $"Version {v.Major}.{v.Minor}.{v.Build}");
        // The dialog must contain exactly one link label, and its first link carries the support
        // address.
        Assert.Equal("https://www.support.example/soft/", All(about).OfType<LinkLabel>().Single().Links[0].LinkData);
    }
}
