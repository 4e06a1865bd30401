namespace LargeFileViewer.Models;

/// <summary>vi key style. The order is the settings combo's order.</summary>
public enum ViBindingStyle
{
    Vim,
    Less,
}
