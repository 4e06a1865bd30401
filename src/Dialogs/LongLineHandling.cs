namespace LargeFileViewer.Dialogs;

/// <summary>How printing treats a line wider than the page.</summary>
public enum LongLineHandling
{
    Wrap,
    Clip,
    Ellipsis,
}
