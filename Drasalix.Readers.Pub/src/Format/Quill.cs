using System.Buffers.Binary;
using System.Text;

namespace Drasalix.Readers.Pub.Format;

/// <summary>
/// The chunk table of the Quill text container stream (Quill/QuillSub/CONTENTS). The table is a chain
/// of lists starting at 0x18: each list holds a u16 entry count at +2 and the u32 offset of the next
/// list at +4 (0xFFFFFFFF ends the chain), followed by its entries. Entry offsets are absolute in the
/// stream.
/// </summary>
public sealed class Quill
{
    /// <summary>One chunk: four-character name, the chunk's own number, absolute offset and length.</summary>
    public sealed record Entry(string Name, int Index, int Offset, int Length);

    public byte[] Data { get; }
    public List<Entry> Entries { get; } = [];

    public Quill(byte[] data)
    {
        Data = data;
        uint list = 0x18;
        var seen = new HashSet<uint>();
        // Each entry: u16, name[4], u16 number, 4 unknown bytes, second name[4], u32 offset, u32 length.
        while (list != 0xFFFFFFFF && seen.Add(list) && list + 8 <= data.Length)
        {
            int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan((int)list + 2));
            uint next = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)list + 4));
            int p = (int)list + 8;
            for (int i = 0; i < count && p + 24 <= data.Length; i++, p += 24)
            {
                string name = Encoding.ASCII.GetString(data, p + 2, 4);
                int index = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 6));
                int off = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p + 16));
                int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p + 20));
                if (off < 0 || len < 0 || (long)off + len > data.Length) continue;
                Entries.Add(new Entry(name, index, off, len));
            }
            list = next;
        }
    }

    /// <summary>The first chunk called <paramref name="name"/>.</summary>
    public Entry? Find(string name) => Find(name, 0);

    /// <summary>The <paramref name="n"/>-th (0-based, in table order) chunk called <paramref name="name"/>.</summary>
    public Entry? Find(string name, int n) => Entries.Where(e => e.Name == name).Skip(n).FirstOrDefault();
}
