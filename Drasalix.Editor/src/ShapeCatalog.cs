using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>
/// The insertable shape set (Drasalix.Core carries no Spt/arrowhead concept).
/// <see cref="Spt"/> is the Office drawing shape type, as PresetShapes reads it.
/// </summary>
public sealed record ShapeDef(string Name, string Group, int Spt, ArrowHead StartArrow = ArrowHead.None, ArrowHead EndArrow = ArrowHead.None)
{
    /// <summary>A line (open path between two corners), not a filled outline.</summary>
    public bool IsLine => Spt == 20;
}

/// <summary>
/// Entries within a group are listed in menu order. Group names must match a string in Groups for
/// the entry to be placed.
/// </summary>
public static class ShapeCatalog
{
    /// <summary>
    /// Throws InvalidOperationException for a name that is not in the catalogue. The first entry
    /// with the name wins, so names must be unique.
    /// </summary>
    public static ShapeDef ByName(string name) => All.First(s => s.Name == name);

    /// <summary>
    /// Groups are listed in menu order, and every ShapeDef.Group value must appear here.
    /// </summary>
    public static readonly string[] Groups =
        ["Lines", "Basic Shapes", "Block Arrows", "Flowchart", "Stars and Banners", "Callouts"];

    /// <summary>
    /// Spt values other than 20 are written as a default Rectangle-Path, so only shapes whose path
    /// the writer can derive belong in this list. Adding an unsupported Spt would insert a path
    /// that disappears when the saved IDML is reopened. Arrow heads are only used on lines with Spt
    /// 20, since IsLine depends on that value alone.
    /// </summary>
    public static readonly IReadOnlyList<ShapeDef> All =
    [
        // Lines: Spt 20 keeps the two path points as the anchors, so the shape outline
        // IS the segment. Arrow heads are Ir fields that the renderer draws.
        new("Line", "Lines", 20),
        new("Arrow", "Lines", 20, EndArrow: ArrowHead.Simple),
        new("Double Arrow", "Lines", 20, ArrowHead.Simple, ArrowHead.Simple),

        new("Rectangle", "Basic Shapes", 1), new("Rounded Rectangle", "Basic Shapes", 2),
        new("Oval", "Basic Shapes", 3), new("Isosceles Triangle", "Basic Shapes", 5),
        new("Right Triangle", "Basic Shapes", 6), new("Diamond", "Basic Shapes", 4),
        new("Parallelogram", "Basic Shapes", 7), new("Trapezoid", "Basic Shapes", 8),
        new("Pentagon", "Basic Shapes", 56), new("Hexagon", "Basic Shapes", 9),
        new("Octagon", "Basic Shapes", 10), new("Cross", "Basic Shapes", 11),
        // More basic shapes; Pie and Arc are not offered.
        new("Plaque", "Basic Shapes", 21), new("Can", "Basic Shapes", 22),
        new("Cube", "Basic Shapes", 16), new("Bevel", "Basic Shapes", 84),
        new("Folded Corner", "Basic Shapes", 65), new("Donut", "Basic Shapes", 23),
        new("No Symbol", "Basic Shapes", 57), new("Block Arc", "Basic Shapes", 95),
        new("Heart", "Basic Shapes", 74), new("Lightning Bolt", "Basic Shapes", 73),
        new("Sun", "Basic Shapes", 183), new("Moon", "Basic Shapes", 184),
        new("Smiley Face", "Basic Shapes", 96), new("Double Bracket", "Basic Shapes", 185),
        new("Double Brace", "Basic Shapes", 186),

        new("Right Arrow", "Block Arrows", 13), new("Left Arrow", "Block Arrows", 66),
        new("Up Arrow", "Block Arrows", 68), new("Down Arrow", "Block Arrows", 67),
        new("Left-Right Arrow", "Block Arrows", 69), new("Up-Down Arrow", "Block Arrows", 70),
        new("Quad Arrow", "Block Arrows", 76), new("Striped Right Arrow", "Block Arrows", 93),
        new("Notched Right Arrow", "Block Arrows", 94), new("Pentagon Arrow", "Block Arrows", 15),
        new("Chevron", "Block Arrows", 55),

        new("Process", "Flowchart", 109), new("Alternate Process", "Flowchart", 176),
        new("Decision", "Flowchart", 110), new("Data", "Flowchart", 111),
        new("Predefined Process", "Flowchart", 112), new("Document", "Flowchart", 114),
        new("Multidocument", "Flowchart", 115), new("Terminator", "Flowchart", 116),
        new("Preparation", "Flowchart", 117), new("Manual Input", "Flowchart", 118),
        // Manual Operation (119) native-derived shape: not round-trip safe (see the
        // unresolved-shape walkback notes in InDesigner.cs).
        new("Connector", "Flowchart", 120), new("Off-page Connector", "Flowchart", 177),
        new("Merge", "Flowchart", 128), new("Magnetic Disk", "Flowchart", 132),
        // Magnetic Tape (131) and Stored Data (130) cut for the same reason.

        new("Explosion 1", "Stars and Banners", 71), new("Explosion 2", "Stars and Banners", 72),
        new("4-Point Star", "Stars and Banners", 187), new("5-Point Star", "Stars and Banners", 12),
        new("8-Point Star", "Stars and Banners", 58), new("16-Point Star", "Stars and Banners", 59),
        new("24-Point Star", "Stars and Banners", 92), new("32-Point Star", "Stars and Banners", 60),
        new("Down Ribbon", "Stars and Banners", 53), new("Up Ribbon", "Stars and Banners", 54),
        new("Vertical Scroll", "Stars and Banners", 97), new("Horizontal Scroll", "Stars and Banners", 98),
        new("Wave", "Stars and Banners", 64), new("Double Wave", "Stars and Banners", 188),

        new("Rectangular Callout", "Callouts", 61), new("Rounded Rectangular Callout", "Callouts", 62),
        new("Oval Callout", "Callouts", 63), new("Cloud Callout", "Callouts", 106),
    ];
}
