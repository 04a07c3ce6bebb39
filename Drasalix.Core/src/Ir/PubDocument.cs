namespace Drasalix.Core.Ir;

/// <summary>
/// The Drasalix intermediate representation (IR) — the backend-neutral document
/// model that source readers build and backends render from.
///
/// All coordinates are EMU (914 400 per inch), top-left origin.
/// </summary>
public sealed class PubDocument
{
    /// <summary>
    /// Every new document starts stamped with this version.
    /// </summary>
    public const string CurrentSchemaVersion = "0.1";

    /// <summary>
    /// Stamped before a single element is pushed, so a pipeline cancelled mid-construction
    /// is recognisable rather than a silently-empty document that reads as success.
    /// </summary>
    public string SchemaVersion { get; set; } = CurrentSchemaVersion;
    public SourceInfo Source { get; set; } = new SourceInfo();

    /// <summary>Title / Author / CreationDate — the shared metadata hand-off.</summary>
    public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

    public List<Page> Pages { get; set; } = new List<Page>();

    /// <summary>Master-page-inherited chrome, drawn behind page content.</summary>
    public List<Page> MasterPages { get; set; } = new List<Page>();
    /// <summary>
    /// Optional; when set it is painted after pages and master pages.
    /// </summary>
    public Page? Scratch { get; set; }

    /// <summary>
    /// Every page that can paint: the pages themselves, then the master pages, then the
    /// scratch page when there is one.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<Page> EveryPage =>
        Pages.Concat(MasterPages).Concat(Scratch is { } scratch ? [scratch] : []);

    /// <summary>
    /// Keyed by string with the default ordinal, case-sensitive comparer.
    /// </summary>
    public Dictionary<string, Resource> Resources { get; set; } = new Dictionary<string, Resource>();

    /// <summary>Diagnostics surfaced to the user; dropped unsupported content lands here.</summary>
    public List<string> Warnings { get; set; } = new List<string>();

    /// <summary>Document spot inks.</summary>
    public List<SpotColor> SpotColors { get; set; } = new List<SpotColor>();
    /// <summary>
    /// Not initialised here; it reads as null until assigned, despite the non-nullable type.
    /// </summary>
    public string DocumentId { get; set; } = null!;
}
