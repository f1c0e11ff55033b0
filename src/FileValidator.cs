/*
 * Checks whether recovered bytes look like an intact file of the stated type and returns an
 * IntegrityState. Both Validate overloads wrap the volume in a Reader delegate and pass it to
 * ValidateCore, which picks a format check by type. Each check reads only the headers, chunks or
 * tails it needs. Any exception raised during a check becomes Uncertain.
 */
using System.Buffers.Binary;
using System.Text;

namespace Undelete4Free;

public static class FileValidator
{
    public static IntegrityState Validate(RawVolume v, FoundFile f)
    {
        try
        {
            // Reads go through ReadLogical, so offsets count from the file's start across all of
            // its runs.
            return ValidateCore((logical, count) =>
                ReadLogical(v, f, logical, count), f.Length, f.Type);
        }
        catch { return IntegrityState.Uncertain; }
    }

    public static IntegrityState Validate(RawVolume v, long offset, long length, string type)
    {
        try { return ValidateCore((logical, count) =>
            { byte[] b = new byte[count]; return (b, v.Read(offset + logical, b, count)); }, length, type); }
        catch { return IntegrityState.Uncertain; }
    }

    private static IntegrityState ValidateCore(Reader read, long length, string type)
    {
        // A zero or negative length is Damaged for every type, even unknown ones.
        if (length <= 0) return IntegrityState.Damaged;
        return type.ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => ValidateJpeg(read, length),
            "png" => ValidatePng(read, length),
            "pdf" => ValidatePdf(read, length),
            "zip" or "docx" or "xlsx" or "pptx" => ValidateZip(read, length),
            _ => IntegrityState.Unknown
        };
    }

    /// <summary>
    /// Returns the buffer plus the number of bytes actually read, which may be fewer than
    /// requested.
    /// </summary>
    private delegate (byte[] Data, int Count) Reader(long offset, int count);

    private static IntegrityState ValidateJpeg(Reader read, long length)
    {
        // Only the first 1 MiB is scanned for markers, so a frame or scan header beyond it leaves
        // the result Damaged.
        var start = read(0, (int)Math.Min(length, 1 << 20));
        var h = start.Data;
        if (start.Count < 4 || h[0] != 0xFF || h[1] != 0xD8 || h[2] != 0xFF) return IntegrityState.Damaged;
        bool sos = false, sof = false;
        int i = 2;
        while (i + 3 < start.Count)
        {
            if (h[i] != 0xFF) { i++; continue; }
            while (i < start.Count && h[i] == 0xFF) i++;
            if (i >= start.Count) break;
            byte m = h[i++];
            if (m == 0xD9) break;
            if (m == 0xDA) { sos = true; break; }
            // Restart markers 0xD0 to 0xD7 and 0x01 carry no length field, so the scan moves
            // straight on.
            if (m is >=0xD0 and <=0xD7 or 1) continue;
            if (i + 1 >= start.Count) break;
            // The segment length is big-endian and includes its own two bytes, so adding len to i
            // lands on the next marker.
            int len = (h[i] << 8) | h[i + 1];
            if (len < 2 || i + len > start.Count) break;
            // These are frame-header markers; 0xC4, 0xC8 and 0xCC are left out because they are
            // not frame headers.
            if (m is 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7 or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF)
                sof = true;
            i += len;
        }
        var tail = read(Math.Max(0, length - 2), 2);
        bool eoi = tail.Count == 2 && tail.Data[0] == 0xFF && tail.Data[1] == 0xD9;
        if (!sof || !sos) return IntegrityState.Damaged;
        return eoi ? IntegrityState.Verified : IntegrityState.Uncertain;
    }

    private static IntegrityState ValidatePng(Reader read, long length)
    {
        // 33 bytes is the 8-byte signature plus a 25-byte IHDR chunk (12 bytes of framing and 13
        // of data).
        if (length < 33) return IntegrityState.Damaged;
        long pos = 0; bool ihdr = false, iend = false; int guard = 0;
        // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC; guard caps the
        // walk at 100,000 chunks.
        while (pos + 12 <= length && guard++ < 100_000)
        {
            var hdr = read(pos, (int)Math.Min(12, length - pos));
            if (pos == 0)
            {
                if (hdr.Count < 8 || !hdr.Data.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10 }))
                    return IntegrityState.Damaged;
                pos = 8; continue;
            }
            if (hdr.Count < 8) return IntegrityState.Uncertain;
            uint len = BinaryPrimitives.ReadUInt32BigEndian(hdr.Data.AsSpan(0, 4));
            // A length over 128 MiB, or one that reaches past the file end, is treated as
            // corruption.
            if (len > 128 * 1024 * 1024 || pos + 12 + len > length) return IntegrityState.Damaged;
            var chunk = read(pos + 4, checked((int)len + 8));
            if (chunk.Count < len + 8) return IntegrityState.Uncertain;
            uint crc = BinaryPrimitives.ReadUInt32BigEndian(chunk.Data.AsSpan(4 + (int)len, 4));
            // The CRC covers the type and data bytes but not the length field.
            if (Crc32Value(chunk.Data.AsSpan(0, 4 + (int)len)) != crc) return IntegrityState.Damaged;
            string type = Encoding.ASCII.GetString(chunk.Data, 0, 4);
            if (type == "IHDR") ihdr = true;
            if (type == "IEND") { iend = true; break; }
            pos += 12 + len;
        }
        // IHDR and IEND together give Verified, while stopping before IEND after an IHDR gives
        // Uncertain.
        return ihdr && iend ? IntegrityState.Verified : ihdr ? IntegrityState.Uncertain : IntegrityState.Damaged;
    }

    private static IntegrityState ValidatePdf(Reader read, long length)
    {
        var h = read(0, (int)Math.Min(1024, length));
        if (h.Count < 5 || !h.Data.AsSpan(0, 5).SequenceEqual("%PDF-"u8)) return IntegrityState.Damaged;
        // Searches only the last 8 KiB, or the whole file if it is smaller, for the %%EOF marker.
        var tail = read(Math.Max(0, length - Math.Min(length, 8192)), (int)Math.Min(length, 8192));
        return tail.Count > 0 && IndexOf(tail.Data.AsSpan(0, tail.Count), "%%EOF"u8) >= 0 ? IntegrityState.Verified : IntegrityState.Uncertain;
    }

    private static IntegrityState ValidateZip(Reader read, long length)
    {
        var h = read(0, 4);
        if (h.Count < 4 || h.Data[0] != 0x50 || h.Data[1] != 0x4B || h.Data[2] != 3 || h.Data[3] != 4) return IntegrityState.Damaged;
        // 65,557 is the 22-byte end-of-central-directory record plus the 65,535-byte maximum
        // comment, so the PK 05 06 signature must fall inside this window.
        var tail = read(Math.Max(0, length - Math.Min(length, 65_557)), (int)Math.Min(length, 65_557));
        return tail.Count > 0 && IndexOf(tail.Data.AsSpan(0, tail.Count), stackalloc byte[] { 0x50, 0x4B, 5, 6 }) >= 0
            ? IntegrityState.Verified : IntegrityState.Uncertain;
    }

    private static uint Crc32Value(ReadOnlySpan<byte> data)
    {
        uint c = 0xFFFFFFFF;
        // This is the bitwise reflected CRC-32 with polynomial 0xEDB88320, the variant that PNG
        // chunks use.
        foreach (byte b in data) { c ^= b; for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1; }
        return ~c;
    }
    private static int IndexOf(ReadOnlySpan<byte> h, ReadOnlySpan<byte> n)
    { for (int i = 0; i <= h.Length - n.Length; i++) if (h.Slice(i, n.Length).SequenceEqual(n)) return i; return -1; }

    /// <summary>
    /// Runs are walked in order, subtracting each run's length until the logical offset falls
    /// inside one. For runs of 100 and 200 bytes, logical 150 maps to the second run's Offset plus
    /// 50. With no runs, the file is read as one contiguous range.
    /// </summary>
    private static (byte[] Data, int Count) ReadLogical(RawVolume v, FoundFile f, long logical, int count)
    {
        byte[] b = new byte[count];
        if (f.Runs is not { Count: > 0 }) return (b, v.Read(f.Offset + logical, b, count));
        long off = logical; int done = 0;
        foreach (var r in f.Runs)
        {
            if (off >= r.Length) { off -= r.Length; continue; }
            long physical = r.Offset + off; long remaining = r.Length - off;
            int want = (int)Math.Min(count - done, remaining);
            byte[] part = new byte[want]; int got = v.Read(physical, part, want);
            Buffer.BlockCopy(part, 0, b, done, got); done += got;
            // A short read ends the copy, so Count reports only the bytes gathered before the gap.
            if (got < want || done == count) break;
            off = 0;
        }
        return (b, done);
    }
}
