/*
 * Exercises table editing through TableOperations (row and column changes, merge and split, cell
 * fill, divider drags) and master-page page numbers. Table inserts a table into a fixed frame on a
 * new document. T re-reads the table after each change, because the tests take the result from
 * Find.
 */
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Xunit;
using static Drasalix.Tests.Editor.DocumentTests;

namespace Drasalix.Tests.Editor;

public class TableMasterTests
{
    static (EditorDocument, string) Table(int rows, int cols)
    {
        var d = EditorDocument.New();
        // The frame is In(1, 1, 3, 1.5), and its size is shared among the requested rows and
        // columns.
        return (d, MoreOperations.InsertTable(d, d.Doc.Pages[0], In(1, 1, 3, 1.5), rows, cols));
    }

    /// <summary>
    /// Casts the element found by id to a table.
    /// </summary>
    static TableElement T(EditorDocument d, string id) => (TableElement)d.Find(id);

    [Fact]
    public void RowsAndColumns_InsertAndDelete_KeepTheTableSizedToItsTracks()
    {
        var (d, id) = Table(2, 3);
        // A row below row 1 and a column left of column 0 make the table 3 by 4.
        TableOperations.InsertRow(d, id, 1, below: true);
        TableOperations.InsertColumn(d, id, 0, right: false);
        var t = T(d, id);
        Assert.Equal(3, t.Rows.Count);
        Assert.All(t.Rows, r => Assert.Equal(4, r.Cells.Count));
        // The bounds stay equal to the sum of the column widths and row heights after the inserts.
        Assert.Equal(t.ColumnWidths.Sum(), t.Bounds.Width);
        Assert.Equal(t.Rows.Sum(r => r.Height), t.Bounds.Height);
        TableOperations.DeleteRows(d, id, 0, 1);
        TableOperations.DeleteColumns(d, id, 0, 3);                 // all columns: refused
        // Two of the three rows were deleted, and the column delete changed nothing.
        Assert.Single(T(d, id).Rows);
        Assert.Equal(4, T(d, id).ColumnWidths.Count);
    }

    [Fact]
    public void MergeAndSplit_JoinTheTextIntoTheAnchorCell()
    {
        var (d, id) = Table(2, 2);
        new TextSession(d, new CellTarget(id, 0, 0)).Type("a");
        new TextSession(d, new CellTarget(id, 1, 1)).Type("b");
        TableOperations.Merge(d, id, CellRange.Of(0, 0, 1, 1));
        var t = T(d, id);
        // The anchor cell at (0, 0) takes the full 2 by 2 span.
        Assert.Equal((2, 2), (t.Rows[0].Cells[0].RowSpan, t.Rows[0].Cells[0].ColumnSpan));
        // Each merged cell's text becomes a paragraph of the anchor, in cell order.
        Assert.Equal(["a", "b"], t.Rows[0].Cells[0].Paragraphs.Select(p => p.Text));
        Assert.True(t.Rows[1].Cells[1].Covered);
        // A covered cell resolves to its anchor.
        Assert.Equal((0, 0), TableOperations.AnchorOf(t, 1, 1));
        TableOperations.Split(d, id, 1, 1);
        // Splitting from a covered cell's position uncovers every cell of the merge.
        Assert.DoesNotContain(T(d, id).Rows.SelectMany(r => r.Cells), c => c.Covered);
        TableOperations.SetFill(d, id, CellRange.Of(0, 0, 0, 1), new Color(255, 0, 0));
        // The fill applies to each cell in the range, here the whole first row.
        Assert.Equal(new Color(255, 0, 0), T(d, id).Rows[0].Cells[1].Fill!.Color);
    }

    [Fact]
    public void MergeAndTyping_GrowTheRowsToHoldTheMergedCellsText()
    {
        var (d, id) = Table(2, 2);
        const string words = "one\ntwo\nthree";
        new TextSession(d, new CellTarget(id, 0, 0)).Type(words);
        new TextSession(d, new CellTarget(id, 0, 1)).Type(words);
        void Fits()
        {
            // Measures the anchor cell's text with the renderer's layout, so the check matches
            // what is drawn.
            var l = Drasalix.Writers.Rendering.SkiaPageRenderer.CellLayout(T(d, id), 0, 0)!.Value;
            Assert.True(l.OriginY + l.Layout.UsedHeight <= l.Cell.Bottom, $"text ends at {l.OriginY + l.Layout.UsedHeight}, the cell at {l.Cell.Bottom}");
        }
        // Merging across the first row puts both cells' three lines into one cell, and the row
        // must grow to hold them.
        TableOperations.Merge(d, id, CellRange.Of(0, 0, 0, 1));
        Fits();
        // Spanning both rows, the cell counts in its last row.
        TableOperations.Merge(d, id, CellRange.Of(0, 0, 1, 1));
        new TextSession(d, new CellTarget(id, 0, 0)).Type(words + "\n" + words + "\n");
        Fits();
        // Growing the rows also keeps the table's height equal to the sum of its row heights.
        Assert.Equal(T(d, id).Rows.Sum(r => r.Height), T(d, id).Bounds.Height);
    }

    [Fact]
    public void DividerDrag_TakesWidthFromTheNeighbourOnly()
    {
        var (d, id) = Table(1, 2);
        var total = T(d, id).Bounds.Width;
        TableOperations.MoveColumnLine(d, id, 0, total);             // clamped: the neighbour keeps its minimum
        var w = T(d, id).ColumnWidths;
        Assert.Equal(total, w.Sum());
        // The drag moves width from column 1 to column 0 only, so the total stays the same and
        // column 1 keeps a small positive width.
        Assert.True(w[1] > 0 && w[1] < w[0]);
    }

    [Fact]
    public void PageNumbers_OnTheMaster_PrintEachPagesOwnNumber()
    {
        var d = EditorDocument.New();
        Operations.AddPage(d, 0);
        MasterOperations.AddText(d, d.Doc.Pages[0], In(1, 10, 2, 0.4), "Page " + PageNumbers.Token, TextAlign.Center, "Page numbers");
        Assert.True(MasterOperations.HasPageNumbers(d));
        // Both pages, including the added one, use the first master page.
        Assert.All(d.Doc.Pages, p => Assert.Equal(d.Doc.MasterPages[0].Id, p.MasterPageId));
        var print = PrintPlanner.PrintCopy(d);
        // The print copy replaces the token with each page's own number.
        Assert.Equal(["Page 1", "Page 2"], print.Pages.Select(p => p.Elements.OfType<TextFrameElement>().Single().Paragraphs[0].Text));
        // A box whose text is not only the page-number label, such as "Chapter " plus the token,
        // is not treated as a page-number box.
        Assert.False(MasterOperations.IsPageNumberBox(new TextFrameElement { Paragraphs = { new() { Runs = { new Run { Text = "Chapter " + PageNumbers.Token } } } } }));
        Assert.True(MasterOperations.RemovePageNumbers(d));
        // RemovePageNumbers returns false when there is nothing left to remove.
        Assert.False(MasterOperations.RemovePageNumbers(d));
    }
}
