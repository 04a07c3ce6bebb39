/*
 * Restructures table elements: inserting and deleting rows and columns, merging and splitting
 * cells, shading ranges and dragging dividers. Each public method looks the table up by id, checks
 * its arguments outside the edit and returns silently when they fail, then does the work inside an
 * EditorDocument.Edit call with a label. Most edits first call Regularise so that every row has a
 * cell per column and every row and column has a size. A span is stored as RowSpan/ColumnSpan on
 * its top-left anchor, with the other cells of the rectangle flagged Covered. AnchorOf and Expand
 * read these flags, while Merge, Unmerge and ShrinkSpans write them.
 */
using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>
/// Structural table edits. Every operation lives in the undo stack and keeps spanned tables
/// coherent (content kept only by the anchor cell; edges rebuilt from merged ranges).
/// </summary>
public static class TableOperations
{
    /// <summary>
    /// Lower bound for any column width or row height, in the same units as ColumnWidths and
    /// Height.
    /// </summary>
    const long MinSize = 3 * 30480;

    /// <summary>New cells follow the style, fill and borders of the neighbour they were cut from.</summary>
    static TableCell NewCell(TableCell? like)
    {
        var size = TextModel.DefaultStyle with { FontSizePt = 10 };
        // Takes the style of the neighbour's first run and falls back to the default style at 10
        // pt, so an empty source cell still yields a usable run.
        var style = like?.Paragraphs.SelectMany(p => p.Runs).FirstOrDefault()?.Style ?? size;
        var paragraph = new Paragraph { Align = like?.Paragraphs.FirstOrDefault()?.Align ?? TextAlign.Left };
        paragraph.Runs.Add(new Run { Text = "", Style = style });
        var cell = new TableCell
        {
            Padding = like is null
                ? new Insets { Left = 45720, Right = 45720, Top = 45720, Bottom = 45720 }
                : new Insets { Left = like.Padding.Left, Right = like.Padding.Right, Top = like.Padding.Top, Bottom = like.Padding.Bottom },
            Fill = Operations.Clone(like?.Fill),
            Border = Operations.Clone(like?.Border),
            BorderTop = Operations.Clone(like?.BorderTop),
            BorderBottom = Operations.Clone(like?.BorderBottom),
            BorderLeft = Operations.Clone(like?.BorderLeft),
            BorderRight = Operations.Clone(like?.BorderRight),
        };
        cell.Paragraphs.Add(paragraph);
        return cell;
    }

    /// <summary>The anchor of the span containing (row, col) — the cell itself when not covered.</summary>
    public static (int Row, int Col) AnchorOf(TableElement t, int row, int col)
    {
        // Out-of-range or uncovered positions are their own anchor.
        if (row < 0 || row >= t.Rows.Count || col < 0 || col >= t.Rows[row].Cells.Count || !t.Rows[row].Cells[col].Covered)
            return (row, col);
        // Scans upward and leftward from the position and returns the first uncovered cell whose
        // span reaches it. For example, with an anchor at (1,1) spanning 2 rows and 3 columns,
        // asking for (2,3) rejects (2,0) because 0+1 is not past column 3, then reaches (1,1),
        // where 1+2>2 and 1+3>3.
        for (var r = row; r >= 0; r--)
            for (var c = Math.Min(col, t.Rows[r].Cells.Count - 1); c >= 0; c--)
            {
                var cell = t.Rows[r].Cells[c];
                if (!cell.Covered && r + Math.Max(1, cell.RowSpan) > row && c + Math.Max(1, cell.ColumnSpan) > col)
                    return (r, c);
            }
        // Falls back to the position itself when no anchor reaches it.
        return (row, col);
    }

    /// <summary>Expand a rectangle until it cuts no span: every spanned rectangle is covered whole.</summary>
    public static CellRange Expand(TableElement t, CellRange range)
    {
        // Loops until a full pass adds nothing, because pulling in one span can bring new cells
        // whose own spans reach further out. The range only grows.
        for (var changed = true; changed;)
        {
            changed = false;
            for (var r = range.Row0; r <= range.Row1 && r < t.Rows.Count; r++)
                for (var c = range.Col0; c <= range.Col1 && c < t.Rows[r].Cells.Count; c++)
                {
                    var (ar, ac) = AnchorOf(t, r, c);
                    var cell = t.Rows[ar].Cells[ac];
                    // For example, a single-cell range at (0,0), where that cell spans 2 columns,
                    // becomes (0,0)-(0,1).
                    var grown = CellRange.Of(Math.Min(range.Row0, ar), Math.Min(range.Col0, ac),
                        Math.Max(range.Row1, ar + Math.Max(1, cell.RowSpan) - 1),
                        Math.Max(range.Col1, ac + Math.Max(1, cell.ColumnSpan) - 1));
                    if (grown != range) { range = grown; changed = true; }
                }
        }
        return range;
    }

    static void Unmerge(TableElement t, int row, int col)
    {
        var cell = t.Rows[row].Cells[col];
        // Clears the Covered flags over the span rectangle, clipped to the table, and leaves every
        // cell's content in place.
        for (var r = row; r < row + Math.Max(1, cell.RowSpan) && r < t.Rows.Count; r++)
            for (var c = col; c < col + Math.Max(1, cell.ColumnSpan) && c < t.Rows[r].Cells.Count; c++)
                t.Rows[r].Cells[c].Covered = false;
        cell.RowSpan = cell.ColumnSpan = 1;
    }

    /// <summary>Deleting rows/columns inside a span shrinks it, or moves ownership to a survivor.</summary>
    static void ShrinkSpans(TableElement t, int from, int to, bool rows)
    {
        for (var r = 0; r < t.Rows.Count; r++)
            for (var c = 0; c < t.Rows[r].Cells.Count; c++)
            {
                var cell = t.Rows[r].Cells[c];
                if (cell.Covered) continue;
                var span = Math.Max(1, rows ? cell.RowSpan : cell.ColumnSpan);
                if (span < 2) continue;
                var r0 = rows ? r : c;
                // Overlap of the span [r0, r0+span-1] with the deleted band. For example, an
                // anchor at row 1 spanning 4 rows, when rows 0-1 are deleted, has
                // min(4,1)-max(1,0)+1 = 1 row of overlap and keeps 3 rows.
                var overlap = Math.Min(r0 + span - 1, to) - Math.Max(r0, from) + 1;
                if (overlap <= 0) continue;
                var left = span - overlap;
                // A span that lies wholly in the band is left alone, because it is deleted with
                // it.
                if (left <= 0) continue;
                if (rows) cell.RowSpan = left; else cell.ColumnSpan = left;
                if (r0 >= from && r0 <= to)
                {
                    // The anchor goes too: the first survivor below/right inherits the content.
                    cell.Covered = false;
                    // The anchor object replaces the covered cell at the first surviving row or
                    // column. When the loop later reaches that slot, its start is to+1, so the
                    // overlap is 0 and it is skipped.
                    if (rows) t.Rows[to + 1].Cells[c] = cell;
                    else t.Rows[r].Cells[to + 1] = cell;
                }
            }
    }

    /// <summary>Rebuild every edge from the merged ranges.</summary>
    static void RebuildLines(TableElement t)
    {
        // A table with no lines keeps none.
        if (t.Lines.Count == 0)
            return;
        // Dominant stroke from the old grid.
        var stroke = t.Lines.GroupBy(l => (l.Stroke.Color, l.Stroke.Width)).OrderByDescending(g => g.Count()).First().First().Stroke;
        var border = new System.Collections.Generic.HashSet<(int, int, int, int)>();
        t.Lines = new System.Collections.Generic.List<TableLine>();
        void Add(int r0, int c0, int r1, int c1)
        {
            // Edges shared by neighbouring cells are added only once.
            if (!border.Add((r0, c0, r1, c1))) return;
            t.Lines.Add(new TableLine { Row0 = r0, Col0 = c0, Row1 = r1, Col1 = c1, Stroke = Operations.Clone(stroke) });
        }
        // Emits only the outline of each anchor's rectangle as unit segments. For example, a 2x2
        // anchor at (0,0) yields 8 segments and none through its middle, so merged interiors show
        // no lines. Every segment gets its own clone of the one dominant stroke.
        for (var r = 0; r < t.Rows.Count; r++)
            for (var c = 0; c < t.Rows[r].Cells.Count; c++)
            {
                var cell = t.Rows[r].Cells[c];
                if (cell.Covered) continue;
                var rs = Math.Max(1, cell.RowSpan);
                var cs = Math.Max(1, cell.ColumnSpan);
                for (var j = 0; j < cs; j++)
                {
                    Add(r, c + j, r, c + j + 1);
                    Add(r + rs, c + j, r + rs, c + j + 1);
                }
                for (var i = 0; i < rs; i++)
                {
                    Add(r + i, c, r + i + 1, c);
                    Add(r + i, c + cs, r + i + 1, c + cs);
                }
            }
    }

    static void FitBounds(TableElement t)
        => t.Bounds = new RectEmu(t.Bounds.X, t.Bounds.Y,
            t.ColumnWidths.Sum(), t.Rows.Sum(r => r.Height));

    public static void InsertRow(EditorDocument d, string tableId, int row, bool below)
    {
        if (Table(d, tableId) is not { } table || row < 0 || row >= table.Rows.Count) return;
        d.Edit("Insert row", () =>
        {
            var t = Table(d, tableId)!;
            // Regularise runs first so the source row has a cell for every column and the new row
            // is full width.
            Regularise(t);
            var at = below ? row + 1 : row;
            var src = t.Rows[row];
            var fresh = new TableRow { Height = src.Height };
            for (var c = 0; c < src.Cells.Count; c++)
                fresh.Cells.Add(NewCell(src.Cells[c]));
            // A cell spanning across the boundary is extended instead of cut.
            for (var c = 0; c < fresh.Cells.Count; c++)
            {
                // A new row at the top or bottom edge cannot fall inside a span.
                if (at <= 0 || at >= t.Rows.Count) break;
                // Looks at the row currently at the insertion index, which is the one that gets
                // pushed down.
                var (ar, ac) = AnchorOf(t, at, c);
                var a = t.Rows[ar].Cells[ac];
                if (ar < at && ar + Math.Max(1, a.RowSpan) > at)
                {
                    // The span grows only at the anchor's own column, so a span 2 columns wide
                    // gains one row and not two. For example, a 2x2 anchor at (0,0), with a row
                    // inserted below row 0, reaches RowSpan 3, and both new cells are covered.
                    if (ac == c) a.RowSpan = Math.Max(1, a.RowSpan) + 1;
                    fresh.Cells[c].Covered = true;
                }
            }
            t.Rows.Insert(at, fresh);
            FitBounds(t);
            RebuildLines(t);
        });
    }

    public static void InsertColumn(EditorDocument d, string tableId, int col, bool right)
    {
        if (Table(d, tableId) is not { } table || col < 0 || col >= Cols(table)) return;
        d.Edit("Insert column", () =>
        {
            var t = Table(d, tableId)!;
            Regularise(t);
            var at = right ? col + 1 : col;
            // Covered states are worked out against the grid before any cell is inserted.
            var covered = new bool[t.Rows.Count];
            for (var r = 0; r < t.Rows.Count; r++)
            {
                if (at <= 0 || at >= t.ColumnWidths.Count) break;
                var (ar, ac) = AnchorOf(t, r, at);
                var a = t.Rows[ar].Cells[ac];
                if (ac < at && ac + Math.Max(1, a.ColumnSpan) > at)
                {
                    if (ar == r) a.ColumnSpan = Math.Max(1, a.ColumnSpan) + 1;
                    covered[r] = true;
                }
            }
            for (var r = 0; r < t.Rows.Count; r++)
            {
                // Each new cell copies the styling of the source column in its row, and the new
                // column takes that column's width.
                var copy = NewCell(t.Rows[r].Cells[col]);
                copy.Covered = covered[r];
                t.Rows[r].Cells.Insert(at, copy);
            }
            t.ColumnWidths.Insert(at, t.ColumnWidths[col]);
            FitBounds(t);
            RebuildLines(t);
        });
    }

    public static void DeleteRows(EditorDocument d, string tableId, int row0, int row1)
    {
        if (Table(d, tableId) is not { } table) return;
        (row0, row1) = (Math.Clamp(Math.Min(row0, row1), 0, table.Rows.Count - 1),
            Math.Clamp(Math.Max(row0, row1), 0, table.Rows.Count - 1));
        // A range that spans every row is refused, so the table keeps at least one row.
        if (row1 - row0 + 1 >= table.Rows.Count) return; // keep at least one row
        d.Edit("Delete row", () =>
        {
            var t = Table(d, tableId)!;
            Regularise(t);
            // Spans are shrunk before the rows go, so that anchors inside the band can move to
            // surviving rows first.
            ShrinkSpans(t, row0, row1, true);
            t.Rows.RemoveRange(row0, row1 - row0 + 1);
            FitBounds(t);
            RebuildLines(t);
        });
    }

    public static void DeleteColumns(EditorDocument d, string tableId, int col0, int col1)
    {
        if (Table(d, tableId) is not { } table) return;
        int cols = Cols(table);
        (col0, col1) = (Math.Clamp(Math.Min(col0, col1), 0, cols - 1),
            Math.Clamp(Math.Max(col0, col1), 0, cols - 1));
        if (col1 - col0 + 1 >= cols) return; // keep at least one column
        d.Edit("Delete column", () =>
        {
            var t = Table(d, tableId)!;
            Regularise(t);
            ShrinkSpans(t, col0, col1, false);
            foreach (var row in t.Rows)
                row.Cells.RemoveRange(col0, col1 - col0 + 1);
            t.ColumnWidths.RemoveRange(col0, col1 - col0 + 1);
            FitBounds(t);
            RebuildLines(t);
        });
    }

    public static void Merge(EditorDocument d, string tableId, CellRange range)
    {
        if (Table(d, tableId) is not { } table) return;
        // The range is widened first so that the merge never cuts an existing span. A range that
        // is still one cell is a no-op.
        range = Expand(table, range);
        if (range.IsSingle) return;
        d.Edit("Merge cells", () =>
        {
            var t = Table(d, tableId)!;
            Regularise(t);
            var anchor = t.Rows[range.Row0].Cells[range.Col0];
            var content = new System.Collections.Generic.List<Paragraph>();
            for (var r = range.Row0; r <= range.Row1; r++)
                for (var c = range.Col0; c <= range.Col1; c++)
                {
                    var cell = t.Rows[r].Cells[c];
                    // Gathers the paragraphs of cells with any text in row-major order, the
                    // anchor's included. For example, merging "A" at (0,0) with "B" at (1,1) gives
                    // the anchor A's paragraphs followed by B's.
                    if (!cell.Covered && cell.Paragraphs.Any(p => TextModel.Length(p) > 0)) content.AddRange(cell.Paragraphs);
                    if (!ReferenceEquals(cell, anchor))
                    {
                        cell.Covered = true;
                        cell.RowSpan = cell.ColumnSpan = 1;
                        // Absorbed cells become covered, 1x1 and empty, so that a later split
                        // shows blank cells.
                        cell.Paragraphs = new System.Collections.Generic.List<Paragraph> { new() { Runs = { new Run { Text = "", Style = TextModel.DefaultStyle with { FontSizePt = 10 } } } } };
                    }
                }
            anchor.Covered = false;
            anchor.RowSpan = range.Row1 - range.Row0 + 1;
            anchor.ColumnSpan = range.Col1 - range.Col0 + 1;
            // With no text anywhere, the anchor keeps its own paragraphs.
            if (content.Count > 0) anchor.Paragraphs = content;
            RebuildLines(t);
            CellTarget.GrowRow(t, range.Row1);
        });
    }

    public static void Split(EditorDocument d, string tableId, int row, int col)
    {
        if (Table(d, tableId) is not { } table) return;
        // Splitting works on the span's anchor wherever the user clicked, and a cell that is
        // already 1x1 is left untouched.
        var (ar, ac) = AnchorOf(table, row, col);
        row = ar; col = ac;
        var cell = table.Rows[row].Cells[col];
        if (Math.Max(1, cell.RowSpan) == 1 && Math.Max(1, cell.ColumnSpan) == 1) return;
        d.Edit("Split cells", () =>
        {
            var t = Table(d, tableId)!;
            Unmerge(t, row, col);
            RebuildLines(t);
        });
    }

    /// <summary>Shading (null = none) over a cell range.</summary>
    public static void SetFill(EditorDocument d, string tableId, CellRange range, Color? color)
    {
        if (Table(d, tableId) is not { } table) return;
        d.Edit("Cell shading", () =>
        {
            var t = Table(d, tableId)!;
            for (var r = range.Row0; r <= range.Row1 && r < t.Rows.Count; r++)
                for (var c = range.Col0; c <= range.Col1 && c < t.Rows[r].Cells.Count; c++)
                    t.Rows[r].Cells[c].Fill = color is { } col ? new Fill { Kind = FillKind.Solid, Color = col } : null;
        });
    }

    /// <summary>Drag a column divider (its right edge) or a row divider (its bottom edge).</summary>
    public static void MoveColumnLine(EditorDocument d, string tableId, int col, long toWidth, string? coalesce = null)
    {
        if (Table(d, tableId) is not { } table || col < 0 || col >= Cols(table)) return;
        d.Edit("Column width", () =>
        {
            var t = Table(d, tableId)!;
            Regularise(t);
            var cur = t.ColumnWidths[col];
            // The divider trades width between this column and the next, and the next column is
            // kept at MinSize or wider. The last column has no neighbour, so it can grow freely
            // and changes the table width.
            var max = col + 1 < t.ColumnWidths.Count ? cur + t.ColumnWidths[col + 1] - MinSize : long.MaxValue;
            // Math.Max keeps the Clamp bounds ordered when the two columns together are narrower
            // than 2*MinSize. For example, with widths [100000, 200000], a request for 250000 is
            // clamped to 208560 and the next column drops to 91440.
            var next = Math.Clamp(toWidth, MinSize, Math.Max(MinSize, max));
            t.ColumnWidths[col] = next;
            if (col + 1 < t.ColumnWidths.Count)
                t.ColumnWidths[col + 1] -= next - cur;
            FitBounds(t);
            // CellTarget.GrowRow is called for every row after a width change, because a changed
            // column runs through each row.
            for (var r = 0; r < t.Rows.Count; r++)
                CellTarget.GrowRow(t, r);
        }, coalesce);
    }

    public static void MoveRowLine(EditorDocument d, string tableId, int row, long toHeight, string? coalesce = null)
    {
        if (Table(d, tableId) is not { } table || row < 0 || row >= table.Rows.Count) return;
        d.Edit("Row height", () =>
        {
            var t = Table(d, tableId)!;
            Regularise(t);
            // Only this row changes. Heights below MinSize are raised to it.
            t.Rows[row].Height = Math.Max(MinSize, toHeight);
            FitBounds(t);
            CellTarget.GrowRow(t, row);
        }, coalesce);
    }

    static TableElement? Table(EditorDocument d, string id) => d.Find(id) as TableElement;
    /// <summary>
    /// Counts columns from whichever is larger, the width list or the longest row.
    /// </summary>
    static int Cols(TableElement t) => Math.Max(t.ColumnWidths.Count, t.Rows.Count == 0 ? 0 : t.Rows.Max(r => r.Cells.Count));

    /// <summary>Keep the grid rectangular: every row gets the writer's columns, missing widths are split evenly.</summary>
    static void Regularise(TableElement t)
    {
        var cols = Cols(t);
        if (t.ColumnWidths.Count < cols)
        {
            // Missing widths each get the table width divided by the full column count, not by the
            // count that is missing. For example, a table 900 wide with 3 columns and widths [300]
            // gains 300 and 300.
            var each = t.Bounds.Width / Math.Max(1, cols);
            while (t.ColumnWidths.Count < cols) t.ColumnWidths.Add(each);
        }
        if (t.Rows.Any(r => r.Height <= 0))
        {
            // Rows with a height of zero or less share the table height evenly, truncated by
            // integer division.
            var each = t.Bounds.Height / Math.Max(1, t.Rows.Count);
            foreach (var row in t.Rows.Where(r => r.Height <= 0)) row.Height = each;
        }
        foreach (var row in t.Rows)
            while (row.Cells.Count < cols)
                row.Cells.Add(NewCell(row.Cells.LastOrDefault()));
    }
}
