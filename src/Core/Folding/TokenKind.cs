namespace LargeFileViewer.Core.Folding;

/// <summary>The class of a syntax token, which picks its colour.</summary>
public enum TokenKind
{
    Comment,
    Keyword,
    StringValue,
    NumberValue,
    BoolValue,
    NullValue,
    Key,
    Variable,
    Operator,
    Delimiter,
    Bracket,
    Cmdlet,
}
