/*
 * Tests the output paths. PrintPlanner places pages on sheets and writes PDFs or bitmaps, CmykPdf
 * rewrites an exported PDF in CMYK with an optional ICC profile and PDF/X marking, PhotoExport
 * writes one image per page, and Exporter writes the other formats. Pages builds an n-page
 * document with one red rectangle per page. Refs wraps the pages of PrintPlanner.PrintCopy as
 * PageRef values, so plans are made from a print copy and not from the edited document. PdfPages
 * counts the pages of a written PDF by matching its text.
 */
using System.Text;
using System.Text.RegularExpressions;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;
using Drasalix.Editor;
using SkiaSharp;
using Xunit;
using static Drasalix.Tests.Editor.DocumentTests;

namespace Drasalix.Tests.Editor;

public class OutputTests
{
    public OutputTests() => AccessGate.EnforceOverride = false;

    /// <summary>
    /// The default page is 914400 * 4 by 914400 * 6 EMU, and each added page is appended at index
    /// i.
    /// </summary>
    static EditorDocument Pages(int n, long w = 914400 * 4, long h = 914400 * 6)
    {
        var d = EditorDocument.New(w, h);
        for (var i = 1; i < n; i++) Operations.AddPage(d, i);
        foreach (var p in d.Doc.Pages)
        {
            var id = Operations.InsertShape(d, p, ShapeKind.Rectangle, In(0.5, 0.5, 2, 2));
            Operations.SetFill(d, [id], new Color(255, 0, 0));
        }
        return d;
    }

    static List<PageRef> Refs(EditorDocument d)
    {
        var doc = PrintPlanner.PrintCopy(d);
        return doc.Pages.Select(p => new PageRef(doc, p)).ToList();
    }

    /// <summary>
    /// Latin-1 maps each byte to one character. The \b stops "/Type /Pages" from being counted as a
    /// page.
    /// </summary>
    static int PdfPages(string file) => Regex.Matches(Encoding.Latin1.GetString(File.ReadAllBytes(file)), @"/Type\s*/Page\b").Count;

    [Fact]
    public void Booklet_OrdersPagesForFolding_AndPadsToFour()
    {
        var pages = Refs(Pages(6));
        var sheets = PrintPlanner.Plan(pages, new PrintSettings { Layout = PrintLayout.Booklet });
        // Maps a slot to its 1-based page number, or to null for a padding blank.
        int? No(Slot s) => s.Page is null ? null : pages.IndexOf(s.Page) + 1;
        // Six pages are padded to eight, the next multiple of four. Across four sheet faces of two
        // slots, the blanks land in the first and fourth slots, around pages 1 and 2.
        Assert.Equal(new int?[] { null, 1, 2, null, 6, 3, 4, 5 }, sheets.SelectMany(s => s.Slots).Select(No));
        // Sheet faces alternate front and back.
        Assert.Equal([false, true, false, true], sheets.Select(s => s.IsBack));
        Assert.All(sheets, s => Assert.True(s.FoldLine));
    }

    [Fact]
    public void NUpLabelsAndPageRanges_PlaceThePagesOnSheets()
    {
        // ParsePages returns zero-based indexes and drops 9, which is beyond the five pages.
        Assert.Equal([0, 1, 2, 4], PrintPlanner.ParsePages("1-3, 5, 9", 5));
        // An open range runs to the last page, and blank text selects every page.
        Assert.Equal([3, 4], PrintPlanner.ParsePages("4-", 5));
        Assert.Equal(5, PrintPlanner.ParsePages(" ", 5).Count);
        var pages = Refs(Pages(5, 914400, 914400));
        var letter = PaperSize.All[1];
        var nup = PrintPlanner.Plan(pages, new PrintSettings { Layout = PrintLayout.MultiplePages, Paper = letter });
        Assert.Equal([5], nup.Select(s => s.Slots.Count));                   // 1 in pages: all five on one letter sheet
        var copies = PrintPlanner.Plan(pages.Take(1).ToList(), new PrintSettings { Layout = PrintLayout.MultipleCopies, Paper = letter });
        // MultipleCopies repeats the single page until the sheet is full.
        Assert.True(copies.Single().Slots.Count > 20);
        var avery = LabelSheet.All[0];
        var labels = PrintPlanner.Plan(Enumerable.Repeat(pages[0], 31).ToList(),
            new PrintSettings { Layout = PrintLayout.Labels, Labels = avery, FirstLabel = 2 });
        // Starting at label 2 leaves room for 29 labels on the first sheet, so a sheet holds 30,
        // and the last 2 of the 31 go on a second sheet.
        Assert.Equal([29, 2], labels.Select(s => s.Slots.Count));
        // The first filled slot is one column pitch in from the left margin, and inches are
        // converted to points by multiplying by 72.
        Assert.Equal((float)(avery.Left + avery.PitchX) * 72, labels[0].Slots[0].X, 2);
        var twoSided = PrintPlanner.Plan(pages, new PrintSettings { Sides = PrintSides.BothSidesLongEdge });
        // Five sheets alternate front and back, and the fifth is a front.
        Assert.Equal([false, true, false, true, false], twoSided.Select(s => s.IsBack));
    }

    [Fact]
    public void WritePdf_WritesOneFile_OrFrontsAndBacksForManualDuplex()
    {
        var sheets = PrintPlanner.Plan(Refs(Pages(3)), new PrintSettings());
        var one = PrintPlanner.WritePdf(sheets, Temp("print.pdf"), PrintSides.OneSided).Single();
        Assert.Equal(3, PdfPages(one));
        var two = PrintPlanner.WritePdf(sheets, Temp("print.pdf"), PrintSides.ManualBothSides);
        // Manual duplex writes two files: the fronts (sheets 1 and 3) and the backs (sheet 2).
        Assert.Equal([2, 1], two.Select(PdfPages));
        using var bmp = PrintPlanner.RenderSheet(sheets[0], 72);
        // At 72 dpi, pixel (72, 72) is one inch in, which is inside the red rectangle spanning 0.5
        // to 2.5.
        Assert.Equal(new SKColor(255, 0, 0), bmp.GetPixel(72, 72));
    }

    [Fact]
    public void CmykPdf_ConvertsTheColours_AndRefusesPdfXWithoutAProfile()
    {
        var rgb = Exporter.Export(Pages(1), Temp("rgb.pdf"), OutputFormat.Pdf).Single();
        var outPath = Temp("cmyk.pdf");
        var r = CmykPdf.Convert(rgb, outPath);
        Assert.True(r.ColoursConverted > 0);
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(outPath));
        Assert.StartsWith("%PDF", text);
        // One cross-reference table and trailer: the input's own are not carried into the last object.
        Assert.Single(Regex.Matches(text, "trailer"));
        // Pure red gives cyan 0, magenta 1, yellow 1 and black 0.
        Assert.Equal((0, 1, 1, 0), CmykPdf.ToCmyk(1, 0, 0));
        // PDF/X output without a profile is refused.
        Assert.Throws<InvalidOperationException>(() => CmykPdf.Convert(rgb, Temp("x.pdf"), new CmykPdf.Options { PdfX = CmykPdf.PdfX.X1a }));
        var junk = Temp("junk.pdf");
        File.WriteAllText(junk, "hello");
        // Input that is not a PDF throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => CmykPdf.Convert(junk, Temp("y.pdf")));
    }

    /// <summary>
    /// Writes a 32-bit value big-endian, the byte order ICC profiles use.
    /// </summary>
    static byte[] Be(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    /// <summary>A minimal Lab-to-CMYK profile (mft1, 2-point grid): black ink falls as lightness rises.</summary>
    static byte[] Profile(string space = "CMYK")
    {
        // The mft1 header is followed by 3 input channels, 4 output channels and a 2-point grid.
        var lut = new List<byte>(Encoding.ASCII.GetBytes("mft1")) { 0, 0, 0, 0, 3, 4, 2, 0 };
        // An identity 3x3 matrix: 0x10000 is 1.0 in the profile's fixed-point format.
        for (var i = 0; i < 9; i++) lut.AddRange(Be(i % 4 == 0 ? 0x10000u : 0));
        // Identity input curves, 256 entries for each of the 3 channels.
        for (var i = 0; i < 3 * 256; i++) lut.Add((byte)i);
        // The grid has 2^3 = 8 points of 4 outputs each. The first four, where the first input
        // (lightness) is zero, get full black.
        for (var i = 0; i < 8; i++) lut.AddRange([0, 0, 0, (byte)(i < 4 ? 255 : 0)]);
        for (var i = 0; i < 4 * 256; i++) lut.Add((byte)i);
        var head = new byte[128];
        head[8] = 2;
        // The colour space at offset 16 is followed by the connection space, and the signature is
        // at offset 36.
        Encoding.ASCII.GetBytes(space + "Lab ").CopyTo(head, 16);
        Encoding.ASCII.GetBytes("acsp").CopyTo(head, 36);
        // The tag table has two 12-byte entries after the 128-byte header and the 4-byte count, so
        // desc starts at 156. Its 20 bytes end at 176, where B2A0 starts.
        return [.. head, .. Be(2), .. "desc"u8, .. Be(156), .. Be(20), .. "B2A0"u8, .. Be(176), .. Be((uint)lut.Count),
                .. "desc"u8, 0, 0, 0, 0, .. Be(5), .. "Test\0\0\0\0"u8, .. lut];
    }

    [Fact]
    public void CmykPdf_ThroughAProfile_WritesPdfXWithItsOutputIntent()
    {
        var path = Temp("press.icc");
        File.WriteAllBytes(path, Profile());
        var profile = IccProfile.Load(path);
        Assert.Equal("Test", profile.Description);
        // Black RGB maps to full black ink, and white to none, within three decimals.
        Assert.Equal(1, profile.FromRgb(0, 0, 0).K, 3);
        Assert.Equal(0, profile.FromRgb(1, 1, 1).K, 3);
        var rgb = Exporter.Export(Pages(1), Temp("rgb.pdf"), OutputFormat.Pdf).Single();
        var r = CmykPdf.Convert(rgb, Temp("x.pdf"), new CmykPdf.Options { Profile = profile, PdfX = CmykPdf.PdfX.X1a });
        Assert.Equal("PDF/X-1a:2003", r.PdfXVersion);
        // An X-1a conversion writes a GTS_PDFX output intent into the file.
        Assert.Contains("/GTS_PDFX", Encoding.Latin1.GetString(File.ReadAllBytes(r.Path)));
        File.WriteAllBytes(path, Profile("RGB "));
        // A profile whose colour space is RGB is rejected on load.
        Assert.Throws<InvalidDataException>(() => IccProfile.Load(path));
    }

    [Fact]
    public void PhotoExport_WritesJpegPngAndTiffAtTheDpi()
    {
        var d = Pages(2);
        var folder = Temp("photos");
        foreach (var f in new[] { PhotoFormat.Jpeg, PhotoFormat.Png, PhotoFormat.Tiff })
        {
            // At 50 dpi, each 4 by 6 page becomes a 200 by 300 pixel image.
            var files = PhotoExport.Write(d, folder, f, 50);
            Assert.Equal(2, files.Count);
            if (f == PhotoFormat.Tiff) { using var t = BitMiracle.LibTiff.Classic.Tiff.Open(files[0], "r"); Assert.Equal(200, t.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH)[0].ToInt()); }
            else { using var bmp = SKBitmap.Decode(files[1]); Assert.Equal((200, 300), (bmp.Width, bmp.Height)); }
        }
        // Files are named after the publication with a two-digit page number.
        Assert.Equal(["Publication - page 01.jpg", "Publication - page 01.png", "Publication - page 01.tif"],
            Directory.GetFiles(folder, "* - page 01.*").Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Exporter_WritesPdfPngPptx_AndDocxAsFarAsItCan()
    {
        var d = Pages(2);
        Assert.Equal(2, PdfPages(Exporter.Export(d, Temp("out.pdf"), OutputFormat.Pdf).Single()));
        Assert.Equal(2, Exporter.Export(d, Temp("out.png"), OutputFormat.Png).Count);
        var pptx = Exporter.Export(d, Temp("out.pptx"), OutputFormat.Pptx).Single();
        using (var p = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(pptx, false))
            Assert.Equal(2, p.PresentationPart!.SlideParts.Count());
        Assert.NotEmpty(Exporter.Export(d, Temp("out.docx"), OutputFormat.Docx));
        // A cell merged over three rows and two columns covers both columns in the rows below it.
        var merged = Exporter.Export(EditorDocument.Open(Path.Combine("Data", "11.0-table-merged.pub")), Temp("merged.docx"), OutputFormat.Docx).Single();
        using (var zip = System.IO.Compression.ZipFile.OpenRead(merged))
        {
            var xml = new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd();
            // Splitting on row tags leaves the text before the first row first, so Skip(2) also
            // drops the anchor row and checks the two rows below it.
            foreach (var row in xml.Split("<w:tr>").Skip(2).Take(2))
                Assert.Contains("<w:gridSpan w:val=\"2\"/><w:vMerge/>", row);
        }
        // JSON is not an export format, and Export throws.
        Assert.Throws<NotSupportedException>(() => Exporter.Export(d, Temp("out.json"), OutputFormat.Json));
        Assert.Single(d.Doc.Pages[0].Elements);                                // the publication is untouched
    }
}
