/*
 * Keeps a most-recent-first list of up to 20 document paths as JSON in recent.json under
 * AppData.Root, and loading returns an empty list on any failure.
 */
using System.Text.Json;

namespace Drasalix.App;

/// <summary>The most-recently-used document paths, kept in the editor's own folder.</summary>
public static class RecentFiles
{
    static string Store => Path.Combine(AppData.Root, "recent.json");

    public static List<string> Load()
    {
        try { return File.Exists(Store) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Store)) ?? [] : []; }
        catch (Exception) { return []; }
    }

    public static void Add(string path)
    {
        try
        {
            var all = Load();
            // Removing case-insensitive matches before inserting moves a reopened path to the
            // front instead of duplicating it. Adding a 21st distinct path drops the oldest one.
            all.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            all.Insert(0, path);
            if (all.Count > 20) all.RemoveRange(20, all.Count - 20);
            Directory.CreateDirectory(Path.GetDirectoryName(Store)!);
            File.WriteAllText(Store, JsonSerializer.Serialize(all));
        }
        catch (Exception) { }
    }
}
