/*
 * Finds foldable regions in XML or HTML text by matching opening and closing tags. Parse feeds
 * lines through ParseLine, which keeps a ParseState across calls: comment mode, an unfinished tag,
 * a raw-text block and a stack of open tags. PushTag and PopTag maintain that stack, emitting
 * structure tokens and, through Emit, a fold for each element that spans lines. Tags still open
 * after a batch are reported as open-ended folds, and Finalize closes them at the end of the file.
 * When a fold's end is unknown, TryResolveFoldEnd rescans from the fold's start with its own
 * counter, while TryResolveFoldEndFromState resumes ParseLine from a saved state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace LargeFileViewer.Core.Folding;

/// <summary>
/// Parser for XML and HTML tag hierarchy folding.
/// </summary>
public sealed class XmlFoldingParser : IFoldingParser
{
    /// <summary>
    /// Matched case-insensitively; in HTML mode these names are never pushed onto the stack, so an
    /// unclosed &lt;br&gt; leaves no fold open, and TryResolveFoldEnd skips them entirely.
    /// </summary>
    private static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr"
    };

    /// <summary>
    /// In HTML mode, after an opening tag with one of these names the parser skips text until the
    /// matching close marker, so '&lt;' characters inside scripts or styles are not read as tags.
    /// </summary>
    private static readonly HashSet<string> RawTextElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style"
    };

    /// <summary>
    /// Fixed at construction; turns on void-element and raw-text handling. Close tags are matched
    /// case-insensitively in both modes.
    /// </summary>
    private readonly bool _isHtml;

    public bool IsHtml => _isHtml;
    public string Name => _isHtml ? "HTML" : "XML";

    public XmlFoldingParser(bool isHtml = false)
    {
        _isHtml = isHtml;
    }

    /// <summary>
    /// Scanner state carried from one Parse call to the next, so a document can be fed in batches;
    /// callers hold it as an opaque object and CloneParserState copies it.
    /// </summary>
    private sealed class ParseState
    {
        /// <summary>
        /// True while inside a '&lt;!--' whose '--&gt;' has not appeared yet; ParseLine then skips
        /// text until it finds that marker on a later line.
        /// </summary>
        public bool InComment;
        /// <summary>
        /// Set when a tag's '&gt;' is not on the line where its name was read; the Pending fields
        /// then hold that tag until a later line completes it.
        /// </summary>
        public bool InTag;
        /// <summary>
        /// Name, line, line-start offset, '&lt;' column and close flag of the unfinished tag; name,
        /// column and close flag are reset once it completes, while line and offset are overwritten
        /// by the next such tag.
        /// </summary>
        public string PendingName = "";
        public long PendingLine = -1;
        public long PendingOffset = -1;
        public int PendingColumn = -1;
        public bool PendingIsClose;
        /// <summary>
        /// Open elements, newest on top. Each frame records the line, the offset of that line's
        /// start, the '&lt;' column, the name and the depth, which is the stack size before the
        /// push, so the outermost element has depth 0.
        /// </summary>
        public Stack<(long Line, long Offset, int Column, string Name, int Depth)> Stack = new();
        /// <summary>
        /// Start offset of the last line seen; Finalize uses it as the end offset of folds left
        /// open at end of file.
        /// </summary>
        public long LastLineOffset = -1;
        public string RawTextTag = ""; // Stores "script" or "style" if in raw text block
    }

    /// <summary>
    /// Runs ParseLine over each line with the state from the previous call, or a fresh one when
    /// parserState is null or another type, then reports how many tags remain open. Only folds and
    /// structure tokens are produced; the tokens list and the incoming pendingDepth are not read.
    /// </summary>
    public void Parse(IReadOnlyList<ParsedLine> lines, ref int pendingDepth, ref object? parserState, List<FoldRange> folds, List<SyntaxToken> tokens, List<StructureToken> structureTokens)
    {
        var st = parserState as ParseState ?? new ParseState();
        for (int i = 0; i < lines.Count; i++)
        {
            var pl = lines[i];
            st.LastLineOffset = pl.StartOffset;
            ParseLine(pl.Text, pl.LineNumber, pl.StartOffset, st, folds, structureTokens);
        }

        // Emit partial snapshots for still-open tags
        EmitPendingSnapshots(st, folds);

        // Handing back the same state object lets the next batch continue mid-comment, mid-tag or
        // inside an open element.
        pendingDepth = st.Stack.Count;
        parserState = st;
    }

    /// <summary>
    /// Closes every element still on the stack at the last line of the file, popping from the
    /// innermost outwards. Does nothing when no ParseState was saved.
    /// </summary>
    public void Finalize(long totalLines, ref int pendingDepth, ref object? parserState, List<FoldRange> folds)
    {
        var st = parserState as ParseState;
        if (st == null) return;

        while (st.Stack.Count > 0)
        {
            var frame = st.Stack.Pop();
            long startL = frame.Line;
            long startO = frame.Offset;
            int startC = frame.Column;
            string name = frame.Name;
            int depth = frame.Depth;

            // Close at end of file
            long endL = Math.Max(startL, totalLines - 1);
            if (endL > startL)
            {
                // The end offset is the start of the last parsed line, kept no lower than the
                // element's own start offset.
                Emit(folds, startL, startO, startC, endL, Math.Max(startO, st.LastLineOffset), name, depth);
            }
        }
        // The stack is now empty, so no depth is carried forward; the state object itself is left
        // in place.
        pendingDepth = 0;
    }

    /// <summary>
    /// Copies the state so a caller can parse ahead without disturbing the original; strings and
    /// the value-tuple frames need no deeper copy. Returns null for anything that is not a
    /// ParseState.
    /// </summary>
    public object? CloneParserState(object? parserState)
    {
        if (parserState is not ParseState st) return null;

        var clone = new ParseState
        {
            InComment = st.InComment,
            InTag = st.InTag,
            PendingName = st.PendingName,
            PendingLine = st.PendingLine,
            PendingOffset = st.PendingOffset,
            PendingColumn = st.PendingColumn,
            PendingIsClose = st.PendingIsClose,
            LastLineOffset = st.LastLineOffset,
            RawTextTag = st.RawTextTag
        };

        // ToArray lists the stack from top to bottom, so reversing it and pushing in that order
        // rebuilds the same stack with the same top.
        var entries = st.Stack.ToArray();
        Array.Reverse(entries);
        foreach (var frame in entries)
        {
            clone.Stack.Push(frame);
        }

        return clone;
    }

    /// <summary>
    /// A frame is identified by line-start offset, column and depth, the same three fields Emit
    /// copies into a fold, so a matching frame means the fold's opening tag is still open in that
    /// state.
    /// </summary>
    public bool IsFoldOpenInState(object? parserState, FoldRange fold)
    {
        if (parserState is not ParseState st)
        {
            return false;
        }

        foreach (var frame in st.Stack)
        {
            if (frame.Offset == fold.StartOffset && frame.Column == fold.StartColumn && frame.Depth == fold.Depth)
            {
                return true;
            }
        }

        return false;
    }

    public string BuildResolvedHint(FoldRange fold, string symbol, long endLine)
    {
        return $"<{symbol}> ... {endLine - fold.StartLine - 1} lines </{symbol}>";
    }

    /// <summary>
    /// Scans the raw document forward from the fold's opening tag with a scanner independent of
    /// ParseState. The first complete named tag becomes the opening tag, and depth counts only
    /// nested tags with that same name, so other elements need not balance. Succeeds only when the
    /// closing tag is on a later line than the fold start; otherwise outputs stay -1 and the old
    /// hint.
    /// </summary>
    public bool TryResolveFoldEnd(
        LargeFileDocument document,
        FoldRange fold,
        CancellationToken cancellationToken,
        out long endLine,
        out long endOffset,
        out string hint)
    {
        endLine = -1;
        endOffset = -1;
        hint = fold.Hint;

        string? openingTagName = null;
        int depth = 0;
        bool inTag = false;
        bool inComment = false;
        bool inQuote = false;
        char quoteChar = '\0';
        var tagBuffer = new StringBuilder(128);
        long currentLine = 0;
        // Set in HTML mode while inside a script or style element; following lines are then
        // searched only for its close marker.
        string? rawTextStripName = null;

        foreach (var rawLine in document.EnumerateRawLinesFromOffset(fold.StartOffset))
        {
            long lineOffset = rawLine.Offset;
            string line = rawLine.Text;
            cancellationToken.ThrowIfCancellationRequested();
            // fold.StartOffset is the start of the fold's first line, so scanning on that line
            // begins at the tag's column.
            int startScan = currentLine == 0 ? Math.Max(0, fold.StartColumn) : 0;
            // A start column at or past the end of the first line cannot point at a tag, so the
            // fold cannot be resolved.
            if (currentLine == 0 && startScan >= line.Length)
            {
                return false;
            }

            // Before the normal scan, a line inside a script or style block is searched only for
            // '</name'; lines without it are skipped whole.
            if (_isHtml && rawTextStripName != null)
            {
                string closeMarker = "</" + rawTextStripName;
                int markerIndex = line.IndexOf(closeMarker, startScan, StringComparison.OrdinalIgnoreCase);
                if (markerIndex < 0)
                {
                    currentLine++;
                    continue;
                }

                int closeGt = line.IndexOf('>', markerIndex + closeMarker.Length);
                // Scanning resumes after the '>' of that close tag, or skips the rest of the line
                // when the '>' is missing.
                startScan = closeGt >= 0 ? closeGt + 1 : line.Length;
                // When the raw-text element is itself the folded element, this close tag lowers
                // the depth, and reaching zero resolves the fold here; && leaves depth unchanged
                // for other names.
                if (string.Equals(rawTextStripName, openingTagName, StringComparison.OrdinalIgnoreCase) && --depth == 0)
                {
                    endLine = fold.StartLine + currentLine;
                    endOffset = lineOffset;
                    hint = $"<{openingTagName}> ... {endLine - fold.StartLine - 1} lines </{openingTagName}>";
                    return endLine > fold.StartLine;
                }
                // Otherwise raw text ends and the ordinary scan continues after the close tag.
                rawTextStripName = null;
                inTag = false;
            }

            for (int i = startScan; i < line.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                char ch = line[i];

                // A comment ends only at a '-->' whose dashes are on the same line; the flag
                // survives across lines.
                if (inComment)
                {
                    if (ch == '>' && i >= 2 && line[i - 1] == '-' && line[i - 2] == '-')
                    {
                        inComment = false;
                    }
                    continue;
                }

                if (!inTag)
                {
                    if (ch == '<')
                    {
                        // '<!--' enters comment mode; adding 3 plus the loop's increment moves
                        // past all four marker characters.
                        if (string.CompareOrdinal(line, i, "<!--", 0, 4) == 0)
                        {
                            inComment = true;
                            i += 3;
                            continue;
                        }
                        // Any other '<' starts a tag whose text is collected in tagBuffer, also
                        // across line ends, until an unquoted '>'.
                        inTag = true;
                        inQuote = false;
                        quoteChar = '\0';
                        tagBuffer.Clear();
                        tagBuffer.Append(ch);
                    }
                    continue;
                }

                tagBuffer.Append(ch);

                // Quoted attribute values may contain '>' without ending the tag; only the same
                // quote character ends the quote.
                if (inQuote)
                {
                    if (ch == quoteChar)
                    {
                        inQuote = false;
                    }
                    continue;
                }

                if (ch == '"' || ch == '\'')
                {
                    inQuote = true;
                    quoteChar = ch;
                    continue;
                }

                if (ch != '>')
                {
                    continue;
                }

                inTag = false;
                string tag = tagBuffer.ToString();
                // Comments, declarations, processing instructions and buffers without a name are
                // ignored.
                if (!TryParseResolvedTag(tag, out bool isClose, out bool isSelfClosing, out string? name) || string.IsNullOrEmpty(name))
                {
                    continue;
                }

                if (_isHtml && VoidElements.Contains(name))
                {
                    continue;
                }

                // The first named tag fixes the element being folded; if it is a close or
                // self-closing tag there is no range to find.
                if (openingTagName == null)
                {
                    if (isClose || isSelfClosing)
                    {
                        return false;
                    }

                    openingTagName = name;
                    depth = 1;
                    if (_isHtml && RawTextElements.Contains(name))
                    {
                        rawTextStripName = name;
                    }
                    continue;
                }

                // Tags with other names leave depth alone, but in HTML they still open or close a
                // raw-text block so script bodies inside the fold are skipped.
                if (!string.Equals(openingTagName, name, StringComparison.OrdinalIgnoreCase))
                {
                    if (_isHtml && !isClose && !isSelfClosing && RawTextElements.Contains(name))
                    {
                        rawTextStripName = name;
                    }
                    else if (isClose && string.Equals(rawTextStripName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        rawTextStripName = null;
                    }
                    continue;
                }

                // For '<div><div></div></div>', depth goes 1, 2, 1, 0 and the fourth tag resolves
                // the fold.
                if (isClose)
                {
                    depth--;
                    if (depth == 0)
                    {
                        // The end offset is the start of the line holding the closing tag; a fold
                        // closed on its own first line returns false.
                        endLine = fold.StartLine + currentLine;
                        endOffset = lineOffset;
                        hint = $"<{openingTagName}> ... {endLine - fold.StartLine - 1} lines </{openingTagName}>";
                        return endLine > fold.StartLine;
                    }
                    continue;
                }

                // A nested opener of the same name that is not self-closing adds a level.
                if (!isSelfClosing)
                {
                    depth++;
                    if (_isHtml && RawTextElements.Contains(name))
                    {
                        rawTextStripName = name;
                    }
                }
            }
            currentLine++;
        }

        // The document ended before depth returned to zero, so the fold stays unresolved.
        return false;
    }

    /// <summary>
    /// Resumes ParseLine from a saved state instead of rescanning from the fold's start. It fails
    /// at once unless the fold's opening frame is on that state's stack, then parses line by line
    /// until a finalized fold with the same offset, column and depth appears. The passed state is
    /// advanced in place; CloneParserState gives a copy when the original must be kept.
    /// </summary>
    public bool TryResolveFoldEndFromState(
        LargeFileDocument document,
        FoldRange fold,
        long resumeLineNumber,
        long resumeOffset,
        object? parserState,
        CancellationToken cancellationToken,
        out long endLine,
        out long endOffset,
        out string hint)
    {
        endLine = -1;
        endOffset = -1;
        hint = fold.Hint;

        if (parserState is not ParseState parser)
        {
            return false;
        }

        bool isOpen = false;
        foreach (var frame in parser.Stack)
        {
            if (frame.Offset == fold.StartOffset && frame.Column == fold.StartColumn && frame.Depth == fold.Depth)
            {
                isOpen = true;
                break;
            }
        }

        if (!isOpen)
        {
            return false;
        }

        // Scratch lists reused for every line and cleared before each ParseLine, so only that
        // line's folds are checked.
        var folds = new List<FoldRange>(16);
        var structTokens = new List<StructureToken>(16);
        // resumeLineNumber and resumeOffset must describe the same line, since numbers are counted
        // up from here while offsets come from the enumeration.
        long currentLine = resumeLineNumber;

        foreach (var rawLine in document.EnumerateRawLinesFromOffset(resumeOffset))
        {
            cancellationToken.ThrowIfCancellationRequested();
            long lineOffset = rawLine.Offset;
            string text = rawLine.Text;
            parser.LastLineOffset = lineOffset;

            folds.Clear();
            structTokens.Clear();

            ParseLine(text, currentLine, lineOffset, parser, folds, structTokens);

            foreach (var f in folds)
            {
                if (f.StartOffset == fold.StartOffset &&
                    f.StartColumn == fold.StartColumn &&
                    f.Depth == fold.Depth &&
                    f.IsFinalized)
                {
                    endLine = f.EndLine;
                    endOffset = f.EndOffset;
                    hint = f.Hint;
                    return true;
                }
            }

            currentLine++;
        }

        return false;
    }

    /// <summary>
    /// Scans one line as a small state machine. In priority order it continues a raw-text block, a
    /// comment, or a tag whose '&gt;' was not yet seen, and otherwise looks for the next '&lt;'.
    /// When a construct runs past the line end it records that in st and returns, so the next line
    /// resumes it.
    /// </summary>
    private void ParseLine(string line, long lineNum, long lineOffset, ParseState st, List<FoldRange> folds, List<StructureToken> structureTokens)
    {
        int pos = 0;
        int len = line.Length;

        while (pos < len)
        {
            if (_isHtml && st.RawTextTag.Length > 0)
            {
                // We are inside <script> or <style>. Search for the corresponding close tag.
                string closeMarker = "</" + st.RawTextTag;
                // The search ignores case, so '</SCRIPT' ends a script block.
                int closeIdx = line.IndexOf(closeMarker, pos, StringComparison.OrdinalIgnoreCase);
                if (closeIdx >= 0)
                {
                    string strippedTag = st.RawTextTag;
                    st.RawTextTag = "";
                    pos = closeIdx + closeMarker.Length;
                    // Skip up to '>'
                    while (pos < len && line[pos] != '>') pos++;
                    if (pos < len) pos++; // consume '>'

                    // Fire structure token & fold extraction for the closing tag
                    PopTag(st, folds, structureTokens, lineNum, lineOffset, closeIdx, strippedTag);
                    continue;
                }
                else
                {
                    return; // rest of the line is raw script content
                }
            }

            if (st.InComment)
            {
                int end = line.IndexOf("-->", pos, StringComparison.Ordinal);
                if (end >= 0)
                {
                    st.InComment = false;
                    pos = end + 3;
                    continue;
                }
                else
                {
                    return;
                }
            }

            if (st.InTag)
            {
                // Finishes a tag begun on an earlier line. A quote left open at the end of this
                // line only consumes the rest of the line; quote state is not kept across lines.
                bool pendingSelfClosing = false;
                
                while (pos < len)
                {
                    char c = line[pos];
                    if (c == '"' || c == '\'')
                    {
                        char quote = c;
                        pos++;
                        while (pos < len && line[pos] != quote) pos++;
                        if (pos < len) pos++; // consume quote
                        continue;
                    }

                    if (c == '/' && pos + 1 < len && line[pos + 1] == '>')
                    {
                        pendingSelfClosing = true;
                        pos += 2;
                        st.InTag = false;
                        break;
                    }
                    if (c == '>')
                    {
                        pos++;
                        st.InTag = false;
                        break;
                    }
                    pos++;
                }

                // The tag is complete: a pending close tag pops, a pending opener pushes with the
                // line and column of its '<', and a self-closing one adds nothing.
                if (!st.InTag)
                {
                    if (st.PendingIsClose)
                    {
                        // The closing structure token uses the pending '<' column but the current
                        // line number and offset.
                        PopTag(st, folds, structureTokens, lineNum, lineOffset, st.PendingColumn, st.PendingName);
                    }
                    else
                    {
                        if (!pendingSelfClosing)
                        {
                            PushTag(st, structureTokens, st.PendingLine, st.PendingOffset, st.PendingColumn, st.PendingName);
                            if (_isHtml && RawTextElements.Contains(st.PendingName))
                            {
                                st.RawTextTag = st.PendingName; // enter raw text block
                            }
                        }
                    }
                    st.PendingName = "";
                    st.PendingIsClose = false;
                    st.PendingColumn = -1;
                }
                else
                {
                    return; // spans lines
                }
                continue;
            }

            // Scan for '<'
            int ltIdx = line.IndexOf('<', pos);
            if (ltIdx < 0)
            {
                return; // no more tags on this line
            }

            pos = ltIdx + 1;
            // A '<' as the last character of a line is dropped; the next line does not continue
            // it.
            if (pos >= len)
            {
                return;
            }

            char next = line[pos];
            // A comment closing on the same line is skipped; otherwise InComment carries it to
            // later lines.
            if (pos + 2 < len && next == '!' && line[pos + 1] == '-' && line[pos + 2] == '-')
            {
                int end = line.IndexOf("-->", pos + 3, StringComparison.Ordinal);
                if (end >= 0)
                {
                    pos = end + 3;
                    continue;
                }
                else
                {
                    st.InComment = true;
                    return;
                }
            }

            // Declarations and processing instructions are skipped to the next '>' on this line;
            // without one, the rest of the line is skipped and no state is kept.
            if (next == '!' || next == '?')
            {
                // CDATA, DOCTYPE, prolog
                int end = line.IndexOf('>', pos);
                pos = end >= 0 ? end + 1 : len;
                continue;
            }

            bool isClose = false;
            if (pos < len && line[pos] == '/')
            {
                isClose = true;
                pos++;
            }

            // The name must follow '<' or '</' directly; unlike TryParseResolvedTag, no whitespace
            // is allowed before it.
            int nameStart = pos;
            while (pos < len && IsNameChar(line[pos])) pos++;
            string name = line.Substring(nameStart, pos - nameStart);

            // '< ' or '</>' has no name; scanning resumes just after it.
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            bool closed = false;
            bool isSelfClosing = false;
            // Reads attributes up to the tag end, stepping over quoted values so a '>' inside
            // quotes does not end the tag.
            while (pos < len)
            {
                char c = line[pos];
                if (c == '"' || c == '\'')
                {
                    char quote = c;
                    pos++;
                    while (pos < len && line[pos] != quote) pos++;
                    if (pos < len) pos++;
                    continue;
                }

                if (c == '/' && pos + 1 < len && line[pos + 1] == '>')
                {
                    isSelfClosing = true;
                    pos += 2;
                    closed = true;
                    break;
                }
                if (c == '>')
                {
                    pos++;
                    closed = true;
                    break;
                }
                pos++;
            }

            // The tag continues on a later line; it is remembered so the InTag branch can finish
            // it.
            if (!closed)
            {
                st.InTag = true;
                st.PendingName = name;
                st.PendingLine = lineNum;
                st.PendingOffset = lineOffset;
                st.PendingColumn = ltIdx;
                st.PendingIsClose = isClose;
                return; // spans lines
            }

            // In HTML an opened script or style switches to raw-text mode for the rest of this
            // line and later ones.
            if (isClose)
            {
                PopTag(st, folds, structureTokens, lineNum, lineOffset, ltIdx, name);
            }
            else
            {
                if (!isSelfClosing)
                {
                    PushTag(st, structureTokens, lineNum, lineOffset, ltIdx, name);
                    if (_isHtml && RawTextElements.Contains(name))
                    {
                        st.RawTextTag = name; // enter raw text block
                    }
                }
            }
        }
    }

    /// <summary>
    /// In HTML mode void elements are dropped here, so a &lt;br&gt; without '/&gt;' never opens a
    /// fold. Otherwise records an opening structure token with the lowercased name and pushes a
    /// frame whose depth is the stack size before the push.
    /// </summary>
    private void PushTag(ParseState st, List<StructureToken> structureTokens, long lineNum, long lineOffset, int column, string name)
    {
        if (_isHtml && VoidElements.Contains(name))
        {
            return;
        }

        structureTokens.Add(new StructureToken(lineNum, lineOffset, column, IsOpen: true, Symbol: name.ToLowerInvariant()));

        st.Stack.Push((lineNum, lineOffset, column, name, st.Stack.Count));
    }

    /// <summary>
    /// Matches a close tag to the nearest open element of the same name, ignoring case in both
    /// modes; a close tag with no match is ignored. Elements above the match are closed too, so
    /// with html, body, div on the stack a '&lt;/body&gt;' pops div and body. Each popped element
    /// gets a closing token at the close tag's position, and a fold only if it spans more than one
    /// line.
    /// </summary>
    private static void PopTag(ParseState st, List<FoldRange> folds, List<StructureToken> structureTokens, long lineNum, long lineOffset, int column, string name)
    {
        if (st.Stack.Count == 0)
        {
            return;
        }

        // Find matching tag on stack
        int matchIdx = -1;
        int index = 0;
        // Stack enumeration runs from top to bottom, so index counts how many frames lie above the
        // match.
        foreach (var frame in st.Stack)
        {
            string frameName = frame.Name;
            if (string.Equals(frameName, name, StringComparison.OrdinalIgnoreCase))
            {
                matchIdx = index;
                break;
            }
            index++;
        }

        if (matchIdx < 0)
        {
            return; // unmatched close tag
        }

        for (int i = 0; i <= matchIdx; i++)
        {
            if (st.Stack.Count == 0) break;
            var frame = st.Stack.Pop();
            long startL = frame.Line;
            long startO = frame.Offset;
            int startC = frame.Column;
            string tagName = frame.Name;
            int depth = frame.Depth;

            structureTokens.Add(new StructureToken(lineNum, lineOffset, column, IsOpen: false, Symbol: tagName.ToLowerInvariant()));

            // Create fold range
            if (lineNum > startL)
            {
                Emit(folds, startL, startO, startC, lineNum, lineOffset, tagName, depth);
            }
        }
    }

    private static void Emit(List<FoldRange> folds, long startLine, long startOffset, int startColumn, long endLine, long endOffset, string name, int depth)
    {
        folds.Add(new FoldRange
        {
            StartLine = startLine,
            StartOffset = startOffset,
            StartColumn = startColumn,
            EndLine = endLine,
            EndOffset = endOffset,
            Depth = depth,
            Hint = $"<{name}> ... {endLine - startLine - 1} lines </{name}>"
        });
    }

    /// <summary>
    /// Reports each element still open after a batch as a fold with EndLine and EndOffset of -1, so
    /// open regions can be shown before their end is known. The stack is only read.
    /// </summary>
    private static void EmitPendingSnapshots(ParseState st, List<FoldRange> folds)
    {
        // If there are still tags open on the stack at the end of lines, emit partial ranges for rendering
        foreach (var frame in st.Stack)
        {
            long startL = frame.Line;
            long startO = frame.Offset;
            int startC = frame.Column;
            string tagName = frame.Name;
            int depth = frame.Depth;

            folds.Add(new FoldRange
            {
                StartLine = startL,
                StartOffset = startO,
                StartColumn = startC,
                EndLine = -1,
                EndOffset = -1,
                Depth = depth,
                Hint = "<" + tagName + "> ..."
            });
        }
    }

    /// <summary>
    /// Parses a complete tag collected by TryResolveFoldEnd, from '&lt;' to its final '&gt;'.
    /// Returns false for comments, declarations, processing instructions and tags without a name;
    /// whitespace after '&lt;' or '&lt;/' is allowed.
    /// </summary>
    private static bool TryParseResolvedTag(string tag, out bool isClose, out bool isSelfClosing, out string? name)
    {
        isClose = false;
        isSelfClosing = false;
        name = null;

        if (string.IsNullOrEmpty(tag) || tag[0] != '<')
        {
            return false;
        }

        if (tag.StartsWith("<!--", StringComparison.Ordinal) ||
            tag.StartsWith("<?", StringComparison.Ordinal) ||
            tag.StartsWith("<!", StringComparison.Ordinal))
        {
            return false;
        }

        int index = 1;
        if (index < tag.Length && tag[index] == '/')
        {
            isClose = true;
            index++;
        }

        while (index < tag.Length && char.IsWhiteSpace(tag[index]))
        {
            index++;
        }

        int start = index;
        while (index < tag.Length && IsNameChar(tag[index]))
        {
            index++;
        }

        if (index <= start)
        {
            return false;
        }

        name = tag.Substring(start, index - start);

        // The last character is the '>', so checking starts one before it; trailing spaces are
        // skipped, so '<br />' counts as self-closing.
        int end = tag.Length - 2; // before final '>'
        while (end >= 0 && char.IsWhiteSpace(tag[end]))
        {
            end--;
        }
        isSelfClosing = end >= 0 && tag[end] == '/';
        return true;
    }

    /// <summary>
    /// Letters, digits and '-', '_', ':' and '.' make up a tag name, so namespaced names such as
    /// 'svg:rect' are read whole.
    /// </summary>
    private static bool IsNameChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ':' || c == '.';
    }
}
