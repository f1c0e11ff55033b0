using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text;

namespace Undelete4Free.Tests;

public class CarverTests
{
    [Fact]
    public void FindsEachTypeAndResumesAfterStop()
    {
        // The PNG starts just before the first 4 MiB chunk ends and runs past it.
        var files = new (long Offset, string Type)[] { (4096, "jpg"), (4 * 1024 * 1024 - 512, "png"), (4 * 1024 * 1024 + 65536, "pdf"), (4 * 1024 * 1024 + 131072, "zip") };
        var data = files.ToDictionary(f => f.Offset, f => Sample(f.Type));
        Assert.True(data[files[1].Offset].Length > 512);
        using var v = Volume(5 * 1024 * 1024, data.Select(d => (d.Key, d.Value)).ToArray());
        // Stops at the first report, as Stop does, then resumes from its Position.
        using var cts = new CancellationTokenSource();
        long position = -1;
        var found = Carver.Scan(v, new InlineProgress<ScanProgress>(p => { position = p.Position; cts.Cancel(); }), cts.Token, 0).ToList();
        Assert.Equal(2, found.Count);
        found.AddRange(Carver.Scan(v, null, CancellationToken.None, position));
        Assert.Equal(files.Length, found.Count);
        foreach (var (offset, type) in files)
        {
            var f = Assert.Single(found, x => x.Offset == offset);
            Assert.Equal((type, data[offset].LongLength, IntegrityState.Verified, L.T("ChanceVeryGood")), (f.Type, f.Length, f.Integrity, f.Status));
            Assert.False(f.HasOriginalName);
            var ms = new MemoryStream();
            v.CopyRange(f.Offset, f.Length, ms, CancellationToken.None);
            Assert.Equal(data[offset], ms.ToArray());
        }
    }

    [Theory]
    [InlineData("jpg")]
    [InlineData("png")]
    [InlineData("pdf")]
    [InlineData("zip")]
    public void FileCutShortIsPassedOver(string type)
    {
        // The second half would lie past the volume's end, so no end is found.
        var sample = Sample(type);
        using var v = Volume(65536 + sample.Length / 2, (65536, sample.Take(sample.Length / 2).ToArray()));
        Assert.Empty(Carver.Scan(v, null, CancellationToken.None, 0));
    }

    private static byte[] Sample(string type)
    {
        if (type == "pdf") return Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\r\n");
        var ms = new MemoryStream();
        if (type == "zip")
        {
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("a.txt").Open())) w.Write(string.Join(",", Enumerable.Range(0, 2000)));
            return ms.ToArray();
        }
        using var bmp = new Bitmap(64, 48);
        var r = new Random(1);
        for (int x = 0; x < 64; x++) for (int y = 0; y < 48; y++) bmp.SetPixel(x, y, Color.FromArgb(r.Next(256), r.Next(256), r.Next(256)));
        bmp.Save(ms, type == "png" ? ImageFormat.Png : ImageFormat.Jpeg);
        return ms.ToArray();
    }

    /// <summary>
    /// A plain file of random bytes with the files placed in it, read as a volume.
    /// </summary>
    private static RawVolume Volume(long size, params (long Offset, byte[] Data)[] files)
    {
        var bytes = new byte[size];
        new Random(7).NextBytes(bytes);
        foreach (var f in files) f.Data.CopyTo(bytes, f.Offset);
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        var v = new RawVolume(path, size);
        // The open volume keeps the deleted file readable.
        File.Delete(path);
        return v;
    }
}
