using System.Diagnostics;

namespace Undelete4Free.Tests;

/// <summary>
/// A disk image standing in for a drive: made with mkntfs, mkfs.fat or mkfs.exfat and filled
/// through ntfs-3g or exfat-fuse on a loop device, or through mtools for FAT. Paths use '/'.
/// </summary>
internal sealed class DiskImage : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "u4f-" + Guid.NewGuid().ToString("N"));

    public string Format { get; }
    public string File { get; }
    public long Size { get; }
    /// <summary>
    /// The drive as Windows would list it, with the image file as its root.
    /// </summary>
    public DriveItem Drive => new(File, "", Format, Size, 0);

    /// <param name="format">NTFS, FAT32, FAT16 or exFAT.</param>
    public DiskImage(string format, int megabytes)
    {
        Format = format;
        Directory.CreateDirectory(folder);
        File = Path.Combine(folder, "drive.img");
        Size = megabytes * 1024L * 1024;
        if (format.StartsWith("FAT")) Run("mkfs.fat", $"-F {format.Substring(3)} -C {File} {megabytes * 1024}");
        else
        {
            using (var s = System.IO.File.Create(File)) s.SetLength(Size);
            if (format == "NTFS") Run("mkntfs", $"-F -f -q {File}");
            else Run("mkfs.exfat", File);
        }
    }

    public RawVolume Open() => new(File, Size);

    public void Write(string path, byte[] data)
    {
        if (Format.StartsWith("FAT"))
        {
            var parts = path.Split('/');
            for (int i = 1; i < parts.Length; i++) Run("mmd", $"-i {File} ::/{string.Join("/", parts.Take(i))}", check: false);
            var temp = Path.Combine(folder, "data");
            System.IO.File.WriteAllBytes(temp, data);
            Run("mcopy", $"-i {File} {temp} ::/{path}");
        }
        else Mounted(root =>
        {
            var target = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            System.IO.File.WriteAllBytes(target, data);
        });
    }

    public void Delete(string path)
    {
        if (Format.StartsWith("FAT")) Run("mdel", $"-i {File} ::/{path}");
        else Mounted(root => System.IO.File.Delete(Path.Combine(root, path)));
    }

    internal void Mounted(Action<string> work)
    {
        var mount = Path.Combine(folder, "mnt");
        Directory.CreateDirectory(mount);
        var device = Run("losetup", $"-f --show {File}").Trim();
        try
        {
            Run(Format == "NTFS" ? "ntfs-3g" : "mount.exfat-fuse", $"{device} {mount}");
            try { work(mount); }
            finally { Run("sync", ""); Run("umount", mount); }
        }
        finally
        {
            // The FUSE daemon may still hold the device for a moment after the unmount.
            for (int i = 0; i < 50 && Run("pgrep", $"-f {device}", check: false).Length > 0; i++) Thread.Sleep(100);
            Run("losetup", $"-d {device}");
        }
    }

    public static string Run(string command, string args, bool check = true)
    {
        using var p = Process.Start(new ProcessStartInfo(command, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (check && p.ExitCode != 0) throw new InvalidOperationException($"{command} {args}: exit {p.ExitCode}: {error}");
        return output;
    }

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}
