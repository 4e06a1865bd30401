/*
 * Checks the text view and its dialogs in real, shown windows. The tests write bytes to a
 * temporary .log file, open them as UTF-8 and run the message loop with Pump until the view or
 * dialog has done its work. They test which rows are shown, the colours painted by a highlight
 * rule, results that outlive closing their dialogs, the long-line and encoding-error scans, and
 * the process monitor sample.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;

namespace LargeFileViewer.Tests;

public class JobsViewTests : IDisposable
{
    /// <summary>
    /// One folder per test instance; Dispose deletes it along with the files written by Doc.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<Form> _forms = new();

    public void Dispose()
    {
        foreach (var f in _forms) f.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Runs the message loop until the condition holds or ms milliseconds pass, and returns the
    /// last check so a caller can assert it. Pump(() =&gt; false, n) simply lets the window work
    /// for n ms.
    /// </summary>
    private static bool Pump(Func<bool> until, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return until();
    }

    /// <summary>
    /// Reads private instance fields only, not public ones.
    /// </summary>
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private LargeFileDocument Doc(byte[] bytes)
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".log");
        File.WriteAllBytes(path, bytes);
        // UTF8Encoding(false) reads the bytes as UTF-8 without a byte order mark.
        return new LargeFileDocument(path, new UTF8Encoding(false));
    }

    private LargeFileTextView View(string text)
    {
        // The view fills an 800 × 400 window, so the number of rows it shows depends on that
        // height.
        var view = new LargeFileTextView { Dock = DockStyle.Fill };
        var form = new Form { Width = 800, Height = 400 };
        _forms.Add(form);
        form.Controls.Add(view);
        form.Show();
        // The document is set after the form is shown, and the short pump lets the view lay out
        // and paint.
        view.Document = Doc(Encoding.UTF8.GetBytes(text));
        Pump(() => false, 100);
        return view;
    }

    /// <summary>
    /// Renders the control into a bitmap and counts the pixels that match the colour exactly, alpha
    /// included.
    /// </summary>
    private static int Pixels(Control c, Color color)
    {
        using var bmp = new Bitmap(c.Width, c.Height);
        c.DrawToBitmap(bmp, new Rectangle(Point.Empty, c.Size));
        int n = 0;
        for (int x = 0; x < bmp.Width; x++)
            for (int y = 0; y < bmp.Height; y++)
                if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb()) n++;
        return n;
    }

    [Fact]
    public void DisplayToggles_AndPinnedLine_ChangeTheRowsShown()
    {
        // 100 lines are more than the window shows, so freed space shows up as extra rows.
        var view = View(string.Concat(Enumerable.Range(0, 100).Select(i => $"line {i}\n")));
        int rows = view.VisibleLineCount;
        view.ShowHeader = view.ShowRuler = view.ShowFooter = false;
        Assert.True(view.VisibleLineCount > rows);
        rows = view.VisibleLineCount;
        view.SetPinnedLine(5);
        // A pinned line takes one row away from the scrolling area.
        Assert.Equal(rows - 1, view.VisibleLineCount);
    }

    [Fact]
    public void HighlightRule_PaintsItsBackColour()
    {
        var view = View("alpha needle omega\n");
        var back = Color.FromArgb(255, 240, 200);
        // The colour must be absent before the rule is added, so any matching pixel afterwards
        // comes from the rule.
        Assert.Equal(0, Pixels(view, back));
        view.HighlightManager.AddRule(new HighlightRule { Keyword = "needle", ForeColor = Color.DarkRed, BackColor = back });
        view.InvalidateView();
        Assert.True(Pixels(view, back) > 0);
    }

    [Fact]
    public void ColumnGuidesAndHighlightRows_SurviveClosingTheirDialogs()
    {
        var s = new AppSettings();
        s.ColumnGuides.Add(new ColumnGuide { Column = 40 });
        s.HighlightRules.Add(new SavedHighlightRule { Keyword = "g" });
        var settings = new SettingsDialog(s);
        settings.Show();
        Pump(() => false, 100);
        // Result is read before Close, and its values must still hold after the dialog is closed.
        var result = settings.Result;
        settings.Close();
        Assert.Equal(40, result.ColumnGuides.Single().Column);
        Assert.Equal("g", result.HighlightRules.Single().Keyword);

        var file = new FileHighlightDialog("f.log", new List<SavedHighlightRule> { new() { Keyword = "k" } });
        file.Show();
        Pump(() => false, 100);
        var rules = file.Result;
        file.Close();
        Assert.Equal("k", rules.Single().Keyword);
    }

    [Theory]
    [InlineData(LongLineDialog.ScanMode.LongLines, "3")]
    [InlineData(LongLineDialog.ScanMode.EncodingErrors, "2")]
    public void LongLineDialog_ListsTheOffendingLines(LongLineDialog.ScanMode mode, string line)
    {
        var bytes = Encoding.UTF8.GetBytes("ok\n").Concat(new byte[] { 0x62, 0xFF, 0xFE, 0x0A })
            .Concat(Encoding.UTF8.GetBytes(new string('x', 3000) + "\nend\n")).ToArray();
        var dlg = new LongLineDialog(Doc(bytes), mode, 2048);
        _forms.Add(dlg);
        dlg.Show();
        var grid = Field<DataGridView>(dlg, "_grid");
        // Waits for the first row to appear, then pumps 200 ms more so any extra rows would show
        // up before Single checks there is just one.
        Assert.True(Pump(() => grid.Rows.Count > 0));
        Pump(() => false, 200);
        // The grid shows line numbers counted from 1.
        Assert.Equal(line, grid.Rows.Cast<DataGridViewRow>().Single().Cells[0].Value?.ToString());
    }

    [Fact]
    public void ProcessMonitor_ShowsASample()
    {
        var dlg = new ProcessMonitorDialog();
        _forms.Add(dlg);
        dlg.Show();
        var details = Field<Label>(dlg, "_detailsLabel");
        // The details label stays empty until the first sample arrives, within the 10 s Pump
        // allows.
        Assert.True(Pump(() => details.Text.Length > 0));
    }
}
