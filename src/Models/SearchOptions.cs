/*
 * Search toggle flags; only WrapAround starts enabled, the others default to false.
 */
namespace LargeFileViewer.Models;

public sealed class SearchOptions
{
    public bool MatchCase { get; set; }
    public bool WholeWord { get; set; }
    public bool IsRegex { get; set; }
    public bool NormalizeWidth { get; set; }
    public bool WrapAround { get; set; } = true;
}
