/*
 * Plans print sheets from selected pages and draws them. ParsePages turns selection text into
 * zero-based indices. Plan then lays PageRefs out one-up, tiled, as repeated copies, as a booklet
 * or on labels, and returns Sheets whose Slots hold position, size and scale in points. WritePdf,
 * RenderSheet and RenderPreview all draw through DrawSheet, which renders each slot with a
 * SkiaPageRenderer cached per document. Two-sided output depends on the IsBack flags from Plan and
 * on sheet order, because WritePdf splits a manual job by even and odd index.
 */
namespace Drasalix.Editor;

using Drasalix.Core.Ir;
using Drasalix.Writers;
using Drasalix.Writers.Rendering;
using SkiaSharp;

/// <summary>
/// Imposition &amp; printing: paper sizes, margins, n-up / 2-up (front &amp; back) / tiled /
/// booklet / labels. Produces print sheets (SKDocument → PDF ready for the system print
/// dialog) by rendering Source pages at full resolution and tiling the placements onto the
/// paper. Manual two-sided output writes a fronts PDF and a backs PDF (print one, flip the
/// stack, print the other).
/// </summary>
public static class PrintPlanner
{
    /// <summary>
    /// Every inch value in PrintSettings and LabelSheet is converted to points with this factor.
    /// </summary>
    private const float PtPerIn = 72f;

    /// <summary>A normalized copy of the document for printing. The publication itself is not
    /// changed.</summary>
    public static PubDocument PrintCopy(EditorDocument d)
    {
        // The JSON round trip gives a separate document, so Normalize leaves d.Doc untouched.
        var copy = PubIrJson.Deserialize(PubIrJson.Serialize(d.Doc));
        Drasalix.Core.Engine.Normalizer.Normalize(copy);
        return copy;
    }

    /// <summary>Page selection "1-3,5": blank = all pages.</summary>
    public static List<int> ParsePages(string? text, int count)
    {
        var list = new List<int>();
        if (string.IsNullOrWhiteSpace(text))
        {
            // Null or blank text selects every index from 0 to count-1.
            for (int i = 0; i < count; i++) list.Add(i); return list;
        }
        // "3-1, 5; 9" with count 6 yields [0, 1, 2, 4]: the reversed range is walked upward, and 9
        // is dropped because it is out of range.
        foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pieces = part.Split('-', StringSplitOptions.TrimEntries);
            if (int.TryParse(pieces[0], out int a))
            {
                // "4-" runs to the last page, and an unparsable end such as "2-x" selects only the
                // start. A part whose start does not parse, such as "-3", is ignored.
                int b = pieces.Length > 1 ? (pieces[1].Length == 0 ? count : (int.TryParse(pieces[1], out int bb) ? bb : a)) : a;
                for (int p = Math.Min(a, b); p <= Math.Max(a, b); p++)
                    if (p >= 1 && p <= count && !list.Contains(p - 1)) list.Add(p - 1);
            }
        }
        return list;
    }

    /// <summary>Tile the selected pages onto sheets according to the settings.</summary>
    public static List<Sheet> Plan(IReadOnlyList<PageRef> pages, PrintSettings s)
    {
        if (pages.Count == 0) return [];
        // Tiled and booklet layouts size every slot from the first page's dimensions.
        float pw = Pt(pages[0].Page.Width), ph = Pt(pages[0].Page.Height);
        // Labels with no LabelSheet fall through to one page per sheet. MultipleCopies repeats
        // each page as many times as fit on a sheet, so each tiled sheet holds copies of a single
        // page.
        var sheets = s.Layout switch
        {
            PrintLayout.Booklet => Booklet(pages, s, pw, ph),
            PrintLayout.Labels when s.Labels is { } l => LabelSheets(pages, l, s.FirstLabel),
            PrintLayout.MultipleCopies => Tiled(pages.SelectMany(p => Repeat(p, Fit(s, pw, ph).n)).ToList(), s, pw, ph),
            PrintLayout.MultiplePages => Tiled(pages, s, pw, ph),
            _ => pages.Select(p => OneUp(p, s)).ToList(),
        };
        // Mark alternate sheets as backs for two-sided printing (not for booklet, which is already two-sided)
        if (s.Sides != PrintSides.OneSided && s.Layout != PrintLayout.Booklet)
            for (int i = 0; i < sheets.Count; i++)
                sheets[i] = sheets[i] with { IsBack = (i % 2) == 1 };
        return sheets;
    }

    /// <summary>
    /// At least one copy is made.
    /// </summary>
    private static IEnumerable<PageRef> Repeat(PageRef p, int n) => Enumerable.Repeat(p, Math.Max(1, n));

    private static float Pt(long emu) => SkiaPageRenderer.Pt(emu);

    /// <summary>Paper size in points for the settings (Actual Page Size when unset/zero).</summary>
    private static (float w, float h) PaperFor(PrintSettings s, float pw, float ph)
    {
        // With no paper chosen, or a zero width, the paper is the page's own size.
        if (s.Paper == PaperSize.SameAsPage || s.Paper.WidthIn <= 0) return (pw, ph);
        float a = (float)s.Paper.WidthIn * PtPerIn, b = (float)s.Paper.HeightIn * PtPerIn;
        // The paper is turned to match the page: Letter is 612 x 792 for a portrait page and 792 x
        // 612 for a landscape one.
        return pw > ph ? (Math.Max(a, b), Math.Min(a, b)) : (Math.Min(a, b), Math.Max(a, b));
    }

    private static Sheet OneUp(PageRef p, PrintSettings s)
    {
        float pw = Pt(p.Page.Width), ph = Pt(p.Page.Height);
        var (w, h) = PaperFor(s, pw, ph);
        float m = s.Paper == PaperSize.SameAsPage ? 0 : (float)s.MarginIn * PtPerIn;
        // Pages are shrunk to fit inside the margins but never enlarged. A 612 x 792 page on
        // Letter with 0.5 in margins gets min(540/612, 720/792) = 0.882, which gives a 540 x 698.8
        // slot at (36, 46.6).
        float f = Math.Min(1f, Math.Min((w - 2 * m) / pw, (h - 2 * m) / ph));
        if (s.Paper == PaperSize.SameAsPage) f = 1f;
        float W = pw * f, H = ph * f;
        return new(w, h, [new Slot(p, (w - W) / 2, (h - H) / 2, W, H, f)]);
    }

    /// <summary>n in the fit for landscape and portrait paper orientations.</summary>
    private static (int cols, int rows, float w, float h, int n) Fit(PrintSettings s, float pw, float ph)
    {
        // With no paper size set, Letter (612 x 792 pt) is assumed.
        float paperW = s.Paper.WidthIn > 0 ? (float)s.Paper.WidthIn * PtPerIn : 612f;
        float paperH = s.Paper.HeightIn > 0 ? (float)s.Paper.HeightIn * PtPerIn : 792f;
        float m = (float)s.MarginIn * PtPerIn, g = (float)s.GapIn * PtPerIn;
        (int cols, int rows, float w, float h, int n) fit(float w, float h)
        {
            // Adding one gap allows for n tiles needing only n-1 gaps. Each axis holds at least
            // one tile, even when the page is too large.
            int c = Math.Max(1, (int)Math.Floor((w - 2 * m + g) / (pw + g)));
            int r = Math.Max(1, (int)Math.Floor((h - 2 * m + g) / (ph + g)));
            return (c, r, w, h, c * r);
        }
        // Both orientations are tried, and a tie keeps portrait. For 252 x 144 pt cards on Letter
        // with 36 pt margins and no gap, portrait fits 2 x 5 = 10 and landscape fits 2 x 3 = 6.
        var a = fit(Math.Min(paperW, paperH), Math.Max(paperW, paperH));
        var b = fit(Math.Max(paperW, paperH), Math.Min(paperW, paperH));
        return b.n > a.n ? b : a;
    }

    /// <summary>N pages tiled per sheet, centred, at fit scale.</summary>
    private static List<Sheet> Tiled(IReadOnlyList<PageRef> pages, PrintSettings s, float pw, float ph)
    {
        var (cols, rows, w, h, n) = Fit(s, pw, ph);
        float g = (float)s.GapIn * PtPerIn;
        // This scale ignores the grid and shrinks only pages larger than the whole printable area.
        float f = Math.Min(1f, Math.Min((w - 2 * (float)s.MarginIn * PtPerIn) / pw, (h - 2 * (float)s.MarginIn * PtPerIn) / ph));
        float W = pw * f, H = ph * f;
        float gridW = cols * W + (cols - 1) * g, gridH = rows * H + (rows - 1) * g;
        float left = (w - gridW) / 2, top = (h - gridH) / 2;
        var sheets = new List<Sheet>();
        // Pages are taken n at a time, so the last sheet may be partly filled.
        for (int k = 0; k < pages.Count; k += n)
        {
            var slots = new List<Slot>();
            for (int i = 0; i < n && k + i < pages.Count; i++)
            {
                // Slots fill row by row: with 2 columns, slot 3 is in column 1, row 1.
                int c = i % cols, r = i / cols;
                slots.Add(new(pages[k + i], left + c * (W + g), top + r * (H + g), W, H, f));
            }
            sheets.Add(new(w, h, slots));
        }
        return sheets;
    }

    /// <summary>Saddle-stitch booklet: pages ordered so folded sheets read in order.</summary>
    public static List<Sheet> Booklet(IReadOnlyList<PageRef> pages, PrintSettings s, float pw, float ph)
    {
        // For example, 6 pages become 8, which is two paper sheets, each with a front and a back.
        int n = (pages.Count + 3) / 4 * 4;   // pad to a multiple of 4
        float paperW, paperH;
        if (s.Paper == PaperSize.SameAsPage || s.Paper.WidthIn <= 0)
        {
            paperW = pw * 2; paperH = ph;
        }
        else
        {
            float a = (float)s.Paper.WidthIn * PtPerIn, b = (float)s.Paper.HeightIn * PtPerIn;
            // Landscape pages instead get a portrait sheet.
            paperW = Math.Max(a, b); paperH = Math.Min(a, b);       // booklet sheets landscape
            if (pw > ph) { paperW = Math.Min(a, b); paperH = Math.Max(a, b); }
        }
        // Each page must fit half the sheet width; no margins apply, and the pages meet at the
        // centre fold.
        float f = Math.Min(1f, Math.Min(paperW / 2 / pw, paperH / ph));
        float W = pw * f, H = ph * f;
        float top = (paperH - H) / 2;
        // Padding positions past the last page give null slots, and DrawSheet leaves them blank.
        PageRef? at(int i) => i < pages.Count ? pages[i] : null;
        var sheets = new List<Sheet>();
        for (int k = 0; k < n / 4; k++)
        {
            // For n = 8, the fronts hold indices 7|0 and 5|2 and the backs hold 1|6 and 3|4, so
            // the nested, folded sheets read in page order.
            int lo = n - 1 - 2 * k, lo2 = 2 * k;
            sheets.Add(new(paperW, paperH, [new Slot(at(lo), paperW / 2 - W, top, W, H, f), new Slot(at(lo2), paperW / 2, top, W, H, f)], FoldLine: true));
            int hi = 2 * k + 1, hi2 = n - 2 - 2 * k;
            sheets.Add(new(paperW, paperH, [new Slot(at(hi), paperW / 2 - W, top, W, H, f), new Slot(at(hi2), paperW / 2, top, W, H, f)], IsBack: true, FoldLine: true));
        }
        return sheets;
    }

    /// <summary>Labels: each page sized to its label and placed on the sheet grid.</summary>
    private static List<Sheet> LabelSheets(IReadOnlyList<PageRef> pages, LabelSheet l, int firstLabel)
    {
        float sw = (float)l.SheetW * PtPerIn, sh = (float)l.SheetH * PtPerIn;
        // FirstLabel 4 puts the first page on the fourth label of the first sheet; out-of-range
        // values are clamped.
        int skip = Math.Clamp(firstLabel, 1, l.PerSheet) - 1;
        var sheets = new List<Sheet>();
        var slots = new List<Slot>();
        int idx = skip;
        foreach (var p in pages)
        {
            // A sheet is closed only when another page needs room, so no empty sheet follows the
            // last page.
            if (idx == l.PerSheet) { sheets.Add(new(sw, sh, slots)); slots = []; idx = 0; }
            int col = idx % l.Columns, row = idx / l.Columns;
            float pw = Pt(p.Page.Width), ph = Pt(p.Page.Height);
            // Each page is shrunk to fit its own label and sits at the label's top-left corner
            // instead of being centred.
            float f = Math.Min(1f, Math.Min((float)l.LabelW * PtPerIn / pw, (float)l.LabelH * PtPerIn / ph));
            slots.Add(new(p, (float)(l.Left + col * l.PitchX) * PtPerIn, (float)(l.Top + row * l.PitchY) * PtPerIn, pw * f, ph * f, f));
            idx++;
        }
        if (slots.Count > 0) sheets.Add(new(sw, sh, slots));
        return sheets;
    }

    static void DrawSheet(SKCanvas c, Sheet sheet, Renderers r, bool preview)
    {
        foreach (var slot in sheet.Slots)
        {
            // Null booklet padding slots are skipped.
            if (slot.Page is not { } pr) continue;
            c.Save();
            c.Translate(slot.X, slot.Y);
            // The clip is set before scaling, so it covers the slot in sheet points.
            c.ClipRect(new SKRect(0, 0, slot.Width, slot.Height));
            c.Scale(slot.Scale);
            r.For(pr.Doc).RenderContent(c, pr.Page);
            // Restoring undoes the translate, clip and scale before the next slot.
            c.Restore();
            if (preview)
            {
                using var line = new SKPaint { Color = new SKColor(0, 0, 0, 40), Style = SKPaintStyle.Stroke, StrokeWidth = .5f };
                c.DrawRect(slot.X, slot.Y, slot.Width, slot.Height, line);
            }
        }
        // In preview, booklet sheets get a dashed line down the centre where they fold.
        if (preview && sheet.FoldLine)
        {
            using var line = new SKPaint { Color = new SKColor(0, 0, 0, 90), Style = SKPaintStyle.Stroke, StrokeWidth = .75f, PathEffect = SKPathEffect.CreateDash([4, 3], 0) };
            c.DrawLine(sheet.Width / 2, 0, sheet.Width / 2, sheet.Height, line);
        }
    }

    /// <summary>Write sheets as a multi-page print PDF (SKDocument). One-sided / flip-side:
    /// one file. Manual both-sides: two files — fronts and backs.</summary>
    public static List<string> WritePdf(IReadOnlyList<Sheet> sheets, string path, PrintSides sides)
    {
        var renderers = new Renderers();
        void Write(string file, IEnumerable<Sheet> list)
        {
            using var fs = File.Create(file);
            // SKDocument pages are measured in points, the same unit as Sheet sizes.
            using var doc = SKDocument.CreatePdf(fs, new SKDocumentPdfMetadata { Creator = "DrasaLix", Producer = "Drasalix", RasterDpi = 300, EncodingQuality = 95 })!;
            foreach (var s in list)
            {
                DrawSheet(doc.BeginPage(s.Width, s.Height), s, renderers, false);
                doc.EndPage();
            }
            doc.Close();
        }
        // Only manual two-sided jobs with more than one sheet are split: even-indexed sheets go to
        // the fronts file and odd-indexed sheets to the backs file.
        if (sides == PrintSides.ManualBothSides && sheets.Count > 1)
        {
            // "Job.pdf" gives "Job - 1 fronts.pdf" and "Job - 2 backs.pdf" in the same folder.
            var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
            var fronts = stem + " - 1 fronts.pdf"; var backs = stem + " - 2 backs.pdf";
            Write(fronts, sheets.Where((_, i) => i % 2 == 0));
            Write(backs, sheets.Where((_, i) => i % 2 == 1));
            return [fronts, backs];
        }
        Write(path, sheets);
        return [path];
    }

    /// <summary>Rasterize a sheet for preview at the given dpi.</summary>
    public static SKBitmap RenderSheet(Sheet sheet, float dpi)
    {
        // At 150 dpi the scale is 2.083, so a Letter sheet becomes 1275 x 1650 pixels.
        float scale = dpi / PtPerIn;
        var bmp = new SKBitmap(new SKImageInfo(Math.Max(1, (int)Math.Round(sheet.Width * scale)),
            Math.Max(1, (int)Math.Round(sheet.Height * scale)), SKColorType.Bgra8888, SKAlphaType.Premul));
        using var c2 = new SKCanvas(bmp);
        c2.Clear(SKColors.White); c2.Scale(scale);
        DrawSheet(c2, sheet, new Renderers(), false);
        return bmp;
    }

    /// <summary>Screen preview: transparent and cheap, with a soft shadow so the sheet reads against the UI canvas.</summary>
    public static SKBitmap RenderPreview(Sheet sheet, int maxW, int maxH)
    {
        // 12 pixels are held back for the border: the sheet is drawn at offset 5 and its shadow at
        // (6, 7).
        float scale = Math.Min((maxW - 12) / sheet.Width, (maxH - 12) / sheet.Height);
        int w = Math.Max(1, (int)(sheet.Width * scale) + 12), h = Math.Max(1, (int)(sheet.Height * scale) + 12);
        var bmp = new SKBitmap(w, h, false);
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.Transparent);
        using (var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 50), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 3f) })
            c.DrawRect(6, 7, sheet.Width * scale, sheet.Height * scale, shadow);
        c.Translate(5, 5);
        using (var bg = new SKPaint { Color = SKColors.White })
            c.DrawRect(0, 0, sheet.Width * scale, sheet.Height * scale, bg);
        c.Scale(scale);
        DrawSheet(c, sheet, new Renderers(), true);
        return bmp;
    }

    sealed class Renderers
    {
        /// <summary>
        /// The table is static, so all Renderers instances share one renderer per document, and an
        /// entry goes away once its document is collected.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PubDocument, SkiaPageRenderer> Cache = new();
        public SkiaPageRenderer For(PubDocument d)
        { lock (Cache) return Cache.GetValue(d, x => new SkiaPageRenderer(x, true)); }
    }
}
