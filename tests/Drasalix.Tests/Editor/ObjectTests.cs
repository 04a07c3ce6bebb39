/*
 * Exercises the editor's object operations on a new document: shape geometry, z-order, alignment,
 * grouping, duplication, clipboard paste, linked text frames, page management, pictures and page
 * resizing. Most tests start from Two, which returns a rectangle and an ellipse on the first page
 * by id. Results are read back through Find, so each assertion sees the element as the document
 * holds it after the last operation. Rectangles are built with In from DocumentTests.
 */
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;
using Drasalix.Editor;
using Xunit;
using static Drasalix.Tests.Editor.DocumentTests;

namespace Drasalix.Tests.Editor;

public class ObjectTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so every test runs with EnforceOverride cleared.
    /// </summary>
    public ObjectTests() => AccessGate.EnforceOverride = false;

    /// <summary>
    /// The rectangle sits at In(1, 1, 1, 1) and the ellipse at In(3, 2, 2, 1), so they do not
    /// overlap and their right edges differ, which the alignment and grouping checks rely on.
    /// </summary>
    static (EditorDocument d, Page p, string a, string b) Two()
    {
        var d = EditorDocument.New();
        var p = d.Doc.Pages[0];
        return (d, p, Operations.InsertShape(d, p, ShapeKind.Rectangle, In(1, 1, 1, 1)),
                      Operations.InsertShape(d, p, ShapeKind.Ellipse, In(3, 2, 2, 1)));
    }

    [Fact]
    public void MoveResizeRotateFlip_ChangeTheShape()
    {
        var (d, _, a, _) = Two();
        Operations.SetBounds(d, a, In(1, 1, 2, 3));
        Assert.Equal(In(1, 1, 2, 3), d.Find(a).Bounds);
        // Rotating by -90 from zero is stored as 270, so a negative turn wraps into the positive
        // range.
        Operations.RotateBy(d, [a], -90);
        Assert.Equal(270, d.Find(a).Rotation);
        // The path's x coordinates are kept before the flip, so the mirrored values can be
        // computed from them.
        var before = ((ShapeElement)d.Find(a)).Path.Select(c => c.X).ToList();
        Operations.Flip(d, [a], horizontal: true);
        var b = d.Find(a).Bounds;
        // A horizontal flip mirrors each path point about the middle of the bounds: x becomes X +
        // Right - x, so a point on the left edge moves to the right edge.
        Assert.Equal(before.Select(x => b.X + b.Right - x), ((ShapeElement)d.Find(a)).Path.Select(c => c.X));
        Operations.SetBounds(d, a, new RectEmu(100, 100, -50, 0));   // dragged backwards: normalised, 1 pt minimum
        // X 100 with width -50 becomes X 50 with width 50, and then both the width of 50 and the
        // height of 0 are raised to the 12700 EMU minimum.
        Assert.Equal(new RectEmu(50, 100, 12700, 12700), d.Find(a).Bounds);
    }

    [Fact]
    public void GroupOrderAlignDelete_WorkOnTheSelection()
    {
        var (d, p, a, b) = Two();
        // Elements later in the page list are drawn in front, so BringToFront makes a the last
        // element and SendBackward moves it one place back behind b.
        Operations.Order(d, [a], ZOrder.BringToFront);
        Assert.Equal(a, p.Elements[^1].Id);
        Operations.Order(d, [a], ZOrder.SendBackward);
        Assert.Equal(b, d.Doc.Pages[0].Elements[^1].Id);
        ArrangeOperations.Align(d, d.Doc.Pages[0], [a, b], AlignMode.Right);
        // After aligning right, a (width 1) moves to x 4, so its right edge is at 5, the same as
        // b's.
        Assert.Equal(d.Find(b).Bounds.Right, d.Find(a).Bounds.Right);
        var g = Operations.Group(d, [a, b])!;
        // The group's bounds are the union of the members: x from 3 to 5, and y from a's top at 1
        // to b's bottom at 3.
        Assert.Equal(In(3, 1, 2, 2), d.Find(g).Bounds);
        // A group of one id is refused, and Group returns null.
        Assert.Null(Operations.Group(d, [g]));
        // Ungroup returns the member ids in their original order.
        Assert.Equal([a, b], Operations.Ungroup(d, g));
        Operations.Delete(d, [a]);
        Assert.Null(d.Find(a));
        Assert.NotNull(d.Find(b));
    }

    [Fact]
    public void DuplicateCopyPaste_MakeOffsetCopiesWithNewIds()
    {
        var (d, p, a, _) = Two();
        var dup = Operations.Duplicate(d, [a]).Single();
        // A duplicate is shifted by 228600 EMU, a quarter of 914400.
        Assert.Equal(d.Find(a).Bounds.X + 228600, d.Find(dup).Bounds.X);
        var other = EditorDocument.New();
        // Copy's output is pasted into a second document, and the paste is offset as well.
        var pasted = Operations.Paste(other, other.Doc.Pages[0], Operations.Copy(d, [a]));
        Assert.Equal(d.Find(a).Bounds.Y + 228600, other.Find(pasted.Single()).Bounds.Y);
        // Text that cannot be parsed pastes nothing and does not throw.
        Assert.Empty(Operations.Paste(other, other.Doc.Pages[0], "not json"));
    }

    [Fact]
    public void LinkedFrames_FlowOneStory_AndDeletingAFrameKeepsTheText()
    {
        var d = EditorDocument.New();
        var p = d.Doc.Pages[0];
        // The text is long enough to overflow the small 1 by 0.5 frame.
        var text = string.Join(" ", Enumerable.Repeat("overflowing words", 60));
        var a = Operations.InsertTextBox(d, p, In(1, 1, 1, 0.5), text);
        var b = Operations.InsertTextBox(d, p, In(1, 3, 3, 3));
        Assert.True(d.Text.Overflows((TextFrameElement)d.Find(a)));
        Assert.True(Operations.Link(d, a, b));
        Assert.False(Operations.Link(d, b, a));                   // no loops
        // Once linked, the second frame shows the overflow from the shared story.
        Assert.NotEmpty(d.Text.ParagraphsFor((TextFrameElement)d.Find(b)));
        Operations.Delete(d, [a]);
        // Deleting the head frame leaves the whole story in the remaining frame.
        Assert.Equal(text, ((TextFrameElement)d.Find(b)).Paragraphs[0].Text);
    }

    [Fact]
    public void Pages_AddDuplicateMoveDelete_KeepAtLeastOnePage()
    {
        var (d, _, a, _) = Two();
        // The duplicate copies both elements but gives them new ids.
        var copy = Operations.DuplicatePage(d, 0)!;
        Assert.Equal(2, copy.Elements.Count);
        Assert.DoesNotContain(copy.Elements, e => e.Id == a);
        // With two pages, index 5 is past the end, and the blank page is added last.
        var blank = Operations.AddPage(d, 5);
        Assert.Equal(blank.Id, d.Doc.Pages[^1].Id);
        Operations.MovePage(d, 2, 0);
        Assert.Equal(blank.Id, d.Doc.Pages[0].Id);
        // The third delete, on the last remaining page, is refused.
        Operations.DeletePage(d, 0); Operations.DeletePage(d, 0); Operations.DeletePage(d, 0);
        Assert.Single(d.Doc.Pages);
    }

    [Fact]
    public void Pictures_InsertAtNaturalSize_PoolRepeats_AndReplaceKeepsTheFrameCentre()
    {
        var d = EditorDocument.New();
        var p = d.Doc.Pages[0];
        var file = Png(96, 48);
        var a = Operations.InsertPicture(d, p, file)!;
        // A 96 by 48 pixel image is inserted at 914400 by 457200 EMU.
        Assert.Equal((914400L, 457200L), (d.Find(a).Bounds.Width, d.Find(a).Bounds.Height));
        var b = Operations.InsertPicture(d, p, file)!;
        Assert.Equal(d.Find(a).Bounds.X + 228600, d.Find(b).Bounds.X);      // staggered, one shared resource
        // Inserting the same file a second time is staggered by 228600 EMU and reuses the existing
        // resource.
        Assert.Single(d.Doc.Resources);
        var junk = Temp("x.png");
        File.WriteAllText(junk, "no picture");
        // A file that is not an image is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Operations.InsertPicture(d, p, junk));
        var box = d.Find(a).Bounds;
        MoreOperations.ReplacePicture(d, a, Png(10, 10));
        var r = d.Find(a).Bounds;
        // A 10 by 10 image fitted to the 914400 by 457200 frame becomes 457200 square. It is
        // centred, so X moves in by a quarter of the old width.
        Assert.Equal((box.X + box.Width / 4, 457200L, 457200L), (r.X, r.Width, r.Height));
    }

    [Fact]
    public void PageSize_ReanchorsMasterFootersToTheBottom()
    {
        var d = EditorDocument.New();
        var footer = MasterOperations.AddText(d, d.Doc.Pages[0], In(1, 10, 2, 0.5), "footer", TextAlign.Left, "Footer");
        MoreOperations.SetPageSize(d, 914400 * 17, 914400 * 8);
        // The footer's x and width double from 1 and 2 to 2 and 4. It now sits at y 7 on the
        // 8-high page.
        Assert.Equal(In(2, 7, 4, 0.5), d.Find(footer).Bounds);
        MoreOperations.SetPageSize(d, 0, 0);
        // A zero page size is clamped up to MinPage.
        Assert.Equal(MoreOperations.MinPage, d.Doc.Pages[0].Width);
    }
}
