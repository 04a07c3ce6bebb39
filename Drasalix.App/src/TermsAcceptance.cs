using System.Text.Json;

namespace Drasalix.App;

/// <summary>
/// The one recorded fact that a buyer has read the End-User Licence Agreement and the
/// Terms of Service and accepted them. It lives with the other per-user state in
/// AppData.Root.
/// </summary>
public static class TermsAcceptance
{
    /// <summary>The version of the two documents a person accepts, recorded against the
    /// acceptance. When we ever version the EULA, a recorded acceptance of the old version
    /// no longer counts and the person is asked again.</summary>
    public const string CurrentVersion = "1";

    private static string PathOf => Path.Combine(AppData.Root, "terms-accepted.json");

    /// <summary>Whether the person has agreed to the current versions of the two documents.</summary>
    public static bool IsAccepted() => Read() is { Terms: CurrentVersion };

    /// <summary>When they agreed, in UTC; null while they have not.</summary>
    public static DateTime? AcceptedOn() =>
        Read() is { Terms: CurrentVersion } s
        && DateTime.TryParse(s.Accepted, null,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
            ? at
            : null;

    /// <summary>Write the record down, replacing any earlier one. <paramref name="now"/> is a
    /// test seam; production never passes it.</summary>
    public static void Record(DateTime? now = null)
    {
        // The folder may not exist on first run; creating it first keeps the temporary write from
        // failing.
        Directory.CreateDirectory(AppData.Root);
        var json = JsonSerializer.Serialize(new Stored
        {
            Terms = CurrentVersion,
            // The universal form, so a move between the two regimes is right a year later
            // instead of off by a day at midsummer.
            Accepted = (now ?? DateTime.UtcNow).ToString("O"),
            App = MainWindow.AppVersion,
        });
        // Write then move, so a power cut leaves the old record or the new one, not half a file.
        var tmp = PathOf + ".tmp";
        File.WriteAllText(tmp, json);
        // Overwrite is needed because a later Record must replace the earlier file.
        File.Move(tmp, PathOf, overwrite: true);
    }

    private static Stored? Read()
    {
        try
        {
            // A file that parses to JSON null also yields null here, and so reads as never
            // accepted.
            return File.Exists(PathOf) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(PathOf)) : null;
        }
        catch (Exception)
        {
            // A corrupt file (an interrupted write, something pushing at the folder) reads as
            // never accepted: the person is asked again, which is the safe answer to a file
            // that can no longer prove they agreed.
            return null;
        }
    }

    private sealed class Stored
    {
        /// <summary>
        /// Empty defaults keep a file with missing fields from matching CurrentVersion.
        /// </summary>
        public string Terms { get; set; } = "";
        public string Accepted { get; set; } = "";
        public string App { get; set; } = "";
    }
}
