/*
 * Holds user preferences as settable properties with defaults and round-trips them as JSON in
 * settings.json under AppData.Root.
 */
using Drasalix.Core.Ir;
using System.Text.Json;

namespace Drasalix.App;

/// <summary>Application-level preferences, persisted next to the recent-files list.</summary>
public sealed class AppSettings
{
    public bool Spelling { get; set; } = true;
    public bool Rulers { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public int[]? PreviewBounds { get; set; }
    public string PrintProfile { get; set; } = "";
    public DateTime? LastUpdateCheck { get; set; }
    public string? DismissedUpdate { get; set; }
    public List<SpotColor> SpotLibrary { get; set; } = [];

    static string Store => Path.Combine(AppData.Root, "settings.json");

    public static AppSettings Load()
    {
        // A missing file, a literal null document, or any read or parse exception yields a fresh
        // instance with the property defaults.
        try { return File.Exists(Store) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Store)) ?? new() : new(); }
        catch (Exception) { return new(); }
    }

    public void Save()
    {
        // The folder is created first, and write failures are swallowed, so on error the settings
        // are simply not persisted.
        try { Directory.CreateDirectory(AppData.Root); File.WriteAllText(Store, JsonSerializer.Serialize(this)); }
        catch (Exception) { }
    }
}
