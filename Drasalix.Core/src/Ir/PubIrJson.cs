using System.Text.Json;

namespace Drasalix.Core.Ir;

/// <summary>
/// The IR as JSON. Output is deterministic (declaration order, no indentation), so two
/// snapshots of the same document compare equal; Element subclasses travel under "kind".
/// </summary>
public static class PubIrJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        AllowOutOfOrderMetadataProperties = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static string Serialize(PubDocument doc) => JsonSerializer.Serialize(doc, Options);

    public static PubDocument Deserialize(string json)
        => JsonSerializer.Deserialize<PubDocument>(json, Options)
           ?? throw new JsonException("The JSON holds no document.");

    public static void Save(PubDocument doc, string path) => File.WriteAllText(path, Serialize(doc));
}
