/*
 * Decodes a binary property encoding into trees of Prop records and offers keyed lookups over one
 * level of them. ParseChunk reads a length-prefixed chunk and hands its body to Parse, which walks
 * the records in order, reading scalars in place and recursing into nested blocks up to a depth
 * limit. A PropList wraps one parsed level. Its lookups return the first record with a given key.
 * While the thread-static Touched set is assigned, the lookups also add each property they return
 * to it, so callers can see which properties were read.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Drasalix.Readers.Pub.Format;

/// <summary>
/// One record of the property encoding inside document chunks. Scalars are
/// self-sizing fixed-width values; block records carry a length and are either a
/// nested property list or an opaque value.
/// </summary>
public sealed class Prop
{
    /// <summary>
    /// Eleven-bit key taken from the record header: the first byte plus the low three bits of the
    /// second byte.
    /// </summary>
    public int Key { get; init; }
    /// <summary>
    /// Top five bits of the second header byte; ScalarWidth and IsBlockType decide from it how the
    /// record is sized.
    /// </summary>
    public byte Type { get; init; }
    /// <summary>
    /// Little-endian scalar of 2, 4 or 8 bytes; it stays zero for zero-width scalars, 16-byte
    /// scalars and blocks.
    /// </summary>
    public ulong Value { get; init; }
    /// <summary>
    /// Holds the 16 bytes of a 16-byte scalar, the body of an opaque block, or the body of a nested
    /// block that failed to parse.
    /// </summary>
    public byte[]? Bytes { get; init; }
    public List<Prop>? Children { get; init; }
    /// <summary>
    /// Position of the record's two-byte header within the parsed buffer.
    /// </summary>
    public int Offset { get; init; }
    public bool IsBlock => Type >= 0x80 && Type is 0x80 or 0x88 or 0x90 or 0x98 or 0xa0 or 0xc0;
    public int Int => (int)Value;
    public uint UInt => (uint)Value;
    /// <summary>
    /// Only type 0xc0 records give text: the body is read as UTF-16 little-endian and trailing NUL
    /// characters are dropped.
    /// </summary>
    public string? String => Type == 0xc0 && Bytes != null ? Encoding.Unicode.GetString(Bytes).TrimEnd('\0') : null;
}

public sealed class PropList
{
    private readonly List<Prop> _items;

    /// <summary>When set, collects every property that is looked up on this thread.</summary>
    [ThreadStatic]
    public static HashSet<Prop>? Touched;

    public PropList(List<Prop> items) => _items = items;

    public IReadOnlyList<Prop> Items => _items;

    public Prop? Get(int key)
    {
        // Linear search; when keys repeat, only the first match is returned, and a miss adds
        // nothing to Touched.
        var found = _items.FirstOrDefault(p => p.Key == key);
        if (found != null) Touched?.Add(found);
        return found;
    }
    public bool Has(int key) => Get(key) != null;
    /// <summary>
    /// Blocks give null rather than their zero Value, and a present scalar is cast unchecked, so a
    /// 64-bit value keeps only its low 32 bits.
    /// </summary>
    public int? Int(int key) => Get(key) is { IsBlock: false } p ? p.Int : null;
    public uint? UInt(int key) => Get(key) is { IsBlock: false } p ? p.UInt : null;
    public ulong? ULong(int key) => Get(key) is { IsBlock: false } p ? p.Value : null;
    public string? Str(int key) => Get(key)?.String;
    /// <summary>
    /// A nested block whose body failed to parse has no Children, so it gives null here; the new
    /// PropList wraps the same child list.
    /// </summary>
    public PropList? Block(int key) => Get(key) is { Children: not null } p ? new PropList(p.Children) : null;
    public IReadOnlyList<Prop> List(int key)
    {
        var children = Get(key)?.Children;
        if (children == null) return [];
        // The children are recorded as touched as well as the parent, because callers read them
        // directly without going through Get.
        var touched = Touched;
        if (touched != null)
            foreach (var c in children) touched.Add(c);
        return children;
    }

    /// <summary>Byte width of a scalar type's value, or -1 when the type is not a scalar.</summary>
    public static int ScalarWidth(byte type) => type switch
    {
        0x00 or 0x08 or 0x78 => 0,
        0x10 or 0x18 => 2,
        0x20 or 0x58 or 0x68 or 0x70 or 0xb8 => 4,
        0x28 => 8,
        0x38 => 16,
        _ => -1,
    };

    public static bool IsBlockType(byte t) => t is 0x80 or 0x88 or 0x90 or 0x98 or 0xa0 or 0xc0;

    public static bool IsNested(byte t) => t is 0x88 or 0x90 or 0x98 or 0xa0;

    public static List<Prop> Parse(ReadOnlySpan<byte> d, int start, int end, int depth = 0)
    {
        // The depth limit bounds recursion on deeply nested input.
        if (depth > 32) throw new InvalidDataException("Property nesting too deep");
        var res = new List<Prop>();
        int pos = start;
        while (pos < end)
        {
            if (pos + 2 > end) throw new InvalidDataException($"Truncated property at {pos:x}");
            // Example: header bytes 0x05 0x23 give key 0x305 and type 0x20, a 4-byte scalar, so
            // the record takes 6 bytes in all.
            int key = d[pos] | (d[pos + 1] & 7) << 8;
            byte type = (byte)(d[pos + 1] & 0xf8);
            int width = ScalarWidth(type);
            if (width >= 0)
            {
                if (pos + 2 + width > end) throw new InvalidDataException($"Truncated value at {pos:x}");
                ulong value = width switch
                {
                    2 => BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(pos + 2)),
                    4 => BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(pos + 2)),
                    8 => BinaryPrimitives.ReadUInt64LittleEndian(d.Slice(pos + 2)),
                    _ => 0UL,
                };
                // Sixteen-byte values don't fit in Value, so they are kept as raw bytes;
                // zero-width types carry neither a value nor bytes.
                byte[]? bytes = width == 16 ? d.Slice(pos + 2, 16).ToArray() : null;
                res.Add(new Prop { Key = key, Type = type, Value = value, Bytes = bytes, Offset = pos });
                pos += 2 + width;
            }
            else if (IsBlockType(type))
            {
                if (pos + 6 > end) throw new InvalidDataException($"Truncated block at {pos:x}");
                // The 32-bit length counts itself, so the body is len − 4 bytes after it and the
                // next record starts 2 + len bytes after the header. For example, len 10 at pos 0
                // gives a body spanning 6 to 12, and the next record starts at 12.
                int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(pos + 2));
                if (len < 4 || pos + 2 + len > end) throw new InvalidDataException($"Bad block length {len} at {pos:x}");
                List<Prop>? children = null;
                byte[]? bytes = null;
                if (IsNested(type))
                {
                    // If a nested body does not parse, the record is kept as opaque bytes instead
                    // of failing the whole list; errors outside nested blocks still propagate.
                    try { children = Parse(d, pos + 6, pos + 2 + len, depth + 1); }
                    catch (InvalidDataException) { bytes = d.Slice(pos + 6, len - 4).ToArray(); }
                }
                else bytes = d.Slice(pos + 6, len - 4).ToArray();
                res.Add(new Prop { Key = key, Type = type, Bytes = bytes, Children = children, Offset = pos });
                pos += 2 + len;
            }
            else throw new InvalidDataException($"Unknown property type {type:x2} at {pos:x}");
        }
        return res;
    }

    public static PropList ParseChunk(ReadOnlySpan<byte> d, int offset)
    {
        if (offset < 0 || offset + 4 > d.Length) throw new InvalidDataException("Chunk offset out of range");
        // The chunk length also includes its own 4-byte prefix, so the properties span offset + 4
        // to offset + len.
        int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(offset));
        if (len < 4 || offset + len > d.Length) throw new InvalidDataException("Chunk length out of range");
        return new PropList(Parse(d, offset + 4, offset + len));
    }

    public static readonly PropList Empty = new([]);
}
