/*
 * Ties editing of one table cell's text to the table element that owns it. The target finds its
 * table by id on each call and picks the cell by row and column, so it holds no layout of its own.
 * Caret placement, hit testing, selection boxes and line moves all read the renderer's cell layout
 * for that cell, so they match what is drawn. After an edit, the row where the cell ends is grown
 * until the laid-out text fits.
 */
using System.Linq;
using Drasalix.Core.Ir;
using Drasalix.Writers.Rendering;

namespace Drasalix.Editor;

/// <summary>Text in a table cell (the document model and renderer build cell paragraphs
/// the same way, so the offsets line up).</summary>
public sealed class CellTarget(string tableId, int row, int col) : ITextTarget
{
    public string TableId { get; } = tableId;
    public int Row { get; } = row;
    public int Col { get; } = col;
    public string Key => $"cell:{TableId}:{Row}:{Col}";

    TableElement? Table(EditorDocument d) => d.Find(TableId) as TableElement;
    TableCell? Cell(EditorDocument d)
    {
        var t = Table(d);
        return t is null || Row >= t.Rows.Count || Col >= t.Rows[Row].Cells.Count ? null : t.Rows[Row].Cells[Col];
    }

    public List<Paragraph>? Story(EditorDocument d)
    {
        var c = Cell(d);
        if (c is null) return null;
        // An empty cell gets one paragraph with an empty default-style run, so the caret and edits
        // always have a paragraph to land in.
        if (c.Paragraphs.Count == 0) c.Paragraphs.Add(new Paragraph { Runs = { new Run { Text = "", Style = TextModel.DefaultStyle } } });
        return c.Paragraphs;
    }

    public Element? Owner(EditorDocument d) => Table(d);
    public bool Owns(EditorDocument d, Element e) => e.Id == TableId;

    public void AfterEdit(EditorDocument d)
    {
        // A cell spanning rows grows the row it ends in, e.g. Row 2 with RowSpan 3 grows row 4; a
        // RowSpan of 0 counts as 1.
        var t = Table(d); if (t is not null) GrowRow(t, Row + Math.Max(1, Cell(d)?.RowSpan ?? 1) - 1);
    }

    /// <summary>Grow a row so its tallest cell fits (no internal clipping).</summary>
    public static void GrowRow(TableElement t, int row)
    {
        if (row < 0 || row >= t.Rows.Count) return;
        // Rows without a positive height first get an even share of the table height, so the sums
        // below use real sizes.
        if (t.Rows.Any(r => r.Height <= 0))
            foreach (var r in t.Rows.Where(r => r.Height <= 0)) r.Height = t.Bounds.Height / t.Rows.Count;
        float need = 0;
        for (int r0 = 0; r0 <= row; r0++)
        for (int c = 0; c < t.Rows[r0].Cells.Count; c++)
        {
            var cell = t.Rows[r0].Cells[c];
            // Covered cells are skipped, and a cell spanning several rows counts in its last row,
            // measured from that row's top.
            if (cell.Covered || r0 + Math.Max(1, cell.RowSpan) - 1 != row) continue;
            var l = SkiaPageRenderer.CellLayout(t, r0, c);
            if (l is null) continue;
            // b is the top of the target row in points: the cell top plus the heights of the rows
            // the cell spans before it.
            float b = l.Value.Cell.Top + t.Rows.Skip(r0).Take(row - r0).Sum(x => SkiaPageRenderer.Pt(x.Height)),
                pad = cell.Padding.Bottom > 0 ? SkiaPageRenderer.Pt(cell.Padding.Bottom) : 3.6f;
            // need is the height from that row top to the bottom of the text, plus padding; e.g.
            // top 100, origin 104, used 30, pad 3.6 gives 37.6 pt.
            need = Math.Max(need, l.Value.OriginY - b + l.Value.Layout.UsedHeight + pad);
        }
        // At 12700 EMU per point, 37.6 pt becomes 477520 EMU.
        long wantEmu = (long)Math.Ceiling(need * 12700f);
        long delta = wantEmu - t.Rows[row].Height;
        // Rows only ever grow here; text that needs less height leaves the row as it is.
        if (delta <= 0) return;
        t.Rows[row].Height += delta;
        // The table bounds grow by the same amount, so the table height stays equal to the sum of
        // its rows.
        t.Bounds = new RectEmu(t.Bounds.X, t.Bounds.Y, t.Bounds.Width, t.Bounds.Height + delta);
    }

    (float left, float top, LayoutResult res)? Layout(EditorDocument d)
    {
        var t = Table(d); var l = t is null ? null : SkiaPageRenderer.CellLayout(t, Row, Col);
        return l is null ? null : (l.Value.Item2, l.Value.OriginY, l.Value.Layout);
    }

    public CaretBox? Caret(EditorDocument d, TextPos p)
    {
        var lo = Layout(d); var t = Table(d);
        if (lo is null || t is null) return null;
        var (left, top, r) = lo.Value;
        var ls = r.Lines.Where(x => x.Paragraph == p.Para).ToList();
        // A paragraph with no laid-out lines gets a caret at the layout origin with a height of
        // 12.
        if (ls.Count == 0) return new CaretBox(t, left, top, 12);
        // An offset at the end of a line matches no half-open range, so the last line starting at
        // or before it is used.
        var ln = ls.FirstOrDefault(x => p.Offset >= x.Start && p.Offset < x.End) ?? ls.LastOrDefault(x => p.Offset >= x.Start) ?? ls[0];
        return new CaretBox(t, left + TextView.XOf(ln, p.Offset), top + ln.Top, ln.Height);
    }

    public TextPos? HitTest(EditorDocument d, Element e, float x, float y)
    {
        var lo = Owns(d, e) ? Layout(d) : null; var t = Table(d);
        if (lo is null || t is null) return null;
        var bEmu = t.Bounds; var (left, top, r) = lo.Value;
        // The point is turned back by the table's rotation around the table centre, so it can be
        // compared with unrotated layout coordinates.
        var (lx, ly) = Geometry.Unrotate(x, y, SkiaPageRenderer.Pt(bEmu.X) + SkiaPageRenderer.Pt(bEmu.Width) / 2f, SkiaPageRenderer.Pt(bEmu.Y) + SkiaPageRenderer.Pt(bEmu.Height) / 2f, t.Rotation);
        float py = (float)ly - top, px = (float)lx - left;
        var lines = r.Lines;
        if (lines.Count == 0) return new TextPos(0, 0);
        // A point between or outside lines goes to the line whose vertical centre is nearest.
        var ln = lines.FirstOrDefault(q => py >= q.Top && py < q.Top + q.Height) ?? lines.OrderBy(q => Math.Abs(py - (q.Top + q.Height / 2))).First();
        return new TextPos(ln.Paragraph, TextView.OffsetAt(ln, px));
    }

    public IEnumerable<(Element element, float x, float y, float w, float h)> SelectionBoxes(EditorDocument d, TextPos a, TextPos b)
    {
        var lo = Layout(d);
        if (lo is null) yield break;
        var t = Table(d); if (t is null) yield break;
        var (left, top, r) = lo.Value;
        if (b < a) (a, b) = (b, a);
        foreach (var ln in r.Lines)
        {
            var s = new TextPos(ln.Paragraph, ln.Start); var en = new TextPos(ln.Paragraph, ln.End);
            if (en < a || s > b) continue;
            // A line that ends exactly at the start is skipped, unless that line ends its
            // paragraph and the selection runs on into a later one.
            if (en == a && !(ln.EndsParagraph && a.Para < b.Para)) continue;
            float x0 = TextView.XOf(ln, a > s ? a.Offset : ln.Start);
            // A selection that runs past this paragraph gets 4 extra points to show the paragraph
            // break. Every box is at least 2 points wide.
            float x1 = b < en ? TextView.XOf(ln, b.Offset) : TextView.XOf(ln, ln.End) + (b.Para > ln.Paragraph ? 4 : 0);
            yield return (t, left + x0, top + ln.Top, Math.Max(2, x1 - x0), ln.Height);
        }
    }

    public TextPos? LineStep(EditorDocument d, TextPos p, int dir, float? keepX)
    {
        var b = Caret(d, p); if (b is null) return null;
        var lo = Layout(d); if (lo is null) return null;
        var (left, top, r) = lo.Value;
        // The probe is 1 point above or below the caret box, and keepX keeps the column across
        // repeated up or down moves.
        float x = (keepX ?? b.Value.X) - left, y = (dir < 0 ? b.Value.Top - 1 : b.Value.Top + b.Value.Height + 1) - top;
        var ln = r.Lines.FirstOrDefault(q => y >= q.Top && y < q.Top + q.Height);
        // No line there means the move would leave the cell, so the result is null.
        return ln is null ? null : new TextPos(ln.Paragraph, TextView.OffsetAt(ln, x));
    }

    public TextPos LineEdge(EditorDocument d, TextPos p, bool end)
    {
        var lo = Layout(d);
        var (left, top, r) = lo ?? default;
        var ln = r?.Lines.FirstOrDefault(q => q.Paragraph == p.Para && p.Offset >= q.Start && p.Offset <= q.End);
        // If the line ends with a break piece, End moves one before it, so the caret stays in
        // front of the break.
        return ln is null ? p : new TextPos(p.Para, end ? (ln.Pieces.Count > 0 && ln.Pieces[^1].IsBreak ? ln.End - 1 : ln.End) : ln.Start);
    }

    public static (int row, int col)? CellAt(TableElement t, float x, float y)
    {
        var bEmu = t.Bounds;
        var (lx, ly) = Geometry.Unrotate(x, y, SkiaPageRenderer.Pt(bEmu.X) + SkiaPageRenderer.Pt(bEmu.Width) / 2f, SkiaPageRenderer.Pt(bEmu.Y) + SkiaPageRenderer.Pt(bEmu.Height) / 2f, t.Rotation);
        for (int r = 0; r < t.Rows.Count; r++)
            for (int c = 0; c < t.Rows[r].Cells.Count; c++)
            {
                // Covered cells are skipped, so a point inside a merged area maps to the cell that
                // covers it.
                if (t.Rows[r].Cells[c].Covered) continue;
                var l = SkiaPageRenderer.CellLayout(t, r, c);
                if (l is not null && l.Value.Cell.Contains((float)lx, (float)ly)) return (r, c);
            }
        return null;
    }
}
