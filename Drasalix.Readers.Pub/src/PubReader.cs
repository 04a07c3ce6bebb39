using System.Buffers.Binary;
using System.Text;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Core.Sniffing;
using Drasalix.Readers.Pub.Cfb;

namespace Drasalix.Readers.Pub;

/// <summary>
/// Reads a Publisher 2002+ file into the IR: the Contents stream gives the pages, master pages and
/// the objects on them; the Escher stream places and styles the shapes and holds the pictures; the
/// Quill stream holds the text and its formatting. The 97–2000 family is refused.
/// </summary>
public sealed partial class PubReader : IPubReader
{
    public string Name => "Publisher 2002+";

    public int Priority => 0;

    public bool CanRead(SniffResult sniff) => sniff.Family == PubFormatFamily.Publisher2002Plus;

    public Task<PubDocument> ReadAsync(string path, SniffResult sniff, ReaderOptions options, CancellationToken ct) =>
        Task.Run(() => Read(path), ct);

    /// <summary>Reads <paramref name="path"/>; throws <see cref="InvalidDataException"/> with a readable message when it can't.</summary>
    public static PubDocument Read(string path)
    {
        var name = Path.GetFileName(path);
        var bytes = File.ReadAllBytes(path);
        CompoundFile cf;
        try { cf = new CompoundFile(bytes); }
        catch (InvalidDataException e)
        {
            throw new InvalidDataException($"'{name}' can't be opened: it is damaged or not a Publisher file ({e.Message}).", e);
        }
        var contents = cf.ReadStream("Contents");
        if (contents is null || contents.Length < 3 || contents[0] != 0xE8 || contents[1] != 0xAC)
            throw new InvalidDataException($"'{name}' can't be opened: it is damaged or not a Publisher file (no Contents stream).");
        if (contents[2] == 0x22)
            throw new InvalidDataException($"'{name}' was saved by Publisher 97–2000. That format can't be read; save it from Publisher 2002 or later and open it again.");
        if (contents[2] != 0x2C)
            throw new InvalidDataException($"'{name}' can't be opened: its Contents stream has an unknown version (0x{contents[2]:X2}).");
        try
        {
            var doc = new Session(cf, contents).Build();
            ReadRootTimes(bytes, doc.Metadata);
            doc.Source.FileName = name;
            doc.Source.Reader = "Publisher 2002+";
            doc.Source.FormatFamily = PubFormatFamily.Publisher2002Plus.ToString();
            return doc;
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException or InvalidOperationException
                                      or NullReferenceException or OverflowException)
        {
            throw new InvalidDataException($"'{name}' can't be opened: it is damaged ({e.Message}).", e);
        }
    }

    /// <summary>
    /// Created and saved times of the compound file's root entry (FILETIMEs at +100 and +108 of the
    /// first directory entry), for files whose property set carries none.
    /// </summary>
    private static void ReadRootTimes(byte[] d, Dictionary<string, string> meta)
    {
        int shift = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(30));
        long root = ((long)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(48)) + 1) << shift;
        if (root + 116 > d.Length) return;
        string? Time(long o) => FileTime(BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan((int)o)));
        var saved = Time(root + 108);
        if (saved is not null) meta.TryAdd("modified", saved);
        if ((Time(root + 100) ?? saved) is { } created) meta.TryAdd("created", created);
    }

    /// <summary>A FILETIME as ISO 8601 UTC; null for values before 1980, which are durations or unset.</summary>
    private static string? FileTime(long ft) =>
        ft < 0x01A8E79FE1D58000L || ft > DateTime.MaxValue.ToFileTimeUtc() ? null : DateTime.FromFileTimeUtc(ft).ToString("o");

    /// <summary>
    /// Author, title and the created/saved times from the SummaryInformation property set
    /// (PIDSI 2 title, 4 author, 12 created, 13 last saved).
    /// </summary>
    private static void ReadSummary(byte[]? d, Dictionary<string, string> meta)
    {
        if (d is null || d.Length < 48) return;
        int sec = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(44));
        if (sec <= 0 || sec + 8 > d.Length) return;
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(sec + 4));
        int codePage = 1252;
        var props = new Dictionary<int, int>();
        for (int i = 0; i < count && sec + 16 + i * 8 <= d.Length; i++)
            props[(int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(sec + 8 + i * 8))] =
                sec + (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(sec + 12 + i * 8));
        if (props.TryGetValue(1, out var cpo) && cpo + 6 <= d.Length) codePage = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(cpo + 4));
        string? Str(int id)
        {
            if (!props.TryGetValue(id, out var o) || o + 8 > d.Length) return null;
            int type = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o));
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + 4));
            if (len < 0) return null;
            string s = type switch
            {
                0x1F when o + 8 + len * 2 <= d.Length => Encoding.Unicode.GetString(d, o + 8, len * 2),
                0x1E when o + 8 + len <= d.Length => (codePage == 65001 ? Encoding.UTF8 : Encoding.Latin1).GetString(d, o + 8, len),
                _ => "",
            };
            s = s.TrimEnd('\0');
            return s.Length > 0 ? s : null;
        }
        string? Time(int id)
        {
            if (!props.TryGetValue(id, out var o) || o + 12 > d.Length || BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o)) != 0x40) return null;
            return FileTime(BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(o + 4)));
        }
        if (Str(2) is { } title) meta["title"] = title;
        if (Str(4) is { } author) meta["author"] = author;
        if (Time(12) is { } created) meta["created"] = created;
        if (Time(13) is { } saved) meta["modified"] = saved;
    }
}
