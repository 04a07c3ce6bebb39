using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Readers.Pub;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    /// <summary>The selected table cells, or a hint to click in a table when there are none.</summary>
    private (TableElement Table, CellRange R)? Cells()
    {
        if (_m.CurrentCells() is { } c) return c;
        Say("Click in a table cell first (drag across cells to select several).");
        return null;
    }

    /// <summary>Re-anchor after a structural change, then put the caret back in the table. The remembered
    /// caret can point at cells that no longer exist: clamp to the nearest cell that does (and to a covering
    /// cell when that one was merged).</summary>
    private void AfterTableChange(string tableId, int row, int col)
    {
        // The old cell range refers to the table's layout before the change and is cleared before
        // any new anchor is chosen.
        _m.Cells = null;
        var after = _m.Doc.Find(tableId) as TableElement;
        // The table can be gone after the change (for example, deleted by the operation), so the
        // selection is dropped instead of editing a missing table.
        if (after is null) { _m.ClearSelection(); return; }
        // Rows are clamped first because the column clamp reads that row's cell count; rows can
        // hold different numbers of cells.
        row = Math.Clamp(row, 0, after.Rows.Count - 1);
        col = Math.Clamp(col, 0, after.Rows[row].Cells.Count - 1);
        (row, col) = TableOperations.AnchorOf(after, row, col);
        _m.EndTextEditing();
        _m.BeginCellEditing(after, row, col);
        _m.Notify();
        _canvas.Focus();
    }

    /// <summary>Insert a row above or below the selected cells (or the row the caret is in).</summary>
    private void InsertTableRow(bool below)
    {
        if (Cells() is not var (t, r)) return;
        int at = below ? r.Row1 : r.Row0;
        TableOperations.InsertRow(_m.Doc, t.Id, at, below);
        AfterTableChange(t.Id, below ? at + 1 : at, r.Col0);
    }

    private void InsertTableColumn(bool right)
    {
        if (Cells() is not var (t, r)) return;
        int at = right ? r.Col1 : r.Col0;
        TableOperations.InsertColumn(_m.Doc, t.Id, at, right);
        AfterTableChange(t.Id, r.Row0, right ? at + 1 : at);
    }

    /// <summary>Delete the selected rows; deleting every row deletes the table (Undo brings it back).</summary>
    private void DeleteTableRows()
    {
        if (Cells() is not var (t, r)) return;
        // Removing every row would leave an empty table, so the whole table is deleted instead;
        // the check counts the selected span against the row count.
        if (r.Row1 - r.Row0 + 1 >= t.Rows.Count) { DeleteTable(); Say("Those were all the rows, so the table was deleted. Undo (Ctrl+Z) brings it back."); return; }
        TableOperations.DeleteRows(_m.Doc, t.Id, r.Row0, r.Row1);
        AfterTableChange(t.Id, r.Row0, r.Col0);
    }

    private void DeleteTableColumns()
    {
        if (Cells() is not var (t, r)) return;
        // Columns are counted from ColumnWidths rather than from any one row, since rows may hold
        // fewer cells after merging.
        if (r.Col1 - r.Col0 + 1 >= t.ColumnWidths.Count) { DeleteTable(); Say("Those were all the columns, so the table was deleted. Undo (Ctrl+Z) brings it back."); return; }
        TableOperations.DeleteColumns(_m.Doc, t.Id, r.Col0, r.Col1);
        AfterTableChange(t.Id, r.Row0, r.Col0);
    }

    private void DeleteTable()
    {
        var sel = _m.CurrentCells()?.Table.Id ?? (_m.SelectedElements.FirstOrDefault() as TableElement)?.Id;
        if (sel is null) return;
        _m.EndTextEditing();
        Operations.Delete(_m.Doc, [sel]);
        _m.ClearSelection();
    }

    private void MergeCells()
    {
        if (Cells() is not var (t, r)) return;
        // The range is expanded over merged cells first, so a selection inside a single merged
        // cell counts as one cell and is not merged again.
        if (TableOperations.Expand(t, r).IsSingle) { Say("Drag across the cells to merge first."); return; }
        TableOperations.Merge(_m.Doc, t.Id, r);
        AfterTableChange(t.Id, r.Row0, r.Col0);
    }

    private void SplitCells()
    {
        if (Cells() is not var (t, r)) return;
        TableOperations.Split(_m.Doc, t.Id, r.Row0, r.Col0);
        AfterTableChange(t.Id, r.Row0, r.Col0);
    }

    /// <summary>Shade (or clear, with null) the selected cells or whole table.</summary>
    private void ShadeCells(Drasalix.Core.Ir.Color? color)
    {
        if (_m.CurrentCells() is var (t, r))
        {
            TableOperations.SetFill(_m.Doc, t.Id, r, color);
            return;
        }
        var sel = _m.SelectedElements.FirstOrDefault() as TableElement;
        if (sel is null) return;
        // With no cell selection, the whole table is shaded, up to the widest row; Math.Max keeps
        // the column end at 0 when rows hold no cells.
        TableOperations.SetFill(_m.Doc, sel.Id, CellRange.Of(0, 0, sel.Rows.Count - 1, Math.Max(0, sel.Rows.Max(r => r.Cells.Count) - 1)), color);
    }

    private async Task HyperlinkAsync()
    {
        var t = _m.Editing;
        if (t is null || !t.IsAlive) { Say("Click in a text box and select the text for the link first."); return; }
        var current = t.CurrentLink;
        // With no selection and no existing link, the dialog is told the link covers the whole
        // text.
        bool whole = !t.HasSelection && current is null;
        var res = await Dialogs.Hyperlink(this, current?.Address ?? "", whole, current is not null);
        if (res is not var (url, addr, removed)) { _canvas.Focus(); return; }
        if (removed) t.SetHyperlink(null, null);
        else if (url.Length > 0)
        {
            // A bare address gets the right scheme: a value with an @ and no / or :// is an email.
            string normalized = url.Contains("://") || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? url
                : url.Contains('@') && !url.Contains('/') ? "mailto:" + url : "https://" + url;
            t.SetHyperlink(normalized, addr);
        }
        _m.Notify();
        _canvas.Focus();
    }

    private void ToggleNumbering()
    {
        var live = _m.Editing;
        if (live is not null && live.IsAlive) { live.ToggleNumbering(); _m.Notify(); _canvas.Focus(); return; }
        // Linked frames share one text head, so the heads are deduplicated and a chain is toggled
        // only once.
        var heads = _m.SelectedElements.OfType<TextFrameElement>().Select(t => _m.Doc.Text.HeadOf(t).Id).Distinct().ToList();
        if (heads.Count == 0) return;
        _m.Doc.Edit("Numbering", () =>
        {
            // Numbering is added only when none of the selected frames has a bulleted paragraph;
            // otherwise every frame has it removed, so mixed selections end up all off.
            bool add = !heads.Any(h => (_m.Doc.Find(h) as TextFrameElement)?.Paragraphs.Any(p => p.ListBullet is not null) == true);
            foreach (var h in heads)
                if (_m.Doc.Find(h) is TextFrameElement f)
                { TextModel.ToggleNumbering(add ? f.Paragraphs : f.Paragraphs.Where(TextModel.IsNumbered)); TextModel.Renumber(f.Paragraphs); }
        });
    }

    private void FitText(bool best)
    {
        var frame = CurrentFrame();
        if (frame is null) { Say("Select a text box first."); return; }
        bool ok = best ? TextFit.BestFit(_m.Doc, frame.Id) : TextFit.ShrinkOnOverflow(_m.Doc, frame.Id);
        Say(ok
            ? (best ? "Text sized to fill the box." : "Text made smaller to fit the box.")
            : (best ? "There is no text to fit." : "The text already fits."));
    }

    /// <summary>Format painter: remember the style at the caret; the next selection (or word, for a click) takes it.</summary>
    private void StartFormatPainter()
    {
        var s = CurrentTextStyle();
        if (s is null) { Say("Click in the text whose look you want to copy, then choose Format Painter."); return; }
        _painter = s;
        Say("Format Painter: now select the text to format (or click a word). Esc cancels.");
    }

    /// <summary>Apply a pending format-painter style to the current selection (or the word at the caret). Returns
    /// false when nothing is pending or no text is being edited.</summary>
    private bool PaintFormat()
    {
        if (_painter is not { } st || _m.Editing is not { IsAlive: true } t) return false;
        // The pending style is cleared before it is applied, so the painter works once per start.
        _painter = null;
        // A click with no selection paints the word at the caret; if no word is there, the style
        // is still consumed but nothing changes.
        if (!t.HasSelection) t.SelectWord(t.Caret);
        if (t.HasSelection) t.Format("Format Painter", _ => st);
        _m.Notify();
        return true;
    }

    /// <summary>A header/footer band on the master page inside the page's margins, moved inwards (up to four
    /// steps) while it overlaps a text box already on a master page.</summary>
    private RectEmu MasterBand(bool top, long height = 320040, bool ignorePageNumbers = false)
    {
        var page = _m.DocumentPage;
        long side = Math.Max(457200, (long)(Guides.Margin(_m.Doc.Doc, page) * 12700f));
        // When three margins would exceed the page width, the side inset drops to a twelfth of the
        // width so the band keeps most of the page; e.g. a 4572000 EMU wide page gives 381000 per
        // side.
        if (side * 3 > page.Width) side = page.Width / 12;
        // The band sits centred in the margin but never closer than 274320 EMU to the top or
        // bottom edge; a footer is mirrored from the bottom and then raised by its own height.
        long y = top ? Math.Max(274320, side / 2 - height / 2) : page.Height - Math.Max(274320, side / 2 - height / 2) - height;
        var masterBoxes = _m.Doc.Doc.MasterPages.SelectMany(m => Normalizer.Flatten(m.Elements)).OfType<TextFrameElement>()
            // Page-number boxes can be left out, so a new page number may take their place.
            .Where(t => !ignorePageNumbers || !MasterOperations.IsPageNumberBox(t)).Select(t => t.Bounds).ToList();
        // The band moves by its own height at most four times, so a master crowded with boxes
        // still gets a band, possibly an overlapping one.
        for (int step = 0; step < 4; step++)
        {
            long t0 = y, b0 = y + height;
            if (!masterBoxes.Any(b => b.Y < b0 - 9525 && b.Y + b.Height > t0 + 9525
                               && b.X < page.Width - side && b.X + b.Width > side)) break;
            // Two boxes must overlap by more than 9525 EMU before the band moves, so boxes that merely touch don't count.
            long next = y + (top ? height : -height);
            // Moving stops rather than pushing the band past the 274320 EMU edge limit on either
            // end of the page.
            if (next < 274320 || next + height > page.Height - 274320) break;
            y = next;
        }
        return new RectEmu(side, y, page.Width - 2 * side, height);
    }

    /// <summary>Create a header or footer and put the caret in it, so the saved file and the editor agree.</summary>
    private void AddHeaderFooter(bool top)
    {
        _m.EndTextEditing();
        var page = _m.DocumentPage;
        var master = page.MasterPageId is { } mid ? _m.Doc.Doc.MasterPages.FirstOrDefault(x => x.Id == mid) : null;
        // A header or footer is recognised by its centre lying within the top or bottom zone,
        // which is the smaller of 1554480 EMU and half the page height.
        long zone = Math.Min(1554480, page.Height / 2);
        var existing = master is null ? null : master.Elements.OfType<TextFrameElement>()
            .FirstOrDefault(t => !MasterOperations.IsPageNumberBox(t) && !t.StretchText
                && (top ? t.Bounds.Y + t.Bounds.Height / 2 < zone : t.Bounds.Y + t.Bounds.Height / 2 > page.Height - zone));
        if (existing is not null)
        {
            _m.ShowMaster = true; _m.Selection.Clear(); _m.BeginTextEditing(existing);
            _m.Notify(); _canvas.Focus();
            Say($"{(top ? "Header" : "Footer")}: there is one already, so it is open for editing. View → Normal goes back to the page.");
            return;
        }
        string id = MasterOperations.AddText(_m.Doc, _m.DocumentPage, MasterBand(top), "", TextAlign.Center,
            top ? "Header" : "Footer");
        _m.ShowMaster = true;
        _m.Selection.Clear();
        if (_m.Doc.Find(id) is TextFrameElement t) _m.BeginTextEditing(t);
        _m.Notify();
        _canvas.Focus();
        Say($"{(top ? "Header" : "Footer")}: type the text for every page. View → Normal goes back to the page.");
    }

    /// <summary>
    /// A page number that repeats on every page, drawn by a master-page text box (move or format it on the
    /// Master Page like any header and footer).
    /// </summary>
    private void AddPageNumber(bool top, TextAlign align)
    {
        _m.EndTextEditing();
        bool replaced = MasterOperations.HasPageNumbers(_m.Doc);
        // Existing page-number boxes are ignored when placing the band, so the new number can take
        // their place instead of moving around them.
        var band = MasterBand(top, ignorePageNumbers: true);
        _m.Selection.Clear();
        MasterOperations.AddText(_m.Doc, _m.DocumentPage, band, "«#»", align, "Page number", replacePageNumbers: true);
        _m.Notify();
        var hidden = new List<int>();
        for (int i = 0; i < _m.Doc.Doc.Pages.Count; i++)
            foreach (var e in Normalizer.Flatten(_m.Doc.Doc.Pages[i].Elements))
                if (e is ImageElement or ShapeElement { Fill: not null })
                {
                    // Overlap width and height; either is zero or negative when the object misses
                    // the band.
                    long ox = Math.Min(e.Bounds.X + e.Bounds.Width, band.X + band.Width) - Math.Max(e.Bounds.X, band.X);
                    long oy = Math.Min(e.Bounds.Y + e.Bounds.Height, band.Y + band.Height) - Math.Max(e.Bounds.Y, band.Y);
                    // A picture or filled shape covering more than a quarter of the band hides the number.
                    if (ox > 0 && oy > 0 && (double)ox * oy > 0.25 * band.Width * band.Height) { hidden.Add(i + 1); break; }
                }
        string message = hidden.Count > 0
            ? $"Page numbers added, but an object covers the number on page{(hidden.Count == 1 ? "" : "s")} {string.Join(", ", hidden.Take(6))}{(hidden.Count > 6 ? "…" : "")}: master items are drawn behind the page's own objects. Move or resize that object, or move the number (View → Master Page)."
            : (replaced ? "Page numbers moved: the earlier position was replaced" : "Page numbers added to every page")
              + " (they sit on the master page: View → Master Page to move or format them).";
        Say(message);
    }

    /// <summary>Take the page numbers off every page.</summary>
    private void RemovePageNumbers()
    {
        _m.EndTextEditing();
        _m.Selection.Clear();
        bool any = MasterOperations.RemovePageNumbers(_m.Doc);
        _m.Notify();
        Say(any
            ? "Page numbers removed from every page."
            : "There are no page numbers to remove. (A number typed inside a header or footer is part of that text: edit it on the master page.)");
    }

    /// <summary>Put a page-number placeholder («#») where the caret is.</summary>
    private void InsertPageNumberAtCursor()
    {
        if (_m.Editing is { IsAlive: true } t) { t.Type("«#»"); _m.Notify(); _canvas.Focus(); return; }
        Say("Click in a text box first, or choose a place on every page from this menu.");
    }

    /// <summary>
    /// Custom tab stops for the paragraph at the caret (or the first paragraph of the selected text box),
    /// edited in inches.
    /// </summary>
    private async Task TabsAsync()
    {
        var t = _m.Editing;
        Paragraph? p;
        if (t is null || !t.IsAlive)
        {
            var frame = _m.SelectedElements.FirstOrDefault() as TextFrameElement;
            p = frame is null ? null : _m.Doc.Text.HeadOf(frame).Paragraphs.FirstOrDefault();
        }
        else p = t.CurrentParagraph;
        if (p is null) { Say("Click in a text box first."); return; }
        // Stops are stored in EMU, and 914400 EMU make one inch.
        var chosen = await Dialogs.Tabs(this, (p.TabStops ?? new List<long>()).Select(v => v / Emu.PerInch));
        if (chosen is null) { _canvas.Focus(); return; }
        SetTabStops(chosen);
        _canvas.Focus();
    }

    private void SetTabStops(List<double> inches)
    {
        // While text is being edited, only the paragraphs under the caret or selection change;
        // otherwise every paragraph of each selected frame's text does.
        if (_m.Editing is { IsAlive: true } live) { live.FormatParagraphs("Tabs", p => p.TabStops = TabStopsFrom(inches)); _m.Notify(); return; }
        var heads = _m.SelectedElements.OfType<TextFrameElement>().Select(t => _m.Doc.Text.HeadOf(t).Id).Distinct().ToList();
        if (heads.Count == 0) return;
        _m.Doc.Edit("Tabs", () => { foreach (var h in heads) if (_m.Doc.Find(h) is TextFrameElement f) foreach (var p in f.Paragraphs) p.TabStops = TabStopsFrom(inches); });

        static List<long>? TabStopsFrom(List<double> inches)
        {
            // Stops of 0.02 inch or less are dropped; the rest are sorted, duplicates removed, and
            // an empty list becomes null, meaning no custom stops.
            var stops = inches.Where(v => v > 0.02).Select(v => (long)(v * Emu.PerInch)).ToList();
            return stops.Count == 0 ? null : stops.OrderBy(v => v).Distinct().ToList();
        }
    }

    /// <summary>The template gallery.</summary>
    public TemplateLibrary Library => _templates;
}
