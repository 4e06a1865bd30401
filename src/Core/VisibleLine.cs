namespace LargeFileEditor.Core;

/// <summary>One row on screen: a logical line, or one wrapped piece of it.</summary>
public sealed class VisibleLine
{
    public long StartOffset { get; init; }
    public long NextOffset { get; init; }
    public long? LineNumber { get; init; }
    public string Text { get; init; } = string.Empty;
    public int SubLineIndex { get; init; }
    public bool IsWrapped => SubLineIndex > 0;
    public int FoldHintStart { get; init; } = -1;
}
