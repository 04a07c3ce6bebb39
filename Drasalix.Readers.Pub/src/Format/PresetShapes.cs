/*
 * Turns a preset shape number and a box in EMU into a list of IR path commands. Build first asks
 * More, which assembles shapes with a ShapeBuilder from box fractions. Only when More returns null
 * does Build use its own switch, which computes absolute points through At and the Poly, Ellipse,
 * RoundRect, Star and C helpers. Adjustments come from the caller's adj callback with a default
 * per shape and are divided by 21600 into fractions. The out flag tells the caller whether the
 * outline is left open, and a number neither switch knows gives null.
 */
using Drasalix.Core.Ir;

namespace Drasalix.Readers.Pub.Format;

public static class PresetShapes
{
    // adj maps (index, default) to the shape's adjustment value, in 1/21600 of a side.
    public static List<PathCommand>? Build(int spt, RectEmu r, Func<int, int, int> adj, out bool closed)
    {
        // More is tried first and sets closed itself, so any number present in both switches is
        // built by More and its result wins.
        var more = More(spt, r, adj, out closed);
        if (more != null) return more;
        // Shapes from this switch are closed unless a case clears the flag; only the connector,
        // bracket and line cases near the end set it to false.
        closed = true;

        double x = r.X, y = r.Y, w = r.Width, h = r.Height;
        // g turns an adjustment into a fraction of the side, so default 5400 gives 0.25 and 10800
        // gives 0.5; At then maps such a fraction pair onto the box, e.g. At(0.25, 1) on x=0,
        // w=400 is (100, y + h).
        double g(int i, int def) => adj(i, def) / 21600.0;
        (double x, double y) At(double fx, double fy) => (x + fx * w, y + fy * h);

        switch (spt)
        {
            // Corners are listed from (x, y) across, then down and back, so Poly joins them into
            // one closed square path.
            case 0: case 1: case 75: case 201: case 202:  // rectangle
                return Poly(At(0, 0), At(1, 0), At(1, 1), At(0, 1));
            case 2:  // roundRect
                // The radius is the adjustment times the smaller side; default 3600 is one sixth,
                // so a 600 by 300 box gets a radius of 50, and RoundRect clamps anything past half
                // the smaller side.
                return RoundRect(r, Math.Min(w, h) * g(0, 3600));
            case 3: case 120:  // ellipse
                return Ellipse(r);
            case 4:  // diamond
                return Poly(At(0.5, 0), At(1, 0.5), At(0.5, 1), At(0, 0.5));
            case 5:  // triangle
                // The apex x comes from the adjustment, centred by default (10800 gives 0.5), and
                // slides along the top edge as the value changes.
                return Poly(At(g(0, 10800), 0), At(1, 1), At(0, 1));
            case 6:  // rtTriangle
                return Poly(At(0, 0), At(1, 1), At(0, 1));
            case 7:  // parallelogram
                {
                    // k is the horizontal slant; with the default 0.25 on a 400 wide box the top
                    // edge starts 100 in and the bottom edge stops 100 short of the right side.
                    var k = g(0, 5400); return Poly(At(k, 0), At(1, 0), At(1 - k, 1), At(0, 1));
                }
            case 8:  // trapezoid
                {
                    // The top edge spans the full width and the bottom edge is inset by k on each
                    // side.
                    var k = g(0, 5400); return Poly(At(0, 0), At(1, 0), At(1 - k, 1), At(k, 1));
                }
            case 9:  // hexagon
                {
                    var k = g(0, 5400);
                    // The top and bottom vertices are inset by k, and the left and right points
                    // sit at mid-height.
                    return Poly(At(k, 0), At(1 - k, 0), At(1, 0.5), At(1 - k, 1), At(k, 1), At(0, 0.5));
                }
            case 10:  // octagon
                {
                    // Each corner is cut by k of its own side on both axes, so the cuts are only
                    // square when w equals h.
                    var k = g(0, 6326);
                    return Poly(At(k, 0),
                                At(1 - k, 0), At(1, k), At(1, 1 - k), At(1 - k, 1), At(k, 1), At(0, 1 - k), At(0, k));
                }
            case 11:  // plus
                {
                    // Twelve vertices trace the cross; k is the arm inset, so each arm is 1 - 2k
                    // of the side wide, 0.5 at the default.
                    var k = g(0, 5400); return Poly(At(k, 0), At(1 - k, 0), At(1 - k, k), At(1, k),
                        At(1, 1 - k), At(1 - k, 1 - k), At(1 - k, 1), At(k, 1), At(k, 1 - k), At(0, 1 - k), At(0, k), At(k, k));
                }
            case 12:  // star5
                // Star gets a fixed inner radius ratio here, and no adjustment is read for any of
                // the star cases.
                return Star(r, 5, 0.382);
            case 187:  // star4
                return Star(r, 4, 0.25);
            case 58:  // star8
                return Star(r, 8, 0.75);
            case 59:  // star16
                return Star(r, 16, 0.85);
            case 60:  // star32
                return Star(r, 32, 0.9);
            case 13:
                {
                    // dx is where the head's base starts (0.75 by default) and inset is the
                    // shaft's distance from the top and bottom (0.25), so the shaft fills the
                    // middle half of the height and the tip is at (1, 0.5).
                    var dx = g(0, 16200); var inset = g(1, 5400);
                    return Poly(At(0, inset), At(dx, inset), At(dx, 0), At(1, 0.5), At(dx, 1), At(dx, 1 - inset), At(0, 1 - inset));
                }
            case 66:
                {
                    // This mirrors the previous arrow: the tail is at x = 1, the head base at dx
                    // (0.25 by default) and the tip at (0, 0.5).
                    var dx = g(0, 5400); var inset = g(1, 5400);
                    return Poly(At(1, inset), At(dx, inset), At(dx, 0), At(0, 0.5), At(dx, 1), At(dx, 1 - inset), At(1, 1 - inset));
                }
            case 68:  // arrow with the head pointing up
                {
                    // Here the first value is the y of the head's base and the second the shaft's
                    // inset from the left and right; at both defaults of 0.25 the shaft spans x
                    // 0.25 to 0.75 and the head ends at y 0.25.
                    var thickness = g(0, 5400);
                    var head = g(1, 5400);
                    return Poly(At(head, 1), At(head, thickness), At(0, thickness),
                        At(0.5, 0), At(1, thickness), At(1 - head, thickness), At(1 - head, 1));
                }
            case 67:  // arrow with the head pointing down
                {
                    // The same layout flipped: the default 16200 puts the head's base at y 0.75
                    // with the tip at (0.5, 1).
                    var thickness = g(0, 16200);
                    var head = g(1, 5400);
                    return Poly(At(head, 0), At(head, thickness), At(0, thickness),
                        At(0.5, 1), At(1, thickness), At(1 - head, thickness), At(1 - head, 0));
                }
            case 69:
                {
                    // eye is the x of each head's base (4320 gives 0.2) and head is the shaft
                    // inset from top and bottom (0.25); ten vertices give tips at (0, 0.5) and (1,
                    // 0.5).
                    var eye = g(0, 4320);
                    var head = g(1, 5400);
                    return Poly(At(0, 0.5), At(eye, 0), At(eye, head), At(1 - eye, head),
                        At(1 - eye, 0), At(1, 0.5), At(1 - eye, 1), At(1 - eye, 1 - head),
                        At(eye, 1 - head), At(eye, 1));
                }
            case 70:
                {
                    // The vertical version swaps the roles: eye is now the y of each head base and
                    // head the shaft's x inset.
                    var eye = g(0, 4320);
                    var head = g(1, 5400);
                    return Poly(At(0.5, 0), At(1, eye), At(1 - head, eye), At(1 - head, 1 - eye), At(1, 1 - eye),
                        At(0.5, 1), At(0, 1 - eye), At(head, 1 - eye), At(head, eye), At(0, eye));
                }
            case 15:
                {
                    // A rectangle up to dx, 0.75 by default, then two edges meeting in a point at
                    // the right middle.
                    var dx = g(0, 16200);
                    return Poly(At(0, 0), At(dx, 0), At(1, 0.5), At(dx, 1), At(0, 1));
                }
            case 55:
                {
                    // The sixth point (1 - dx, 0.5) cuts a notch into the left side as deep as the
                    // head, 0.25 at the default.
                    var dx = g(0, 16200);
                    return Poly(At(0, 0), At(dx, 0), At(1, 0.5), At(dx, 1), At(0, 1), At(1 - dx, 0.5));
                }
            case 56:
                // Fixed fractions only; no adjustment is read.
                return Poly(At(0.5, 0), At(1, 0.38), At(0.81, 1), At(0.19, 1), At(0, 0.38));
            case 61:
                return Poly(At(0, 0), At(1, 0), At(1, 1), At(0, 1));
            case 62:
                return RoundRect(r, Math.Min(w, h) * 0.1667);
            case 63:
                return Ellipse(r);
            case 109:
                return Poly(At(0, 0), At(1, 0), At(1, 1), At(0, 1));
            case 176:
                return RoundRect(r, Math.Min(w, h) * 0.1667);
            case 116:  // rounded by half the small side
                // Half the smaller side is the largest radius RoundRect accepts, so the short ends
                // become full semicircles.
                return RoundRect(r, Math.Min(w, h) / 2);
            case 110:
                return Poly(At(0.5, 0), At(1, 0.5), At(0.5, 1), At(0, 0.5));
            case 111:
                return Poly(At(0.2, 0), At(1, 0), At(0.8, 1), At(0, 1));
            case 117:
                return Poly(At(0.2, 0), At(0.8, 0), At(1, 0.5), At(0.8, 1), At(0.2, 1), At(0, 0.5));
            case 114:  // three straight sides and a curved bottom edge
                // Poly ends with a Close; it is removed so the cubic below continues the same
                // subpath, and a new Close is added after it.
                var roots = Poly(At(0, 0), At(1, 0), At(1, 0.83));
                roots.RemoveAt(roots.Count - 1);
                var (endX, endY) = At(0, 0.83);
                var (c1x, c1y) = At(0.75, 0.66);
                // One control at a smaller y and one past the box at 1.17 make the bottom edge an
                // S-shaped wave from (1, 0.83) to (0, 0.83) rather than a single bulge.
                var (c2x, c2y) = At(0.25, 1.17);
                // As elsewhere in this file, the doubles are truncated toward zero by the long
                // casts.
                roots.Add(new PathCommand { Op = PathOp.C, X1 = (long)c1x, Y1 = (long)c1y, X2 = (long)c2x, Y2 = (long)c2y, X = (long)endX, Y = (long)endY });
                roots.Add(PathCommand.Close());
                return roots;
            case 18:  // star16
                return Star(r, 16, 0.8);
            case 92:  // star24
                return Star(r, 24, 0.85);
            case 74: // heart: two cubics from the top notch
                // The heart starts at the notch, a quarter of the way down the middle.
                var (bx, by) = At(0.5, 0.25);             double hx = bx, hy = by;
                // The first cubic runs to the bottom tip with controls to the right, the second
                // returns to the notch with controls to the left; controls at -0.2, -0.08 and 1.2
                // lie outside the box so the lobes swell toward its edges.
                var heart = new List<PathCommand>(4)
                {
                    PathCommand.Move((long)hx, (long)hy),
                    C(r, 0.6, -0.08, 1.2, 0.2, 0.5, 1),
                    C(r, -0.2, 0.2, 0.4, -0.08, 0.5, 0.25),
                    PathCommand.Close(),
                };
                return heart;
            case 33:
                // An open two-segment path along the top edge and down the right side, with no
                // Close.
                closed = false;
                var bend = new List<PathCommand>(3)
                {
                    PathCommand.Move((long)x, (long)y),
                    PathCommand.Line((long)(x + w), (long)y),
                    PathCommand.Line((long)(x + w), (long)(y + h)),
                };
                return bend;
            case 34:
                closed = false;
                // The vertical jog sits at the adjustment's fraction of the width, the middle by
                // default, so a 200 wide box jogs at x + 100.
                var shortFlange = g(0, 10800);
                var toShortFlange = new List<PathCommand>(4)
                {
                    PathCommand.Move((long)x, (long)y),
                    PathCommand.Line((long)(x + shortFlange * w), (long)y),
                    PathCommand.Line((long)(x + shortFlange * w), (long)(y + h)),
                    PathCommand.Line((long)(x + w), (long)(y + h)),
                };
                return toShortFlange;
            case 85: case 87:  // opening on the right
                closed = false;
                // Both ends sit at the right edge and the spine runs down the left edge between
                // 10% and 90% of the height.
                var leftBracket = new List<PathCommand>(4)
                {
                    PathCommand.Move((long)(x + w), (long)y),
                    PathCommand.Line((long)x, (long)(y + h * 0.1)),
                    PathCommand.Line((long)x, (long)(y + h * 0.9)),
                    PathCommand.Line((long)(x + w), (long)(y + h)),
                };
                return leftBracket;
            case 86: case 88:  // opening on the left
                closed = false;
                // The mirror of the previous bracket: ends on the left, spine on the right.
                var rightBracket = new List<PathCommand>(4)
                {
                    PathCommand.Move((long)x, (long)y),
                    PathCommand.Line((long)(x + w), (long)(y + h * 0.1)),
                    PathCommand.Line((long)(x + w), (long)(y + h * 0.9)),
                    PathCommand.Line((long)x, (long)(y + h)),
                };
                return rightBracket;
            case 20: case 32:  // a diagonal line
                closed = false;
                // A single segment from the box's top-left corner to its bottom-right corner.
                var diagonal = new List<PathCommand>(2)
                {
                    PathCommand.Move((long)x, (long)y),
                    PathCommand.Line((long)(x + w), (long)(y + h)),
                };
                return diagonal;
            default:
                // Null when neither switch knows the number.
                return null;
        }
    }

    public static List<PathCommand> Ellipse(RectEmu r)
    {
        // Four cubics at the standard spline constant k=0.5522847.
        double cx = r.X + r.Width / 2.0, cy = r.Y + r.Height / 2.0, a = r.Width / 2.0, b = r.Height / 2.0;
        const double k = 0.5522847498;
        PathCommand C(double x1, double y1, double x2, double y2, double x, double y)
            => new() { Op = PathOp.C, X1 = (long)x1, Y1 = (long)y1, X2 = (long)x2, Y2 = (long)y2, X = (long)x, Y = (long)y };
        // The path starts at the rightmost point and each cubic covers a quarter turn through (cx,
        // cy + b), (cx - a, cy) and (cx, cy - b) back to the start, with controls k times the
        // radius along each tangent; for a = 100 the first control is at (cx + 100, cy + 55).
        return new List<PathCommand>(6)
        {
            PathCommand.Move((long)(cx + a), (long)cy),
            C(cx + a, cy + k * b, cx + k * a, cy + b, cx, cy + b),
            C(cx - k * a, cy + b, cx - a, cy + k * b, cx - a, cy),
            C(cx - a, cy - k * b, cx - k * a, cy - b, cx, cy - b),
            C(cx + k * a, cy - b, cx + a, cy - k * b, cx + a, cy),
            PathCommand.Close(),
        };
    }

    public static List<PathCommand> RoundRect(RectEmu r, double rad)
    {
        // The radius is capped at half the smaller side; for a 100 by 40 box a request of 30
        // becomes 20, and the side segments then have zero length.
        rad = Math.Min(rad, Math.Min(r.Width, r.Height) / 2.0);
        double l = r.X, t = r.Y, ri = r.X + r.Width, b = r.Y + r.Height;
        const double k = 0.5522847498; PathCommand C(double x1, double y1, double x2, double y2, double x, double y) => new() { Op = PathOp.C, X1 = (long)x1, Y1 = (long)y1, X2 = (long)x2, Y2 = (long)y2, X = (long)x, Y = (long)y };
        // The outline starts where the top-left arc ends, runs along the top, and alternates a
        // straight side with a corner cubic whose controls sit k times rad from the tangent
        // points.
        return new List<PathCommand>(10)
        {
            PathCommand.Move((long)(l + rad), (long)t),
            PathCommand.Line((long)(ri - rad), (long)t),
            C(ri - rad + k * rad, t, ri, t + rad - k * rad, ri, t + rad),
            PathCommand.Line((long)ri, (long)(b - rad)),
            C(ri, b - rad + k * rad, ri - rad + k * rad, b, ri - rad, b),
            PathCommand.Line((long)(l + rad), (long)b),
            C(l + rad - k * rad, b, l, b - rad + k * rad, l, b - rad),
            PathCommand.Line((long)l, (long)(t + rad)),
            C(l, t + rad - k * rad, l + rad - k * rad, t, l + rad, t),
            PathCommand.Close(),
        };
    }

    public static List<PathCommand> Star(RectEmu r, int points, double inner)
    {
        // The star is fitted to the box's ellipse, so rx and ry scale its points separately on
        // each axis.
        double cx = r.X + r.Width / 2.0, cy = r.Y + r.Height / 2.0, rx = r.Width / 2.0, ry = r.Height / 2.0;
        var outline = new List<PathCommand>();
        // 2 × points vertices alternate between the outer rim on even i and the inner ratio on odd
        // i, spaced π/points apart from -π/2; for five points that is ten vertices 36° apart, the
        // first one on the centre line at the smallest y.
        for (int i = 0; i < points * 2; i++)
        {
            double angle = -Math.PI / 2 + i * Math.PI / points;
            double radius = i % 2 == 0 ? 1.0 : inner;
            // The inner ratio scales both radii, so the inner points stay in proportion on a
            // stretched box.
            long x = (long)(cx + Math.Cos(angle) * rx * radius), y = (long)(cy + Math.Sin(angle) * ry * radius);
            outline.Add(i == 0 ? Drasalix.Core.Ir.PathCommand.Move(x, y) : Drasalix.Core.Ir.PathCommand.Line(x, y));
        }

        outline.Add(PathCommand.Close());
        return outline;
    }

    private static List<PathCommand> More(int spt, RectEmu r, Func<int, int, int> adj, out bool closed)
    {
        // Every shape here is closed except cases 185, 186 and 19, which clear the flag.
        closed = true;
        // Each case feeds this builder a series of calls and returns its Build result.
        var b = new ShapeBuilder(r);
        // The sizes are read from the builder; m scales the adjustments that must be the same
        // absolute length on both axes.
        double m = b.Min, w = b.W, h = b.H;
        // A mirrors g in Build: the adjustment divided by 21600.
        double A(int os, int def) => adj(os, def) / 21600.0;
        // FX and FY turn an absolute length into a fraction of the width or height, e.g. 100 on a
        // 400 wide box is 0.25, and give 0 for a zero or negative size instead of dividing by it.
        double FX(double len) => w > 0 ? len / w : 0;
        double FY(double len) => h > 0 ? len / h : 0;

        switch (spt)
        {
            case 16:
            {
                // The depth is a share of m (0.25 by default), turned into separate x and y
                // fractions so it is equally long on both axes; the three polygons are the front
                // face, the slanted top and the slanted side.
                double dx = A(0, 5400) * m;
                double fx = FX(dx), fy = FY(dx);
                b.Poly(new(double, double)[] { (0, fy), (1 - fx, fy), (1 - fx, 1), (0, 1) });
                b.Poly(new(double, double)[] { (0, fy), (fx, 0), (1, 0), (1 - fx, fy) });
                b.Poly(new(double, double)[] { (1 - fx, fy), (1, 0), (1, 1 - fy), (1 - fx, 1) });
                return b.Build();
            }

            case 21:
            {
                // The straight edges are inset by the tail length, and each Arc is given one of
                // the box's own corners as its first point pair, so the corners are scooped inward
                // rather than rounded outward.
                double tail = A(0, 3600) * m;
                double a = FX(tail), c = FY(tail);
                var (sx, sy) = b.P(0, 0); var (ex, ey) = b.P(1, 1);
                b.M(a, 0, false).L(1 - a, 0);
                b.Arc(ex, sy, tail, tail, 180, 90, false, false);
                b.L(1, 1 - c);
                b.Arc(ex, ey, tail, tail, 270, 180, false, false);
                b.L(a, 1);
                b.Arc(sx, ey, tail, tail, 0, -90, false, false);
                b.L(0, c);
                b.Arc(sx, sy, tail, tail, 90, 0, false, false);
                return b.Z().Build();

            }

            case 22: case 132:
            {
                // ang is the height of the end ellipse: the adjustment times m, or a third of the
                // height for 132; v is half of it as a fraction, so the top ellipse is centred at
                // (0.5, v).
                double ang = spt == 22 ? A(0, 5400) * m : h / 3;
                double v = FY(ang) / 2;
                var (lx, ly) = b.P(0.5, v);
                double ry = b.P(0.5, 1 - v).Item2;
                double hx = w / 2, vy = ang / 2;
                // The body is the lower half of the top ellipse, then the lower half of the bottom
                // one, closed; the full top ellipse is added after it as a figure of its own.
                b.Arc(lx, ly, hx, vy, 180, 360, true, false);
                b.Arc(lx, ry, hx, vy, 0, 180, false, false);
                b.Z();
                b.Ellipse(0.5, v, 0.5, v, false);
                return b.Build();
            }

            case 23: // donut
            {
                // The ring thickness is a share of m; the inner radii are floored at 0.01 so a
                // thick ring never gives a zero or negative radius.
                double thickness = A(0, 5400) * m;
                b.Ellipse(0.5, 0.5, 0.5, 0.5, false);
                b.Ellipse(0.5, 0.5, Math.Max(0.01, 0.5 - FX(thickness)), Math.Max(0.01, 0.5 - FY(thickness)), true);
                return b.Build();
            }

            case 57:
            {
                // tooth is the width of the band left across the diagonal, 2700/21600 = one eighth
                // of m by default, and er and irH are the inner ellipse radii as fractions.
                double tooth = A(0, 2700) * m;
                double er = Math.Max(0.01, 0.5 - FX(tooth));
                double irH = Math.Max(0.01, 0.5 - FY(tooth));
                b.Ellipse(0.5, 0.5, 0.5, 0.5, false);
                foreach (int sign in new[] { 1, -1 })
                {
                    var teeth = new List<(double x, double y)>();
                    // 73 samples from 0 to 2π inclusive, so the first and last points coincide.
                    for (int i = 0; i <= 72; i++)
                    {
                        double th = i * Math.PI * 2 / 72;
                        double ox = Math.Cos(th) * er, oy = Math.Sin(th) * irH;
                        // w·h·(ox − oy)/√(w² + h²) is the signed distance of the absolute sample
                        // point from the box's diagonal through the centre; keeping points more
                        // than tooth/2 away on the current sign's side leaves a gap of width tooth
                        // between the two polygons.
                        if (w * h * (ox - oy) / Math.Sqrt(w * w + h * h) * sign > tooth / 2) teeth.Add((0.5 + ox, 0.5 + oy));
                    }

                    // Sides with fewer than three kept points add no polygon.
                    if (teeth.Count >= 3)
                        b.Poly(true, teeth.ToArray());
                }

                return b.Build();
            }

            case 61: case 62: case 63:
            {
                // The two adjustments are the pointer tip as box fractions; the defaults 1350 and
                // 25920 give (0.0625, 1.2), a tip below the box.
                double at0 = A(0, 1350), depth = A(1, 25920);
                var body = new List<(double x, double y)>();
                // The elliptical body is 97 samples around the whole turn.
                if (spt == 63) Sample(body, .5, .5, .5, .5, 0, 360, 96);
                else
                {
                    // The corner radius is one sixth of m for 62 and zero for 61, where each
                    // corner's samples all land on the corner point.
                    double mx = spt == 62 ? .1667 * m : 0;
                    double fx = FX(mx), fy = FY(mx);
                    // Each quarter arc is followed by the midpoint of the next side, going round
                    // from the top-right corner; Densify then spreads points along the long sides
                    // so the pointer removes a narrow wedge, not a whole side.
                    Sample(body, 1 - fx, fy, fx, fy, 270, 360, 8); body.Add((1, .5));
                    Sample(body, 1 - fx, 1 - fy, fx, fy, 0, 90, 8); body.Add((.5, 1));
                    Sample(body, fx, 1 - fy, fx, fy, 90, 180, 8); body.Add((0, .5));
                    Sample(body, fx, fy, fx, fy, 180, 270, 8); body.Add((.5, 0));
                    body = Densify(body, 24);
                }

                // The pointer cuts out points within 11° of the tip's direction on the ellipse and
                // 9° on the box shapes.
                b.Poly(WithPointer(body, at0, depth, spt == 63 ? 11 : 9).ToArray());
                return b.Build();
            }

            case 106:
            {
                var rose = new List<(double x, double y)>();
                for (int i = 0; i < 160; i++)
                {
                    double th = i * Math.PI * 2 / 160;
                    // The radius swings between 0.86 and 1; |sin(5θ + 0.3)| repeats every π/5,
                    // giving ten bumps around the outline.
                    double r2 = .86 + .14 * Math.Abs(Math.Sin(5 * th + .3));
                    rose.Add((.5 + .5 * r2 * Math.Cos(th), .5 + .5 * r2 * Math.Sin(th)));
                }

                b.Poly(rose.ToArray());
                double tx = A(0, 1350), sy = A(1, 25920);
                // nx, ny is the point at radius 0.47 facing the tip.
                double th2 = Math.Atan2(sy - .5, tx - .5);
                double nx = .5 + .47 * Math.Cos(th2), ny = .5 + .47 * Math.Sin(th2);
                // The trailing bubbles only appear when the tip lies outside the box on either
                // axis.
                if (Math.Abs(tx - .5) > .5 || Math.Abs(sy - .5) > .5)
                    for (int k = 0; k < 3; k++)
                    {
                        // Bubbles sit at 1/3.5, 2/3.5 and 3/3.5 of the way to the tip with sizes
                        // 0.07, 0.05 and 0.03 of m, divided by w and h so they stay round on a
                        // stretched box.
                        double t = (k + 1) / 3.5, len = .07 - .02 * k;
                        b.Ellipse(nx + (tx - nx) * t, ny + (sy - ny) * t, len * m / w * 1.3, len * m / h * 1.3, false);
                    }

                return b.Build();
            }

            case 64: case 122: case 188:
            {
                // ws is the baseline inset of both waves: fixed 0.1 for 122, 2700 = 0.125 by
                // default for 64 and 1350 = 0.0625 for 188, which also gets two periods.
                double ws = spt == 122 ? .1 : A(0, spt == 64 ? 2700 : 1350);
                int pds = spt == 188 ? 2 : 1;
                // The outline runs the wave along the top left to right, down the right side, and
                // the mirrored wave back along the bottom before closing.
                b.M(0, ws, false);
                Wave(b, 0, 1, ws, pds);
                b.L(1, 1 - ws);
                Wave(b, 1, 0, 1 - ws, pds);
                return b.Z().Build();
            }

            case 65:
            {
                // With the default 18900 the fold size is 1 − 0.875 = 0.125 of m, split into x and
                // y fractions.
                double fy = 1 - A(0, 18900);
                double xdev = FX(fy * m), ydev = FY(fy * m);
                // The page cuts off the bottom-right corner, and the second triangle is the folded
                // flap drawn over that cut.
                b.Poly((0, 0), (1, 0), (1, 1 - ydev), (1 - xdev, 1), (0, 1));
                b.Poly((1 - xdev, 1), (1 - xdev * .8, 1 - ydev * .3), (1, 1 - ydev));
                return b.Build();
            }

            // Both seals take their outline from the integer tables below.
            case 71: return Vertices(b, Seal1);
            case 72: return Vertices(b, Seal2);
            // A fixed zigzag polygon whose last point repeats the first.
            case 73: return b.Poly((.39, 0), (0, .18), (.35, .39), (.23, .45), (.56, .65), (.45, .7), (1, 1),
                                     (.66, .59), (.77, .54), (.57, .37), (.66, .32), (.39, 0)).Build();

            case 76:
            {
                // Twenty-four vertices trace four arrows; m2 is the shaft half width, m1 the head
                // half width and mid the head depth from each edge.
                double m2 = .08, m1 = .18, mid = .2;
                return b.Poly((.5, 0), (.5 + m1, mid), (.5 + m2, mid), (.5 + m2, .5 - m2), (1 - mid, .5 - m2),
                             (1 - mid, .5 - m1), (1, .5), (1 - mid, .5 + m1), (1 - mid, .5 + m2), (.5 + m2, .5 + m2),
                             (.5 + m2, 1 - mid), (.5 + m1, 1 - mid), (.5, 1), (.5 - m1, 1 - mid), (.5 - m2, 1 - mid),
                             (.5 - m2, .5 + m2), (mid, .5 + m2), (mid, .5 + m1), (0, .5), (mid, .5 - m1),
                             (mid, .5 - m2), (.5 - m2, .5 - m2), (.5 - m2, mid), (.5 - m1, mid)).Build();
            }

            case 84:
            {
                // The bevel inset is a share of m, 0.125 by default; four open lines join each
                // outer corner to the matching inner one.
                double g = A(0, 2700) * m;
                double fx = FX(g), fy = FY(g);
                b.Poly((0, 0), (1, 0), (1, 1), (0, 1));
                b.Poly((fx, fy), (1 - fx, fy), (1 - fx, 1 - fy), (fx, 1 - fy));
                b.Open((0, 0), (fx, fy));
                b.Open((1, 0), (1 - fx, fy));
                b.Open((1, 1), (1 - fx, 1 - fy));
                b.Open((0, 1), (fx, 1 - fy));
                return b.Build();
            }

            case 93:
            {
                // a1 is the x of the head's base (0.75) and a2 the shaft inset (0.25); two thin
                // strips at 0–0.03 and 0.06–0.12 sit before the shaft, which starts at 0.15.
                double a1 = A(0, 16200), a2 = A(1, 5400);
                b.Poly((0, a2), (.03, a2), (.03, 1 - a2), (0, 1 - a2));
                b.Poly((.06, a2), (.12, a2), (.12, 1 - a2), (.06, 1 - a2));
                b.Poly((.15, a2), (a1, a2), (a1, 0), (1, .5), (a1, 1), (a1, 1 - a2), (.15, 1 - a2));
                return b.Build();
            }

            case 94:
            {
                double a1 = A(0, 16200), a2 = A(1, 5400);
                // The notch depth follows the head's slope; with the defaults, gap = 0.25 · 0.25 /
                // 0.5 = 0.125, and Math.Min keeps it from passing the head's base.
                double gap = (1 - a1) * (.5 - a2) / .5;
                return b.Poly((0, a2), (a1, a2), (a1, 0), (1, .5), (a1, 1), (a1, 1 - a2), (0, 1 - a2), (Math.Min(gap, a1), .5)).Build();
            }

            case 95:
            {
                // Only the second adjustment is read here, as the ring thickness; the inner radii
                // are floored at 1 so a thick ring never inverts.
                double t = A(1, 5400) * m;
                var (ox, oy) = b.P(.5, .5);
                b.Arc(ox, oy, w / 2, h / 2, 180, 360, true, false);
                // The outer half runs 180 to 360 and the inner half comes back 360 to 180, so Z
                // closes the band into one outline.
                b.Arc(ox, oy, Math.Max(1, w / 2 - t), Math.Max(1, h / 2 - t), 360, 180, false, false);
                return b.Z().Build();
            }

            case 96:
            {
                b.Ellipse(.5, .5, .5, .5, false);
                b.Ellipse(.34, .38, .055, .075, true);
                b.Ellipse(.66, .38, .055, .075, true);
                // back is zero when the adjustment equals the constant; four times its value moves
                // the mouth's control points up or down, bending the mouth between its two edges.
                double back = A(0, 17520) - .7645833333333333;
                b.M(0.27, 0.66, true).C(.4, .74 + back * 4, .6, .74 + back * 4, .73, .66).L(.73, .7)
                 .C(.6, .79 + back * 4, .4, .79 + back * 4, .27, .7).Z();
                return b.Build();
            }

            case 97: case 98: // scroll
                // The roll size is a share of m, one eighth by default.
                return Scroll(b, spt == 98, A(0, 2700) * m);

            case 53: case 54:
                return Ribbon(b, spt == 54);
            case 107: case 108:
                return Ribbon(b, spt == 108);

            // A rectangle with two open vertical lines an eighth in from each side.
            case 112:
                b.Poly((0, 0), (1, 0), (1, 1), (0, 1));
                b.Open((0.125, 0), (0.125, 1));
                b.Open((0.875, 0), (0.875, 1));
                return b.Build();

            case 113:
                // The same rectangle with one open vertical line and one horizontal line, each an
                // eighth from the top-left edges.
                b.Poly((0, 0), (1, 0), (1, 1), (0, 1));
                b.Open((0.125, 0), (0.125, 1));
                b.Open((0, 0.125), (1, 0.125));
                return b.Build();

            case 115:
                // Two offset rectangles behind a front sheet whose bottom edge is a cubic reaching
                // past the box's bottom.
                b.Poly((0.2, 0), (1, 0), (1, 0.67), (0.2, 0.67));
                b.Poly((0.1, 0.07), (0.9, 0.07), (0.9, 0.75), (0.1, 0.75));
                b.M(0, 0.14, false).L(0.8, 0.14).L(0.8, 0.83).C(0.6, 0.7, 0.2, 1.08, 0, 0.92).Z();
                return b.Build();

            case 118: return b.Poly((0, .2), (1, 0), (1, 1), (0, 1)).Build();
            case 119: return b.Poly((0, 0), (1, 0), (.8, 1), (.2, 1)).Build();
            case 121: return b.Poly((.2, 0), (1, 0), (1, 1), (0, 1), (0, .2)).Build();
            case 123:
                // The two lines run between the points of the circle at 45°, 0.5 ± 0.354 on each
                // axis.
                b.Ellipse(.5, .5, .5, .5, false);
                b.Open((.146, .146), (.854, .854));
                b.Open((.854, .146), (.146, .854));
                return b.Build();

            case 124:
                b.Ellipse(.5, .5, .5, .5, false);
                b.Open((.5, 0), (.5, 1));
                b.Open((0, .5), (1, .5));
                return b.Build();

            case 125:
                // The crossed point order makes the edges cross, forming two triangles that meet
                // at the centre.
                return b.Poly((0, 0), (1, 0), (0, 1), (1, 1)).Build();

            case 126:
                // A diamond with an open horizontal line through its middle.
                b.Poly((.5, 0), (1, .5), (.5, 1), (0, .5));
                b.Open((0, .5), (1, .5));
                return b.Build();
            case 127: return b.Poly((.5, 0), (1, 1), (0, 1)).Build();
            case 128: return b.Poly((0, 0), (1, 0), (.5, 1)).Build();
            case 129:
                b.Poly((0, 0), (1, 0), (.5, 1));
                // A downward triangle with a short open line near its point.
                b.Open((.4, .8), (.6, .8));
                return b.Build();
            case 130:
            {
                // Both ends use arcs one sixth of the width wide and the full height tall, centred
                // at mid-height.
                double hv = b.P(0.5, 0.5).Item2;
                double lx = b.P(1.0 / 6, 0).Item1, rx = b.P(1, 0).Item1;
                b.Arc(lx, hv, w / 6, h / 2, 270, 90, true, false);
                b.L(1, 1);
                b.Arc(rx, hv, w / 6, h / 2, 90, 270, false, false);
                return b.Z().Build();
            }

            case 131:
            {
                var (hx, hy) = b.P(0.5, 0.5);
                // The arc is centred in the box and runs through 360°, from 90 to 450; the line to
                // the bottom-right corner then closes the figure.
                b.Arc(hx, hy, w / 2, h / 2, 90, 450, true, false);
                b.L(1, 1);
                return b.Z().Build();
            }

            case 133:
            {
                // The body runs between arcs centred at one sixth and five sixths of the width;
                // the right end's full ellipse is then drawn as a separate figure.
                var (lx, ly) = b.P(1.0 / 6, 0.5);
                double ax = b.P(5.0 / 6, 0.5).Item1;
                b.Arc(lx, ly, w / 6, h / 2, 270, 90, true, false);
                b.Arc(ax, ly, w / 6, h / 2, 90, -90, false, false);
                b.Z();
                b.Ellipse(5.0 / 6, 0.5, 1.0 / 6, 0.5, false);
                return b.Build();
            }

            case 134:
            {
                // A pointed left end, straight top and bottom, and a half ellipse on the right.
                var (rx, ry) = b.P(5.0 / 6, 0.5);
                b.M(0, 0.5, false).L(1.0 / 6, 0).L(5.0 / 6, 0);
                b.Arc(rx, ry, w / 6, h / 2, 270, 450, false, false);
                b.L(1.0 / 6, 1);
                return b.Z().Build();
            }

            case 135:
            {
                // A straight left half and an elliptical right half of the full box's ellipse.
                var (gx, gy) = b.P(.5, .5);
                b.M(0, 0, false).L(.5, 0);
                b.Arc(gx, gy, w / 2, h / 2, 270, 450, false, false);
                b.L(0, 1);
                return b.Z().Build();
            }

            case 177:
                return b.Poly((0, 0), (1, 0), (1, 0.8), (0.5, 1), (0, 0.8)).Build();

            // a disc with eight triangular rays around it
            case 183:
            {
                // hole is the disc's radius as a fraction, 0.25 by default, drawn at 92% of that
                // size.
                double hole = 0.5 - A(0, 5400);
                b.Ellipse(0.5, 0.5, hole * 0.92, hole * 0.92, false);
                for (int i = 0; i < 8; i++)
                {
                    // The eight rays are 45° apart; each tip is at radius 0.5, and its base spans
                    // ±0.13 rad at hole + 0.07.
                    double angle = i * Math.PI / 4, offset = 0.13;
                    b.Poly((0.5 + 0.5 * Math.Cos(angle), 0.5 + 0.5 * Math.Sin(angle)),
                           (0.5 + (hole + 0.07) * Math.Cos(angle + offset), 0.5 + (hole + 0.07) * Math.Sin(angle + offset)),
                           (0.5 + (hole + 0.07) * Math.Cos(angle - offset), 0.5 + (hole + 0.07) * Math.Sin(angle - offset)));
                }

                return b.Build();
            }

            case 184:
            {
                // The outer arc has the full width as its radius, centred on the right middle; the
                // inner arc's radius shrinks by the pinch fraction, floored at 1, so the crescent
                // thickens as the value grows.
                double pinch = A(0, 10800);
                var (px, py) = b.P(1, .5);
                b.Arc(px, py, w, h / 2, 270, 90, true, false);
                b.Arc(px, py, Math.Max(1, w * (1 - pinch)), h / 2, 90, 270, false, false);
                return b.Z().Build();
            }

            case 185:
            {
                closed = false;
                // An open path made of two bracket figures: each side is two quarter-arcs of
                // radius r2 (3700/21600 of m by default) joined through the side's middle.
                double r2 = A(0, 3700) * m;
                var (lx, ty) = b.P(0, 0);
                var (rx, by) = b.P(1, 1);
                b.Arc(lx + r2, ty + r2, r2, r2, 270, 180, true, false).Arc(lx + r2, by - r2, r2, r2, 180, 90, false, false);
                b.Arc(rx - r2, ty + r2, r2, r2, 270, 360, true, false).Arc(rx - r2, by - r2, r2, r2, 0, 90, false, false);
                return b.Build();
            }

            case 186:
            {
                closed = false;
                // Each brace is four arcs of radius x4 (1800/21600 of m by default); y3 is the
                // box's vertical middle, where the inner arcs meet at a point.
                double x4 = A(0, 1800) * m;
                var (lx, ty) = b.P(0, 0);
                var (rx, by) = b.P(1, 1);
                double y3 = (ty + by) / 2;
                b.Arc(lx + 2 * x4, ty + x4, x4, x4, 270, 180, true, false).Arc(lx, y3 - x4, x4, x4, 0, 90, false, false).Arc(lx, y3 + x4, x4, x4, 270, 360, false, false).Arc(lx + 2 * x4, by - x4, x4, x4, 180, 90, false, false);
                b.Arc(rx - 2 * x4, ty + x4, x4, x4, 270, 360, true, false).Arc(rx, y3 - x4, x4, x4, 180, 90, false, false).Arc(rx, y3 + x4, x4, x4, 270, 180, false, false).Arc(rx - 2 * x4, by - x4, x4, x4, 0, 90, false, false);
                return b.Build();
            }

            case 19:
            {
                closed = false;
                // An open arc of the ellipse centred on the bottom-left corner with the box's full
                // width and height as radii.
                var (bx, by) = b.P(0, 1);
                b.Arc(bx, by, w, h, 270, 360, true, false);
                return b.Build();
            }

            default: return null;
        }
    }

    private static void Wave(ShapeBuilder b, double from, double to, double y, int periods)
    {
        // mag keeps the wave inside the box, since the controls sit 2·mag to either side of y and
        // a cubic with controls like these swings at most about 0.58·mag from y.
        double mag = Math.Min(y, 1 - y);
        // A negative step when going right to left flips the sign, so the bottom wave is the top
        // one traced backwards; from 0 to 1 with y = 0.125 and one period the controls are (1/3,
        // −0.125) and (2/3, 0.375).
        double step = (to - from) / periods;
        for (int k = 0; k < periods; k++)
        {
            double s = from + k * step, e = s + step;
            b.C(s + step / 3, y - 2 * mag * Math.Sign(step), s + 2 * step / 3, y + 2 * mag * Math.Sign(step), e, y);
        }
    }

    // (cx,cy) from angle a0 to a1 degrees by n chords.
    private static void Sample(List<(double x, double y)> pts, double cx, double cy, double rx, double ry, double a0, double a1, int n)
    {
        // Both ends are included, so n chords give n + 1 points; 270° to 360° with n = 8 steps by
        // 11.25°.
        for (int i = 0; i <= n; i++)
        {
            double th = (a0 + (a1 - a0) * i / n) * Math.PI / 180;
            pts.Add((cx + rx * Math.Cos(th), cy + ry * Math.Sin(th)));
        }
    }

    // Subdivide every long edge into perEdge parts.
    private static List<(double x, double y)> Densify(List<(double x, double y)> pts, int perEdge)
    {
        var dense = new List<(double x, double y)>();
        // The last point is paired with the first, so the closing edge is split too.
        for (int i = 0; i < pts.Count; i++)
        {
            var (px, py) = pts[i]; var (nx, ny) = pts[(i + 1) % pts.Count];
            // Edges longer than 0.2 in summed x and y distance get perEdge parts; shorter ones,
            // such as the corner arcs' chords, are kept as they are.
            int parts = Math.Abs(nx - px) + Math.Abs(ny - py) > .2 ? perEdge : 1;
            // Only the start of each part is added, k running up to parts − 1, because the next
            // edge supplies the end point.
            for (int k = 0; k < parts; k++) dense.Add((px + (nx - px) * k / parts, py + (ny - py) * k / parts));
        }

        return dense;
    }

    // Replaces the outline points facing the pointer tip with the tip itself, when the tip lies outside the box.
    private static List<(double x, double y)> WithPointer(List<(double x, double y)> body, double tx, double ty, double halfWidthDeg)
    {
        // Diff wraps an angle difference into −π..π, so 350° against 10° counts as 20° apart.
        double Diff(double a, double b) { double d = a - b; while (d > Math.PI) d -= 2 * Math.PI; while (d < -Math.PI) d += 2 * Math.PI; return d; }
        // A tip inside the box leaves the outline unchanged.
        if (tx >= 0 && tx <= 1 && ty >= 0 && ty <= 1) return body;
        double want = Math.Atan2(ty - .5, tx - .5), half = halfWidthDeg * Math.PI / 180;
        var walk = new List<(double x, double y)>();
        bool hole = false;
        foreach (var (x, y) in body)
        {
            // Only the first point facing the tip is replaced by the tip, and the rest of that run
            // is dropped, so the outline runs straight out to the tip and back.
            if (Math.Abs(Diff(Math.Atan2(y - .5, x - .5), want)) < half) { if (!hole) { walk.Add((tx, ty)); hole = true; } }
            else walk.Add((x, y));
        }

        return walk;
    }

    private static List<PathCommand> Vertices(ShapeBuilder b, int[] v)
    {
        // The table is read as x, y pairs in 1/21600 units; an odd trailing value is ignored by
        // the integer division.
        var coords = new (double, double)[v.Length / 2];
        for (int c = 0; c < coords.Length; c++) coords[c] = (v[2 * c] / 21600.0, v[2 * c + 1] / 21600.0);
        return b.Poly(coords).Build();
    }

    // A roll at each end of a sheet; for the horizontal case along and across swap.
    private static List<PathCommand> Scroll(ShapeBuilder b, bool horizontal, double roll)
    {
        // fw and fh are the roll size as fractions of width and height, with the size floored at 1
        // so an empty box does not divide by zero.
        double fw = roll / Math.Max(1, b.W), fh = roll / Math.Max(1, b.H);
        // S swaps x and y for the horizontal case, so along and across are swapped to keep their
        // meaning after that swap.
        double along = horizontal ? fh : fw, across = horizontal ? fw : fh;
        // Two rolls, one at each end of the sheet, offset by half a roll along the length.
        Capsule(b, S(along / 2, 0), S(1, across), horizontal);
        Capsule(b, S(0, 1 - across), S(1 - along / 2, 1), horizontal);
        // The sheet runs between the two rolls' centre lines.
        b.Poly(S(along / 2, across / 2), S(1 - along / 2, across / 2), S(1 - along / 2, 1 - across / 2), S(along / 2, 1 - across / 2));
        var (sx, sy) = S(along, across / 2);
        var (ex, ey) = S(1 - along, 1 - across / 2);
        // Each curl is a small ellipse a quarter of the roll across, placed inside its roll.
        b.Ellipse(sx, sy, fw / 4, fh / 4, false);
        b.Ellipse(ex, ey, fw / 4, fh / 4, false);
        return b.Build();
        (double x, double y) S(double a, double c) => horizontal ? (c, a) : (a, c);
    }

    // Straight sides and two semicircles on the short ends.
    private static void Capsule(ShapeBuilder b, (double x, double y) a, (double x, double y) z, bool vertical)
    {
        // Min and max order the two corners, so a and z may be given in any order.
        var (l, t) = b.P(Math.Min(a.x, z.x), Math.Min(a.y, z.y));
        var (ri, bo) = b.P(Math.Max(a.x, z.x), Math.Max(a.y, z.y));
        if (!vertical)
        {
            // When vertical is false the ends are on the left and right, with a radius of half the
            // height.
            double rad = (bo - t) / 2, mid = (t + bo) / 2;
            b.Arc(l + rad, mid, rad, rad, 90, 270, true, false);
            b.Arc(ri - rad, mid, rad, rad, 270, 450, false, false);
        }
        else
        {
            // Otherwise the ends are on the top and bottom, with a radius of half the width.
            double rad = (ri - l) / 2, mid = (l + ri) / 2;
            b.Arc(mid, t + rad, rad, rad, 180, 360, true, false);
            b.Arc(mid, bo - rad, rad, rad, 0, 180, false, false);
        }

        b.Z();
    }

    /// <summary>
    /// Flat x, y pairs in 1/21600 of the box, read two at a time by Vertices.
    /// </summary>
    private static readonly int[] Seal1 = {10800,5800, 14522,0, 14155,5325, 18380,4457, 16702,7315, 21097,8137, 17607,10475, 21600,13290,
                                          16837,12942, 18145,18095, 14020,14457, 13247,19737, 10532,14935, 8485,21600, 7715,15627,
                                          4762,17617, 5667,13937, 135,14587, 3722,11775, 0,8615, 4627,7617, 370,2295, 7312,6320, 8352,2295};
    private static readonly int[] Seal2 = {11462,4342, 14790,0, 14525,5777, 18007,3172, 16380,6532, 21600,6645, 16985,9402, 18270,11290,
                                          16380,12310, 18877,15632, 14640,14350, 14942,17370, 12180,15935, 11612,18842, 9872,17370,
                                          8700,19712, 7527,18125, 4917,21600, 4805,18240, 1285,17825, 3330,15370, 0,12877, 3935,11592,
                                          1172,8270, 5372,7817, 4502,3625, 8550,6382, 9722,1887};

    /// <summary>
    /// The same mapping as Build's local At, for the static C helper.
    /// </summary>
    private static (double x, double y) At(RectEmu r, double fx, double fy) => (r.X + fx * r.Width, r.Y + fy * r.Height);

    internal static List<PathCommand> Poly(params (double x, double y)[] pts)
    {
        // pts must hold at least one point, since the first one is read without a check.
        var p = new List<PathCommand>() { Drasalix.Core.Ir.PathCommand.Move((long)pts[0].Item1, (long)pts[0].Item2) };
        for (int i = 1; i < pts.Length; i++) p.Add(Drasalix.Core.Ir.PathCommand.Line((long)pts[i].Item1, (long)pts[i].Item2));
        p.Add(PathCommand.Close());
        return p;
    }

    // A cubic with control points written in (0,0)..(1,1) terms of the box.
    private static PathCommand C(RectEmu r, double x1, double y1, double x2, double y2, double ex, double ey)
    {
        // All three point pairs are box fractions, so values outside 0..1, as the heart uses,
        // reach past the box.
        var (cx1, cy1) = At(r, x1, y1);
        var (cx2, cy2) = At(r, x2, y2);
        var (ex2, ey2) = At(r, ex, ey);
        return new PathCommand { Op = PathOp.C, X1 = (long)cx1, Y1 = (long)cy1, X2 = (long)cx2, Y2 = (long)cy2, X = (long)ex2, Y = (long)ey2 };
    }

    private static List<PathCommand> Ribbon(ShapeBuilder b, bool up)
    {
        // waist and head are the x of the inner folds, and depth is both the height of the top
        // band and the inset of the tails.
        double waist = 0.15, head = 0.85, depth = 0.25;
        // D flips y when up is set, so the same 14 points give both orientations.
        b.Poly(D(waist, 0), D(head, 0), D(head, depth), D(1, depth), D(0.9, (1 + depth) / 2), D(1, 1),
               D(1 - depth, 1), D(1 - depth, 0.75), D(depth, 0.75), D(depth, 1), D(0, 1), D(0.1, (1 + depth) / 2), D(0, depth), D(waist, depth));
        // The two open polylines draw the fold lines from the band down into each tail.
        b.Open(D(waist, depth), D(waist, 0.75), D(depth, 1)); b.Open(D(head, depth), D(head, 0.75), D(1 - depth, 1));
        return b.Build();
        (double x, double y) D(double fx, double fy) => (fx, up ? 1 - fy : fy);
    }
}
