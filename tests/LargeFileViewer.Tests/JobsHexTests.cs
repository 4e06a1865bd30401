/*
 * Checks the hex view as the main form and a standalone control use it: switching between text and
 * hex, changing the row width, searching, copying, bookmarks and reloading. Each test opens a
 * temporary file in a real window and drives it by clicking toolbar buttons and menu items, which
 * it reads from private fields by reflection. The constructor writes a settings file into the data
 * folder named by XDG_DATA_HOME, so every form starts with English texts and no update check or
 * binary-file prompt. A timer accepts each modal dialog, such as the bookmark comment prompt, so
 * calls that open one can still return.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using LargeFileViewer.Controls;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

public class JobsHexTests : IDisposable
{
    /// <summary>
    /// Covers both public and private instance members, since the fields the tests read are
    /// private.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    /// <summary>
    /// Each test instance gets its own new folder, so files from different tests never collide.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jht-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Forms opened by Form are kept here so Dispose can release them.
    /// </summary>
    readonly List<Form> _forms = new();
    // Accepts every modal dialog (the bookmark comment prompt, message boxes).
    readonly System.Windows.Forms.Timer _driver = new() { Interval = 100 };

    public JobsHexTests()
    {
        // XDG_DATA_HOME is set by the module initializer in TestDataRoot before any test runs, so
        // the null-forgiving read holds.
        var data = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Galvomex");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "settings.json"),
            "{\"Language\":\"en\",\"UpdateCheckEnabled\":false,\"ShowBinaryDetectionDialog\":false}");
        _driver.Tick += (_, _) =>
        {
            // The list is copied first because accepting or closing a dialog changes
            // Application.OpenForms during the loop.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                if (f.AcceptButton != null) f.AcceptButton.PerformClick(); else f.Close();
        };
        _driver.Start();
    }

    public void Dispose()
    {
        _driver.Dispose();
        foreach (var f in _forms) f.Dispose();
    }

    /// <summary>
    /// Reads a private field by name; a wrong name makes GetField return null and the call throws.
    /// </summary>
    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;

    MainForm Form(string path)
    {
        // The path is passed as the command-line arguments, so the file opens as it would at
        // startup.
        var f = new MainForm(new[] { path });
        _forms.Add(f);
        f.Show();
        var sw = Stopwatch.StartNew();
        // Runs the message loop for 300 ms so the file is loaded and laid out before the test
        // reads the view.
        while (sw.ElapsedMilliseconds < 300) { Application.DoEvents(); Thread.Sleep(10); }
        return f;
    }

    [Fact]
    public void HexToggle_KeepsTheCaretInStep_SwitchesRowWidth_AndSearchesTheFile()
    {
        // Under Mono a handle made in the constructor stays outside the panel: the view shows blank.
        Assert.False(new HexView().IsHandleCreated);
        Assert.False(new LargeFileTextView().IsHandleCreated);

        var path = Path.Combine(_dir, "t.txt");
        // Each line is "line " plus three digits plus a newline, so line index n starts at byte 9
        // × n.
        File.WriteAllLines(path, Enumerable.Range(0, 100).Select(i => $"line {i:D3}"));  // 9 bytes a line
        var f = Form(path);
        var text = F<LargeFileTextView>(f, "_textView");
        var hex = F<HexView>(f, "_hexView");
        // Line index 4 starts at 4 × 9 = 36, the offset the hex view must take over when it opens.
        text.GoToLine(4);
        F<ToolStripButton>(f, "_hexToggleButton").PerformClick();
        Assert.True(hex.Visible);
        Assert.Equal(36L, hex.ActiveOffset);

        var bytes = F<ToolStripButton>(f, "_hexBytesButton");
        // Available means the button is shown on the toolbar, which only happens in hex mode.
        Assert.True(bytes.Available);
        bytes.PerformClick();
        // One click changes the width, and the button caption must show the new width of 32.
        Assert.Equal((32, "32"), (hex.BytesPerRow, bytes.Text));

        // F3 in read-only hex view searches the file, not the hidden text view.
        F<ToolStripComboBox>(f, "_searchTextBox").Text = "line 007";
        F<ToolStripMenuItem>(f, "_findMI").PerformClick();
        Assert.Equal(63L, hex.ActiveOffset);

        hex.ScrollToOffset(90);
        F<ToolStripButton>(f, "_hexToggleButton").PerformClick();
        // Going back to text keeps the hex position: offset 90 becomes the caret's file offset.
        Assert.Equal(90L, text.GetCaretFileOffset());
    }

    [Fact]
    public void BinaryOpenedAtStart_GetsTheHexToolbar()
    {
        var path = Path.Combine(_dir, "b.bin");
        // A file of zero bytes is opened straight into hex, with no text view shown first.
        File.WriteAllBytes(path, new byte[4096]);
        var f = Form(path);
        Assert.True(F<HexView>(f, "_hexView").Visible);
        Assert.True(F<ToolStripButton>(f, "_hexBytesButton").Available);
        // The regex toggle applies to text search only, so it is hidden in hex mode.
        Assert.False(F<ToolStripButton>(f, "_regexToggleButton").Available);
    }

    [Fact]
    public void RowWidthButton_SurvivesApplyingTheSettings()
    {
        var path = Path.Combine(_dir, "w.bin");
        File.WriteAllBytes(path, new byte[4096]);
        var f = Form(path);
        // Sets the row width to 32 before the settings are applied again.
        F<ToolStripButton>(f, "_hexBytesButton").PerformClick();
        // What Settings > OK runs.
        typeof(MainForm).GetMethod("ApplySettings", Any, null, new[] { typeof(Models.AppSettings) }, null)!
            .Invoke(f, new object[] { F<Models.AppSettings>(f, "_settings") });
        // Passes the form's own settings object, so the width must come through ApplySettings
        // unchanged.
        Assert.Equal(32, F<HexView>(f, "_hexView").BytesPerRow);
    }

    [Fact]
    public void CopyFormats_AndBookmarksStepThroughRows()
    {
        var path = Path.Combine(_dir, "c.bin");
        // "HEADER" plus 4090 dots gives a 4096-byte file whose first three bytes are H, E and A.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("HEADER" + new string('.', 4090)));
        using var view = new HexView();
        // Creates the handle without a parent form so the context menu and drawing work.
        view.CreateControl();
        view.OpenFile(path);
        // The second argument selects three bytes, so every copy format works on H, E, A, that is
        // 0x48, 0x45, 0x41.
        view.ScrollToOffset(0, 3);
        string Copy(string key)
        {
            // Menu items are found by their localised text, so the lookup uses the same Lang.T key
            // as the menu.
            view.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == Lang.T(key)).PerformClick();
            return Clipboard.GetText();
        }
        Assert.Equal("48 45 41", Copy("HexView.CopyAsHex"));
        Assert.Equal("484541", Copy("HexView.CopyAsHexNoSpaces"));
        Assert.Equal("HEA", Copy("HexView.CopyAsText"));
        Assert.Equal("{ 0x48, 0x45, 0x41 }", Copy("HexView.CopyAsCArray"));
        // Three bytes make exactly four Base64 characters, with no padding.
        Assert.Equal("SEVB", Copy("HexView.CopyAsBase64"));

        foreach (long o in new[] { 0x20L, 0x45L })
        {
            view.ScrollToOffset(o);
            view.ToggleBookmark();   // the comment prompt is accepted by the driver
        }
        Assert.Equal(2, view.GetBookmarksWithInfo().Count);
        view.ScrollToOffset(0);
        var rows = new List<long>();
        // With 16-byte rows, 0x20 lies on row 2 and 0x45 (64 + 5) on row 4, so three presses from
        // offset 0 visit rows 2, 4 and then wrap back to 2.
        for (int i = 0; i < 3; i++)
        {
            view.JumpToNextBookmark();
            rows.Add(F<long>(view, "_firstVisibleRow"));
        }
        // A bookmark in the middle of the top row does not hold F2 there: it wraps to the first.
        Assert.Equal(new[] { 2L, 4L, 2L }, rows);
    }

    [Fact]
    public void EditModeBackwardSearch_StepsBackOneOverlappingHitAtATime()
    {
        var path = Path.Combine(_dir, "o.bin");
        // "AAAA" begins at offset 2 and the pattern "41 41" is two A bytes, so the hits overlap at
        // offsets 2, 3 and 4.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("xxAAAAyy").Concat(new byte[256]).ToArray());
        var f = Form(path);
        // The search runs from edit mode, whose backward search must step one hit at a time.
        typeof(MainForm).GetMethod("StartHexEditMode", Any)!.Invoke(f, null);
        F<ToolStripComboBox>(f, "_searchTextBox").Text = "41 41";
        var hits = new List<long?>();
        foreach (var mi in new[] { "_findMI", "_findMI", "_findMI", "_findPrevMI", "_findPrevMI" })
        {
            F<ToolStripMenuItem>(f, mi).PerformClick();
            hits.Add(F<HexView>(f, "_hexView").ActiveOffset);
        }
        // Three forward searches give 2, 3, 4; two backward searches then give 3, 2, never
        // skipping an overlapping hit.
        Assert.Equal(new long?[] { 2, 3, 4, 3, 2 }, hits);
    }

    [Fact]
    public void Reload_ShowsTheGrownFileInHex_AndKeepsTheBookmarks()
    {
        var path = Path.Combine(_dir, "r.bin");
        File.WriteAllBytes(path, new byte[4096]);
        var f = Form(path);
        var hex = F<HexView>(f, "_hexView");
        hex.ScrollToOffset(0x22);
        hex.ToggleBookmark();
        // Grows the file by 512 bytes while it is open, so the reload must pick up 4096 + 512 =
        // 4608 bytes.
        File.AppendAllText(path, new string('x', 512));
        F<ToolStripMenuItem>(f, "_reloadMI").PerformClick();
        Assert.Equal(4608L, hex.CurrentLength);
        // The bookmark set before the reload must still be there, at the same offset.
        Assert.Equal(0x22L, hex.GetBookmarksWithInfo().Single().Offset);
    }
}
