namespace Drasalix.App;

/// <summary>The ribbon icons' geometry, by name. The original art is not part of the source: this
/// holds only the "Info" shape, a plain disc, which every other name falls back to.</summary>
public static class IconData
{
    public static readonly Dictionary<string, string> Paths = new()
    {
        ["Info"] = "M8,1 A7,7 0 1 1 8,15 A7,7 0 1 1 8,1 Z",
    };
}
