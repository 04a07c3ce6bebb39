/*
 * Renders every page of the document into a single PDF through SkiaSharp, using one file stream
 * and one shared SkiaPageRenderer. Title and author come from the document's metadata, falling
 * back to the source file name and a fixed name. The PDF/A flag, raster DPI and picture quality
 * come straight from the writer options.
 */
using System.Collections.Generic;
using System.IO;
using Drasalix.Core;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using SkiaSharp;
using Drasalix.Writers.Rendering;

namespace Drasalix.Writers;

/// <summary>Low level: IR → PDF via SKDocument.CreatePdf.</summary>
public sealed class PdfWriter : IPubWriter
{
    public OutputFormat Format => OutputFormat.Pdf;
    public bool IsAvailable => true;

    public IReadOnlyList<string> Write(PubDocument doc, string outputBasePath, WriterOptions options)
    {
        Core.Licensing.AccessGate.Require();
        string path = outputBasePath + ".pdf";

        using (var stream = File.Create(path))
        {
            var meta = new SKDocumentPdfMetadata
            {
                Title = doc.Metadata.GetValueOrDefault("title") ?? Path.GetFileNameWithoutExtension(doc.Source.FileName),
                Author = doc.Metadata.GetValueOrDefault("author") ?? "Drasalix",
                Creator = "Drasalix",
                Producer = "Drasalix (SkiaSharp / CoreText)",
                PdfA = options.PdfA,
                RasterDpi = options.PdfDpi,
                EncodingQuality = options.PdfPictureQuality
            };
            // A missing or unparsable date leaves that metadata field unset, and a parsed time is
            // converted to UTC before it is stored.
            if (System.DateTime.TryParse(doc.Metadata.GetValueOrDefault("created"), out var created)) meta.Creation = created.ToUniversalTime();
            if (System.DateTime.TryParse(doc.Metadata.GetValueOrDefault("modified"), out var mod)) meta.Modified = mod.ToUniversalTime();

            using var skDoc = SKDocument.CreatePdf(stream, meta);
            var renderer = new SkiaPageRenderer(doc, true);
            foreach (var page in doc.Pages)
            {
                // Page sizes are converted with Pt and clamped to at least 1 point, so a zero or
                // negative page size never reaches BeginPage.
                var w = System.Math.Max(1f, SkiaPageRenderer.Pt(page.Width));
                var h = System.Math.Max(1f, SkiaPageRenderer.Pt(page.Height));
                SKCanvas canvas = skDoc.BeginPage(w, h);
                renderer.Render(canvas, page);
                skDoc.EndPage();
            }
            // Close finishes the PDF while the stream is still open; the outer using block then
            // disposes the stream.
            skDoc.Close();
        }
        return new[] { path };
    }
}
