/*
 * Declares what each provider backend offers: a one-shot completion, one that carries prior chat
 * turns, a streamed variant that yields text pieces as they arrive, a reachability check, and
 * names for display.
 */
namespace LargeFileViewer.Services;

/// <summary>One AI provider's chat API.</summary>
public interface IAiBackend
{
    string ProviderName { get; }
    string ModelName { get; }

    Task<string> CompleteAsync(string systemPrompt, string userMessage, CancellationToken ct);

    Task<string> CompleteWithHistoryAsync(string systemPrompt, IReadOnlyList<ChatMessage> history, string userMessage, CancellationToken ct);

    IAsyncEnumerable<string> StreamWithHistoryAsync(string systemPrompt, IReadOnlyList<ChatMessage> history, string userMessage, CancellationToken ct);

    Task<bool> IsAvailableAsync(CancellationToken ct = default);
}
