/*
 * Runs search and navigation through one MainForm per test, as a user would, calling private
 * methods and clicking private menu items by reflection. The constructor installs a WinForms
 * synchronization context and writes a settings file (English, no update check) before the form is
 * created. Show pumps briefly so the window finishes loading. Modal prompts are answered by
 * Answer, armed before the click that opens them, and background searches are awaited with Pump.
 * Pump returns whether its condition held, so callers can add the caret line to the failure
 * message.
 */
using System.Diagnostics;
using System.Reflection;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

// Search and navigation jobs run through the real MainForm, as a user starts them.
public class JobsSearchTests : IDisposable
{
    /// <summary>
    /// Both public and non-public instance members, so Call and F reach any MainForm method or
    /// field.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jst-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly MainForm _f;

    public JobsSearchTests()
    {
        // Continuations posted by async work then run on this thread's message loop, which Pump
        // drives.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // XDG_DATA_HOME must be set by the test environment; the settings file is written there
        // before MainForm is constructed.
        var data = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Galvomex");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"Language\":\"en\",\"UpdateCheckEnabled\":false}");
        _f = new MainForm(Array.Empty<string>());
    }

    void Show()
    {
        _f.Show();
        // The condition is never true, so this always pumps for the full 200 ms.
        Pump(() => false, 200);
    }

    public void Dispose() => _f.Dispose();

    static bool Pump(Func<bool> until, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return until();
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    // Answers the next modal dialog: its text and number boxes get the texts in order, then OK.
    static void Answer(params string[] texts)
    {
        // The timer must be started before the click, because that click blocks in ShowDialog
        // until the dialog closes. It disposes itself on the first tick that finds a modal form.
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            var d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (d == null) return;
            t.Dispose();
            // Takes plain text boxes (not the one inside an up-down control), numeric up-downs and
            // editable combo boxes in pre-order. Zip pairs them with the texts and ignores
            // whatever is left over on either side.
            var boxes = All(d).Where(c => c is TextBox { Parent: not UpDownBase } || c is NumericUpDown || c is ComboBox { DropDownStyle: ComboBoxStyle.DropDown });
            // Mono's NumericUpDown does not always take a text set from code, so it gets the value.
            foreach (var (box, text) in boxes.Zip(texts, (b, x) => (b, x)))
                if (box is NumericUpDown n) n.Value = decimal.Parse(text); else box.Text = text;
            // The dialog must have an AcceptButton, or this throws inside the tick.
            d.AcceptButton!.PerformClick();
        };
        t.Start();
    }

    /// <summary>
    /// Overloads are told apart by parameter count alone. Every parameter must be passed, because
    /// Invoke does not fill in defaults.
    /// </summary>
    object? Call(string name, params object?[] args) =>
        typeof(MainForm).GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(_f, args);
    /// <summary>
    /// Throws when no field has this name, and a value-type cast fails on null.
    /// </summary>
    T F<T>(string name) => (T)typeof(MainForm).GetField(name, Any)!.GetValue(_f)!;
    LargeFileTextView View => F<LargeFileTextView>("_textView");

    string Lines(string name, params string[] lines)
    {
        var p = Path.Combine(_dir, name);
        File.WriteAllLines(p, lines);
        return p;
    }

    [Fact]
    public void MultiFileGrepHit_OpensTheFileOnTheHitLine()
    {
        Show();
        var a = Lines("a.log", "foo", "bar timeout", "baz");
        var b = Lines("b.log", "one", "two", "three timeout");
        Call("OpenFileAndJumpToOffset", a, 4L);
        Assert.True(Pump(() => View.CaretLine == 1L), "caret " + View.CaretLine);
        Call("OpenFileAndJumpToOffset", b, 8L);
        Assert.True(Pump(() => View.CaretLine == 2L), "caret " + View.CaretLine);
    }

    [Fact]
    public void GoToTimestamp_ThenBackAndForwardThroughTheMenu()
    {
        Show();
        var path = Lines("t.log", Enumerable.Range(0, 300).Select(i => $"2024-03-01 {i / 60 + 10:00}:{i % 60:00}:00 line {i}").ToArray());
        Call("OpenFile", path, null, true);
        Call("GotoTimestamp", "2024-03-01 11:30");
        Assert.Equal(90L, View.CaretLine);
        Call("GotoTimestamp", "2024-03-01 14:10:00");
        Assert.Equal(250L, View.CaretLine);
        var back = F<ToolStripMenuItem>("_navBackMI");
        var fwd = F<ToolStripMenuItem>("_navForwardMI");
        // After two jumps, Back is enabled and Forward is not. Back returns the top line to 90 and
        // then to the start of the file.
        Assert.True(back.Enabled && !fwd.Enabled);
        back.PerformClick();
        Assert.Equal(90L, View.FirstVisibleLine);
        back.PerformClick();
        Assert.Equal(0L, View.FirstVisibleLine);
        Assert.True(fwd.Enabled);
        fwd.PerformClick();
        Assert.Equal(90L, View.FirstVisibleLine);
        // The same time on an earlier day is passed over for the day asked for.
        Call("OpenFile", Lines("d.log", "2024-02-29 09:00:00 a", "2024-03-01 08:00:00 b", "2024-03-01 09:00:00 c"), null, true);
        Call("GotoTimestamp", "2024-03-01 09:00:00");
        Assert.Equal(2L, View.CaretLine);
    }

    [Fact]
    public void BackAndForward_AfterGoToTheLastLine_ReturnToTheRecordedPlaces()
    {
        Show();
        Call("OpenFile", Lines("e.log", Enumerable.Range(1, 200).Select(i => "line " + i).ToArray()), null, true);
        // Each Answer is armed before its click, so the Go To prompt gets the number; 200 is the
        // last line.
        Answer("200");
        F<ToolStripMenuItem>("_gotoMI").PerformClick();
        // The test records where the view actually put its top for the last line, since Back must
        // return to exactly that offset.
        long end = View.FirstVisibleOffset;
        Answer("50");
        F<ToolStripMenuItem>("_gotoMI").PerformClick();
        var back = F<ToolStripMenuItem>("_navBackMI");
        var fwd = F<ToolStripMenuItem>("_navForwardMI");
        back.PerformClick();
        Assert.Equal(end, View.FirstVisibleOffset);
        back.PerformClick();
        Assert.Equal(0L, View.FirstVisibleOffset);
        fwd.PerformClick();
        fwd.PerformClick();
        Assert.Equal(49L, View.FirstVisibleLine);
    }

    [Fact]
    public void FindNext_WithTheCaretOffScreen_LabelsTheHitWithItsLine()
    {
        Show();
        Call("OpenFile", Lines("f.log", Enumerable.Range(1, 200).Select(i => i == 9 ? "a timeout" : "line " + i).ToArray()), null, true);
        Assert.True(Pump(() => View.Document?.LineCountExact == true)); // exact places, not estimates
        View.GoToLine(44);
        View.ScrollLines(-44);
        Assert.Equal(0L, View.FirstVisibleLine); // caret line 44 is off screen (else a "not found" box waits)
        F<ToolStripComboBox>("_searchTextBox").Text = "timeout";
        F<ToolStripMenuItem>("_findMI").PerformClick();
        Assert.True(Pump(() => View.CaretLine != 44L), "caret " + View.CaretLine);
        // The hit "a timeout" is the ninth line, zero-based 8, and the view scrolls it to the top.
        Assert.Equal((8L, 8L), (View.CaretLine!.Value, View.FirstVisibleLine));

        // Plain ASCII words forward and backward in a UTF-16 document, opened as OpenFile does once
        // its binary-looking prompt is answered "open as text".
        var wide = Path.Combine(_dir, "u.log");
        // WriteAllText with Encoding.Unicode writes UTF-16 little-endian with its byte-order mark,
        // so each ASCII letter takes two bytes.
        File.WriteAllText(wide, "first\nsecond\na timeout\n", System.Text.Encoding.Unicode);
        var old = F<LargeFileDocument>("_document");
        var doc = new LargeFileDocument(wide, System.Text.Encoding.Unicode);
        typeof(MainForm).GetField("_document", Any)!.SetValue(_f, doc);
        View.Document = doc;
        // The old document is disposed only after the field and the view both point at the new
        // one.
        old.Dispose();
        View.GoToLine(0);
        F<ToolStripMenuItem>("_findMI").PerformClick();
        Assert.True(Pump(() => View.CaretLine == 2L), "caret " + View.CaretLine);
        F<ToolStripComboBox>("_searchTextBox").Text = "first";
        F<ToolStripMenuItem>("_findPrevMI").PerformClick();
        Assert.True(Pump(() => View.CaretLine == 0L), "caret " + View.CaretLine);
    }

    // J20/J21 backward: a line across the edge of the backward scan's 8 MB read is matched whole,
    // by the quick search and by the Find dialog.
    [Fact]
    public void FindBackward_MatchesALineAcrossTheScansReadEdge()
    {
        // The searches' completions run on this thread, as in the program (off it, a scroll can
        // wait on X for ever).
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Show();
        var cross = new string('x', 200) + "needle" + new string('x', 200);
        var lines = new List<string> { "needle first" };
        lines.AddRange(Enumerable.Repeat("hay", 1000));
        lines.Add(cross);
        // The last line starts 8 MB + 100 bytes after the crossing line, so the first read begins
        // 100 bytes into it, before its needle.
        for (int left = 8 * 1024 * 1024 + 100 - (cross.Length + 1); left > 0; left -= lines[^1].Length + 1)
            lines.Add(new string('y', Math.Min(99, left - 1)));
        lines.Add("last");
        Call("OpenFile", Lines("c.log", lines.ToArray()), null, true);
        Assert.True(Pump(() => View.Document?.LineCountExact == true));
        F<ToolStripComboBox>("_searchTextBox").Text = "needle";
        // The toolbar's Find Previous and the dialog path (FindWithOptions with forward false) are
        // both started from the last line.
        foreach (var search in new Action[] {
            () => F<ToolStripMenuItem>("_findPrevMI").PerformClick(),
            () => Call("FindWithOptions", "needle", new Models.SearchOptions { WrapAround = true }, false) })
        {
            View.GoToLine(lines.Count - 1);
            search();
            Assert.True(Pump(() => View.CaretLine != lines.Count - 1), "caret " + View.CaretLine);
            Assert.Equal(1001L, View.CaretLine);
        }
    }

    // J21: whole word passes over a hit inside a longer word to the word later on its line.
    [Fact]
    public void FindDialog_WholeWord_TakesTheLaterWordOnTheLine()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Show();
        Call("OpenFile", Lines("w.log", "start", "foobar foo", "foo"), null, true);
        foreach (var regex in new[] { false, true })
        {
            View.GoToLine(0);
            Call("FindWithOptions", "foo", new Models.SearchOptions { WholeWord = true, IsRegex = regex }, true);
            Assert.True(Pump(() => View.CaretLine != 0L), "caret " + View.CaretLine);
            Assert.Equal(1L, View.CaretLine);
        }
    }

    [Fact]
    public void HexOpenedBeforeTheWindowShows_OffersGoToOffset()
    {
        var path = Lines("h.bin", "0123456789abcdef");
        // As OpenFile does for a binary file given on the command line, before the window shows.
        var doc = new LargeFileDocument(path, System.Text.Encoding.UTF8);
        typeof(MainForm).GetField("_document", Any)!.SetValue(_f, doc);
        // The document field is set and the hex view opened before Show, so the enabled states are
        // checked as start-up leaves them.
        Call("OpenFileAsHex", path, doc);
        Show();
        Assert.True(F<ToolStripMenuItem>("_gotoOffsetMI").Enabled);
        Assert.False(F<ToolStripMenuItem>("_gotoMI").Enabled);
        // The text "0x0C" is expected to land the active offset on 12.
        Answer("0x0C");
        F<ToolStripMenuItem>("_gotoOffsetMI").PerformClick();
        Assert.Equal(0x0CL, F<HexView>("_hexView").ActiveOffset);
    }

    [Fact]
    public void RangeSearch_ListsEachBlockInTheFilterPanel()
    {
        Show();
        Call("OpenFile", Lines("r.log", "a", "BEGIN 1", "x", "END 1", "b", "begin 2", "END 2", "c"), null, true);
        // Matching ignores case, so "begin 2" opens a block. The lines outside any block (a, b and
        // c) are left out of the panel.
        Answer("begin", "end");
        F<ToolStripMenuItem>("_rangeMI").PerformClick();
        Assert.Equal(new[] { "BEGIN 1", "x", "END 1", "begin 2", "END 2" }, F<FilterView>("_filterView").Lines.Select(l => l.Text));
    }

    [Fact]
    public void CsvColumnFilter_ListsMatchingRows_AndKeepsThePatternInTheSearchHistory()
    {
        Show();
        Call("OpenFile", Lines("c.csv", "id,city", "1,Rome", "2,Paris", "3,rome", "4,Roma"), null, true);
        Answer("rome");
        // The event's backing delegate is read from its field and invoked with column index 1, as
        // the column's context menu would raise it.
        var raise = (Delegate)typeof(LargeFileTextView).GetField("CsvColumnFilterRequested", Any)!.GetValue(View)!;
        // As the column's context menu raises it for column B.
        raise.DynamicInvoke(View, 1);
        // "1,Rome" and "3,rome" match without regard to case, while "4,Roma" does not.
        Assert.True(Pump(() => F<FilterView>("_filterView").HitCount == 2), "hits " + F<FilterView>("_filterView").HitCount);
        // The pattern is expected as the newest entry, first in the search box's list.
        Assert.Equal("rome", F<ToolStripComboBox>("_searchTextBox").Items[0]);
    }

    [Fact]
    public void RegexExtract_PutsTheGroupsInTheGrid()
    {
        Show();
        Call("OpenFile", Lines("x.log", "user=ann id=1", "none", "user=bo id=22"), null, true);
        F<ToolStripMenuItem>("_regexExtractMI").PerformClick();
        // The click returns with the dialog open, so it is not modal. Single fails if there is
        // none or more than one.
        var dlg = Application.OpenForms.OfType<RegexExtractDialog>().Single();
        All(dlg).OfType<ComboBox>().First().Text = @"user=(\w+) id=(\d+)";
        All(dlg).OfType<Button>().First(b => b.Text == Lang.T("RegexExtract.BtnExtract")).PerformClick();
        var grid = All(dlg).OfType<DataGridView>().Single();
        Assert.True(Pump(() => grid.Rows.Count == 2));
        // Row 1 comes from the third line, since "none" adds no row; each capture group fills one
        // column.
        Assert.Equal(new object[] { "bo", "22" }, grid.Rows[1].Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray());
        // Disposed by hand, because the modeless dialog is not covered by a using here.
        dlg.Dispose();
    }

    [Fact]
    public void NavigatorPanel_OpensAtItsOwnWidth()
    {
        Show();
        Call("OpenFile", Lines("n.xml", "<root>", "  <item/>", "</root>"), null, true);
        F<ToolStripMenuItem>("_navigatorMI").PerformClick();
        var split = F<SplitContainer>("_rootSplitContainer");
        // The navigator must take less than half the split, not an even share.
        Assert.True(split.Panel2.Width < split.Width / 2, "navigator " + split.Panel2.Width + " of " + split.Width);
    }
}
