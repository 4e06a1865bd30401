using System.Security.Cryptography;
using LargeFileViewer.Controls;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>MD5, SHA-1 and SHA-256 of a byte range of the hex view (edits included).</summary>
public sealed class HexHashDialog : HexListDialog
{
    public HexHashDialog(HexView view, long start, long length)
        : base(Lang.T("Dialog.HexHash.Title"), (Lang.T("Dialog.HexHash.ColAlgorithm"), 90), (Lang.T("Dialog.HexHash.ColValue"), 480))
    {
        Summary.Text = Lang.T("Dialog.HexHash.Range", $"0x{start:X}", $"0x{start + length - 1:X}", length.ToString("N0"));
        using HashAlgorithm md5 = MD5.Create(), sha1 = SHA1.Create(), sha256 = SHA256.Create();
        var algorithms = new[] { ("MD5", md5), ("SHA-1", sha1), ("SHA-256", sha256) };
        var buf = new byte[1 << 16];
        for (long pos = start, end = start + length; pos < end;)
        {
            int n = view.ReadBytesAt(pos, buf, (int)Math.Min(buf.Length, end - pos));
            if (n <= 0) break;
            foreach (var (_, a) in algorithms) a.TransformBlock(buf, 0, n, null, 0);
            pos += n;
        }
        foreach (var (name, a) in algorithms)
        {
            a.TransformFinalBlock(buf, 0, 0);
            AddRow(name, Convert.ToHexString(a.Hash!).ToLowerInvariant());
        }
    }
}
