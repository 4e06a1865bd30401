/*
 * Plain data holders for values passed to and from scripts. Grep matches and lines carry a line
 * number, an offset and their text. Search and print options are settable, with defaults.
 * Bookmarks pair a line number with preview and comment text.
 */
namespace LargeFileViewer.Utils;

public sealed class ScriptGrepMatch
{
    public string file { get; init; } = "";
    public long line { get; init; }
    public long offset { get; init; }
    public string text { get; init; } = "";
}

public sealed class ScriptLine
{
    public long lineNumber { get; init; }
    public long offset { get; init; }
    public string text { get; init; } = "";
}

public sealed class ScriptSearchOptions
{
    /// <summary>
    /// Defaults to 1, so a search starts at the first line unless a caller sets it.
    /// </summary>
    public long fromLine { get; set; } = 1;
    public bool regex { get; set; }
    public bool caseSensitive { get; set; }
}

public sealed class ScriptBookmark
{
    public long lineNumber { get; init; }
    public string preview { get; init; } = "";
    public string comment { get; init; } = "";
}

public sealed class ScriptPrintOptions
{
    public bool selectionOnly { get; set; }
    public int pageFrom { get; set; }
    public int pageTo { get; set; }
    // Include each printed line's actual file number as a right-aligned left-margin
    // column. On by default.
    public bool lineNumbers { get; set; } = true;
}
