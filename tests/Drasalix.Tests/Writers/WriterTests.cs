/*
 * Writes small generated documents through each writer and checks the output: page count in PDF,
 * pixel size of each PNG page, a JSON round trip and a PowerPoint package. Doc builds blank pages
 * of a given size in EMU, Out gives a fresh temporary base path, and the constructor switches
 * AccessGate.EnforceOverride off before any writer runs.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;
using Drasalix.Writers;
using SkiaSharp;
using Xunit;

namespace Drasalix.Tests.Writers;

public class WriterTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one.
    /// </summary>
    public WriterTests() => AccessGate.EnforceOverride = false;

    /// <summary>
    /// Defaults are 72 by 36 points, one inch by half an inch, and page ids run p0, p1 and so on.
    /// </summary>
    internal static PubDocument Doc(int pages, long w = 72 * Emu.PerPoint, long h = 36 * Emu.PerPoint) => new()
    {
        Pages = Enumerable.Range(0, pages).Select(i => new Page { Id = "p" + i, Width = w, Height = h }).ToList()
    };

    /// <summary>
    /// Each call makes a new temporary directory; "out" is the base name that writers extend, e.g.
    /// out-1.png.
    /// </summary>
    static string Out() => Path.Combine(Directory.CreateTempSubdirectory("drasalix-writers").FullName, "out");

    [Fact]
    public void PdfWriter_WritesOnePagePerDocumentPage()
    {
        var file = new PdfWriter().Write(Doc(3), Out(), new WriterOptions()).Single();
        var pdf = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(file));
        Assert.StartsWith("%PDF", pdf);
        // Each page object matches /Type /Page, and \b keeps /Pages from being counted.
        Assert.Equal(3, Regex.Matches(pdf, @"/Type\s*/Page\b").Count);
    }

    [Fact]
    public void PngWriter_RendersEachPageAtTheAskedDpi()
    {
        // At 144 dpi the 1 × 0.5 inch pages become 144 × 72 pixels, and the files are numbered
        // from 1.
        var files = new PngWriter().Write(Doc(2), Out(), new WriterOptions { PngDpi = 144 });
        Assert.Equal(["out-1.png", "out-2.png"], files.Select(Path.GetFileName));
        foreach (var f in files)
        {
            using var bmp = SKBitmap.Decode(f);
            Assert.Equal((144, 72), (bmp.Width, bmp.Height));
        }
    }

    [Fact]
    public void JsonWriter_WritesWhatPubIrJsonReadsBack()
    {
        var doc = Doc(1);
        doc.Pages[0].Elements.Add(new TextFrameElement
        {
            Id = "t1", Bounds = new RectEmu(0, 0, 100, 100),
            Paragraphs = [new Paragraph { Runs = [new Run { Text = "Hello" }] }]
        });
        var file = new JsonWriter().Write(doc, Out(), new WriterOptions()).Single();
        Assert.EndsWith(".json", file);
        var back = PubIrJson.Deserialize(File.ReadAllText(file));
        // The round trip must keep the frame as a TextFrameElement and as the page's only element.
        var frame = Assert.IsType<TextFrameElement>(Assert.Single(back.Pages[0].Elements));
        Assert.Equal("Hello", frame.Paragraphs[0].Text);
    }

    [Fact]
    public void PptxWriter_WritesOneSlidePerPage()
    {
        // The pages are 8 × 5 inches, so at PngDpi 30 each slide picture is 240 × 150 pixels.
        var doc = Doc(2, 8 * Units.EmuPerInch, 5 * Units.EmuPerInch);
        doc.Pages[1].Elements.Add(new ShapeElement
        {
            Path = [PathCommand.Move(0, 0), PathCommand.Line(Units.EmuPerInch, 0), PathCommand.Line(0, Units.EmuPerInch), PathCommand.Close()],
            Fill = new Fill { Color = new Color(255, 0, 0) }, Stroke = new Stroke()
        });
        var file = new PptxWriter().Write(doc, Out(), new WriterOptions { PngDpi = 30 }).Single();
        using var pptx = PresentationDocument.Open(file, false);
        // The package must pass Open XML schema validation with no errors reported.
        Assert.Empty(new OpenXmlValidator().Validate(pptx));
        var pres = pptx.PresentationPart!;
        Assert.Equal(8 * Units.EmuPerInch, (long)pres.Presentation.SlideSize!.Cx!.Value);
        var slides = pres.Presentation.SlideIdList!.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .Select(id => (SlidePart)pres.GetPartById(id.RelationshipId!)).ToList();
        Assert.Equal(2, slides.Count);
        // Each slide carries exactly one picture, the page rendered at PngDpi.
        var pictures = slides.Select(s => SKBitmap.Decode(s.ImageParts.Single().GetStream())).ToList();
        Assert.All(pictures, bmp => Assert.Equal((240, 150), (bmp.Width, bmp.Height)));
        // Pixel (5,5) is near the top-left corner: white on the empty first page, and inside the
        // triangle, so red, on the second.
        Assert.Equal((SKColors.White, SKColors.Red), (pictures[0].GetPixel(5, 5), pictures[1].GetPixel(5, 5)));
    }
}
