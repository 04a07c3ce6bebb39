namespace Drasalix.Core.Ir;

/// <summary>A drop shadow under an element; offsets are in EMU.</summary>
public sealed class Shadow
{
    public Color Color { get; set; } = Color.Black;
    public long OffsetX { get; set; }
    public long OffsetY { get; set; }
    public double Opacity { get; set; } = 1;
}
