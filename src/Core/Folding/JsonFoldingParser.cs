using System;
using System.Collections.Generic;
using System.Threading;

namespace LargeFileViewer.Core.Folding;

/// <summary>
/// Parser for JSON (and JSON Lines) object and array folding. Brackets inside strings, escapes
/// included, are skipped; a close bracket with no matching opener is ignored.
/// </summary>
public sealed class JsonFoldingParser : IFoldingParser
{
    public string Name => "JSON";

    /// <summary>
    /// Per-document state carried between batches. Depth is DepthBase plus the stack count at push
    /// time; DepthBase is non-zero only when resolving one fold from its opener.
    /// </summary>
    private sealed class ParseState
    {
        public Stack<(long Line, long Offset, int Column, string Symbol, int Depth)> Stack = new();
        public long LastLineOffset = -1;
        public int DepthBase;
    }

    public void Parse(IReadOnlyList<ParsedLine> lines, ref int pendingDepth, ref object? parserState, List<FoldRange> folds, List<SyntaxToken> tokens, List<StructureToken> structureTokens)
    {
        var st = parserState as ParseState ?? new ParseState();
        for (int i = 0; i < lines.Count; i++)
        {
            var pl = lines[i];
            // Finalize uses the start of the last line read as the end offset of brackets never
            // closed.
            st.LastLineOffset = pl.StartOffset;
            ParseLine(pl.Text, pl.LineNumber, pl.StartOffset, 0, st, folds, structureTokens);
        }

        // Partial ranges for brackets still open, so they can be drawn before their end is read.
        foreach (var frame in st.Stack)
            folds.Add(new FoldRange
            {
                StartLine = frame.Line, StartOffset = frame.Offset, StartColumn = frame.Column,
                Depth = frame.Depth, Hint = frame.Symbol + " ..."
            });

        // The number of brackets still open after this batch.
        pendingDepth = st.Stack.Count;
        parserState = st;
    }

    public void Finalize(long totalLines, ref int pendingDepth, ref object? parserState, List<FoldRange> folds)
    {
        if (parserState is not ParseState st) return;

        // Brackets never closed end at the last line.
        while (st.Stack.Count > 0)
        {
            var frame = st.Stack.Pop();
            long endL = Math.Max(frame.Line, totalLines - 1);
            // An opener on the last line spans one line and gives no fold.
            if (endL > frame.Line)
                Emit(folds, frame, endL, Math.Max(frame.Offset, st.LastLineOffset));
        }
        pendingDepth = 0;
    }

    public object? CloneParserState(object? parserState)
    {
        if (parserState is not ParseState st) return null;
        // A stack enumerates top first, and the Stack constructor pushes in array order. Reversing
        // puts the old top back on top of the copy.
        var entries = st.Stack.ToArray();
        Array.Reverse(entries);
        return new ParseState
        {
            Stack = new Stack<(long, long, int, string, int)>(entries),
            LastLineOffset = st.LastLineOffset,
            DepthBase = st.DepthBase
        };
    }

    public bool IsFoldOpenInState(object? parserState, FoldRange fold)
    {
        if (parserState is not ParseState st) return false;
        // The line offset and column locate the bracket, and Depth tells apart ranges that share a
        // start.
        foreach (var frame in st.Stack)
            if (frame.Offset == fold.StartOffset && frame.Column == fold.StartColumn && frame.Depth == fold.Depth)
                return true;
        return false;
    }

    public string BuildResolvedHint(FoldRange fold, string symbol, long endLine)
        => BuildHint(symbol, endLine - fold.StartLine - 1);

    /// <summary>Scans forward from the fold's opening bracket with a fresh state.</summary>
    public bool TryResolveFoldEnd(LargeFileDocument document, FoldRange fold, CancellationToken cancellationToken,
        out long endLine, out long endOffset, out string hint)
    {
        // The opener is pushed onto an empty stack, so it gets exactly fold.Depth and the match
        // below can succeed.
        var st = new ParseState { DepthBase = fold.Depth };
        // Starting at the fold's column skips brackets earlier on that line, so the fold's opener
        // is the first one pushed.
        return ResolveByParsing(document, fold, fold.StartLine, fold.StartOffset, fold.StartColumn, st,
            cancellationToken, out endLine, out endOffset, out hint);
    }

    /// <summary>Resumes from a saved state that still holds the fold open; the state is advanced.</summary>
    public bool TryResolveFoldEndFromState(LargeFileDocument document, FoldRange fold, long resumeLineNumber, long resumeOffset,
        object? parserState, CancellationToken cancellationToken, out long endLine, out long endOffset, out string hint)
    {
        endLine = -1;
        endOffset = -1;
        hint = fold.Hint;
        if (parserState is not ParseState st || !IsFoldOpenInState(st, fold)) return false;
        // The resume offset is taken as a line start, so that line is scanned from column 0.
        return ResolveByParsing(document, fold, resumeLineNumber, resumeOffset, 0, st,
            cancellationToken, out endLine, out endOffset, out hint);
    }

    private bool ResolveByParsing(LargeFileDocument document, FoldRange fold, long lineNumber, long offset, int firstColumn,
        ParseState st, CancellationToken ct, out long endLine, out long endOffset, out string hint)
    {
        endLine = -1;
        endOffset = -1;
        hint = fold.Hint;
        var folds = new List<FoldRange>(16);
        var structTokens = new List<StructureToken>(16);
        bool first = true;

        foreach (var rawLine in document.EnumerateRawLinesFromOffset(offset))
        {
            ct.ThrowIfCancellationRequested();
            // Only ranges closed on the current line are checked against the fold.
            folds.Clear();
            st.LastLineOffset = rawLine.Offset;
            ParseLine(rawLine.Text, lineNumber, rawLine.Offset, first ? firstColumn : 0, st, folds, structTokens);
            // Structure tokens are not needed here. Clearing them keeps the list from growing over
            // a long scan.
            structTokens.Clear();
            first = false;

            foreach (var f in folds)
            {
                if (f.StartOffset == fold.StartOffset && f.StartColumn == fold.StartColumn && f.Depth == fold.Depth)
                {
                    endLine = f.EndLine;
                    endOffset = f.EndOffset;
                    hint = f.Hint;
                    return true;
                }
            }

            // Closed on its own line (no fold), or the opener was not at the fold's column.
            if (!IsFoldOpenInState(st, fold)) return false;
            // Raw lines carry only offset and text, so the line number is counted here.
            lineNumber++;
        }
        return false;
    }

    private static void ParseLine(string line, long lineNum, long lineOffset, int startColumn, ParseState st,
        List<FoldRange> folds, List<StructureToken> structureTokens)
    {
        bool inString = false;
        for (int i = startColumn; i < line.Length; i++)
        {
            char c = line[i];
            if (inString)
            {
                // Skips the escaped character, so \" does not end the string. A string left open
                // ends at the end of the line.
                if (c == '\\') i++;
                else if (c == '"') inString = false;
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                case '{':
                case '[':
                    string symbol = c.ToString();
                    structureTokens.Add(new StructureToken(lineNum, lineOffset, i, IsOpen: true, Symbol: symbol));
                    // Depth before the push is the number of enclosing openers.
                    st.Stack.Push((lineNum, lineOffset, i, symbol, st.DepthBase + st.Stack.Count));
                    break;
                case '}':
                case ']':
                    PopBracket(st, folds, structureTokens, lineNum, lineOffset, i, c == '}' ? "{" : "[");
                    break;
            }
        }
    }

    /// <summary>
    /// Pops up to the innermost opener of the same kind, closing every frame above it here too. A
    /// closer with no such opener is ignored.
    /// </summary>
    private static void PopBracket(ParseState st, List<FoldRange> folds, List<StructureToken> structureTokens,
        long lineNum, long lineOffset, int column, string openSymbol)
    {
        // Counts the frames from the top down to the innermost opener of this kind. Example: a
        // stack of [ [ { (top first) and a '}' give matchIdx 2, and three frames pop.
        int matchIdx = 0;
        foreach (var frame in st.Stack)
        {
            if (frame.Symbol == openSymbol) break;
            matchIdx++;
        }
        // No opener of this kind is open, so the closer is ignored.
        if (matchIdx >= st.Stack.Count) return;

        for (int i = 0; i <= matchIdx; i++)
        {
            var frame = st.Stack.Pop();
            // Each popped frame gets a closing token with its own symbol, at this closer's column.
            structureTokens.Add(new StructureToken(lineNum, lineOffset, column, IsOpen: false, Symbol: frame.Symbol));
            // Only ranges over more than one line are folds.
            if (lineNum > frame.Line)
                Emit(folds, frame, lineNum, lineOffset);
        }
    }

    private static void Emit(List<FoldRange> folds, (long Line, long Offset, int Column, string Symbol, int Depth) frame, long endLine, long endOffset)
    {
        folds.Add(new FoldRange
        {
            StartLine = frame.Line,
            StartOffset = frame.Offset,
            StartColumn = frame.Column,
            EndLine = endLine,
            EndOffset = endOffset,
            Depth = frame.Depth,
            Hint = BuildHint(frame.Symbol, endLine - frame.Line - 1)
        });
    }

    private static string BuildHint(string symbol, long innerLines)
        => $"{symbol} ... {innerLines} lines {(symbol == "[" ? "]" : "}")}";
}
