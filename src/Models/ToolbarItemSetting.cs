/*
 * Pairs a toolbar item kind with a visibility flag, and maps each kind to a localized label
 * through a key built from the enum member's name.
 */
using LargeFileViewer.Utils;

namespace LargeFileViewer.Models;

public enum ToolbarItemType
{
    Separator, Open, Search, FindNext, FindPrev, FindDialog, RangeSearch, GoToLine, GoToTimestamp, Filter,
    BookmarkList, BookmarkToggle, NextBookmark, Navigator, AiQuestion, AiScript, AiHighlight, Highlight,
    FileHighlight, ColumnView, HexView, Tail, Minimap, FoldToggle, WrapToggle, ControlChars, Encoding,
    EncodingError, LongLine, NavBack, NavForward, Reload, PrintPreview, FileInfo, MultiFileGrep, Aggregate,
    RegexExtract, ExternalEditor, AlwaysOnTop,
}

/// <summary>One toolbar item and whether it is shown.</summary>
public sealed class ToolbarItemSetting
{
    public ToolbarItemType Type { get; set; }
    public bool Visible { get; set; } = true;

    /// <summary>
    /// The key is "Toolbar.ItemName." plus the member name, e.g. "Toolbar.ItemName.GoToLine", so
    /// renaming a member changes which label is looked up.
    /// </summary>
    public static string GetDisplayName(ToolbarItemType type) => Lang.T("Toolbar.ItemName." + type);
}
