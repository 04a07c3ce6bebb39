using Drasalix.Core.Ir;

namespace Drasalix.Writers.Rendering
{
    /// <summary>
    /// Represents a positioned run fragment: a contiguous chunk of text laid out with one style.
    /// 
    /// - <see cref="X"/> is the pen X position at which this run segment starts drawing/advancing.
    /// - <see cref="Width"/> is the advance width consumed by this segment.
    /// </summary>
    public sealed record LayoutPiece(
        int Src,
        string Text,
        float X,
        float Width,
        RunStyle Style,
        string? Fallback,
        bool IsSpace,
        bool IsTab,
        bool IsBreak);
}
