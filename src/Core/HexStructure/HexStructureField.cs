namespace LargeFileViewer.Core.HexStructure;

/// <summary>One parsed field of a binary structure; Offset/Length give its bytes in the file.</summary>
public class HexStructureField
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Value { get; init; } = "";
    public long Offset { get; init; }
    public int Length { get; init; }
    public List<HexStructureField> Children { get; } = new();
}
