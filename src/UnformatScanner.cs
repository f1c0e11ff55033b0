/*
 * Recovers files from an earlier NTFS layout on a volume now formatted as NTFS by searching raw
 * sectors for leftover FILE records. Geometry comes from the current boot sector; then the start
 * of the volume and its last part are read in 4 MiB chunks, and each record passing fixup is
 * parsed for its long name, parent and data location. Entries are collected by record id, so the
 * whole raw pass ends before anything is yielded. A second pass builds folder paths from parent
 * links and yields each non-empty file that has runs.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Undelete4Free;

public static class UnformatScanner
{
    public static IEnumerable<FoundFile> Scan(RawVolume v, string currentFormat, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        if (!currentFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase)) yield break;
        byte[] boot = new byte[512];
        int sector = 512;
        long cluster = 4096;
        int record = 1024;
        try
        {
            // Without a readable NTFS signature the defaults above stay in use: 512-byte sectors,
            // 4096-byte clusters, 1024-byte records.
            if (v.Read(0, boot, boot.Length) >= boot.Length && Encoding.ASCII.GetString(boot, 3, 8) == "NTFS    ")
            {
                sector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11, 2));
                cluster = (long)sector * boot[13];
                sbyte clustersPerRecord = (sbyte)boot[64];
                // The boot sector's clusters-per-record byte is signed: 0xF6 (-10) gives 1 << 10 =
                // 1024 bytes, while a positive 1 with 4096-byte clusters gives 4096.
                record = clustersPerRecord < 0 ? 1 << -clustersPerRecord : checked((int)(clustersPerRecord * cluster));
            }
        }
        catch
        {
            // A failed boot read or an overflow in the checked multiplication ends the scan with
            // no results.
            yield break;
        }
        if (record < 512) yield break;
        // Cap the record size: a corrupted boot sector can otherwise make the per-record
        // allocation below astronomically large and abort the process.
        if (record > 65536) yield break;

        // The head is a twentieth of the volume, kept between 512 MiB and 4 GiB and never beyond
        // the volume: 100 GiB gives 4 GiB, 2 GiB gives 512 MiB.
        long head = Math.Min(v.Length, Math.Max(512L * 1024 * 1024, Math.Min(4L * 1024 * 1024 * 1024, v.Length / 20)));
        var ranges = new List<(long Start, long Length)> { (0, head) };
        // The tail is the last 256 MiB, or less when the head already covers more, so the two
        // ranges never overlap.
        long tail = Math.Min(256L * 1024 * 1024, Math.Max(0, v.Length - head));
        if (tail > 0) ranges.Add((v.Length - tail, tail));
        long total = ranges.Sum(x => x.Length);
        long processed = 0;
        var buf = new byte[4 * 1024 * 1024];
        var seen = new HashSet<long>();
        var entries = new Dictionary<long, OldEntry>();

        foreach (var range in ranges)
        {
            long pos = range.Start, end = range.Start + range.Length;
            while (pos < end)
            {
                if (ct.IsCancellationRequested) yield break;
                int wanted = (int)Math.Min(buf.Length, end - pos);
                int n;
                try { n = v.Read(pos, buf, wanted); }
                catch (IOException) { pos += wanted; processed += wanted; continue; }
                if (n <= 0) { pos += wanted; processed += wanted; continue; }
                // File records are 1024-byte aligned, so hits only ever land on 512-byte offsets.
                for (int i = 0; i + record <= n; i += 512)
                {
                    if (buf[i] != 'F' || buf[i + 1] != 'I' || buf[i + 2] != 'L' || buf[i + 3] != 'E') continue;
                    long abs = pos + i;
                    if (!seen.Add(abs)) continue;
                    var rec = new byte[record];
                    Buffer.BlockCopy(buf, i, rec, 0, record);
                    // Records that NtfsScanner.Fixup rejects are dropped.
                    if (!NtfsScanner.Fixup(rec, sector)) continue;
                    bool isDirectory = (BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(22, 2)) & 2) != 0;
                    long rid = BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(44, 4));
                    // A zero record number is replaced by the record's position on the volume
                    // divided by the record size.
                    if (rid <= 0) rid = abs / record;
                    string? name = null; long parent = -1, size = 0;
                    List<DataRun>? runs = null;
                    int off = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(20, 2));
                    while (off >= 0 && off + 24 <= rec.Length)
                    {
                        uint type = BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(off, 4));
                        // 0xFFFFFFFF marks the end of the attribute list; a length under 16 or one
                        // running past the record also stops the walk.
                        if (type == 0xffffffffu) break;
                        int len = BinaryPrimitives.ReadInt32LittleEndian(rec.AsSpan(off + 4, 4));
                        if (len < 16 || off + len > rec.Length) break;
                        bool nonRes = rec[off + 8] != 0;
                        byte nameLen = rec[off + 9];
                        // Type 0x30 is the resident file-name attribute.
                        if (type == 0x30 && !nonRes)
                        {
                            int vlen = BinaryPrimitives.ReadInt32LittleEndian(rec.AsSpan(off + 16, 4));
                            int voff = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 20, 2));
                            if (voff + vlen <= len && vlen >= 0x42)
                            {
                                // Only the low 48 bits of the parent reference hold the parent's
                                // record number.
                                int vo = off + voff; parent = BinaryPrimitives.ReadInt64LittleEndian(rec.AsSpan(vo, 8)) & 0xffffffffffff;
                                int nl = rec[vo + 64], ns = rec[vo + 65];
                                // Namespace 2 short names are skipped so the long name is kept;
                                // when several names qualify, the last one read wins.
                                if (nl > 0 && vo + 66 + nl * 2 <= off + len && ns != 2) name = Encoding.Unicode.GetString(rec, vo + 66, nl * 2);
                            }
                        }
                        else if (type == 0x80 && nameLen == 0 && !isDirectory)
                        {
                            if (!nonRes)
                            {
                                int dlen = BinaryPrimitives.ReadInt32LittleEndian(rec.AsSpan(off + 16, 4));
                                int doff = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 20, 2));
                                // The callback turns an offset inside the record into a run at the
                                // absolute volume offset abs + at.
                                if (dlen > 0 && doff + dlen <= len) { size = dlen; runs = NtfsScanner.ResidentRuns(rec, sector, off + doff, dlen, (at, n) => [new(abs + at, n)]); }
                            }
                            // A non-resident header is 64 bytes; a shorter attribute is passed over.
                            else if (len >= 64)
                            {
                                // For non-resident data, the real size sits at offset 48 and the
                                // run list offset at 32 of the attribute header.
                                size = BinaryPrimitives.ReadInt64LittleEndian(rec.AsSpan(off + 48, 8));
                                int po = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 32, 2));
                                runs = ParseRuns(rec, off + po, off + len, cluster, size);
                            }
                        }
                        off += len;
                    }
                    if (!string.IsNullOrWhiteSpace(name) && !IsNtfsSystemName(name))
                        entries[rid] = new OldEntry(rid, parent, Sanitize(name!), isDirectory, size, runs, abs);
                }
                pos += n; processed += n;
                // The raw pass fills 0–80% of the bar; the entry pass below fills 80–100%.
                progress?.Report(new ScanProgress(processed, total, total > 0 ? (int)Math.Min(80, processed * 80 / total) : 0, L.T("UnformatPhase")));
            }
        }

        int processedEntries = 0;
        int entryCount = Math.Max(1, entries.Count);
        foreach (var e in entries.Values)
        {
            if (ct.IsCancellationRequested) yield break;
            // Progress is reported once every 128 entries.
            if ((++processedEntries & 127) == 0)
                progress?.Report(new ScanProgress(processedEntries, entryCount, 80 + (int)Math.Min(20, processedEntries * 20L / entryCount), L.T("UnformatPhase")));
            // Directories, empty files and files without usable runs produce no result, though
            // directories still serve as path parts.
            if (e.Directory || e.Size <= 0 || e.Runs is not { Count: > 0 }) continue;
            string path = BuildPath(e.ParentId, entries);
            string ext = Path.GetExtension(e.Name).TrimStart('.').ToLowerInvariant();
            yield return new FoundFile(e.Runs[0].Offset, e.Size, ext, e.Name, L.T("ChanceUncertain"), path, e.Runs,
                RecoverySource.UnformatMetadata, IntegrityState.Unknown);
        }
        progress?.Report(new ScanProgress(entryCount, entryCount, 100, L.T("UnformatPhase")));
    }

    /// <summary>
    /// Follows parent links up to record 5, the NTFS root, or until a parent is missing or repeats.
    /// With parent 40 named "b", whose parent 30 is "a", whose parent is 5, the result is "\a\b\".
    /// </summary>
    private static string BuildPath(long parent, Dictionary<long, OldEntry> entries)
    {
        var stack = new Stack<string>();
        var seen = new HashSet<long>();
        long cur = parent;
        while (cur >= 0 && cur != 5 && seen.Add(cur) && entries.TryGetValue(cur, out var e))
        {
            if (e.Directory && !string.IsNullOrWhiteSpace(e.Name) && e.Name != ".") stack.Push(e.Name);
            cur = e.ParentId;
        }
        return stack.Count == 0 ? "\\" : "\\" + string.Join("\\", stack) + "\\";
    }

    /// <summary>
    /// Decodes an NTFS run list: the header's low nibble is the length-field size and its high
    /// nibble the offset-field size, and each offset is a signed delta from the previous cluster.
    /// Header 0x21 with length 0x10 and offset bytes 00 01 gives 16 clusters at cluster 256, which
    /// is byte 1,048,576 with 4096-byte clusters.
    /// </summary>
    private static List<DataRun>? ParseRuns(byte[] r, int p, int end, long cluster, long size)
    {
        var runs = new List<DataRun>();
        long lcn = 0, left = size;
        while (p < end && r[p] != 0 && left > 0)
        {
            byte h = r[p++]; int lenSize = h & 15, offSize = h >> 4;
            // A zero offset size, as for a sparse run, or a field overrunning the attribute
            // rejects the whole list.
            if (lenSize == 0 || lenSize > 8 || offSize == 0 || offSize > 8 || p + lenSize + offSize > end) return null;
            long clusters = ReadUnsigned(r, p, lenSize); p += lenSize;
            long delta = ReadSigned(r, p, offSize); p += offSize;
            lcn += delta;
            if (clusters <= 0 || lcn < 0) return null;
            // The last run is cut to what remains of the file size.
            long logical = Math.Min(left, clusters * cluster);
            runs.Add(new DataRun(lcn * cluster, logical)); left -= logical;
        }
        // The runs must cover the size exactly; otherwise null is returned.
        return left == 0 ? runs : null;
    }

    private static long ReadUnsigned(byte[] b, int p, int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)b[p + i] << (8 * i); return v; }
    /// <summary>
    /// Sign-extends fields shorter than eight bytes: a single byte 0xFF reads as -1.
    /// </summary>
    private static long ReadSigned(byte[] b, int p, int n) { long v = ReadUnsigned(b, p, n); if ((b[p + n - 1] & 0x80) != 0 && n < 8) v |= -1L << (8 * n); return v; }
    /// <summary>
    /// Names starting with "$" and the "System Volume Information" folder are left out.
    /// </summary>
    private static bool IsNtfsSystemName(string n) => string.IsNullOrWhiteSpace(n) || n.StartsWith("$", StringComparison.Ordinal) || n.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase);
    private static string Sanitize(string n)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        // A name that is blank after replacement falls back to a fixed placeholder.
        return string.IsNullOrWhiteSpace(n) ? "recovered_metadata" : n;
    }

    /// <summary>
    /// One parsed FILE record, kept by record id until paths can be built.
    /// </summary>
    private sealed record OldEntry(long RecordId, long ParentId, string Name, bool Directory, long Size, List<DataRun>? Runs, long RecordOffset);
}
