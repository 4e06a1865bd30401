/*
 * Holds the options for one print job: line numbers, header and footer on, 100-unit margins on
 * each side, and all pages by default. ParsePageRange turns the typed PageRange text into the
 * PageRangeFrom and PageRangeTo bounds.
 */
using System.Diagnostics.CodeAnalysis;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Print settings used by <see cref="PrintManager"/>.
/// </summary>
[ExcludeFromCodeCoverage] // Requires Windows UI interaction
public sealed class PrintSettings
{
    public bool SelectionOnly { get; set; }
    public bool ShowLineNumbers { get; set; } = true;
    public bool ShowHeader { get; set; } = true;
    public bool ShowFooter { get; set; } = true;
    public LongLineHandling LongLineMode { get; set; }
    public Font PrintFont { get; set; } = new Font("BIZ UDゴシック", 9f, FontStyle.Regular, GraphicsUnit.Point);
    public string PageRange { get; set; } = "";
    public int PageRangeFrom { get; set; } = 1;
    /// <summary>
    /// int.MaxValue stands for no upper bound.
    /// </summary>
    public int PageRangeTo { get; set; } = int.MaxValue;
    public long SelectionStartLine { get; set; } = -1;
    public long SelectionEndLine { get; set; } = -1;
    public int MarginTop { get; set; } = 100;
    public int MarginBottom { get; set; } = 100;
    public int MarginLeft { get; set; } = 100;
    public int MarginRight { get; set; } = 100;

   
    /// <summary>
    /// Blank means all pages. 'N-M' with optional spaces sets both ends, raising From to at least 1
    /// and To to at least From, so '5-2' gives 5 to 5. A lone number gives one page, with '-3'
    /// raised to page 1. Any other text falls back to all pages.
    /// </summary>
    public void ParsePageRange()
    {
        var trimmed = PageRange.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            PageRangeFrom = 1;
            PageRangeTo = int.MaxValue;
            return;
        }

        // Range format: "N-M" or "N - M"
        var rangeParts = trimmed.Split('-');
        if (rangeParts.Length == 2
            && int.TryParse(rangeParts[0].Trim(), out _)
            && int.TryParse(rangeParts[1].Trim(), out _))
        {
            PageRangeFrom = Math.Max(1, int.Parse(rangeParts[0].Trim()));
            PageRangeTo = Math.Max(PageRangeFrom, int.Parse(rangeParts[1].Trim()));
            return;
        }

        // Single page: "N"
        if (int.TryParse(trimmed, out int page))
        {
            PageRangeFrom = PageRangeTo = Math.Max(1, page);
            return;
        }

        PageRangeFrom = 1;
        PageRangeTo = int.MaxValue;
    }
}
