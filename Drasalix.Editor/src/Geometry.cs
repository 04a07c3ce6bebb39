namespace Drasalix.Editor;

using Drasalix.Core.Ir;

/// <summary>Geometry helpers shared by editor commands and interactive tools.</summary>
public static class Geometry
{
    /// <summary>Move an element by an offset in EMU. Move is always free-form; alignment/snapping is a
    /// tool and command concern on top of this primitive.</summary>
    public static void Translate(Element e, long dx, long dy)
    {
        if (dx == 0 && dy == 0)
        {
            return;
        }
        Map(e, (x, y) => (x + dx, y + dy), 1.0, 1.0);
    }

    /// <summary>Resize to an exact box. Scales all geometry: frame size follows the bounding box, freeform
    /// paths map from the old to the new box, table columns/rows scale.</summary>
    public static void Resize(Element e, RectEmu to)
    {
        RectEmu from = e.Bounds;
        // A zero or negative extent would divide by zero, so such an element just takes the new
        // box and its contents are left as they are.
        if (from.Width <= 0 || from.Height <= 0)
        {
            e.Bounds = to;
            return;
        }
        double sx = (double)to.Width / from.Width;
        double sy = (double)to.Height / from.Height;
        // The mapping is affine from the old box to the new, so the old corner lands on to.X/to.Y.
        // For example, from 0..100 to 50..250 gives sx 2, and x 40 maps to 50 + 80 = 130.
        Map(e, (x, y) => (to.X + (long)Math.Round((x - from.X) * sx), to.Y + (long)Math.Round((y - from.Y) * sy)), sx, sy);
        e.Bounds = to;
    }

    /// <summary>
    /// f maps points and sx/sy scale lengths. Translate passes 1.0, so the table case skips it and
    /// the radii stay unchanged.
    /// </summary>
    private static void Map(Element e, Func<long, long, (long X, long Y)> f, double sx, double sy)
    {
        RectEmu b = e.Bounds;
        var (x0, y0) = f(b.X, b.Y);
        var (x1, y1) = f(b.Right, b.Bottom);
        // Min and Abs keep the width and height non-negative when a negative scale swaps the
        // corners.
        e.Bounds = new RectEmu(Math.Min(x0, x1), Math.Min(y0, y1), Math.Abs(x1 - x0), Math.Abs(y1 - y0));
        switch (e)
        {
            case ShapeElement s:
                MapPath(s.Path, f, sx, sy);
                break;
            case ImageElement { Clip: not null } img:
                MapPath(img.Clip, f, sx, sy);
                break;
            case TextFrameElement t when t.WrapAround is not null:
                t.WrapAround = t.WrapAround.Select(r =>
                {
                    var (ax, ay) = f(r.X, r.Y);
                    var (bx, by) = f(r.Right, r.Bottom);
                    return new RectEmu(Math.Min(ax, bx), Math.Min(ay, by), Math.Abs(bx - ax), Math.Abs(by - ay));
                }).ToList();
                break;
            // Table columns and rows hold lengths, not positions, so only the scale factors apply
            // to them and a pure move leaves them alone.
            case TableElement table when sx != 1.0 || sy != 1.0:
                table.ColumnWidths = table.ColumnWidths.Select(w => (long)Math.Round(w * sx)).ToList();
                foreach (TableRow r in table.Rows)
                {
                    r.Height = (long)Math.Round(r.Height * sy);
                }
                break;
            case GroupElement g:
                foreach (Element child in g.Children)
                {
                    // Children share the same f, so a group scales about its own box rather than
                    // each child's.
                    Map(child, f, sx, sy);
                }
                break;
        }
    }

    private static void MapPath(List<PathCommand> path, Func<long, long, (long X, long Y)> f, double sx, double sy)
    {
        foreach (PathCommand c in path)
        {
            (c.X, c.Y) = f(c.X, c.Y);
            (c.X1, c.Y1) = f(c.X1, c.Y1);
            (c.X2, c.Y2) = f(c.X2, c.Y2);
            // Radii are lengths, and Abs keeps them positive under a mirroring resize.
            c.Rx = (long)Math.Round(c.Rx * Math.Abs(sx));
            c.Ry = (long)Math.Round(c.Ry * Math.Abs(sy));
        }
    }

    /// <summary>Bounding box of a set of elements, EMU.</summary>
    public static RectEmu Union(IEnumerable<RectEmu> boxes)
    {
        long x0 = long.MaxValue, y0 = long.MaxValue, x1 = long.MinValue, y1 = long.MinValue;
        foreach (RectEmu r in boxes)
        {
            x0 = Math.Min(x0, r.X);
            y0 = Math.Min(y0, r.Y);
            x1 = Math.Max(x1, r.Right);
            y1 = Math.Max(y1, r.Bottom);
        }
        // On empty input the sentinels are untouched and the result is the default rectangle
        // rather than an inverted one.
        return x0 == long.MaxValue ? default : new RectEmu(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>Hit test in model space, accounting for rotation: the point is un-rotated about the element's
    /// bounds center before comparing against the unrotated bounds.</summary>
    public static bool Hit(Element e, long px, long py, long tolerance = 0)
    {
        RectEmu b = e.Bounds;
        // The center is kept in double so odd widths do not drift by half an EMU.
        double cx = b.X + b.Width / 2.0, cy = b.Y + b.Height / 2.0;
        var (qx, qy) = Unrotate(px, py, cx, cy, e.Rotation);
        return qx >= b.X - tolerance && qx <= b.Right + tolerance && qy >= b.Y - tolerance && qy <= b.Bottom + tolerance;
    }

    /// <summary>Inverse-rotate a model-space point into an element's input space, degrees clockwise.</summary>
    public static (double X, double Y) Unrotate(double px, double py, double cx, double cy, double degrees)
    {
        // Below a hundredth of a degree the rotation is treated as none, which skips the trig and
        // its rounding noise.
        if (Math.Abs(degrees) < 0.01)
        {
            return (px, py);
        }
        // The angle is negated, which undoes a clockwise rotation about (cx, cy).
        double r = -degrees * Math.PI / 180.0;
        double c = Math.Cos(r), s = Math.Sin(r);
        double dx = px - cx, dy = py - cy;
        return (cx + dx * c - dy * s, cy + dx * s + dy * c);
    }

    /// <summary>Forward-rotate — the inverse of <see cref="Unrotate"/>. Used to place selection handles
    /// around a rotated element's model-space bounds.</summary>
    public static (double X, double Y) Rotate(double px, double py, double cx, double cy, double degrees)
        => Unrotate(px, py, cx, cy, -degrees);
}
