namespace Drasalix.Core.Ir;

/// <summary>How an area is painted. Kind starts as Solid, so a fill built with only a colour paints it.</summary>
public sealed class Fill
{
    public FillKind Kind { get; set; } = FillKind.Solid;
    public Color Color { get; set; }
    /// <summary>The second gradient colour; null falls back to <see cref="Color"/>.</summary>
    public Color? Color2 { get; set; }
    public double Opacity { get; set; } = 1;
    /// <summary>Degrees.</summary>
    public double GradientAngle { get; set; }
    public double GradientFocus { get; set; }
    public double? FocusX { get; set; }
    public double? FocusY { get; set; }
    /// <summary>Gradient stops; null means a two-colour gradient from Color to Color2.</summary>
    public List<ColorStop>? Stops { get; set; }
    public string? ImageResourceId { get; set; }
    public bool ImageTile { get; set; }
}

/// <summary>One gradient stop; Position runs from 0 to 1.</summary>
public sealed record ColorStop(double Position, Color Color);
