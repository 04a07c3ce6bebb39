/*
 * Holds one parsed record header, with its body's position in a shared buffer and its child
 * records, and finds children by type code: the first match or every match.
 */
using System.Buffers.Binary;

namespace Drasalix.Readers.Pub.Format;

public sealed class ArtRecord
{
    public ushort Type { get; init; }
    public byte Version { get; init; }
    public ushort Instance { get; init; }
    /// <summary>Offset of record body within the source buffer.</summary>
    public int BodyStart { get; init; }
    public int BodyLength { get; init; }
    public List<ArtRecord> Children { get; } = [];

    public ArtRecord? Child(ushort type) => Children.FirstOrDefault(c => c.Type == type);
    public IEnumerable<ArtRecord> All(ushort type) => Children.Where(c => c.Type == type);
}
