/*
 * Rasterises pages with the same SkiaPageRenderer that the PDF writer uses. Write encodes each
 * page into its own PNG file and returns the paths in page order. RenderPage returns a single page
 * as a bitmap instead. Both draw in points on a canvas scaled by DPI/72, so the same page layout
 * fits any resolution.
 */
using System.Collections.Generic;
using System.IO;
using Drasalix.Core;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using SkiaSharp;
using Drasalix.Writers.Rendering;

namespace Drasalix.Writers;

/// <summary>Low level: the SAME IR → raster via SKSurface — full fidelity, at a controllable resolution.</summary>
public sealed class PngWriter : IPubWriter
{
    public OutputFormat Format => OutputFormat.Png;
    public bool IsAvailable => true;

    public IReadOnlyList<string> Write(PubDocument doc, string outputBasePath, WriterOptions options)
    {
        Core.Licensing.AccessGate.Require();
        var files = new List<string>();
        var renderer = new SkiaPageRenderer(doc, true);
        // There are 72 points per inch, so 144 DPI gives a scale of 2, and a 612-point-wide page
        // becomes 1224 pixels.
        float scale = options.PngDpi / 72f;

        for (int i = 0; i < doc.Pages.Count; i++)
        {
            var page = doc.Pages[i];
            // Ceiling keeps a partial edge pixel, and Max keeps the surface at least 1×1.
            int w = System.Math.Max(1, (int)System.Math.Ceiling(SkiaPageRenderer.Pt(page.Width) * scale));
            int h = System.Math.Max(1, (int)System.Math.Ceiling(SkiaPageRenderer.Pt(page.Height) * scale));

            using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
            var canvas = surface.Canvas;
            canvas.Scale(scale);   // render in points, then upscale to DPI
            renderer.Render(canvas, page);

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            // A single page keeps the plain base name. Otherwise each page gets a 1-based suffix,
            // such as base-1.png and base-2.png.
            string path = doc.Pages.Count == 1
                ? outputBasePath + ".png"
                : $"{outputBasePath}-{i + 1}.png";
            using (var stream = File.Create(path)) data.SaveTo(stream);
            files.Add(path);
        }
        return files;
    }

    /// <summary>Renders one page to a bitmap at the given DPI.</summary>
    public static SKBitmap RenderPage(PubDocument doc, int pageIndex, int dpi)
    {
        var page = doc.Pages[pageIndex];
        float scale = dpi / 72f;
        int w = System.Math.Max(1, (int)System.Math.Ceiling(SkiaPageRenderer.Pt(page.Width) * scale));
        int h = System.Math.Max(1, (int)System.Math.Ceiling(SkiaPageRenderer.Pt(page.Height) * scale));
        // The caller owns the returned bitmap and must dispose it. It is not opaque, so areas the
        // renderer leaves unpainted stay transparent.
        var bmp = new SKBitmap(w, h, isOpaque: false);
        using var canvas = new SKCanvas(bmp);
        canvas.Scale(scale);
        new SkiaPageRenderer(doc, true).Render(canvas, page);
        return bmp;
    }
}
