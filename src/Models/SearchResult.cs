/*
 * Immutable value record for one hit: line, char index, text, offset.
 */
namespace LargeFileViewer.Models;

public readonly record struct SearchResult(
    long LineNumber,
    int CharIndex,
    string Text,
    long Offset);
