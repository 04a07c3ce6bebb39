namespace Drasalix.Editor;

/// <summary>
/// The autoshape type codes a shape is stored with.
/// </summary>
public enum ShapeKind
{
    /// <summary>
    /// Values are stored type codes, not a sequence; they are not contiguous and not in ascending
    /// order.
    /// </summary>
    Rectangle = 1,
    RoundedRectangle = 2,
    Ellipse = 3,
    Triangle = 5,
    Line = 20,
    Arrow = 13,
    Star = 12,
}
