namespace Undelete4Free;

public static class Carver
{
    public static IEnumerable<FoundFile> Scan(RawVolume v, IProgress<ScanProgress>? progress, CancellationToken ct, long resumeOffset)
    {
        throw new NotImplementedException();
    }
}
