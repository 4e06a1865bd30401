/*
 * Covers start-up and the file life-cycle through real MainForm windows driven by reflection. The
 * constructor writes a settings file and starts a 100 ms timer. On each tick the timer answers
 * every open modal form: it presses the button whose text equals _press if there is one, else the
 * accept button, else it closes the form. It records each caption in _closed so tests can count
 * prompts. Tests call the code that raises a prompt directly and let the timer close it. Dispose
 * stops the timer and disposes every MainForm still open, including windows a test opened
 * indirectly.
 */
using System.Diagnostics;
using System.Reflection;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;

namespace LargeFileViewer.Tests;

// Start-up and file life-cycle jobs that MainFormTests does not cover: error report, new window,
// drag and drop, binary file to hex, file watcher, session reset, tray and exit.
public class JobsStartupTests : IDisposable
{
    /// <summary>
    /// Static is included so the same flags reach the program's static handler and its counter
    /// field.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jst-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// XDG_DATA_HOME must be set by the test environment; settings and sessions are kept under this
    /// folder.
    /// </summary>
    readonly string _data = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Galvomex");
    readonly System.Windows.Forms.Timer _driver = new() { Interval = 100 };
    readonly List<string> _closed = new(); // captions of the modal dialogs the driver accepted
    string? _press; // when set, the driver presses the button with this text instead

    public JobsStartupTests()
    {
        Directory.CreateDirectory(_data);
        // An empty extra gives the base settings: English and no update check.
        Settings("");
        // Accepts every modal dialog (message boxes, the reset dialog) with its default button.
        _driver.Tick += (_, _) =>
        {
            // Copied with ToList because pressing a button closes the form and changes OpenForms.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                _closed.Add(f.Text);
                // Only the form's direct child buttons are searched, not buttons nested in panels.
                var answer = f.Controls.OfType<Button>().FirstOrDefault(b => b.Text == _press);
                if (answer != null) answer.PerformClick();
                else if (f.AcceptButton != null) f.AcceptButton.PerformClick(); else f.Close();
            }
        };
        _driver.Start();
    }

    public void Dispose()
    {
        _driver.Dispose();
        foreach (var f in Application.OpenForms.OfType<MainForm>().ToList()) f.Dispose();
    }

    /// <summary>
    /// extra goes in just before the closing brace, so it must start with a comma.
    /// </summary>
    void Settings(string extra) => File.WriteAllText(Path.Combine(_data, "settings.json"),
        "{\"Language\":\"en\",\"UpdateCheckEnabled\":false" + extra + "}");
    static T F<T>(object o, string name) => (T)typeof(MainForm).GetField(name, Any)!.GetValue(o)!;
    /// <summary>
    /// Looks up methods on the object's runtime type and tells overloads apart only by argument
    /// count.
    /// </summary>
    static object? Call(object o, string name, params object?[] args) => o.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
    static bool Pump(Func<bool> until, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return until();
    }
    static LargeFileDocument? Doc(MainForm f) => F<LargeFileDocument?>(f, "_document");

    MainForm Form(params string[] args)
    {
        var f = new MainForm(args);
        f.Show();
        // The fixed 200 ms pump lets loading and the first file open finish before the test goes
        // on.
        Pump(() => false, 200);
        return f;
    }

    string Lines(string name, int n)
    {
        var p = Path.Combine(_dir, name);
        File.WriteAllLines(p, Enumerable.Range(1, n).Select(i => "line " + i));
        return p;
    }

    [Fact]
    public void UnexpectedUiError_ShowsOneReport()
    {
        var prog = typeof(MainForm).Assembly.GetType("LargeFileViewer.Program")!;
        Pump(() => false, 150); // lets the driver start
        // The static handler is invoked with one exception. Exactly one recorded caption means
        // exactly one report was shown.
        prog.GetMethod("HandleUiThreadException", Any)!.Invoke(null, new object[] { new InvalidOperationException("boom") });
        Assert.Equal(new[] { "Galvomex" }, _closed);
        // The re-entrancy counter is back at zero afterwards, so a later error can be reported
        // again.
        Assert.Equal(0, (int)prog.GetField("_handlingUiThreadException", Any)!.GetValue(null)!);
    }

    [Fact]
    public void NewWindow_OpensItsOwnFile_AndClosingItKeepsTheFirst()
    {
        string a = Lines("a.txt", 5), b = Lines("b.txt", 5);
        var f = Form(a);
        Call(f, "OpenNewWindow", b);
        // The new window is found among the open forms by its document path.
        var g = Application.OpenForms.OfType<MainForm>().Single(w => w != f && Doc(w)?.FilePath == b);
        g.Close();
        Assert.True(g.IsDisposed);
        Assert.False(f.IsDisposed);
        Assert.Equal(a, Doc(f)!.FilePath);
    }

    [Fact]
    public void DroppedFiles_OpenTheFirstOnly()
    {
        string a = Lines("d1.txt", 3), b = Lines("d2.txt", 3);
        var f = Form();
        var data = new DataObject(DataFormats.FileDrop, new[] { a, b });
        // OnDragDrop is protected on Control, so it is invoked by reflection on the text view with
        // a FileDrop holding two paths.
        typeof(Control).GetMethod("OnDragDrop", Any)!.Invoke(F<LargeFileTextView>(f, "_textView"),
            new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
        Assert.True(Pump(() => Doc(f)?.FilePath == a));
    }

    [Fact]
    public void BinaryFile_OpensInHexView_ThatIsOnScreen()
    {
        Settings(",\"ShowBinaryDetectionDialog\":false"); // binary files go straight to hex
        var bin = Path.Combine(_dir, "b.dat");
        File.WriteAllBytes(bin, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
        var f = Form(Lines("t.txt", 3)); // a text file first: the hex view is shown after start-up
        Call(f, "OpenFile", bin, null, true);
        var hex = F<HexView>(f, "_hexView");
        Assert.True(Pump(() => hex.Visible && Doc(f)?.FilePath == bin));
        // Another 300 ms lets layout settle before the screen rectangles are compared.
        Pump(() => false, 300);
        // The hex view's window sits inside its panel on screen (Mono left it outside: a blank view).
        var r = hex.RectangleToScreen(hex.ClientRectangle);
        // Both rectangles are in screen coordinates, so containment holds only when the view's
        // window lies within its parent's client area.
        Assert.True(hex.Parent!.RectangleToScreen(hex.Parent.ClientRectangle).Contains(r), r.ToString());
    }

    [Fact]
    public void TextFileAfterABinaryShownAsHex_Opens()
    {
        Settings(",\"ShowBinaryDetectionDialog\":false");
        var bin = Path.Combine(_dir, "b2.dat");
        File.WriteAllBytes(bin, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
        var f = Form(Lines("t2.txt", 30));
        Call(f, "OpenFile", bin, null, true);
        Assert.True(Pump(() => F<HexView>(f, "_hexView").Visible && Doc(f)?.FilePath == bin));
        var one = Lines("one.txt", 1);
        Call(f, "OpenFile", one, null, true);
        Assert.True(Pump(() => Doc(f)?.FilePath == one));
        // No modal prompt appeared at any point.
        Assert.Empty(_closed);
    }

    [Fact]
    public void BinaryFile_Cancelled_LeavesNoFileInTheTitleOrStatusBar()
    {
        var bin = Path.Combine(_dir, "c.dat");
        File.WriteAllBytes(bin, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
        var f = Form(Lines("c.txt", 3));
        // The binary prompt is answered with its Cancel button instead of the default.
        _press = "Cancel";
        Call(f, "OpenFile", bin, null, true);
        Assert.True(Pump(() => _closed.Count == 1));
        Assert.Null(Doc(f));
        // The previously open c.txt must not linger in the caption or the status label.
        Assert.DoesNotContain("c.txt", f.Text + F<ToolStripStatusLabel>(f, "_fileStatusLabel").Text);
        // A file that fails to open leaves no document, not the closed one before it.
        Call(f, "OpenFile", Lines("c2.txt", 3), null, true);
        Assert.True(Pump(() => Doc(f) != null));
        // Opening a directory fails, and the error dialog it shows is the second caption counted.
        Call(f, "OpenFile", _dir, System.Text.Encoding.UTF8);
        Assert.True(Pump(() => _closed.Count == 2));
        Assert.Null(Doc(f));
    }

    [Fact]
    public void ExitWithUnsavedHexEdits_No_DiscardsThemAndCloses()
    {
        Settings(",\"ShowBinaryDetectionDialog\":false");
        var bin = Path.Combine(_dir, "e.dat");
        var bytes = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(bin, bytes);
        var f = Form(bin);
        // Hex edit mode is entered through the private method, and two hex digits are then typed
        // as key presses.
        Call(f, "StartHexEditMode");
        var hex = F<HexView>(f, "_hexView");
        foreach (char c in "4f")
            typeof(HexView).GetMethod("OnKeyPress", Any)!.Invoke(hex, new object[] { new KeyPressEventArgs(c) });
        // "No" answers the unsaved-changes question, so the bytes on disk stay as they were.
        _press = "No";
        // The settings file is deleted so that finding it afterwards shows the closing path wrote
        // it.
        File.Delete(Path.Combine(_data, "settings.json"));
        f.Close();
        Assert.True(Pump(() => f.IsDisposed));
        Assert.Equal(bytes, File.ReadAllBytes(bin));
        Assert.True(File.Exists(Path.Combine(_data, "settings.json"))); // saved on the way out
    }

    [Fact]
    public void WatchedFile_ChangedOutside_IsReloadedOnYes()
    {
        Settings(",\"WatchFileChanges\":true");
        var path = Lines("w.txt", 5);
        var f = Form(path);
        File.AppendAllText(path, "outside\n");
        // Waits until the document's size matches the file and the appended line (zero-based 5)
        // reads "outside"; the driver accepts the reload prompt.
        Assert.True(Pump(() => Doc(f)!.FileSize == new FileInfo(path).Length && Doc(f)!.GetLineText(5) == "outside"));
    }

    [Fact]
    public void ResetSession_ForgetsTheSavedPosition()
    {
        var path = Lines("rs.txt", 400);
        var f = Form(path);
        F<LargeFileTextView>(f, "_textView").GoToLine(300);
        f.Close(); // saves the session
        var sessions = Path.Combine(_data, "sessions");
        // Counted after the first window saved its session, so the reset should remove exactly one
        // file.
        int before = Directory.GetFiles(sessions, "*.session.json").Length;
        var g = Form(path);
        // The second window restores the saved position, which is past the top.
        Assert.True(F<LargeFileTextView>(g, "_textView").FirstVisibleOffset > 0);
        Call(g, "ResetSessionDialog"); // the driver presses Reset with the default choices
        Assert.Equal(0L, F<LargeFileTextView>(g, "_textView").FirstVisibleOffset);
        Assert.Equal(before - 1, Directory.GetFiles(sessions, "*.session.json").Length);
    }

    [Fact]
    public void ResetSession_Encoding_ShowsTheDetectedEncodingInTheBox()
    {
        var f = Form(Lines("re.txt", 400));
        var combo = F<ToolStripComboBox>(f, "_encodingComboBox");
        combo.SelectedIndex = 4; // Shift_JIS
        Call(f, "ResetSessionDialog"); // the driver presses Reset with the default choices
        Assert.Equal(0, combo.SelectedIndex); // UTF-8, which the file is read with again
        // The reload with the new encoding completes and counts every line.
        Assert.True(Pump(() => Doc(f)!.LineCountExact));
    }

    [Fact]
    public void Tray_CloseHides_DoubleClickShows_ExitEnds()
    {
        Settings(",\"ResidentInTray\":true");
        var f = Form(Lines("tr.txt", 3));
        var icon = F<NotifyIcon>(f, "_trayIcon");
        Assert.NotNull(icon.Icon);
        // With ResidentInTray on, Close only hides the window behind the tray icon;
        // ExitApplication is what disposes it.
        f.Close();
        Assert.False(f.Visible);
        Assert.False(f.IsDisposed);
        Assert.True(icon.Visible);
        Call(f, "ShowFromTray");
        Assert.True(f.Visible);
        Call(f, "ExitApplication");
        Assert.True(f.IsDisposed);
    }
}
