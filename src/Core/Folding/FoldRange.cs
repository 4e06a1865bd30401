using System;

namespace LargeFileViewer.Core.Folding;

/// <summary>
/// Represents a foldable region in the document (e.g., a JSON object, array, or CSV row).
/// </summary>
public sealed class FoldRange
{
    /// <summary>
    /// Gets the zero-based line number where the fold region begins.
    /// </summary>
    public required long StartLine { get; init; }

    /// <summary>
    /// Gets the byte offset in the file where the fold region begins.
    /// </summary>
    public required long StartOffset { get; init; }

    /// <summary>
    /// Gets the zero-based character column on <see cref="StartLine"/> where the structure token begins.
    /// </summary>
    public required int StartColumn { get; init; }

    /// <summary>
    /// Gets the zero-based line number where the fold region ends. May be <c>-1</c> if the
    /// range is not yet finalized (i.e., no closing token has been seen).
    /// </summary>
    public long EndLine { get; set; } = -1;

    /// <summary>
    /// Gets the byte offset in the file where the fold region ends. May be <c>-1</c> if
    /// the range is not yet finalized.
    /// </summary>
    public long EndOffset { get; set; } = -1;

    /// <summary>
    /// Gets the nesting depth of this fold range (0 = root-level container).
    /// </summary>
    public required int Depth { get; init; }

    /// <summary>
    /// Gets the number of lines spanned by the fold region, including the start and end lines.
    /// </summary>
    public long LineCount => EndLine < 0 ? 0 : EndLine - StartLine + 1;

    /// <summary>
    /// Gets a value indicating whether this range has been properly closed with a matching
    /// closing token.
    /// </summary>
    public bool IsFinalized => EndLine >= 0 && EndOffset >= 0;

    /// <summary>
    /// Gets an optional human-readable hint shown in the gutter when collapsed (e.g., "[Array of 12 items]").
    /// </summary>
    public string Hint { get; set; } = "";

    /// <summary>
    /// Gets a value indicating whether this fold region is currently collapsed.
    /// </summary>
    public bool IsCollapsed { get; set; }

    /// <summary>
    /// Converts this <see cref="FoldRange"/> to an immutable <see cref="FoldingState"/>
    /// snapshot containing only the two fields needed for UI state tracking.
    /// </summary>
    public FoldingState ToState() => new(StartLine, IsCollapsed);
}
