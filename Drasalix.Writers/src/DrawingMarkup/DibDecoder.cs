/*
 * Turns raw Windows device-independent bitmap data and legacy text bytes into values that
 * SkiaSharp and .NET can use. ParseDib splits a packed DIB into its header-plus-palette part and
 * its pixel part. BuildBitmap puts a 14-byte BMP file header in front of those two parts so that
 * SKBitmap.Decode can read them as an ordinary BMP file. DecodeString maps a charset number to a
 * code page before decoding, and ToColor unpacks a packed uint into an opaque colour.
 */
using System.Text;
using SkiaSharp;

namespace DrawingMarkup
{
  internal static class DibDecoder
  {
    /// <summary>
    /// Registers the code-pages provider so that Encoding.GetEncoding can return the non-Unicode
    /// code pages chosen below. Without it those lookups throw on .NET Core, and every call would
    /// fall through to the Latin-1 path.
    /// </summary>
    static DibDecoder()
    {
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string DecodeString(System.ReadOnlySpan<byte> bytes, int charset)
    {
      int codePage;
      // Maps the charset number to a code page: for example, 128 gives 932 and 204 gives 1251.
      // Both 2 and every unlisted value fall back to 1252.
      switch (charset)
      {
        case 128:
          codePage = 932;
          break;
        case 129:
          codePage = 949;
          break;
        case 134:
          codePage = 936;
          break;
        case 136:
          codePage = 950;
          break;
        case 161:
          codePage = 1253;
          break;
        case 162:
          codePage = 1254;
          break;
        case 177:
          codePage = 1255;
          break;
        case 178:
          codePage = 1256;
          break;
        case 186:
          codePage = 1257;
          break;
        case 204:
          codePage = 1251;
          break;
        case 222:
          codePage = 874;
          break;
        case 238:
          codePage = 1250;
          break;
        case 2:
          codePage = 1252;
          break;
        default:
          codePage = 1252;
          break;
      }

      // Trailing NUL padding is trimmed from the result. If the code page cannot be obtained or
      // decoding throws, the same bytes are decoded as Latin-1 instead, so the method returns a
      // string rather than failing.
      try
      {
        return Encoding.GetEncoding(codePage).GetString(bytes).TrimEnd('\0');
      }
      catch (System.Exception)
      {
        return Encoding.Latin1.GetString(bytes).TrimEnd('\0');
      }
    }

    /// <summary>
    /// Reads red from the lowest byte, green from the next byte and blue from the third, ignores
    /// the top byte and leaves the colour opaque. Example: 0x00FF8000 gives red 0x00, green 0x80
    /// and blue 0xFF.
    /// </summary>
    public static SkiaSharp.SKColor ToColor(uint colorRef)
    {
      return new SkiaSharp.SKColor((byte)(colorRef & 0xFFu), (byte)((colorRef >> 8) & 0xFFu), (byte)((colorRef >> 16) & 0xFFu));
    }

    /// <summary>
    /// Takes the header (with any masks and palette) and the pixel bytes as separate spans. Returns
    /// null when the header is too short to hold the fields it reads.
    /// </summary>
    public static SkiaSharp.SKBitmap BuildBitmap(System.ReadOnlySpan<byte> header, System.ReadOnlySpan<byte> pixels)
    {
      if (header.Length < 12)
      {
        return null;
      }

      int headerSize = System.BitConverter.ToInt32(header.Slice(0, 4));
      int bitCount;
      int colorsUsed = 0;
      int compression = 0;
      // A 12-byte header uses the short layout, with the bit count at offset 10. Any other size is
      // read with the 40-byte layout and must supply at least 40 bytes.
      if (headerSize == 12)
      {
        bitCount = System.BitConverter.ToUInt16(header.Slice(10, 2));
      }
      else
      {
        if (header.Length < 40)
        {
          return null;
        }

        bitCount = System.BitConverter.ToUInt16(header.Slice(14, 2));
        compression = System.BitConverter.ToInt32(header.Slice(16, 4));
        colorsUsed = System.BitConverter.ToInt32(header.Slice(32, 4));
      }

      bool embedded;
      // With compression 4 or 5, the pixel bytes are handed whole to SKBitmap.Decode, and no BMP
      // wrapper is built.
      if (compression == 4 || compression == 5)
      {
        embedded = true;
      }
      else
      {
        embedded = false;
      }

      if (embedded)
      {
        return SkiaSharp.SKBitmap.Decode(pixels.ToArray());
      }

      // The palette size comes from colorsUsed, or else from 2^bitCount for up to 8 bits; 12-byte
      // headers use 3-byte entries and others use 4. Example: a 40-byte header with 8 bits and
      // colorsUsed 0 gives an offset of 14 + 40 + 256*4 = 1078.
      int paletteEntries = colorsUsed > 0 ? colorsUsed : ((bitCount <= 8) ? (1 << bitCount) : 0);
      int maskBytes = ((headerSize == 40 && compression == 3) ? 12 : 0);
      int pixelOffset = 14 + headerSize + maskBytes + paletteEntries * ((headerSize == 12) ? 3 : 4);
      byte[] file = new byte[14 + header.Length + pixels.Length];
      file[0] = 66;
      file[1] = 77;
      System.BitConverter.GetBytes(file.Length).CopyTo(file, 2);
      // The pixel offset is capped at the end of the supplied header, so it never points past the
      // start of the pixel bytes when the header span holds fewer palette bytes than computed.
      System.BitConverter.GetBytes(System.Math.Min(pixelOffset, 14 + header.Length)).CopyTo(file, 10);
      header.CopyTo(System.MemoryExtensions.AsSpan<byte>(file, 14));
      pixels.CopyTo(System.MemoryExtensions.AsSpan<byte>(file, 14 + header.Length));
      return SkiaSharp.SKBitmap.Decode(file);
    }

    public static SkiaSharp.SKBitmap ParseDib(System.ReadOnlySpan<byte> dib)
    {
      if (dib.Length < 12)
      {
        return null;
      }

      int headerSize = System.BitConverter.ToInt32(dib.Slice(0, 4));
      bool knownHeader;
      switch (headerSize)
      {
        case 12:
        case 40:
        case 52:
        case 56:
        case 108:
        case 124:
          knownHeader = true;
          break;
        default:
          knownHeader = false;
          break;
      }

      // Only the six listed header sizes are accepted, and the header must fit inside the data;
      // otherwise the result is null.
      if (!knownHeader || headerSize > dib.Length)
      {
        return null;
      }

      int bitCount = ((headerSize == 12) ? System.BitConverter.ToUInt16(dib.Slice(10, 2)) : System.BitConverter.ToUInt16(dib.Slice(14, 2)));
      int compression = ((headerSize == 12) ? 0 : System.BitConverter.ToInt32(dib.Slice(16, 4)));
      int colorsUsed = ((headerSize == 12) ? 0 : System.BitConverter.ToInt32(dib.Slice(32, 4)));
      // Uses the same palette and mask rules as BuildBitmap, except that a bit count of 0 counts
      // no palette entries.
      int paletteBytes = ((colorsUsed > 0) ? colorsUsed : ((bitCount > 0 && bitCount <= 8) ? (1 << bitCount) : 0)) * ((headerSize == 12) ? 3 : 4);
      int maskBytes = ((headerSize == 40 && compression == 3) ? 12 : 0);
      // headerEnd is clamped to the data length, so a truncated palette yields an empty pixel span
      // instead of an out-of-range slice.
      int headerEnd = System.Math.Min(dib.Length, headerSize + maskBytes + paletteBytes);
      return BuildBitmap(dib.Slice(0, headerEnd), dib.Slice(headerEnd));
    }
  }
}
