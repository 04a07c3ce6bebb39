/*
 * Rasterises an EMF byte stream onto a Skia bitmap. Decode works out a frame rectangle from the
 * header, creates a scaled bitmap, canvas and base matrix, then walks the records by their size
 * fields and passes each one to PlayRecord. PlayRecord updates the inherited drawing State,
 * registers styles in the style map by handle, or draws geometry, bitmaps and text through the
 * base class helpers. Path bracket records share pathBuilder and currentPath: BEGINPATH opens a
 * builder that geometry records append to instead of painting, ENDPATH detaches it into
 * currentPath, and FILLPATH or STROKEPATH paint it once. The last font creation record sets
 * charSet, which is then used to decode single-byte text.
 */
using System.Text;

using SkiaSharp;

using DrawingMarkup;
using Localization;

namespace Styles;

/// <summary>
/// EMF (Enhanced Metafile) renderer. Plays back the record stream onto a Skia canvas;
/// records that are not handled are ignored.
/// </summary>
internal sealed class MetafileRenderer : CanvasRenderer
{
    /// <summary>
    /// Whole EMF file. Decode indexes it from the file start, and the offset fields inside a record
    /// are relative to that record's start.
    /// </summary>
    private byte[] data;
    /// <summary>
    /// Non-null only between BEGINPATH and ENDPATH. While it is set, EmitPath and the line records
    /// append geometry here instead of painting.
    /// </summary>
    private SKPathBuilder pathBuilder;
    /// <summary>
    /// Result of the last ENDPATH, owned by this instance. It is disposed when replaced, after it
    /// is painted, or on SELECTCLIPPATH.
    /// </summary>
    private SKPath currentPath;
    /// <summary>
    /// Character set byte from the most recent EXTCREATEFONTINDIRECTW. It is used to decode
    /// EXTTEXTOUTA strings and starts at 0.
    /// </summary>
    private int charSet;

    public MetafileRenderer(byte[] f) => data = f;

    /// <summary>
    /// BitConverter reads in the host byte order. An offset too close to the end of data throws an
    /// ArgumentException subtype, which Decode catches per record.
    /// </summary>
    private int ReadInt32(int offset) => BitConverter.ToInt32(data, offset);
    private uint ReadUInt32(int offset) => BitConverter.ToUInt32(data, offset);
    private short ReadInt16(int offset) => BitConverter.ToInt16(data, offset);
    private float ReadSingle(int offset) => BitConverter.ToSingle(data, offset);

    /// <summary>Decodes an EMF byte array and rasterises its record stream into an SKBitmap at the given pixel width.</summary>
    public SKBitmap Decode(int targetWidth)
    {
        // Bounds in the header are inclusive, so adding 1 gives an exclusive edge. For example, a
        // left of 0 and a right of 99 give a width of 100.
        var frameRect = new SKRect(ReadInt32(8), ReadInt32(12), ReadInt32(16) + 1, ReadInt32(20) + 1);
        if (frameRect.Width <= 1 || frameRect.Height <= 1)
        {
            // Fallback when the first rectangle is empty: the second header rectangle is in
            // hundredths of a millimetre. It is converted using the device pixel size divided by
            // the device millimetre size, or 3.78 when that size is zero. For example, 2100
            // becomes 21 mm × 3.78 ≈ 79.4 px.
            var devRect = new SKRect(ReadInt32(24), ReadInt32(28), ReadInt32(32), ReadInt32(36));
            float hPix2mm = ReadInt32(80) > 0 ? (float)ReadInt32(72) / ReadInt32(80) : 3.78f;
            float vPix2mm = ReadInt32(84) > 0 ? (float)ReadInt32(76) / ReadInt32(84) : 3.78f;
            frameRect = new SKRect(
                devRect.Left  / 100f * hPix2mm, devRect.Top    / 100f * vPix2mm,
                devRect.Right / 100f * hPix2mm, devRect.Bottom / 100f * vPix2mm);
        }
        // Returns null when no usable frame can be derived, so callers must handle a null bitmap.
        if (frameRect.Width <= 0 || frameRect.Height <= 0) return null;

        var bmp = CanvasRenderer.CreateScaledBitmap(frameRect.Width, frameRect.Height, targetWidth, out var scale);
        Canvas = new(bmp);
        // The translation is applied before the scale, so the frame's top-left corner lands at
        // pixel (0,0). With left 50 and scale 2, x = 60 maps to (60 − 50) × 2 = 20.
        BaseMatrix = SKMatrix.CreateScale(scale, scale)
            .PreConcat(SKMatrix.CreateTranslation(-frameRect.Left, -frameRect.Top));

        int offset = 0;
        // Each record starts with a type and a byte size. The walk stops on a size below 8, which
        // could never advance the offset, on a record that overruns the data, or on type 14.
        while (offset + 8 <= data.Length)
        {
            uint recType = ReadUInt32(offset);
            int recSize = ReadInt32(offset + 4);
            if (recSize < 8 || offset + recSize > data.Length || recType == 14) break; // EOF
            // A malformed record only skips that record; exception types other than the two caught
            // here still abort the whole decode.
            try
            {
                PlayRecord(recType, offset, recSize);
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
            {
                // Diagnostics are written to stderr only when an environment variable matches a
                // value from the string table.
                if (Environment.GetEnvironmentVariable(StringTable.GetString525()) == StringTable.GetString526())
                    Console.Error.WriteLine($"{StringTable.GetString527()}{recType}{StringTable.GetString528()}{offset}{StringTable.GetString529()}{ex.Message}");
            }

            // Advances by the declared record size, regardless of how many bytes PlayRecord
            // actually read.
            offset += recSize;
        }

        // Only the canvas is disposed. The bitmap is handed to the caller.
        Canvas.Dispose();
        return bmp;
    }

    private SKPoint ReadPoint(int offset) => new(ReadInt32(offset), ReadInt32(offset + 4));
    private SKPoint ReadPoint16(int offset) => new(ReadInt16(offset), ReadInt16(offset + 2));
    private SKRect ReadRect(int offset) => new(ReadInt32(offset), ReadInt32(offset + 4), ReadInt32(offset + 8), ReadInt32(offset + 12));
    private SKPoint[] ReadPoints(int offset, int count, bool is16)
    {
        int stride = is16 ? 4 : 8;
        // Checks count against the bytes left after offset before allocating, so a huge or
        // negative count throws instead of allocating. With 100 bytes left and 32-bit points, at
        // most 12 points pass.
        if (count < 0 || count > (data.Length - offset) / stride)
            throw new ArgumentOutOfRangeException(nameof(count));
        var pts = new SKPoint[count];
        for (int i = 0; i < count; i++)
            pts[i] = is16 ? ReadPoint16(offset + i * 4) : ReadPoint(offset + i * 8);
        return pts;
    }

    /// <summary>Creates the style for a stock object ID, or null for unsupported IDs.</summary>
    private StyleBase CreateStockObject(uint id)
    {
        // The high bit that marks a stock object is masked off. ID 9, and any ID past 17, gives
        // null, which SELECTOBJECT ignores.
        return (id & 0x7FFFFFFF) switch
        {
            0  => new FillStyle { Color = SKColors.White },
            1  => new FillStyle { Color = new SKColor(0xC0, 0xC0, 0xC0) },
            2  => new FillStyle { Color = new SKColor(0x80, 0x80, 0x80) },
            3  => new FillStyle { Color = new SKColor(0x40, 0x40, 0x40) },
            4  => new FillStyle { Color = SKColors.Black },
            5  => new FillStyle { Mode = 1 },
            6  => new StrokeStyle { Color = SKColors.White },
            7  => new StrokeStyle { Color = SKColors.Black },
            8  => new StrokeStyle { DashPattern = 5 },
            >= 10 and <= 17 => new TextStyle
            {
                FontFamily = (id & 0xFF) is 11 or 16 ? StringTable.GetString336() : StringTable.GetString327()
            },
            _ => null
        };
    }

    /// <summary>Adds path to the open sub-path builder when inside a path bracket, otherwise strokes/fills directly.</summary>
    private void EmitPath(SKPath path, bool fill, bool stroke)
    {
        if (pathBuilder != null) pathBuilder.AddPath(path);
        else PaintPath(path, fill, stroke);
    }

    /// <summary>
    /// Offsets are record-relative, and every record's own fields begin at offset + 8, after the
    /// type and size. Types without a case leave all state unchanged.
    /// </summary>
    private void PlayRecord(uint type, int offset, int size)
    {
        switch (type)
        {
            // ---- Stateful records ----

            case 9:  State.PageSize = new SKSize(ReadInt32(offset + 8), ReadInt32(offset + 12));   return; // WINDOWEXTEX
            case 10: State.ViewOrigin = ReadPoint(offset + 8);                                   return; // WINDOWORGEX
            case 11: State.DeviceSize = new SKSize(ReadInt32(offset + 8), ReadInt32(offset + 12)); return; // VIEWPORTEXTEX
            case 12: State.ViewOffset = ReadPoint(offset + 8);                                   return; // VIEWPORTORGEX
            case 17: State.Orientation = ReadInt32(offset + 8);                                  return; // SETMAPMODE
            // Only the value 2 turns the background on; any other value turns it off.
            case 18: State.HasBackground = ReadInt32(offset + 8) == 2;                           return; // SETBKMODE
            // Only 2 selects winding; every other value gives even-odd.
            case 19: State.FillType = ReadInt32(offset + 8) == 2 ? SKPathFillType.Winding : SKPathFillType.EvenOdd; return; // POLYFILLMODE
            case 22: State.TextAlign = ReadInt32(offset + 8);                                    return; // SETTEXTALIGN
            case 24: State.TextColor = DibDecoder.ToColor(ReadUInt32(offset + 8));               return; // SETTEXTCOLOR
            case 25: State.BackgroundColor = DibDecoder.ToColor(ReadUInt32(offset + 8));         return; // SETBKCOLOR
            // Inside a path bracket, a move also starts a new sub-path at the anchor.
            case 27: State.Anchor = ReadPoint(offset + 8); pathBuilder?.MoveTo(State.Anchor);    return; // MOVETOEX
            case 33: PushState();                                                                return; // SAVEDC
            case 34: PopState(ReadInt32(offset + 8));                                            return; // RESTOREDC
            case 30: ClipToRect(ReadRect(offset + 8));                                           return; // INTERSECTCLIPRECT

            // Replaces the extra matrix outright with the 24-byte matrix.
            case 35: State.ExtraMatrix = ReadMatrix(offset + 8);                                 return; // SETWORLDTRANSFORM

            case 36: // MODIFYWORLDTRANSFORM
            {
                var mod = ReadMatrix(offset + 8);
                // The mode follows the 24 matrix bytes, at 8 + 24 = 32. Mode 1 resets to identity,
                // mode 3 forms mod × current, mode 4 replaces, and an unknown mode keeps the
                // current matrix.
                int mode = ReadInt32(offset + 32);
                State.ExtraMatrix = mode switch
                {
                    1 => SKMatrix.Identity,
                    2 => State.ExtraMatrix.PostConcat(SKMatrix.Identity).PreConcat(mod),
                    3 => mod.PreConcat(State.ExtraMatrix),
                    4 => mod,
                    _ => State.ExtraMatrix
                };
                return;
            }

            case 37: // SELECTOBJECT
            {
                uint objId = ReadUInt32(offset + 8);
                // With the high bit set this is a stock object. A null from CreateStockObject
                // matches no case and changes nothing.
                if ((objId & 0x80000000) != 0)
                {
                    switch (CreateStockObject(objId))
                    {
                        case StrokeStyle stroke: State.StrokeStyle = stroke; break;
                        case FillStyle fill:     State.FillStyle = fill;     break;
                        case TextStyle text:     State.TextStyle = text;     break;
                    }
                    return;
                }

                // Any other value is treated as a handle previously registered through AddStyle.
                ApplyStyle((int)objId);
                return;
            }

            case 40: StyleMap.Remove(ReadInt32(offset + 8)); return; // DELETEOBJECT

            // ---- Object creation ----

            case 38: AddStyle(new StrokeStyle { DashPattern = ReadInt32(offset + 12), StrokeWidth = ReadInt32(offset + 16), Color = DibDecoder.ToColor(ReadUInt32(offset + 24)) }, ReadInt32(offset + 8)); return; // CREATEPEN
            // After the handle, the bytes from +12 to +27 hold the offsets and sizes of an
            // optional pattern bitmap, which are not read. The pen style is at +28, the width at
            // +32, and the colour at +40, skipping the brush style at +36.
            case 95: AddStyle(new StrokeStyle { DashPattern = ReadInt32(offset + 28), StrokeWidth = ReadInt32(offset + 32), Color = DibDecoder.ToColor(ReadUInt32(offset + 40)) }, ReadInt32(offset + 8)); return; // EXTCREATEPEN
            case 39: AddStyle(new FillStyle { Mode = ReadInt32(offset + 12), Color = DibDecoder.ToColor(ReadUInt32(offset + 16)) }, ReadInt32(offset + 8)); return; // CREATEBRUSHINDIRECT
            case 94:
            {
                // The header and pixel spans are located by offsets and sizes relative to the
                // record start. The resulting brush is stored as a textured fill in mode 5.
                var img = DibDecoder.BuildBitmap(data.AsSpan(offset + ReadInt32(offset + 16), ReadInt32(offset + 20)), data.AsSpan(offset + ReadInt32(offset + 24), ReadInt32(offset + 28)));
                AddStyle(new FillStyle { Mode = 5, Color = SKColors.Gray, Texture = img }, ReadInt32(offset + 8));
                return; // CREATEDIBPATTERNBRUSHPT
            }
            case 82: // EXTCREATEFONTINDIRECTW
            {
                // The font structure begins at +12: height +0, escapement +8, weight +16, then
                // italic, underline and strike-out flags, charset at +23, and the face name at
                // +28. The face is limited to 64 bytes or to the bytes left in the record (size −
                // 40), and is cut at the first NUL.
                int fontBase = offset + 12;
                charSet = data[fontBase + 23];
                string face = Encoding.Unicode.GetString(data, fontBase + 28, Math.Min(64, size - 40)).Split('\0')[0];
                AddStyle(new TextStyle
                {
                    Size = ReadInt32(fontBase), Rotation = ReadInt32(fontBase + 8), Weight = ReadInt32(fontBase + 16),
                    Italic = data[fontBase + 20] != 0, Underline = data[fontBase + 21] != 0, Strikethrough = data[fontBase + 22] != 0,
                    FontFamily = face.Length > 0 ? face : StringTable.GetString327()
                }, ReadInt32(offset + 8));
                return;
            }
            case 49: case 93: // CREATEPALETTE / CREATEMONOBRUSH
                // Registers a placeholder under the record's handle so later selects and deletes
                // of that handle find an entry.
                AddEmptyStyle(offset);
                return;

            // ---- Fill/stroke path geometry ----

            case 59: pathBuilder = new(); pathBuilder.MoveTo(State.Anchor); return; // BEGINPATH

            case 60: // ENDPATH
                // Any earlier unpainted bracket result is released before the new one replaces it.
                currentPath?.Dispose();
                currentPath = pathBuilder?.Detach();
                pathBuilder = null;
                return;

            case 61: pathBuilder?.Close(); return; // CLOSEFIGURE

            case 62: case 63: case 64: // FILLPATH / STROKEANDFILLPATH / STROKEPATH
                // FILLPATH (62) fills only, STROKEPATH (64) strokes only, and 63 does both. The
                // path is consumed, so a second paint without a new ENDPATH does nothing.
                if (currentPath == null) return;
                PaintPath(currentPath, type != 64, type != 62);
                currentPath.Dispose();
                currentPath = null;
                return;

            // Drops the bracket result without applying any clip.
            case 67: currentPath?.Dispose(); currentPath = null; return; // SELECTCLIPPATH

            case 42: // ELLIPSE
                // NormalizeRect keeps shapes from records with inverted corners from having a
                // negative size.
                using (var fp = CanvasRenderer.CreateOvalPath(NormalizeRect(ReadRect(offset + 8)))) EmitPath(fp, true, true);
                return;
            case 43: // RECTANGLE
                using (var fp = CanvasRenderer.CreateRectPath(NormalizeRect(ReadRect(offset + 8)))) EmitPath(fp, true, true);
                return;
            case 44: // ROUNDRECT
                // The record gives the full corner ellipse size, which is halved into radii. For
                // example, 20 by 10 gives radii of 10 and 5.
                using (var fp = CanvasRenderer.CreateRoundRectPath(NormalizeRect(ReadRect(offset + 8)), ReadInt32(offset + 24) / 2f, ReadInt32(offset + 28) / 2f)) EmitPath(fp, true, true);
                return;
            case 45: case 46: case 47: // ARC / CHORD / PIE
            {
                // ARC maps to 0 (open, stroke only), CHORD to 1, and PIE to 2. Only the closed
                // kinds are filled.
                int arcType = type == 46 ? 1 : type == 45 ? 0 : 2;
                using var fp = CanvasRenderer.CreateArcPath(NormalizeRect(ReadRect(offset + 8)), ReadPoint(offset + 24), ReadPoint(offset + 32), arcType);
                EmitPath(fp, arcType != 0, true);
                return;
            }
            case 54: // LINETO
            {
                var to = ReadPoint(offset + 8);
                // Inside a bracket the segment is appended; otherwise it is painted from the
                // anchor. In both cases the anchor moves to the end point.
                if (pathBuilder != null) pathBuilder.LineTo(to);
                else
                {
                    var linePts = new[] { State.Anchor, to };
                    using var lp = CanvasRenderer.CreatePolygonPath(linePts, false);
                    PaintPath(lp, false, true);
                }
                State.Anchor = to;
                return;
            }
            case 3: case 4: case 86: case 87: // POLYGON / POLYLINE / POLYGON16 / POLYLINE16
            {
                // Types from 85 up are the 16-bit variants. The count follows a 16-byte bounds
                // rectangle, and the points start at +28.
                bool is16 = type >= 85, closed = type == 3 || type == 86;
                int count = ReadInt32(offset + 24);
                using var fp = CanvasRenderer.CreatePolygonPath(ReadPoints(offset + 28, count, is16), closed);
                EmitPath(fp, closed, true);
                return;
            }
            case 2: case 5: case 85: case 88: // POLYBEZIER / POLYBEZIERTO / POLYBEZIER16 / POLYBEZIERTO16
            {
                // The TO variants start from the anchor and take every point as curve data; the
                // others use p[0] as the start. For count 7 without TO: move to p0, then cubics
                // (p1,p2,p3) and (p4,p5,p6). Leftover points are dropped.
                bool is16 = type >= 85, includeStart = type == 5 || type == 88;
                int count = ReadInt32(offset + 24);
                var p = ReadPoints(offset + 28, count, is16);
                using var spb = new SKPathBuilder();
                int i = 0;
                if (includeStart) spb.MoveTo(State.Anchor);
                else if (count > 0) { spb.MoveTo(p[0]); i = 1; }
                while (i + 2 < count && i + 2 < p.Length)
                {
                    spb.CubicTo(p[i], p[i+1], p[i+2]);
                    i += 3;
                }

                if (count > 0) State.Anchor = p[p.Length-1];
                // Only the TO variants extend the open bracket sub-path. Plain POLYBEZIER inside a
                // bracket is added through EmitPath as a separate path.
                if (pathBuilder != null && includeStart)
                    for (int j = 0; j + 2 < p.Length; j += 3)
                        pathBuilder.CubicTo(p[j], p[j + 1], p[j + 2]);
                else
                {
                    using var sp = spb.Detach();
                    EmitPath(sp, false, true);
                }
                return;
            }
            case 6: case 89: // POLYLINETO / POLYLINETO16
            {
                bool is16 = type == 89;
                int count = ReadInt32(offset + 24);
                var p = ReadPoints(offset + 28, count, is16);
                if (pathBuilder != null)
                    foreach (var pt in p) pathBuilder.LineTo(pt);
                else
                {
                    var start = State.Anchor;
                    // Prepends the anchor so the first segment runs from the current position.
                    using var sp = CanvasRenderer.CreatePolygonPath([start, .. p], false);
                    PaintPath(sp, false, true);
                }
                if (count > 0) State.Anchor = p[^1];
                return;
            }
            case 7: case 8: case 90: case 91: // POLYPOLYLINE / POLYPOLYGON / POLYPOLYLINE16 / POLYPOLYGON16
            {
                bool is16 = type >= 90, closed = type == 8 || type == 91;
                // The polygon count is at +24 and the total point count at +28, which is not read.
                // Per-polygon counts start at +32, and the points follow them. With 2 polygons,
                // the counts are at +32 and +36 and the points begin at +40.
                int poly = ReadInt32(offset + 24);
                int pts = offset + 32 + poly * 4;
                using var sp = new SKPathBuilder();
                for (int i = 0; i < poly; i++)
                {
                    int pointCount = ReadInt32(offset + 32 + i * 4);
                    var p = ReadPoints(pts, pointCount, is16);
                    if (pointCount > 0)
                    {
                        sp.MoveTo(p[0]);
                        for (int j = 1; j < pointCount; j++) sp.LineTo(p[j]);
                        if (closed) sp.Close();
                    }
                    // Steps past this polygon's points whether or not any were drawn.
                    pts += pointCount * (is16 ? 4 : 8);
                }
                using var fp = sp.Detach();
                EmitPath(fp, closed, true);
                return;
            }

            // ---- Bitmap formats ----

            case 76: case 77: // BITBLT / STRETCHBLT
            {
                float dx = ReadInt32(offset + 24), dy = ReadInt32(offset + 28), dw = ReadInt32(offset + 32), dh = ReadInt32(offset + 36);
                uint rop = ReadUInt32(offset + 40);
                int bmiOffset = ReadInt32(offset + 84), bmiSize = ReadInt32(offset + 88), bitsOffset = ReadInt32(offset + 92), bitsSize = ReadInt32(offset + 96);
                // With no bitmap header, the raster operation alone is applied to the destination
                // rectangle.
                if (bmiSize == 0 || bmiOffset == 0)
                {
                    DrawRectByMode(new SKRect(dx, dy, dx + dw, dy + dh), rop);
                    return;
                }
                // The pixel span is clamped so it never extends past the end of the record.
                using var bmp = DibDecoder.BuildBitmap(data.AsSpan(offset + bmiOffset, bmiSize), data.AsSpan(offset + bitsOffset, Math.Min(bitsSize, size - bitsOffset)));
                if (bmp != null)
                    DrawBitmap(bmp, new SKRect(dx, dy, dx + dw, dy + dh), null, rop);
                return;
            }
            case 81: // STRETCHDIBITS
            {
                float dx = ReadInt32(offset + 24), dy = ReadInt32(offset + 28);
                float sx = ReadInt32(offset + 32), sy = ReadInt32(offset + 36), sw = ReadInt32(offset + 40), sh = ReadInt32(offset + 44);
                int bmiOffset = ReadInt32(offset + 48), bmiSize = ReadInt32(offset + 52), bitsOffset = ReadInt32(offset + 56), bitsSize = ReadInt32(offset + 60);
                float dw = ReadInt32(offset + 72), dh = ReadInt32(offset + 76);
                if (bmiSize == 0) return;
                using var bmp = DibDecoder.BuildBitmap(data.AsSpan(offset + bmiOffset, bmiSize), data.AsSpan(offset + bitsOffset, Math.Min(bitsSize, size - bitsOffset)));
                if (bmp == null) return;
                // Flip Y for bottom-up DIBs; fall back to the whole image when the source rect is out of range
                var src = new SKRect(sx, bmp.Height - sy - Math.Abs(sh), sx + Math.Abs(sw), bmp.Height - sy);
                if (src.Top < 0 || src.Bottom > bmp.Height + 0.5f || src.Width <= 0)
                    src = new SKRect(0, 0, bmp.Width, bmp.Height);
                // The raster operation for this record type sits at +68.
                DrawBitmap(bmp, new SKRect(dx, dy, dx + dw, dy + dh), src, ReadUInt32(offset + 68));
                return;
            }

            // ---- Text ----

            case 83: case 84: // EXTTEXTOUTA / EXTTEXTOUTW
            {
                // The text block begins at +36. The reference point comes first, then the
                // character count at +8, the string offset at +12 (relative to the record) and the
                // spacing offset at +36.
                int ctrlBase = offset + 36;
                var txtRef = ReadPoint(ctrlBase);
                int count = ReadInt32(ctrlBase + 8);
                int off = ReadInt32(ctrlBase + 12);
                int dxOff = ReadInt32(ctrlBase + 36);
                // Rejects text whose offset lies outside the record. The break leaves the switch
                // without drawing.
                if (count <= 0 || off <= 0 || offset + off >= offset + size) break;
                // Wide text takes 2 bytes per character, clamped to the record. Single-byte text
                // is decoded using the last font's charSet.
                string text = type == 84
                    ? Encoding.Unicode.GetString(data, offset + off, Math.Min(count * 2, size - off))
                    : DibDecoder.DecodeString(data.AsSpan(offset + off, Math.Min(count, size - off)), charSet);
                float[] advances = null;
                // The long arithmetic keeps a large count from overflowing the bounds check.
                if (dxOff > 0 && dxOff + (long)count * 4 <= size)
                {
                    advances = new float[count];
                    for (int i = 0; i < count; i++) advances[i] = ReadInt32(offset + dxOff + i * 4);
                }
                // When the low bit of the alignment is set, text is placed at the anchor instead
                // of the reference point. The anchor is not advanced afterwards.
                var pos = (State.TextAlign & 1) != 0 ? State.Anchor : txtRef;
                // Per-character advances are used only when their count equals the decoded string
                // length.
                DrawText(text, pos, advances != null && advances.Length == text.Length ? advances : null);
                break;
            }
        }
    }

    /// <summary>
    /// The handle to register is at +8, as in every object creation record.
    /// </summary>
    private void AddEmptyStyle(int offset) => AddStyle(new EmptyStyle(), ReadInt32(offset + 8));

    /// <summary>Reads a 24-byte (6×float32) EMF world transform matrix.</summary>
    private SKMatrix ReadMatrix(int offset) => new()
    {
        ScaleX = ReadSingle(offset), SkewY  = ReadSingle(offset + 4),  SkewX  = ReadSingle(offset + 8),
        ScaleY = ReadSingle(offset + 12), TransX = ReadSingle(offset + 16), TransY = ReadSingle(offset + 20),
        Persp2 = 1
    };

    /// <summary>Returns a copy of the rect with Top ≤ Bottom and Left ≤ Right.</summary>
    private static SKRect NormalizeRect(SKRect f) => new(
        Math.Min(f.Left, f.Right), Math.Min(f.Top, f.Bottom),
        Math.Max(f.Left, f.Right), Math.Max(f.Top, f.Bottom));
}
