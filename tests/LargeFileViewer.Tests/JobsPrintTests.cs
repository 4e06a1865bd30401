/*
 * Tests printing through a real MainForm by reflection. The private CreatePrintDocument builds the
 * PrintDocument, and a PreviewPrintController captures its pages in memory so no printer is
 * needed. Private fields are then read to see how far printing got and where pages start. Input
 * files go into a per-instance temp folder that Dispose removes.
 */
using System.Drawing.Printing;
using System.Reflection;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

public class JobsPrintTests : IDisposable
{
    /// <summary>
    /// Non-public instance members only, which is where MainForm keeps the print fields and method
    /// these tests reach.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance;
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prt-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    // J78: the PrintDocument that File > Print hands to the printer, rendered without one.
    [Fact]
    public void Print_LaysOutEveryLineOverSeveralPages()
    {
        var path = Path.Combine(_dir, "p.txt");
        // Every seventh line gets 400 extra characters so that some lines run long; 300 lines fill
        // more than one page.
        File.WriteAllLines(path, Enumerable.Range(1, 300).Select(i => "line " + i + new string('x', i % 7 == 0 ? 400 : 10)));
        using var f = new MainForm([path]);
        f.Show();
        Application.DoEvents();
        using var pd = (PrintDocument)typeof(MainForm).GetMethod("CreatePrintDocument", Any)!.Invoke(f, null)!;
        var ctrl = new PreviewPrintController();
        pd.PrintController = ctrl;
        pd.Print();
        Assert.True(ctrl.GetPreviewPageInfo().Length > 1);
        // The field holds a long, and 300 means every line was laid out.
        Assert.Equal(300L, typeof(MainForm).GetField("_printCurrentLine", Any)!.GetValue(f));
    }

    // J78: a page range gives only its pages, with no blank sheet for each page before it.
    [Fact]
    public void Print_PageRangeGivesOnlyThosePages()
    {
        var path = Path.Combine(_dir, "r.txt");
        File.WriteAllLines(path, Enumerable.Range(1, 300).Select(i => "line " + i));
        using var f = new MainForm([path]);
        f.Show();
        Application.DoEvents();
        var s = (PrintSettings)typeof(MainForm).GetField("_printSettings", Any)!.GetValue(f)!;
        s.PageRange = "2-3";
        // The range text is parsed before CreatePrintDocument reads the settings.
        s.ParsePageRange();
        using var pd = (PrintDocument)typeof(MainForm).GetMethod("CreatePrintDocument", Any)!.Invoke(f, null)!;
        var ctrl = new PreviewPrintController();
        pd.PrintController = ctrl;
        pd.Print();
        Assert.Equal(2, ctrl.GetPreviewPageInfo().Length);

        // Wrapped long lines: page 3 of a range starts where page 3 of the whole print does.
        var wide = Path.Combine(_dir, "w.txt");
        // Every third line gets 600 extra characters, enough to wrap over several printed lines.
        File.WriteAllLines(wide, Enumerable.Range(1, 300).Select(i => "line " + i + new string('x', i % 3 == 0 ? 600 : 5)));
        using var w = new MainForm([wide]);
        w.Show();
        Application.DoEvents();
        s = (PrintSettings)typeof(MainForm).GetField("_printSettings", Any)!.GetValue(w)!;
        s.LongLineMode = LongLineHandling.Wrap;
        var starts = new List<object>();
        foreach (var range in new[] { "1-3", "3-3" })
        {
            s.PageRange = range;
            s.ParsePageRange();
            // Clearing the page-start cache makes each run work out page 3's start itself rather
            // than reusing the other run's result.
            typeof(MainForm).GetField("_printPageOffsetCache", Any)!.SetValue(w, null);
            using var wrapped = (PrintDocument)typeof(MainForm).GetMethod("CreatePrintDocument", Any)!.Invoke(w, null)!;
            wrapped.PrintController = new PreviewPrintController();
            wrapped.Print();
            // The cache is a dictionary keyed by page number, and entry 3 holds where page 3
            // begins.
            starts.Add(((System.Collections.IDictionary)typeof(MainForm).GetField("_printPageOffsetCache", Any)!.GetValue(w)!)[3]!);
        }
        // Range 1-3 lays out pages 1 and 2 on the way to 3, while 3-3 must skip them; equal starts
        // show that the skip wraps lines the same way.
        Assert.Equal(starts[0], starts[1]);
    }

    // J79: every long-line option is on screen under Mono's table layout, and Preview stores the choices.
    [Fact]
    public void PrintSettings_WrapIsVisibleAndPreviewAppliesChoices()
    {
        var s = new PrintSettings { LongLineMode = LongLineHandling.Clip };
        using var dlg = new PrintSettingsDialog(s, false);
        dlg.Show();
        Application.DoEvents();
        var wrap = All(dlg).OfType<RadioButton>().First(r => r.Text == Lang.T("Print.LongLineWrap"));
        // Bounds are in the parent's client coordinates, so containment means the option is not
        // clipped.
        Assert.True(wrap.Parent!.ClientRectangle.Contains(wrap.Bounds));
        wrap.Checked = true;
        // The first editable text box is taken to be the page range field.
        All(dlg).OfType<TextBox>().First(t => !t.ReadOnly).Text = "2-3";
        All(dlg).OfType<Button>().First(b => b.Text == Lang.T("Print.BtnPreview")).PerformClick();
        // Preview writes both the wrap choice and the parsed range 2 to 3 back into the settings
        // object passed in.
        Assert.Equal((LongLineHandling.Wrap, 2, 3), (s.LongLineMode, s.PageRangeFrom, s.PageRangeTo));
    }
}
