/*
 * Renders each page of a normalized copy of the editor's document to its own JPEG, PNG or TIFF
 * file in a folder, then returns the written paths in page order. Before rendering, it deletes
 * files from an earlier export with the same stem and format, so no extra pages from a longer
 * earlier export remain.
 */
namespace Drasalix.Editor;

using Drasalix.Core.Ir;
using Drasalix.Writers;
using SkiaSharp;

/// <summary>Raster export of source pages: JPEG (95), PNG or LZW-compressed TIFF at a chosen DPI.</summary>
public static class PhotoExport
{
    /// <summary>
    /// True selects JPEG and false selects PNG; TIFF is reachable only through the PhotoFormat
    /// overload.
    /// </summary>
    public static List<string> Write(EditorDocument d, string folder, bool jpeg, int dpi = 300)
        => Write(d, folder, jpeg ? PhotoFormat.Jpeg : PhotoFormat.Png, dpi);

    public static List<string> Write(EditorDocument d, string folder, PhotoFormat format, int dpi = 300)
    {
        // Serializing and deserializing gives a separate document, so Normalize changes the copy
        // and not d.Doc.
        var doc = PubIrJson.Deserialize(PubIrJson.Serialize(d.Doc));
        Drasalix.Core.Engine.Normalizer.Normalize(doc);
        Directory.CreateDirectory(folder);
        var written = new List<string>();
        // The saved path wins over the import source; with neither, files are named "Publication -
        // page 01.jpg" and so on.
        var stem = Path.GetFileNameWithoutExtension(d.Path ?? d.ImportedFrom ?? "Publication");
        // Out-of-range values are pulled in: 5 becomes 10, and 2400 becomes 1200.
        dpi = Math.Clamp(dpi, 10, 1200);
        var ext = format switch { PhotoFormat.Jpeg => "jpg", PhotoFormat.Png => "png", _ => "tif" };
        // Remove earlier page files of this format so a shorter export leaves no stale pages
        // behind; files of other formats are left alone.
        foreach (var old in Directory.EnumerateFiles(folder))
        {
            var name = Path.GetFileName(old);
            if (!name.StartsWith(stem + " - page ", StringComparison.Ordinal) || !name.EndsWith("." + ext, StringComparison.Ordinal)) continue;
            // " - page " is 8 characters, so this cuts out the page number: "Flyer - page 03.png"
            // with stem "Flyer" yields "03". A file is deleted only when that middle is all
            // digits.
            var digits = name[(stem.Length + 8)..^(ext.Length + 1)];
            if (!digits.All(char.IsDigit)) continue;
            try { File.Delete(old); } catch (Exception) { }
        }
        for (int i = 0; i < doc.Pages.Count; i++)
        {
            using var bmp = PngWriter.RenderPage(doc, i, dpi);
            // Pages are numbered from 1 with at least two digits: index 0 gives "01" and index 99
            // gives "100".
            var file = Path.Combine(folder, $"{stem} - page {i + 1:00}.{(format == PhotoFormat.Jpeg ? "jpg" : format == PhotoFormat.Png ? "png" : "tif")}");
            // TIFF goes through WriteTiff; JPEG is encoded by Skia at quality 95.
            if (format == PhotoFormat.Tiff) WriteTiff(bmp, file, dpi);
            else using (var image = SKImage.FromBitmap(bmp))
            using (var data = image.Encode(format == PhotoFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, format == PhotoFormat.Jpeg ? 95 : 100))
            using (var fs = File.Create(file))
                data.SaveTo(fs);
            written.Add(file);
        }
        return written;
    }

    /// <summary>RGB TIFF, LZW-compressed, one row per strip.</summary>
    private static void WriteTiff(SKBitmap bmp, string path, int dpi)
    {
        using var tiff = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w")
            ?? throw new IOException("Could not create " + path);
        // Copies the bitmap to Rgb888x, or as is when that copy returns null; only red, green and
        // blue are written.
        using var src = (bmp.Copy(SKColorType.Rgb888x) ?? bmp.Copy())!;
        int w = src.Width, h = src.Height;
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH, w);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH, h);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL, 3);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE, 8);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.ORIENTATION, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG, BitMiracle.LibTiff.Classic.PlanarConfig.CONTIG);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC, BitMiracle.LibTiff.Classic.Photometric.RGB);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.COMPRESSION, BitMiracle.LibTiff.Classic.Compression.LZW);
        // Each scanline written below becomes its own LZW strip.
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP, 1);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.XRESOLUTION, (double)dpi);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.YRESOLUTION, (double)dpi);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.RESOLUTIONUNIT, BitMiracle.LibTiff.Classic.ResUnit.INCH);

        // Three bytes per pixel, reused for every row: an 8.5 in page at 300 dpi is 2550 pixels
        // wide and needs 7650 bytes.
        var row = new byte[w * 3];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var c = src.GetPixel(x, y);
                row[x * 3] = c.Red; row[x * 3 + 1] = c.Green; row[x * 3 + 2] = c.Blue;
            }
            tiff.WriteScanline(row, y);
        }
        tiff.Close();
    }
}
