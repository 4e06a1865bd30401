using System;

namespace LargeFileViewer.Core.Folding;

/// <summary>
/// Identifies a structure token's position and type within a line.
/// </summary>
/// <param name="LineNumber">Zero-based line containing the token.</param>
/// <param name="Offset">Byte offset of the token within the line's content (excluding line ending).</param>
/// <param name="Column">
/// Zero-based character (column) position of the token within the line text.
/// For inline tokens this is the true character column; for multiline tokens
/// it is the encoding-normalised equivalent.
/// </param>
/// <param name="IsOpen">
/// <c>true</c> for opening tokens (<c>{</c>, <c>[</c>),
/// <c>false</c> for closing tokens (<c>}</c>, <c>]</c>).
/// </param>
/// <param name="Symbol">The actual character: <c>'{'</c>, <c>'['</c>, <c>'}'</c>, or <c>']'</c>.</param>
public readonly record struct StructureToken(
    long LineNumber,
    long Offset,
    int Column,
    bool IsOpen,
    string Symbol);
