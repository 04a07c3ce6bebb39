using System.Linq;
using Drasalix.Core.Ir;
using Drasalix.Writers.Rendering;

namespace Drasalix.Editor;

/// <summary>One paragraph's layout piece inside a frame's combined layout.</summary>
public sealed record Slice(int Para, int Start, int End, Paragraph Paragraph);

/// <summary>The combined layout for a frame (and its empty-frame overflow successors),
/// in page coordinates with the origin at the head frame.</summary>
public sealed class FrameText
{
    /// <summary>
    /// Frame and Head can differ when the selection sits in an overflow successor.
    /// </summary>
    public required TextFrameElement Frame { get; init; }    // the frame that has the selection
    public required TextFrameElement Head { get; init; }     // the anchor
    public required List<Slice> Slices { get; init; }        // paragraphs in order
    public required LayoutResult Layout { get; init; }       // concatenated block, page coords
    public float OriginX { get; init; }                      // page x at Layout x=0 (head inner left)
    /// <summary>
    /// Adding OriginX and OriginY to a layout position gives its page position.
    /// </summary>
    public float OriginY { get; init; }                      // page top at Layout y=0 (head inner top)

    /// <summary>
    /// Builds a new list on each read, in slice order.
    /// </summary>
    public IReadOnlyList<Paragraph> Paragraphs => Slices.Select(s => s.Paragraph).ToList();
}

/// <summary>Where the caret goes on screen (page points), with the line metrics to size it.</summary>
public readonly record struct CaretBox(Element Frame, float X, float Top, float Height);
