using LargeFileViewer.Controls;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>How often each byte value occurs in a range of the hex view, most frequent first.</summary>
public sealed class HexByteAnalysisDialog : HexListDialog
{
    public HexByteAnalysisDialog(HexView view, long start, long length)
        : base(Lang.T("Dialog.HexByteAnalysis.Title"),
            (Lang.T("Dialog.HexByteAnalysis.ColByte"), 60), (Lang.T("Dialog.HexByteAnalysis.ColDec"), 50),
            (Lang.T("Dialog.HexByteAnalysis.ColChar"), 50), (Lang.T("Dialog.HexByteAnalysis.ColCount"), 110),
            (Lang.T("Dialog.HexByteAnalysis.ColPercent"), 80))
    {
        var counts = new long[256];
        long total = 0;
        var buf = new byte[1 << 16];
        for (long pos = start, end = start + length; pos < end;)
        {
            int n = view.ReadBytesAt(pos, buf, (int)Math.Min(buf.Length, end - pos));
            if (n <= 0) break;
            for (int i = 0; i < n; i++) counts[buf[i]]++;
            total += n;
            pos += n;
        }

        var used = Enumerable.Range(0, 256).Where(b => counts[b] > 0).OrderByDescending(b => counts[b]).ToList();
        Summary.Text = Lang.T("Dialog.HexByteAnalysis.Summary", total.ToString("N0"), used.Count);
        foreach (int b in used)
            AddRow($"0x{b:X2}", $"{b}", b is >= 0x20 and < 0x7F ? ((char)b).ToString() : "",
                counts[b].ToString("N0"), $"{counts[b] * 100.0 / total:0.00}%");
    }
}
