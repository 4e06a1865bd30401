namespace LargeFileViewer.Controls;

/// <summary>The key handling of the text view.</summary>
public enum ViewerInputMode
{
    Normal,
    Vi,
    Less,
    Standard = Normal,
}
