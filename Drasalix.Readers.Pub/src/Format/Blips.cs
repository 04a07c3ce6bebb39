/*
 * Turns the picture entries under a drawing-group record into MIME-typed byte arrays. Load finds
 * the store child (0xF001) and hands each 0xF007 entry to LoadOne. LoadOne reads the blip either
 * inline after the entry or from the separate delay buffer at a stored offset. ReadBlip then
 * decodes the blip header and body: metafiles may be zlib-inflated and WMF gets a placeable
 * header, while DIB bodies get a BMP file header. Entries that fail with the caught exception
 * types still fill a null slot, so list positions follow entry order.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Drasalix.Readers.Pub.Format;

/// <summary>
/// Loader for OfficeArt blip images (BStoreContainer).
/// </summary>
public static class Blips
{
    /// <summary>
    /// Walks the BStoreContainer children once and returns picture data
    /// indexed 0-based (fbsp.Index is 1-based).
    /// </summary>
    public static List<Picture?> Load(byte[] escher, ArtRecord dgg, byte[]? delay)
    {
        var result = new List<Picture?>();
        // A null dgg or a missing store yields an empty list rather than an error.
        var bstore = dgg?.Child(0xF001);
        if (bstore is null) return result;
        foreach (var r in bstore.All(0xF007))
        {
            // A failing entry becomes null instead of being dropped, so slot i still matches the
            // i-th 0xF007 child; exception types other than the three listed propagate to the
            // caller.
            try { result.Add(LoadOne(escher, r, delay)); }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException) { result.Add(null); }
        }
        return result;
    }

    private static Picture? LoadOne(byte[] escher, ArtRecord fbse, byte[]? delay)
    {
        // AsSpan throws ArgumentOutOfRangeException, an ArgumentException, when the body lies
        // outside the buffer; Load catches it.
        var b = escher.AsSpan(fbse.BodyStart, fbse.BodyLength);
        // Bodies under 36 bytes cannot hold the fixed fields read below, which reach up to byte
        // 35.
        if (b.Length < 36) return null;
        // The value at 20 is only tested for zero, the value at 28 is a position in the delay
        // buffer, and byte 33 is the name length.
        uint cb = BinaryPrimitives.ReadUInt32LittleEndian(b[20..]);
        uint off = BinaryPrimitives.ReadUInt32LittleEndian(b[28..]);
        byte nameLen = b[33];
        // The blip begins after the 36 fixed bytes and the name; for example, nameLen 0 gives 36.
        int after = 36 + nameLen;
        // Inline blip record follows the FBSE.
        if (fbse.BodyLength > after + 8)
            return ReadBlip(escher, fbse.BodyStart + after);
        // Otherwise: external delay-stream block.
        if (delay is null || cb == 0 || off >= (uint)delay.Length) return null;
        // Reached when the body holds no more than a bare 8-byte header past the name.
        return ReadBlip(delay, (int)off);
    }

    public static Picture? ReadBlip(byte[] d, int p)
    {
        // The full 8-byte header is needed: 2 bytes options, 2 bytes type, 4 bytes length.
        if (p + 8 > d.Length) return null;
        ushort opt = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p));
        ushort type = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p + 2));
        int total = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p + 4));
        // inst is the upper 12 bits of the options word. end clamps the body to the buffer, so an
        // overlong length is truncated rather than rejected: p=100, total=500 and a 400-byte
        // buffer give q=108 and end=400.
        int inst = opt >> 4, q = p + 8, end = Math.Min(d.Length, q + total);
        // A negative length from the uint cast, or an overflowing q + total, leaves end at or
        // before q.
        if (end <= q) return null;
        // An odd instance marks a second 16-byte identifier, which shifts every later field by 16.
        bool single = (inst & 1) == 1;
        switch (type)
        {
            case 0xF01A: case 0xF01B: case 0xF01C: // EMF/WMF/PICT: MD4 + size fields
            {
                // sd skips the identifier or identifiers. The 34-byte metafile header then holds
                // the raw size at 0, a 16-byte bounds rectangle at 4 and the compression byte at
                // 32.
                int sd = q + 16 + (single ? 16 : 0);
                if (sd + 34 > end) return null;
                int rawSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(sd));
                // Only compression value 0 triggers inflation; any other value leaves the bytes as
                // stored.
                byte comp = d[sd + 32];
                byte[] data = d[(sd + 34)..end];
                if (comp == 0)
                {
                    using var ms = new MemoryStream(data);
                    using var z = new ZLibStream(ms, CompressionMode.Decompress);
                    using var o = new MemoryStream();
                    // A positive declared size caps inflation in 80 KB chunks; for example,
                    // rawSize 100000 reads 81920 bytes and then 18080. Without a declared size the
                    // whole stream is inflated.
                    if (rawSize > 0)
                    {
                        // Inflate no further than the declared uncompressed size.
                        var buf = new byte[81920];
                        int n;
                        while (o.Length < rawSize && (n = z.Read(buf, 0, (int)Math.Min(buf.Length, rawSize - o.Length))) > 0)
                            o.Write(buf, 0, n);
                    }
                    else z.CopyTo(o);
                    data = o.ToArray();
                }
                // Data longer than the declared size is trimmed; shorter data is kept as is.
                if (rawSize > 0 && data.Length > rawSize) Array.Resize(ref data, rawSize);
                // Only WMF gets the placeable header, built from the rectangle at sd + 4.
                if (type == 0xF01B) data = WithPlaceableHeader(data, d.AsSpan(sd + 4, 16));
                string mime = type switch { 0xF01A => "image/emf", 0xF01B => "image/wmf", _ => "image/pict" };
                return new(mime, data);
            }
            case 0xF01D or 0xF01E or 0xF01F or 0xF029 or 0xF02A: // JPEG / PNG / DIB / TIFF / CMYK JPEG
            {
                // Bitmap blips carry one tag byte after the identifier, so data starts at q + 17,
                // or at q + 33 with the second identifier.
                int ds = q + 16 + (single ? 16 : 0) + 1; // +1 = tag byte
                if (ds >= end) return null;
                var data = d[ds..end];
                // 0xF01D and 0xF02A both reach the JPEG arm.
                return type switch
                {
                    0xF01E => new Picture("image/png", data),
                    0xF029 => new Picture("image/tiff", data),
                    0xF01F => new Picture("image/bmp", DibToBmp(data)), // DIB → wrap with BITMAPFILEHEADER
                    _ => new Picture("image/jpeg", data),
                };
            }
            // Any other record type yields null.
            default: return null;
        }
    }

    /// <summary>
    /// Returns the WMF data with a synthesised placeable header (built from
    /// <paramref name="rcBounds"/>) unless it already starts with one.
    /// </summary>
    static byte[] WithPlaceableHeader(byte[] wmf, ReadOnlySpan<byte> rcBounds)
    {
        // A leading 32-bit placeable magic means the data already has the header, so it is
        // returned untouched.
        if (wmf.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(wmf) == 0x9AC6CDD7u)
            return wmf; // already placeable
        // The rectangle holds four little-endian 32-bit values: left, top, right, bottom.
        int left = BinaryPrimitives.ReadInt32LittleEndian(rcBounds);
        int top = BinaryPrimitives.ReadInt32LittleEndian(rcBounds[4..]);
        int right = BinaryPrimitives.ReadInt32LittleEndian(rcBounds[8..]);
        int bottom = BinaryPrimitives.ReadInt32LittleEndian(rcBounds[12..]);
        // Bounding box clamped to 16 bits, inch=1440.
        var hdr = new byte[22];
        BinaryPrimitives.WriteUInt32LittleEndian(hdr, 0x9AC6CDD7u);
        // Clamping stops values outside −32768..32767 from wrapping in the cast; for example,
        // 40000 becomes 32767.
        BinaryPrimitives.WriteInt16LittleEndian(hdr.AsSpan(6), (short)Math.Clamp(left, short.MinValue, short.MaxValue));
        BinaryPrimitives.WriteInt16LittleEndian(hdr.AsSpan(8), (short)Math.Clamp(top, short.MinValue, short.MaxValue));
        BinaryPrimitives.WriteInt16LittleEndian(hdr.AsSpan(10), (short)Math.Clamp(right, short.MinValue, short.MaxValue));
        BinaryPrimitives.WriteInt16LittleEndian(hdr.AsSpan(12), (short)Math.Clamp(bottom, short.MinValue, short.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(14), 1440);
        // checksum: XOR of words 0..9
        ushort cs = 0;
        // Covers the ten words at offsets 0..18, that is, everything before the checksum slot.
        for (int i = 0; i < 20; i += 2) cs ^= BinaryPrimitives.ReadUInt16LittleEndian(hdr.AsSpan(i));
        BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(20), cs);
        // Returns a new array with the header placed in front of the metafile bytes.
        return [.. hdr, .. wmf];
    }

    /// <summary>
    /// Wrap a DIB (BITMAPINFOHEADER + masks + pixels) in a BITMAPFILEHEADER.
    /// </summary>
    public static byte[] DibToBmp(byte[] dib)
    {
        // Input shorter than a 40-byte info header is returned without a file header.
        if (dib.Length < 40) return dib;
        int size = BinaryPrimitives.ReadInt32LittleEndian(dib);
        int bits = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
        // Compression and colour count are read only when the header size shows that those fields
        // exist.
        int comp = size >= 20 ? BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(16)) : 0;
        int clr = size >= 36 ? BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(32)) : 0;
        // A palette applies at 8 bits or fewer: an explicit count wins, else 2^bits entries of 4
        // bytes each. For example, 8 bits with count 0 gives 1024 bytes.
        int pal = bits <= 8 ? (clr > 0 ? clr : bits > 0 ? 1 << bits : 0) * 4 : 0;
        // The three 4-byte masks add 12 bytes ahead of the pixels.
        if (comp == 3 && size == 40) pal += 12; // BI_BITFIELDS with BITMAPINFOHEADER
        // The pixel offset counts the 14-byte file header, the info header and the palette or
        // masks; for example, 24-bit data with size 40 gives 54.
        int off = 14 + size + pal;
        var bmp = new byte[14 + dib.Length];
        // This is the 'BM' signature; the reserved bytes 6..9 stay zero.
        bmp[0] = 0x42; bmp[1] = 0x4D;
        // The file size covers the 14 added bytes plus the whole DIB.
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), off);
        dib.CopyTo(bmp, 14);
        return bmp;
    }

    public sealed record Picture(string MimeType, byte[] Bytes);
}
