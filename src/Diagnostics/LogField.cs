/*
 * Carries one key/value pair for GalvomexLog, and the factory used fixes how it is shown. Safe
 * prints the value, Private is masked unless private data is enabled, and Sensitive is always
 * masked. PrivatePath reduces a path to its file name, extension and directory hash. TextDigest
 * replaces text with its length, line count and hash.
 */
namespace LargeFileViewer.Diagnostics;

/// <summary>
/// One key/value pair on a log line. Privacy and Kind decide how GalvomexLog renders or masks the
/// value.
/// </summary>
internal readonly struct LogField
{
    private LogField(string key, object? value, LogFieldPrivacy privacy, LogFieldKind kind)
    {
        // A null, empty or whitespace key becomes "value", so every field renders with a non-empty
        // key.
        Key = string.IsNullOrWhiteSpace(key) ? "value" : key;
        Value = value;
        Privacy = privacy;
        Kind = kind;
    }

    public string Key { get; }
    public object? Value { get; }
    public LogFieldPrivacy Privacy { get; }
    public LogFieldKind Kind { get; }

    public static LogField Safe(string key, object? value)
    {
        return new LogField(key, value, LogFieldPrivacy.Safe, LogFieldKind.Value);
    }

    public static LogField Private(string key, object? value)
    {
        return new LogField(key, value, LogFieldPrivacy.Private, LogFieldKind.Value);
    }

    public static LogField PrivatePath(string key, string? path)
    {
        return new LogField(key, path, LogFieldPrivacy.Private, LogFieldKind.Path);
    }

    public static LogField Sensitive(string key, object? value)
    {
        return new LogField(key, value, LogFieldPrivacy.Sensitive, LogFieldKind.Value);
    }

    public static LogField TextDigest(string key, string? text)
    {
        return new LogField(key, text, LogFieldPrivacy.Sensitive, LogFieldKind.TextDigest);
    }
}
