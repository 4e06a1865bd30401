/*
 * Supplies the provider presets, each with a name, endpoint URL, default model and model list.
 * Load tries a JSON file in the user data folder, then one beside the executable, and takes the
 * first that yields a non-empty list; if neither does, it uses a built-in list. The result is
 * cached in a static field, so files are read once until Invalidate clears the cache.
 */
using System.Text.Json;
using LargeFileViewer.Models;

namespace LargeFileViewer.Utils;

public static class AiProviderPresetLoader
{
    /// <summary>
    /// Null until the first Load; after that it holds whatever list Load returned, from a file or
    /// built in.
    /// </summary>
    private static IReadOnlyList<AiProviderPreset>? _cache;

    public static IReadOnlyList<AiProviderPreset> Load()
    {
        if (_cache != null) return _cache;

        var userFile = Path.Combine(AppPaths.DataRoot, "ai_providers.json");
        var exeFile = Path.Combine(AppContext.BaseDirectory, "ai_providers.json");

        // The user file comes first, so it overrides the copy shipped beside the executable.
        foreach (var path in new[] { userFile, exeFile })
        {
            if (!File.Exists(path)) continue;
            try
            {
                var json = File.ReadAllText(path);
                // Property names match regardless of case, so a key written "url" or "Url" binds
                // to Url.
                var list = JsonSerializer.Deserialize<List<AiProviderPreset>>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A file holding null or an empty array is skipped like a missing one, and the
                // next path is tried.
                if (list != null && list.Count > 0)
                {
                    _cache = list;
                    return _cache;
                }
            }
            catch { }
        }

        // Reached when no file produced presets; the built-in list is cached as well, so a file
        // added later is ignored until Invalidate is called.
        _cache = Fallback;
        return _cache;
    }

    /// <summary>
    /// Clears the cache so the next Load reads the files again.
    /// </summary>
    public static void Invalidate() => _cache = null;

    /// <summary>
    /// Built-in presets used when no file supplies any; in each entry the DefaultModel also appears
    /// in its Models list.
    /// </summary>
    private static readonly IReadOnlyList<AiProviderPreset> Fallback =
    [
        new AiProviderPreset { Name = "Ollama",       Url = "http://localhost:11434/v1", DefaultModel = "deepseek-coder:6.7b", Models = ["deepseek-coder:6.7b","deepseek-r1:7b","qwen2.5-coder:7b","llama3.2:3b","mistral:7b","gemma3:4b"] },
        new AiProviderPreset { Name = "LM Studio",    Url = "http://localhost:1234/v1",  DefaultModel = "local-model",          Models = ["local-model"] },
        new AiProviderPreset { Name = "OpenAI",       Url = "https://api.openai.com/v1", DefaultModel = "gpt-4o-mini",          Models = ["gpt-4o-mini","gpt-4o","gpt-4-turbo","gpt-3.5-turbo","o1-mini","o3-mini"] },
        new AiProviderPreset { Name = "Claude",       Url = "https://api.anthropic.com",  DefaultModel = "claude-haiku-4-5-20251001", Models = ["claude-haiku-4-5-20251001","claude-sonnet-4-6","claude-opus-4-7"] },
        new AiProviderPreset { Name = "Gemini",       Url = "https://generativelanguage.googleapis.com/v1beta/openai", DefaultModel = "gemini-2.0-flash", Models = ["gemini-2.0-flash","gemini-2.0-flash-lite","gemini-1.5-flash","gemini-1.5-pro","gemini-2.5-pro-preview-05-06"] },
        new AiProviderPreset { Name = "Groq",         Url = "https://api.groq.com/openai/v1",                     DefaultModel = "llama-3.3-70b-versatile",        Models = ["llama-3.3-70b-versatile","llama-3.1-8b-instant","mixtral-8x7b-32768","gemma2-9b-it"] },
        new AiProviderPreset { Name = "Mistral",      Url = "https://api.mistral.ai/v1",                          DefaultModel = "mistral-small-latest",           Models = ["mistral-small-latest","mistral-medium-latest","mistral-large-latest","codestral-latest","open-mistral-nemo"] },
        new AiProviderPreset { Name = "xAI",          Url = "https://api.x.ai/v1",                                DefaultModel = "grok-3-mini",                    Models = ["grok-3-mini","grok-3","grok-3-fast","grok-2"] },
        new AiProviderPreset { Name = "Together AI",  Url = "https://api.together.xyz/v1",                        DefaultModel = "meta-llama/Llama-3.3-70B-Instruct-Turbo", Models = ["meta-llama/Llama-3.3-70B-Instruct-Turbo","mistralai/Mixtral-8x7B-Instruct-v0.1","Qwen/Qwen2.5-72B-Instruct-Turbo","deepseek-ai/DeepSeek-R1"] },
        new AiProviderPreset { Name = "DeepSeek",     Url = "https://api.deepseek.com/v1",                        DefaultModel = "deepseek-chat",                  Models = ["deepseek-chat","deepseek-reasoner","deepseek-coder"] },
        new AiProviderPreset { Name = "Kimi",         Url = "https://api.moonshot.cn/v1",                         DefaultModel = "moonshot-v1-8k",                 Models = ["moonshot-v1-8k","moonshot-v1-32k","moonshot-v1-128k"] },
        new AiProviderPreset { Name = "OpenRouter",   Url = "https://openrouter.ai/api/v1",                       DefaultModel = "openai/gpt-4o-mini",             Models = ["openai/gpt-4o-mini","openai/gpt-4o","anthropic/claude-3.5-sonnet","google/gemini-flash-1.5","meta-llama/llama-3.1-8b-instruct:free","deepseek/deepseek-r1:free"] },
    ];
}
