/*
 * Compares a document's own rendering against a reference PDF page by page. Score rasterizes the
 * reference once through PDFium, renders each document page at the same dpi, and scores each pair
 * with a grayscale windowed SSIM. When one side has more pages than the other, the extra pages get
 * score 0 and are flagged with a reason. RasterizePdf holds a static lock, so PDFium calls from
 * different threads run one at a time, and the library is initialised only on the first call.
 */
using System.Runtime.InteropServices;
using Drasalix.Core.Ir;
using SkiaSharp;
using PDFiumCore;

namespace Drasalix.Writers.Fidelity;

/// <summary>
/// Layout-fidelity scorer: Drasalix renders doc → PNG (PngWriter); the source PDF
/// is rasterized with PDFium at the same DPI; per page we compute a windowed SSIM.
/// Pages scoring below the threshold are flagged.
/// </summary>
public static class FidelityScorer
{
    /// <summary>
    /// Guards s_fpdfInit and every PDFium call made in RasterizePdf.
    /// </summary>
    static readonly object Gate = new();
    static bool s_fpdfInit;

    public static FidelityReport Score(PubDocument doc, string referencePdf, double threshold = 0.90, int dpi = 50)
    {
        var reference = RasterizePdf(referencePdf, dpi);
        var pages = new List<PageScore>();

        for (int i = 0; i < doc.Pages.Count; i++)
        {
            if (i >= reference.Count)
            { pages.Add(new PageScore(i + 1, 0, true, "page_missing_in_reference")); continue; }

            using var ours = PngWriter.RenderPage(doc, i, dpi);
            double score = Ssim(ours, reference[i]);
            // Flagging uses the unrounded score, so 0.89996 is stored as 0.9 but is still flagged
            // when the threshold is 0.90.
            pages.Add(new PageScore(i + 1, Math.Round(score, 4), score < threshold, null));
        }
        // Page numbers continue after the document's last page, one entry for each reference page
        // it lacks.
        for (int i = doc.Pages.Count; i < reference.Count; i++)
            pages.Add(new PageScore(i + 1, 0, true, "page_missing_in_ours"));

        // Score owns the reference bitmaps, so it disposes them here once every comparison is
        // done.
        foreach (var r in reference) r.Dispose();
        return new FidelityReport(doc.Source.FileName, Path.GetFileName(referencePdf), threshold, pages);
    }

    /// <summary>Render every PDF page through PDFium to BGRA pixels.</summary>
    public static List<SKBitmap> RasterizePdf(string path, int dpi)
    {
        lock (Gate)
        {
            if (!s_fpdfInit)
            {
                PDFiumCore.fpdfview.FPDF_InitLibrary();
                s_fpdfInit = true;
            }
            var doc = PDFiumCore.fpdfview.FPDF_LoadDocument(path, null);
            if (doc is null || doc.__Instance == IntPtr.Zero)
                throw new InvalidDataException($"PDFium could not open PDF: {path}");
            var pages = new List<SKBitmap>();
            try
            {
                int count = PDFiumCore.fpdfview.FPDF_GetPageCount(doc);
                for (int i = 0; i < count; i++)
                {
                    var page = PDFiumCore.fpdfview.FPDF_LoadPage(doc, i);
                    try
                    {
                        // PDF sizes are in points (1/72 inch), so a 612 pt wide page at dpi 50
                        // becomes ceil(612*50/72) = 425 px; the minimum of 1 keeps the bitmap size
                        // valid.
                        int w = Math.Max(1, (int)Math.Ceiling(PDFiumCore.fpdfview.FPDF_GetPageWidthF(page) * dpi / 72f));
                        int h = Math.Max(1, (int)Math.Ceiling(PDFiumCore.fpdfview.FPDF_GetPageHeightF(page) * dpi / 72f));
                        var bmp = PDFiumCore.fpdfview.FPDFBitmapCreate(w, h, 1);
                        // The page is drawn onto opaque white, so areas the page leaves unpainted
                        // compare as white paper.
                        PDFiumCore.fpdfview.FPDFBitmapFillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                        PDFiumCore.fpdfview.FPDF_RenderPageBitmap(bmp, page, 0, 0, w, h, 0, 0x01 /* ANNOT */);
                        int stride = PDFiumCore.fpdfview.FPDFBitmapGetStride(bmp);
                        var sk = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
                        var src = PDFiumCore.fpdfview.FPDFBitmapGetBuffer(bmp);
                        // Rows are copied one at a time through a managed buffer because PDFium's
                        // stride and SkiaSharp's RowBytes can each be larger than w*4; only the
                        // w*4 pixel bytes of each row are moved.
                        var row = new byte[w * 4];
                        for (int y = 0; y < h; y++)
                        {
                            Marshal.Copy(src + y * stride, row, 0, row.Length);
                            Marshal.Copy(row, 0, sk.GetPixels() + y * sk.RowBytes, row.Length);
                        }
                        // The PDFium bitmap is freed once its pixels are copied; the SKBitmap
                        // belongs to the caller.
                        PDFiumCore.fpdfview.FPDFBitmapDestroy(bmp);
                        pages.Add(sk);
                    }
                    finally { PDFiumCore.fpdfview.FPDF_ClosePage(page); }
                }
            }
            finally { PDFiumCore.fpdfview.FPDF_CloseDocument(doc); }
            return pages;
        }
    }

    /// <summary>Windowed SSIM (8×8 windows, stride 4) on grayscale.</summary>
    public static double Ssim(SKBitmap a, SKBitmap b)
    {
        // resample both to the same working size (400 wide, keep aspect)
        const int w = 400;
        // Both images are resized to a height taken from a's aspect ratio, so b is stretched to
        // fit when its ratio differs. For example, 425x550 gives 400*550/425 ≈ 518. The minimum of
        // 8 leaves room for at least one window row.
        int h = Math.Max(8, (int)Math.Round(a.Height / (double)a.Width * w));
        var ga = Gray(a, w, h);
        var gb = Gray(b, w, h);

        // These are the SSIM stabilising constants for 8-bit range; they are squared at the call.
        double c1 = 0.01 * 255, c2 = 0.03 * 255;
        double total = 0;
        int count = 0;
        const int win = 8, stride = 4;
        // Windows overlap by half. Along the 400 px width, x takes the values 0..392 in steps of
        // 4, which gives 99 windows per row.
        for (int y = 0; y + win <= h; y += stride)
            for (int x = 0; x + win <= w; x += stride)
            {
                GlobalSsim(ga, gb, x, y, w, win, c1 * c1, c2 * c2, out double s);
                total += s;
                count++;
            }
        return count == 0 ? 0 : total / count;
    }

    // Uniform window means, sample variance/covariance over the window.
    static void GlobalSsim(double[] ga, double[] gb, int x, int y, int w, int win,
                           double c1, double c2, out double ssim)
    {
        int n = win * win;
        double muX = 0, muY = 0;
        for (int j = 0; j < win; j++)
            for (int i = 0; i < win; i++)
            { muX += ga[(y + j) * w + x + i]; muY += gb[(y + j) * w + x + i]; }
        muX /= n; muY /= n;
        double sX = 0, sY = 0, sXY = 0;
        for (int j = 0; j < win; j++)
            for (int i = 0; i < win; i++)
            {
                double dx = ga[(y + j) * w + x + i] - muX, dy = gb[(y + j) * w + x + i] - muY;
                sX += dx * dx; sY += dy * dy; sXY += dx * dy;
            }
        // The means divide by n, while the variances and covariance divide by n-1 (63 for an 8x8
        // window).
        sX /= n - 1; sY /= n - 1; sXY /= n - 1;
        // Two identical windows give 1, including flat white ones, because c1 and c2 keep the
        // denominator above zero.
        ssim = ((2 * muX * muY + c1) * (2 * sXY + c2)) / ((muX * muX + muY * muY + c1) * (sX + sY + c2));
    }

    // White-composite then luma.
    static double[] Gray(SKBitmap bmp, int w, int h)
    {
        using var scaled = bmp.Resize(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        var g = new double[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var p = scaled.GetPixel(x, y);
                double a = p.Alpha / 255.0;
                // Each channel is blended over white by alpha: a pixel with alpha 0 becomes 255,
                // and red 0 at alpha 128 becomes about 127.
                double r = p.Red * a + 255 * (1 - a), gg = p.Green * a + 255 * (1 - a), b = p.Blue * a + 255 * (1 - a);
                // The luma weights 0.299/0.587/0.114 keep values in the 0–255 range.
                g[y * w + x] = 0.299 * r + 0.587 * gg + 0.114 * b;
            }
        return g;
    }
}
