namespace Drasalix.Core.Ir;

/// <summary>An outline. Width is in EMU.</summary>
public sealed class Stroke
{
    public Color Color { get; set; } = Color.Black;
    public long Width { get; set; } = 9525;
    public double Opacity { get; set; } = 1;
    public DashStyle Dash { get; set; }
    /// <summary>Older flag for a plain dashed line; it counts only while Dash is Solid.</summary>
    public bool Dashed { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public DashStyle EffectiveDash => Dash == DashStyle.Solid && Dashed ? DashStyle.Dash : Dash;
    public ArrowHead StartArrow { get; set; }
    public ArrowHead EndArrow { get; set; }
}
