using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

public class JobsScriptAiTests(AiStandIn stub) : IClassFixture<AiStandIn>
{
    const string Fence = "```";

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    // J68: only macro_*.js files are listed, by their @name, in a dialog of its own size.
    [Fact]
    public void MacroManager_ListsMacrosByName()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jsa-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(dir, "macro_1.js"), "// @name  Jump macro\ngalvomex.jumpToLine(3);\n");
        File.WriteAllText(Path.Combine(dir, "tool.js"), "// @name  Not a macro\n");
        using (var dlg = new MacroManagerDialog(new ScriptEngine(null!, dir, dir), dir))
        {
            dlg.Show();
            Assert.Equal(["Jump macro"], All(dlg).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.True(dlg.Width < 1200, dlg.Size.ToString());
        }
        Directory.Delete(dir, true);
    }

    // J70-J72: the script, the rules and the regex are taken from the fenced part of the answer.
    [Fact]
    public async Task AiScript_Highlight_SmartGrep_UseTheFencedAnswer()
    {
        var ai = stub.Service("Ollama");
        Assert.Equal("galvomex.jumpToLine(5);", await ai.GenerateScriptAsync($"go\n{Fence}js\nphantas.jumpToLine(5);\n{Fence}"));
        var rule = Assert.Single(await ai.GenerateHighlightRulesAsync(
            $"warn {Fence}json [{{\"pattern\":\"WARN\",\"fg\":\"#000000\",\"bg\":\"#FF8800\",\"regex\":true}}]{Fence}"));
        Assert.Equal(("WARN", "#FF8800", true), (rule.Pattern, rule.Bg, rule.Regex));
        Assert.Equal(@"\b(WARN|ERROR)\b", await ai.SmartGrepAsync($"warnings {Fence} \\b(WARN|ERROR)\\b{Fence}"));
        Assert.Contains("Pattern: a+b\nLocale: en", await ai.ExplainRegexAsync(" a+b "));
    }

    // J73: a fresh install keeps the provider the AI page shows, so the AI jobs find its entry.
    [Fact]
    public void AiSettings_FreshInstall_KeepsTheShownProvider()
    {
        using var dlg = new SettingsDialog(new AppSettings { AiEnabled = true });
        dlg.Show();
        Assert.Equal("Ollama", dlg.Result.AiSelectedProvider);
        Assert.NotNull(Services.AiBackendFactory.CreateFromSettings(dlg.Result));
    }
}
