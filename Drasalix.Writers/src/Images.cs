/*
 * Converts image resources to PNG. SkiaImageConverter decodes any format Skia can read and
 * re-encodes it. TiffImageConverter reads TIFF through LibTiff, unpacks its RGBA raster into a
 * Skia bitmap, then uses the same PNG encode. Both catch every exception and return null instead,
 * so a caller has to treat null as "not converted".
 */
using System;
using SkiaSharp;
using BitMiracle.LibTiff.Classic;
using Drasalix.Core.Ir;
using Drasalix.Core.Engine;
using System.IO;

namespace Drasalix.Writers;

public sealed class SkiaImageConverter : IImageConverter
{
    /// <summary>
    /// Matches any image subtype, TIFF included; whether Skia can actually decode the bytes is only
    /// found out in Convert, which returns null when it cannot.
    /// </summary>
    public bool CanConvert(string mimeType) => mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    public Resource Convert(Resource input)
    {
        try
        {
            using var img = SKImage.FromEncodedData(input.Bytes);
            // FromEncodedData gives null for bytes Skia cannot decode; returning null here keeps
            // the no-throw contract.
            if (img is null) return null;
            using var enc = img.Encode(SKEncodedImageFormat.Png, 100);
            // The Id is carried over unchanged; only the MIME type and payload change, with the
            // PNG bytes stored as Base64.
            return new Resource { Id = input.Id, MimeType = "image/png", DataBase64 = System.Convert.ToBase64String(enc.ToArray()) };
        }
        catch (Exception) { return null; }
    }
}

public sealed class TiffImageConverter : IImageConverter
{
    public bool CanConvert(string mimeType)
    {
        string m = mimeType.ToLowerInvariant();
        return m == "image/tiff" || m == "image/tif" || m == "image/x-tiff";
    }

    public Resource Convert(Resource input)
    {
        try
        {
            // silence libtiff warnings (tags it doesn't recognize etc.) to avoid console spam
            Tiff.SetErrorHandler(new SilentTiffErrorHandler());
            using var ms = new System.IO.MemoryStream(input.Bytes);
            // The TIFF is read straight from the in-memory copy through TiffStream; "inmem" is
            // only a label.
            using var tif = Tiff.ClientOpen("inmem", "r", ms, new TiffStream());
            if (tif is null) return null;

            int w = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            int h = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            // The product is taken as long so it cannot overflow: 50,000 × 50,000 is 2.5e9, past
            // int range but still caught by the cap. The cap also keeps w*h*4 below int.MaxValue,
            // since 60M × 4 is 240M.
            if (w <= 0 || h <= 0 || (long)w * h > 60_000_000) return null; // guard absurd sizes

            // ReadRGBA yields ABGR packed ints, top-down orientation.
            int[] raster = new int[w * h];
            // TOPLEFT puts the image's top row first in the raster, the same row order the Skia
            // bitmap uses.
            if (!tif.ReadRGBAImageOriented(w, h, raster, Orientation.TOPLEFT)) return null;

            using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            byte[] px = new byte[w * h * 4];
            // Each packed int is split into four bytes in R, G, B, A order to match Rgba8888, so
            // pixel i lands at byte offset i*4.
            for (int i = 0; i < raster.Length; i++)
            {
                int c = raster[i];
                px[i * 4] = (byte)Tiff.GetR(c);
                px[i * 4 + 1] = (byte)Tiff.GetG(c);
                px[i * 4 + 2] = (byte)Tiff.GetB(c);
                px[i * 4 + 3] = (byte)Tiff.GetA(c);
            }
            // One bulk copy relies on the bitmap's rows being packed at exactly w*4 bytes with no
            // padding.
            System.Runtime.InteropServices.Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
            using var img = SKImage.FromBitmap(bmp);
            using var enc = img.Encode(SKEncodedImageFormat.Png, 100);
            return new Resource { Id = input.Id, MimeType = "image/png", DataBase64 = System.Convert.ToBase64String(enc.ToArray()) };
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Only the warning callbacks are overridden; errors still reach the base handler's behaviour.
    /// </summary>
    private sealed class SilentTiffErrorHandler : TiffErrorHandler
    {
        public override void WarningHandler(Tiff tif, string method, string format, params object[] args) { }
        public override void WarningHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args) { }
    }
}
