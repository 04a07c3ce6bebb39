using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;

namespace Drasalix.Editor;

/// <summary>Drasalix's own format. A .plp is a zip: manifest.json, document.json (the Pub/IR,
/// the single source of truth) and resources/&lt;id&gt; (the binary parts it references).
/// It opens into an ordinary Drasalix document.</summary>
public static class NativeFile
{
    public const int FormatVersion = 1;

    /// <summary>
    /// ResourceTypes maps each stored resource id to its MIME type and is the list Load reads
    /// resources from.
    /// </summary>
    sealed class Manifest
    {
        public int FormatVersion { get; set; } = NativeFile.FormatVersion;
        public string App { get; set; } = "Drasalix";
        public Dictionary<string, string> ResourceTypes { get; set; } = new();
    }

    public static bool IsNative(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> b = stackalloc byte[2];
            // Only a file opening with the zip signature PK is opened as an archive; any failure
            // while checking reads as not native.
            if (fs.Read(b) < 2 || b[0] != 'P' || b[1] != 'K') return false;
            using var zip = ZipFile.OpenRead(path);
            return zip.GetEntry("manifest.json") != null && zip.GetEntry("document.json") != null;
        }
        catch { return false; }
    }

    /// <summary>Write the document (ir.Resources must hold every referenced resource's bytes).</summary>
    public static void Save(PubDocument doc, string path)
    {
        AccessGate.Require();
        // Written beside the target, then swapped in at once: killed mid-write, the old file survives whole.
        string partial = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            "." + Path.GetFileName(path) + ".saving");
        using (var fs = File.Create(partial))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            var m = new Manifest();
            // Resources are stored as separate entries under resources/, never inline in document.json.
            // So the live resource table is set aside while the document is serialized and put back after,
            // and only the resources the document refers to are written.
            var resources = doc.Resources;
            doc.Resources = new();
            try
            {
                var json = PubIrJson.Serialize(doc);
                foreach (var (id, r) in resources)
                    if (json.Contains("\"" + id + "\"", StringComparison.Ordinal))
                    {
                        m.ResourceTypes[id] = r.MimeType;
                        // PNG and JPEG are already compressed, so they are stored as is.
                        using var rs = zip.CreateEntry("resources/" + id,
                            r.MimeType is "image/png" or "image/jpeg" ? CompressionLevel.NoCompression
                                                                       : CompressionLevel.Optimal).Open();
                        rs.Write(r.Bytes);
                    }
                Write(zip, "document.json", json);
                // The manifest goes last because ResourceTypes is only complete after the resource
                // loop.
                Write(zip, "manifest.json", JsonSerializer.Serialize(m, PubIrJson.Options));
            }
            finally { doc.Resources = resources; }
        }
        // A copy of the previous file is held until the new one is in place.
        string backup = path + ".bak";
        if (File.Exists(path)) File.Copy(path, backup, overwrite: true);
        File.Move(partial, path, overwrite: true);
        // Failure to remove the copy is ignored, since the new file is already in place.
        try { if (File.Exists(backup)) File.Delete(backup); } catch { }
    }

    static void Write(ZipArchive zip, string name, string text)
    {
        using var sw = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open());
        sw.Write(text);
    }

    public static PubDocument Load(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        Manifest m;
        using (var r = new StreamReader((zip.GetEntry("manifest.json")
                ?? throw new InvalidDataException("Not a DrasaLix document (no manifest)")).Open()))
            m = JsonSerializer.Deserialize<Manifest>(r.ReadToEnd(), PubIrJson.Options)!;
        // Equal or older versions open; a newer one is refused before document.json is read.
        if (m.FormatVersion > FormatVersion)
            throw new InvalidDataException("This document was saved by a newer version of DrasaLix");
        PubDocument doc;
        using (var r = new StreamReader((zip.GetEntry("document.json")
                ?? throw new InvalidDataException("No document.json")).Open()))
            doc = PubIrJson.Deserialize(r.ReadToEnd());
        foreach (var (id, type) in m.ResourceTypes)
        {
            var e = zip.GetEntry("resources/" + id);
            // A listed resource with no entry is skipped; an entry missing from the manifest is
            // never loaded.
            if (e == null) continue;
            using var s = e.Open(); using var ms = new MemoryStream();
            s.CopyTo(ms);
            doc.Resources[id] = new Resource { Id = id, MimeType = type, DataBase64 = Convert.ToBase64String(ms.ToArray()) };
        }
        return doc;
    }
}
