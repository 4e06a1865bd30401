using System.Text;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Core.HexStructure;

/// <summary>What Analyze found: the name shown at the tree root and the top-level fields.</summary>
public sealed class HexStructureResult
{
    public HexStructureResult(string templateDisplayName, IReadOnlyList<HexStructureField> fields)
    {
        TemplateDisplayName = templateDisplayName;
        Fields = fields;
    }

    public string TemplateDisplayName { get; }
    public IReadOnlyList<HexStructureField> Fields { get; }
}

/// <summary>
/// Parses disk images (MBR, GPT) into field trees. Offsets are file offsets; sectors are 512 bytes,
/// as the navigator's "LBA n" numbering assumes.
/// </summary>
public static class HexStructureAnalyzer
{
    private const int SectorSize = 512;
    // A GPT entry table larger than this belongs to a damaged header; only the header is shown then.
    private const int MaxEntryTableBytes = 1 << 20;

    public static IEnumerable<HexStructureTemplate> AvailableTemplates { get; } =
        new[] { HexStructureTemplate.Auto, HexStructureTemplate.Mbr, HexStructureTemplate.Gpt };

    public static string GetTemplateDisplayName(HexStructureTemplate template)
        => Lang.T("HexStructure.Template." + template.Id);

    public static HexStructureResult Analyze(string path, HexStructureTemplate template)
    {
        // ReadWrite sharing lets a file still open for writing elsewhere be read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Sector 0 holds the MBR and sector 1 the GPT header. A short file gives a shorter array,
        // which the length checks below guard.
        byte[] head = Read(fs, 0, 2 * SectorSize);
        bool isMbr = head.Length >= SectorSize && head[510] == 0x55 && head[511] == 0xAA;
        bool isGpt = head.Length >= 2 * SectorSize && Encoding.ASCII.GetString(head, SectorSize, 8) == "EFI PART";

        // Auto prefers GPT, because a GPT disk also carries a (protective) MBR.
        if (template == HexStructureTemplate.Auto)
            template = isGpt ? HexStructureTemplate.Gpt : isMbr ? HexStructureTemplate.Mbr : template;

        // A template whose signature is absent gives null, shown as no match under the template's
        // name.
        List<HexStructureField>? fields =
            template == HexStructureTemplate.Gpt && isGpt ? ParseGpt(fs, head, isMbr) :
            template == HexStructureTemplate.Mbr && isMbr ? ParseMbr(head) : null;
        string name = GetTemplateDisplayName(template);
        return fields == null
            ? new HexStructureResult(Lang.T("HexStructure.NoMatch", name), Array.Empty<HexStructureField>())
            : new HexStructureResult(name, fields);
    }

    private static List<HexStructureField> ParseMbr(byte[] s)
    {
        // Four 16-byte entries at 0x1BE (446). Entry i starts at 0x1BE + 16*i, so entry 4 starts
        // at 0x1EE.
        var table = F("Partition Table", 0x1BE, 64);
        for (int i = 0; i < 4; i++)
        {
            int o = 0x1BE + i * 16;
            byte type = s[o + 4];
            // BitConverter reads in host byte order, which matches these little-endian fields on
            // little-endian machines.
            uint start = BitConverter.ToUInt32(s, o + 8), count = BitConverter.ToUInt32(s, o + 12);
            var entry = F($"Partition {i + 1}", o, 16, type == 0
                ? "Empty"
                : $"{MbrTypeName(type)}, LBA {start:N0}, {FormatSize(count * (double)SectorSize)}");
            entry.Children.Add(F("Status", o, 1, s[o] == 0x80 ? "0x80 (active)" : $"0x{s[o]:X2}"));
            entry.Children.Add(F("CHS Start", o + 1, 3, $"{s[o + 1]:X2} {s[o + 2]:X2} {s[o + 3]:X2}"));
            entry.Children.Add(F("Partition Type", o + 4, 1, $"0x{type:X2} ({MbrTypeName(type)})"));
            entry.Children.Add(F("CHS End", o + 5, 3, $"{s[o + 5]:X2} {s[o + 6]:X2} {s[o + 7]:X2}"));
            entry.Children.Add(F("Start LBA", o + 8, 4, $"{start:N0}"));
            entry.Children.Add(F("Sector Count", o + 12, 4, $"{count:N0} ({FormatSize(count * (double)SectorSize)})"));
            table.Children.Add(entry);
        }

        return new List<HexStructureField>
        {
            F("Boot Code", 0, 440),
            F("Disk Signature", 440, 4, $"0x{BitConverter.ToUInt32(s, 440):X8}"),
            table,
            F("Boot Signature", 510, 2, "0x55AA")
        };
    }

    private static List<HexStructureField> ParseGpt(FileStream fs, byte[] head, bool hasMbr)
    {
        const int h = SectorSize;
        string U64(int o) => $"{BitConverter.ToUInt64(head, o):N0}";
        uint headerSize = BitConverter.ToUInt32(head, h + 12);
        // Capped at one sector, so a large header size does not stretch the field past sector 1.
        var header = F("GPT Header", h, (int)Math.Min(headerSize, SectorSize));
        header.Children.AddRange(new[]
        {
            F("Signature", h, 8, "EFI PART"),
            F("Revision", h + 8, 4, $"{BitConverter.ToUInt16(head, h + 10)}.{BitConverter.ToUInt16(head, h + 8)}"),
            F("Header Size", h + 12, 4, $"{headerSize}"),
            F("Header CRC32", h + 16, 4, $"0x{BitConverter.ToUInt32(head, h + 16):X8}"),
            F("Current LBA", h + 24, 8, U64(h + 24)),
            F("Backup LBA", h + 32, 8, U64(h + 32)),
            F("First Usable LBA", h + 40, 8, U64(h + 40)),
            F("Last Usable LBA", h + 48, 8, U64(h + 48)),
            F("Disk GUID", h + 56, 16, GuidText(head, h + 56)),
            F("Partition Entries LBA", h + 72, 8, U64(h + 72)),
            F("Number of Entries", h + 80, 4, $"{BitConverter.ToUInt32(head, h + 80)}"),
            F("Entry Size", h + 84, 4, $"{BitConverter.ToUInt32(head, h + 84)}"),
            F("Entries CRC32", h + 88, 4, $"0x{BitConverter.ToUInt32(head, h + 88):X8}")
        });

        var fields = new List<HexStructureField>();
        if (hasMbr)
        {
            var mbr = F("Protective MBR", 0, SectorSize);
            mbr.Children.AddRange(ParseMbr(head));
            fields.Add(mbr);
        }
        fields.Add(header);

        // The entries LBA times 512 gives the file offset. Example: LBA 2 is offset 1024.
        long tableOffset = (long)BitConverter.ToUInt64(head, h + 72) * SectorSize;
        long count = BitConverter.ToUInt32(head, h + 80), size = BitConverter.ToUInt32(head, h + 84);
        // Entries smaller than 128 bytes cannot hold the fields read below, whose name ends at
        // byte 128. Example: 128 entries * 128 bytes = 16 KB, well under 1 MiB.
        if (size < 128 || count * size > MaxEntryTableBytes)
            return fields;

        // Near the end of the file Read returns fewer bytes. The loop bound then skips an
        // incomplete last entry.
        byte[] t = Read(fs, tableOffset, (int)(count * size));
        var table = F("Partition Entries", tableOffset, t.Length);
        for (int i = 0; i + size <= t.Length; i += (int)size)
        {
            // Entries with an all-zero type GUID are unused.
            if (new Guid(t[i..(i + 16)]) == Guid.Empty) continue;
            long o = tableOffset + i;
            long first = (long)BitConverter.ToUInt64(t, i + 32), last = (long)BitConverter.ToUInt64(t, i + 40);
            // 72 bytes are 36 UTF-16 characters, padded with NULs.
            string name = Encoding.Unicode.GetString(t, i + 56, 72).TrimEnd('\0');
            string type = GuidText(t, i);
            // The number is the slot index, so skipped unused slots leave gaps in the numbering.
            var entry = F($"Partition {i / size + 1}", o, (int)size,
                $"{name} ({GptTypeName(type)}), LBA {first:N0} - {last:N0}");
            entry.Children.Add(F("Partition Type GUID", o, 16, $"{type} ({GptTypeName(type)})"));
            entry.Children.Add(F("Unique GUID", o + 16, 16, GuidText(t, i + 16)));
            entry.Children.Add(F("First LBA", o + 32, 8, $"{first:N0}"));
            // First and last are inclusive. Example: LBA 2048..4095 is 2048 sectors = 1 MB.
            entry.Children.Add(F("Last LBA", o + 40, 8, $"{last:N0} ({FormatSize((last - first + 1) * (double)SectorSize)})"));
            entry.Children.Add(F("Attributes", o + 48, 8, $"0x{BitConverter.ToUInt64(t, i + 48):X16}"));
            entry.Children.Add(F("Name", o + 56, 72, name));
            table.Children.Add(entry);
        }
        fields.Add(table);
        return fields;
    }

    private static HexStructureField F(string name, long offset, int length, string value = "")
        => new() { Name = name, Offset = offset, Length = length, Value = value };

    private static byte[] Read(FileStream fs, long offset, int count)
    {
        // An offset past the end gives an empty array, which ParseGpt turns into an empty entry
        // table.
        if (offset >= fs.Length) return Array.Empty<byte>();
        var buf = new byte[(int)Math.Min(count, fs.Length - offset)];
        fs.Position = offset;
        int read = 0, n;
        // A stream read may return fewer bytes than asked, so it repeats until the buffer is full
        // or the stream ends.
        while (read < buf.Length && (n = fs.Read(buf, read, buf.Length - read)) > 0)
            read += n;
        return buf;
    }

    /// <summary>
    /// Upper case matches the keys in GptTypeName.
    /// </summary>
    private static string GuidText(byte[] b, int offset) => new Guid(b[offset..(offset + 16)]).ToString().ToUpperInvariant();

    private static string FormatSize(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int u = 0;
        // Example: 1536 gives "1.5 KB". Sizes stay in TB above that.
        for (; bytes >= 1024 && u < units.Length - 1; u++) bytes /= 1024;
        return $"{bytes:0.##} {units[u]}";
    }

    private static string MbrTypeName(byte type) => type switch
    {
        0x00 => "Empty",
        0x01 => "FAT12",
        0x04 or 0x06 or 0x0E => "FAT16",
        0x05 or 0x0F => "Extended",
        0x07 => "NTFS/exFAT",
        0x0B or 0x0C => "FAT32",
        0x82 => "Linux swap",
        0x83 => "Linux",
        0x8E => "Linux LVM",
        0xEE => "GPT protective",
        0xEF => "EFI System",
        _ => "Unknown"
    };

    private static string GptTypeName(string typeGuid) => typeGuid switch
    {
        "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" => "EFI System",
        "E3C9E316-0B5C-4DB8-817D-F92DF00215AE" => "Microsoft reserved",
        "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" => "Basic data",
        "0FC63DAF-8483-4772-8E79-3D69D8477DE4" => "Linux filesystem",
        "0657FD6D-A4AB-43C4-84E5-0933C84B4F4F" => "Linux swap",
        "21686148-6449-6E6F-744E-656564454649" => "BIOS boot",
        _ => "Unknown"
    };
}
