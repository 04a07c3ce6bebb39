/*
 * Indexes a contents byte buffer by object id and parses objects lazily. The constructor checks a
 * three-byte signature and reads the header property chunk at offset 44. It follows property 10 to
 * an index chunk and records the type, offset and parent of each entry listed under property 3.
 * Get parses an object's chunk on first request and caches the result, caching empty results for
 * unknown or unparseable ids too.
 */
using System.Buffers.Binary;

namespace Drasalix.Readers.Pub.Format;

/// <summary>
/// Random-access store over the CONTENTS section (Publisher 2002+).
/// </summary>
public sealed class ContentsStore
{
    public byte[] Data { get; }
    public PropList Header { get; }
    /// <summary>id → (type, offset). Type -1 if absent.</summary>
    public Dictionary<int, ObjectEntry> Objects { get; } = [];
    private readonly Dictionary<int, PropList> _cache = [];

    public ContentsStore(byte[] data)
    {
        Data = data;
        // At least 48 bytes and the fixed signature bytes are required; anything else throws.
        if (data.Length < 48 || data[0] != 0xE8 || data[1] != 0xAC || data[2] != 0x2C)
            throw new InvalidDataException("Contents header not recognised (Publisher 2002+ expected)");
        Header = PropList.ParseChunk(data, 44);
        var idx = Header.UInt(10) ?? throw new InvalidDataException("No object index");
        var entries = PropList.ParseChunk(data, (int)idx).List(3);
        // An object's id is its position in the index list, so skipped entries leave gaps in the
        // ids.
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            if (e.Children is null) continue;
            var c = new PropList(e.Children);
            int type = c.Int(2) ?? -1;
            int off = (int)(c.UInt(4) ?? 0);
            int parent = c.Int(5) ?? -1;
            // Entries with a zero, missing or out-of-range offset are not recorded.
            if (off > 0 && off < data.Length) Objects[i] = new(i, type, off, parent);
        }
    }

    public PropList Get(int id)
    {
        if (_cache.TryGetValue(id, out var p)) return p;
        var result = PropList.Empty;
        if (Objects.TryGetValue(id, out var o))
        {
            // Only InvalidDataException becomes an empty list; other exceptions escape, and
            // nothing is cached for them.
            try { result = PropList.ParseChunk(Data, o.Offset); }
            catch (InvalidDataException) { result = PropList.Empty; }
        }
        _cache[id] = result;
        return result;
    }

    /// <summary>
    /// Returns -1 for ids with no recorded object.
    /// </summary>
    public int TypeOf(int id) => Objects.TryGetValue(id, out var o) ? o.Type : -1;
    public IEnumerable<ObjectEntry> OfType(int type) => Objects.Values.Where(o => o.Type == type);

    public sealed record ObjectEntry(int Id, int Type, int Offset, int Parent);
}
