/*
 * Runs MainForm end to end: opening files from the command line, from a dialog, from archives and
 * from the recent-files menu, along with reloading, folding, switching encodings, restoring
 * sessions and exporting and importing settings. The module initializer sends all app data to a
 * temporary folder for the process, and each test rewrites the settings file there before it opens
 * a form. Private fields and methods are reached by reflection, and Pump keeps the message loop
 * running until background work has produced the expected state. A timer accepts modal dialogs and
 * types _pick into file dialogs, so a test sets _pick before calling any method that asks for a
 * path.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Models;

namespace LargeFileViewer.Tests;

/// <summary>
/// A module initializer runs before any code in the test assembly is used, so every test class that
/// reads XDG_DATA_HOME finds it set.
/// </summary>
static class TestDataRoot
{
    // AppPaths keeps its data under LocalApplicationData, which Mono takes from XDG_DATA_HOME, so
    // the tests' settings, sessions and bookmarks go to a temporary folder instead of the home.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Path.Combine(Path.GetTempPath(), "lfv-tests-" + Process.GetCurrentProcess().Id));
}

public class MainFormTests : IDisposable
{
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mft-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly List<Form> _forms = new();
    readonly System.Windows.Forms.Timer _driver = new() { Interval = 100 };
    string? _pick; // path typed into the next file dialog

    public MainFormTests()
    {
        // Async work started by the form then resumes on this thread's message queue, where Pump's
        // DoEvents runs it.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var data = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Galvomex");
        Directory.CreateDirectory(data);
        // Rewritten for every test, so settings saved by an earlier test, such as recent files, do
        // not carry over.
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"Language\":\"en\",\"UpdateCheckEnabled\":false}");
        // Accepts every modal dialog (message boxes, option dialogs); file dialogs get _pick.
        _driver.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                // The first editable combo box in a modal dialog is taken to be a file dialog's
                // name box, and gets _pick when one is set.
                var box = All(f).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                if (box != null && _pick != null) box.Text = _pick;
                if (f.AcceptButton != null) f.AcceptButton.PerformClick(); else f.Close();
            }
        };
        _driver.Start();
    }

    public void Dispose()
    {
        _driver.Dispose();
        foreach (var f in _forms) f.Dispose();
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    /// <summary>
    /// Always looks the field up on MainForm, so it works only for MainForm instances.
    /// </summary>
    static T F<T>(object o, string name) => (T)typeof(MainForm).GetField(name, Any)!.GetValue(o)!;
    /// <summary>
    /// Chooses the method by name and number of parameters, taking the first one that matches.
    /// </summary>
    static object? Call(object o, string name, params object?[] args) =>
        typeof(MainForm).GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
    // OpenFile(path, ...) with its optional arguments left at their defaults.
    static void Open(MainForm f, string path)
    {
        var m = typeof(MainForm).GetMethods(Any).First(x => x.Name == "OpenFile" && x.GetParameters().Length >= 3);
        // Type.Missing in every position but the first makes reflection use the optional
        // parameters' default values.
        m.Invoke(f, m.GetParameters().Select((_, i) => i == 0 ? path : Type.Missing).ToArray());
    }
    static bool Pump(Func<bool> until, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return until();
    }

    MainForm Form(params string[] args)
    {
        var f = new MainForm(args);
        _forms.Add(f);
        f.Show();
        // Gives the form 200 ms to load any file passed in args.
        Pump(() => false, 200);
        return f;
    }

    string Lines(string name, int n, Func<int, string>? line = null)
    {
        var p = Path.Combine(_dir, name);
        // Lines are numbered from 1, so "line k" sits at line index k − 1.
        File.WriteAllLines(p, Enumerable.Range(1, n).Select(line ?? (i => "line " + i)));
        return p;
    }

    static LargeFileDocument? Doc(MainForm f) => F<LargeFileDocument?>(f, "_document");
    static LargeFileTextView View(MainForm f) => F<LargeFileTextView>(f, "_textView");

    [Fact]
    public void CommandLine_LineArgument_PutsCaretOnThatLine()
    {
        var path = Lines("a.txt", 50);
        var f = Form(path, "--line", "5");
        Assert.Equal(path, Doc(f)!.FilePath);
        Assert.Equal(4L, View(f).CaretLine);
    }

    [Fact]
    public void CommandLine_SearchArgument_FindsTheText()
    {
        var path = Lines("s.txt", 100, i => i == 70 ? "the needle" : "hay " + i);
        var f = Form(path, "--search", "needle");
        Assert.True(Pump(() => View(f).CaretLine == 69L), "caret " + View(f).CaretLine);
    }

    // J01 on a large file: while the line count runs a jump is an estimate. The search after it
    // names its hit's true line, and the jump's late correction leaves a view moved since in place.
    [Fact]
    public void LineJumpDuringTheCount_SearchNamesTheTrueLine_CorrectionKeepsALaterMove()
    {
        var path = Lines("big.log", 1_000_000, i => i == 750_000 ? "the needle" : i < 200_000 ? "l" + i : "longer line " + i);
        var f = Form(path, "--line", "700000", "--search", "needle");
        // The caret leaving index 699 999, where the line jump put it, shows that the search ran.
        Assert.True(Pump(() => View(f).CaretLine != 699_999L, 30000));
        Assert.Equal(749_999L, View(f).CaretLine);

        Open(f, path);
        // Reopening restarts the count, so the jump is an estimate again; the view is moved to the
        // top right after it.
        View(f).GoToLine(700_000);
        View(f).ScrollToFileOffset(0);
        Pump(() => false, 1000);
        // One second is given for the jump's late correction, which must leave the later move to
        // offset 0 in place.
        Assert.Equal(0L, View(f).FirstVisibleOffset);
    }

    [Fact]
    public void OpenFromDialog_ThenClose_ReleasesTheDocument()
    {
        var f = Form();
        _pick = Lines("o.txt", 10);
        // Without a path, OpenFile shows the file dialog, which the driver fills with _pick.
        Call(f, "OpenFile");
        Assert.True(Pump(() => Doc(f)?.FilePath == _pick));
        Call(f, "CloseFile");
        Assert.Null(Doc(f));
        Assert.Null(View(f).Document);
    }

    [Fact]
    public void Reload_PicksUpAppendedText()
    {
        var path = Lines("r.txt", 10);
        var f = Form(path);
        File.AppendAllText(path, "appended\n");
        Call(f, "ReloadFile");
        Assert.Equal(new FileInfo(path).Length, Doc(f)!.FileSize);
        // The file had 10 lines before, so the appended text is line index 10.
        Assert.Equal("appended", Doc(f)!.GetLineText(10));
    }

    [Fact]
    public void Reload_FoldsTheChangedText()
    {
        var path = Path.Combine(_dir, "f.json");
        File.WriteAllText(path, "{\n  \"a\": {\n    \"b\": 1\n  }\n}\n");
        var f = Form(path);
        // In the first JSON text the object "a" opens on line index 1; adding the "pre" line moves
        // that fold to index 2.
        Assert.True(Pump(() => View(f).Folding?.GetFoldStartingAt(1) != null));
        File.WriteAllText(path, "{\n  \"pre\": 0,\n  \"a\": {\n    \"b\": 1\n  }\n}\n");
        Call(f, "ReloadFile");
        Assert.True(Pump(() => View(f).Folding?.GetFoldStartingAt(2) != null, 3000));
    }

    [Fact]
    public void FoldingOn_ForATextFileAfterAJsonFile_SaysItCannotFold()
    {
        var json = Path.Combine(_dir, "g.json");
        File.WriteAllText(json, "{\n  \"a\": {\n    \"b\": 1\n  }\n}\n");
        var f = Form(json);
        Assert.True(Pump(() => View(f).Folding?.GetFoldStartingAt(1) != null));
        Open(f, Lines("plain.txt", 5));
        Call(f, "ToggleFolding", true);
        // Turning folding on for a plain text file is refused: no folding, button unchecked and
        // the status label showing the warning.
        Assert.Null(View(f).Folding);
        Assert.False(F<ToolStripButton>(f, "_foldButton").Checked);
        Assert.Equal(LargeFileViewer.Utils.Lang.T("Fold.Warning.UnsupportedFormat"), F<ToolStripStatusLabel>(f, "_foldingStatusLabel").Text);
    }

    [Fact]
    public void CompressedFiles_OpenTheirEntry()
    {
        var bytes = Encoding.UTF8.GetBytes("alpha\nbeta\n");
        var gz = Path.Combine(_dir, "a.log.gz");
        using (var s = new GZipStream(File.Create(gz), CompressionMode.Compress)) s.Write(bytes, 0, bytes.Length);
        var zip = Path.Combine(_dir, "a.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var s = z.CreateEntry("in/a.log").Open()) s.Write(bytes, 0, bytes.Length);
        var tgz = Path.Combine(_dir, "a.tar.gz");
        using (var tar = new TarOutputStream(new GZipStream(File.Create(tgz), CompressionMode.Compress), Encoding.UTF8))
        {
            var e = TarEntry.CreateTarEntry("in/a.log");
            // A tar header records the entry size, so it is set before PutNextEntry and must match
            // the bytes written.
            e.Size = bytes.Length;
            tar.PutNextEntry(e);
            tar.Write(bytes, 0, bytes.Length);
            tar.CloseEntry();
        }
        var f = Form();
        foreach (var archive in new[] { gz, zip, tgz })
        {
            Open(f, archive);
            // The document's path differs from the archive's because the entry is what gets
            // opened; line index 1 of "alpha\nbeta\n" is "beta".
            Assert.True(Pump(() => Doc(f) != null && Doc(f)!.FilePath != archive && Doc(f)!.GetLineText(1) == "beta"), archive);
        }
    }

    [Fact]
    public void SecondArchive_OpensAfterALineOfTheFirstWasClicked()
    {
        var f = Form();
        foreach (var name in new[] { "one.log.gz", "two.log.gz" })
        {
            var gz = Path.Combine(_dir, name);
            // The first line holds the archive's name so each load can be told apart.
            var bytes = Encoding.UTF8.GetBytes(name + "\nsecond\n");
            using (var s = new GZipStream(File.Create(gz), CompressionMode.Compress)) s.Write(bytes, 0, bytes.Length);
            Open(f, gz);
            Assert.True(Pump(() => Doc(f)?.GetLineText(0) == name), name);
            View(f).SetCaretLine(1); // a clicked line
        }
    }

    [Fact]
    public void EncodingSwitch_ReopensWithTheChosenEncoding()
    {
        var path = Path.Combine(_dir, "e.txt");
        // In UTF-8, é is the two bytes C3 A9; read as ISO-8859-1 each byte is its own character,
        // which gives "cafÃ©".
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes("caf\u00e9\n"));
        var f = Form(path);
        Assert.Equal("caf\u00e9", Doc(f)!.GetLineText(0));
        var combo = F<ToolStripComboBox>(f, "_encodingComboBox");
        // The combo items hold a public Encoding field, read by reflection to find the ISO-8859-1
        // entry; setting the index reopens the file before the next line runs.
        combo.SelectedIndex = combo.Items.Cast<object>().ToList()
            .FindIndex(i => ((Encoding)i.GetType().GetField("Encoding")!.GetValue(i)!).WebName == "iso-8859-1");
        Assert.Equal("iso-8859-1", Doc(f)!.Encoding.WebName);
        Assert.Equal("caf\u00c3\u00a9", Doc(f)!.GetLineText(0));
    }

    [Fact]
    public void EncodingSwitch_BetweenUtf8WithAndWithoutBom_IsTaken()
    {
        var f = Form(Lines("bom.txt", 3));
        var combo = F<ToolStripComboBox>(f, "_encodingComboBox");
        combo.SelectedIndex = 1; // UTF-8 with BOM
        // The UTF-8 preamble is the three-byte byte order mark.
        Assert.Equal(3, Doc(f)!.Encoding.GetPreamble().Length); // the status bar shows "(BOM)" from it
        combo.SelectedIndex = 0; // UTF-8
        Assert.Empty(Doc(f)!.Encoding.GetPreamble());
    }

    [Fact]
    public void RecentFiles_ListsOpenedFilesAndReopensFromTheMenu()
    {
        var a = Lines("ra.txt", 5);
        var b = Lines("rb.txt", 5);
        var f = Form(a);
        Open(f, b);
        // The most recently opened file comes first.
        Assert.Equal(new[] { b, a }, F<AppSettings>(f, "_settings").RecentFiles.Take(2));
        var menu = F<ToolStripMenuItem>(f, "_recentFilesMenu");
        // Recent-file menu items carry the full path in their tooltip.
        menu.DropDownItems.Cast<ToolStripItem>().First(i => i.ToolTipText == a).PerformClick();
        Assert.True(Pump(() => Doc(f)?.FilePath == a));
        // Reopening from the menu is saved to disk and moves a back to the top.
        Assert.Equal(a, AppSettings.Load().RecentFiles[0]);
    }

    [Fact]
    public void Session_RestoresPositionAndSearchOnReopen()
    {
        var path = Lines("sess.txt", 400);
        var f = Form(path);
        View(f).GoToLine(200);
        F<ToolStripComboBox>(f, "_searchTextBox").Text = "line 2";
        // The pump lets the search text be taken before the form closes.
        Pump(() => false, 300);
        var offset = View(f).FirstVisibleOffset;
        Assert.True(offset > 0);
        // Closing saves the session, and the new form opened on the same path restores the scroll
        // offset and the search text.
        f.Close();
        var g = Form(path);
        Assert.Equal(offset, View(g).FirstVisibleOffset);
        Assert.Equal("line 2", F<ToolStripComboBox>(g, "_searchTextBox").Text);
    }

    [Fact]
    public void LongLineJump_ShowsTheLinesOwnNumber()
    {
        var f = Form(Lines("long.txt", 300, i => i == 151 ? new string('L', 70000) : "line " + i));
        Call(f, "ShowLongLineDialog");
        var dlg = Application.OpenForms.OfType<LargeFileViewer.Dialogs.LongLineDialog>().Single();
        _forms.Add(dlg);
        var grid = (DataGridView)dlg.GetType().GetField("_grid", Any)!.GetValue(dlg)!;
        Assert.True(Pump(() => grid.Rows.Count > 0));
        ((EventHandler<long>)dlg.GetType().GetField("JumpRequested", Any)!.GetValue(dlg)!)(dlg, (long)grid.Rows[0].Tag);
        Assert.Equal(150L, View(f).FirstVisibleLine);
    }

    [Fact]
    public void Settings_ExportThenImport_RestoresTheSavedSettings()
    {
        var f = Form();
        var s = F<AppSettings>(f, "_settings");
        s.MaxRecentFiles = 7;
        s.Save();
        _pick = Path.Combine(_dir, "export.zip");
        // The driver types _pick into the save dialog, so the export is written to export.zip.
        Call(f, "ExportSettings");
        Assert.True(File.Exists(_pick));
        s.MaxRecentFiles = 9;
        s.Save();
        // The import dialog gets the same _pick, so the export made with 7 is read back over the
        // saved 9, both in memory and on disk.
        Assert.True((bool)Call(f, "ImportSettings")!);
        Assert.Equal(7, F<AppSettings>(f, "_settings").MaxRecentFiles);
        Assert.Equal(7, AppSettings.Load().MaxRecentFiles);
    }

    // J64: imported key bindings reach the menus at once, as Settings OK does.
    [Fact]
    public void Settings_Import_AppliesTheImportedKeyBindings()
    {
        var f = Form();
        var s = F<AppSettings>(f, "_settings");
        s.KeyBindings["GoToLine"] = (int)(Keys.Control | Keys.L);
        s.Save();
        _pick = Path.Combine(_dir, "keys.zip");
        Call(f, "ExportSettings");
        Assert.True((bool)Call(f, "ImportSettings")!);
        // Menu items carry their command name in Tag, which is how the GoToLine item is found.
        var item = All2(F<MenuStrip>(f, "_menuStrip").Items).Single(i => (i.Tag as string) == "GoToLine");
        Utils.KeyBindingManager.Load(new());
        Assert.Equal(Keys.Control | Keys.L, item.ShortcutKeys);
    }

    // J60: a theme picked in the themes folder, where the load dialog opens, loads instead of
    // failing to copy the file onto itself.
    [Fact]
    public void Settings_LoadThemeFromTheThemesFolder()
    {
        Directory.CreateDirectory(Utils.AppPaths.ThemesDir);
        // The theme file is written inside the themes folder itself, the case where the load
        // dialog opens.
        _pick = Path.Combine(Utils.AppPaths.ThemesDir, "Mine.json");
        var theme = ViewerTheme.Dark;
        theme.Name = "Mine";
        theme.SaveToJson(_pick);
        using var dlg = new Dialogs.SettingsDialog(new AppSettings());
        dlg.Show();
        // Index 2 of the page list is the View page, which holds the button that loads a JSON
        // theme.
        All(dlg).OfType<ListBox>().First().SelectedIndex = 2; // the View page
        All(dlg).OfType<Button>().First(b => b.Text == Utils.Lang.T("Settings.View.JsonTheme")).PerformClick();
        Assert.Equal(_pick, dlg.Result.LastThemeJsonPath);
    }

    /// <summary>
    /// Flattens a menu tree, listing each item before its own sub-items.
    /// </summary>
    static IEnumerable<ToolStripMenuItem> All2(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(i => All2(i.DropDownItems).Prepend(i));
}
