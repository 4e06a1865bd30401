namespace LargeFileViewer.Core;

public class SearchEngine
{
}
