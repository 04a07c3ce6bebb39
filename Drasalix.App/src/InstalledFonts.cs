using SkiaSharp;

namespace Drasalix.App;

/// <summary>The font families installed on this computer.</summary>
public static class InstalledFonts
{
    /// <summary>Sorted without case; the system's internal '.'-prefixed families are left out.</summary>
    public static IEnumerable<string> Families() =>
        SKFontManager.Default.GetFontFamilies().Where(f => !f.StartsWith('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
}
