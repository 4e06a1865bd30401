/*
 * Unit and control tests for the text view and its helpers: the wrap engine, text transformer,
 * filter view, symbol navigator and LargeFileTextView itself. Open writes the text to a temp file,
 * opens it as a UTF-8 document without BOM, docks a KeyView in an 800x400 form, shows the form and
 * pumps events. KeyView exposes the view's protected key and message handlers so tests can feed
 * input directly. Tests that wait on background work (tail, exact line count, filter, folding)
 * loop on Pump until their condition holds or a five-second deadline passes.
 */
using System.Text;
using LargeFileEditor.Core;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using WrapMode = LargeFileViewer.Core.WrapMode;

namespace LargeFileViewer.Tests;

public class TextViewTests
{
    // A view subclass only to feed key presses to the protected handler.
    private sealed class KeyView : LargeFileTextView
    {
        public void Press(char c) => OnKeyPress(new KeyPressEventArgs(c));
        public void Down(Keys k) => OnKeyDown(new KeyEventArgs(k));
        /// <summary>
        /// Builds a window message for the view's own handle and passes it straight to WndProc, as
        /// a scroll bar notification would arrive.
        /// </summary>
        public void Send(int msg, int wParam) { var m = Message.Create(Handle, msg, (IntPtr)wParam, IntPtr.Zero); WndProc(ref m); }
    }

    private static string WriteFile(string text, string ext = ".log")
    {
        // A unique name per call; the files are not deleted afterwards.
        string path = Path.Combine(Path.GetTempPath(), "tv_" + Guid.NewGuid().ToString("N") + ext);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Joins n generated lines, each ending in "\n"; for example, Lines(2, i =&gt; "a" + i) gives
    /// "a0\na1\n".
    /// </summary>
    private static string Lines(int n, Func<int, string> f) => string.Concat(Enumerable.Range(0, n).Select(i => f(i) + "\n"));

    private static (Form form, KeyView view, LargeFileDocument doc) Open(string text, string ext = ".log")
    {
        var doc = new LargeFileDocument(WriteFile(text, ext), new UTF8Encoding(false));
        var view = new KeyView { Dock = DockStyle.Fill };
        var form = new Form { Width = 800, Height = 400 };
        form.Controls.Add(view);
        form.Show();
        view.Document = doc;
        Pump();
        return (form, view, doc);
    }

    /// <summary>
    /// Always makes at least one pass and then keeps pumping for the whole ms, whatever happens.
    /// </summary>
    private static void Pump(int ms = 50)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.UtcNow < until);
    }

    [Fact]
    public void WrapEngine_SplitsAtColumnAndPixelWidth()
    {
        var w = new WrapEngine(300) { Mode = WrapMode.WrapToColumn, ColumnWidth = 4 };
        // Column width 4 splits ten characters into rows of 4, 4 and 2.
        Assert.Equal(new[] { "abcd", "efgh", "ij" }, w.Split("abcdefghij"));
        Assert.Equal(new[] { "a\t", "b" }, w.Split("a\tb"));   // the tab fills the row
        w.Mode = WrapMode.NoWrap;
        Assert.Single(w.Split("abcdefghij"));

        using var font = new Font(FontFamily.GenericMonospace, 10f);
        // Width of one character in the monospace font; a pixel width of five characters splits 12
        // x's into rows of 5, 5 and 2.
        int cw = TextRenderer.MeasureText("x", font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
        w = new WrapEngine(300) { Mode = WrapMode.WrapToWindow, Font = font, PixelWidth = cw * 5 };
        var rows = w.Split(new string('x', 12));
        Assert.Equal(new[] { 5, 5, 2 }, rows.Select(r => r.Length));
    }

    [Fact]
    public void TextTransformer_KindsAndBadInput()
    {
        (bool, string) T(string s, TextTransformType t) { var (ok, r, _) = TextTransformer.Transform(s, t); return (ok, r); }
        Assert.Equal((true, "aGk="), T("hi", TextTransformType.Base64Encode));
        Assert.Equal((true, "hi"), T("aGk=", TextTransformType.Base64Decode));
        Assert.Equal((true, "a%20b%2Fc"), T("a b/c", TextTransformType.UrlEncode));
        Assert.Equal((true, "a b/c"), T("a%20b%2Fc", TextTransformType.UrlDecode));
        Assert.Equal((true, "6869"), T("hi", TextTransformType.HexEncode));
        // Hex decoding accepts space-separated byte pairs.
        Assert.Equal((true, "hi"), T("68 69", TextTransformType.HexDecode));
        Assert.Equal((true, "ABC"), T("aBc", TextTransformType.ToUpper));
        Assert.Equal((true, "abc"), T("aBc", TextTransformType.ToLower));
        Assert.Equal((true, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"), T("abc", TextTransformType.Sha256));
        Assert.Equal((true, "900150983cd24fb0d6963f7d28e17f72"), T("abc", TextTransformType.Md5));
        // The expected value is formatted the same way, in local time, so the check holds in any
        // time zone.
        Assert.Equal((true, DateTimeOffset.FromUnixTimeSeconds(86400).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")), T("86400", TextTransformType.UnixToDatetime));
        Assert.False(TextTransformer.Transform("not base64!", TextTransformType.Base64Decode).ok);
        // Input with an odd number of hex digits is refused.
        Assert.False(TextTransformer.Transform("abc", TextTransformType.HexDecode).ok);
    }

    [Fact]
    public void View_GoToLine_Wrap_BackAndBookmarks()
    {
        var (form, view, doc) = Open(Lines(200, i => $"line {i} " + new string('x', i == 0 ? 300 : 5)));
        using (form)
        {
            view.GoToLine(120);
            // GetStatusLine reports the same zero-based number that GoToLine was given.
            Assert.Equal(120, view.GetStatusLine());

            // Wrapped, one row down stays inside the long first line; unwrapped it reaches line 1.
            view.GoToLine(0);
            view.WrapEngine.Mode = WrapMode.WrapToColumn;
            view.WrapEngine.ColumnWidth = 40;
            view.ScrollLines(1);
            Assert.Equal(0, view.FirstVisibleLine);
            view.WrapEngine.Mode = WrapMode.NoWrap;
            view.GoToLine(0);
            view.ScrollLines(1);
            Assert.Equal(1, view.FirstVisibleLine);

            view.ScrollToFileOffset(doc.GetLineStartOffset(10), recordHistory: true, knownLineNumber: 10);
            view.ScrollToFileOffset(doc.GetLineStartOffset(50), recordHistory: true, knownLineNumber: 50);
            view.NavigateBack();
            Assert.Equal(doc.GetLineStartOffset(10), view.FirstVisibleOffset);
            Assert.True(view.CanNavForward);

            view.ScrollToFileOffset(doc.GetLineStartOffset(30), highlight: true, knownLineNumber: 30);
            Pump();
            // The comment prompt is answered by typing into its box and pressing OK.
            var answer = new System.Windows.Forms.Timer { Interval = 200 };
            answer.Tick += (_, _) =>
            {
                var prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (prompt == null) return;
                answer.Stop();
                // The prompt's first child control holds its single text box.
                prompt.Controls[0].Controls.OfType<TextBox>().Single().Text = "note";
                prompt.AcceptButton!.PerformClick();
            };
            answer.Start();
            // Blocks on the modal comment prompt until the timer answers it.
            view.ToggleBookmark();
            view.GoToLine(0);
            view.JumpToNextBookmark();
            Assert.Equal(30, view.GetStatusLine());
            Assert.Equal("note", view.GetBookmarksWithInfo().Single().Comment);
        }
    }

    [Fact]
    public void View_DrawsAmpersandsAsText()
    {
        // The black text of a line of '&' reaches as far right as that of a line of '#'.
        int Right(char c)
        {
            var (form, view, _) = Open(new string(c, 60) + "\n");
            using (form)
            using (var bmp = new Bitmap(view.Width, view.Height))
            {
                view.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                // Finds the rightmost column with a pixel darker than 0.25 brightness, skipping
                // the last 40 columns.
                return Enumerable.Range(0, bmp.Width - 40).Last(x => Enumerable.Range(0, bmp.Height).Any(y => bmp.GetPixel(x, y).GetBrightness() < 0.25f));
            }
        }
        // If '&' were treated as a mnemonic marker, fewer characters would be drawn and the dark
        // edge would fall well short of the '#' line.
        Assert.InRange(Right('&') - Right('#'), -8, 8);
    }

    [Fact]
    public void View_ThumbReleasedMidway_ScrollsThere()
    {
        var (form, view, _) = Open(Lines(2000, i => "row " + i));
        using (form)
        {
            view.Controls.OfType<VScrollBar>().Single().Value = 1000; // Mono's Value follows the drag
            view.Send(0x115, 4); // WM_VSCROLL, SB_THUMBPOSITION
            Pump();
            // 1000 of 2000 lines is halfway; the range allows for the approximate line mapping.
            Assert.InRange(view.ApproxFirstVisibleLine, 900, 1100);
        }
    }

    [Fact]
    public void View_CopyWithLineNumbers_AndBase64TransformCopy()
    {
        var (form, view, doc) = Open(Lines(20, i => "row" + i));
        using (form)
        {
            // A highlighted jump selects the target line.
            view.ScrollToFileOffset(doc.GetLineStartOffset(4), highlight: true, knownLineNumber: 4);
            Assert.Equal("row4", view.GetSelectedText());
            view.CopyLine(true);
            Pump();
            Assert.Contains("5", Clipboard.GetText());
            Assert.Contains("row4", Clipboard.GetText());

            var transform = view.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>()
                .First(i => i.DropDownItems.Count > 0).DropDownItems[0]; // Base64 encode
            transform.PerformClick();
            Pump();
            // The transform result replaces the clipboard with the Base64 of the selected "row4".
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("row4")), Clipboard.GetText());
        }
    }

    [Fact]
    public void View_TailPicksUpAppendedLines()
    {
        var (form, view, doc) = Open(Lines(10, i => "t" + i));
        using (form)
        {
            view.StartTail();
            File.AppendAllText(doc.FilePath, Lines(300, i => "new" + i));
            var until = DateTime.UtcNow.AddSeconds(5);
            while (view.FirstVisibleLine < 200 && DateTime.UtcNow < until) Pump();
            view.StopTail();
            Assert.True(view.FirstVisibleLine >= 200, $"first visible line {view.FirstVisibleLine}");
        }
    }

    [Fact]
    public void View_TailRotation_DropsTheOldCaretLine()
    {
        var (form, view, doc) = Open(Lines(300, i => "t" + i));
        using (form)
        {
            view.StartTail();
            view.GoToLine(250);
            // The file is rewritten shorter, as log rotation does.
            File.WriteAllText(doc.FilePath, Lines(5, i => "r" + i));
            var until = DateTime.UtcNow.AddSeconds(5);
            while (doc.FileSize > 100 && DateTime.UtcNow < until) Pump();
            view.StopTail();
            Assert.True(view.GetStatusLine() < 5, $"status line {view.GetStatusLine()}");
        }
    }

    [Fact]
    public void View_TailWatchPattern_BookmarksTheAppendedMatch()
    {
        var (form, view, doc) = Open(Lines(10, i => "t" + i));
        using (form)
        {
            view.TailWatchPattern = "ALERT";
            view.TailWatchBookmark = true;
            view.StartTail();
            // Only the second appended line matches the watch pattern.
            File.AppendAllText(doc.FilePath, "quiet\nALERT here\n");
            var until = DateTime.UtcNow.AddSeconds(5);
            while (!view.HasBookmarks && DateTime.UtcNow < until) Pump();
            view.StopTail();
            Assert.True(view.HasBookmarks);
        }
    }

    [Fact]
    public void View_CsvColumnViewSplitsCells()
    {
        var (form, view, doc) = Open("id,name,city\n1,alice,paris\n2,bob,rome\n", ".csv");
        using (form)
        {
            view.ColumnViewEnabled = true;
            // For a .csv file the separator is detected as a comma.
            Assert.Equal(',', view.CsvSeparator);
            // The caret on "alice" selects that cell.
            view.ScrollToFileOffset(doc.GetLineStartOffset(1) + 3, setCaretToLine: true, knownLineNumber: 1);
            view.ActivateCsvCellAtCaret();
            Assert.Equal("alice", view.GetSelectedText());
            long? told = null; // what the status bar hears when the cell moves down
            view.CaretLineChanged += (_, line) => told = line;
            view.Down(Keys.Down);
            Assert.Equal(2L, told);
        }
    }

    [Fact]
    public void View_ViKeysMoveAndSlashStartsSearch()
    {
        var (form, view, _) = Open(Lines(300, i => "v" + i));
        using (form)
        {
            view.ViMode = true;
            // Three moves down and one up leave the view two lines down.
            view.Press('j'); view.Press('j'); view.Press('j'); view.Press('k');
            Assert.Equal(2, view.FirstVisibleLine);
            bool? forward = null;
            view.ViSearchStartRequested += (_, f) => forward = f;
            view.Press('/');
            // '/' asks for a forward search.
            Assert.True(forward);
        }
    }

    [Fact]
    public void View_PageDownGivesExactLineNumberOnceIndexed()
    {
        // Items are numbered 1 to 3000, so the text alone does not give the zero-based line.
        string text = Lines(3000, i => "item " + (i + 1));
        var (form, view, doc) = Open(text);
        using (form)
        {
            // The exact count runs in the background, so the loop below waits for it to finish.
            doc.StartExactLineCount();
            var until = DateTime.UtcNow.AddSeconds(5);
            while (!doc.LineCountExact && DateTime.UtcNow < until) Pump();
            view.ScrollPage(1);
            view.ScrollPage(1);
            // True zero-based line from the newlines before the first visible offset; more than 10
            // confirms the two pages actually scrolled.
            long real = text.Substring(0, (int)view.FirstVisibleOffset).Count(c => c == '\n');
            Assert.True(real > 10);
            Assert.Equal(real, view.FirstVisibleLine);
        }
    }

    [Fact]
    public void FilterView_RegexWithExclude()
    {
        var doc = new LargeFileDocument(WriteFile("ERR1 disk\nok\nERR2 skip me\nERR3 net\n"), new UTF8Encoding(false));
        using var fv = new FilterView();
        // Creates the handle without showing the control.
        fv.CreateControl();
        fv.SetDocument(doc);
        // Regex on, exclude word "skip": ERR2's line matches but is dropped.
        fv.SetPatternAndRun(@"ERR\d", true, false, "skip");
        var until = DateTime.UtcNow.AddSeconds(5);
        while (fv.HitCount < 2 && DateTime.UtcNow < until) Pump();
        // An extra wait so that any further, wrong hits would also show up.
        Pump(200);
        Assert.Equal(new[] { "ERR1 disk", "ERR3 net" }, fv.Lines.Select(l => l.Text));

        // A plain word in a UTF-16 document.
        string wide = WriteFile("");
        File.WriteAllText(wide, "ok\nERR3 net\n", Encoding.Unicode);
        fv.SetDocument(new LargeFileDocument(wide, Encoding.Unicode));
        fv.SetPatternAndRun("net", false, false, "");
        until = DateTime.UtcNow.AddSeconds(5);
        while (fv.HitCount < 1 && DateTime.UtcNow < until) Pump();
        Assert.Equal(1, fv.HitCount);
    }

    [Fact]
    public void SymbolNavigator_ListsJsonStructure()
    {
        string path = WriteFile("{\n  \"server\": {\n    \"port\": 80\n  },\n  \"users\": [\n    1\n  ]\n}\n", ".json");
        var doc = new LargeFileDocument(path, new UTF8Encoding(false));
        var folding = new Core.Folding.FoldingManager();
        using var nav = new SymbolNavigatorView();
        nav.CreateControl();
        // As MainForm joins them: each parsed chunk refreshes the structure list.
        folding.ParseChunkCompleted += (_, _) => nav.BeginInvoke(new Action(nav.NotifyStructureSourceChanged));
        nav.SetContext(doc, path, folding);
        folding.Start(doc, new Core.Folding.JsonFoldingParser());
        // The tree may sit inside a container, so both direct children and their children are
        // searched.
        var tree = nav.Controls.OfType<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.OfType<Control>())).OfType<TreeView>().First();
        IEnumerable<TreeNode> All(TreeNodeCollection n) => n.Cast<TreeNode>().SelectMany(x => new[] { x }.Concat(All(x.Nodes)));
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!All(tree.Nodes).Any(n => n.Text.Contains("users")) && DateTime.UtcNow < until) Pump();
        var texts = All(tree.Nodes).Select(n => n.Text).ToList();
        Assert.Contains(texts, t => t.Contains("server"));
        Assert.Contains(texts, t => t.Contains("users"));
    }
}
