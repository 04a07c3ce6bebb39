using System.Buffers.Binary;

namespace Drasalix.Readers.Pub.Format;

public static class Escher
{
    /// <summary>Parse a run of generic Escher records covering [start,end).</summary>
    public static List<ArtRecord> ParseRecords(ReadOnlySpan<byte> d, int start, int end, int depth = 0)
    {
        var list = new List<ArtRecord>();
        int pos = start;
        while (pos + 8 <= end)
        {
            ushort verInst = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(pos));
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(pos + 2));
            // Lengths of 2^31 or more become negative through the cast, and the check below
            // rejects them.
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(pos + 4));
            // Parsing stops at the first invalid header, and nothing after it in the range is
            // returned.
            if (type < 0xF000 || len < 0 || len > end - pos - 8) break;

            var rec = new ArtRecord
            {
                Type = type,
                Version = (byte)(verInst & 0xF),
                Instance = (ushort)(verInst >> 4),
                BodyStart = pos + 8,
                BodyLength = len,
            };
            // Containers (version 0xF) hold child records in their body.
            if (rec.Version == 0xF && depth < 32)
                rec.Children.AddRange(ParseRecords(d, pos + 8, pos + 8 + len, depth + 1));
            list.Add(rec);
            pos += 8 + len;
        }
        return list;
    }

    /// <summary>
    /// Walk a stream of top-level Escher records.  Returns the last
    /// 0xF000 container (or null) and every 0xF002 container together
    /// with the last 4-byte value read before it outside any record.
    /// </summary>
    public static (ArtRecord? BStore, List<(uint DocOffset, ArtRecord Opt)> Opts) ParseStream(byte[] d)
    {
        ArtRecord? bstore = null;
        var opts = new List<(uint, ArtRecord)>();
        int pos = 0;
        uint pendingShapePrimary = 0;
        while (pos + 8 <= d.Length)
        {
            ushort ver = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(pos + 2));
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(pos + 4));
            if ((ver == 0xF000 || ver == 0xF002) && len >= 0 && len <= d.Length - pos - 8)
            {
                // The header was already checked for type and length, so ParseRecords returns
                // exactly one record here and [0] exists.
                var rec = ParseRecords(d, pos, pos + 8 + len)[0];
                if (ver == 0xF000) bstore = rec;
                else opts.Add((pendingShapePrimary, rec));
                pos += 8 + len;
            }
            else
            {
                // A word that does not start a 0xF000/0xF002 record is skipped four bytes at a
                // time. The last such word becomes the offset paired with the next 0xF002
                // container.
                pendingShapePrimary = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(pos));
                pos += 4;
            }
        }
        return (bstore, opts);
    }

    /// <summary>
    /// Parse an OfficeArtFOPT property table: the instance field gives
    /// the count of 6-byte descriptors, which are followed by a
    /// complex-data area holding the payloads of every descriptor with
    /// bit 0x8000 set, in descriptor order.
    /// </summary>
    public static Dictionary<int, ArtProp> ParseFopt(ReadOnlySpan<byte> d, ArtRecord rec)
    {
        var props = new Dictionary<int, ArtProp>();
        int count = rec.Instance;
        int p = rec.BodyStart;
        int end = rec.BodyStart + rec.BodyLength;
        // This uses the declared count even when fewer descriptors fit. The Max(0, ...) below then
        // turns a negative remainder into zero available bytes.
        int complexStart = p + count * 6;

        var descriptors = new List<(int Id, bool IsBlip, bool IsComplex, uint Value)>();
        // Stops early if the body ends before all declared descriptors are read.
        for (int i = 0; i < count && p + 6 <= end; i++, p += 6)
        {
            ushort opid = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(p));
            uint value = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(p + 2));
            descriptors.Add((opid & 0x3FFF, (opid & 0x4000) != 0, (opid & 0x8000) != 0, value));
        }

        foreach (var (id, isBlip, isComplex, value) in descriptors)
        {
            byte[]? complex = null;
            if (isComplex)
            {
                // Each complex payload is clamped to the bytes left in the body, so a truncated
                // table never reads past it. For example, a value of 100 with 40 bytes left takes
                // 40, and every later complex descriptor then gets a null body.
                int avail = (int)Math.Min(value, (uint)Math.Max(0, end - complexStart));
                if (avail > 0) complex = d.Slice(complexStart, avail).ToArray();
                complexStart += avail;
            }
            // A repeated id overwrites the earlier entry, so the last descriptor with that id
            // wins.
            props[id] = new ArtProp(id, isBlip, isComplex, value, complex);
        }
        return props;
    }
}
