namespace LargeFileViewer.Diagnostics;

/// <summary>Log levels, ordered by severity so that levels can be compared.</summary>
public enum GalvomexLogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Critical,
    Off,
}
