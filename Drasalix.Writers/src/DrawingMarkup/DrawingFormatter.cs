using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using Localization;
using Drasalix.Core.Ir;

namespace DrawingMarkup;

/// <summary>
/// Shared OOXML fragment builders for the DOCX DrawingML drawings: the
/// <c>a:solidFill</c> for a <see cref="Color"/>, the <c>a:ln</c> for a
/// <see cref="Stroke"/>, the image <c>a:blipFill</c>, and the custom-geometry
/// <c>a:custGeom</c> for a vector path.
/// </summary>
internal static class DrawingFormatter
{
    public const string DrawingNamespace     = "http://schemas.openxmlformats.org/drawingml/2006/main";
    public const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    public const string PictureNamespace     = "http://schemas.openxmlformats.org/drawingml/2006/picture";

    /// <summary>A <c>a:prstGeom prst="rect"</c> preset-geometry fragment.</summary>
    public const string RectGeometryXml = "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>";

    /// <summary>
    /// Escapes the five XML-significant characters and drops what an XML
    /// 1.0 parser would reject as a well-formedness error: every control
    /// character other than \t, \n and \r, and U+FFFE / U+FFFF.
    /// </summary>
    public static string EscapeXmlText(string s)
    {
        var clean = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // Only chars below 0x20 and the two noncharacters are removed; each UTF-16 unit is
            // tested alone, so surrogate pairs pass through unchanged.
            if (ch < 0x20 && ch is not ('\t' or '\n' or '\r'))
                continue;
            if (ch is '\uFFFE' or '\uFFFF')
                continue;
            clean.Append(ch);
        }
        // Escaping runs after filtering, so only kept characters reach the escaper.
        return SecurityElement.Escape(clean.ToString())!;
    }

    /// <summary>The image-effect fragment for an image's recolour, black-and-white or greyscale hint, or empty when it has none.</summary>
    public static string ImageEffectsXml(ImageElement img)
    {
        // A recolour takes precedence over the black-and-white and greyscale flags, and
        // black-and-white is checked before greyscale.
        if (img.Recolor is not { } c)
        {
            if (img.BlackWhite)
                return StringTable.GetString429();
            if (img.Greyscale)
                return StringTable.GetString428();
            return "";
        }
        var hexFormat = StringTable.GetString431();
        return StringTable.GetString430() + c.R.ToString(hexFormat) + c.G.ToString(hexFormat) + c.B.ToString(hexFormat)
            + StringTable.GetString432();
    }

    /// <summary>The DrawingML <c>srcRect</c> for a crop — the crop fractions in the 1/1000 % that <c>a:srcRect</c> expects — or empty when there is nothing to crop.</summary>
    public static string CropRectangleXml(Crop? c)
    {
        // A null or empty crop yields an empty string so callers can concatenate the result
        // unconditionally.
        if (c is null || c.IsEmpty)
            return "";
        return StringTable.GetString433() + FormatFraction(c.Left) + StringTable.GetString434() + FormatFraction(c.Top)
            + StringTable.GetString435() + FormatFraction(c.Right) + StringTable.GetString436() + FormatFraction(c.Bottom)
            + StringTable.GetString56();
    }

    /// <summary>Formats an integer for OOXML with the invariant culture.</summary>
    public static string FormatInt64(long v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Formats an integer for OOXML with the invariant culture.</summary>
    public static string FormatInt32(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Converts degrees to a DrawingML 60000ths-of-a-degree angle, normalised to [0, 360).</summary>
    public static string FormatAngle(double deg)
    {
        // C# % keeps the dividend's sign, so -90 gives -90 here and is lifted to 270 on the next
        // line.
        var a = deg % 360.0;
        if (a < 0) a += 360.0;
        // The modulo after rounding folds a value that rounds up to a full turn back to 0; e.g.
        // 359.9999999° would round to 21600000 and becomes 0, keeping the result in [0, 21600000).
        return FormatInt64((long)Math.Round(a * 60000.0) % 21600000L);
    }

    /// <summary>The DrawingML <c>a:solidFill</c> fragment for a colour, with an optional alpha in [0, 1].</summary>
    public static string SolidColorXml(Color c, double alpha = 1.0)
    {
        // Alpha at or above 0.999 emits no alpha element, so near-opaque colours render fully
        // opaque; below it, alpha is clamped to [0, 1] and scaled to 1/1000 %, e.g. 0.5 becomes
        // 50000.
        var alphaTag = alpha < 0.999
            ? "<a:alpha val=\"" + FormatInt64((long)Math.Round(Math.Clamp(alpha, 0, 1) * 100000.0)) + "\"/>"
            : "";
        return $"<a:solidFill><a:srgbClr val=\"{c.ToHex()}\">{alphaTag}</a:srgbClr></a:solidFill>";
    }

    /// <summary>
    /// The DrawingML fill fragment for a paint (<see cref="Fill"/>) — the solid fill, the
    /// linear <c>a:gradFill</c>, or the image <c>a:blipFill</c> — or <c>a:noFill</c> when <paramref name="fill"/> is
    /// <see langword="null"/>. <paramref name="imageRel"/> resolves a fill's image resource
    /// id to the drawing part's relationship id; an unknown / missing image falls back to <c>a:noFill</c> rather than a broken reference.
    /// </summary>
    public static string FillXml(Fill? fill, Func<string, string?>? imageRel = null)
    {
        switch (fill)
        {
            case { Kind: FillKind.Solid } f:
                return StringTable.GetString244() + SolidColorXml(f.Color, f.Opacity) + StringTable.GetString245();
            case { Kind: FillKind.Gradient } f:
                var g = f;
                return "<a:gradFill rotWithShape=\"1\"><a:gsLst>"
                    + "<a:gs pos=\"0\">" + SolidColorXml(g.Color, g.Opacity) + "</a:gs>"
                    + "<a:gs pos=\"100000\">" + SolidColorXml(g.Color2 ?? g.Color, g.Opacity) + "</a:gs>"
                    + "</a:gsLst><a:lin ang=\"" + FormatAngle(90 - g.GradientAngle) + "\" scaled=\"0\"/></a:gradFill>";
            // The image case matches only when the fill has a resource id and the resolver returns
            // a relationship id; a null resolver or an unresolved id falls through to noFill.
            case { Kind: FillKind.Image } f when f.ImageResourceId is { } id
                && imageRel?.Invoke(id) is { } rel:
                return "<a:blipFill dpi=\"0\" rotWithShape=\"1\"><a:blip r:embed=\"" + rel + "\"/>"
                    + (fill.ImageTile ? "<a:tile algn=\"tl\"/>" : "<a:stretch><a:fillRect/></a:stretch>")
                    + "</a:blipFill>";
            default:
                return "<a:noFill/>";
        }
    }

    /// <summary>The DrawingML outline fragment for a <see cref="Stroke"/>: its colour, dash style and optional arrowheads — or <c>a:ln w="0"</c> (no outline) when the stroke is <see langword="null"/>.</summary>
    public static string StrokeXml(Stroke? s)
    {
        if (s is null)
            return "<a:ln w=\"0\"><a:noFill/></a:ln>";
        // Negative stroke widths are written as 0.
        return "<a:ln w=\"" + FormatInt64(Math.Max(0L, s.Width)) + StringTable.GetString301()
            + SolidColorXml(s.Color, s.Opacity) + StringTable.GetString245()
            + Dash(s.EffectiveDash) + Arrow("headEnd", s.StartArrow) + Arrow("tailEnd", s.EndArrow) + "</a:ln>";
    }

    private static string Dash(DashStyle d) => d switch
    {
        DashStyle.Dashed     => "<a:prstDash val=\"dash\"/>",
        DashStyle.Dotted     => "<a:prstDash val=\"sysDot\"/>",
        DashStyle.DashDot    => "<a:prstDash val=\"dashDot\"/>",
        DashStyle.Dash2      => "<a:custDash><a:ds d=\"400000\" sp=\"240000\"/><a:ds d=\"400000\" sp=\"240000\"/><a:ds d=\"400000\" sp=\"240000\"/></a:custDash>",
        DashStyle.Dot4       => "<a:custDash><a:ds d=\"100000\" sp=\"180000\"/><a:ds d=\"100000\" sp=\"180000\"/><a:ds d=\"100000\" sp=\"180000\"/><a:ds d=\"100000\" sp=\"180000\"/></a:custDash>",
        DashStyle.LongDashDot=> "<a:prstDash val=\"lgDashDot\"/>",
        DashStyle.LongDashDot2=> "<a:prstDash val=\"lgDashDotDot\"/>",
        _                    => ""
    };

    private static string Arrow(string end, ArrowHead e) => e switch
    {
        ArrowHead.Open     => "<a:" + end + " type=\"triangle\" w=\"med\" len=\"med\"/>",
        ArrowHead.Triangle => "<a:" + end + " type=\"stealth\" w=\"med\" len=\"med\"/>",
        ArrowHead.Diamond  => "<a:" + end + " type=\"diamond\" w=\"med\" len=\"med\"/>",
        ArrowHead.Oval     => "<a:" + end + " type=\"oval\" w=\"med\" len=\"med\"/>",
        _                  => ""
    };

    /// <summary>The DrawingML drop-shadow fragment for a <see cref="Shadow"/>, or empty when <paramref name="sh"/> is <see langword="null"/> (the common no-shadow case).</summary>
    public static string ShadowXml(Shadow? sh)
    {
        if (sh is null) return "";
        // The offsets are widened to double before squaring, so large EMU offsets do not overflow
        // long; e.g. offsets 3 and 4 give a distance of 5, truncated to whole EMUs.
        var dist = Math.Sqrt((double)sh.OffsetX * sh.OffsetX + (double)sh.OffsetY * sh.OffsetY);
        // Atan2 yields (-180, 180]; FormatAngle folds negatives into [0, 360), so an offset of (0,
        // -1) gives -90°, written as 270°.
        var dir = Math.Atan2(sh.OffsetY, sh.OffsetX) * 180.0 / Math.PI;
        return StringTable.GetString468() + FormatInt64((long)dist) + StringTable.GetString469()
            + FormatAngle(dir) + StringTable.GetString470() + SolidColorXml(sh.Color, sh.Opacity) + StringTable.GetString471();
    }

    /// <summary>The transform fragment for a shape: offset, extent (at least 1 EMU each way), an optional rotation and an optional flip, under the given namespace prefix.</summary>
    public static string TransformXml(long x, long y, long width, long height, double rotation, string prefix = "a", bool flipH = false)
    {
        // Width and height are floored at 1 EMU; rotations within 0.01° of zero are omitted, as is
        // the flip when false.
        return StringTable.GetString472() + prefix + StringTable.GetString473()
            + (Math.Abs(rotation) > 0.01 ? StringTable.GetString474() + FormatAngle(rotation) + StringTable.GetString45() : "")
            + (flipH ? StringTable.GetString475() : "")
            + StringTable.GetString476() + FormatInt64(x) + StringTable.GetString230() + FormatInt64(y)
            + StringTable.GetString231() + FormatInt64(Math.Max(1L, width)) + StringTable.GetString55() + FormatInt64(Math.Max(1L, height))
            + StringTable.GetString477() + prefix + StringTable.GetString478();
    }

    /// <summary>The DrawingML <c>a:custGeom</c> fragment for a vector path. Arcs are removed by the converter first; coordinates are made local to <paramref name="bound"/> and clamped to its size. A path without any close command is marked as unfilled.</summary>
    public static string PathGeometryXml(IReadOnlyList<PathCommand> commands, RectEmu bound)
    {
        bool IsClosePath(PathCommand c) => c.Op == PathOp.ClosePath;
        var cmds = ArcConverter.WithoutArcs(commands);
        // Width and height are floored at 1 so a degenerate bound still gives a valid path size
        // and the clamping range is never empty.
        var w = Math.Max(1L, bound.Width);
        var h = Math.Max(1L, bound.Height);
        var sb = new StringBuilder();
        sb.Append(StringTable.GetString479());
        // Scanned before any point is written because the unfilled marker sits in the path's
        // opening tag, ahead of the commands.
        var anyClose = cmds.Any(IsClosePath);
        sb.Append(StringTable.GetString480() + FormatInt64(w) + StringTable.GetString481() + FormatInt64(h) + StringTable.GetString45()
            + (anyClose ? "" : StringTable.GetString482()) + StringTable.GetString303());
        bool started = false;
        foreach (var c in cmds)
        {
            switch (c.Op)
            {
                case PathOp.MoveTo:
                    sb.Append(StringTable.GetString483() + Pt(c.X, c.Y, bound, w, h) + StringTable.GetString484());
                    started = true;
                    break;
                case PathOp.LineTo:
                    // A LineTo with no preceding MoveTo is written as a MoveTo, so the path never
                    // starts with a line from an undefined point.
                    if (!started) { sb.Append(StringTable.GetString483() + Pt(c.X, c.Y, bound, w, h) + StringTable.GetString484()); started = true; }
                    else sb.Append(StringTable.GetString485() + Pt(c.X, c.Y, bound, w, h) + StringTable.GetString486());
                    break;
                // Curve commands do not set the started flag, so a LineTo following a leading
                // curve is still turned into a MoveTo.
                case PathOp.CurveTo:
                    sb.Append(StringTable.GetString487() + Pt(c.X1, c.Y1, bound, w, h) + Pt(c.X2, c.Y2, bound, w, h) + Pt(c.X, c.Y, bound, w, h) + StringTable.GetString488());
                    break;
                case PathOp.QuadTo:
                    sb.Append(StringTable.GetString489() + Pt(c.X1, c.Y1, bound, w, h) + Pt(c.X, c.Y, bound, w, h) + StringTable.GetString490());
                    break;
                case PathOp.ClosePath:
                    sb.Append("<a:close/>");
                    break;
            }
        }
        sb.Append("</a:path></a:pathLst></a:custGeom>");
        return sb.ToString();
    }

    /// <summary>Maps a keyword to its canonical lower-case form; unknown ones map to the default keyword. Case-insensitive.</summary>
    public static string NormalizeKeyword(string s)
    {
        // Matching is case-insensitive via the invariant lower-casing; two input spellings share
        // each of the first and third canonical forms.
        var k = s.ToLowerInvariant();
        if (k == StringTable.GetString493() || k == StringTable.GetString494())
            return StringTable.GetString493();
        if (k == StringTable.GetString495())
            return StringTable.GetString495();
        if (k == StringTable.GetString496() || k == StringTable.GetString497())
            return StringTable.GetString496();
        if (k == StringTable.GetString317())
            return StringTable.GetString317();
        // Anything unrecognised, including an empty string, maps to the default keyword.
        return StringTable.GetString316();
    }

    /// <summary>Formats a fraction as an integer in 1/100000 units.</summary>
    internal static string FormatFraction(double d) => FormatInt64((long)Math.Round(d * 100000.0));

    /// <summary>Formats EMU coordinates as a custom-geometry point, clamped to the bound's local range.</summary>
    private static string Pt(long x, long y, RectEmu b, long w, long h)
    {
        // Points are made relative to the bound's origin and clamped into [0, w] and [0, h]; e.g.
        // with bound X 1000 and width 500, x 900 becomes 0 and x 1700 becomes 500.
        var lx = Math.Clamp(x - b.X, 0L, w);
        var ly = Math.Clamp(y - b.Y, 0L, h);
        return StringTable.GetString498() + FormatInt64(lx) + StringTable.GetString230() + FormatInt64(ly) + StringTable.GetString56();
    }
}
