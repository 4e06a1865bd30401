/*
 * Makes sure every Lang.T key used in the source has an entry in en.json whose placeholders match
 * the arguments supplied.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using LargeFileViewer.Models;

namespace LargeFileViewer.Tests;

public class LanguageFileTests
{
    // Counts the top-level commas from s[i] to the parenthesis that closes the one open at i,
    // skipping string and char literals.
    private static int Commas(string s, int i)
    {
        // depth starts at 1 because i is already inside the parentheses, and the loop stops once
        // the matching close brings depth to 0.
        int depth = 1, commas = 0;
        for (; depth > 0; i++)
        {
            char c = s[i];
            // A char literal such as 'a' moves i from the opening quote onto the closing one (+2),
            // and '\n' does the same with +3; the loop's i++ then steps past it.
            if (c == '"') { for (i++; s[i] != '"'; i++) if (s[i] == '\\') i++; }
            else if (c == '\'') { i += s[i + 1] == '\\' ? 3 : 2; }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == ',' && depth == 1) commas++;
        }
        return commas;
    }

    [Fact]
    public void EveryLangKeyInSourceHasAnEntryWithItsPlaceholders()
    {
        // Walks up from the test output folder to the folder that holds src/lang/en.json.
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "lang", "en.json"))) dir = dir.Parent!;
        var src = Path.Combine(dir.FullName, "src");
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(src, "lang", "en.json")));
        var texts = doc.RootElement.EnumerateObject().Where(p => p.Name != "_meta")
            .ToDictionary(p => p.Name, p => p.Value.GetString()!);

        var calls = new List<(string Key, int Args, string Where)>();
        foreach (var file in Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            // Skips build output under obj.
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")) continue;
            var s = File.ReadAllText(file);
            foreach (Match m in Regex.Matches(s, @"(string\.Format\(\s*(?:[\w.]+\.)?)?Lang\.T\(\s*""([^""]+)""\s*([,)])"))
            {
                // Example: for Lang.T("K", a, f(b, c)), counting starts after the first comma and
                // finds one top-level comma, the comma inside f being nested, which gives 2
                // arguments. For string.Format(Lang.T("K"), a, b), counting starts after Lang.T's
                // ")" inside string.Format and finds 2.
                int end = m.Index + m.Length;
                // Lang.T("K", a, b) fills the text itself; string.Format(Lang.T("K"), a) fills it after.
                int args = m.Groups[3].Value == "," ? Commas(s, end) + 1 : m.Groups[1].Success ? Commas(s, end) : 0;
                calls.Add((m.Groups[2].Value, args, Path.GetFileName(file)));
            }
        }
        // Enum names become keys at run time, so the regex cannot see them in the source; they are
        // added with no arguments.
        calls.AddRange(Enum.GetNames(typeof(ToolbarItemType)).Select(n => ("Toolbar.ItemName." + n, 0, "ToolbarItemType")));
        calls.AddRange(Enum.GetNames(typeof(FooterItemType)).Select(n => ("Footer.ItemName." + n, 0, "FooterItemType")));
        // Makes sure the regex still finds calls, so a broken pattern fails here instead of
        // passing with nothing to check.
        Assert.True(calls.Count > 900);

        // The placeholder numbers, such as {0}, {1:N0} or {2,5}, taken without duplicates and
        // sorted, must be exactly 0 to Args − 1. With 2 arguments the text needs {0} and {1} and
        // no {2}; with none it must have no placeholders.
        var bad = calls.Where(c => !texts.TryGetValue(c.Key, out var t)
                || !Regex.Matches(t, @"\{(\d+)[,:}]").Cast<Match>().Select(p => int.Parse(p.Groups[1].Value))
                        .Distinct().OrderBy(n => n).SequenceEqual(Enumerable.Range(0, c.Args)))
            .Select(c => $"{c.Key} ({c.Args} args, {c.Where})");
        Assert.Empty(bad);
    }
}
