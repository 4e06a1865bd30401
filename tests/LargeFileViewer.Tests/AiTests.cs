/*
 * Tests the AI service against a local Python provider script started as a child process. The
 * xUnit class fixture starts one process for the whole class, and the tests build services pointed
 * at its URL. Tests that need different provider behaviour start their own process with extra
 * command-line options and dispose it at the end. The tests cover plain answers, streaming, HTTP
 * error messages, retry after rate limiting, and refusal of disabled or unknown providers in the
 * settings-based factory.
 */
using System.Diagnostics;
using LargeFileViewer.Models;
using LargeFileViewer.Services;

namespace LargeFileViewer.Tests;

/// <summary>The stand-in provider (stubs/ai-provider) on a free loopback port.</summary>
public sealed class AiStandIn : IDisposable
{
    private readonly Process _proc;
    public string Url { get; }

    public AiStandIn() : this("--key test-key") { }

    internal AiStandIn(string options)
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "ai-provider"))) dir = Path.GetDirectoryName(dir)!;
        var script = Path.Combine(dir, "stubs", "ai-provider", "ai_provider.py");
        // Port 0 is passed to the script, and the first line it prints is expected to start with
        // "listening on ", followed by the URL the tests call.
        _proc = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" 0 --quiet {options}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        Url = _proc.StandardOutput.ReadLine()!.Substring("listening on ".Length);
    }

    /// <summary>
    /// The Claude backend gets the bare URL, and every other provider gets it with "/v1" appended.
    /// </summary>
    public AiService Service(string provider, string key = "test-key", string model = "echo")
        => new(AiBackendFactory.Create(provider, new AiProviderConfig
            { Url = provider == "Claude" ? Url : Url + "/v1", ApiKey = key, Model = model, TimeoutSec = 10 }));

    public void Dispose() { _proc.Kill(); _proc.Dispose(); }
}

/// <summary>
/// As an IClassFixture, one AiStandIn process is shared by every test in this class and is killed
/// after the last one.
/// </summary>
public class AiTests(AiStandIn stub) : IClassFixture<AiStandIn>
{
    [Theory]
    [InlineData("Ollama")]
    [InlineData("Claude")]
    public async Task Ask_AnswerHoldsQuestion_AndConnectionTestPasses(string provider)
    {
        var ai = stub.Service(provider);
        Assert.True(await ai.IsAvailableAsync());
        Assert.Contains("Why did line 42 fail?", await ai.AskAsync("Why did line 42 fail?"));
    }

    [Theory]
    [InlineData("Ollama")]
    [InlineData("Claude")]
    public async Task AskStreaming_ChunksJoinToFullAnswer(string provider)
    {
        var ai = stub.Service(provider);
        var history = new List<ChatMessage> { new("user", "first"), new("assistant", "reply") };
        var chunks = new List<string>();
        await foreach (var c in ai.AskStreamingAsync(history, "what next in this log?")) chunks.Add(c);
        // More than three chunks shows that the answer really arrived in pieces, and the joined
        // chunks must equal the non-streaming answer to the same history and question.
        Assert.True(chunks.Count > 3);
        Assert.Equal(await ai.AskWithHistoryAsync(history, "what next in this log?"), string.Concat(chunks));
    }

    [Theory]
    [InlineData("Ollama")]
    [InlineData("Claude")]
    public async Task AskStreaming_FirstChunkArrivesWhileLastIsHeldBack(string provider)
    {
        // One event a second: the last chunk comes after more than ten seconds, the first within three.
        using var slow = new AiStandIn("--key test-key --delay 1");
        var chunks = slow.Service(provider).AskStreamingAsync([], "slow answer?").GetAsyncEnumerator();
        var first = chunks.MoveNextAsync().AsTask();
        // The first chunk has to win the race against a six-second delay, well before the whole
        // answer could have arrived.
        Assert.Same(first, await Task.WhenAny(first, Task.Delay(6000)));
        Assert.True(first.Result);
        await chunks.DisposeAsync();
    }

    [Fact]
    public async Task HttpErrors_401Text_And400DetailFromBody()
    {
        var e401 = await Assert.ThrowsAsync<InvalidOperationException>(() => stub.Service("OpenAI", key: "wrong").AskAsync("q"));
        // The 401 test uses a wrong key and expects the service's fixed message for a rejected API
        // key; the 400 test uses an empty model and expects the reason text taken from the
        // response body.
        Assert.Contains("APIキーが無効", e401.Message);
        var e400 = await Assert.ThrowsAsync<InvalidOperationException>(() => stub.Service("Claude", model: "").AskAsync("q"));
        Assert.Contains("model: field required", e400.Message);
    }

    [Fact]
    public async Task RateLimited429_IsRetried()
    {
        using var busy = new AiStandIn("--fail-first 2");
        // With --fail-first 2, the answer still has to come through, so the service must retry at
        // least twice; the Groq service here is given an empty key.
        Assert.Contains("again?", await busy.Service("Groq", key: "").AskAsync("again?"));
    }

    [Fact]
    public void CreateFromSettings_RefusesDisabledAndUnknownProvider()
    {
        // The selected provider has a config entry, so the first throw can only come from
        // AiEnabled being false; the second message must name the missing provider.
        var s = new AppSettings { AiEnabled = false, AiSelectedProvider = "Ollama" };
        s.AiProviders["Ollama"] = new AiProviderConfig();
        Assert.Throws<InvalidOperationException>(() => AiBackendFactory.CreateFromSettings(s));
        s.AiEnabled = true;
        s.AiSelectedProvider = "Missing";
        Assert.Contains("Missing", Assert.Throws<InvalidOperationException>(() => AiBackendFactory.CreateFromSettings(s)).Message);
    }
}
