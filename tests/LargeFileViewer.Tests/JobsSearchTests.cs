using System.Diagnostics;
using System.Reflection;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;

namespace LargeFileViewer.Tests;

// Search and navigation jobs run through the real MainForm, as a user starts them.
public class JobsSearchTests : IDisposable
{
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jst-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly MainForm _f;

    public JobsSearchTests()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var data = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Galvomex");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"Language\":\"en\",\"UpdateCheckEnabled\":false}");
        _f = new MainForm(Array.Empty<string>());
        _f.Show();
        Pump(() => false, 200);
    }

    public void Dispose() => _f.Dispose();

    static bool Pump(Func<bool> until, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return until();
    }

    object? Call(string name, params object?[] args) =>
        typeof(MainForm).GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(_f, args);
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
        var path = Lines("t.log", Enumerable.Range(0, 300).Select(i => $"2024-03-01 {i / 60 + 10:00}:{i % 60:00}:00 line {i}").ToArray());
        Call("OpenFile", path, null, true);
        Call("GotoTimestamp", "2024-03-01 11:30");
        Assert.Equal(90L, View.CaretLine);
        Call("GotoTimestamp", "2024-03-01 14:10:00");
        Assert.Equal(250L, View.CaretLine);
        var back = F<ToolStripMenuItem>("_navBackMI");
        var fwd = F<ToolStripMenuItem>("_navForwardMI");
        Assert.True(back.Enabled && !fwd.Enabled);
        back.PerformClick();
        Assert.Equal(90L, View.FirstVisibleLine);
        back.PerformClick();
        Assert.Equal(0L, View.FirstVisibleLine);
        Assert.True(fwd.Enabled);
        fwd.PerformClick();
        Assert.Equal(90L, View.FirstVisibleLine);
    }
}
