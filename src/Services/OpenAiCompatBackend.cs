using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using LargeFileViewer.Models;

namespace LargeFileViewer.Services;

/// <summary>
/// The OpenAI chat completions API, which every provider but Claude speaks (Ollama, LM Studio,
/// OpenAI, Gemini, Groq, ...). The configured Url already ends in the API root (e.g. ".../v1").
/// </summary>
public sealed class OpenAiCompatBackend : IAiBackend
{
    // AiRequestHelper cancels each attempt after TimeoutSec, so the client itself never times out.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly AiProviderConfig _cfg;

    public OpenAiCompatBackend(string providerName, AiProviderConfig cfg)
    {
        ProviderName = providerName;
        _cfg = cfg;
    }

    public string ProviderName { get; }
    public string ModelName => _cfg.Model;

    private string BaseUrl => _cfg.Url.Trim().TrimEnd('/');

    public Task<string> CompleteAsync(string systemPrompt, string userMessage, CancellationToken ct)
        => CompleteWithHistoryAsync(systemPrompt, Array.Empty<ChatMessage>(), userMessage, ct);

    public async Task<string> CompleteWithHistoryAsync(string systemPrompt, IReadOnlyList<ChatMessage> history,
        string userMessage, CancellationToken ct)
    {
        var body = await PostAsync(systemPrompt, history, userMessage, false, AiRequestHelper.SendWithRetryAsync, ct);
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message")
            .GetProperty("content").GetString() ?? "";
    }

    /// <summary>
    /// AiRequestHelper hands back the body line by line as it arrives, so each "data:" event yields
    /// its delta text as soon as it is read.
    /// </summary>
    public async IAsyncEnumerable<string> StreamWithHistoryAsync(string systemPrompt, IReadOnlyList<ChatMessage> history,
        string userMessage, [EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var line in PostAsync(systemPrompt, history, userMessage, true, AiRequestHelper.StreamLinesWithRetryAsync, ct))
        {
            var l = line.Trim();
            if (!l.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = l.Substring(5).Trim();
            if (data == "[DONE]") yield break;
            using var doc = JsonDocument.Parse(data);
            if (doc.RootElement.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0 &&
                choices[0].TryGetProperty("delta", out var delta) &&
                delta.TryGetProperty("content", out var content) &&
                content.ValueKind == JsonValueKind.String)
                yield return content.GetString()!;
        }
    }

    /// <summary>The model list call; errors come back as exceptions with AiRequestHelper's text.</summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        var url = BaseUrl + "/models";
        var key = _cfg.ApiKey;
        await AiRequestHelper.SendWithRetryAsync(Http, () => Authorize(new HttpRequestMessage(HttpMethod.Get, url), key),
            ProviderName, url, _cfg.TimeoutSec, ct);
        return true;
    }

    // send is AiRequestHelper's SendWithRetryAsync, or StreamLinesWithRetryAsync for a streamed answer.
    private T PostAsync<T>(string systemPrompt, IReadOnlyList<ChatMessage> history, string userMessage,
        bool stream, Func<HttpClient, Func<HttpRequestMessage>, string, string, int, CancellationToken, T> send,
        CancellationToken ct)
    {
        var messages = new List<object> { new { role = "system", content = systemPrompt } };
        foreach (var m in history) messages.Add(new { role = m.Role, content = m.Content });
        messages.Add(new { role = "user", content = userMessage });
        var json = JsonSerializer.Serialize(new { model = _cfg.Model, messages, stream });

        var url = BaseUrl + "/chat/completions";
        var key = _cfg.ApiKey;
        return send(Http,
            () => Authorize(new HttpRequestMessage(HttpMethod.Post, url)
                { Content = new StringContent(json, Encoding.UTF8, "application/json") }, key),
            ProviderName, url, _cfg.TimeoutSec, ct);
    }

    // Local servers (Ollama, LM Studio) need no key, so the header is only sent when one is set.
    private static HttpRequestMessage Authorize(HttpRequestMessage req, string key)
    {
        if (!string.IsNullOrEmpty(key))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return req;
    }
}
