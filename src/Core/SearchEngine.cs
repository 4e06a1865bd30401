using System.Text.RegularExpressions;
using LargeFileViewer.Models;

namespace LargeFileViewer.Core;

/// <summary>Line-based search over a document: hit count and plain find next/previous.</summary>
public class SearchEngine
{
    /// <summary>
    /// Counts the lines that match the query, as Find Next steps line by line. A regex query
    /// matches its raw input as a pattern; an invalid pattern throws ArgumentException.
    /// </summary>
    public int CountAll(LargeFileDocument doc, SearchQuery? query, CancellationToken ct)
    {
        if (query == null || string.IsNullOrEmpty(query.RawInput)) return 0;
        var rx = query.IsRegex
            ? new Regex(query.RawInput, query.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase)
            : null;
        int count = 0;
        foreach (var (_, text) in doc.EnumerateLinesFromOffset(0))
        {
            ct.ThrowIfCancellationRequested();
            if (rx != null ? rx.IsMatch(text) : query.Matches(text)) count++;
        }
        return count;
    }

    /// <summary>
    /// First literal match on or after fromLine; when there is none, it wraps around to the first
    /// match above fromLine.
    /// </summary>
    public SearchResult? FindNext(LargeFileDocument doc, string pattern, long fromLine, bool matchCase)
    {
        if (string.IsNullOrEmpty(pattern)) return null;
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        SearchResult? wrapped = null;
        foreach (var (lineNo, offset, text) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            int idx = text.IndexOf(pattern, cmp);
            if (idx < 0) continue;
            var hit = new SearchResult(lineNo, idx, text, offset);
            if (lineNo >= fromLine) return hit;
            wrapped ??= hit;
        }
        return wrapped;
    }

    /// <summary>Rightmost literal match on the nearest line at or before fromLine; no wrap.</summary>
    public SearchResult? FindPrevious(LargeFileDocument doc, string pattern, long fromLine, bool matchCase)
    {
        if (string.IsNullOrEmpty(pattern)) return null;
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        SearchResult? last = null;
        foreach (var (lineNo, offset, text) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            if (lineNo > fromLine) break;
            int idx = text.LastIndexOf(pattern, cmp);
            if (idx >= 0) last = new SearchResult(lineNo, idx, text, offset);
        }
        return last;
    }
}
