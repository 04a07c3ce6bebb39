using System.Text.Json;
using Drasalix.Core.Ir;
using Drasalix.Editor;

namespace Drasalix.App;

/// <summary>
/// Recovery copies: while work is open it is kept in an app-owned folder under the local app
/// data, next to a small note with its name and the time it was written. The copies are deleted
/// through <see cref="Delete"/>; if the app shuts down without a clean shutdown, the work is
/// there on the next start.
/// </summary>
public static class Recovery
{
    /// <summary>The recovery copies, in <see cref="AppData"/> (app owned, never the user's documents).</summary>
    public static string Folder => Path.Combine(AppData.Root, "Recovery");

    /// <summary>The .lish recovery copy for a name.</summary>
    public static string PathFor(string name) => Path.Combine(Folder, SafeName(name) + " (recovered).lish");

    /// <summary>Whether the recovery copies are offered when the app starts.</summary>
    public static bool OfferAtStart { get; set; } = true;

    /// <summary>
    /// Writes the work to a recovery copy and drops the note that goes with it.
    /// </summary>
    public static void Write(PubDocument doc, string file, string name)
    {
        // The folder may not exist yet on the first write, or after it was removed;
        // CreateDirectory does nothing when it already exists.
        Directory.CreateDirectory(Folder);
        NativeFile.Save(doc, file);
        // The note is written after the copy, so a note found by Pending normally has its copy
        // beside it; a note whose copy is gone is cleaned up there.
        File.WriteAllText(NotePath(file), JsonSerializer.Serialize(new Note
        {
            Name = name,
            SavedUtc = DateTime.UtcNow.ToString("o")
        }));
    }

    /// <summary>
    /// Takes a recovery copy and its note away.
    /// </summary>
    public static void Delete(string file)
    {
        if (string.IsNullOrEmpty(file)) return;
        // Each delete is tried on its own, so a failure on the copy still lets the note go, and a
        // locked file never stops the caller.
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception) { }
        try { if (File.Exists(NotePath(file))) File.Delete(NotePath(file)); }
        catch (Exception) { }
    }

    /// <summary>
    /// The recovery copies left by a shutdown, if any, newest first. A note with no name shows
    /// the copy as "Untitled"; a note pointing at a copy that is gone is removed.
    /// </summary>
    public static List<RecoveryCopy> Pending()
    {
        var found = new List<RecoveryCopy>();
        try
        {
            if (!Directory.Exists(Folder)) return found;
            foreach (string note in Directory.GetFiles(Folder, "*.recovery.json"))
            {
                // Strips the note suffix to get the copy path, the reverse of NotePath:
                // "a.lish.recovery.json" gives "a.lish".
                string copy = note[..^".recovery.json".Length];
                if (!File.Exists(copy))
                {
                    try { File.Delete(note); } catch (Exception) { }
                    continue;
                }
                Note? meta;
                try { meta = JsonSerializer.Deserialize<Note>(File.ReadAllText(note)); }
                catch (Exception e) { AppLog.Write("Reading recovery note", e); meta = null; }
                // RoundtripKind keeps the UTC kind from the "o" format, so ToLocalTime shifts it
                // once; a missing or unreadable time falls back to the copy's own write time.
                DateTime when = DateTime.TryParse(meta?.SavedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime u)
                    ? u.ToLocalTime() : File.GetLastWriteTime(copy);
                found.Add(new RecoveryCopy(copy, string.IsNullOrWhiteSpace(meta?.Name) ? "Untitled" : meta!.Name, when));
            }
        }
        catch (Exception e) { AppLog.Write("Reading recovery copies", e); }
        return found.OrderByDescending(c => c.SavedAt).ToList();
    }

    private static string NotePath(string file) => file + ".recovery.json";

    /// <summary>A file name safe to reuse for the user's .lish copy.</summary>
    private static string SafeName(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // Every invalid file name character becomes '_'; a name that is empty after trimming, or
        // only spaces, becomes "Untitled".
        string clean = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        return clean.Length == 0 ? "Untitled" : clean;
    }

    private sealed class Note
    {
        public string Name { get; set; } = "";
        public string SavedUtc { get; set; } = "";
    }
}
