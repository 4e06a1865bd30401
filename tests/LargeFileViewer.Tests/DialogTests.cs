/*
 * Drives the viewer's dialogs headlessly on the WinForms message loop. Each test builds a dialog
 * and finds its controls by type and localized caption. It then clicks or edits them and asserts
 * on what the dialog raises, lists or returns. Work that completes in the background is awaited by
 * pumping messages until a condition holds, with a 15-second cap. Documents are written into a
 * per-instance temp folder that Dispose deletes recursively. The Reset helper answers modal
 * dialogs from a timer, because the click it makes does not return until those dialogs close.
 */
using System.Diagnostics;
using System.Text;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

public class DialogTests : IDisposable
{
    /// <summary>
    /// The folder is unique per test-class instance, and xUnit creates one instance per test, so
    /// tests never share files; it is created in the field initializer before any test runs.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dlgtest-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The recursive delete removes everything a test wrote, such as the three grep logs.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Walks every descendant in pre-order: each child comes before its own subtree, so Find
    /// returns the first match along the earliest branch.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// Matches on Text only when text is given; First throws when nothing matches, which fails the
    /// test at the lookup.
    /// </summary>
    private static T Find<T>(Control root, string? text = null) where T : Control
        => All(root).OfType<T>().First(c => text == null || c.Text == text);

    /// <summary>
    /// Running the message loop lets completions posted to the UI thread deliver their results.
    /// After 15 000 ms the loop gives up, and the final assert turns a timeout into a failure
    /// instead of a hang.
    /// </summary>
    private static void PumpUntil(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    private LargeFileDocument Doc(string text)
    {
        var path = Path.Combine(_dir, "doc.txt");
        File.WriteAllText(path, text);
        // Every call overwrites the same doc.txt, so a test can hold only one such document at a
        // time.
        return new LargeFileDocument(path, new UTF8Encoding(false));
    }

    [Fact]
    public void FindDialog_RaisesFindRequestedWithOptions_AndHidesUntilAllowClose()
    {
        using var dlg = new FindDialog();
        FindRequestedEventArgs? got = null;
        dlg.FindRequested += (_, a) => got = a;
        dlg.ActivateWithPattern("err");
        Find<CheckBox>(dlg, Lang.T("FindDialog.MatchCase")).Checked = true;
        Find<CheckBox>(dlg, Lang.T("FindDialog.Regex")).Checked = true;
        Find<Button>(dlg, Lang.T("FindDialog.FindPrev")).PerformClick();
        Assert.Equal("err", got!.Pattern);
        Assert.False(got.Forward);
        // FindPrev sends Forward as false. WrapAround is expected to be true although the test
        // never touches it, while the unchecked WholeWord and NormalizeWidth stay false.
        Assert.True(got.Options is { MatchCase: true, IsRegex: true, WholeWord: false, NormalizeWidth: false, WrapAround: true });

        // Before AllowClose, Close leaves the dialog neither disposed nor visible, so it can be
        // shown again; after AllowClose the same call disposes it.
        dlg.Close();
        Assert.False(dlg.IsDisposed || dlg.Visible);
        dlg.AllowClose();
        dlg.Close();
        Assert.True(dlg.IsDisposed);
    }

    [Fact]
    public void MultiFileGrepDialog_ListsHitsOfTwoFiles()
    {
        File.WriteAllText(Path.Combine(_dir, "a.log"), "one\nhit here\n");
        File.WriteAllText(Path.Combine(_dir, "b.log"), "hit\nnone\nhit again\n");
        File.WriteAllText(Path.Combine(_dir, "c.log"), "nothing\n");
        var history = new List<string>();
        // The hit-opening callback does nothing. The same list is passed together with its Add
        // method, so a pattern the dialog records ends up where the test can check it.
        using var dlg = new MultiFileGrepDialog(_dir, (_, _) => { }, history, history.Add);
        dlg.Show();
        Find<ComboBox>(dlg).Text = "hit";
        var search = Find<Button>(dlg, Lang.T("Common.Search"));
        search.PerformClick();
        var list = Find<ListView>(dlg);
        // Three rows means one hit in a.log and two in b.log, with nothing from c.log; waiting for
        // the button to be enabled again as well ensures the search has finished.
        PumpUntil(() => search.Enabled && list.Items.Count == 3);
        // Sorting first keeps the check independent of the order in which rows arrive.
        Assert.Equal(["a.log", "b.log", "b.log"], list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(s => s));
        Assert.Equal(["hit"], history);
        // An invalid regex is told as an error, not as a search without hits.
        Find<CheckBox>(dlg, Lang.T("MultiGrep.Regex")).Checked = true;
        // With Regex checked, the unbalanced parenthesis makes the pattern invalid, and the error
        // label is expected to quote it.
        Find<ComboBox>(dlg).Text = "hit(";
        search.PerformClick();
        PumpUntil(() => search.Enabled);
        Assert.Contains(All(dlg).OfType<Label>(), l => l.Text.Contains("hit("));
    }

    [Fact]
    public void CsvAggregateDialog_CountsColumnValues()
    {
        using var doc = Doc("a,1\nb,2\na,3\n\"a\",4\n\"x,y\",5\nshort\n");
        using var dlg = new CsvAggregateDialog(doc, 1, ',');
        dlg.Show();
        var list = Find<ListView>(dlg);
        PumpUntil(() => list.Items.Count > 0);
        // The row "short" has no second column and adds nothing, so five values are each counted
        // once.
        Assert.Equal(["1:1", "2:1", "3:1", "4:1", "5:1"], list.Items.Cast<ListViewItem>().Select(i => i.Text + ":" + i.SubItems[1].Text).OrderBy(s => s));

        using var first = new CsvAggregateDialog(doc, 0, ',');
        first.Show();
        var list0 = Find<ListView>(first);
        PumpUntil(() => list0.Items.Count > 0);
        // Compared in list order without sorting. The quoted "a" is counted with the bare ones
        // (3), "x,y" stays whole because its comma is inside quotes, and "short" counts as a
        // one-column row.
        Assert.Equal(["a:3", "b:1", "short:1", "x,y:1"], list0.Items.Cast<ListViewItem>().Select(i => i.Text + ":" + i.SubItems[1].Text));
    }

    [Fact]
    public void FileInfoDialog_ShowsLineCount()
    {
        using var doc = Doc("x\r\ny\r\n");
        using var dlg = new FileInfoDialog(doc, true, 1234567);
        // The number passed in is shown formatted with group separators in the current culture,
        // and the CRLF label follows the document's \r\n endings.
        Assert.Contains(All(dlg).OfType<Label>(), l => l.Text == $"{1234567:N0}");
        Assert.Contains(All(dlg).OfType<Label>(), l => l.Text == "CRLF");
    }

    [Fact]
    public void PatternAggregateDialog_CountsCaptures()
    {
        using var doc = Doc("user=bob\nuser=amy\nuser=bob x user=bob\nnone\n");
        using var dlg = new PatternAggregateDialog(doc, _ => { });
        dlg.Show();
        Find<ComboBox>(dlg).Text = @"user=(\w+)";
        Find<CheckBox>(dlg, Lang.T("MultiGrep.Regex")).Checked = true;
        var scan = Find<Button>(dlg, Lang.T("Aggregate.BtnScan"));
        scan.PerformClick();
        var grid = Find<DataGridView>(dlg);
        PumpUntil(() => scan.Enabled && grid.Rows.Count > 0);
        // Every match on a line is counted, so the third line adds two bobs (3 in all, against
        // amy's 1). Rows are compared in grid order, with the larger count first.
        Assert.Equal(["bob:3", "amy:1"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + ":" + r.Cells[1].Value));
    }

    [Fact]
    public void PrintPreviewForm_RendersPageOne()
    {
        int inits = 0, rendered = 0;
        // The render delegate counts its calls and returns a red 85 × 110 bitmap, which is 10
        // pixels per inch of the 8.5 × 11 page size given last.
        var ctx = new PrintPreviewForm.RenderContext(() => inits++,
            () => { rendered++; var b = new Bitmap(85, 110); using (var g = Graphics.FromImage(b)) g.Clear(Color.Red); return b; },
            () => false, () => { }, () => { }, new SizeF(8.5f, 11f));
        using var form = new PrintPreviewForm(ctx, estimatedPageCount: 3);
        form.Show();
        var status = Find<StatusStrip>(form).Items[0];
        PumpUntil(() => status.Text == Lang.T("PrintPreview.CompleteFmt", 1));
        // Initialization and rendering each ran exactly once. The estimate of 3 pages gives way to
        // the single page actually rendered, which the toolbar shows as "/ 1".
        Assert.Equal((1, 1), (inits, rendered));
        Assert.Contains(Find<ToolStrip>(form).Items.Cast<ToolStripItem>(), i => i.Text == "/ 1");
    }

    [Fact]
    public void SettingsDialog_ReturnsChangedSettingsInResult()
    {
        var settings = new AppSettings { ShowRuler = true };
        using var dlg = new SettingsDialog(settings);
        dlg.Show();
        Find<CheckBox>(dlg, Lang.T("Settings.View.ShowRuler")).Checked = false;
        // The navigation list comes first; page 5 holds the extension presets.
        Find<ListBox>(dlg).SelectedIndex = 5;
        var presets = Find<ExtensionPresetEditorControl>(dlg);
        // Typed in upper case without a dot, yet the key is expected as ".log".
        Find<TextBox>(presets).Text = "LOG";
        Find<Button>(presets, Lang.T("Common.Add")).PerformClick();

        // Result carries the edits, while the settings object passed in keeps ShowRuler true and
        // has no presets, so the dialog works on a separate copy.
        Assert.False(dlg.Result.ShowRuler);
        Assert.Equal([".log"], dlg.Result.ExtensionPresets.Keys);
        Assert.True(settings.ShowRuler);
        Assert.Empty(settings.ExtensionPresets);
    }

    // Shows the dialog and presses Reset, ticking one category in the modal reset dialog and then
    // answering the confirmation box.
    private static void Reset(SettingsDialog dlg, int category)
    {
        dlg.Show();
        // A WinForms timer ticks on the UI thread even while PerformClick sits in a modal loop,
        // which is how the test reaches dialogs it cannot otherwise get back control from.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The forms are copied to a list, because setting DialogResult closes them and changes
            // OpenForms during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f is ResetSettingsDialog r)
                {
                    Find<CheckedListBox>(r).SetItemChecked(category, true);
                    // Setting DialogResult on a modal form ends its ShowDialog with that value;
                    // every other modal form except the settings dialog gets Yes.
                    r.DialogResult = DialogResult.OK;
                }
                else if (f != dlg && f.Modal)
                    f.DialogResult = DialogResult.Yes;
            }
        };
        timer.Start();
        Find<Button>(dlg, Lang.T("Settings.Reset.Button")).PerformClick();
        // PerformClick returns only after the modal dialogs have closed, so stopping the timer
        // here ends the ticks.
        timer.Stop();
    }

    [Fact]
    public void ResetSettingsDialog_ResetsOnlyChosenCategory()
    {
        var settings = new AppSettings { ShowRuler = false, TailPauseOnScroll = false, LastThemeName = "Monokai" };
        using var dlg = new SettingsDialog(settings);
        Reset(dlg, 1); // the view category only

        // After a confirmed reset, the settings dialog itself ends with OK.
        Assert.Equal(DialogResult.OK, dlg.DialogResult);
        Assert.True(dlg.Result.ShowRuler);
        // The view category restores ShowRuler to true and clears the theme name, while
        // TailPauseOnScroll, which lies outside that category, keeps its false.
        Assert.Equal("", dlg.Result.LastThemeName);
        Assert.False(dlg.Result.TailPauseOnScroll);
    }

    [Fact]
    public void ResetSettingsDialog_HighlightResetIsNotRefilledFromTheGrid()
    {
        var settings = new AppSettings { HighlightRules = [new() { Keyword = "ERROR" }] };
        using var dlg = new SettingsDialog(settings);
        Reset(dlg, 3); // the highlight category

        // Resetting highlights must leave Result empty, even though the dialog opened with the
        // ERROR rule in its grid.
        Assert.Empty(dlg.Result.HighlightRules);
    }
}
