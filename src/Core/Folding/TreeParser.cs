namespace LargeFileViewer.Core.Folding;

/// <summary>
/// Represents a classified token ready for highlighting.
/// </summary>
/// <param name="LineNumber">Zero-based line this token belongs to.</param>
/// <param name="CharOffset">Zero-based character offset within the line.</param>
/// <param name="Length">Length of the token in characters.</param>
/// <param name="Kind">The classified token kind.</param>
public readonly record struct SyntaxToken(
    long LineNumber,
    int CharOffset,
    int Length,
    TokenKind Kind);

/// <summary>
/// Represents a source line.
/// </summary>
/// <param name="LineNumber">Zero-based line this token belongs to.</param>
/// <param name="StartOffset">Zero-based char offset within the source.</param>
/// <param name="Text">The text contents of the line.</param>
public readonly record struct ParsedLine(
    long LineNumber,
    long StartOffset,
    string Text);
