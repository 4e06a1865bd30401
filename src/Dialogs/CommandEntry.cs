/*
 * Holds a command's action together with its display path and shortcut text.
 */
namespace LargeFileViewer.Dialogs;

public sealed class CommandEntry
{
    public Action? Execute { get; init; }
    public string Path { get; init; } = "";
    public string Shortcut { get; init; } = "";
}
