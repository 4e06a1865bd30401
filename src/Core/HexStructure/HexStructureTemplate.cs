namespace LargeFileViewer.Core.HexStructure;

public class HexStructureTemplate
{
}
