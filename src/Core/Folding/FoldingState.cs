namespace LargeFileViewer.Core.Folding;

/// <summary>
/// Immutable snapshot of the collapsible state of a single fold range.
/// Used to track user intent (explicitly expanded vs manually collapsed)
/// in the UI layer without coupling to FoldRange internals.
/// </summary>
/// <param name="StartLine">Zero-based line number of the fold region's opening token.</param>
/// <param name="IsCollapsed">Whether the region is currently collapsed.</param>
public readonly record struct FoldingState(long StartLine, bool IsCollapsed);
