namespace LargeFileViewer.Models;

/// <summary>A known AI provider: its endpoint and models (ai_providers.json).</summary>
public sealed class AiProviderPreset
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string DefaultModel { get; set; } = string.Empty;
    public List<string> Models { get; set; } = [];
}
