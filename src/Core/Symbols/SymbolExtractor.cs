/*
 * Builds the symbol navigator's outline in one of two ways. ResolveAutoMode picks a mode from the
 * file extension. ExtractStructure reads the folding manager's folds and names each one from the
 * text of the line it starts on. ExtractFunctions tests every line against the regex rules listed
 * for the extension. Both extractors stop at MaxEntries with the truncated flag set, and both
 * check the cancellation token once per fold or line.
 */
using System.Text.RegularExpressions;
using LargeFileViewer.Core.Folding;

namespace LargeFileViewer.Core.Symbols;

/// <summary>
/// Builds the navigator outline: the structure of JSON/XML/HTML from the fold tree, or the
/// functions and types of source files from per-line patterns.
/// </summary>
public static class SymbolExtractor
{
    private const int MaxEntries = 10000;

    private static readonly HashSet<string> StructureExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".json", ".jsonl", ".xml", ".config", ".plist", ".svg", ".xhtml", ".html", ".htm"
    };

    private const string Mods = @"(?:(?:public|private|protected|internal|static|abstract|sealed|partial|final|export|default|open|data|readonly|unsafe|pub|virtual|override|async|extern|new|synchronized|native|inline|const|fileprivate)\s+)*";
    /// <summary>
    /// Negative lookahead, so that control-flow lines such as "if (x) {" or "while (ok)" are not
    /// read as functions named if or while.
    /// </summary>
    private const string NotKeyword = @"(?!(?:if|for|foreach|while|switch|catch|using|lock|return|new|else|sizeof|typeof|nameof|await|throw|case|do|when|elseif)\b)";
    /// <summary>
    /// Captures from "(" to the first ")", and the closing paren is optional, so a parameter list
    /// that goes on to the next line still matches: "void F(int a," gives the sig "(int a,".
    /// </summary>
    private const string Sig = @"\s*(?<sig>\([^)]*\)?)";

    private static readonly string[] CLike = { ".cs", ".java", ".c", ".cpp", ".cc", ".h", ".hpp" };
    private static readonly string[] Script = { ".ts", ".js", ".php" };

    /// <summary>A rule matches one line; Kind is taken from the "kind" group when null.</summary>
    private static readonly (string[] Exts, Regex Rx, string? Kind)[] Rules =
    {
        (new[] { ".cs", ".java", ".kt", ".swift", ".ts", ".js", ".php", ".cpp", ".cc", ".hpp", ".h", ".rs", ".scala" },
            R(@"^\s*" + Mods + @"(?<kind>class|interface|struct|enum|record|trait|protocol|extension|namespace|object)\s+(?<name>[A-Za-z_][\w.]*)"), null),
        (CLike, R(@"^\s*" + Mods + @"(?:(?:[\w<>\[\],.?*&:]+\s+)+[*&]?|(?=[\w:]*~))" + NotKeyword + @"(?<name>~?[A-Za-z_][\w:~]*|operator\s*\S+)" + Sig + @"\s*(?:const\s*)?(?:\{|=>|throws\b|$)"), "Function"),
        (new[] { ".cs", ".java" }, R(@"^\s*(?:public|private|protected|internal)\s+(?<name>[A-Z]\w*)" + Sig + @"\s*(?::|\{|$)"), "Constructor"),
        (new[] { ".kt" }, R(@"\bfun\s+(?:<[^>]*>\s*)?(?:[\w.]+\.)?(?<name>\w+)" + Sig), "Function"),
        (new[] { ".swift" }, R(@"\bfunc\s+(?<name>\w+)(?:<[^>]*>)?" + Sig), "Function"),
        (new[] { ".swift" }, R(@"^\s*" + Mods + @"(?<name>init|deinit)\b" + Sig), "Constructor"),
        (Script, R(@"\bfunction\s*\*?\s*(?<name>\w+)" + Sig), "Function"),
        (new[] { ".ts", ".js" }, R(@"^\s*(?:export\s+)?(?:const|let|var)\s+(?<name>\w+)\s*=\s*(?:async\s*)?(?:function\b|(?<sig>\([^)]*\))\s*=>|\w+\s*=>)"), "Function"),
        (new[] { ".ts", ".js" }, R(@"^\s*(?:(?:public|private|protected|static|async|override|readonly|get|set)\s+)*" + NotKeyword + @"(?<name>\w+)" + Sig + @"\s*(?::\s*[^{;=]+)?\{\s*$"), "Function"),
        (new[] { ".go" }, R(@"^func\s+(?:\([^)]*\)\s*)?(?<name>\w+)" + Sig), "Function"),
        (new[] { ".go" }, R(@"^type\s+(?<name>\w+)\s+(?<kind>struct|interface)\b"), null),
        (new[] { ".py" }, R(@"^\s*(?:async\s+)?def\s+(?<name>\w+)" + Sig), "Function"),
        (new[] { ".py" }, R(@"^\s*class\s+(?<name>\w+)"), "Class"),
        (new[] { ".ps1", ".psm1" }, R(@"^\s*(?:function|filter)\s+(?<name>[\w-]+)" + Sig + "?"), "Function"),
        (new[] { ".ps1", ".psm1" }, R(@"^\s*(?<kind>class|enum)\s+(?<name>\w+)"), null),
        (new[] { ".rs" }, R(@"^\s*" + Mods + @"(?:async\s+)?fn\s+(?<name>\w+)(?:<[^>]*>)?" + Sig), "Function"),
        (new[] { ".rs" }, R(@"^\s*" + Mods + @"(?<kind>mod|impl)\s+(?:<[^>]*>\s*)?(?<name>[\w:]+(?:\s+for\s+\w+)?)"), null),
        (new[] { ".sql" }, R(@"^\s*create\s+(?:or\s+(?:replace|alter)\s+)?(?<kind>table|view|trigger|function|procedure)\s+(?:if\s+not\s+exists\s+)?(?<name>[\w.\[\]""`]+)"), null),
    };

    /// <summary>
    /// Built from Rules, so it must stay declared after Rules. Static field initializers run in
    /// text order, and Rules would still be null here otherwise.
    /// </summary>
    private static readonly HashSet<string> FunctionExtensions =
        new(Rules.SelectMany(r => r.Exts), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// IgnoreCase applies to every rule, so keywords match in any case, for example "CREATE TABLE"
    /// in SQL.
    /// </summary>
    private static Regex R(string pattern) => new(pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Structure extensions are checked first. An extension found in neither set gets None.
    /// </summary>
    public static SymbolListMode ResolveAutoMode(string ext)
        => StructureExtensions.Contains(ext) ? SymbolListMode.Structure
            : FunctionExtensions.Contains(ext) ? SymbolListMode.Functions
            : SymbolListMode.None;

    /// <summary>
    /// One entry per fold (multi-line object, array or element), in document order. Folds not yet
    /// parsed are missing; the result is marked truncated until parsing has finished.
    /// </summary>
    public static SymbolExtractResult ExtractStructure(LargeFileDocument document, string ext, FoldingManager? foldingManager, CancellationToken ct)
    {
        if (foldingManager == null || !foldingManager.IsEnabled) return SymbolExtractResult.Empty("Structure");

        // Expanded and collapsed folds come from separate calls. Distinct drops a fold returned by
        // both, and sorting by offset and then column puts them in document order, left to right
        // within one line.
        var folds = foldingManager.GetExpandedFoldsOverlapping(0, long.MaxValue)
            .Concat(foldingManager.GetCollapsedRanges())
            .Distinct()
            .OrderBy(f => f.StartOffset).ThenBy(f => f.StartColumn)
            .ToList();
        bool isJson = ext is ".json" or ".jsonl";
        var entries = new List<SymbolEntry>();
        long textOffset = -1;
        string text = "";
        foreach (var fold in folds)
        {
            ct.ThrowIfCancellationRequested();
            if (entries.Count >= MaxEntries) return new SymbolExtractResult(entries, true, "Structure");
            // Folds that start on the same line reuse the line already read. Because -1 never
            // matches a start offset, the first fold always loads its line.
            if (fold.StartOffset != textOffset)
            {
                textOffset = fold.StartOffset;
                text = document.EnumerateRawLinesFromOffset(textOffset).FirstOrDefault().Text ?? "";
            }
            // Clamped so that both Substring calls below stay in range.
            int col = Math.Min(fold.StartColumn, text.Length);
            string name;
            string kind;
            if (isJson)
            {
                kind = col < text.Length && text[col] == '[' ? "Array" : "Object";
                // A quoted key followed by a colon just before the fold names the fold. For '
                // "items": [' with the fold at column 11, the prefix gives the name items and the
                // kind Array. Keys may contain escaped quotes.
                var key = Regex.Match(text.Substring(0, col), @"""((?:[^""\\]|\\.)*)""\s*:\s*$");
                name = key.Success ? key.Groups[1].Value : kind == "Array" ? "[ ]" : "{ }";
            }
            else
            {
                kind = "Element";
                // Takes the tag name at the fold start, with an optional slash: "<svg:rect x"
                // gives svg:rect. When nothing matches, the name is empty.
                name = Regex.Match(text.Substring(col), @"^</?\s*([\w:.-]+)").Groups[1].Value;
            }
            entries.Add(new SymbolEntry(fold.StartLine, fold.StartOffset, name, kind, fold.Depth, "", false));
        }
        // Folds that are not parsed yet are missing, so the result is marked truncated until
        // parsing finishes.
        return new SymbolExtractResult(entries, !foldingManager.IsParseFinished, "Structure");
    }

    /// <summary>Functions and types found line by line with the rules for the extension.</summary>
    public static SymbolExtractResult ExtractFunctions(LargeFileDocument document, string ext, CancellationToken ct)
    {
        var rules = Rules.Where(r => r.Exts.Contains(ext, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (rules.Length == 0) return SymbolExtractResult.Empty("Functions");

        var entries = new List<SymbolEntry>();
        foreach (var (lineNo, offset, text) in document.EnumerateLinesFromOffsetWithOffset(0))
        {
            ct.ThrowIfCancellationRequested();
            string trimmed = text.TrimStart();
            // Lines that start like comments are skipped before any rule runs. This includes every
            // line whose first visible character is "*" or "#".
            if (trimmed.StartsWith("//") || trimmed.StartsWith("/*") || trimmed.StartsWith("*")
                || trimmed.StartsWith("#") || trimmed.StartsWith("--"))
                continue;

            // Rules are tried in array order and the first match decides. The break below keeps
            // each line to at most one entry.
            foreach (var (_, rx, fixedKind) in rules)
            {
                var m = rx.Match(text);
                if (!m.Success) continue;
                // Every rule without a fixed kind has a required kind group, so KindName always
                // gets a non-empty word.
                string kind = fixedKind ?? KindName(m.Groups["kind"].Value);
                string name = m.Groups["name"].Value;
                // Whatever rule matched, the name can override the kind: "~" means destructor, a
                // leading "operator" means operator, and the PHP, Python and JavaScript
                // constructor names mean constructor.
                if (name.Contains("~")) kind = "Destructor";
                else if (name.StartsWith("operator", StringComparison.Ordinal)) kind = "Operator";
                else if (name is "__construct" or "__init__" or "constructor") kind = "Constructor";
                // Matches the whole word override anywhere on the line, in lowercase only, because
                // this call has no IgnoreCase.
                bool isOverride = Regex.IsMatch(text, @"\boverride\b");
                entries.Add(new SymbolEntry(lineNo, offset, name, kind, 0, m.Groups["sig"].Value, isOverride));
                if (entries.Count >= MaxEntries) return new SymbolExtractResult(entries, true, "Functions");
                break;
            }
        }
        return new SymbolExtractResult(entries, false, "Functions");
    }

    /// <summary>
    /// The keyword is lowered and then mapped: "mod", "impl" and "procedure" are renamed, and any
    /// other word is capitalized, so "TABLE" becomes "Table".
    /// </summary>
    private static string KindName(string keyword) => keyword.ToLowerInvariant() switch
    {
        "mod" => "Module",
        "impl" => "Extension",
        "procedure" => "Function",
        var k => char.ToUpperInvariant(k[0]) + k.Substring(1)
    };
}
