using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drasalix.Core.Licensing;

/// <summary>The trial as the keystore sees it.</summary>
/// <param name="Tampered">A stored copy was altered or belongs to another machine.</param>
/// <param name="Expired">The trial period has passed since the first file took a place.</param>
/// <param name="DaysLeft">Whole days left, rounded up; the full period before the trial starts.</param>
/// <param name="FilesUsed">How many different publications hold a place.</param>
public sealed record TrialStatus(bool Tampered, bool Expired, int DaysLeft, int FilesUsed);

/// <summary>One publication holding a trial place, and the paths it was saved or opened under.</summary>
public sealed record TrialFileEntry(
    [property: JsonPropertyName("id")] string DocId,
    [property: JsonPropertyName("paths")] List<string> Paths);

/// <summary>
/// The trial keystore: when the trial started and which publications hold one of its places.
/// The same sealed copy is kept in every location; a location that lost its copy gets it back
/// from the others, and a copy that does not check out marks the trial as tampered.
/// </summary>
public sealed class TrialStore
{
    private sealed class State
    {
        [JsonPropertyName("start")] public DateTime? Start { get; set; }
        [JsonPropertyName("files")] public List<TrialFileEntry> Files { get; set; } = [];
    }

    private readonly List<ITrialLocation> locations;
    private readonly byte[] seal;

    public TrialStore(List<ITrialLocation> locations, string machine)
    {
        this.locations = locations;
        // Copies are sealed with a key bound to the machine, so a copy from another computer
        // does not check out here.
        seal = SHA256.HashData(Encoding.UTF8.GetBytes("drasalix-trial\n" + LicenseKey.Normalize(machine)));
    }

    public TrialStatus Status() => Status(DateTime.UtcNow);

    public TrialStatus Status(DateTime utcNow)
    {
        lock (this)
        {
            var (state, tampered) = Load();
            return StatusOf(state, tampered, utcNow);
        }
    }

    static TrialStatus StatusOf(State state, bool tampered, DateTime utcNow)
    {
        if (state.Start is not { } start)
            return new TrialStatus(tampered, false, AccessGate.TrialDays, state.Files.Count);
        var left = (start.AddDays(AccessGate.TrialDays) - utcNow).TotalDays;
        return new TrialStatus(tampered, left <= 0, Math.Max(0, (int)Math.Ceiling(left)), state.Files.Count);
    }

    /// <summary>The publications holding a place, in the order they took it.</summary>
    public List<TrialFileEntry> Files()
    {
        lock (this) return Load().state.Files;
    }

    /// <summary>Whether the publication already holds a place.</summary>
    public bool Holds(string docId) => Files().Any(f => f.DocId == docId);

    /// <summary>
    /// Gives the publication a place, or confirms the one it holds (recording a new path). The
    /// first place starts the trial's clock. Refused once the trial is over or damaged, or when
    /// every place is taken by other publications.
    /// </summary>
    public AdmitResult Admit(string docId, string? path) => Admit(docId, path, DateTime.UtcNow);

    public AdmitResult Admit(string docId, string? path, DateTime utcNow)
    {
        lock (this)
        {
            var (state, tampered) = Load();
            var status = StatusOf(state, tampered, utcNow);
            if (status.Tampered || status.Expired) return AdmitResult.TrialOver;
            var entry = state.Files.FirstOrDefault(f => f.DocId == docId);
            if (entry == null)
            {
                if (state.Files.Count >= AccessGate.TrialFiles) return AdmitResult.Full;
                state.Files.Add(entry = new TrialFileEntry(docId, []));
                state.Start ??= utcNow;
            }
            if (path is { Length: > 0 } && !entry.Paths.Contains(path)) entry.Paths.Add(path);
            Save(state);
            return AdmitResult.Ok;
        }
    }

    /// <summary>
    /// Reads every location and joins what they hold: the earliest start and every publication.
    /// Locations that lack the joined copy are rewritten.
    /// </summary>
    (State state, bool tampered) Load()
    {
        var state = new State();
        var tampered = false;
        var texts = locations.Select(l => l.Read()).ToList();
        foreach (var text in texts)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            var one = Open(text.Trim());
            if (one == null) { tampered = true; continue; }
            if (one.Start is { } s && (state.Start == null || s < state.Start)) state.Start = s;
            foreach (var f in one.Files)
            {
                var have = state.Files.FirstOrDefault(x => x.DocId == f.DocId);
                if (have == null) state.Files.Add(have = new TrialFileEntry(f.DocId, []));
                foreach (var p in f.Paths) if (!have.Paths.Contains(p)) have.Paths.Add(p);
            }
        }
        if (!tampered && (state.Start != null || state.Files.Count > 0))
        {
            var sealedText = Seal(state);
            for (var i = 0; i < locations.Count; i++)
                if (texts[i]?.Trim() != sealedText) locations[i].Write(sealedText);
        }
        return (state, tampered);
    }

    void Save(State state)
    {
        var text = Seal(state);
        foreach (var l in locations) l.Write(text);
    }

    string Seal(State state)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        return Convert.ToBase64String(json) + "." + Convert.ToBase64String(HMACSHA256.HashData(seal, json));
    }

    State? Open(string text)
    {
        try
        {
            var parts = text.Split('.');
            if (parts.Length != 2) return null;
            var json = Convert.FromBase64String(parts[0]);
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(seal, json), Convert.FromBase64String(parts[1])))
                return null;
            return JsonSerializer.Deserialize<State>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
