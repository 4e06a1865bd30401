// Stand-in for System.Formats.Tar, which has no .NET Framework 4.8 package. Only the members that
// MainForm.PrintAndArchives.cs calls; the reading itself is handed on to SharpZipLib's tar reader.
using ICSharpCode.SharpZipLib.Tar;

namespace System.Formats.Tar;

public enum TarEntryType
{
    V7RegularFile,
    RegularFile,
    Directory,
    /// <summary>
    /// Unlike System.Formats.Tar, whose TarEntryType uses tar flag bytes as values and has no
    /// Other, this stub numbers from 0 and files other types here.
    /// </summary>
    Other,
}

public sealed class TarEntry
{
    internal TarEntry(string name, TarEntryType entryType, Stream? dataStream)
    {
        Name = name;
        EntryType = entryType;
        DataStream = dataStream;
    }

    public string Name { get; }
    public TarEntryType EntryType { get; }
    public Stream? DataStream { get; }
}

public sealed class TarReader : IDisposable
{
    private readonly TarInputStream _input;

    public TarReader(Stream archiveStream, bool leaveOpen = false)
    {
        _input = new TarInputStream(archiveStream, Text.Encoding.UTF8) { IsStreamOwner = !leaveOpen };
    }

    public TarEntry? GetNextEntry()
    {
        var entry = _input.GetNextEntry();
        if (entry == null) return null;
        TarEntryType type = entry.TarHeader.TypeFlag switch
        {
            TarHeader.LF_OLDNORM => TarEntryType.V7RegularFile,
            TarHeader.LF_NORMAL => TarEntryType.RegularFile,
            TarHeader.LF_DIR => TarEntryType.Directory,
            _ => TarEntryType.Other,
        };
        Stream? data = null;
        if (type is TarEntryType.RegularFile or TarEntryType.V7RegularFile)
        {
            var buffer = new MemoryStream();
            _input.CopyEntryContents(buffer);
            buffer.Position = 0;
            data = buffer;
        }
        return new TarEntry(entry.Name, type, data);
    }

    public void Dispose() => _input.Dispose();
}
