namespace Drasalix.Readers.Pub.Format;

/// <summary>One FOPT entry: property id + 4-byte value (or complex body).</summary>
public sealed record ArtProp(int Id, bool IsBlip, bool IsComplex, uint Value, byte[]? Complex);
