namespace Drasalix.Core.Ir;

/// <summary>
/// Converts SVG elliptical-arc commands into cubic Beziers, using the standard SVG
/// endpoint-parameter to centre-parameter conversion.
/// </summary>
public static class ArcConverter
{
    /// <summary>
    /// Expands a single SVG arc into the cubic Bezier segments that approximate it on
    /// the same endpoints. One Bezier spans at most 90 degrees, so an arc is split into
    /// ceil(sweepAngle / 90) segments. Endpoints are preserved exactly: the final
    /// command's (X, Y) is the arc's own endpoint, and the first command runs from
    /// (<paramref name="x0"/>, <paramref name="y0"/>).
    /// A radius below one unit, or an arc whose endpoints coincide, degrades to a
    /// straight line.
    /// </summary>
    public static List<PathCommand> ToCubics(double x0, double y0, PathCommand arc)
    {
        var result = new List<PathCommand>();
        var x = arc.X;
        var y = arc.Y;

        var rx = (double)Math.Abs(arc.Rx);
        var ry = (double)Math.Abs(arc.Ry);

        // A radius under one unit or coincident endpoints give a straight line.
        if (rx < 1 || ry < 1 || (Math.Abs(x0 - x) < 1 && Math.Abs(y0 - y) < 1))
        {
            result.Add(PathCommand.Line(arc.X, arc.Y));
            return result;
        }

        var phi = arc.XAxisRotation * Math.PI / 180.0;
        var cosPhi = Math.Cos(phi);
        var sinPhi = Math.Sin(phi);

        // Step 1: the endpoint translated into the ellipse's own frame.
        var dx = (x0 - x) / 2.0;
        var dy = (y0 - y) / 2.0;
        var x1p = cosPhi * dx + sinPhi * dy;
        var y1p = -sinPhi * dx + cosPhi * dy;

        // If no ellipse of the requested radii passes through both endpoints, scale rx
        // and ry up by the common factor that makes one.
        var lamSq = (x1p * x1p) / (rx * rx) + (y1p * y1p) / (ry * ry);
        if (lamSq > 1.0)
        {
            var lam = Math.Sqrt(lamSq);
            rx *= lam;
            ry *= lam;
        }

        // Step 2: the ellipse's centre, still in the translated frame. numerator can
        // go slightly negative through floating-point error on a radius that just
        // touches the chord; Max(0) keeps that noise out of the root.
        var numerator = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
        var denominator = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
        var sign = arc.LargeArc == arc.Sweep ? -1.0 : 1.0;
        var coef = sign * Math.Sqrt(Math.Max(0, numerator / denominator));
        var cxp = coef * rx * y1p / ry;
        var cyp = -coef * ry * x1p / rx;

        // Step 3: back to the real frame.
        var cx = cosPhi * cxp - sinPhi * cyp + (x0 + x) / 2.0;
        var cy = sinPhi * cxp + cosPhi * cyp + (y0 + y) / 2.0;

        // Step 4: start angle, then the signed sweep, corrected so its direction
        // matches the sweep flag.
        var theta1 = Angle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
        var deltaTheta = Angle((x1p - cxp) / rx, (y1p - cyp) / ry,
                               (-x1p - cxp) / rx, (-y1p - cyp) / ry);

        if (!arc.Sweep && deltaTheta > 0) deltaTheta -= 2 * Math.PI;
        else if (arc.Sweep && deltaTheta < 0) deltaTheta += 2 * Math.PI;

        // One Bezier cannot carry more than a quarter turn without visibly bowing
        // outside the arc, so split into enough equal pieces.
        var segments = (int)Math.Ceiling(Math.Abs(deltaTheta) / (Math.PI / 2));
        var segAngle = deltaTheta / segments;

        // Control-point distance per segment on the unit circle:
        // kappa = 4/3 * tan(theta/4), the standard arc-to-Bezier constant.
        var kappa = (4.0 / 3.0) * Math.Tan(segAngle / 4.0);

        var t = theta1;
        for (var s = 0; s < segments; s++)
        {
            var cosT1 = Math.Cos(t);
            var sinT1 = Math.Sin(t);
            var cosT2 = Math.Cos(t + segAngle);
            var sinT2 = Math.Sin(t + segAngle);

            // Points and tangents on the unit circle, scaled by (rx, ry) and rotated
            // by phi — the same transform as step 3, applied to (cx,cy)+(rx,ry)*...
            var (p1x, p1y) = UnitToCentre(cosT1 - kappa * sinT1, sinT1 + kappa * cosT1, cx, cy, rx, ry, cosPhi, sinPhi);
            var (p2x, p2y) = UnitToCentre(cosT2 + kappa * sinT2, sinT2 - kappa * cosT2, cx, cy, rx, ry, cosPhi, sinPhi);
            var (ex, ey) = UnitToCentre(cosT2, sinT2, cx, cy, rx, ry, cosPhi, sinPhi);

            result.Add(new PathCommand
            {
                Op = PathOp.CubicTo,
                X1 = (long)Math.Round(p1x), Y1 = (long)Math.Round(p1y),
                X2 = (long)Math.Round(p2x), Y2 = (long)Math.Round(p2y),
                X = (long)Math.Round(ex), Y = (long)Math.Round(ey),
            });
            t += segAngle;
        }

        // Force the final Bezier's endpoint to the arc's own endpoint exactly. The
        // rounding above can sit a unit or two off the requested destination, and a
        // downstream writer trusting `X`/`Y` as the path end (rather than the last
        // segment's computed endpoint) must not see the path drift from the SVG.
        result[result.Count - 1].X = arc.X;
        result[result.Count - 1].Y = arc.Y;

        return result;
    }

    /// <summary>Copy of <paramref name="path"/> with every arc replaced by cubics.</summary>
    public static List<PathCommand> WithoutArcs(IReadOnlyList<PathCommand> path)
    {
        var result = new List<PathCommand>();
        double curX = 0, curY = 0, startX = 0, startY = 0;

        foreach (var cmd in path)
        {
            if (cmd.Op == PathOp.ArcTo)
            {
                result.AddRange(ToCubics(curX, curY, cmd));
            }
            else
            {
                result.Add(cmd);
            }

            if (cmd.Op == PathOp.MoveTo)
            {
                startX = cmd.X;
                startY = cmd.Y;
            }

            if (cmd.Op == PathOp.Close)
            {
                curX = startX;
                curY = startY;
            }
            else
            {
                curX = cmd.X;
                curY = cmd.Y;
            }
        }

        return result;
    }

    /// <summary>Signed angle from (ux,uy) to (vx,vy), in (-pi, pi].</summary>
    internal static double Angle(double ux, double uy, double vx, double vy)
        => Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);

    static (double, double) UnitToCentre(double ux, double uy,
                                         double cx, double cy, double rx, double ry,
                                         double cosPhi, double sinPhi)
        => (cx + rx * ux * cosPhi - ry * uy * sinPhi,
            cy + rx * ux * sinPhi + ry * uy * cosPhi);
}
