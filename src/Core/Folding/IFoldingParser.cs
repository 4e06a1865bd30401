using System.Threading;

namespace LargeFileViewer.Core.Folding;

/// <summary>
/// A language's fold parser, driven by FoldingManager over batches of lines. The parser state is
/// opaque to the manager: it is handed back on each call and cloned for checkpoints.
/// </summary>
public interface IFoldingParser
{
    string Name { get; }

    void Parse(IReadOnlyList<ParsedLine> lines, ref int pendingDepth, ref object? parserState, List<FoldRange> folds, List<SyntaxToken> tokens, List<StructureToken> structureTokens);

    void Finalize(long totalLines, ref int pendingDepth, ref object? parserState, List<FoldRange> folds);

    object? CloneParserState(object? parserState);

    bool IsFoldOpenInState(object? parserState, FoldRange fold);

    string BuildResolvedHint(FoldRange fold, string symbol, long endLine);

    bool TryResolveFoldEnd(LargeFileDocument document, FoldRange fold, CancellationToken cancellationToken,
        out long endLine, out long endOffset, out string hint);

    bool TryResolveFoldEndFromState(LargeFileDocument document, FoldRange fold, long resumeLineNumber, long resumeOffset,
        object? parserState, CancellationToken cancellationToken, out long endLine, out long endOffset, out string hint);
}
