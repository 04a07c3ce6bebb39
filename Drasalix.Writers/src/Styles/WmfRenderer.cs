/*
 * Renders a Windows metafile byte buffer into a SkiaSharp bitmap. Decode reads the optional
 * placeable header or pre-scans window origin and extent records to find the picture bounds, sizes
 * the bitmap and base matrix from them, then walks every record through EnumerateRecords and
 * EvaluateRecord. EvaluateRecord updates the inherited State and style table or paints through
 * base-class helpers, and ComposeMatrix maps the current window origin and extent onto the bounds
 * fixed in Decode. Decode must run before any drawing, because it creates the Canvas and sets
 * dimension and BaseMatrix.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using DrawingMarkup;
using Localization;

namespace Styles;

/// <summary>
/// Each renderer holds one buffer and a read position, so a new instance is needed per metafile.
/// </summary>
internal sealed class WmfRenderer : CanvasRenderer
{
    private byte[] buf;
    /// <summary>
    /// Offset of the standard metafile header: 0, or 22 once a placeable header has been skipped.
    /// </summary>
    private int bufPointer = 0;
    /// <summary>
    /// Character set byte from the most recently created font record, used to decode later text
    /// records.
    /// </summary>
    private int charset = 0;
    /// <summary>
    /// Picture bounds in logical units, set once in Decode and used as the target rectangle in
    /// ComposeMatrix.
    /// </summary>
    private SKRect dimension;

    public WmfRenderer(byte[] buf)
    {
        this.buf = buf;
    }

    /// <summary>
    /// PreConcat applies the last factor to points first: subtract the window origin, scale window
    /// units to bounds units, then shift to the bounds corner. Example: bounds (0,0,1000,500),
    /// extent 2000x1000, origin (100,0) maps point (2100,1000) to (1000,500) before BaseMatrix.
    /// </summary>
    protected override SKMatrix ComposeMatrix()
    {
        SKSize header = State.WindowExtent;
        // A zero extent would divide by zero in the scale, so only the base matrix is used.
        if (header.Width == 0 || header.Height == 0) return BaseMatrix;
        var m = BaseMatrix;
        m = m.PreConcat(SKMatrix.CreateTranslation(dimension.Left, dimension.Top));
        m = m.PreConcat(SKMatrix.CreateScale(dimension.Width / header.Width, dimension.Height / header.Height));
        m = m.PreConcat(SKMatrix.CreateTranslation(-State.WindowOrigin.X, -State.WindowOrigin.Y));
        return m;
    }

    /// <summary>
    /// Record types counted as drawing output; the pre-scan in Decode stops at the first one once a
    /// non-zero window extent is known.
    /// </summary>
    private static bool IsDrawingRecord(int recordType) => recordType switch
    {
        0x0213 or 0x0324 or 0x0325 or 0x0418 or 0x041b or 0x0521 or 0x0538 or 0x061c or 0x061d or
        0x0817 or 0x081a or 0x0830 or 0x0922 or 0x0940 or 0x0a32 or 0x0b23 or 0x0b41 or 0x0f43 => true,
        _ => false
    };

    /// <summary>
    /// Little-endian reads at byte offsets; an offset past the buffer end throws, which Decode
    /// catches per record.
    /// </summary>
    private short GetInt16(int pointer) => BitConverter.ToInt16(buf, pointer);
    private ushort GetUint16(int pointer) => BitConverter.ToUInt16(buf, pointer);
    private uint GetUint32(int pointer) => BitConverter.ToUInt32(buf, pointer);

    /// <summary>
    /// Returns null when no valid header or usable extent is found; otherwise the caller receives
    /// the bitmap, and the canvas drawing on it is disposed here.
    /// </summary>
    public SKBitmap Decode(int scale)
    {
        SKRect? aldusDimension = null;
        // This key marks a placeable header, whose four signed words at offsets 6 to 12 give left,
        // top, right and bottom.
        if (GetUint32(0) == 0x9AC6CDD7)
        {
            // Placeable metafile header
            aldusDimension = new SKRect(
                GetInt16(0x06),
                GetInt16(0x08),
                GetInt16(0x0A),
                GetInt16(0x0C)
            );
            // The placeable header is 22 bytes long, so the standard header starts right after it.
            bufPointer = 22;
        }
        // The standard header needs 18 bytes; its second word is the header size in 16-bit words
        // and must be 9.
        if (bufPointer + 18 > buf.Length) return null;
        int headerLen = GetUint16(bufPointer + 2);
        if (headerLen != 0x09) return null; // Not a Windows metafile header
        // Header size is in words, so records begin 18 bytes after the standard header.
        int nextRecordPointer = bufPointer + (headerLen * 2);
        if (aldusDimension == null)
        {
            SKPoint bEmbedPoint = new SKPoint();
            SKSize bEmbedSize = new SKSize();

            // Without a placeable header, bounds come from the last window origin and extent
            // records seen before drawing begins.
            foreach (var (recordType, recordPointer, _) in EnumerateRecords(nextRecordPointer))
            {
                if (recordType == 0x020B)
                    // WindowOrg
                    bEmbedPoint = new SKPoint(GetInt16(recordPointer + 2), GetInt16(recordPointer));
                else if (recordType == 0x020C)
                    // WindowExt
                    bEmbedSize = new SKSize(GetInt16(recordPointer + 2), GetInt16(recordPointer));
                else if (IsDrawingRecord(recordType) && bEmbedSize.Width != 0 && bEmbedSize.Height != 0)
                    break;
            }
            // With no extent there is no size for the bitmap, so decoding gives up.
            if (bEmbedSize.Width == 0 || bEmbedSize.Height == 0) return null;

            aldusDimension = new SKRect(
                bEmbedPoint.X,
                bEmbedPoint.Y,
                bEmbedPoint.X + bEmbedSize.Width,
                bEmbedPoint.Y + bEmbedSize.Height
            );
        }

        // The window starts equal to the bounds, so ComposeMatrix gives identity scaling until
        // records change origin or extent.
        SKRect dim = aldusDimension!.Value;
        this.dimension = dim;
        State.WindowOrigin = new SKPoint(dim.Left, dim.Top);
        State.WindowExtent = new SKSize(dim.Width, dim.Height);
        // The transform output is the pixels-per-unit factor chosen by CreateScaledBitmap for the
        // requested scale.
        var bitmap = CreateScaledBitmap(dim.Width, dim.Height, scale, out var transform);
        this.Canvas = new SKCanvas(bitmap);

        // Negative bounds width or height flips the matching scale sign so the picture is mirrored
        // back into the bitmap; the translation moves the bounds corner to pixel origin.
        BaseMatrix = SKMatrix.CreateScale(
            dim.Width < 0 ? -transform : transform,
            dim.Height < 0 ? -transform : transform
        ).PreConcat(SKMatrix.CreateTranslation(-dim.Left, -dim.Top));

        // Tracing is switched on by an environment variable and writes the geometry and each
        // record's type plus fill and dash state to standard error.
        bool trace = Environment.GetEnvironmentVariable(StringTable.GetString525()) == StringTable.GetString526();
        if (trace)
        {
            Console.Error.WriteLine(StringTable.GetString530() + dim + StringTable.GetString531() + bitmap.Width + StringTable.GetString532() + bitmap.Height + StringTable.GetString533() + BaseMatrix.ScaleX + StringTable.GetString534() + BaseMatrix.ScaleY + StringTable.GetString534() + BaseMatrix.TransX + StringTable.GetString534() + BaseMatrix.TransY);
        }

        // Record parsing restarts from the first record, so the pre-scan does not consume
        // anything.
        foreach (var (recordType, recordPointer, recordSize) in EnumerateRecords(nextRecordPointer))
        {
            if (trace)
            {
                var traceInfo = StringTable.GetString535() + recordType.ToString(StringTable.GetString536()) + StringTable.GetString537() + State.Fill.Mode + StringTable.GetString538() + State.Fill.Color + StringTable.GetString539() + State.Stroke.DashPattern;
                Console.Error.WriteLine(traceInfo);
            }
            try
            {
                EvaluateRecord(
                    recordType,
                    recordPointer,
                    recordSize);
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
            {
                // skip a malformed record
            }
        }
        // The canvas is disposed here, while the bitmap it drew on is handed to the caller.
        Canvas.Dispose();
        return bitmap;
    }

    /// <summary>
    /// Each WMF record starts with a 32-bit size in words and a 16-bit type; yields the parameter
    /// offset and parameter byte count after that 6-byte prefix.
    /// </summary>
    private IEnumerable<(int Type, int Pointer, int Size)> EnumerateRecords(int cursor)
    {
        while (cursor + 6 <= buf.Length)
        {
            // Size is read into a long so that size times two cannot overflow before the bounds
            // check, which makes the later int casts fit.
            long len = GetUint32(cursor);
            int type = GetUint16(cursor + 4);
            // Type 0 ends the metafile; fewer than 3 words cannot hold the prefix; a record
            // running past the buffer stops enumeration.
            if (type == 0 || len < 3 || cursor + len * 2 > buf.Length) break;
            // Example: size 5 words is 10 bytes, giving 4 parameter bytes and a next record 10
            // bytes further on.
            yield return (type, cursor + 6, (int)(len * 2) - 6);
            cursor += (int)(len * 2);
        }
    }

    /// <summary>
    /// Points are stored x then y, unlike most scalar parameters, which are stored last-first.
    /// </summary>
    private SKPoint ReadPoint(int pointer) => new SKPoint(GetInt16(pointer), GetInt16(pointer + 2));

    private SKPoint[] ReadPoints(int pointer, int count)
    {
        var points = new SKPoint[count];
        for (int i = 0; i < count; i++) points[i] = ReadPoint(pointer + i * 4);
        return points;
    }

    /// <summary>
    /// Rectangle parameters are stored bottom, right, top, left, so they are read in reverse to
    /// build left, top, right, bottom.
    /// </summary>
    private SKRect ReadRect(int pointer) => new SKRect(
            GetInt16(pointer + 6),
            GetInt16(pointer + 4),
            GetInt16(pointer + 2),
            GetInt16(pointer)
        );

    /// <summary>
    /// Parameters of most records appear in reverse order, so y is read before x; unhandled types
    /// are ignored.
    /// </summary>
    private void EvaluateRecord(
        int type,
        int pointer,
        int size
    )
    {
        switch (type)
        {
            case 0x001E: // SaveDC
                PushState();
                break;
            case 0x0127: // RestoreDC
                PopState(GetInt16(pointer));
                break;
            case 0x0102: // SetBkMode
                // Only mode 2 selects an opaque background; any other value is treated as
                // transparent.
                State.OpaqueBackground = GetInt16(pointer) == 2;
                break;
            case 0x0103: // SetMapMode
                State.MapMode = GetInt16(pointer);
                break;
            case 0x0106: // SetPolyFillMode
                // Mode 2 selects non-zero winding; any other value selects even-odd.
                State.FillType =
                    GetInt16(pointer) == 2 ? SKPathFillType.Winding : SKPathFillType.EvenOdd;
                break;
            case 0x012E: // SetTextAlign
                State.TextAlign = GetUint16(pointer);
                break;
            case 0x0201: // SetBkColor
                State.BackgroundColor = DibDecoder.ToColor(GetUint32(pointer));
                break;
            case 0x0209: // SetTextColor
                State.TextColor = DibDecoder.ToColor(GetUint32(pointer));
                break;
            case 0x02FA: // CreatePenIndirect
                // Pen style at 0, width at +2 and colour at +6; the word at +4 is skipped.
                AddStyle(new StrokeStyle
                {
                    DashPattern = GetUint16(pointer),
                    StrokeWidth = GetInt16(pointer + 2),
                    Color = DibDecoder.ToColor(GetUint32(pointer + 6))
                }, null);
                break;
            case 0x02FC: // CreateBrushIndirect
                AddStyle(new FillStyle
                {
                    Mode = GetUint16(pointer),
                    Color = DibDecoder.ToColor(GetUint32(pointer + 2))
                }, null);
                break;
            case 0x0142: // DibCreatePatternBrush
                // The first 4 bytes precede the DIB, which fills the rest of the record.
                var patternBitmap = DibDecoder.ParseDib(buf.AsSpan(pointer + 4, size - 4));
                AddStyle(new FillStyle
                {
                    Mode = 5,
                    Color = SKColors.Gray,
                    Texture = patternBitmap
                }, null);
                break;
            case 0x02FB: // CreateFontIndirect
                // Face name starts at byte 18, is capped at 32 bytes and ends at the first NUL; an
                // empty name falls back to a default family.
                charset = buf[pointer + 13];
                int faceLength = Math.Max(0, Math.Min(32, size - 18));
                var fontFace = DibDecoder.DecodeString(buf.AsSpan(pointer + 18, faceLength), 0).Split('\0')[0];
                AddStyle(new TextStyle
                {
                    Size = GetInt16(pointer),
                    Rotation = GetInt16(pointer + 4),
                    Weight = GetInt16(pointer + 8),
                    Italic = buf[pointer + 10] != 0,
                    Underline = buf[pointer + 11] != 0,
                    Strikethrough = buf[pointer + 12] != 0,
                    FontFamily = !string.IsNullOrEmpty(fontFace) ? fontFace : StringTable.GetString327()
                }, null);
                break;
            case 0x00F7: // CreatePalette
            case 0x01F9: // CreatePatternBrush
            case 0x06FF: // CreateRegion
                // Placeholders keep object indices aligned, since SelectObject and DeleteObject
                // refer to objects by index.
                AddStyle(new EmptyStyle(), null);
                break;
            case 0x012D: // SelectObject
                ApplyStyle(GetUint16(pointer));
                break;
            case 0x01F0: // DeleteObject
                StyleMap.Remove(GetUint16(pointer));
                break;
            case 0x020B: // SetWindowOrg
                State.WindowOrigin = new SKPoint(GetInt16(pointer + 2), GetInt16(pointer));
                break;
            case 0x020C: // SetWindowExt
                State.WindowExtent = new SKSize(GetInt16(pointer + 2), GetInt16(pointer));
                break;
            case 0x020F: // OffsetWindowOrg
                State.WindowOrigin = new SKPoint(State.WindowOrigin.X + GetInt16(pointer + 2), State.WindowOrigin.Y + GetInt16(pointer));
                break;
            case 0x0410: // ScaleWindowExt
                // Numerators sit at +6 and +2, denominators at +4 and 0; a zero denominator skips
                // the record. Example: width 1000 with 3/2 becomes 1500.
                if (GetInt16(pointer) == 0 || GetInt16(pointer + 4) == 0) break;
                State.WindowExtent = new SKSize(
                    State.WindowExtent.Width * GetInt16(pointer + 6) / GetInt16(pointer + 4),
                    State.WindowExtent.Height * GetInt16(pointer + 2) / GetInt16(pointer));
                break;
            case 0x0416: // IntersectClipRect
                ClipToRect(ReadRect(pointer));
                break;
            case 0x0214: // MoveTo
                State.CurrentPosition = new SKPoint(GetInt16(pointer + 2), GetInt16(pointer));
                break;
            case 0x0213: // LineTo
                // Draws from the current position and then moves it to the line end, so
                // consecutive LineTo records chain.
                var lineEnd = new SKPoint(GetInt16(pointer + 2), GetInt16(pointer));
                using (var linePath = CreatePolygonPath([State.CurrentPosition, lineEnd], false))
                {
                    PaintPath(linePath, false, true);
                    State.CurrentPosition = lineEnd;
                }
                break;
            case 0x0324: // Polygon
            case 0x0325: // Polyline
                // A point count precedes the points; only Polygon closes and fills the path,
                // Polyline is stroked only.
                int polygonCount = GetInt16(pointer);
                using (var polyPath = CreatePolygonPath(ReadPoints(pointer + 2, polygonCount), type == 0x0324))
                {
                    PaintPath(polyPath, type == 0x0324, true);
                }
                break;
            case 0x0538: // PolyPolygon
                // Layout is a polygon count, then one point count per polygon, then all points
                // back to back. Example: counts 3 and 4 put data at pointer+6 and the second
                // polygon at pointer+18.
                int polyLineCount = GetUint16(pointer);
                int polyHeaderPoint = pointer + 2;
                int polyDataPoint = polyHeaderPoint + polyLineCount * 2;
                using (SKPathBuilder pathBuilder = new SKPathBuilder())
                {
                    for (int i = 0; i < polyLineCount; i++)
                    {
                        var points = GetUint16(polyHeaderPoint + i * 2);
                        var polylinePoints = ReadPoints(polyDataPoint, points);
                        if (points > 0)
                        {
                            pathBuilder.MoveTo(polylinePoints[0]);
                            for (int p = 1; p < points; p++) pathBuilder.LineTo(polylinePoints[p]);
                            pathBuilder.Close();
                        }
                        // The data offset advances even for an empty polygon so later polygons
                        // stay aligned.
                        polyDataPoint += points * 4;
                    }
                    // All polygons become subpaths of one path, filled once using the current fill
                    // type.
                    using var combinedPath = pathBuilder.Detach();
                    PaintPath(combinedPath, true, true);
                }
                break;
            case 0x041B: // Rectangle
                using (var rectPath = CreateRectPath(NormalizeRect(ReadRect(pointer))))
                {
                    PaintPath(rectPath, true, true);
                }
                break;
            case 0x0418: // Ellipse
                using (var ovalPath = CreateOvalPath(NormalizeRect(ReadRect(pointer))))
                {
                    PaintPath(ovalPath, true, true);
                }
                break;
            case 0x061C: // RoundRect
                // Corner ellipse width at +2 and height at 0 are halved into radii; the rectangle
                // follows at +4.
                using (var path = CreateRoundRectPath(
                               NormalizeRect(ReadRect(pointer + 4)),
                               GetInt16(pointer + 2) / 2f,
                               GetInt16(pointer) / 2f))
                {
                    PaintPath(path, true, true);
                }
                break;
            case 0x0817: // Arc
            case 0x081A: // Pie
            case 0x0830: // Chord
                // End point comes first, then start point, then bounds; kind 0 is Arc, 1 Chord, 2
                // Pie, and only Arc is left unfilled.
                var arcEnd = new SKPoint(GetInt16(pointer + 2), GetInt16(pointer));
                var arcStart = new SKPoint(GetInt16(pointer + 6), GetInt16(pointer + 4));
                var arcBounds = NormalizeRect(ReadRect(pointer + 8));
                int arcKind = type switch
                {
                    0x0830 => 1,
                    0x0817 => 0,
                    _ => 2
                };
                using (var arcPath = CreateArcPath(arcBounds, arcStart, arcEnd, arcKind))
                {
                    PaintPath(arcPath, arcKind != 0, true);
                }
                break;
            case 0x0521: // TextOut
                int textLength = GetInt16(pointer);
                var text = DibDecoder.DecodeString(buf.AsSpan(pointer + 2, textLength), charset);
                // The string is padded to an even byte count. Example: length 5 places y at
                // pointer+8 and x at pointer+10.
                int textEnd = pointer + 2 + ((textLength + 1) & ~1);
                DrawText(text, new SKPoint(GetInt16(textEnd + 2), GetInt16(textEnd)), null);
                break;
            case 0x0A32: // ExtTextOut
                int extY = GetInt16(pointer);
                int extX = GetInt16(pointer + 2);
                int extLength = GetInt16(pointer + 4);
                int extOptions = GetUint16(pointer + 6);
                // When option bit 0x2 or 0x4 is set, an 8-byte rectangle sits before the string.
                int extTextPoint = pointer + 8 + ((extOptions & 6) != 0 ? 8 : 0);
                // Empty text or a string overrunning the record skips the record.
                if (extLength <= 0 || extTextPoint + extLength > pointer + size) break;
                var extText = DibDecoder.DecodeString(buf.AsSpan(extTextPoint, extLength), charset);
                int dxPoint = extTextPoint + ((extLength + 1) & ~1);
                float[] dx = null;
                // Per-character advances are used only if they fit in the record and the decoded
                // string has one character per byte.
                if (dxPoint + extLength * 2 <= pointer + size)
                {
                    dx = new float[extLength];
                    for (int d = 0; d < extLength; d++) dx[d] = GetInt16(dxPoint + d * 2);
                }
                DrawText(extText, new SKPoint(extX, extY), extText.Length == extLength ? dx : null);
                break;
            case 0x0B41: // DibStretchBlt
            case 0x0F43: // StretchDib
                // StretchDib carries an extra word after the raster operation, so its fields start
                // 2 bytes later.
                int bltPoint = pointer + 4 + (type == 0x0F43 ? 2 : 0);
                float srcHeight = GetInt16(bltPoint);
                float srcWidth = GetInt16(bltPoint + 2);
                float srcY = GetInt16(bltPoint + 4);
                float srcX = GetInt16(bltPoint + 6);
                float destHeight = GetInt16(bltPoint + 8);
                float destWidth = GetInt16(bltPoint + 10);
                float destY = GetInt16(bltPoint + 12);
                float destX = GetInt16(bltPoint + 14);
                int dibPoint = bltPoint + 16;
                uint rasterOp = GetUint32(pointer);
                // With no bitmap data, the raster operation is applied to the destination
                // rectangle alone.
                if (dibPoint >= pointer + size)
                {
                    DrawRectByMode(new SKRect(destX, destY, destX + destWidth, destY + destHeight), rasterOp);
                    break;
                }
                using (var dib = DibDecoder.ParseDib(buf.AsSpan(dibPoint, pointer + size - dibPoint)))
                {
                    if (dib == null) break;
                    // DIB rows are stored bottom-up, so the source is measured from the bottom.
                    // Example: height 100, srcY 10, srcHeight 20 gives top 70, bottom 90.
                    var source = new SKRect(srcX, dib.Height - srcY - Math.Abs(srcHeight), srcX + Math.Abs(srcWidth), dib.Height - srcY);
                    // A source outside the bitmap falls back to the whole bitmap.
                    if (source.Top < 0 || source.Bottom > dib.Height)
                        source = new SKRect(0, 0, dib.Width, dib.Height);
                    DrawBitmap(dib, new SKRect(destX, destY, destX + destWidth, destY + destHeight), source, rasterOp);
                }
                break;
            case 0x0940: // DibBitBlt
                int bitBltPoint = pointer + 4;
                // The source origin words at +4 and +6 are skipped, and a null source rectangle is
                // passed to DrawBitmap.
                float bitBltHeight = GetInt16(bitBltPoint + 4);
                float bitBltWidth = GetInt16(bitBltPoint + 6);
                float bitBltY = GetInt16(bitBltPoint + 8);
                float bitBltX = GetInt16(bitBltPoint + 10);
                int bitBltDibPoint = bitBltPoint + 12;
                if (bitBltDibPoint >= pointer + size)
                {
                    DrawRectByMode(new SKRect(bitBltX, bitBltY, bitBltX + bitBltWidth, bitBltY + bitBltHeight), GetUint32(pointer));
                    break;
                }
                using (var bitBltDib = DibDecoder.ParseDib(buf.AsSpan(bitBltDibPoint, pointer + size - bitBltDibPoint)))
                {
                    if (bitBltDib != null)
                        DrawBitmap(bitBltDib, new SKRect(bitBltX, bitBltY, bitBltX + bitBltWidth, bitBltY + bitBltHeight), null, GetUint32(pointer));
                }
                break;
            case 0x061D: // PatBlt
                // Raster operation first, then height, width, y and x of the filled rectangle.
                float patHeight = GetInt16(pointer + 4);
                float patWidth = GetInt16(pointer + 6);
                float patY = GetInt16(pointer + 8);
                float patX = GetInt16(pointer + 10);
                DrawRectByMode(new SKRect(patX, patY, patX + patWidth, patY + patHeight), GetUint32(pointer));
                break;
        }
    }

    /// <summary>
    /// Swaps edges as needed so left is at most right and top at most bottom, since record
    /// rectangles may be given in either order.
    /// </summary>
    private static SKRect NormalizeRect(SKRect rect) => new SKRect(
            Math.Min(rect.Left, rect.Right),
            Math.Min(rect.Top, rect.Bottom),
            Math.Max(rect.Left, rect.Right),
            Math.Max(rect.Top, rect.Bottom)
        );
}
