/*
 * Defines the console object exposed to Jint scripts and the metadata record for a script file.
 * Console methods take up to four JS values, join the defined ones with spaces and raise
 * EntryAdded with a level and a local timestamp. Nothing is stored, so subscribers keep any log
 * history. clear and FireClear both only raise ClearRequested. ScriptMeta holds path, name,
 * description and shortcut strings, all defaulting to empty.
 */
using Jint;
using Jint.Native;

namespace LargeFileViewer.Utils;

// ── ScriptConsole ─────────────────────────────────────────────────────
public sealed class ScriptConsole
{
    public enum LogLevel { Trace, Log, Warn, Error }
    public sealed record LogEntry(LogLevel Level, string Message, DateTime Time);

    public event EventHandler<LogEntry>? EntryAdded;
    public event EventHandler?           ClearRequested;

    /// <summary>
    /// Lowercase names follow the JS console API; info maps to Log, while debug and trace both map
    /// to Trace.
    /// </summary>
    public void log  (JsValue? a=null,JsValue? b=null,JsValue? c=null,JsValue? d=null) => Add(LogLevel.Log,   Format(a,b,c,d));
    public void info (JsValue? a=null,JsValue? b=null,JsValue? c=null,JsValue? d=null) => Add(LogLevel.Log,   Format(a,b,c,d));
    public void warn (JsValue? a=null,JsValue? b=null,JsValue? c=null,JsValue? d=null) => Add(LogLevel.Warn,  Format(a,b,c,d));
    public void error(JsValue? a=null,JsValue? b=null,JsValue? c=null,JsValue? d=null) => Add(LogLevel.Error, Format(a,b,c,d));
    public void debug(JsValue? a=null,JsValue? b=null,JsValue? c=null,JsValue? d=null) => Add(LogLevel.Trace, Format(a,b,c,d));
    public void trace(JsValue? a=null,JsValue? b=null,JsValue? c=null,JsValue? d=null) => Add(LogLevel.Trace, Format(a,b,c,d));
    public void clear() => ClearRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>内部用 — clear をイベントで通知する</summary>
    internal void FireClear() => ClearRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>アプリ側から直接ログを注入する（例外ログ・デバッグ用）</summary>
    internal void InternalError(string msg) => Add(LogLevel.Error, msg);
    internal void InternalWarn(string msg)  => Add(LogLevel.Warn,  msg);
    internal void InternalTrace(string msg) => Add(LogLevel.Trace, msg);

    private static string Format(JsValue? a, JsValue? b, JsValue? c, JsValue? d)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var v in new[] { a, b, c, d })
        {
            // Undefined values and missing arguments are skipped entirely, so
            // console.log(undefined) yields an empty message, while a JS null prints as "null".
            if (v is null or JsUndefined) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(v is JsNull ? "null" : v.ToString());
        }
        return sb.ToString();
    }
    /// <summary>
    /// Uses local time, and the event is raised synchronously on the calling thread.
    /// </summary>
    private void Add(LogLevel level, string msg) => EntryAdded?.Invoke(this, new LogEntry(level, msg, DateTime.Now));
}

// ── ScriptMeta — スクリプトファイルから解析したメタ情報 ───────────────
public sealed class ScriptMeta
{
    public string FilePath    { get; init; } = "";
    public string Name        { get; init; } = "";
    public string Description { get; init; } = "";
    public string Shortcut    { get; init; } = "";
}
