namespace Drasalix.Core.Ir;

/// <summary>
/// Close ends the current subpath; other ops draw on from the last point.
/// </summary>
public enum PathOp { MoveTo, LineTo, CubicTo, QuadTo, ArcTo, Close }

/// <summary>
/// None means no fill is painted, not a default one.
/// </summary>
public enum FillKind { None, Solid, LinearGradient, Image, RadialGradient }

public enum DashStyle { Solid, Dash, Dot, RoundDot, DashDot, LongDash, LongDashDot, LongDashDotDot }

public enum ArrowHead { None, Triangle, Stealth, Diamond, Oval, Open }
