using System.Text.RegularExpressions;
using Jint;
using Jint.Runtime;

namespace LargeFileViewer.Utils;

/// <summary>
/// Runs JavaScript on Jint with the viewer API exposed as <c>galvomex</c> and the script console as
/// <c>console</c>. Each run gets a fresh engine on a worker thread; ViewerApi marshals UI work itself.
/// </summary>
public class ScriptEngine
{
    private static readonly Regex HeaderTag = new(@"^//\s*@(name|description|shortcut)\b\s*(.*)$", RegexOptions.IgnoreCase);

    private readonly ViewerApi _api;
    private readonly string _builtinDir;
    private readonly string _userDir;

    /// <summary>0 or less means no limit.</summary>
    public int TimeoutSeconds { get; set; } = 30;
    /// <summary>0 or less means no limit.</summary>
    public int MemoryLimitMB { get; set; }
    public ScriptConsole Console { get; } = new();
    /// <summary>Folder of the script file being run; null for code runs.</summary>
    public string? CurrentScriptDir { get; private set; }

    public event EventHandler<string>? ScriptStarted;
    /// <summary>Carries the error message, or null when the script ran to its end.</summary>
    public event EventHandler<string?>? ScriptCompleted;

    public ScriptEngine(ViewerApi api, string builtinDir, string userDir)
    {
        _api = api;
        _builtinDir = builtinDir;
        _userDir = userDir;
    }

    /// <summary>The *.js files of the built-in folder, then the user folder, with their header tags.</summary>
    public List<ScriptMeta> LoadScripts()
    {
        var list = new List<ScriptMeta>();
        foreach (var dir in new[] { _builtinDir, _userDir }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var path in Directory.GetFiles(dir, "*.js").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                try { list.Add(ReadMeta(path)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return list;
    }

    private static ScriptMeta ReadMeta(string path)
    {
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // The header is the leading block of comment lines; the first code line ends it.
            if (!line.StartsWith("//")) break;
            var m = HeaderTag.Match(line);
            if (m.Success && !tags.ContainsKey(m.Groups[1].Value)) tags[m.Groups[1].Value] = m.Groups[2].Value.Trim();
        }
        tags.TryGetValue("name", out var name);
        return new ScriptMeta
        {
            FilePath = path,
            Name = string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(path) : name!,
            Description = tags.TryGetValue("description", out var d) ? d : "",
            Shortcut = tags.TryGetValue("shortcut", out var s) ? s : "",
        };
    }

    public Task RunAsync(string path)
    {
        CurrentScriptDir = Path.GetDirectoryName(path);
        return Task.Run(() =>
        {
            string name = Path.GetFileNameWithoutExtension(path);
            string code;
            try
            {
                name = ReadMeta(path).Name;
                code = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                ScriptStarted?.Invoke(this, name);
                Finish(ex.Message);
                return;
            }
            Run(code, name);
        });
    }

    public Task RunCodeAsync(string code, string name)
    {
        CurrentScriptDir = null;
        return Task.Run(() => Run(code, name));
    }

    private void Run(string code, string name)
    {
        ScriptStarted?.Invoke(this, name);
        string? error = null;
        try
        {
            var engine = new Engine(o =>
            {
                if (TimeoutSeconds > 0) o.TimeoutInterval(TimeSpan.FromSeconds(TimeoutSeconds));
                if (MemoryLimitMB > 0) o.LimitMemory(MemoryLimitMB * 1024L * 1024L);
            });
            engine.SetValue("galvomex", _api);
            engine.SetValue("console", Console);
            engine.Execute(code, name);
        }
        catch (JavaScriptException ex)
        {
            error = ex.Location.Start.Line > 0 ? $"{ex.Message} (line {ex.Location.Start.Line})" : ex.Message;
        }
        catch (TimeoutException)
        {
            error = Lang.T("Script.Timeout", TimeoutSeconds);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        Finish(error);
    }

    private void Finish(string? error)
    {
        if (error != null) Console.InternalError(error);
        ScriptCompleted?.Invoke(this, error);
    }
}
