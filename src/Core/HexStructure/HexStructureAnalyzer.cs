namespace LargeFileViewer.Core.HexStructure;

public static class HexStructureAnalyzer
{
}
