using System.Text;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

public class ScriptTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lfv-script-" + Guid.NewGuid().ToString("N"));
    private readonly Form _form = new();
    private readonly LargeFileTextView _view = new() { Dock = DockStyle.Fill };
    private readonly LargeFileDocument _doc;
    private readonly ScriptEngine _engine;
    private readonly List<string> _log = [];

    public ScriptTests()
    {
        Directory.CreateDirectory(_dir);
        string file = Path.Combine(_dir, "doc.txt");
        File.WriteAllLines(file, Enumerable.Range(1, 200).Select(i => i == 150 ? "ERROR here" : "line " + i));
        _doc = new LargeFileDocument(file, Encoding.UTF8);
        _form.Controls.Add(_view);
        _form.Show();
        _view.Document = _doc;
        // Filter view, combo box and button are fresh and unattached, the two callbacks do
        // nothing, and the document accessor always returns _doc.
        var api = new ViewerApi(_form, _view, new FilterView(), new ToolStripComboBox(), new ToolStripButton(),
            new HighlightManager(), () => { }, () => { }, () => _doc);
        // User scripts are read from _dir itself, so go.js written there is what LoadScripts
        // finds; the 2 s timeout ends the endless loop test.
        _engine = new ScriptEngine(api, Path.Combine(_dir, "builtin"), _dir) { TimeoutSeconds = 2 };
        _engine.Console.EntryAdded += (_, e) => _log.Add(e.Level + ":" + e.Message);
    }

    public void Dispose()
    {
        _form.Dispose();
        _doc.Dispose();
        Directory.Delete(_dir, true);
    }

    // Runs a script to its end, pumping the UI thread that ViewerApi invokes onto.
    private string? Run(Func<Task> start)
    {
        // The sentinel stays if ScriptCompleted never fires, so a null result proves the event
        // fired without an error.
        string? error = "not completed";
        _engine.ScriptCompleted += (_, e) => error = e;
        var task = start();
        while (!task.IsCompleted) Application.DoEvents();
        return error;
    }

    [Fact]
    public void ListedScript_RunsToItsLineAndLogs()
    {
        // The @name and @description header comments become the script's metadata.
        File.WriteAllText(Path.Combine(_dir, "go.js"),
            "// @name        Go to 120\n// @description jump\n\ngalvomex.jumpToLine(120);\nconsole.log('at', 120);\n");
        var meta = Assert.Single(_engine.LoadScripts());
        Assert.Equal(("Go to 120", "jump"), (meta.Name, meta.Description));

        Assert.Null(Run(() => _engine.RunAsync(meta.FilePath)));
        // jumpToLine(120) leaves CaretLine at 119, so the view counts lines from zero while
        // scripts count from one.
        Assert.Equal(119L, _view.CaretLine);
        // console.log joins its arguments with a space: 'at' and 120 become "at 120".
        Assert.Equal(new[] { "Log:at 120" }, _log);
    }

    [Theory]
    [InlineData("galvomex.jumpToLine(;")]
    [InlineData("while (true) {}")]
    public void FailingScript_CompletesWithError(string code)
    {
        // One case is a syntax error and the other runs until the 2 s timeout; each must complete
        // with a non-empty error that is also logged once at Error level.
        string? error = Run(() => _engine.RunCodeAsync(code, "bad"));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.Equal(new[] { "Error:" + error }, _log);
    }

    [Fact]
    public void RecordedMacro_ReplaysToSamePlace()
    {
        var rec = new MacroRecorderService();
        rec.Start();
        rec.RecordJumpToLine(10);
        rec.RecordFindNext("ERROR", false, false, querySyntax: true);
        string script = rec.BuildScript("m", "");

        Assert.Null(Run(() => _engine.RunCodeAsync(script, "m")));
        Assert.Equal(149L, _view.CaretLine);
    }

    // J66: findPrev with whole word or width folding sees a word that ends its line.
    [Fact]
    public void FindPrev_SeesAWordAtTheLineEnd()
    {
        Assert.Null(Run(() => _engine.RunCodeAsync(
            "console.log(galvomex.findPrev('here', {wholeWord: true}).lineNumber);" +
            "console.log(galvomex.findPrev('here', {normalizeWidth: true}).lineNumber);", "prev")));
        Assert.Equal(new[] { "Log:150", "Log:150" }, _log);
    }

    // J66: exec ends a command that runs past its timeout, and the script goes on.
    [Fact]
    public void Exec_EndsACommandAtItsTimeout()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var path = Environment.GetEnvironmentVariable("PATH");
        // Stubs go first on PATH, so a command of the same name there is found before the system
        // one; PATH is restored in finally.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + path);
        // With the engine timeout at 60 s, only exec's 1 s timeout can stop the 30 s command:
        // under 10 s elapsed proves it did, and "on" proves the script went on.
        _engine.TimeoutSeconds = 60;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { Assert.Null(Run(() => _engine.RunCodeAsync("galvomex.exec('sleep 30', {timeout: 1}); console.log('on');", "exec"))); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.InRange(sw.ElapsedMilliseconds, 0, 10000);
        Assert.Equal(new[] { "Log:on" }, _log);
    }

    // J66: select and selectLine leave the selection in place for getSelectedText.
    [Fact]
    public void SelectLine_And_Select_KeepTheSelection()
    {
        // selectLine and select return a falsy value so || falls through to getSelectedText;
        // columns 1 to 6 on "ERROR here" give "ERROR", five characters, so the end column is
        // exclusive.
        Assert.Null(Run(() => _engine.RunCodeAsync(
            "console.log(galvomex.selectLine(150) || galvomex.getSelectedText());" +
            "console.log(galvomex.select(150, 1, 150, 6) || galvomex.getSelectedText());", "sel")));
        Assert.Equal(new[] { "Log:ERROR here", "Log:ERROR" }, _log);
    }
}
