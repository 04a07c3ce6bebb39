using Drasalix.Core.Ir;

namespace Drasalix.Writers.Rendering;

/// <summary>A positioned run/glyph string after layout.</summary>
/// <param name="FallbackFamily">When non-null, the font family this text is drawn in instead
/// of the run's own typeface.</param>
public sealed record PlacedText(
    string Text,
    RunStyle Style,
    float X,
    float Baseline,
    float Width,
    string? Hyperlink,
    string? FallbackFamily = null);

/// <summary>
/// The result of laying out paragraphs into a framed text rect: the positioned text,
/// the used height, and whether text overflowed the frame, together with the laid-out
/// <see cref="Lines"/>.
/// </summary>
/// <param name="OverflowParagraph">
/// Index (within the paragraphs passed to layout) of the first paragraph that did not fit,
/// or -1 when everything fit. Lets story-flow split an overflowing chain frame — see
/// <see cref="Rendering.StoryFlow"/>.
/// </param>
/// <param name="OverflowChar">
/// Character offset within that paragraph where it was cut; -1 when not set.
/// </param>
public sealed record LayoutResult(
    IReadOnlyList<PlacedText> Items,
    float UsedHeight,
    bool Overflowed,
    int OverflowParagraph = -1,
    int OverflowChar = -1)
{
    /// <summary>
    /// Filled in with init, apart from the constructor values. It defaults to empty when a layout
    /// doesn't set it.
    /// </summary>
    public IReadOnlyList<LayoutLine> Lines { get; init; } = [];
}

/// <summary>
/// One laid-out line: its paragraph, position and vertical metrics, the character range
/// it covers, its pieces, and whether it ends its paragraph.
/// </summary>
public sealed record LayoutLine(
    int Paragraph,
    float X,
    float Top,
    float Height,
    float Baseline,
    int Start,
    int End,
    IReadOnlyList<LayoutPiece> Pieces,
    bool EndsParagraph);
