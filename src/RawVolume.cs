using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Undelete4Free;

/// <summary>
/// Read-only access to a whole volume, shared with the system. On Windows "D:\" opens the device
/// \\.\D:; elsewhere root is a mount point, and the device or image file mounted there is read (or
/// root itself, where nothing is mounted there).
/// </summary>
public sealed class RawVolume : IDisposable
{
    private const int Sector = 512;
    private readonly FileStream stream;
    private readonly HashSet<long> badSectors = new();

    /// <summary>
    /// The size given by the caller: a volume handle reports none.
    /// </summary>
    public long Length { get; }
    public long UnreadableBytes { get; private set; }
    public int UnreadableRegions { get; private set; }

    public RawVolume(string root, long size)
    {
        Length = size;
        stream = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? OpenDevice(@"\\.\" + root.TrimEnd('\\'))
            : new FileStream(MountSource(root), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    /// <summary>
    /// Fills buffer from index 0 with up to count bytes at offset: fewer near the end, 0 at or past
    /// Length. Whole sectors are read, as raw volume handles require.
    /// </summary>
    public int Read(long offset, byte[] buffer, int count)
    {
        if (offset < 0 || offset >= Length || count <= 0) return 0;
        count = (int)Math.Min(count, Length - offset);
        long start = offset / Sector * Sector;
        var data = new byte[(offset + count + Sector - 1) / Sector * Sector - start];
        int got = ReadSectors(start, data);
        int n = (int)Math.Max(0, Math.Min(count, got - (offset - start)));
        Buffer.BlockCopy(data, (int)(offset - start), buffer, 0, n);
        return n;
    }

    public void CopyRange(long offset, long length, Stream output, CancellationToken ct) =>
        CopyRuns([new DataRun(offset, length)], length, output, ct);

    /// <summary>
    /// Copies the runs in order, at most length bytes in all.
    /// </summary>
    public void CopyRuns(IReadOnlyList<DataRun> runs, long length, Stream output, CancellationToken ct)
    {
        var buffer = new byte[1 << 20];
        long left = length;
        foreach (var run in runs)
        {
            for (long done = 0; done < run.Length && left > 0;)
            {
                ct.ThrowIfCancellationRequested();
                int got = Read(run.Offset + done, buffer, (int)Math.Min(buffer.Length, Math.Min(run.Length - done, left)));
                if (got <= 0) return;
                output.Write(buffer, 0, got);
                done += got;
                left -= got;
            }
        }
    }

    public void Dispose() => stream.Dispose();

    /// <summary>
    /// A read error does not end the scan: the range is read again sector by sector, and a sector
    /// that still fails is left zero and counted once in the read-error totals.
    /// </summary>
    private int ReadSectors(long start, byte[] data)
    {
        try { return ReadAt(start, data, 0, data.Length); }
        catch (IOException) { }
        int got = 0;
        for (int i = 0; i < data.Length; i += Sector)
        {
            try
            {
                int n = ReadAt(start + i, data, i, Sector);
                got = i + n;
                if (n < Sector) break;
            }
            catch (IOException)
            {
                long sector = (start + i) / Sector;
                Array.Clear(data, i, Sector);
                got = i + Sector;
                if (!badSectors.Add(sector)) continue;
                UnreadableBytes += Sector;
                // A run of failing sectors is one region.
                if (!badSectors.Contains(sector - 1)) UnreadableRegions++;
            }
        }
        return got;
    }

    private int ReadAt(long position, byte[] data, int index, int count)
    {
        stream.Position = position;
        int done = 0;
        while (done < count)
        {
            int n = stream.Read(data, index + done, count - done);
            if (n <= 0) break;
            done += n;
        }
        return done;
    }

    /// <summary>
    /// The source field of /proc/mounts for the mount point root, where it names a file.
    /// </summary>
    private static string MountSource(string root)
    {
        var point = root.Length > 1 ? root.TrimEnd('/') : root;
        try
        {
            foreach (var line in File.ReadAllLines("/proc/mounts"))
            {
                var fields = line.Split(' ');
                if (fields.Length > 1 && Unescape(fields[1]) == point && fields[0].StartsWith("/", StringComparison.Ordinal))
                    return Unescape(fields[0]);
            }
        }
        catch (IOException) { }
        return root;
    }

    /// <summary>
    /// /proc/mounts writes a space as \040, a tab as \011, and so on.
    /// </summary>
    private static string Unescape(string field) =>
        Regex.Replace(field, @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());

    private static FileStream OpenDevice(string path)
    {
        var handle = CreateFile(path, 0x80000000 /* GENERIC_READ */, 3 /* FILE_SHARE_READ | FILE_SHARE_WRITE */,
            IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        return new FileStream(handle, FileAccess.Read, 1);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);
}
