namespace LargeFileViewer.Diagnostics;

/// <summary>How much of a log field's value may be written.</summary>
public enum LogFieldPrivacy
{
    Safe,
    Private,
    Sensitive,
}

/// <summary>What a log field's value is.</summary>
public enum LogFieldKind
{
    Value,
    Path,
    TextDigest,
}
