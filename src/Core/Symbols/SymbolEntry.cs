namespace LargeFileViewer.Core.Symbols;

/// <summary>One symbol of the outline: a function, a class or a structure node.</summary>
public sealed record SymbolEntry(
    long LineNumber,
    long Offset,
    string Name,
    string Kind,
    int Depth,
    string Signature,
    bool IsOverride);

/// <summary>What the symbol navigator lists.</summary>
public enum SymbolListMode
{
    None,
    Functions,
    Structure,
}
