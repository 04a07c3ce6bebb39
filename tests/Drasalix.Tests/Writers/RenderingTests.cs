/*
 * Checks the page renderer, the text layout, the image converters and the metafile renderers by
 * drawing into SkiaSharp bitmaps and sampling pixels at known places. The page is 200 x 100 points
 * and is drawn onto a 200 x 100 bitmap, so a pixel index equals a point offset. Every picture,
 * TIFF and metafile input is built in memory, and each test builds its own document.
 */
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Writers;
using Drasalix.Writers.Metafiles;
using Drasalix.Writers.Rendering;
using SkiaSharp;
using Xunit;

namespace Drasalix.Tests.Writers;

public class RenderingTests
{
    const long P = Emu.PerPoint;

    /// <summary>
    /// Scales point values by P into EMU, so Box(10, 10, 50, 50) becomes a 50-point square that
    /// lands at pixel 10,10 when drawn.
    /// </summary>
    static RectEmu Box(long x, long y, long w, long h) => new(x * P, y * P, w * P, h * P);

    /// <summary>
    /// Stores the image under the id "pic", which PictureAt refers to, so a test must register it
    /// in doc.Resources before drawing.
    /// </summary>
    static Resource Picture(SKColor color, SKEncodedImageFormat format, string mime)
    {
        using var bmp = new SKBitmap(8, 8);
        bmp.Erase(color);
        using var data = SKImage.FromBitmap(bmp).Encode(format, 100);
        return new Resource { Id = "pic", MimeType = mime, DataBase64 = Convert.ToBase64String(data.ToArray()) };
    }

    // Draws the page (200 x 100 pt) at 72 dpi, so one pixel is one point.
    static SKBitmap Draw(PubDocument doc)
    {
        var bmp = new SKBitmap(200, 100);
        using var canvas = new SKCanvas(bmp);
        // Only the first page is rendered, and the caller owns and disposes the returned bitmap.
        new SkiaPageRenderer(doc).Render(canvas, doc.Pages[0]);
        return bmp;
    }

    static PubDocument PageWith(params Element[] elements)
    {
        var doc = WriterTests.Doc(1, 200 * P, 100 * P);
        doc.Pages[0].Elements.AddRange(elements);
        return doc;
    }

    static ImageElement PictureAt(RectEmu r) => new() { Bounds = r, ResourceId = "pic" };

    /// <summary>
    /// Every channel must be below 100, so light anti-aliased edges do not count as ink.
    /// </summary>
    static bool IsDark(SKColor c) => c.Red < 100 && c.Green < 100 && c.Blue < 100;

    [Fact]
    public void SkiaPageRenderer_DrawsTextShapeAndPictureWhereTheyBelong()
    {
        var doc = PageWith(
            new ShapeElement
            {
                Bounds = Box(10, 10, 50, 50),
                Path = [PathCommand.Move(10 * P, 10 * P), PathCommand.Line(60 * P, 10 * P), PathCommand.Line(60 * P, 60 * P),
                        PathCommand.Line(10 * P, 60 * P), PathCommand.Close()],
                Fill = new Fill { Color = new Color(255, 0, 0) },
                Stroke = new Stroke { Color = new Color(0, 0, 255), Width = 6 * P }
            },
            PictureAt(Box(120, 10, 50, 50)),
            new TextFrameElement
            {
                Bounds = Box(10, 70, 180, 30),
                Paragraphs = [new Paragraph { Runs = [new Run { Text = "MMMM", Style = new RunStyle { FontSizePt = 20 } }] }]
            });
        doc.Resources["pic"] = Picture(SKColors.Lime, SKEncodedImageFormat.Png, "image/png");
        using var bmp = Draw(doc);

        // The square spans 10..60, so 35,35 is inside the fill. The 6-point stroke is centred on
        // the edge at x=10 and covers about 7..13, so 10,35 shows blue over the fill.
        Assert.Equal(SKColors.Red, bmp.GetPixel(35, 35));
        Assert.Equal(SKColors.Blue, bmp.GetPixel(10, 35));
        Assert.Equal(SKColors.Lime, bmp.GetPixel(145, 35));
        // x=90 lies between the shape and the picture, so the page background is expected to be
        // white there.
        Assert.Equal(SKColors.White, bmp.GetPixel(90, 35));
        // Counts dark pixels in columns 10..109 and rows 70..99, where the four 20-point glyphs
        // should fall.
        var textDark = Enumerable.Range(10, 100).SelectMany(x => Enumerable.Range(70, 30).Select(y => bmp.GetPixel(x, y))).Count(IsDark);
        Assert.True(textDark > 50, $"{textDark} dark pixels in the text frame");
        // Row 85 must show no ink from x=120 to the right edge, so the text stays near where it
        // starts and does not fill the 180-point frame.
        Assert.DoesNotContain(Enumerable.Range(120, 80).Select(x => bmp.GetPixel(x, 85)), IsDark);
    }

    [Fact]
    public void TextLayout_WrapsAParagraphWithinTheFrameWidth()
    {
        var para = new Paragraph { Runs = [new Run { Text = string.Join(" ", Enumerable.Repeat("wrapping", 12)), Style = new RunStyle { FontSizePt = 12 } }] };
        // Sizes are in points, and the 1000-point height fits every line, so Overflowed must be
        // false.
        var layout = TextLayout.Layout([para], 100, 1000);
        Assert.True(layout.Lines.Count > 3);
        // Half a point of slack absorbs float rounding in measured widths.
        Assert.All(layout.Items, i => Assert.True(i.X + i.Width <= 100.5f, $"{i.Text} ends at {i.X + i.Width}"));
        Assert.Equal(layout.Lines.OrderBy(l => l.Top), layout.Lines);
        Assert.False(layout.Overflowed);
    }

    [Fact]
    public void TextLayout_PutsAListMarkerInTheHangingIndentBeforeTheText()
    {
        // The -18 pt first-line indent cancels the 18 pt left indent, so the marker hangs in 0..18
        // and the text starts at 18.
        var para = new Paragraph { ListBullet = "•", IndentLeft = 18 * P, IndentFirstLine = -18 * P,
            Runs = [new Run { Text = "Item", Style = new RunStyle { FontSizePt = 12 } }] };
        var items = TextLayout.Layout([para], 200, 100).Items;
        var marker = items.Single(i => i.Text == "•");
        var text = items.Single(i => i.Text == "Item");
        // The indents go in as EMU, but the layout reports positions in points.
        Assert.Equal(18f, text.X, 0.01f);
        Assert.True(marker.X + marker.Width <= text.X, $"the marker ends at {marker.X + marker.Width}");
    }

    [Theory]
    [InlineData("image/jpeg")]
    [InlineData("image/tiff")]
    public void ImageConverters_TurnTheirPicturesIntoOnesTheRendererPaints(string mime)
    {
        Resource input;
        IImageConverter converter;
        if (mime == "image/jpeg")
        {
            input = Picture(SKColors.Blue, SKEncodedImageFormat.Jpeg, mime);
            converter = new SkiaImageConverter();
        }
        else
        {
            input = new Resource { Id = "pic", MimeType = mime, DataBase64 = Convert.ToBase64String(BlueTiff()) };
            converter = new TiffImageConverter();
            // Skia cannot decode this TIFF, so this branch tests the converter's own decoding.
            Assert.Null(SKImage.FromEncodedData(input.Bytes));
        }
        Assert.True(converter.CanConvert(mime));
        var png = converter.Convert(input);
        // The converter keeps the id and changes the MIME type, so the result can replace the
        // resource under the same key.
        Assert.Equal(("pic", "image/png"), (png.Id, png.MimeType));

        var doc = PageWith(PictureAt(Box(20, 20, 60, 60)));
        doc.Resources["pic"] = png;
        using var bmp = Draw(doc);
        var c = bmp.GetPixel(50, 50);
        // Uses tolerances because JPEG may shift the colour. 50,50 is the centre of the 20..80
        // box.
        Assert.True(c.Blue > 240 && c.Red < 16 && c.Green < 16, c.ToString());
    }

    // An 8 x 8 RGB strip TIFF, written with LibTiff.
    static byte[] BlueTiff()
    {
        using var ms = new MemoryStream();
        using (var tif = BitMiracle.LibTiff.Classic.Tiff.ClientOpen("t", "w", ms, new BitMiracle.LibTiff.Classic.TiffStream()))
        {
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH, 8);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH, 8);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL, 3);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE, 8);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC, BitMiracle.LibTiff.Classic.Photometric.RGB);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG, BitMiracle.LibTiff.Classic.PlanarConfig.CONTIG);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP, 8);
            // The 24 bytes hold 8 pixels of 3 samples each, and every third byte is 255, so each
            // pixel is (0, 0, 255).
            var row = Enumerable.Range(0, 24).Select(i => (byte)(i % 3 == 2 ? 255 : 0)).ToArray();
            for (int y = 0; y < 8; y++) tif.WriteScanline(row, y);
        }
        // The using block has already closed the TIFF writer, so the stream is complete when it is
        // read.
        return ms.ToArray();
    }

    [Fact]
    public void MetafileRenderers_DrawAWmfRectangleAndEmfTextAtItsSpacing()
    {
        // Placeable WMF, frame 0,0-200,100: a red solid brush selected, then Rectangle(50,25)-(150,75).
        var w = new BinaryWriter(new MemoryStream());
        w.Write(0x9AC6CDD7u); w.Write((short)0); foreach (short v in new short[] { 0, 0, 200, 100 }) w.Write(v);
        w.Write((ushort)1440); w.Write(0u); w.Write((ushort)0);
        short[][] records =
        [
            [0x02FC, 0, 0x00FF, 0, 0],   // CreateBrushIndirect: solid, COLORREF red, no hatch
            [0x012D, 0],                 // SelectObject 0
            [0x041B, 75, 150, 25, 50],   // Rectangle: bottom, right, top, left
            [0x0000],                    // EOF
        ];
        w.Write((ushort)1); w.Write((ushort)9); w.Write((ushort)0x0300);
        // Sizes count 16-bit words, and each record adds a 2-word size to its own words: 7 + 4 + 7
        // + 3 = 21, plus 9 header words, makes 30. The largest record is 7 words.
        w.Write((uint)(9 + records.Sum(r => r.Length + 2))); w.Write((ushort)1); w.Write((uint)(records.Max(r => r.Length) + 2)); w.Write((ushort)0);
        foreach (var r in records)
        {
            w.Write((uint)(r.Length + 2));
            foreach (var v in r) w.Write(v);
        }
        var bytes = ((MemoryStream)w.BaseStream).ToArray();

        // A width of 200 keeps the frame's 2:1 aspect, which gives 200 x 100.
        using var bmp = MetafileConverter.Render(bytes, 200);
        Assert.Equal((200, 100), (bmp.Width, bmp.Height));
        // 100,50 lies inside the rectangle 50..150 by 25..75, and 20,50 lies to its left.
        Assert.Equal(SKColors.Red, bmp.GetPixel(100, 50));
        Assert.NotEqual(SKColors.Red, bmp.GetPixel(20, 50));

        // EMF, bounds 0,0-199,99: ExtTextOutW "IW" at 10,20 with a zero clip rectangle and the
        // spacing array 150, 10, so the W stands 150 units right of the I.
        var e = new BinaryWriter(new MemoryStream());
        // Header record: 8 bytes of type and size, 16 of bounds, 16 zero bytes, the signature and
        // 44 zero bytes, which makes 88 bytes.
        e.Write(1u); e.Write(88u); foreach (var v in new[] { 0, 0, 199, 99 }) e.Write(v); e.Write(new byte[16]); e.Write(0x464D4520u); e.Write(new byte[44]);
        e.Write(84u); e.Write(88u); e.Write(new byte[16]); e.Write(1); e.Write(0f); e.Write(0f);
        // The block holds the reference point, the character count, the string offset 84, zero
        // options, the zero rectangle, the spacing offset 76 and two spacing values. The 36-byte
        // record start plus 40 bytes reaches 76, the two values end at 84, and the string starts
        // there.
        foreach (var v in new[] { 10, 20, 2, 84, 0, 0, 0, 0, 0, 76, 150, 10 }) e.Write(v);
        e.Write(System.Text.Encoding.Unicode.GetBytes("IW"));
        // A closing 20-byte record: an 8-byte header and 12 zero bytes.
        e.Write(14u); e.Write(20u); e.Write(new byte[12]);
        using var emf = MetafileConverter.Render(((MemoryStream)e.BaseStream).ToArray(), 200);
        // Ink is judged by alpha, so pixels where nothing is drawn must stay transparent.
        bool Ink(int x0, int x1) => Enumerable.Range(x0, x1 - x0).Any(x => Enumerable.Range(15, 30).Any(y => emf.GetPixel(x, y).Alpha > 128));
        Assert.True(Ink(5, 30) && Ink(155, 185) && !Ink(30, 150));
    }
}
