namespace Drasalix.Core.Ir;

/// <summary>Bounding box of a path, rotated-rectangle recognition, and geometry comparison.</summary>
public static class Geometry
{
    /// <summary>
    /// Bounding box of every point a path touches, including both coordinates of a
    /// Bezier's off-curve control points — a Bezier never bulges outside the convex
    /// hull of its control points, so this is conservative for curves and exact for
    /// straight segments. Arcs are normally converted to cubics
    /// (<see cref="ArcConverter"/>) before they reach this point.
    /// </summary>
    public static RectEmu Bounds(IReadOnlyList<PathCommand> path)
    {
        // Start at the extremes so the first point taken sets all four bounds; if no point is ever
        // taken, minX is still long.MaxValue below.
        long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
        void Take(long px, long py)
        {
            if (px < minX) minX = px;
            if (py < minY) minY = py;
            if (px > maxX) maxX = px;
            if (py > maxY) maxY = py;
        }

        foreach (var cmd in path)
        {
            switch (cmd.Op)
            {
                // Both control points count, which can make a curve's box larger than the curve
                // itself but never smaller.
                case PathOp.CubicTo:
                    Take(cmd.X1, cmd.Y1);
                    Take(cmd.X2, cmd.Y2);
                    Take(cmd.X, cmd.Y);
                    break;
                case PathOp.QuadTo:
                    Take(cmd.X1, cmd.Y1);
                    Take(cmd.X, cmd.Y);
                    break;
                case PathOp.ArcTo:
                    // An arc left in the path: take its endpoint widened by the radii.
                    Take(cmd.X - cmd.Rx, cmd.Y - cmd.Ry);
                    Take(cmd.X + cmd.Rx, cmd.Y + cmd.Ry);
                    break;
                case PathOp.Close:
                    break;
                default:
                    // MoveTo and LineTo contribute only their endpoint.
                    Take(cmd.X, cmd.Y);
                    break;
            }
        }

        // An empty path, or one holding only Close commands, takes no point and yields the default
        // rectangle.
        if (minX == long.MaxValue) return default;
        // Width and height are spans, e.g. points (10,20) and (30,5) give x 10, y 5, width 20,
        // height 15.
        return new RectEmu(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Recognises a path that is a rectangle, possibly rotated, possibly closed, made of
    /// four straight edges. Returns the unrotated rectangle around the centre, the
    /// rotation in degrees and whether the ring is mirrored.
    /// </summary>
    public static (RectEmu Rect, double Rotation, bool Mirrored)? AsRotatedRectangle(
        IReadOnlyList<PathCommand> path)
    {
        // Only MoveTo and LineTo points are collected and Close adds nothing, so a second MoveTo
        // still counts as a corner.
        var pts = new List<(double X, double Y)>();
        foreach (var cmd in path)
        {
            if (cmd.Op == PathOp.MoveTo || cmd.Op == PathOp.LineTo)
                pts.Add((cmd.X, cmd.Y));
            else if (cmd.Op != PathOp.Close)
                return null; // curves do not form a rectangle
        }

        // Drop a closing point that merely repeats the first.
        if (pts.Count == 5 && Math.Abs(pts[0].X - pts[4].X) < 2 && Math.Abs(pts[0].Y - pts[4].Y) < 2)
            pts.RemoveAt(4);

        // Exactly four corners must remain; a closing point further than 2 EMU from the first
        // leaves five and fails.
        if (pts.Count != 4) return null;

        // Every edge non-degenerate and every corner a right angle.
        for (var i = 0; i < 4; i++)
        {
            // Indices wrap, so corner 0's neighbours are corners 3 and 1.
            var prev = pts[(i + 3) % 4];
            var here = pts[i];
            var next = pts[(i + 1) % 4];
            var a = Dist(prev, here);
            var b = Dist(next, here);
            // Edges shorter than 1 EMU are rejected before they are used as divisors.
            if (a < 1 || b < 1) return null;
            var cos = Dot(prev, here, next) / (a * b);
            // A cosine of 0.01 is about 89.4 degrees, so corners within roughly 0.6 degrees of
            // square pass.
            if (Math.Abs(cos) > 0.01) return null; // not 90 degrees
        }

        // Width follows the first edge, the same edge the rotation is measured from, and height
        // the edge after it.
        var w = Dist(pts[0], pts[1]);
        var h = Dist(pts[1], pts[2]);
        // The mean of a rectangle's four corners is its centre.
        var cx = pts.Average(p => p.X);
        var cy = pts.Average(p => p.Y);

        // Reflection shows as negative area in y-down space. Rotation is the
        // direction of the first edge; when the ring is mirrored the direction of
        // rotated local +x is that vector negated, so subtract 180 for mirrored.
        var area = 0.0;
        // Shoelace sum, twice the signed area; only its sign is used.
        for (var i = 0; i < 4; i++)
            area += pts[i].X * pts[(i + 1) % 4].Y - pts[(i + 1) % 4].X * pts[i].Y;
        var mirrored = area < 0;
        var angle = Math.Atan2(pts[1].Y - pts[0].Y, pts[1].X - pts[0].X) * 180 / Math.PI;
        if (mirrored) angle -= 180;
        // C# % keeps the sign of the dividend, so adding 360 and taking % again maps, e.g., -90 to
        // 270.
        angle = ((angle % 360) + 360) % 360;
        if (angle > 359.95) angle = 0;
        var rect = new RectEmu(
            (long)Math.Round(cx - w / 2), (long)Math.Round(cy - h / 2),
            (long)Math.Round(w), (long)Math.Round(h));
        // Angles within 0.05 degrees of 0 or 360 become 0, so rounding to two places cannot yield
        // 360.
        angle = ((angle % 360) + 360) % 360;
        if (angle > 359.95 || angle < 0.05) angle = 0;
        return (rect, Math.Round(angle, 2), mirrored);
    }

    internal static double Dist((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// <summary>
    /// Dot product of the vectors from b to a and from b to c; zero when the angle at b is square.
    /// </summary>
    internal static double Dot((double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
        => (a.X - b.X) * (c.X - b.X) + (a.Y - b.Y) * (c.Y - b.Y);

    /// <summary>
    /// True when every node of <paramref name="a"/> lies within
    /// <paramref name="tolerance"/> EMU of the same-index node of <paramref name="b"/>,
    /// command for command.
    /// </summary>
    public static bool SameGeometry(
        IReadOnlyList<PathCommand> a, IReadOnlyList<PathCommand> b, long tolerance = 2000)
    {
        // Two empty paths compare equal.
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            var (ca, cb) = (a[i], b[i]);
            if (ca.Op != cb.Op) return false;
            // All six coordinates are compared whatever the op, and a difference equal to the
            // tolerance still passes; the default 2000 EMU is about 0.002 inch.
            if (Math.Abs(ca.X - cb.X) > tolerance || Math.Abs(ca.Y - cb.Y) > tolerance) return false;
            if (Math.Abs(ca.X1 - cb.X1) > tolerance || Math.Abs(ca.Y1 - cb.Y1) > tolerance) return false;
            if (Math.Abs(ca.X2 - cb.X2) > tolerance || Math.Abs(ca.Y2 - cb.Y2) > tolerance) return false;
        }
        return true;
    }
}
