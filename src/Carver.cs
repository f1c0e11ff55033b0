namespace Undelete4Free;

/// <summary>
/// Signature carving for the Deep phase: every 512-byte boundary is tested for the start of a
/// JPEG, PNG, PDF or ZIP, and each file's end is found from its own structure.
/// </summary>
public static class Carver
{
    /// <summary>
    /// A start whose end is not found within 256 MiB is passed over.
    /// </summary>
    private const long Limit = 256L * 1024 * 1024;
    private static readonly byte[] PngSignature = { 0x89, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// Walks from resumeOffset (aligned down to 512) to the end of the volume. The Position of
    /// each report is where a resumed scan goes on: everything before it is done, including a
    /// file that started in the chunk and ended past it.
    /// </summary>
    public static IEnumerable<FoundFile> Scan(RawVolume v, IProgress<ScanProgress>? progress, CancellationToken ct, long resumeOffset)
    {
        var buf = new byte[4 * 1024 * 1024];
        long pos = Math.Max(0, resumeOffset) / 512 * 512;
        while (pos < v.Length)
        {
            if (ct.IsCancellationRequested) yield break;
            int n = v.Read(pos, buf, buf.Length);
            if (n <= 0) yield break;
            long next = pos + n;
            for (int i = 0; i < n; i += 512)
            {
                string? type = TypeAt(buf, i, n);
                if (type is null) continue;
                long start = pos + i, length = FindEnd(v, start, type);
                if (length <= 0) continue;
                var state = FileValidator.Validate(v, start, length, type);
                // Named from the offset, so a resumed scan gives the same name and MainForm's
                // duplicate guard drops it.
                yield return new FoundFile(start, length, type, $"recovered_{start}.{type}", MainForm.ChanceText(state), "", null,
                    RecoverySource.DeepScan, state);
                // The walk goes on at the first boundary after the file, in this chunk or past it.
                long after = (start + length + 511) / 512 * 512;
                if (after >= pos + n) { next = after; break; }
                i = (int)(after - pos) - 512;
            }
            pos = Math.Min(next, v.Length);
            progress?.Report(new ScanProgress(pos, v.Length, (int)(pos * 100 / v.Length), L.T("DeepPhase")));
        }
    }

    private static string? TypeAt(byte[] b, int i, int n)
    {
        if (i + 8 > n) return null;
        if (b[i] == 0xFF && b[i + 1] == 0xD8 && b[i + 2] == 0xFF) return "jpg";
        if (b.AsSpan(i, 8).SequenceEqual(PngSignature)) return "png";
        if (b.AsSpan(i, 5).SequenceEqual("%PDF-"u8)) return "pdf";
        if (b[i] == 0x50 && b[i + 1] == 0x4B && b[i + 2] == 3 && b[i + 3] == 4) return "zip";
        return null;
    }

    /// <summary>
    /// The file's length, or -1 when its end is not found on the volume within the limit.
    /// </summary>
    private static long FindEnd(RawVolume v, long start, string type)
    {
        var c = new Cursor(v, start);
        long end = type switch { "jpg" => JpegEnd(c), "png" => PngEnd(c), "pdf" => PdfEnd(c), _ => ZipEnd(c) };
        return end > 0 && c[end - 1] >= 0 ? end : -1;
    }

    private static long JpegEnd(Cursor c)
    {
        long p = 2;
        while (c[p] == 0xFF)
        {
            while (c[p] == 0xFF) p++;
            int m = c[p++];
            if (m == 0xD9) return p;
            // 0xD0 to 0xD7 and 0x01 are standalone markers with no length field.
            if (m is (>= 0xD0 and <= 0xD7) or 1) continue;
            // The big-endian length counts its own two bytes; a byte past the end makes it negative.
            int len = c[p] << 8 | c[p + 1];
            if (len < 2) return -1;
            p += len;
            if (m != 0xDA) continue;
            // Entropy-coded data runs to the next marker: FF 00, fill bytes and restart markers
            // belong to it.
            while (!(c[p] == 0xFF && c[p + 1] is not (0 or 0xFF or (>= 0xD0 and <= 0xD7))))
                if (c[p++] < 0) return -1;
        }
        return -1;
    }

    private static long PngEnd(Cursor c)
    {
        // Each chunk is its length, type, data and CRC; every pass moves at least 12 bytes on.
        for (long p = 8; ;)
        {
            long len = c.U32(p);
            if (len < 0) return -1;
            bool iend = c[p + 4] == 'I' && c[p + 5] == 'E' && c[p + 6] == 'N' && c[p + 7] == 'D';
            p += 12 + len;
            if (iend) return p;
        }
    }

    private static long PdfEnd(Cursor c)
    {
        long p = c.Find("%%EOF"u8, 5);
        if (p < 0) return -1;
        p += 5;
        if (c[p] == '\r') p++;
        if (c[p] == '\n') p++;
        return p;
    }

    private static long ZipEnd(Cursor c)
    {
        // The end-of-central-directory record is 22 bytes, then a comment whose length is at 20.
        long p = c.Find(stackalloc byte[] { 0x50, 0x4B, 5, 6 }, 4);
        if (p < 0 || c[p + 21] < 0) return -1;
        return p + 22 + (c[p + 20] | c[p + 21] << 8);
    }

    /// <summary>
    /// Reads the volume from start in blocks, so a file may span any number of scan chunks.
    /// </summary>
    private sealed class Cursor(RawVolume v, long start)
    {
        private readonly byte[] block = new byte[64 * 1024];
        private long blockStart;
        private int count;

        /// <summary>
        /// The byte p bytes past start, or -1 past the volume's end or the limit.
        /// </summary>
        public int this[long p]
        {
            get
            {
                if (p < 0 || p >= Limit) return -1;
                if (p < blockStart || p >= blockStart + count)
                {
                    blockStart = p;
                    count = Math.Max(0, v.Read(start + p, block, block.Length));
                    if (count == 0) return -1;
                }
                return block[p - blockStart];
            }
        }

        public long U32(long p)
        {
            long x = 0;
            for (int k = 0; k < 4; k++)
            {
                int b = this[p + k];
                if (b < 0) return -1;
                x = x << 8 | (uint)b;
            }
            return x;
        }

        public long Find(ReadOnlySpan<byte> s, long p)
        {
            for (; this[p] >= 0; p++)
            {
                int k = 0;
                while (k < s.Length && this[p + k] == s[k]) k++;
                if (k == s.Length) return p;
            }
            return -1;
        }
    }
}
