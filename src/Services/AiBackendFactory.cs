/*
 * Builds the AI backend for a provider name: "Claude" gets a ClaudeBackend and any other name an
 * OpenAiCompatBackend. CreateFromSettings first checks that AI is enabled and that the selected
 * provider has a config.
 */
using LargeFileViewer.Models;

namespace LargeFileViewer.Services;

public static class AiBackendFactory
{
    public static IAiBackend Create(string providerName, AiProviderConfig cfg)
    {
        // The match is exact and case-sensitive, so "claude" goes to the OpenAI-compatible
        // backend.
        if (providerName == "Claude")
            return new ClaudeBackend(cfg);
        return new OpenAiCompatBackend(providerName, cfg);
    }

    /// <summary>AppSettings から現在選択中のプロバイダーでバックエンドを生成する。</summary>
    public static IAiBackend CreateFromSettings(AppSettings settings)
    {
        if (!settings.AiEnabled)
            throw new InvalidOperationException("AI 機能が無効です。設定で有効にしてください。");

        var name = settings.AiSelectedProvider;
        if (!settings.AiProviders.TryGetValue(name, out var cfg))
            throw new InvalidOperationException($"プロバイダー '{name}' の設定が見つかりません。");

        return Create(name, cfg);
    }
}
