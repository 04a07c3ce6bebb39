namespace Drasalix.Core.Ir;

/// <summary>
/// Close ends the current subpath; other ops draw on from the last point.
/// </summary>
public enum PathOp
{
    MoveTo, LineTo, CubicTo, QuadTo, ArcTo, Close,
    C = CubicTo, Curve = CubicTo, CurveTo = CubicTo, arcTo = ArcTo, ClosePath = Close, close = Close
}

/// <summary>
/// None means no fill is painted, not a default one.
/// </summary>
public enum FillKind
{
    None, Solid, LinearGradient, Image, RadialGradient,
    /// <summary>A patterned fill; its two colours are Color and Color2.</summary>
    Pattern,
    Gradient = LinearGradient, GradientRadial = RadialGradient
}

/// <summary>The order is the one the line-style list shows: Dot is the square dot.</summary>
public enum DashStyle
{
    Solid, Dash, Dot, RoundDot, DashDot, LongDash, LongDashDot, LongDashDotDot,
    Dashed = Dash, Round = Dot, Dot4 = Dot, Dotted = RoundDot, Dash2 = LongDash, DashDoubleDot = LongDash,
    DashDoubleDotBoldDot = LongDashDot, DashTripleDot = LongDashDotDot, LongDashDot2 = LongDashDotDot
}

public enum ArrowHead
{
    None, Triangle, Stealth, Diamond, Oval, Open,
    Simple = Triangle, Concave = Stealth, Square = Diamond, Circle = Oval, OpenChevron = Open
}
