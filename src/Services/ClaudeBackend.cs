using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using LargeFileViewer.Models;

namespace LargeFileViewer.Services;

/// <summary>
/// The Anthropic Messages API under the configured base URL (e.g. "https://api.anthropic.com").
/// </summary>
public sealed class ClaudeBackend : IAiBackend
{
    private const string ApiVersion = "2023-06-01";
    private const int MaxTokens = 4096;

    // AiRequestHelper cancels each attempt after TimeoutSec, so the client itself never times out.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly AiProviderConfig _cfg;

    public ClaudeBackend(AiProviderConfig cfg) => _cfg = cfg;

    public string ProviderName => "Claude";
    public string ModelName => _cfg.Model;

    private string BaseUrl => _cfg.Url.Trim().TrimEnd('/');

    public Task<string> CompleteAsync(string systemPrompt, string userMessage, CancellationToken ct)
        => CompleteWithHistoryAsync(systemPrompt, Array.Empty<ChatMessage>(), userMessage, ct);

    public async Task<string> CompleteWithHistoryAsync(string systemPrompt, IReadOnlyList<ChatMessage> history,
        string userMessage, CancellationToken ct)
    {
        var body = await PostAsync(systemPrompt, history, userMessage, false, AiRequestHelper.SendWithRetryAsync, ct);
        using var doc = JsonDocument.Parse(body);
        var sb = new StringBuilder();
        foreach (var block in doc.RootElement.GetProperty("content").EnumerateArray())
            if (block.TryGetProperty("text", out var text))
                sb.Append(text.GetString());
        return sb.ToString();
    }

    /// <summary>
    /// AiRequestHelper hands back the body line by line as it arrives, so each content_block_delta
    /// yields its text as soon as it is read.
    /// </summary>
    public async IAsyncEnumerable<string> StreamWithHistoryAsync(string systemPrompt, IReadOnlyList<ChatMessage> history,
        string userMessage, [EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var line in PostAsync(systemPrompt, history, userMessage, true, AiRequestHelper.StreamLinesWithRetryAsync, ct))
        {
            var l = line.Trim();
            if (!l.StartsWith("data:", StringComparison.Ordinal)) continue;
            using var doc = JsonDocument.Parse(l.Substring(5).Trim());
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            // An error event mid-stream (e.g. overloaded) ends the answer with the server's text.
            if (type == "error")
                throw new InvalidOperationException($"{ProviderName}: {root.GetProperty("error").GetProperty("message").GetString()}");
            if (type == "content_block_delta" && root.GetProperty("delta").TryGetProperty("text", out var text))
                yield return text.GetString() ?? "";
        }
    }

    /// <summary>The model list call; errors come back as exceptions with AiRequestHelper's text.</summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        var url = BaseUrl + "/v1/models";
        var key = _cfg.ApiKey;
        await AiRequestHelper.SendWithRetryAsync(Http, () => WithHeaders(new HttpRequestMessage(HttpMethod.Get, url), key),
            ProviderName, url, _cfg.TimeoutSec, ct);
        return true;
    }

    // send is AiRequestHelper's SendWithRetryAsync, or StreamLinesWithRetryAsync for a streamed answer.
    private T PostAsync<T>(string systemPrompt, IReadOnlyList<ChatMessage> history, string userMessage,
        bool stream, Func<HttpClient, Func<HttpRequestMessage>, string, string, int, CancellationToken, T> send,
        CancellationToken ct)
    {
        var messages = history.Select(m => new { role = m.Role, content = m.Content }).ToList();
        messages.Add(new { role = "user", content = userMessage });
        var json = JsonSerializer.Serialize(new
        {
            model = _cfg.Model, max_tokens = MaxTokens, system = systemPrompt, messages, stream
        });

        var url = BaseUrl + "/v1/messages";
        var key = _cfg.ApiKey;
        return send(Http,
            () => WithHeaders(new HttpRequestMessage(HttpMethod.Post, url)
                { Content = new StringContent(json, Encoding.UTF8, "application/json") }, key),
            ProviderName, url, _cfg.TimeoutSec, ct);
    }

    private static HttpRequestMessage WithHeaders(HttpRequestMessage req, string key)
    {
        req.Headers.Add("x-api-key", key);
        req.Headers.Add("anthropic-version", ApiVersion);
        return req;
    }
}
