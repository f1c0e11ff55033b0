namespace Undelete4Free.Tests;

public class SmokeTests
{
    [Theory]
    [InlineData("NTFS")]
    [InlineData("FAT32")]
    [InlineData("exFAT")]
    public void DeletedFileIsFound(string format)
    {
        using var image = new DiskImage(format, format == "FAT32" ? 40 : 16);
        var data = new byte[20000]; new Random(1).NextBytes(data);
        image.Write("Photos/a.bin", data);
        image.Delete("Photos/a.bin");
        using var v = image.Open();
        var found = FileSystemScanner.ScanDeleted(v, format, null, CancellationToken.None).ToList();
        var f = Assert.Single(found, x => x.SuggestedName == "a.bin");
        Assert.Equal("\\Photos\\", f.OriginalPath);
        var ms = new MemoryStream();
        v.CopyRuns(f.Runs!, f.Length, ms, CancellationToken.None);
        Assert.Equal(data, ms.ToArray());
    }
}
