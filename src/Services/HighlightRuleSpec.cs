namespace LargeFileViewer.Services;

/// <summary>One highlight rule as the AI returns it (a JSON array of these).</summary>
public sealed class HighlightRuleSpec
{
    public string Pattern { get; set; } = string.Empty;
    public string Fg { get; set; } = string.Empty;
    public string Bg { get; set; } = string.Empty;
    public bool Regex { get; set; }
    public bool MatchCase { get; set; }
}
