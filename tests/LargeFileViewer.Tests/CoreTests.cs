/*
 * Tests the core text pieces on real files in a temporary folder: line indexing, search, folding,
 * tokenizing and symbol extraction. Each test gets its own folder, since xUnit creates a new
 * instance per test. Dispose closes every document opened through Doc before it deletes the
 * folder. Folding tests go through Fold, which starts background parsing and polls until it
 * finishes. Later checks then read ranges from the FoldingManager it returns.
 */
using System.Text;
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Core.Symbols;
using LargeFileViewer.Models;

namespace LargeFileViewer.Tests;

public class CoreTests : IDisposable
{
    private readonly List<LargeFileDocument> _docs = new();
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        foreach (var d in _docs) d.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Files are written as UTF-8 without a BOM, and each document is tracked so Dispose can close
    /// it before the folder is deleted.
    /// </summary>
    private LargeFileDocument Doc(string name, string content)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, content);
        var doc = new LargeFileDocument(path, new UTF8Encoding(false));
        _docs.Add(doc);
        return doc;
    }

    [Fact]
    public void LineJumpDuringTheLineCount_LandsNearTheLine()
    {
        // A jump made while the count runs (e.g. --line at start-up) sees only a partial count.
        var doc = Doc("count.log", string.Concat(Enumerable.Range(0, 200_000).Select(i => $"line{i:D5}\n")));
        long guess = -1;
        // Only the first update seen before the count is exact is recorded, so the guess is taken
        // from a partial count.
        doc.LineCountUpdated += (_, _) => { if (guess < 0 && !doc.LineCountExact) guess = doc.GetLineStartOffsetFast(150_000, 50_000, out _); };
        doc.StartExactLineCount();
        for (int i = 0; i < 200 && !doc.LineCountExact; i++) Thread.Sleep(50);
        Assert.InRange(guess, 1_400_000, 1_600_000); // line 150,000 starts at byte 1,500,000
    }

    private static FoldingManager Fold(LargeFileDocument doc, IFoldingParser parser)
    {
        var fm = new FoldingManager();
        fm.Start(doc, parser);
        // Polls every 50 ms for up to about 10 seconds, then fails if parsing has not finished.
        for (int i = 0; i < 200 && !fm.IsParseFinished; i++) Thread.Sleep(50);
        Assert.True(fm.IsParseFinished);
        return fm;
    }

    private static (long, long)[] Ranges(FoldingManager fm) =>
        fm.GetExpandedFoldsOverlapping(0, long.MaxValue).Select(f => (f.StartLine, f.EndLine)).OrderBy(r => r).ToArray();

    [Fact]
    public void Document_ReadsLinesAndOffsetsOfMultiMegabyteFile()
    {
        const int n = 60000;
        var sb = new StringBuilder();
        for (int i = 0; i < n; i++) sb.Append("line ").Append(i.ToString("D6")).Append(' ', 40).Append('\n');
        var doc = Doc("big.log", sb.ToString());
        Assert.True(doc.FileSize > 2_000_000);
        // Lines read on from a mid-file offset carry their own numbers, before any line is indexed.
        Assert.Equal((45123L, 52L * 45123), doc.EnumerateLinesFromOffsetWithOffset(52L * 45123 + 7).Select(l => (l.lineNumber, l.offset)).First());

        Assert.StartsWith("line 000000", doc.GetLineText(0));
        Assert.StartsWith("line 059998", doc.GetLineText(n - 2));
        long offset = doc.GetLineStartOffset(n - 1);
        Assert.Equal(52L * (n - 1), offset);
        Assert.StartsWith("line 059999", doc.ReadLineTextAt(offset + 7));
        Assert.Equal(new[] { "line 030000", "line 030001" }, doc.GetLines(30000, 2).Select(l => l.Substring(0, 11)));
    }

    [Fact]
    public void SearchEngine_CountsPlainRegexAndQueries_AndFindsWithWrap()
    {
        var doc = Doc("s.log", "error alpha\nError beta debug\nwarn alpha\nERROR gamma\ninfo\n");
        var engine = new SearchEngine();
        int Count(string q, bool regex = false) => engine.CountAll(doc, SearchQuery.Parse(q, false, regex), CancellationToken.None);

        // "error", "Error" and "ERROR" all count, so with these arguments matching ignores case.
        Assert.Equal(3, Count("error"));
        Assert.Equal(2, Count("^(error|warn) alpha$", regex: true));
        Assert.Equal(2, Count("error -debug"));
        Assert.Equal(1, Count("alpha AND NOT error"));
        Assert.Equal(3, Count("beta | alpha"));

        Assert.Equal(3, engine.FindNext(doc, "error", 2, false)!.Value.LineNumber);
        Assert.Equal(0, engine.FindNext(doc, "alpha", 3, false)!.Value.LineNumber); // wraps
        var prev = engine.FindPrevious(doc, "a", 2, true)!.Value;
        // In "warn alpha" the last 'a' is at index 9, and Offset is the line's start: 12 bytes for
        // "error alpha\n" plus 17 for "Error beta debug\n" gives 29.
        Assert.Equal((2L, 9, 29L), (prev.LineNumber, prev.CharIndex, prev.Offset));
    }

    [Fact]
    public void Folding_XmlParserFindsNestedRanges()
    {
        var doc = Doc("a.xml", "<root>\n  <a>\n    <b>x</b>\n    <c attr=\"<\">\n      y\n    </c>\n  </a>\n</root>\n");
        var fm = Fold(doc, new XmlFoldingParser());
        // <b> opens and closes on one line, so it gets no fold, and the '<' inside the attribute
        // value does not start a tag.
        Assert.Equal(new (long, long)[] { (0, 7), (1, 6), (3, 5) }, Ranges(fm));

        // With <c> and then <a> around it collapsed, the rows read <root>, <a>, </a>, </root>.
        fm.Toggle(3);
        // Collapse order is inner fold first, then the outer fold that contains it.
        fm.Toggle(1);
        Assert.Equal(7L, fm.VisibleLineToFileLine(3));
    }

    [Fact]
    public void Folding_JsonParserFindsNestedRanges_SkippingBracketsInStrings()
    {
        var doc = Doc("a.json", "{\n  \"a\": [\n    1,\n    {\"b\": \"}]\\\"{\"}\n  ],\n  \"c\": {\n    \"d\": true\n  }\n}\n");
        var fm = Fold(doc, new JsonFoldingParser());
        Assert.Equal(new (long, long)[] { (0, 8), (1, 4), (5, 7) }, Ranges(fm));

        // Resolving from the opener alone gives the same end.
        var inner = fm.GetFoldStartingAt(5)!;
        Assert.True(new JsonFoldingParser().TryResolveFoldEnd(doc, inner, CancellationToken.None, out var end, out var endOffset, out var hint));
        Assert.Equal((7L, inner.EndOffset, "{ ... 1 lines }"), (end, endOffset, hint));
    }

    [Fact]
    public void Folding_MalformedInputStillFinishes()
    {
        var json = Fold(Doc("bad.json", "{\n  [\n  }\n ]\n  \"x\n{\n"), new JsonFoldingParser());
        // The parse still finishes on mismatched brackets and a string left open; for XML, Fold's
        // own check that parsing finished is the only assertion.
        Assert.Contains((0L, 2L), Ranges(json));
        Fold(Doc("bad.xml", "<a>\n<b>\n</a>\n</c>\n<d attr=\"\n"), new XmlFoldingParser());
    }

    [Fact]
    public void SyntaxHighlighter_MarksJsonKeysStringsAndNumbers()
    {
        const string line = "{\"name\": \"a\\\"b\", \"n\": -1.5e3, \"ok\": true, \"z\": null}";
        var tokens = SyntaxHighlighter.TokenizeLine(line, "json", 4);
        string KindAt(string s) => tokens.Single(t => t.CharOffset == line.IndexOf(s)).Kind.ToString();

        Assert.Equal("Key", KindAt("\"name\""));
        // The string value "a\"b" is 6 characters including its quotes and the backslash, so the
        // escaped quote does not end the token.
        Assert.Equal(6, tokens.Single(t => t.CharOffset == line.IndexOf("\"a")).Length);
        Assert.Equal("StringValue", KindAt("\"a"));
        Assert.Equal("NumberValue", KindAt("-1.5e3"));
        Assert.Equal("BoolValue", KindAt("true"));
        Assert.Equal("NullValue", KindAt("null"));
        // The line number passed in is copied onto every token.
        Assert.All(tokens, t => Assert.Equal(4, t.LineNumber));
    }

    [Fact]
    public void SymbolExtractor_ListsJsonStructure()
    {
        var doc = Doc("s.json", "{\n  \"users\": [\n    {\n      \"id\": 1\n    }\n  ],\n  \"meta\": {\n    \"v\": 2\n  }\n}\n");
        var result = SymbolExtractor.ExtractStructure(doc, ".json", Fold(doc, new JsonFoldingParser()), CancellationToken.None);

        Assert.Equal(SymbolListMode.Structure, SymbolExtractor.ResolveAutoMode(".json"));
        Assert.False(result.IsTruncated);
        // Only objects and arrays are listed: the scalar keys "id" and "v" produce no entries, and
        // the unnamed objects show as "{ }".
        Assert.Equal(new[] { "{ } Object 0 0", "users Array 1 1", "{ } Object 2 2", "meta Object 1 6" },
            result.Entries.Select(e => $"{e.Name} {e.Kind} {e.Depth} {e.LineNumber}"));
    }
}
