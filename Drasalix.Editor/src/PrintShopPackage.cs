using System.IO.Compression;
using System.Text;
using Drasalix.Core.Ir;
using Drasalix.Writers.Rendering;
using SkiaSharp;

namespace Drasalix.Editor;

/// <summary>
/// Everything a commercial printer asks for, in one folder or one .zip: the print-ready PDF (every page
/// with its bleed, and crop marks, registration marks and a slug line around it), kept in RGB or
/// converted to CMYK through <see cref="CmykPdf"/> (formula or ICC profile, PDF/X, separations), the
/// DrasaLix document, and a READ ME for the printer with the size, fonts and the design check.
/// </summary>
public static class PrintShopPackage
{
    /// <summary>What the print shop asked for; <see cref="Dpi"/> is the picture resolution it needs.</summary>
    public sealed record Quality(string Name, string Use, string Note, int Dpi)
    {
        public static readonly Quality[] All =
        [
            new("Commercial press", "offset printing, 300 dpi", "For an offset press: pictures need 300 dpi at their printed size.", 300),
            new("Digital print shop", "short runs, 200 dpi", "For a digital press or a copy shop: 200 dpi pictures are enough.", 200),
            new("Proof", "a draft to check, 150 dpi", "For checking layout and colour before the real run; small and quick.", 150),
        ];
    }

    /// <summary>Bleed in points around every page, and whether the printer's marks are drawn outside it.</summary>
    public sealed record Marks(float BleedPt, bool Printed);

    /// <summary>Where the package is, the .zip when one was made, and the names of the files in it.</summary>
    public sealed record Result(string Folder, string? Zip, IReadOnlyList<string> Written);

    /// <summary>Room around the bleed for the marks, and the length of a crop mark, in points.</summary>
    private const float Slug = 30, MarkLength = 18;

    public static Result Write(EditorDocument d, string folder, Quality q, bool includeDoc, bool asZip,
        IReadOnlyList<DesignIssue>? issues = null, Marks? marks = null, CmykPdf.Options? colour = null)
    {
        // Like every writer, the package is made only past the licence gate.
        Drasalix.Core.Licensing.AccessGate.Require();
        marks ??= new Marks(9, true);
        issues ??= DesignChecker.Run(d, new DesignChecker.Options { CommercialPrinting = true, BleedPt = marks.BleedPt, MinPictureDpi = q.Dpi });
        var stem = Path.GetFileNameWithoutExtension(d.Path ?? d.ImportedFrom ?? "Publication");
        var name = stem + " - print shop";
        // A zip is built in a folder of its own in temp, so nothing of the user's is ever deleted.
        var temp = asZip ? Path.Combine(Path.GetTempPath(), "drasalix-package-" + Guid.NewGuid().ToString("N")) : null;
        var dir = Path.Combine(temp ?? folder, name);
        Directory.CreateDirectory(dir);
        var doc = PrintPlanner.PrintCopy(d);
        float bleed = Math.Max(0, marks.BleedPt), slug = marks.Printed ? Slug : 0;
        var pdf = Path.Combine(dir, stem + ".pdf");
        var rgb = colour is null ? pdf : Path.Combine(dir, stem + " - rgb.pdf");
        WritePdf(doc, rgb, q, bleed, slug, stem);
        CmykPdf.Result? cmyk = null;
        if (colour is not null)
        {
            colour.TrimInsetPt = bleed + slug;
            colour.BleedInsetPt = slug;
            colour.Spots = doc.SpotColors;
            colour.Title = stem;
            cmyk = CmykPdf.Convert(rgb, pdf, colour);
            File.Delete(rgb);
        }
        if (includeDoc) NativeFile.Save(d.Doc, Path.Combine(dir, stem + ".lish"));
        File.WriteAllText(Path.Combine(dir, "READ ME.txt"), ReadMe(d, doc, stem, q, bleed, slug > 0, colour, cmyk, issues));
        var written = Directory.GetFiles(dir).Select(f => Path.GetFileName(f)!).Order().ToList();
        if (temp is null) return new(dir, null, written);
        var zip = Path.Combine(folder, name + ".zip");
        File.Delete(zip);
        ZipFile.CreateFromDirectory(dir, zip);
        Directory.Delete(temp, true);
        return new(folder, zip, written);
    }

    /// <summary>Each page on a sheet grown by the bleed and the slug: content runs into the bleed, the marks sit in the slug.</summary>
    private static void WritePdf(PubDocument doc, string path, Quality q, float bleed, float slug, string title)
    {
        var renderer = new SkiaPageRenderer(doc, true);
        using var fs = File.Create(path);
        using var pdf = SKDocument.CreatePdf(fs, new SKDocumentPdfMetadata { Title = title, Creator = "DrasaLix", Producer = "Drasalix", RasterDpi = q.Dpi, EncodingQuality = 95 })!;
        using var ink = new SKPaint { Color = CmykPdf.RegistrationRgb, Style = SKPaintStyle.Stroke, StrokeWidth = 0.25f, IsAntialias = true };
        using var text = new SKPaint { Color = CmykPdf.RegistrationRgb, IsAntialias = true };
        using var font = new SKFont(SKTypeface.Default, 6);
        for (int i = 0; i < doc.Pages.Count; i++)
        {
            var page = doc.Pages[i];
            float w = SkiaPageRenderer.Pt(page.Width), h = SkiaPageRenderer.Pt(page.Height), o = bleed + slug;
            float W = w + 2 * o, H = h + 2 * o;
            var c = pdf.BeginPage(W, H);
            c.Save();
            c.ClipRect(new SKRect(slug, slug, W - slug, H - slug));
            c.Translate(o, o);
            renderer.RenderContent(c, page);
            c.Restore();
            if (slug > 0)
            {
                // Crop marks start just outside the bleed, level with the trim edges.
                foreach (var x in new[] { o, o + w })
                foreach (var y in new[] { o, o + h })
                {
                    float sx = x == o ? -1 : 1, sy = y == o ? -1 : 1;
                    c.DrawLine(x + sx * (bleed + 3), y, x + sx * (bleed + 3 + MarkLength), y, ink);
                    c.DrawLine(x, y + sy * (bleed + 3), x, y + sy * (bleed + 3 + MarkLength), ink);
                }
                // Registration targets in the middle of each side of the slug.
                foreach (var (x, y) in new[] { (W / 2, slug / 2), (W / 2, H - slug / 2), (slug / 2, H / 2), (W - slug / 2, H / 2) })
                {
                    c.DrawCircle(x, y, 5, ink);
                    c.DrawLine(x - 8, y, x + 8, y, ink);
                    c.DrawLine(x, y - 8, x, y + 8, ink);
                }
                c.DrawText($"{title}  —  page {i + 1} of {doc.Pages.Count}  —  {w / 72:0.###} × {h / 72:0.###} in  —  {DateTime.Now:yyyy-MM-dd HH:mm}",
                    o + MarkLength, H - slug / 2 + 2, font, text);
            }
            pdf.EndPage();
        }
        pdf.Close();
    }

    private static string ReadMe(EditorDocument d, PubDocument doc, string stem, Quality q, float bleed, bool marks,
        CmykPdf.Options? colour, CmykPdf.Result? cmyk, IReadOnlyList<DesignIssue> issues)
    {
        var s = new StringBuilder();
        s.AppendLine($"Print-shop package: {stem}").AppendLine($"Made by DrasaLix on {DateTime.Now:yyyy-MM-dd HH:mm}").AppendLine();
        s.AppendLine($"Quality: {q.Name} ({q.Use}). {q.Note}");
        if (doc.Pages.Count > 0)
        {
            double w = doc.Pages[0].Width / Emu.PerInch, h = doc.Pages[0].Height / Emu.PerInch;
            s.AppendLine($"Pages: {doc.Pages.Count}; trimmed size {w:0.###} × {h:0.###} in ({w * 25.4:0.#} × {h * 25.4:0.#} mm).");
        }
        s.AppendLine($"Bleed: {bleed / 72:0.###} in on every side. " + (marks ? "Crop marks, registration marks and a slug line outside the bleed." : "No printer's marks."));
        s.AppendLine("Colour: " + (colour is null ? "RGB; please convert to CMYK for your press."
            : colour.Profile is { } p ? $"CMYK through the profile \"{p.Description}\"." : "CMYK by formula (no press profile)."));
        if (cmyk?.PdfXVersion is { } x) s.AppendLine($"The PDF is marked {x}.");
        if (cmyk?.SeparationsPath is { } sep) s.AppendLine($"Separations: {Path.GetFileName(sep)}, one page per ink ({string.Join(", ", cmyk.Plates ?? [])}).");
        s.AppendLine("Spot colours: " + (doc.SpotColors.Count == 0 ? "none" : string.Join(", ", doc.SpotColors.Select(c => $"{c.Name} (C{c.C * 100:0} M{c.M * 100:0} Y{c.Y * 100:0} K{c.K * 100:0})"))) + ".");
        s.AppendLine().AppendLine("Fonts (embedded in the PDF):");
        foreach (var f in FontReport.Fonts(d))
            s.AppendLine($"- {f.Family}" + (f.Installed ? "" : $" (not installed here; printed as {f.ShownAs})"));
        s.AppendLine().AppendLine(issues.Count == 0 ? "Design check: no problems found." : $"Design check: {issues.Count} item(s):");
        foreach (var i in issues) s.AppendLine($"- {i.Where}: {i.Title}. {i.Detail}");
        return s.ToString();
    }
}
