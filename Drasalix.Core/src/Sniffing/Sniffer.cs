using System.IO;

namespace Drasalix.Core.Sniffing;

/// <summary>Identifies what kind of file we're working with.</summary>
public sealed record SniffResult(
    PubFormatFamily Family,
    int? SavedByAppVersion,   // 8=97, 9=2000, 10=2002, 11=2003, 12=2007, 14=2010, 15=2013, 16=2016/2019/2021
    string VersionLabel,
    IReadOnlyList<string> Streams,
    string? Problem)
{
    /// <summary>True if we can convert the file.</summary>
    public bool IsSupportedForConversion => Family is PubFormatFamily.Publisher97To2000
        or PubFormatFamily.Publisher2002Plus;
}

public static class Sniffer
{
    private const uint MagicSecondByte = 0xAC;

    private static readonly byte[] CfbSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    /// <summary>Reads the first bytes of the file and figures out what it is.</summary>
    public static SniffResult Sniff(string path)
    {
        using var fs = File.OpenRead(path);
        return Sniff(fs);
    }

    public static SniffResult Sniff(Stream stream)
    {
        // BEGINFILE/ENDFILE wrapper (Publisher for Macintosh): starts with the bytes E7 AC
        // and a zero fourth byte, where a real CFB header starts D0 CF 11 E0 A1 B1 1A E1.
        // Checked ahead of the CFB/publisher checks below.
        byte[] header = new byte[8];
        int n = stream.Read(header, 0, 8);
        // Rewind so OpenMcdf reads the compound-file header from the start; the caller's stream
        // must therefore be seekable.
        stream.Position = 0;
        // Requiring the full CFB signature to be absent keeps a real compound file from being
        // taken for the Macintosh wrapper.
        if (n >= 4 && header[0] == 0xE7 && header[1] == MagicSecondByte && header[3] == 0x00
            && !header.AsSpan(0, Math.Min(n, 8)).SequenceEqual(CfbSignature))
        {
            return new SniffResult(PubFormatFamily.Publisher1And2, null,
                "Publisher-for-Macintosh format (BEGINFILE/ENDFILE wrapper)",
                Array.Empty<string>(),
                "Unfamiliar Publisher-for-Macintosh BEGINFILE/ENDFILE header — see .claude/rules/pmd_publisher_format.md.");
        }
        if (n < 8 || !header.AsSpan().SequenceEqual(CfbSignature))
            return new SniffResult(PubFormatFamily.NotPublisher, null,
                "Not a Publisher file", Array.Empty<string>(), "File doesn't begin with the OLE2 header — not a Publisher file.");

        try
        {
            // LeaveOpen leaves the caller's stream open after the root is disposed, since the
            // caller owns it.
            using var root = OpenMcdf.RootStorage.Open(stream, OpenMcdf.StorageModeFlags.LeaveOpen);
            var streams = root.EnumerateEntries().Select(e => e.Name).ToList();

            // Password-protected files have an "EncryptedPackage" stream.
            if (streams.Any(s => s.Contains("EncryptedPackage", StringComparison.OrdinalIgnoreCase)))
                return new SniffResult(PubFormatFamily.Encrypted, null,
                    "Password-protected Publisher file", streams, "Encrypted: decrypt it first (open it, Save As, uncheck the password).");

            if (!root.TryOpenStream("Contents", out var pageInfo))
                return new SniffResult(PubFormatFamily.NotPublisher, null, "Not a Publisher file", streams,
                    "Missing Contents stream — not a Publisher file.");

            var buf = new byte[4];
            int read;
            using (pageInfo)
                read = pageInfo.Read(buf, 0, 4);
            // Byte 1 of the Contents magic is shared with the Macintosh wrapper; byte 2 then
            // selects the format generation below.
            if (read < 4 || buf[0] != 0xE8 || buf[1] != MagicSecondByte)
                return new SniffResult(PubFormatFamily.Corrupt, null, "Not a Publisher file", streams, "Contents magic doesn't match.");

            // Read before the family check so even an unknown variant reports which version saved
            // it.
            int? major = PublisherAppVersion(root);

            var family = buf[2] switch
            {
                0x22 => PubFormatFamily.Publisher97To2000,
                0x2C => PubFormatFamily.Publisher2002Plus,
                _ => (PubFormatFamily?)null
            };
            if (family is null)
                return new SniffResult(PubFormatFamily.Corrupt, major, "Not a Publisher file", streams,
                    $"Unknown Contents variant 0x{buf[2]:X2}");

            string prefix = family == PubFormatFamily.Publisher97To2000
                ? "Publisher 97–2000 "
                : major is not null ? "Publisher 2002 or later " : "Publisher 2002 or later (version unknown)";
            return new SniffResult(family.Value, major, prefix + VersionLabel(major), streams, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new SniffResult(PubFormatFamily.Corrupt, null, "Not a Publisher file", Array.Empty<string>(), "Couldn't open: " + ex.Message);
        }
    }

    static string VersionLabel(int? major)
        => major.HasValue ? "— " + AppName(major.Value) : "";

    /// <summary>Maps a saving-application major version number (8–16) to the human Publisher version name; any other value gets a generic name with the number.</summary>
    public static string AppName(int major) => major switch
    {
        8 => "Publisher 97", 9 => "Publisher 2000", 10 => "Publisher 2002",
        11 => "Publisher 2003", 12 => "Publisher 2007", 14 => "Publisher 2010",
        15 => "Publisher 2013", 16 => "Publisher 2016/2019/2021",
        _ => $"Publisher (version {major})"
    };

    /// <summary>Reads the saving application's major version from the "Partial SmartBlock 3" document block. Null when the stream is absent, empty or unrecognised.</summary>
    private static int? PublisherAppVersion(OpenMcdf.RootStorage root)
    {
        OpenMcdf.CfbStream? stream = null;
        // The block may sit under the Dblks storage or at the root; the nested location is tried
        // first.
        if (!(root.TryOpenStorage("Dblks", out var dblks) && dblks!.TryOpenStream("Partial SmartBlock 3", out stream))
            && !root.TryOpenStream("Partial SmartBlock 3", out stream))
            return null;

        try
        {
            using var ms = new MemoryStream();
            stream!.CopyTo(ms);
            var data = ms.ToArray();
            // Short form: a block starting 03 00 carries the major version directly in byte 6, for
            // example 0x0B gives 11, "Publisher 2003".
            if (data.Length >= 8 && data[0] == 0x03 && data[1] == 0x00)
                return data[6] != 0 ? data[6] : null;

            // Otherwise the block starts FE FF and holds an entry table at the offset stored
            // at byte 44; the entry of type 0x17 points at the version in its high word.
            if (data.Length < 48 || data[0] != 0xFE || data[1] != 0xFF)
                return null;
            int tableOffset = BitConverter.ToInt32(data, 44);
            // A negative or too-large offset means the block is unreadable, so the version is
            // reported as unknown instead of throwing.
            if (tableOffset < 0 || tableOffset + 8 > data.Length)
                return null;
            int count = BitConverter.ToInt32(data, tableOffset + 4);
            // The 256 cap bounds the scan when the stored count is garbage; each entry is 8 bytes
            // (type tag, then offset relative to the table).
            for (int i = 0; i < count && i < 256; i++)
            {
                int p = tableOffset + 8 + i * 8;
                if (p + 8 > data.Length)
                    break;
                int typeTag = BitConverter.ToInt32(data, p);
                int subOff = BitConverter.ToInt32(data, p + 4);
                if (typeTag != 0x17)
                    continue;
                // Entry offsets are relative to the table start, so the version dword lives at
                // tableOffset + subOff + 4.
                int sub = tableOffset + subOff;
                if (sub + 8 > data.Length)
                    return null;
                // The high 16 bits of the second dword hold the major version; a zero there is
                // treated as unknown rather than as a version.
                int v = (BitConverter.ToInt32(data, sub + 4) >> 16) & 0xFFFF;
                return v == 0 ? null : v;
            }
            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            stream?.Dispose();
        }
    }
}
