/*
 * Finds deleted files on an NTFS volume by reading its master file table directly. TryGeometry
 * takes the sector, cluster and record sizes from the boot sector, and the table's own run list
 * from its first record. ScanDeleted then reads each record from 5 upward through ReadStream,
 * repairs it with Fixup, and takes the name, parent and unnamed data stream from its attributes.
 * Every named record, live or deleted, goes into one dictionary that BuildPath walks to make
 * folder paths. Deleted files whose path is already complete are yielded at once and the rest
 * after the loop, each with volume ranges from ParseRuns or, for resident data, ResidentRuns.
 */
using System.Buffers.Binary;
using System.Text;

namespace Undelete4Free;

/// <summary>
/// NTFS metadata scan for deleted files. The $MFT is read record by record;
/// every named record is kept so that folder paths can be rebuilt, and deleted
/// files with a data stream are reported together with their data runs.
/// </summary>
public static class NtfsScanner
{
    /// <summary>
    /// Nothing is read until enumeration starts, and cancellation ends the sequence without an
    /// exception. Records below resumeRecord are still parsed so their folders can name later
    /// paths, but they are neither reported nor counted in progress.
    /// </summary>
    public static IEnumerable<FoundFile> ScanDeleted(
        RawVolume v, IProgress<ScanProgress>? progress,
        CancellationToken ct, long resumeRecord = 5)
    {
        if (!TryGeometry(v, out int bps, out long cluster, out int recordSize,
                         out var mftRuns, out long mftLength)) yield break;
        // The record count rounds down: a 262,144-byte table with 1,024-byte records gives 256
        // ids.
        long records = Math.Max(1, mftLength / recordSize);
        var entries = new Dictionary<long, Entry>();
        var emitted = new HashSet<long>();
        // A resume point at the record count suppresses every report, while the loop still reads
        // all records.
        resumeRecord = Math.Clamp(resumeRecord, 5, records);
        // One buffer is reused for every record; entries keep only strings, numbers and run lists
        // taken from it, never the buffer itself.
        var rec = new byte[recordSize];

        for (long id = 5; id < records; id++)
        {
            if (ct.IsCancellationRequested) yield break;
            long baseOff = id * recordSize;
            // A record is parsed only if it was read in full, starts with the FILE signature and
            // passes the sector check in Fixup; any other record is skipped silently, and it also
            // triggers no progress report.
            if (ReadStream(v, mftRuns, baseOff, rec, recordSize) &&
                rec[0] == (byte)'F' && rec[1] == (byte)'I' &&
                rec[2] == (byte)'L' && rec[3] == (byte)'E' && Fixup(rec, bps))
            {
                // Header flags: bit 0 set means the record is in use, so a clear bit marks it
                // deleted; bit 1 marks a directory.
                ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(22, 2));
                bool inUse = (flags & 1) != 0;
                bool dir = (flags & 2) != 0;
                string? name = null; long pid = -1;
                long size = 0; List<DataRun>? runs = null;
                // Offset 20 holds the first attribute; the walk stops at the 0xFFFFFFFF end
                // marker, at a length under 16, or at an attribute running past the record, so a
                // damaged chain cannot loop or overrun.
                int off = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(20, 2));
                while (off >= 0 && off + 24 <= rec.Length)
                {
                    uint type = BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(off, 4));
                    if (type == 0xFFFFFFFF) break;
                    int len = BinaryPrimitives.ReadInt32LittleEndian(rec.AsSpan(off + 4, 4));
                    if (len < 16 || off + len > rec.Length) break;
                    bool nonResident = rec[off + 8] != 0;
                    byte nameLength = rec[off + 9];
                    // Type 0x30 is the resident file-name attribute; its body starts with the
                    // parent reference, whose low 48 bits are the record number and whose top 16
                    // bits are a sequence number, and bytes 64 and 65 hold the name length in
                    // UTF-16 characters and the namespace.
                    if (type == 0x30 && !nonResident)
                    {
                        int attrLen = BinaryPrimitives.ReadInt32LittleEndian(rec.AsSpan(off + 16, 4));
                        int content = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 20, 2));
                        // 66 bytes is the fixed part of the body before the name characters.
                        if (content + attrLen <= len && attrLen >= 66)
                        {
                            int p = off + content;
                            pid = BinaryPrimitives.ReadInt64LittleEndian(rec.AsSpan(p, 8)) & 0x0000FFFFFFFFFFFF;
                            byte nl = rec[p + 64], ns = rec[p + 65];
                            // Namespace 2 is the DOS short name, which is skipped; with several
                            // names the last accepted one wins, while pid comes from the last
                            // file-name attribute read, whatever its namespace.
                            if (nl > 0 && p + 66 + nl * 2 <= off + len && ns != 2)
                                name = Encoding.Unicode.GetString(rec, p + 66, nl * 2);
                        }
                    }
                    else if (type == 0x80 && nameLength == 0 && !dir)
                    {
                        // Only the unnamed data attribute of a non-directory is used, so alternate
                        // streams change neither size nor runs; resident data lies inside the
                        // record, and its size is the body length.
                        if (!nonResident)
                        {
                            int resLen = BinaryPrimitives.ReadInt32LittleEndian(rec.AsSpan(off + 16, 4));
                            int content = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 20, 2));
                            if (resLen > 0 && content + resLen <= len)
                            {
                                size = resLen;
                                // baseOff + at turns an offset inside this record into an offset
                                // in the table stream; if the map returns null, runs is null and
                                // the file is not reported.
                                runs = ResidentRuns(rec, bps, off + content, resLen,
                                    (at, n) => TryMapStreamOffset(mftRuns, baseOff + at, n, out var mapped) ? mapped : null);
                            }
                        }
                        // A non-resident header is 64 bytes; a shorter attribute is passed over.
                        else if (len >= 64)
                        {
                            // In the non-resident header, offset 48 holds the real data size and
                            // offset 32 the start of the mapping pairs relative to the attribute;
                            // pairs are read only up to the attribute end.
                            size = BinaryPrimitives.ReadInt64LittleEndian(rec.AsSpan(off + 48, 8));
                            int mapping = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(off + 32, 2));
                            runs = ParseRuns(rec, off + mapping, off + len, cluster, size);
                        }
                    }
                    off += len;
                }
                // Records without an accepted name are dropped, so they are neither reported nor
                // usable as path parents.
                if (!string.IsNullOrWhiteSpace(name))
                {
                    var entry = new Entry(id, pid, Sanitize(name!), !inUse, dir, size, runs);
                    entries[id] = entry;
                    // Size >= 0 rejects a negative size read from the header; a zero-size stream
                    // yields no runs and so is never reported.
                    if (id >= resumeRecord && entry.Deleted && !entry.Directory &&
                        entry.Size >= 0 && entry.Runs is { Count: > 0 })
                    {
                        var path = BuildPath(entry.ParentId, entries, out bool complete);
                        // A path that does not reach the root means a folder on it is not known
                        // yet, so the file waits for the final pass.
                        if (complete)
                        {
                            emitted.Add(id);
                            string ext = Path.GetExtension(entry.Name).TrimStart('.').ToLowerInvariant();
                            // The first run's volume offset is the file's start; the extension is
                            // lower case without the dot, and empty when the name has none.
                            yield return new FoundFile(entry.Runs[0].Offset, entry.Size, ext,
                                entry.Name, L.T("ChanceGood"), path, entry.Runs,
                                RecoverySource.RecentMetadata, IntegrityState.Unknown);
                        }
                    }
                }
                // Progress is reported every 1,024 ids: id 2,048 of 4,096 records reports 50
                // percent.
                if (id >= resumeRecord && (id & 1023) == 0)
                    progress?.Report(new ScanProgress(id, records,
                        (int)Math.Min(100, id * 100 / records), L.T("RecentPhase")));
            }
        }

        // Entries whose parent directory was not yet known are reported once
        // all records have been read, so child entries may precede their parents.
        foreach (var entry in entries.Values)
        {
            if (ct.IsCancellationRequested) yield break;
            // The same filters as in the loop apply, and ids already emitted are skipped, so no
            // file is yielded twice.
            if (entry.Id < resumeRecord || emitted.Contains(entry.Id) || !entry.Deleted ||
                entry.Directory || entry.Size < 0 || entry.Runs is not { Count: > 0 }) continue;
            // Here the path may stop short of the root; it then starts at the highest folder that
            // is known.
            var path = BuildPath(entry.ParentId, entries, out _);
            string ext = Path.GetExtension(entry.Name).TrimStart('.').ToLowerInvariant();
            yield return new FoundFile(entry.Runs[0].Offset, entry.Size, ext,
                entry.Name, L.T("ChanceGood"), path, entry.Runs,
                RecoverySource.RecentMetadata, IntegrityState.Unknown);
        }
        // The final 100 percent report is sent only when the scan was not cancelled.
        progress?.Report(new ScanProgress(records, records, 100, L.T("RecentPhase")));
    }

    private static string BuildPath(long parent, Dictionary<long, Entry> entries, out bool complete)
    {
        // Walks up from the parent until it reaches the root (5), an unknown id, or an id seen
        // before, so cycles end. For example, 40→30→5 named "b" and "a" gives "\a\b\".
        // complete tells whether the walk reached the root.
        var parts = new Stack<string>();
        var visited = new HashSet<long>();
        long current = parent;
        // A negative parent ends the walk with complete false; names are pushed child first and a
        // Stack enumerates the last push first, so the join lists folders from the root down.
        while (current >= 0 && current != 5 && visited.Add(current) &&
               entries.TryGetValue(current, out var directory))
        {
            if (!string.IsNullOrWhiteSpace(directory.Name) && directory.Name != ".")
                parts.Push(directory.Name);
            current = directory.ParentId;
        }
        complete = current == 5;
        // With no named folder found, the result is a lone backslash whether or not the root was
        // reached.
        return parts.Count == 0 ? "\\" : "\\" + string.Join("\\", parts) + "\\";
    }

    private static bool TryGeometry(RawVolume v, out int bps, out long cluster,
                                    out int recordSize, out List<DataRun> mftRuns,
                                    out long mftLength)
    {
        // The outs are set first so every early false return leaves them defined.
        bps = 0; cluster = 0; recordSize = 0;
        mftRuns = []; mftLength = 0;
        var boot = new byte[512];
        try
        {
            // The OEM identifier at bytes 3 to 10 must read NTFS followed by four spaces; a short
            // read or any exception from the read counts as not NTFS.
            if (v.Read(0, boot, boot.Length) < boot.Length ||
                Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ") return false;
        }
        catch { return false; }
        // Bytes per sector at 11 and sectors per cluster at 13: 512 and 8 give 4,096-byte
        // clusters.
        bps = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11, 2));
        int spc = boot[13];
        if (bps <= 0 || spc <= 0) return false;
        cluster = (long)bps * spc;
        long mftCluster = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(48, 8));
        // Byte 64 is signed: a negative n means 2^-n bytes per record, so -10 gives 1,024, and a
        // positive value counts clusters.
        sbyte encodedRecord = unchecked((sbyte)boot[64]);
        recordSize = encodedRecord < 0 ? 1 << -encodedRecord : checked((int)(encodedRecord * cluster));
        if (recordSize is < 512 or > 65_536) return false;
        // Byte 48 is the cluster of the table's first record, which describes the table itself.
        long mftOffset = mftCluster * cluster;
        var first = new byte[recordSize];
        try { if (v.Read(mftOffset, first, recordSize) < recordSize || !Fixup(first, bps)) return false; }
        catch { return false; }
        int off = BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(20, 2));
        // The bound of 56 keeps the size read at attribute offset 48 inside the record.
        while (off + 56 <= first.Length)
        {
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(first.AsSpan(off, 4));
            if (type == 0xFFFFFFFF) break;
            int len = BinaryPrimitives.ReadInt32LittleEndian(first.AsSpan(off + 4, 4));
            if (len < 16 || off + len > first.Length) break;
            // The first unnamed non-resident data attribute gives the table's real length and run
            // list and ends the search.
            if (type == 0x80 && first[off + 8] != 0 && first[off + 9] == 0)
            {
                mftLength = BinaryPrimitives.ReadInt64LittleEndian(first.AsSpan(off + 48, 8));
                int mapping = BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(off + 32, 2));
                mftRuns = ParseRuns(first, off + mapping, off + len, cluster, mftLength) ?? [];
                break;
            }
            off += len;
        }
        // Without usable runs, the table is treated as one contiguous range from its start, capped
        // at the volume end and at 1 GiB (1,073,741,824 bytes).
        if (mftLength <= 0 || mftRuns.Count == 0)
        {
            mftLength = Math.Min(Math.Max(0L, v.Length - mftOffset), 1024L << 20);
            mftRuns = [new DataRun(mftOffset, mftLength)];
        }
        // False only when no bytes remain, as when the table start lies at or past the volume end.
        return mftLength > 0;
    }

    /// <summary>
    /// Reads a logical range of a run-listed stream from the volume: with 4,096-byte runs at A and
    /// B, offset 3,072 and count 2,048 read 1,024 bytes at A+3,072, then 1,024 at B. A short read,
    /// an IOException or runs ending early give false, possibly with part of dest filled; other
    /// exception types are not caught.
    /// </summary>
    private static bool ReadStream(RawVolume v, IReadOnlyList<DataRun> runs,
                                   long streamOffset, byte[] dest, int count)
    {
        int copied = 0;
        long logical = 0;
        foreach (var run in runs)
        {
            if (copied >= count) break;
            long runEnd = logical + run.Length;
            if (streamOffset >= runEnd) { logical = runEnd; continue; }
            long skip = Math.Max(0, streamOffset - logical);
            int n = (int)Math.Min(count - copied, run.Length - skip);
            if (n <= 0) { logical = runEnd; continue; }
            var tmp = new byte[n];
            int got;
            try { got = v.Read(run.Offset + skip, tmp, n); }
            catch (IOException) { return false; }
            if (got != n) return false;
            Buffer.BlockCopy(tmp, 0, dest, copied, n);
            // streamOffset moves with the copy, so the next run is read from its own start.
            copied += n; streamOffset += n; logical = runEnd;
        }
        return copied == count;
    }

    /// <summary>
    /// Uses the same walk as ReadStream but returns volume ranges instead of reading; if the runs
    /// end before length bytes are covered, mapped is emptied and false returned. A zero length
    /// succeeds with an empty list once a run reaches the offset.
    /// </summary>
    private static bool TryMapStreamOffset(IReadOnlyList<DataRun> runs, long streamOffset,
                                           long length, out List<DataRun> mapped)
    {
        mapped = [];
        long logical = 0;
        long remaining = length;
        foreach (var run in runs)
        {
            long runEnd = logical + run.Length;
            if (streamOffset >= runEnd) { logical = runEnd; continue; }
            long skip = Math.Max(0, streamOffset - logical);
            long n = Math.Min(remaining, run.Length - skip);
            if (n > 0)
            {
                mapped.Add(new DataRun(run.Offset + skip, n));
                remaining -= n;
                streamOffset += n;
            }
            if (remaining <= 0) return true;
            logical = runEnd;
        }
        mapped.Clear();
        return false;
    }

    /// <summary>
    /// Volume ranges of the resident bytes [start, start + length) of record r. On disk the last two
    /// bytes of each sector hold the update sequence number; their true bytes are taken from the
    /// update sequence array. map turns a range of the record into volume ranges, or null.
    /// </summary>
    internal static List<DataRun>? ResidentRuns(byte[] r, int sector, int start, int length, Func<int, int, List<DataRun>?> map)
    {
        // Entry i of the update sequence array, at so + 2i, holds the true last two bytes of
        // sector i.
        int so = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(4, 2));
        var runs = new List<DataRun>();
        for (int at = start, end = start + length; at < end;)
        {
            // Each step covers either the bytes up to the current sector's last two bytes or those
            // two bytes. With 512-byte sectors, the range 500 to 520 maps 500 to 510 directly, 510
            // to 512 to array entry 1 at so + 2, then 512 to 520 directly.
            int slot = (at / sector + 1) * sector - 2, n = Math.Min(at < slot ? slot : slot + 2, end) - at;
            if (map(at < slot ? at : so + (at / sector + 1) * 2 + at - slot, n) is not { } part) return null;
            runs.AddRange(part);
            at += n;
        }
        return runs;
    }

    /// <summary>
    /// Decodes NTFS mapping pairs into volume byte ranges. In each header byte, the low nibble is
    /// the width of the length field and the high nibble the width of a signed cluster delta added
    /// to the previous cluster. With 4,096-byte clusters, header 0x21 followed by 10 00 01 is 16
    /// clusters at cluster 256: a run at byte 1,048,576 of 65,536 bytes.
    /// </summary>
    private static List<DataRun>? ParseRuns(byte[] r, int p, int end, long cluster, long size)
    {
        var result = new List<DataRun>();
        long lcn = 0, remainingBytes = size;
        // The list ends at a zero header byte, at the attribute end, or once size is covered; any
        // later pairs are ignored.
        while (p < end && r[p] != 0 && remainingBytes > 0)
        {
            byte h = r[p++];
            int lenBytes = h & 0x0F, offBytes = h >> 4;
            // A missing delta field, which NTFS uses for sparse runs, a field wider than 8 bytes,
            // or fields past end reject the whole list.
            if (lenBytes == 0 || lenBytes > 8 || offBytes == 0 || offBytes > 8 ||
                p + lenBytes + offBytes > end) return null;
            long len = ReadUnsigned(r, p, lenBytes); p += lenBytes;
            long delta = ReadSigned(r, p, offBytes); p += offBytes;
            lcn += delta;
            if (len <= 0 || lcn < 0) return null;
            // The last run is trimmed to the real size: 10,000 bytes over four 4,096-byte clusters
            // keeps 10,000.
            long bytes = Math.Min(remainingBytes, len * cluster);
            result.Add(new DataRun(lcn * cluster, bytes));
            remainingBytes -= bytes;
        }
        // Null unless the runs covered size exactly.
        return remainingBytes == 0L ? result : null;
    }
    private static long ReadUnsigned(byte[] b, int p, int n)
    { long v = 0; for (int i = 0; i < n; i++) v |= (long)b[p + i] << (8 * i); return v; }
    private static long ReadSigned(byte[] b, int p, int n)
    {
        long v = ReadUnsigned(b, p, n);
        // Sign extension from the top bit of the last byte: the single byte 0xFF becomes -1,
        // moving the cluster back by one; an 8-byte value already carries its sign.
        if ((b[p + n - 1] & 0x80) != 0 && n < 8) v |= -1L << (n * 8);
        return v;
    }

    /// <summary>
    /// Checks and undoes the update sequence protection in place. The array at so starts with the
    /// sequence number, followed by one saved pair per sector, and count includes that number, so a
    /// 1,024-byte record with 512-byte sectors has count 3 and checks offsets 510 and 1,022. A
    /// mismatch returns false, possibly after earlier sectors were already restored.
    /// </summary>
    internal static bool Fixup(byte[] r, int sector)
    {
        if (r.Length < 8 || sector <= 0) return false;
        int so = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(4, 2));
        int count = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(6, 2));
        if (so < 0 || so + count * 2 > r.Length || count < 2) return false;
        ushort sig = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(so, 2));
        for (int i = 1; i < count; i++)
        {
            int slot = i * sector - 2;
            if (slot + 2 > r.Length || BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(slot, 2)) != sig) return false;
            r[slot] = r[so + i * 2];
            r[slot + 1] = r[so + i * 2 + 1];
        }
        return true;
    }

    private static string Sanitize(string n)
    {
        // Each character that is invalid in a file name on the running platform becomes an
        // underscore.
        foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return string.IsNullOrWhiteSpace(n) ? "deleted_file" : n;
    }

    /// <summary>
    /// Deleted is the inverse of the in-use flag; Runs is null when no unnamed data stream was
    /// decoded, even if Size was set.
    /// </summary>
    private sealed record Entry(long Id, long ParentId, string Name, bool Deleted,
                                bool Directory, long Size, List<DataRun>? Runs);
}
