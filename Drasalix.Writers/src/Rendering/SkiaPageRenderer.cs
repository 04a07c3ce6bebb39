using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using SkiaSharp;

namespace Drasalix.Writers.Rendering;

/// <summary>Draws an IR Page with SkiaSharp. No WYSIWYG backing — direct drawing.</summary>
public sealed class SkiaPageRenderer
{
    private readonly Dictionary<string, SKImage?> _images = new();

    private const float CellDefaultPaddingPt = 3.6f;

    public SkiaPageRenderer(PubDocument doc, bool flowStories = true)
    {
        _doc = doc;
        if (flowStories) StoryFlow.Apply(doc);
    }

    /// <summary>If set, replaces a text frame's own paragraphs when rendering. Returns the paragraphs to lay out.</summary>
    public Func<TextFrameElement, IReadOnlyList<Paragraph>>? TextOverride { get; set; }

    /// <summary>If set and it returns true for a frame, that frame's page-number and notice markers are left
    /// unsubstituted.</summary>
    public Func<TextFrameElement, bool>? KeepPageNumberField { get; set; }

    /// <summary>If set and it returns true, the element is not drawn.</summary>
    public Func<Element, bool>? Skip { get; set; }

    /// <summary>The same layout the renderer's <see cref="DrawFrame"/> uses, but separated from drawing so
    /// the layout is testable. Returns the padding-inset text origin (left/top, pt) and the layout itself.
    /// Drawing <c>layout.Items</c> at the returned origin reproduces <c>DrawFrame</c>.</summary>
    public static (float X, float Top, LayoutResult Layout) LayoutFrame(
        TextFrameElement t, IReadOnlyList<Paragraph> paragraphs)
    {
        var b = t.Bounds;
        float colX = Pt(b.X + t.Padding.Left);
        float top = Pt(b.Y + t.Padding.Top);
        float w = Pt(b.Width - t.Padding.Left - t.Padding.Right);
        float h = Pt(b.Height - t.Padding.Top - t.Padding.Bottom);
        var layout = TextLayout.Layout(paragraphs, Math.Max(1f, w), Math.Max(1f, h),
            t.Columns, Pt(t.ColumnGap), t.VerticalAlign, TextLayout.ObstaclesFor(t));
        return (colX, top, layout);
    }

    public void Render(SKCanvas canvas, Page page)
    {
        canvas.Clear(SKColors.White);
        RenderContent(canvas, page);
    }

    /// <summary>Draws the page's content — its master-page elements then its own elements — WITHOUT
    /// clearing first, so callers that provide their own backdrop can share the exact rendering path.</summary>
    public void RenderContent(SKCanvas canvas, Page page)
    {
        _pageNumber = _doc.Pages.IndexOf(page) + 1;
        // master-page backdrop first, then the page's own elements
        string? mid = page.MasterPageId;
        if (mid is not null)
        {
            var master = _doc.MasterPages.FirstOrDefault(m => m.Id == mid);
            if (master is not null)
                foreach (var e in master.Elements) Draw(canvas, e);
        }
        foreach (var e in page.Elements) Draw(canvas, e);
    }

    /// <summary>Draws a scratch page's elements over the top of the actual page (no backdrop clearing).</summary>
    public void RenderScratch(SKCanvas canvas, Page? scratch)
    {
        if (scratch is null) return;
        foreach (var e in scratch.Elements) Draw(canvas, e);
    }

    /// <summary>Draws a single element regardless of Skip/Hidden.</summary>
    public void DrawElement(SKCanvas canvas, Element e) => Draw(canvas, e, force: true);

    // ---- elements --------------------------------------------------------

    private void Draw(SKCanvas g, Element e, bool force = false)
    {
        if (!force && (e.Hidden || (Skip?.Invoke(e) ?? false))) return;
        g.Save();
        var b = e.Bounds;
        if (Math.Abs(e.Rotation) > 0.01)
            g.RotateDegrees((float)e.Rotation, Pt(b.X) + Pt(b.Width) / 2f, Pt(b.Y) + Pt(b.Height) / 2f);

        switch (e)
        {
            case ShapeElement sh: DrawShape(g, sh); break;
            case ImageElement im: DrawImage(g, im); break;
            case TextFrameElement tf: DrawFrame(g, tf); break;
            case TableElement tb: DrawTable(g, tb); break;
            case GroupElement gr: foreach (var c in gr.Children) Draw(g, c); break;
        }
        g.Restore();
    }

    public static SKPath ToSkPath(IReadOnlyList<PathCommand> cmds)
    {
        // Path coordinates arrive in EMU and are converted to points, the same unit the canvas
        // uses for every other element.
        using var path = new SKPathBuilder();
        foreach (var c in cmds)
        {
            switch (c.Op)
            {
                case PathOp.MoveTo: path.MoveTo(Pt(c.X), Pt(c.Y)); break;
                case PathOp.LineTo: path.LineTo(Pt(c.X), Pt(c.Y)); break;
                case PathOp.CurveTo: path.CubicTo(Pt(c.X1), Pt(c.Y1), Pt(c.X2), Pt(c.Y2), Pt(c.X), Pt(c.Y)); break;
                case PathOp.QuadTo: path.QuadTo(Pt(c.X1), Pt(c.Y1), Pt(c.X), Pt(c.Y)); break;
                case PathOp.ArcTo: path.ArcTo(Pt(c.Rx), Pt(c.Ry), (float)c.XAxisRotation,
                    c.LargeArc ? SKPathArcSize.Large : SKPathArcSize.Small,
                    c.Sweep ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise,
                    Pt(c.X), Pt(c.Y)); break;
                case PathOp.Close: path.Close(); break;
            }
        }
        return path.Detach();
    }

    private void DrawShape(SKCanvas g, ShapeElement s)
    {
        using var path = ToSkPath(s.Path);

        // shadow under the shape: an offset copy underneath the fill/stroke (flat — no blur) in the shadow's
        // colour and opacity. Skipped for paths with no fill or stroke (a shadow of nothing).
        if (s.Shadow is { } sh && (s.Fill is not null || s.Stroke is not null))
        {
            g.Save();
            g.Translate(Pt(sh.OffsetX), Pt(sh.OffsetY));
            using var sp = new SKPaint { Color = ToSkColor(sh.Color, sh.Opacity), IsAntialias = true, Style = SKPaintStyle.Fill };
            g.DrawPath(path, sp);
            g.Restore();
        }

        if (s.Fill is { } fill) DrawFill(g, path, fill);
        if (s.Stroke is { } stroke)
        {
            DrawStroke(g, path, stroke);
            if (stroke.StartArrow != ArrowHead.None || stroke.EndArrow != ArrowHead.None)
                DrawArrows(g, s.Path, stroke);
        }
    }

    private static void DrawArrows(SKCanvas g, List<PathCommand> cmds, Stroke stroke)
    {
        // Same hairline floor as DrawStroke, so arrowheads scale with the stroke width that is
        // actually drawn.
        float sw = Math.Max(Math.Max(0.1f, MinStrokePt), Pt(stroke.Width));
        // For example, a 1pt line gives the 6pt floor (3.5pt is smaller), while a 4pt line gives
        // 14pt heads.
        float aw = Math.Max(sw * 3.5f, 6f);   // arrow head size, scaling with the line width, with a floor so it stays visible at small scales
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = ToSkColor(stroke.Color, stroke.Opacity) };
        using var run = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = ToSkColor(stroke.Color, stroke.Opacity), StrokeWidth = sw, StrokeJoin = SKStrokeJoin.Miter, StrokeCap = SKStrokeCap.Round };
        int from = 0;
        // The loop runs one step past the end (i == cmds.Count) so the final subpath is flushed;
        // every other subpath ends where the next MoveTo begins.
        for (int i = 0; i <= cmds.Count; i++)
        {
            // A subpath is cut only at a MoveTo after its own start, so the MoveTo at index "from"
            // stays with the subpath it opens.
            if (i != cmds.Count && !(cmds[i].Op == PathOp.MoveTo && i > from)) continue;
            var sub = cmds.GetRange(from, i - from);
            from = i;
            // Closed subpaths get no arrowheads because they have no free ends. A lone MoveTo
            // (fewer than 2 commands) has no direction to point along.
            if (sub.Count < 2 || sub.Any(c => c.Op == PathOp.Close)) continue;
            // heading out of the start point: the first segment's first control point for curves, else its end point.
            var p0 = new SKPoint(Pt(sub[0].X), Pt(sub[0].Y));
            var p1 = sub[1].Op is PathOp.CurveTo or PathOp.QuadTo ? new SKPoint(Pt(sub[1].X1), Pt(sub[1].Y1)) : new SKPoint(Pt(sub[1].X), Pt(sub[1].Y));
            // If the first control point sits on the start anchor, the tangent would be
            // zero-length, so the segment's end point gives the direction instead.
            if (p1 == p0) p1 = new SKPoint(Pt(sub[1].X), Pt(sub[1].Y));   // degenerate: zero-length handle
            var last = sub[^1];
            var end = new SKPoint(Pt(last.X), Pt(last.Y));
            // heading INTO the end point = the END point minus the handle coming in to it: the
            // closing segment's second control point when it's a curve, its first control point
            // when it's a quadratic (which has no second), and otherwise the second-to-last anchor.
            var inCtrl = last.Op == PathOp.CurveTo ? new SKPoint(Pt(last.X2), Pt(last.Y2))
                       : last.Op == PathOp.QuadTo ? new SKPoint(Pt(last.X1), Pt(last.Y1))
                       : new SKPoint(Pt(sub[^2].X), Pt(sub[^2].Y));
            if (inCtrl == end) inCtrl = new SKPoint(Pt(sub[^2].X), Pt(sub[^2].Y));  // degenerate: zero-length handle
            // The start arrow points from the first segment's direction back to p0, and the end
            // arrow points from inCtrl to the end. Both call SolidArrow with the tip first.
            if (stroke.StartArrow != ArrowHead.None) SolidArrow(p0, p1, stroke.StartArrow, g, fill, run, aw);
            if (stroke.EndArrow != ArrowHead.None) SolidArrow(end, inCtrl, stroke.EndArrow, g, fill, run, aw);
        }
    }

    /// <summary>
    /// Two or more explicit stops are used as given, sorted by position. Otherwise a two-colour
    /// ramp is built from Color and Color2, with Color2 falling back to Color.
    /// </summary>
    private static (SKColor[] Colors, float[] Positions) GradientStops(Fill fill)
    {
        if (fill.Stops is { Count: >= 2 } stops)
        {
            var ordered = stops.OrderBy(s => s.Position).ToList();
            return (ordered.Select(s => ToSkColor(s.Color, fill.Opacity)).ToArray(),
                    ordered.Select(s => (float)Math.Clamp(s.Position, 0, 1)).ToArray());
        }
        var c1 = ToSkColor(fill.Color, fill.Opacity);
        var c2 = ToSkColor(fill.Color2 ?? fill.Color, fill.Opacity);
        // Only the size of the focus matters, so a negative GradientFocus behaves like its
        // positive value.
        float focus = (float)Math.Clamp(Math.Abs(fill.GradientFocus), 0, 1);
        const float e = 0.001f;
        // Within 0.001 of either end, the three-stop form would have two stops at nearly the same
        // position, so a plain two-stop ramp is used instead.
        if (focus <= e) return ([c1, c2], [0f, 1f]);
        if (focus >= 1 - e) return ([c2, c1], [0f, 1f]);
        // For a focus strictly between the ends, c1 peaks at that position and c2 sits at both
        // ends. For example, focus 0.5 gives c2 → c1 → c2 across the span.
        return ([c2, c1, c2], [0f, focus, 1f]);
    }

    private static float Distance(SKPoint a, float x, float y) =>
        (float)Math.Sqrt((a.X - x) * (a.X - x) + (a.Y - y) * (a.Y - y));

    private void DrawFill(SKCanvas g, SKPath path, Fill fill)
    {
        using var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        switch (fill.Kind)
        {
            case FillKind.Solid:
                p.Color = ToSkColor(fill.Color, fill.Opacity);
                break;
            case FillKind.LinearGradient:
            {
                // a gradient along GradientAngle through the shape's centre, spanning its extent in that direction.
                var b = path.Bounds;
                // The angle is in degrees. With theta = 0, delta is (0, half), so angle 0 runs the
                // gradient from top to bottom.
                double theta = fill.GradientAngle * Math.PI / 180;
                var center = new SKPoint(b.MidX, b.MidY);
                // Half the shape's extent along the gradient direction. For a 100×50pt box at 0°
                // this is 25pt; at 90° it is 50pt.
                float half = (float)(Math.Abs(b.Width * Math.Sin(theta)) + Math.Abs(b.Height * Math.Cos(theta))) / 2f;
                var delta = new SKPoint((float)(Math.Sin(theta) * half), (float)(Math.Cos(theta) * half));
                var (colors, positions) = GradientStops(fill);
                p.Shader = SKShader.CreateLinearGradient(center - delta, center + delta, colors, positions, SKShaderTileMode.Clamp);
                break;
            }
            case FillKind.RadialGradient:
                // With a focus point the gradient is centred there, reaches the farthest corner of the shape
                // and runs its stops in reverse; otherwise it is centred on the shape with half its diagonal
                // as the radius.
                if (fill.FocusX is { } fx && fill.FocusY is { } fy)
                {
                    var moved = path.Bounds;
                    var (bodyColors, bodyPositions) = GradientStops(fill);
                    // FocusX and FocusY are fractions of the path bounds. For example, (0.5, 0.5)
                    // on a 100×50pt box puts the centre at 50, 25 from its top-left corner.
                    var ctr = new SKPoint(moved.Left + (float)fx * moved.Width, moved.Top + (float)fy * moved.Height);
                    // The radius is the distance to the farthest bounds corner, so the last stop
                    // reaches every point of the shape.
                    float reach = Math.Max(Math.Max(Distance(ctr, moved.Left, moved.Top), Distance(ctr, moved.Right, moved.Top)),
                                           Math.Max(Distance(ctr, moved.Left, moved.Bottom), Distance(ctr, moved.Right, moved.Bottom)));
                    var colors = Enumerable.Reverse(bodyColors).ToArray();
                    // Mirroring each position (1 - q) and then reversing keeps the array
                    // ascending. For example, [0, 0.3, 1] becomes [0, 0.7, 1], matching the
                    // reversed colours.
                    var positions = bodyPositions.Select(q => 1 - q).Reverse().ToArray();
                    // Math.Max(1f, …) keeps the radius positive for a degenerate or zero-size
                    // shape.
                    p.Shader = SKShader.CreateRadialGradient(ctr, Math.Max(1f, reach), colors, positions, SKShaderTileMode.Clamp);
                }
                else
                {
                    var b2 = path.Bounds;
                    var (colors, positions) = GradientStops(fill);
                    // Half the bounds diagonal reaches the corners from the centre. A 30×40pt box
                    // gives a 25pt radius.
                    float c = (float)Math.Sqrt(b2.Width * b2.Width + b2.Height * b2.Height) / 2f;
                    p.Shader = SKShader.CreateRadialGradient(new SKPoint(b2.MidX, b2.MidY), Math.Max(1f, c), colors, positions, SKShaderTileMode.Clamp);
                }
                break;
            case FillKind.Image:
                if (fill.ImageTile && fill.ImageResourceId is { } tid && DecodeImage(tid) is { } ti)
                    p.Shader = ti.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Repeat, new SKSamplingOptions(SKFilterMode.Nearest), SKMatrix.CreateScale(0.75f, 0.75f));
                else if (fill.ImageResourceId is { } rid)
                {
                    // An untiled image fill with an undecodable resource draws nothing; there is
                    // no grey placeholder here.
                    if (DecodeImage(rid) is not { } img) return;
                    g.Save();
                    // The image is stretched to the path's bounding box and clipped to the path,
                    // so non-rectangular shapes still show only their own area.
                    g.ClipPath(path, antialias: true);
                    g.DrawImage(img, path.Bounds, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                    g.Restore();
                    return;
                }
                else return;
                break;
            default:
                return;
        }
        g.DrawPath(path, p);
    }

    private static void DrawStroke(SKCanvas g, SKPath path, Stroke stroke)
    {
        using var p = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = ToSkColor(stroke.Color, stroke.Opacity),
            // a hairline floor keeps a 0-width stroke visible (it'd otherwise vanish — and its caps with it).
            StrokeWidth = Math.Max(Math.Max(0.1f, MinStrokePt), Pt(stroke.Width)),
            StrokeJoin = SKStrokeJoin.Miter,
        };
        // Dash lengths are multiples of the drawn width, so patterns keep their proportions as
        // lines get thicker.
        float w = p.StrokeWidth;
        float[]? dash = stroke.EffectiveDash switch
        {
            DashStyle.Dashed => [w * 4f, w * 3f],
            DashStyle.Round => [w, w],
            DashStyle.Dotted => [0.01f, w * 2f],
            DashStyle.DashDot => [w * 4f, w * 3f, w, w * 3f],
            DashStyle.DashDoubleDot => [w * 8f, w * 3f],
            DashStyle.DashDoubleDotBoldDot => [w * 8f, w * 3f, w, w * 3f],
            DashStyle.DashTripleDot => [w * 8f, w * 3f, w, w * 3f, w, w * 3f],
            _ => null,
        };
        if (stroke.EffectiveDash == DashStyle.Dotted) p.StrokeCap = SKStrokeCap.Round; // a zero dash needs round caps to show as dots
        if (dash is not null) p.PathEffect = SKPathEffect.CreateDash(dash, 0);
        g.DrawPath(path, p);
    }

    /// <summary>Decodes (and caches) an image resource by id. Returns null if the resource is missing or
    /// its bytes can't be decoded (then the caller falls back to a grey placeholder).</summary>
    private SKImage? DecodeImage(string resourceId)
    {
        // Failed or missing images are cached as null too, so a bad resource is looked up and
        // decoded only once per renderer.
        if (_images.TryGetValue(resourceId, out var cached)) return cached;
        SKImage? img = null;
        if (_doc.Resources.TryGetValue(resourceId, out var res))
        {
            try
            {
                img = SKImage.FromEncodedData(res.Bytes);
            }
            catch (Exception) { img = null; }
        }
        _images[resourceId] = img;
        return img;
    }

    private void DrawImage(SKCanvas g, ImageElement im)
    {
        var r = SKRect.Create(Pt(im.Bounds.X), Pt(im.Bounds.Y), Pt(im.Bounds.Width), Pt(im.Bounds.Height));
        // The shadow is drawn before Save and the clip, so the clip path never trims it. It is
        // always the full image rectangle.
        if (im.Shadow is { } sh)
        {
            using var sp = new SKPaint { Color = ToSkColor(sh.Color, sh.Opacity), IsAntialias = true };
            g.DrawRect(SKRect.Create(r.Left + Pt(sh.OffsetX), r.Top + Pt(sh.OffsetY), r.Width, r.Height), sp);
        }
        g.Save();
        SKPath? clip = null;
        if (im.Clip is { Count: > 0 })
        {
            clip = ToSkPath(im.Clip);
            // The clip is applied before the flip below, so the clip path itself is not mirrored.
            g.ClipPath(clip, antialias: true);  // clip to the element's clip path
        }
        var img = DecodeImage(im.ResourceId);
        if (im.FlipHorizontal) g.Scale(-1f, 1f, r.MidX, r.MidY);   // mirror around the image centre before drawing
        // Recolor takes precedence over BlackWhite, which takes precedence over Greyscale; only
        // one filter is applied.
        using var paint = im.Recolor is { } tint ? new SKPaint { ColorFilter = SKColorFilter.CreateColorMatrix(TintMatrix(tint)) }
                        : im.BlackWhite ? new SKPaint { ColorFilter = SKColorFilter.CreateCompose(SKColorFilter.CreateTable(Levels, MidLevel, MidLevel, MidLevel), SKColorFilter.CreateColorMatrix(Luma)) }
                        : im.Greyscale ? new SKPaint { ColorFilter = SKColorFilter.CreateColorMatrix(Luma) } : null;
        if (img is not null)
        {
            if (im.Crop is { IsEmpty: false } crop)   // crop given as fractions of the image, clamped to the image
            {
                float iw = img.Width, ih = img.Height;
                // Crop fractions can be negative, which puts src outside the image. For example,
                // Left = -0.1 on a 100px image gives src.Left = -10.
                var src = new SKRect((float)(crop.Left * iw), (float)(crop.Top * ih),
                                     (float)(iw - crop.Right * iw), (float)(ih - crop.Bottom * ih));
                // A source under one pixel in either direction draws nothing, which also rules out
                // dividing by a zero width.
                if (src.Width > 1 && src.Height > 1)
                {
                    var clipped = SKRect.Intersect(src, new SKRect(0, 0, iw, ih));
                    float sx = r.Width / src.Width, sy = r.Height / src.Height;
                    // The destination is trimmed by the part of src that lies outside the image,
                    // scaled to frame units. In the -10px example with sx = 2, dst starts 20pt in,
                    // leaving that strip empty.
                    var dst = new SKRect(r.Left + (clipped.Left - src.Left) * sx, r.Top + (clipped.Top - src.Top) * sy,
                                         r.Right - (src.Right - clipped.Right) * sx, r.Bottom - (src.Bottom - clipped.Bottom) * sy);
                    if (!clipped.IsEmpty)
                        g.DrawImage(img, clipped, dst, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
                }
            }
            else g.DrawImage(img, r, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
        }
        else
        {
            using var ph = new SKPaint { Color = new SKColor(0xDD, 0xDD, 0xDD) };
            g.DrawRect(r, ph);
        }
        g.Restore();

        if (im.Stroke is { } stroke)
        {
            // The stroke follows the clip path when there is one, so the outline matches the
            // visible shape.
            if (clip is null)   // no clip path → stroke the image rect
                using (var sp = new SKPathBuilder())
                {
                    sp.AddRect(r);
                    clip = sp.Detach();
                }
            // This method owns clip, so it is disposed on both branches.
            using (clip) DrawStroke(g, clip, stroke);
        }
        else
            clip?.Dispose();
    }

    private static readonly byte[] Levels = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();                                       // identity (alpha)
    private static readonly byte[] MidLevel = Enumerable.Range(0, 256).Select(i => (byte)(i < 128 ? 0 : 255)).ToArray();                  // B&W luminance threshold
    /// <summary>
    /// The standard 0.299/0.587/0.114 luma weights are copied into R, G and B; the fourth row keeps
    /// alpha.
    /// </summary>
    private static readonly float[] Luma = [0.299f, 0.587f, 0.114f, 0, 0, 0.299f, 0.587f, 0.114f, 0, 0, 0.299f, 0.587f, 0.114f, 0, 0, 0, 0, 0, 1, 0]; // luma -> R,G,B (alpha kept)

    /// <summary>4x5 color-matrix tint: each output channel is the source luminance lifted towards 1 by
    /// that channel of the tint colour; alpha is kept.</summary>
    private static float[] TintMatrix(Color tint) =>
        [.. BuildSaturationRow(tint.R / 255f),   // R
         .. BuildSaturationRow(tint.G / 255f),   // G
         .. BuildSaturationRow(tint.B / 255f),   // B
         0, 0, 0, 1, 0];                         // A

    /// <summary>One color-matrix row: the luminance scaled by (1 - amount), plus amount.</summary>
    internal static float[] BuildSaturationRow(float amount) =>
        [(1 - amount) * 0.299f, (1 - amount) * 0.587f, (1 - amount) * 0.114f, 0, amount];

    /// <summary>Solid arrowhead at <paramref name="tip"/> pointing away from the opposite end
    /// <paramref name="back"/> (the path's neighbouring control/anchor) — a Bézier's end-tangent
    /// points the way the path is travelling, and the gap to <paramref name="back"/> doesn't matter
    /// for the angle.</summary>
    private static void SolidArrow(SKPoint tip, SKPoint back, ArrowHead head, SKCanvas g, SKPaint fill, SKPaint run, float aw)
    {
        float dx = tip.X - back.X, dy = tip.Y - back.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        if (len < 0.001f) return;
        float ux = dx / len, uy = dy / len, nx = -uy, ny = ux;
        // P(a, h) is a point a units back from the tip along the path direction and h units to the
        // side.
        SKPoint P(float a, float h) => new SKPoint(tip.X - ux * a + nx * h, tip.Y - uy * a + ny * h);
        using var path = new SKPathBuilder();
        switch (head)
        {
            case ArrowHead.Triangle:
                path.MoveTo(tip); path.LineTo(P(aw, aw / 2)); path.LineTo(P(aw, -aw / 2)); path.Close();
                using (var t = path.Detach()) g.DrawPath(t, fill); break;
            case ArrowHead.Concave:
                // The notch at 0.7·aw gives the concave back edge.
                path.MoveTo(tip); path.LineTo(P(aw, aw / 2)); path.LineTo(P(aw * 0.7f, 0)); path.LineTo(P(aw, -aw / 2)); path.Close();
                using (var c = path.Detach()) g.DrawPath(c, fill); break;
            case ArrowHead.Square:
                // diamond
                path.MoveTo(P(-aw / 2, 0)); path.LineTo(P(0, aw / 2)); path.LineTo(P(aw / 2, 0)); path.LineTo(P(0, -aw / 2)); path.Close();
                using (var sq = path.Detach()) g.DrawPath(sq, fill); break;
            case ArrowHead.Circle:
                // OpenChevron uses the stroke paint ("run") and every other head uses the fill
                // paint.
                g.DrawCircle(tip, aw / 2.4f, fill); break;
            case ArrowHead.OpenChevron:
                path.MoveTo(P(aw, aw / 2)); path.LineTo(tip); path.LineTo(P(aw, -aw / 2));
                using (var ch = path.Detach()) g.DrawPath(ch, run); break;
        }
    }

    private void DrawFrame(SKCanvas g, TextFrameElement t)
    {
        // the frame's own fill over its bounds
        var fb = t.Bounds;
        if (t.Fill is { } ff)
            using (var fp = new SKPathBuilder())
            {
                fp.AddRect(SKRect.Create(Pt(fb.X), Pt(fb.Y), Pt(fb.Width), Pt(fb.Height)));
                using (var fpath = fp.Detach()) DrawFill(g, fpath, ff);
            }

        // Stretched frames skip TextOverride and marker substitution; they always draw the frame's
        // own paragraphs.
        if (t.StretchText) { DrawFrameStretched(g, t); return; }   // stretched fit, no layout

        var paragraphs = TextOverride?.Invoke(t) ?? t.Paragraphs;
        // _pageNumber is 0 when the page is not in the document, and then no substitution happens.
        if (_pageNumber > 0 && KeepPageNumberField?.Invoke(t) != true)
            paragraphs = PageNumbers.Substitute(paragraphs, _pageNumber);
        if (t.NoticeFor is not null && KeepPageNumberField?.Invoke(t) != true)
            paragraphs = PageNumbers.SubstituteNotice(paragraphs, _doc, t.NoticeFor);
        var (colX, top, layout) = LayoutFrame(t, paragraphs);
        DrawPlaced(g, layout.Items, colX, top);
    }

    /// <summary>Stretched text: each paragraph with visible text gets an equal-height row of the frame;
    /// its outline, traced at 100pt, is scaled to fill the frame width and the row height, filled, then
    /// (optionally) stroked.</summary>
    private static void DrawFrameStretched(SKCanvas g, TextFrameElement h)
    {
        // Whitespace-only paragraphs get no row, so the remaining rows share the full height.
        var paragraphs = h.Paragraphs.Where(p => p.Runs.Any(r => r.Text.Trim().Length > 0)).ToList();
        if (paragraphs.Count == 0) return;
        var b = h.Bounds;
        float x = Pt(b.X + h.Padding.Left), y = Pt(b.Y + h.Padding.Top);
        float width = Pt(b.Width - h.Padding.Left - h.Padding.Right), height = Pt(b.Height - h.Padding.Top - h.Padding.Bottom);
        if (width <= 0 || height <= 0) return;
        float rowH = height / paragraphs.Count;
        for (int r = 0; r < paragraphs.Count; r++)
        {
            // Each row takes its colour and font from its first run with visible text.
            var run = paragraphs[r].Runs.First(q => q.Text.Trim().Length > 0);
            string text = string.Concat(paragraphs[r].Runs.Select(q => q.Text)).Trim();
            // Outline-trace each font-coverage segment at 100pt and advance the pen, so the stretched row
            // carries the same glyph fallback ordinary text uses.
            var style100 = run.Style with { FontSizePt = 100 };
            using var traced = new SKPathBuilder();
            float pen = 0;
            foreach (var (seg, family) in FontMap.SplitByCoverage(text, style100))
            {
                using var f = FontMap.FontFor(style100, family);
                using var seg100 = f.GetTextPath(seg, new SKPoint(pen, 0));
                traced.AddPath(seg100);
                pen += f.MeasureText(seg);
            }
            using var unit = traced.Detach();
            var bb = unit.TightBounds;
            if (bb.Width <= 0 || bb.Height <= 0) continue;
            g.Save();
            g.Translate(x, y + r * rowH);
            // The scale is non-uniform: the traced outline is stretched on each axis independently
            // to fill its cell exactly.
            g.Scale(width / bb.Width, rowH / bb.Height);   // fill the frame width and the row
            g.Translate(-bb.Left, -bb.Top);
            using var fillPaint = new SKPaint { Color = ToSkColor(run.Style.Color), IsAntialias = true, Style = SKPaintStyle.Fill };
            g.DrawPath(unit, fillPaint);
            if (h.TextOutline is { } outline)   // outline stroked on top of the fill
            {
                float sx = width / bb.Width, sy = rowH / bb.Height;
                using var strokePaint = new SKPaint
                {
                    Color = ToSkColor(outline.Color, outline.Opacity),
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = Math.Max(0.25f, Pt(outline.Width)) / MathF.Max(0.01f, MathF.Min(sx, sy)),
                    StrokeJoin = SKStrokeJoin.Miter,
                };
                g.DrawPath(unit, strokePaint);
            }
            g.Restore();
        }
    }

    /// <summary>Run font size (pt) below which text is drawn as solid bars instead of glyphs; text at or
    /// above it draws normally. 0 disables.</summary>
    [ThreadStatic]
    public static float GreekBelowPt;
    /// <summary>Bar thickness (pt) for greeked text; below 0.1pt the bar is 0.1pt thick.</summary>
    [ThreadStatic]
    public static float GreekBarPt;
    /// <summary>Minimum stroke width (pt) for strokes, cell borders and table lines.</summary>
    [ThreadStatic]
    public static float MinStrokePt;

    /// <summary>Rasterises precomputed placed items — glyph runs positioned relative to the given origin —
    /// onto a canvas.</summary>
    public static void DrawPlaced(SKCanvas canvas, IEnumerable<PlacedText> items, float originX, float originY)
    {
        // Greeked items are drawn as bars here and removed from the list; only the items left over
        // are drawn as text below.
        if (GreekBelowPt > 0) items = CoalesceGreeked(canvas, items.ToList(), originX, originY);
        foreach (var pt in items)
        {
            using var font = FontMap.FontFor(pt.Style, pt.FallbackFamily);
            using var fill = new SKPaint { Color = ToSkColor(pt.Style.Color), IsAntialias = true };
            float ox = originX + pt.X, baseline = originY + pt.Baseline;
            if (pt.Hyperlink is { Length: > 0 } link)
            {
                // A URI annotation over the run's box; invisible in the rendered content.
                font.GetFontMetrics(out var lm);
                canvas.DrawUrlAnnotation(SKRect.Create(ox, baseline + lm.Ascent, pt.Width, lm.Descent - lm.Ascent), link);
            }
            if (pt.Style.Highlight is { } hl)
            {
                font.GetFontMetrics(out var hm);
                using var hp = new SKPaint { Color = ToSkColor(hl) };
                canvas.DrawRect(SKRect.Create(ox, baseline + hm.Ascent, pt.Width, hm.Descent - hm.Ascent), hp);
            }
            // SmallCaps is drawn as upper case at the run's own size.
            string drawText = pt.Style.SmallCaps ? pt.Text.ToUpperInvariant() : pt.Text;
            var shadow = pt.Style.DropShadow;
            if (shadow is not null && !string.IsNullOrWhiteSpace(drawText))
            {
                // The shadow alpha comes only from Opacity; the colour's own alpha is replaced.
                using var shadowPaint = new SKPaint { Color = ToSkColor(shadow.Color).WithAlpha((byte)Math.Clamp(shadow.Opacity * 255, 0, 255)), IsAntialias = true };
                // Blurs of 0.5pt or less are drawn sharp. The radius is halved to get the sigma,
                // so 4pt becomes sigma 2.
                if (shadow.BlurPt > 0.5) shadowPaint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)shadow.BlurPt / 2);   // sigma = radius/2
                DrawRun((float)shadow.OffsetX, (float)shadow.OffsetY, shadowPaint);
            }
            DrawRun(0, 0, fill);
            var textOutline = pt.Style.Outline;
            if (textOutline is not null && !string.IsNullOrWhiteSpace(drawText))
            {
                using var outlinePaint = new SKPaint
                {
                    Color = ToSkColor(textOutline.Color).WithAlpha((byte)Math.Clamp(textOutline.Opacity * 255, 0, 255)),
                    IsAntialias = true, IsStroke = true, StrokeWidth = (float)textOutline.WidthPt, StrokeJoin = SKStrokeJoin.Round,
                };
                DrawRun(0, 0, outlinePaint);
            }
            if (pt.Style.Underline || pt.Style.Strikethrough)
            {
                // The line thickness is size/18 with a 0.5pt floor. For example, 12pt text gives
                // 0.67pt. Underline sits 0.12·size below the baseline and strikethrough sits
                // 0.30·size above it.
                using var line = new SKPaint { Color = ToSkColor(pt.Style.Color), StrokeWidth = Math.Max(0.5f, (float)pt.Style.FontSizePt / 18f), IsAntialias = true };
                if (pt.Style.Underline) canvas.DrawLine(ox, baseline + (float)pt.Style.FontSizePt * 0.12f, ox + pt.Width, baseline + (float)pt.Style.FontSizePt * 0.12f, line);
                if (pt.Style.Strikethrough) canvas.DrawLine(ox, baseline - (float)pt.Style.FontSizePt * 0.30f, ox + pt.Width, baseline - (float)pt.Style.FontSizePt * 0.30f, line);
            }

            void DrawRun(float dx, float dy, SKPaint paint)
            {
                if (pt.Style.Tracking == 0)
                {
                    canvas.DrawText(drawText, ox + dx, baseline + dy, SKTextAlign.Left, font, paint);
                    return;
                }
                // Per-grapheme placement, advancing by the measured width plus the tracking for each
                // character of the grapheme (StringInfo treats each combining sequence as one unit).
                float extraPerGrapheme = (float)(pt.Style.Tracking * pt.Style.FontSizePt);
                float cursor = ox + dx;
                var e = System.Globalization.StringInfo.GetTextElementEnumerator(drawText);
                while (e.MoveNext())
                {
                    string cluster = e.GetTextElement();
                    canvas.DrawText(cluster, cursor, baseline + dy, SKTextAlign.Left, font, paint);
                    // cluster.Length counts UTF-16 units, so a grapheme made of several chars gets
                    // several tracking steps.
                    cursor += font.MeasureText(cluster) + extraPerGrapheme * cluster.Length;
                }
            }
        }
    }

    /// <summary>Draws text below <see cref="GreekBelowPt"/> as bars, merging neighbouring items on the same
    /// baseline into one bar, and returns the items that still draw as text.</summary>
    private static List<PlacedText> CoalesceGreeked(SKCanvas g, List<PlacedText> items, float originX, float originY)
    {
        var outItems = new List<PlacedText>();
        PlacedText? run = null;
        float runStart = 0, runEnd = 0, barH = Math.Max(GreekBarPt, 0.1f);
        void Flush()
        {
            if (run is null) return;
            // The bar is centred about 0.3·size above the baseline, which is roughly x-height.
            float size = (float)run.Style.FontSizePt, by = originY + run.Baseline - size * 0.3f - barH / 2f;
            // greeked text draws as an unbroken bar in a half-lightened ink.
            var c = run.Style.Color; using var paint = new SKPaint { Color = new SKColor((byte)((c.R + 255) / 2), (byte)((c.G + 255) / 2), (byte)((c.B + 255) / 2)), IsAntialias = true };
            g.DrawRect(SKRect.Create(originX + runStart, by, runEnd - runStart, barH), paint);
            run = null;
        }
        foreach (var it in items)
        {
            if (it.Style.FontSizePt >= GreekBelowPt) { outItems.Add(it); continue; }   // real (large) text — drawn normally
            if (string.IsNullOrWhiteSpace(it.Text)) continue;
            float size = (float)it.Style.FontSizePt;
            // Items merge only on a baseline within 0.5pt, starting at or after the run's start,
            // with a gap of under 1.5·size. Anything else starts a new bar.
            if (run is not null && Math.Abs(it.Baseline - run.Baseline) < 0.5f && it.X >= runStart && it.X - runEnd < size * 1.5f)
                runEnd = Math.Max(runEnd, it.X + it.Width);
            else { Flush(); run = it; runStart = it.X; runEnd = it.X + it.Width; }
        }
        Flush();   // the run in progress when the loop ends still needs its bar drawn
        return outItems;
    }

    // ---- tables ----------------------------------------------------------

    public static (SKRect Cell, float OriginX, float OriginY, LayoutResult Layout)? CellLayout(TableElement t, int row, int col)
    {

        if (row < 0 || row >= t.Rows.Count || col < 0 || col >= t.Rows[row].Cells.Count) return null;
        float tx = Pt(t.Bounds.X), ty = Pt(t.Bounds.Y);
        var colW = t.ColumnWidths.Select(Pt).ToList();
        // With no column widths, the widest row sets the column count and the table width is split
        // evenly among the columns.
        if (colW.Count == 0 && t.Rows.Count > 0) { int c = t.Rows.Max(r => r.Cells.Count); colW = Enumerable.Repeat(Pt(t.Bounds.Width) / Math.Max(1, c), c).ToList(); }
        if (col >= colW.Count) return null;
        float rowDefault = t.Rows.Count > 0 ? Pt(t.Bounds.Height) / t.Rows.Count : 0;
        var rowH = t.Rows.Select(r => r.Height > 0 ? Pt(r.Height) : rowDefault).ToList();
        var cell = t.Rows[row].Cells[col];
        float cx = tx + colW.Take(col).Sum(), cy = ty + rowH.Take(row).Sum();
        float cw = colW.Skip(col).Take(Math.Max(1, cell.ColumnSpan)).Sum(), ch = rowH.Skip(row).Take(Math.Max(1, cell.RowSpan)).Sum();
        // unset padding (0) falls back to the 3.6pt default — see the matching note in DrawTable.
        float pl = cell.Padding.Left > 0 ? Pt(cell.Padding.Left) : CellDefaultPaddingPt, pr = cell.Padding.Right > 0 ? Pt(cell.Padding.Right) : CellDefaultPaddingPt, pt0 = cell.Padding.Top > 0 ? Pt(cell.Padding.Top) : CellDefaultPaddingPt;
        // The layout height is at least 1000pt, so text is laid out beyond the cell's bottom
        // rather than cut at it. DrawTable must pass the same arguments for the results to match.
        var layout = TextLayout.Layout(cell.Paragraphs, Math.Max(1f, cw - pl - pr), Math.Max(ch, 1000f), 1, 0f, VerticalAlign.Top, null);   // topからの座標
        return (SKRect.Create(cx, cy, cw, ch), cx + pl, cy + pt0, layout);
    }

    private void DrawTable(SKCanvas g, TableElement t)
    {
        float tx = Pt(t.Bounds.X), ty = Pt(t.Bounds.Y);
        var colW = t.ColumnWidths.Select(Pt).ToList();
        if (colW.Count == 0 && t.Rows.Count > 0)
        {
            int c = t.Rows.Max(r => r.Cells.Count);
            colW = Enumerable.Repeat(Pt(t.Bounds.Width) / Math.Max(1, c), c).ToList();
        }
        // Rows without an explicit height (Height<=0) split the table height evenly.
        float rowDefault = t.Rows.Count > 0 ? Pt(t.Bounds.Height) / t.Rows.Count : 0;
        var rowH = t.Rows.Select(r => r.Height > 0 ? Pt(r.Height) : rowDefault).ToList();
        float y = ty;
        for (int ri = 0; ri < t.Rows.Count; ri++)
        {
            var row = t.Rows[ri];
            float rh = rowH[ri];
            float x = tx;
            for (int ci = 0; ci < row.Cells.Count && ci < colW.Count; ci++)
            {
                var cell = row.Cells[ci];
                float cw = colW.Skip(ci).Take(Math.Max(1, cell.ColumnSpan)).Sum();
                // the heights of all rows the cell spans (including its own row)
                float ch = rowH.Skip(ri).Take(Math.Max(1, cell.RowSpan)).Sum();
                var rect = SKRect.Create(x, y, cw, ch);

                // Covered cells draw nothing but still advance x by one column, so the cells after
                // them stay aligned.
                if (!cell.Covered)
                {
                    if (cell.Fill is { } f)
                    {
                        using var fillPaint = new SKPaint { Color = ToSkColor(f.Color, f.Opacity) };
                        g.DrawRect(rect, fillPaint);
                    }

                    // unset padding (0) falls back to the 3.6pt default cell padding.
                    float pl = cell.Padding.Left > 0 ? Pt(cell.Padding.Left) : CellDefaultPaddingPt, pr = cell.Padding.Right > 0 ? Pt(cell.Padding.Right) : CellDefaultPaddingPt, pt0 = cell.Padding.Top > 0 ? Pt(cell.Padding.Top) : CellDefaultPaddingPt;
                    // This must stay identical to CellLayout so hit-testing and drawing agree.
                    var layout = TextLayout.Layout(cell.Paragraphs, Math.Max(1f, cw - pl - pr), Math.Max(ch, 1000f), 1, 0f, VerticalAlign.Top, null);
                    DrawPlaced(g, layout.Items, x + pl, y + pt0);

                    // cell border rectangle
                    if (cell.Border is { } cb)
                    {
                        using var borderPaint = new SKPaint
                        {
                            Color = ToSkColor(cb.Color, cb.Opacity),
                            Style = SKPaintStyle.Stroke,
                            // a hairline floor keeps a 0-width border visible.
                            StrokeWidth = Math.Max(Math.Max(0.25f, MinStrokePt), Pt(cb.Width)),
                            IsAntialias = true,
                        };
                        g.DrawRect(rect, borderPaint);
                    }
                }

                // x advances by one column even for spanning cells; the cells they cover follow in
                // the same row.
                x += colW[ci];
            }
            y += rh;
        }

        // table lines drawn after the cells
        if (t.Lines.Count > 0)
        {
            // cx and ry hold grid boundaries, count + 1 each, so a line's Col and Row are boundary
            // indices and not cell indices.
            var cx = new float[colW.Count + 1]; cx[0] = tx;
            for (int i = 0; i < colW.Count; i++) cx[i + 1] = cx[i] + colW[i];
            var ry = new float[rowH.Count + 1]; ry[0] = ty;
            for (int j = 0; j < rowH.Count; j++) ry[j + 1] = ry[j] + rowH[j];
            foreach (var ln in t.Lines)
            {
                if (ln.Col0 >= cx.Length || ln.Col1 >= cx.Length || ln.Row0 >= ry.Length || ln.Row1 >= ry.Length) continue;
                using var lp = new SKPaint
                {
                    Color = ToSkColor(ln.Stroke.Color, ln.Stroke.Opacity),
                    Style = SKPaintStyle.Stroke,
                    StrokeCap = SKStrokeCap.Square,
                    StrokeWidth = Math.Max(Math.Max(0.25f, MinStrokePt), Pt(ln.Stroke.Width)),
                    IsAntialias = true,
                };
                g.DrawLine(cx[ln.Col0], ry[ln.Row0], cx[ln.Col1], ry[ln.Row1], lp);
            }
        }
    }

    /// <summary>
    /// There are 12700 EMU per point, so 914400 EMU equals 72pt.
    /// </summary>
    public static float Pt(long emu) => (float)Units.EmuToPt(emu);

    /// <summary>
    /// The colour's own alpha is multiplied by opacity and clamped to 0–255. For example, A = 255
    /// at 0.5 gives 127.
    /// </summary>
    private static SKColor ToSkColor(Color c, double opacity = 1) =>
        new SKColor(c.R, c.G, c.B, (byte)Math.Clamp(c.A * opacity, 0, 255));

    private readonly PubDocument _doc;
    private int _pageNumber;
}
