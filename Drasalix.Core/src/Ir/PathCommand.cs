/*
 * One path step is a flat record whose Op decides which fields matter, and the factories set only
 * Op and the end point, leaving every other field at zero.
 */
namespace Drasalix.Core.Ir;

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
    /// <summary>
    /// Close sets no coordinates, so its X and Y stay at zero and are not a point.
    /// </summary>
    public static PathCommand Close() => new() { Op = PathOp.Close };
}
