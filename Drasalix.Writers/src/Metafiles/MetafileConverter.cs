/*
 * Implements the image-converter interface for metafile data. CanConvert accepts five MIME types
 * from the string table, ignoring case. Convert rasterizes the resource bytes and returns a new
 * PNG resource. Render chooses the decoder from the leading bytes and asks it for a bitmap whose
 * longer side is limited to the pixel budget. Convert turns any exception, or a null bitmap, into
 * a null result.
 */
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using SkiaSharp;

namespace Drasalix.Writers.Metafiles
{
  /// <summary>
  /// Best-effort WMF/EMF rasterization with SkiaSharp.
  /// </summary>
  public sealed class MetafileConverter : Drasalix.Core.Engine.IImageConverter
  {
    /// <summary>
    /// Gets the largest size, in pixels, of the rendered bitmap's longer side.
    /// </summary>
    public const int MaxPixels = 1600;

    public bool CanConvert(string mimeType)
    {
      string lowered = mimeType.ToLowerInvariant();

      bool supported;
      if (lowered == global::Localization.StringTable.GetString499() || (lowered == global::Localization.StringTable.GetString500() || (lowered == global::Localization.StringTable.GetString501() || (lowered == global::Localization.StringTable.GetString502() || lowered == global::Localization.StringTable.GetString503()))))
      {
        supported = true;
      }
      else
      {
        supported = false;
      }

      return supported;
    }
    
    public Resource Convert(Resource input)
    {
      try
      {
        // Passes the same value as MaxPixels. The bitmap, the image and the encoded data are all
        // disposed before returning, after the PNG bytes have been copied into the base64 string.
        using (SkiaSharp.SKBitmap bitmap = Render(input.Bytes, 1600))
        {
          if (bitmap == null)
          {
            return null;
          }

          SkiaSharp.SKImage image = SkiaSharp.SKImage.FromBitmap(bitmap);
          SkiaSharp.SKData data;
          try
          {
            data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            try
            {

              // The new resource keeps the input's Id and takes its MIME type from the string
              // table.
              return new Drasalix.Core.Ir.Resource
              {
                Id = input.Id,
                MimeType = global::Localization.StringTable.GetString316(),
                DataBase64 = System.Convert.ToBase64String(data.ToArray())
              };
            }
            finally
            {
              if (data != null)
              {
                data.Dispose();
              }
            }
          }
          finally
          {
            if (image != null)
            {
              image.Dispose();
            }
          }
        }
      }
      catch (System.Exception)
      {
      }

      return null;
    }

    /// <summary>Renders WMF/EMF bytes to a bitmap, picking the decoder by the leading signature.</summary>
    public static SkiaSharp.SKBitmap Render(byte[] data, int maxPixels)
    {
      // Data of at least 44 bytes whose first uint is 1, and whose uint at offset 40 matches a
      // fixed signature, goes to MetafileRenderer. Anything else of at least 18 bytes is tried by
      // WmfRenderer, and shorter data gives null.
      if (data.Length >= 44 && System.BitConverter.ToUInt32(data, 0) == 1u && System.BitConverter.ToUInt32(data, 40) == 1179469088u)
      {
        return new global::Styles.MetafileRenderer(data).Decode(maxPixels);
      }

      if (data.Length >= 18)
      {
        return new global::Styles.WmfRenderer(data).Decode(maxPixels);
      }

      return null;
    }
  }
}
