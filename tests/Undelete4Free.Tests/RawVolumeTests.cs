/*
 * Builds small disk images in several file-system formats, deletes files in them, and checks that
 * the scanners find those files and that RawVolume copies their bytes back unchanged. Each test
 * writes and deletes through DiskImage and then opens the image as a volume. Where a test changes
 * raw bytes in the image file, it does so before Open, so the volume reads the changed image. The
 * last test also works out cluster offsets from the FAT boot sector itself and checks plain reads
 * at sector boundaries and at the volume's end.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Undelete4Free.Tests;

public class RawVolumeTests
{
    /// <summary>
    /// A fixed seed makes each file's content repeatable, so the copied bytes can be compared
    /// exactly.
    /// </summary>
    private static byte[] Random(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>
    /// Collects into memory whatever CopyRuns writes for the given runs, limited to the given
    /// length.
    /// </summary>
    private static byte[] Copy(RawVolume v, IReadOnlyList<DataRun> runs, long length)
    {
        var output = new MemoryStream();
        v.CopyRuns(runs, length, output, CancellationToken.None);
        return output.ToArray();
    }

    [Theory]
    [InlineData("NTFS", 16)]
    [InlineData("FAT32", 40)]
    [InlineData("exFAT", 16)]
    public void RecentPhaseFindsTheDeletedFileWithItsNameAndFolder(string format, int megabytes)
    {
        using var image = new DiskImage(format, megabytes);
        var data = Random(20000, 1);
        image.Write("Photos/Summer holiday.bin", data);
        image.Write("Photos/kept.bin", Random(3000, 2));
        image.Delete("Photos/Summer holiday.bin");
        using var v = image.Open();
        var found = FileSystemScanner.ScanDeleted(v, format, null, CancellationToken.None).ToList();
        // The kept file must not be reported, so exactly one result is expected.
        var file = Assert.Single(found);
        Assert.Equal(("Summer holiday.bin", "\\Photos\\", RecoverySource.RecentMetadata), (file.SuggestedName, file.OriginalPath, file.Source));
        Assert.Equal(data, Copy(v, file.Runs!, file.Length));
    }

    [Fact]
    public void ShortDataAttributeAtARecordsEndEndsNeitherNtfsPhase()
    {
        using var image = new DiskImage("NTFS", 16);
        var data = Random(20000, 6);
        image.Write("Photos/damaged.bin", data);
        image.Delete("Photos/damaged.bin");
        // In the deleted file's record, a filler attribute leads from the end marker to a
        // non-resident unnamed $DATA attribute of 24 bytes in the record's last 24 bytes.
        var whole = File.ReadAllBytes(image.File);
        var name = Encoding.Unicode.GetBytes("damaged.bin");
        // Scans every 1024-byte record for a "FILE" record whose flags at offset 22 are zero,
        // meaning not in use, and whose bytes contain the UTF-16 name.
        int at = Enumerable.Range(0, whole.Length / 1024).Select(i => i * 1024).Single(r =>
            Encoding.ASCII.GetString(whole, r, 4) == "FILE" && whole[r + 22] == 0 && whole.AsSpan(r, 1024).IndexOf(name) >= 0);
        // Offset 20 of the record holds where its first attribute starts; each attribute's length
        // at offset 4 leads to the next until the end marker.
        int end = BitConverter.ToUInt16(whole, at + 20);
        while (BitConverter.ToUInt32(whole, at + end) != 0xFFFFFFFF) end += BitConverter.ToInt32(whole, at + end + 4);
        BitConverter.GetBytes(0xF0).CopyTo(whole, at + end);
        // Sizes the filler so that it ends exactly at offset 1000, which leaves 24 bytes to the
        // record's 1024-byte end.
        BitConverter.GetBytes(1000 - end).CopyTo(whole, at + end + 4);
        BitConverter.GetBytes(0x80).CopyTo(whole, at + 1000);
        BitConverter.GetBytes(24).CopyTo(whole, at + 1004);
        // Offset 8 of an attribute is its non-resident flag.
        whole[at + 1008] = 1;
        File.WriteAllBytes(image.File, whole);
        using var v = image.Open();
        var file = Assert.Single(FileSystemScanner.ScanDeleted(v, "NTFS", null, CancellationToken.None));
        Assert.Equal("damaged.bin", file.SuggestedName);
        Assert.Equal(data, Copy(v, file.Runs!, file.Length));
        // The unformat phase must also get past the damaged record and still report the file.
        Assert.Contains(UnformatScanner.Scan(v, "NTFS", null, CancellationToken.None), f => f.SuggestedName == "damaged.bin");
    }

    [Fact]
    public void ReadsAcrossSectorsAndCopiesFragmentedFiles()
    {
        using var image = new DiskImage("FAT16", 16);
        // Deleting a.bin leaves a 5000-byte hole before b.bin, so the 12000-byte c.bin cannot fit
        // there and must be split around b.bin.
        image.Write("a.bin", Random(5000, 3));
        image.Write("b.bin", Random(5000, 4));
        image.Delete("a.bin");
        var data = Random(12000, 5);
        image.Write("c.bin", data);
        // mshowfat lists the file's clusters as <first-last> ranges; two ranges: fragmented.
        var ranges = Regex.Matches(DiskImage.Run("mshowfat", $"-i {image.File} ::/c.bin"), @"<(\d+)-(\d+)>").Cast<Match>().ToList();
        Assert.Equal(2, ranges.Count);
        using var v = image.Open();
        var boot = new byte[512];
        Assert.Equal(512, v.Read(0, boot, 512));
        int bps = BitConverter.ToUInt16(boot, 11), spc = boot[13];
        // Data starts after the reserved sectors, the FAT copies and the root directory, whose
        // 32-byte entries are turned into sectors by dividing by bytes per sector.
        long firstData = BitConverter.ToUInt16(boot, 14) + boot[16] * BitConverter.ToUInt16(boot, 22) + BitConverter.ToUInt16(boot, 17) * 32 / bps;
        // Cluster numbers start at 2; with 512-byte sectors and 4 sectors per cluster, range
        // <10-12> becomes offset (firstData+32)*512 and length 3*4*512.
        var runs = ranges.Select(m => new DataRun((firstData + (long.Parse(m.Groups[1].Value) - 2) * spc) * bps,
            (long.Parse(m.Groups[2].Value) - long.Parse(m.Groups[1].Value) + 1) * spc * bps)).ToList();
        Assert.Equal(data, Copy(v, runs, data.Length));

        var whole = File.ReadAllBytes(image.File);
        var buffer = new byte[1000];
        // Starting at 700 and spanning 1000 bytes crosses two sector boundaries, so it tests reads
        // that are not aligned.
        Assert.Equal(1000, v.Read(700, buffer, 1000));
        Assert.Equal(whole.Skip(700).Take(1000), buffer);
        // Near the end, a read returns only the bytes that remain, and at Length it returns 0.
        Assert.Equal(10, v.Read(v.Length - 10, buffer, 1000));
        Assert.Equal(whole.Skip(whole.Length - 10), buffer.Take(10));
        Assert.Equal(0, v.Read(v.Length, buffer, 1000));
    }
}
