namespace LargeFileViewer.Core.HexStructure;

/// <summary>A built-in structure layout; Auto picks one by the file's signature.</summary>
public class HexStructureTemplate
{
    public static readonly HexStructureTemplate Auto = new("Auto");
    public static readonly HexStructureTemplate Mbr = new("Mbr");
    public static readonly HexStructureTemplate Gpt = new("Gpt");

    private HexStructureTemplate(string id) => Id = id;

    /// <summary>Key part of the display name ("HexStructure.Template." + Id).</summary>
    public string Id { get; }
}
