/*
 * Keeps an ordered list of highlight rules and turns them into colored match ranges for a piece of
 * text. Rules fall into three groups: search rules, file rules, and global rules (neither flag
 * set), and each group can be cleared on its own. GetMatchRanges runs every rule over the text and
 * returns all hits sorted by start index; matches from different rules may overlap.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LargeFileViewer.Models;

namespace LargeFileViewer.Core;

public sealed class HighlightManager
{
    private readonly List<HighlightRule> _rules = new();

    public IReadOnlyList<HighlightRule> Rules => _rules;

    public void AddRule(HighlightRule rule)
    {
        if (rule == null)
            throw new ArgumentNullException(nameof(rule));
        // A rule with an empty keyword is dropped silently, and this applies to regex rules as
        // well.
        if (string.IsNullOrEmpty(rule.Keyword))
            return;
        _rules.Add(rule);
    }

    public void Clear() => _rules.Clear();

    public void ClearSearchRules() => _rules.RemoveAll(r => r.IsSearchRule);
    /// <summary>
    /// Global rules are those that are neither search nor file rules.
    /// </summary>
    public void ClearGlobalRules() => _rules.RemoveAll(r => !r.IsSearchRule && !r.IsFileRule);
    public void ClearFileRules() => _rules.RemoveAll(r => r.IsFileRule);

    public IReadOnlyList<HighlightRule> GetFileRules() =>
        _rules.FindAll(r => r.IsFileRule);

    public IReadOnlyList<HighlightMatch> GetMatchRanges(string text)
    {
        if (string.IsNullOrEmpty(text) || _rules.Count == 0)
            return Array.Empty<HighlightMatch>();

        var matches = new List<HighlightMatch>();
        foreach (var rule in _rules)
        {
            if (rule.IsRegex)
            {
                var regex = rule.GetRegex();
                if (regex == null)
                    continue;
                // Rules whose GetRegex returns null are skipped; zero-length regex matches are
                // dropped, since they would highlight nothing.
                foreach (Match m in regex.Matches(text))
                {
                    if (m.Length > 0)
                        matches.Add(new HighlightMatch(m.Index, m.Length, rule.ForeColor, rule.BackColor));
                }
            }
            else
            {
                var compare = rule.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                int index = 0;
                while (index < text.Length)
                {
                    int found = text.IndexOf(rule.Keyword, index, compare);
                    if (found < 0)
                        break;
                    matches.Add(new HighlightMatch(found, rule.Keyword.Length, rule.ForeColor, rule.BackColor));
                    // Literal matches don't overlap: with keyword "aa" in "aaaa", hits are at 0
                    // and 2. Max(1, …) guarantees progress.
                    index = found + Math.Max(1, rule.Keyword.Length);
                }
            }
        }

        // Orders ranges from all rules by start; List.Sort is unstable, so ranges with the same
        // start have no guaranteed rule order.
        matches.Sort((a, b) => a.StartIndex.CompareTo(b.StartIndex));
        return matches;
    }
}
