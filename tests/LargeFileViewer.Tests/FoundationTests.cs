/*
 * Tests the non-UI foundations one by one: debug switches on the command line, logger level and
 * privacy filtering, settings persistence, language files, the search query grammar, encoding
 * detection and icon caching. Several tests change process-wide state, such as the logger, the
 * loaded language, the settings file and the icon folder. The language test restores English in a
 * finally block.
 */
using System.Text;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

public class FoundationTests
{
    [Fact]
    public void DebugSwitchesSetLoggingAndHandOnTheRest()
    {
        // /debug:trace enables logging at Trace, /log sets the path and /debug-category takes a
        // comma list with spaces. Arguments that are not debug switches pass through in their
        // original order.
        var o = DebugCommandLineOptions.Parse(["/debug:trace", "/log:x.log", "/debug-category:Search, Hex", "file.txt", "--line", "5"]);
        Assert.True(o.LogOptions.Enabled);
        Assert.Equal(GalvomexLogLevel.Trace, o.LogOptions.Level);
        Assert.Equal("x.log", o.LogOptions.LogPath);
        Assert.True(o.LogOptions.Categories.SetEquals([GalvomexLogCategory.Search, GalvomexLogCategory.Hex]));
        Assert.Equal(new[] { "file.txt", "--line", "5" }, o.RemainingArgs);

        // Categories alone do not turn logging on.
        Assert.False(DebugCommandLineOptions.Parse(["/debug-category:Hex"]).LogOptions.Enabled);
    }

    [Fact]
    public void LogHidesPrivateFieldsUnlessAskedFor()
    {
        // Each call uses a fresh temp file and reads it only after Shutdown, so the next
        // Initialize starts from nothing.
        string Write(bool includePrivate)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            GalvomexLog.Initialize(new GalvomexLogOptions { Enabled = true, Level = GalvomexLogLevel.Info, LogPath = path, IncludePrivate = includePrivate });
            GalvomexLog.Info(GalvomexLogCategory.Search, "searched", LogField.Private("term", "secret-term"), LogField.Safe("hits", 3));
            GalvomexLog.Debug(GalvomexLogCategory.Search, "below-level");
            GalvomexLog.Shutdown();
            return File.ReadAllText(path);
        }

        // Without IncludePrivate the private value is left out, the safe field is written as
        // name=value, and the Debug entry is dropped because it is below the Info level.
        var hidden = Write(false);
        Assert.Contains("searched", hidden);
        Assert.Contains("hits=3", hidden);
        Assert.DoesNotContain("secret-term", hidden);
        Assert.DoesNotContain("below-level", hidden);
        Assert.Contains("secret-term", Write(true));
    }

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        // This reads and writes the real settings file at AppPaths.SettingsFile, so it depends on
        // the environment's settings location.
        var settings = AppSettings.Load();
        settings.ViBindingStyle = ViBindingStyle.Less;
        settings.CompressedFileAction = CompressedFileAction.OpenAsBinary;
        settings.AiProviders["OpenAI"].ApiKey = "sk-test-123";
        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal(ViBindingStyle.Less, loaded.ViBindingStyle);
        Assert.Equal(CompressedFileAction.OpenAsBinary, loaded.CompressedFileAction);
        Assert.Equal("sk-test-123", loaded.AiProviders["OpenAI"].ApiKey);
        // The key comes back through Load, yet its plain text never appears in the file, so it is
        // stored in some other form.
        Assert.DoesNotContain("sk-test-123", File.ReadAllText(AppPaths.SettingsFile));
    }

    [Fact]
    public void LanguageFileIsReadAndMissingKeysFallBackToTheKey()
    {
        Directory.CreateDirectory(AppPaths.UserLangDir);
        File.WriteAllText(Path.Combine(AppPaths.UserLangDir, "test-xx.json"),
            """{ "_meta": { "code": "xx", "name": "Test" }, "Greeting": "Hello {0}" }""");
        try
        {
            Lang.Load("xx");
            Assert.Equal("xx", Lang.CurrentCode);
            Assert.Equal("Hello Ann", Lang.T("Greeting", "Ann"));
            Assert.Equal("No.Such.Key", Lang.T("No.Such.Key"));
        }
        finally
        {
            File.Delete(Path.Combine(AppPaths.UserLangDir, "test-xx.json"));
            // English is reloaded so later tests find their expected captions.
            Lang.Load("en");
        }
    }

    [Fact]
    public void SearchQueryCombinesAndOrNot()
    {
        // Terms side by side must all match, OR joins alternatives, and a "-" term rules a line
        // out even when "fatal" matches. Matching ignores case, since "ERROR" counts. "error only"
        // fails because it lacks timeout.
        var q = SearchQuery.Parse("error timeout OR fatal -ignored", matchCase: false, isRegex: false);
        Assert.True(q.Matches("ERROR: connection timeout"));
        Assert.True(q.Matches("fatal crash"));
        Assert.False(q.Matches("error only"));
        Assert.False(q.Matches("fatal but ignored"));
    }

    [Fact]
    public void EncodingDetectionTellsUtf8BomFromShiftJis()
    {
        // On .NET, Shift_JIS (code page 932) is only available after the code-pages provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var utf8 = EncodingHelper.DetectEncoding([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("日本語のテキスト")]);
        // The EF BB BF prefix is the UTF-8 byte-order mark, which gives code page 65001.
        Assert.Equal(65001, utf8.encoding.CodePage);
        // A head sample that ends inside a character is still UTF-8.
        var text = Encoding.UTF8.GetBytes("日本語のテキスト");
        // Dropping the last byte cuts the final three-byte character short, and detection must
        // still choose UTF-8.
        Assert.Equal(65001, EncodingHelper.DetectEncoding(text.Take(text.Length - 1).ToArray()).encoding.CodePage);
        var sjis = EncodingHelper.DetectEncoding(Encoding.GetEncoding("shift_jis").GetBytes("日本語のテキストです。ログ"));
        Assert.Equal(932, sjis.encoding.CodePage);
        // The Shift_JIS result is expected not to be marked as a fallback choice.
        Assert.False(sjis.isFallback);
    }

    [Fact]
    public void IconResizedLeavesTheIconHandedOutBefore()
    {
        // A 4×4 PNG is placed in Resources/Icons next to the main assembly, where IconManager.Get
        // looks the name up.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(typeof(IconManager).Assembly.Location)!, "Resources", "Icons")).FullName;
        using (var png = new Bitmap(4, 4)) png.Save(Path.Combine(dir, "test_icon.png"), System.Drawing.Imaging.ImageFormat.Png);
        var icon = IconManager.Get("test_icon")!;
        Assert.NotNull(IconManager.GetResized("test_icon", 8, 8));
        using var canvas = new Bitmap(8, 8);
        using var g = Graphics.FromImage(canvas);
        // Drawing the first icon after GetResized must not throw, so resizing must leave the
        // earlier bitmap usable.
        g.DrawImage(icon, 0, 0);
    }
}
