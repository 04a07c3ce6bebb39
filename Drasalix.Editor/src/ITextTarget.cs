using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>
/// The text-flow protocol shared by text boxes and table cells: a character
/// offset, a layout and a way to hit-test.
/// </summary>
public interface ITextTarget
{
    /// <summary>The box's story, resolved against <paramref name="d"/> - a
    /// text box reads its own, a cell looks its body up by key.</summary>
    List<Paragraph> Story(EditorDocument d);

    /// <summary>The element that owns the story - the text box itself, or the
    /// table a cell belongs to - for geometry and selection.</summary>
    Element Owner(EditorDocument d);

    /// <summary>Stable across edits, for overlay caching.</summary>
    string Key { get; }

    /// <summary>Where the caret sits at <paramref name="p"/>, or null when it
    /// cannot be laid out.</summary>
    CaretBox? Caret(EditorDocument d, TextPos p);

    /// <summary>The code unit under a point, null off it.</summary>
    TextPos? HitTest(EditorDocument d, Element e, float x, float y);

    /// <summary>Boxes covering <paramref name="a"/>..<paramref name="b"/>:
    /// element, x, y, width, height.</summary>
    IEnumerable<(Element element, float x, float y, float w, float h)> SelectionBoxes(
        EditorDocument d, TextPos a, TextPos b);

    /// <summary>One step up/down a line. <paramref name="keepX"/> is the x a
    /// run of vertical moves keeps; null reads the caret's own x.</summary>
    TextPos? LineStep(EditorDocument d, TextPos p, int dir, float? keepX);

    /// <summary>Home (<paramref name="end"/>=false) / End on the caret's
    /// visual line.</summary>
    TextPos LineEdge(EditorDocument d, TextPos p, bool end);

    /// <summary>Does <paramref name="e"/> belong to this target?</summary>
    bool Owns(EditorDocument d, Element e);

    /// <summary>Reflow the owning story after an edit.</summary>
    void AfterEdit(EditorDocument d);
}
