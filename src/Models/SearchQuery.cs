/*
 * Turns a search-box string into a boolean query that is tested against single lines. Plain input
 * is split into words and quoted phrases. Adjacent terms are ANDed, OR or | separates alternatives
 * at lower precedence, and NOT or a leading - negates a term. A recursive-descent parser builds a
 * tree of term, not, and, and or nodes, and Prune strips the empty terms left by stray operators.
 * The remaining non-negated terms are kept for highlighting and for FindFirstIndex. Regex or blank
 * input is left unparsed as a single term.
 */
namespace LargeFileViewer.Models;

public sealed class SearchQuery
{
    public readonly bool MatchCase;
    public readonly bool IsRegex;
    public readonly string RawInput;

    /// <summary>
    /// Ordinal when MatchCase is set, otherwise OrdinalIgnoreCase. Every node test and
    /// FindFirstIndex use it.
    /// </summary>
    private readonly StringComparison _cmp;
    private readonly QueryNode _root;
    /// <summary>
    /// Holds the terms under an even number of NOTs. For a purely negative query such as "-debug"
    /// it is empty.
    /// </summary>
    private readonly string[] _positiveTerms;

    /// <summary>
    /// True only when the pruned tree is a single bare term.
    /// </summary>
    public bool IsSimple => !IsRegex && _root is TermNode;
    public IEnumerable<string> HighlightTerms => _positiveTerms;

    private SearchQuery(QueryNode root, string[] positiveTerms, bool matchCase, bool isRegex, string raw)
    {
        _root = root;
        _positiveTerms = positiveTerms;
        MatchCase = matchCase;
        IsRegex = isRegex;
        RawInput = raw;
        _cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
    }
    public static SearchQuery Parse(string input, bool matchCase, bool isRegex)
    {
        if (isRegex || string.IsNullOrWhiteSpace(input))
            return new SearchQuery(new TermNode(input), new[] { input }, matchCase, isRegex, input);

        // For example, error -debug | "time out" tokenizes to [error, -debug, |, time out] and
        // parses to Or(And(error, Not(debug)), time out).
        var tokens = Tokenize(input);
        var raw = new RecursiveParser(tokens).ParseOr();
        
        // Prune empty nodes
        var root = Prune(raw);

        // If the root is null, fallback to the original input as a single term
        if (root == null)
            return new SearchQuery(new TermNode(input), new[] { input }, matchCase, false, input);

        var terms = new List<string>();
        CollectPositiveTerms(root, terms, false);
        return new SearchQuery(root, terms.ToArray(), matchCase, false, input);
    }

    private static void CollectPositiveTerms(QueryNode node, List<string> result, bool negated)
    {
        if (node is TermNode t)
        {
            if (!negated && !string.IsNullOrEmpty(t.Term))
                result.Add(t.Term);
        }
        else if (node is NotNode n)
        {
            // Each NOT flips the flag, so NOT NOT x still contributes x.
            CollectPositiveTerms(n.Inner, result, !negated);
        }
        else if (node is AndNode a)
        {
            foreach (var c in a.Children) CollectPositiveTerms(c, result, negated);
        }
        else if (node is OrNode o)
        {
            foreach (var c in o.Children) CollectPositiveTerms(c, result, negated);
        }
    }

    private static QueryNode? Prune(QueryNode node)
    {
        if (node is TermNode t)
            return string.IsNullOrEmpty(t.Term) ? null : t;
        
        if (node is NotNode n)
        {
            var inner = Prune(n.Inner);
            return inner != null ? new NotNode(inner) : null;
        }
        
        if (node is AndNode a)
        {
            var pruned = a.Children.Select(Prune).OfType<QueryNode>().ToList();
            // A single surviving child is unwrapped, so "OR foo" reduces from And("", foo) to just
            // foo.
            return pruned.Count == 0 ? null : pruned.Count == 1 ? pruned[0] : new AndNode(pruned);
        }
        
        if (node is OrNode o)
        {
            var pruned = o.Children.Select(Prune).OfType<QueryNode>().ToList();
            return pruned.Count == 0 ? null : pruned.Count == 1 ? pruned[0] : new OrNode(pruned);
        }

        return node;
    }

    public bool Matches(string line) => _root.Matches(line, _cmp);

    public int FindFirstIndex(string line)
    {
        int best = int.MaxValue;
        foreach (string term in _positiveTerms)
        {
            int idx = line.IndexOf(term, _cmp);
            if (idx >= 0 && idx < best) best = idx;
        }
        // When no positive term is found, or none exist, this returns 0 rather than -1.
        return best == int.MaxValue ? 0 : best;
    }

    private static List<string> Tokenize(string input)
    {
        var tokens = new List<string>();
        int i = 0;
        while (i < input.Length)
        {
            if (char.IsWhiteSpace(input[i])) { i++; continue; }
            // Quoted text becomes one token with its spaces kept. An unclosed quote takes the rest
            // of the input.
            if (input[i] == '"')
            {
                int end = input.IndexOf('"', i + 1);
                if (end > i) { tokens.Add(input.Substring(i + 1, end - i - 1)); i = end + 1; continue; }
                tokens.Add(input.Substring(i + 1)); break;
            }
            if (input[i] == '|')
            {
                tokens.Add("|");
                i++;
                continue;
            }
            // A bare word runs until whitespace or |, so "a|b" yields the tokens a, | and b.
            int start = i;
            while (i < input.Length && !char.IsWhiteSpace(input[i]) && input[i] != '|') i++;
            tokens.Add(input.Substring(start, i - start));
        }
        return tokens;
    }

    private sealed class RecursiveParser
    {
        private readonly List<string> _tokens;
        private int _pos;

        public RecursiveParser(List<string> tokens) => _tokens = tokens;

        private string? Peek => _pos < _tokens.Count ? _tokens[_pos] : null;
        /// <summary>
        /// Operator words are matched case-insensitively, so "or" and "Or" also split alternatives.
        /// </summary>
        private static bool IsOr(string? t) => t != null && (t.Equals("OR", StringComparison.OrdinalIgnoreCase) || t == "|");
        private static bool IsAnd(string? t) => t != null && t.Equals("AND", StringComparison.OrdinalIgnoreCase);
        private static bool IsNot(string? t) => t != null && t.Equals("NOT", StringComparison.OrdinalIgnoreCase);

        public QueryNode ParseOr()
        {
            var items = new List<QueryNode> { ParseAnd() };
            while (IsOr(Peek)) { _pos++; items.Add(ParseAnd()); }
            return items.Count == 1 ? items[0] : new OrNode(items);
        }

        private QueryNode ParseAnd()
        {
            var items = new List<QueryNode> { ParseNot() };
            // Implicit AND keeps consuming factors until an OR or the end of input. An explicit
            // AND is skipped, and one that ends the group adds nothing.
            while (Peek != null && !IsOr(Peek))
            {
                if (IsAnd(Peek)) _pos++;
                if (Peek == null || IsOr(Peek)) break;
                items.Add(ParseNot());
            }
            return items.Count == 1 ? items[0] : new AndNode(items);
        }

        private QueryNode ParseNot()
        {
            if (IsNot(Peek))
            {
                _pos++;
                // The call is recursive, so NOT NOT x nests two NotNodes.
                return new NotNode(ParseNot());
            }
            return ParsePrimary();
        }

        private QueryNode ParsePrimary()
        {
            var t = Peek;
            if (t == null) return new TermNode("");
            // A stray operator where a term is expected is consumed and yields an empty term,
            // which Prune later removes.
            if (IsOr(t) || IsAnd(t)) { _pos++; return new TermNode(""); }
            _pos++;
            // A lone "-" stays a literal term, while "-foo" becomes NOT foo.
            if (t.StartsWith("-", StringComparison.Ordinal) && t.Length > 1)
                return new NotNode(new TermNode(t[1..]));
            return new TermNode(t);
        }
    }
    private abstract class QueryNode
    {
        public abstract bool Matches(string line, StringComparison cmp);
    }

    private sealed class TermNode : QueryNode
    {
        public readonly string Term;
        public TermNode(string term) => Term = term;
        /// <summary>
        /// An empty Term would match every line, since IndexOf of "" returns 0. Prune removes empty
        /// terms before any matching happens.
        /// </summary>
        public override bool Matches(string line, StringComparison cmp) => line.IndexOf(Term, cmp) >= 0;
    }

    private sealed class NotNode : QueryNode
    {
        public readonly QueryNode Inner;
        public NotNode(QueryNode inner) => Inner = inner;
        public override bool Matches(string line, StringComparison cmp) => !Inner.Matches(line, cmp);
    }

    private sealed class AndNode : QueryNode
    {
        public readonly List<QueryNode> Children;
        public AndNode(List<QueryNode> children) => Children = children;
        /// <summary>
        /// All stops at the first child that fails and Any at the first that matches.
        /// </summary>
        public override bool Matches(string line, StringComparison cmp) => Children.All(c => c.Matches(line, cmp));
    }

    private sealed class OrNode : QueryNode
    {
        public readonly List<QueryNode> Children;
        public OrNode(List<QueryNode> children) => Children = children;
        public override bool Matches(string line, StringComparison cmp) => Children.Any(c => c.Matches(line, cmp));
    }
}
