namespace LargeFileViewer.Core.HexStructure;

public class HexStructureField
{
}
