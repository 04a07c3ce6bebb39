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

/// <summary>A drop shadow under an element; offsets are in EMU.</summary>
public sealed class Shadow
{
    public Color Color { get; set; } = Color.Black;
    public long OffsetX { get; set; }
    public long OffsetY { get; set; }
    public double Opacity { get; set; } = 1;
}

/// <summary>One step of a path. Coordinates are EMU; Rx/Ry and the flags belong to ArcTo.</summary>
public sealed class PathCommand
{
    public PathOp Op { get; set; }
    public long X { get; set; }
    public long Y { get; set; }
    public long X1 { get; set; }
    public long Y1 { get; set; }
    public long X2 { get; set; }
    public long Y2 { get; set; }
    public long Rx { get; set; }
    public long Ry { get; set; }
    public double XAxisRotation { get; set; }
    public bool LargeArc { get; set; }
    public bool Sweep { get; set; }

    public static PathCommand Move(long x, long y) => new() { Op = PathOp.MoveTo, X = x, Y = y };
    public static PathCommand Line(long x, long y) => new() { Op = PathOp.LineTo, X = x, Y = y };
    public static PathCommand Close() => new() { Op = PathOp.Close };
}

/// <summary>EMU per unit.</summary>
public static class Emu
{
    public const long PerInch = 914400;
    public const long PerPoint = 12700;
}

/// <summary>Unit conversions from EMU.</summary>
public static class Units
{
    public const long EmuPerInch = Emu.PerInch;
    public const long EmuPerPoint = Emu.PerPoint;
    public static double EmuToPt(long emu) => emu / (double)EmuPerPoint;
    /// <summary>Twentieths of a point, rounded.</summary>
    public static int EmuToTwips(long emu) => (int)Math.Round(emu / 635.0);
}
