namespace LargeFileViewer.Diagnostics;

/// <summary>The area of the program a log entry comes from.</summary>
public enum GalvomexLogCategory
{
    General,
    Startup,
    FileOpen,
    LineIndex,
    Encoding,
    Search,
    Grep,
    Folding,
    Paint,
    Scroll,
    Tail,
    Hex,
    AI,
    Session,
    Settings,
    UI,
}
