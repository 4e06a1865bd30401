using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace LargeFileViewer.Core.Symbols;

/// <summary>
/// Result of extracting a symbol outline from a file's loaded text content.
/// Immutable.
/// </summary>
/// <param name="Entries">Symbols found by the extraction.</param>
/// <param name="IsTruncated">True when extraction stopped early.</param>
/// <param name="Source">Which extractor produced the result.</param>
public readonly record struct SymbolExtractResult(
    IReadOnlyList<SymbolEntry> Entries,
    bool IsTruncated,
    string Source)
{
    /// <summary>Empty result that reports no symbols and is not flagged truncated.</summary>
    public static SymbolExtractResult Empty(string source = "")
        => new(Array.Empty<SymbolEntry>(), IsTruncated: false, Source: source);
}
