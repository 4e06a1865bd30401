namespace LargeFileViewer.Models;

/// <summary>What opening a .gz/.tgz/.zip file does. The order is the settings combo's order.</summary>
public enum CompressedFileAction
{
    Ask,
    OpenEntry,
    OpenAsBinary,
    AskEveryTime = Ask,
    Decompress = OpenEntry,
}
