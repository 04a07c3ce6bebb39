namespace Drasalix.Core.Ir;

/// <summary>
/// One row of the document-level spot-colour table. Spot ink is a property of the
/// DOCUMENT rather than of any one marking — the same ink drawn many times is still one
/// plate — so the table lives on the document and markings refer to it by name.
/// </summary>
public sealed class SpotColor
{
    /// <summary>The colourant name as the source wrote it.</summary>
    public string Name { get; set; } = "";
    public Color Color { get; set; }

    /// <summary>
    /// The ink's CMYK equivalent, one value per plate.
    /// </summary>
    public double C { get; set; }
    /// <summary>
    /// M, Y and K continue the per-plate values; nothing here restricts their range.
    /// </summary>
    public double M { get; set; }
    public double Y { get; set; }
    public double K { get; set; }
}
