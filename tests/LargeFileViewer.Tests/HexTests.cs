/*
 * Tests the hex editing stack on temporary binary files: the edit session, searching, the
 * structure analyzer, and the WinForms hex controls and dialogs. Session tests check reads, undo
 * and saves byte by byte. Analyzer tests build MBR and GPT disk images by hand at fixed offsets.
 * Control tests create the controls without a form, put a HexView into edit mode over a
 * HexEditSession, then drive it directly or by reflection and read the bytes back.
 */
using System.Reflection;
using System.Text;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Core.HexStructure;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

public class HexTests
{
    /// <summary>
    /// Each call writes to a new GUID-named file in the temp folder; no test deletes these files.
    /// </summary>
    private static string TempFile(byte[] data)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
        File.WriteAllBytes(path, data);
        return path;
    }

    private static byte[] Read(HexEditSession s)
    {
        var buf = new byte[s.Length];
        s.ReadBytes(0, buf, 0, buf.Length);
        return buf;
    }

    [Fact]
    public void EditSessionOverwritesInsertsDeletesAndUndoes()
    {
        // Byte trace: overwrite gives AA 1 2 3 4; inserting BB at 2 gives AA 1 BB 2 3 4; deleting
        // index 4 removes the 3, giving AA 1 BB 2 4.
        using var s = new HexEditSession(TempFile(new byte[] { 0, 1, 2, 3, 4 }));
        s.OverwriteByte(0, 0xAA);
        s.InsertByte(2, 0xBB);
        s.DeleteByte(4);
        Assert.Equal(new byte[] { 0xAA, 1, 0xBB, 2, 4 }, Read(s));
        s.Undo();
        Assert.Equal(new byte[] { 0xAA, 1, 0xBB, 2, 3, 4 }, Read(s));
        // Two more undos revert the insert and the overwrite, and CanUndo then being false shows
        // that exactly these three edits were recorded.
        s.Undo();
        s.Undo();
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, Read(s));
        Assert.False(s.CanUndo);
    }

    [Fact]
    public async Task SaveWritesFileAndBackupAndSaveAsLeavesOriginal()
    {
        var path = TempFile(new byte[] { 1, 2, 3 });
        var copy = path + ".copy";
        using (var s = new HexEditSession(path))
        {
            s.InsertBytes(3, new byte[] { 9, 9 });
            // SaveAs writes the edited bytes to the copy and leaves the source file unchanged; the
            // later Save writes the source and keeps its old bytes in path + ".bak".
            await s.SaveAsAsync(copy);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            Assert.Equal(new byte[] { 1, 2, 3, 9, 9 }, File.ReadAllBytes(copy));

            await s.SaveAsync(createBackup: true);
        }
        Assert.Equal(new byte[] { 1, 2, 3, 9, 9 }, File.ReadAllBytes(path));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path + ".bak"));

        // After a save the session reads the saved file, and saves again.
        using (var s = new HexEditSession(path))
        {
            s.InsertByte(0, 7);
            await s.SaveAsync(createBackup: false);
            // After a save the session still reads the saved content, and a second edit and save
            // on the same session apply on top of it: deleting index 1 removes the 1.
            Assert.Equal(new byte[] { 7, 1, 2, 3, 9, 9 }, Read(s));
            s.DeleteByte(1);
            await s.SaveAsync(createBackup: false);
        }
        Assert.Equal(new byte[] { 7, 2, 3, 9, 9 }, File.ReadAllBytes(path));
    }

    [Fact]
    public void SearchFindsHexMaskedAndTextForwardAndBackward()
    {
        var path = TempFile(Encoding.ASCII.GetBytes("xxABxxACyy"));
        var engine = new HexSearchEngine();
        // In "xxABxxACyy", 'A' (0x41) is at 2 and 6; "4? 43" matches any 0x4X byte followed by
        // 'C', which first occurs at 6.
        Assert.Equal(2, engine.FindHex(path, 0, "41 42"));
        Assert.Equal(6, engine.FindHexMasked(path, 3, "4? 43"));
        Assert.Equal(6, engine.FindText(path, 3, "AC", Encoding.ASCII));
        // Wraps to the start when nothing follows.
        Assert.Equal(2, engine.FindHex(path, 7, "4142"));
        Assert.Null(engine.FindHex(path, 7, "4142", wrapAround: false));

        // Backward search runs on the edit buffer.
        using var s = new HexEditSession(path);
        // "4? 4?" matches both "AB" at 2 and "AC" at 6; searching backward from 9 finds 6, and
        // from 5 finds 2, since the match at 6 starts after 5.
        var masked = HexSearchEngine.ParseMaskedHexPattern("4? 4?")!.Value;
        Assert.Equal(6, s.FindBytesBackwardMasked(masked.Pattern, masked.Masks, 9));
        Assert.Equal(2, s.FindBytesBackwardMasked(masked.Pattern, masked.Masks, 5));
        Assert.Equal(2, s.FindBytesBackward(Encoding.ASCII.GetBytes("AB"), 9));
    }

    private static HexStructureField Find(IEnumerable<HexStructureField> fields, string name)
        => fields.First(f => f.Name == name);

    /// <summary>
    /// MBR partition slots start at 0x1BE and are 16 bytes each, with the type byte at +4, the
    /// start LBA at +8 and the sector count at +12; BitConverter writes in the machine's byte
    /// order.
    /// </summary>
    private static void MbrEntry(byte[] img, int index, byte type, uint start, uint count)
    {
        int o = 0x1BE + index * 16;
        img[o + 4] = type;
        BitConverter.GetBytes(start).CopyTo(img, o + 8);
        BitConverter.GetBytes(count).CopyTo(img, o + 12);
    }

    [Fact]
    public void AnalyzerReadsMbrPartitions()
    {
        var img = new byte[1024];
        // 0x55 0xAA at bytes 510–511 is the MBR boot signature.
        img[510] = 0x55; img[511] = 0xAA;
        MbrEntry(img, 0, 0x83, 2048, 4096);
        MbrEntry(img, 1, 0x07, 6144, 100);

        var r = HexStructureAnalyzer.Analyze(TempFile(img), HexStructureTemplate.Auto);
        Assert.Equal(HexStructureAnalyzer.GetTemplateDisplayName(HexStructureTemplate.Mbr), r.TemplateDisplayName);
        var table = Find(r.Fields, "Partition Table");
        Assert.Equal(4, table.Children.Count);
        var p2 = Find(table.Children, "Partition 2");
        // Partition 2 is the second slot: 0x1BE + 16 = 0x1CE.
        Assert.Equal(0x1CE, p2.Offset);
        Assert.Equal("0x07 (NTFS/exFAT)", Find(p2.Children, "Partition Type").Value);
        // Numbers are formatted with N0 here too, so the check holds under any current culture's
        // group separator.
        Assert.Equal(6144.ToString("N0"), Find(p2.Children, "Start LBA").Value);
        Assert.StartsWith(100.ToString("N0"), Find(p2.Children, "Sector Count").Value);
        Assert.Equal("Empty", Find(table.Children, "Partition 3").Value);
    }

    [Fact]
    public void AnalyzerReadsGptEntries()
    {
        // The image is 34 sectors of 512 bytes: the protective MBR (type 0xEE) at LBA 0, the GPT
        // header at LBA 1, and entries from LBA 2.
        var img = new byte[34 * 512];
        img[510] = 0x55; img[511] = 0xAA;
        MbrEntry(img, 0, 0xEE, 1, 33);
        Encoding.ASCII.GetBytes("EFI PART").CopyTo(img, 512);
        // Header fields follow: header size 92 at +12, partition-entry LBA at +72, entry count at
        // +80 and entry size 128 at +84.
        BitConverter.GetBytes(92u).CopyTo(img, 512 + 12);
        BitConverter.GetBytes(2UL).CopyTo(img, 512 + 72);   // entries at LBA 2
        BitConverter.GetBytes(128u).CopyTo(img, 512 + 80);
        BitConverter.GetBytes(128u).CopyTo(img, 512 + 84);
        // Slot 0 is left zeroed; in slot 1 the type GUID is at +0, the first and last LBA at +32
        // and +40, and the UTF-16 name at +56.
        int e = 1024 + 128;                                  // second entry slot
        new Guid("C12A7328-F81F-11D2-BA4B-00A0C93EC93B").ToByteArray().CopyTo(img, e);
        BitConverter.GetBytes(40UL).CopyTo(img, e + 32);
        BitConverter.GetBytes(99UL).CopyTo(img, e + 40);
        Encoding.Unicode.GetBytes("boot").CopyTo(img, e + 56);

        var r = HexStructureAnalyzer.Analyze(TempFile(img), HexStructureTemplate.Auto);
        Assert.Equal(HexStructureAnalyzer.GetTemplateDisplayName(HexStructureTemplate.Gpt), r.TemplateDisplayName);
        Assert.Equal("0xEE (GPT protective)", Find(Find(Find(Find(r.Fields, "Protective MBR").Children, "Partition Table").Children, "Partition 1").Children, "Partition Type").Value);
        var entries = Find(r.Fields, "Partition Entries");
        // The all-zero first slot is not listed, and the entry keeps its slot number as its name:
        // "Partition 2".
        var p = Assert.Single(entries.Children);
        Assert.Equal("Partition 2", p.Name);
        Assert.Equal(e, p.Offset);
        Assert.Equal("boot", Find(p.Children, "Name").Value);
        Assert.Contains("EFI System", Find(p.Children, "Partition Type GUID").Value);
        Assert.Equal("40", Find(p.Children, "First LBA").Value);
        // GPT chosen explicitly on an MBR-only image does not fit.
        img[512] = 0;
        Assert.Empty(HexStructureAnalyzer.Analyze(TempFile(img), HexStructureTemplate.Gpt).Fields);
    }

    [Fact]
    public void AnalyzerSaysSoForRandomBytes()
    {
        var data = new byte[4096];
        new Random(1).NextBytes(data);
        // Zeroing byte 511 means the random data cannot carry the MBR signature by chance.
        data[511] = 0;
        var r = HexStructureAnalyzer.Analyze(TempFile(data), HexStructureTemplate.Auto);
        Assert.Empty(r.Fields);
        Assert.Equal(Lang.T("HexStructure.NoMatch", HexStructureAnalyzer.GetTemplateDisplayName(HexStructureTemplate.Auto)), r.TemplateDisplayName);
    }

    [Fact]
    public void InspectorShowsLittleAndBigEndianValues()
    {
        using var insp = new HexDataInspector();
        // Bytes 01 02 03 04 at offset 0x10: little-endian u16 = 0x0201 = 513 and u32 = 0x04030201
        // = 67305985; big-endian gives 0x0102 = 258 and 0x01020304 = 16909060. The trailing space
        // in each check keeps a longer number from matching.
        insp.SetData(new byte[] { 0x01, 0x02, 0x03, 0x04 }, 0x10);
        string Text() => string.Join("\n", insp.Controls.OfType<Label>().Select(l => l.Text));
        Assert.Contains("u16:513 ", Text());
        Assert.Contains("u32:67305985 ", Text());
        insp.Controls.OfType<RadioButton>().First(b => b.Text == "BE").PerformClick();
        Assert.Contains("u16:258 ", Text());
        Assert.Contains("u32:16909060 ", Text());
        Assert.Contains("0x00000010", Text());
    }

    private static HexView EditView(string path)
    {
        var view = new HexView();
        // CreateControl creates the view's handle without any form, and edit mode starts in
        // overwrite mode rather than insert mode.
        view.CreateControl();
        view.OpenFile(path);
        view.StartEditMode(new HexEditSession(path), insertModeDefault: false);
        return view;
    }

    [Fact]
    public void HexViewEditModeTypedDigitsChangeTheByte()
    {
        var path = TempFile(new byte[] { 0, 0, 0 });
        using var view = EditView(path);
        // OnKeyPress is protected, so it is called by reflection; '4' then 'f' fill the high and
        // low nibble of byte 0, which gives 0x4F and moves the caret to offset 1.
        var keyPress = typeof(HexView).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic)!;
        foreach (char c in "4f")
            keyPress.Invoke(view, new object[] { new KeyPressEventArgs(c) });
        var buf = new byte[3];
        view.ReadBytesAt(0, buf, 3);
        Assert.Equal(new byte[] { 0x4F, 0, 0 }, buf);
        Assert.Equal(1, view.ActiveOffset);
        // The edit stays in the session, so the file on disk keeps its zeros.
        Assert.Equal(new byte[] { 0, 0, 0 }, File.ReadAllBytes(path));
        view.EndEditMode();
    }

    [Fact]
    public void HexViewEditModeJumpMovesTheEditCaret()
    {
        using var view = EditView(TempFile(new byte[64]));
        view.ScrollToOffset(0x20, 2);
        Assert.Equal(0x20, view.ActiveOffset);
        view.EndEditMode();
    }

    [Fact]
    public void FindReplaceDialogReplacesMaskedPattern()
    {
        var path = TempFile(Encoding.ASCII.GetBytes("A1-A2-B3"));
        using var view = EditView(path);
        using var dlg = new HexFindReplaceDialog(view, Encoding.ASCII);
        // Collects each control followed by its descendants, so the first TextBox found is taken
        // as the find box and the second as the replace box.
        IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        var boxes = All(dlg).OfType<TextBox>().ToList();
        boxes[0].Text = "41 3?";
        boxes[1].Text = "58 58 58";
        dlg.ReplaceAll();
        // "41 3?" matches "A1" and "A2"; each 2-byte match becomes the 3-byte "XXX", so 8 bytes
        // grow to 10.
        Assert.Equal(10, view.CurrentLength);
        var buf = new byte[10];
        view.ReadBytesAt(0, buf, 10);
        Assert.Equal("XXX-XXX-B3", Encoding.ASCII.GetString(buf));
        view.EndEditMode();
    }
}
