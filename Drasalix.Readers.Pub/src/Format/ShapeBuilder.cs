/*
 * Builds vector outlines as lists of path commands from coordinates given either as fractions of a
 * rectangle or as absolute values. M and MAbs open a subpath and record whether it is a hole. L, C
 * and Arc append to the current subpath. Z closes it and clears the current subpath, so L or C
 * after Z need a new M first. Build concatenates the subpaths, reversing closed ones as needed so
 * holes and outlines wind in opposite directions. Coordinates are truncated to integers as each
 * command is made.
 */
using System;
using System.Collections.Generic;
using Drasalix.Core.Ir;
using static Drasalix.Core.Ir.PathCommand;

namespace Drasalix.Readers.Pub.Format;

/// <summary>
/// Builds shape outlines as PathCommand lists from points given relative to an element box.
/// Subpaths marked as holes are wound opposite to the outlines, so a non-zero fill of the
/// whole shape cuts them out.
/// </summary>
internal sealed class ShapeBuilder
{
    /// <summary>
    /// The element box that all fractional coordinates are mapped into.
    /// </summary>
    private readonly double _x, _y, _w, _h;
    /// <summary>
    /// Subpath receiving L, C and Arc segments; it is null before the first M and after Z or Open.
    /// </summary>
    private List<PathCommand>? _cur;
    private readonly List<List<PathCommand>> _subs = [];
    // whether each subpath is a hole; Build reverses its winding when it runs the same way
    // as an outline would
    private readonly List<bool> _holes = [];

    public ShapeBuilder(RectEmu r) { _x = r.X; _y = r.Y; _w = r.Width; _h = r.Height; }
    public double W => _w; public double H => _h;
    public double Min => Math.Min(_w, _h);

    /// <summary>
    /// Example: for a box at (100, 200) sized 50×40, P(0.5, 1) gives (125, 240).
    /// </summary>
    public (double X, double Y) P(double fx, double fy) => (_x + fx * _w, _y + fy * _h);

    public ShapeBuilder M(double fx, double fy, bool hole = false) { var (x, y) = P(fx, fy); return MAbs(x, y, hole); }
    public ShapeBuilder MAbs(double ax, double ay, bool hole = false)
    {
        // Casts to long truncate toward zero, so 12.9 becomes 12.
        _cur = [Move((long)(ax), (long)(ay))];
        _subs.Add(_cur);
        _holes.Add(hole);
        return this;
    }
    public ShapeBuilder L(double fx, double fy) { var (x, y) = P(fx, fy); return LAbs(x, y); }
    public ShapeBuilder LAbs(double ax, double ay) { _cur!.Add(Line((long)(ax), (long)(ay))); return this; }
    public ShapeBuilder C(double x1, double y1, double x2, double y2, double x, double y)
    {
        var (a, b) = P(x1, y1); var (c1, d) = P(x2, y2); var (e, f) = P(x, y);
        return CAbs(a, b, c1, d, e, f);
    }
    public ShapeBuilder CAbs(double x1, double y1, double x2, double y2, double x, double y)
    {
        _cur!.Add(new() { Op = PathOp.Curve, X1 = (long)(x1), Y1 = (long)(y1), X2 = (long)(x2), Y2 = (long)(y2), X = (long)(x), Y = (long)(y) });
        return this;
    }

    /// <summary>Elliptical arc in absolute coordinates, split into bezier segments of at most
    /// 90°. <c>move</c> starts a new subpath rather than joining the running one.</summary>
    public ShapeBuilder Arc(double cx, double cy, double rx, double ry, double a0, double a1,
        bool move = false, bool hole = false)
    {
        var sx = cx + rx * Math.Cos(a0 * Math.PI / 180.0);
        var sy = cy + ry * Math.Sin(a0 * Math.PI / 180.0);
        // When move is set or no subpath is open, the arc starts a new subpath; otherwise a line
        // joins the current point to the arc's start.
        if (move || _cur == null) MAbs(sx, sy, hole); else LAbs(sx, sy);
        // Each segment covers at most 90°: 0→360 gives 4 segments of 90°, and 0→100 gives 2 of
        // 50°. The small subtraction keeps an exact multiple of 90 from gaining an extra segment
        // through rounding.
        int segs = Math.Max(1, (int)Math.Ceiling(Math.Abs(a1 - a0) / 90.0 - 1e-9));
        double step = (a1 - a0) / segs;
        for (int i = 0; i < segs; i++)
        {
            double t0 = (a0 + i * step) * Math.PI / 180.0, t1 = (a0 + (i + 1) * step) * Math.PI / 180.0;
            // Control-point distance for approximating a circular arc with a cubic; for 90° k ≈
            // 0.5523, and scaling by rx and ry turns the circle into an ellipse.
            double k = 4.0 / 3.0 * Math.Tan((t1 - t0) / 4.0);
            double c0 = Math.Cos(t0), s0 = Math.Sin(t0), c1 = Math.Cos(t1), s1 = Math.Sin(t1);
            CAbs(cx + rx * (c0 - k * s0), cy + ry * (s0 + k * c0),
                 cx + rx * (c1 + k * s1), cy + ry * (s1 - k * c1),
                 cx + rx * c1, cy + ry * s1);
        }
        return this;
    }

    public ShapeBuilder Ellipse(double fcx, double fcy, double frx, double fry, bool hole = false)
    {
        var (cx, cy) = P(fcx, fcy);
        // Radii are fractions of width and height, so frx 0.5 on a box 40 wide gives a radius of
        // 20.
        return Arc(cx, cy, frx * _w, fry * _h, 0, 360, move: true, hole).Z();
    }
    public ShapeBuilder Poly(bool hole, params (double, double)[] pts)
    { M(pts[0].Item1, pts[0].Item2, hole); for (int i = 1; i < pts.Length; i++) L(pts[i].Item1, pts[i].Item2); return Z(); }
    public ShapeBuilder Poly(params (double, double)[] pts) => Poly(false, pts);
    public ShapeBuilder Open(params (double, double)[] pts)
    { M(pts[0].Item1, pts[0].Item2); for (int i = 1; i < pts.Length; i++) L(pts[i].Item1, pts[i].Item2); _cur = null; return this; }
    public ShapeBuilder Z() { _cur?.Add(Close()); _cur = null; return this; }

    /// <summary>Joins all subpaths, reversing closed ones whose winding does not match their
    /// hole flag.</summary>
    public List<PathCommand> Build()
    {
        var res = new List<PathCommand>();
        for (int i = 0; i < _subs.Count; i++)
        {
            var sub = _subs[i];
            // Only closed subpaths are reoriented. A hole with positive area, or an outline with
            // zero or negative area, is reversed, so holes end non-positive and non-degenerate
            // outlines end positive.
            if (sub.Count > 0 && sub[^1].Op == PathOp.Close && (Area(sub) > 0) == _holes[i])
                sub = Reverse(sub);
            res.AddRange(sub);
        }
        return res;
    }

    private static double Area(List<PathCommand> sub)
    {
        // Curve control points are included, so the area is taken over the control polygon; only
        // its sign is used.
        var pts = new List<(double X, double Y)>();
        foreach (var c in sub)
            if (c.Op != PathOp.Close)
            {
                if (c.Op == PathOp.Curve) { pts.Add((c.X1, c.Y1)); pts.Add((c.X2, c.Y2)); }
                pts.Add((c.X, c.Y));
            }
        double a = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var (x, y) = pts[i]; var (x2, y2) = pts[(i + 1) % pts.Count];
            // Shoelace sum; its sign gives the winding direction.
            a += x * y2 - x2 * y;
        }
        return a;
    }

    private static List<PathCommand> Reverse(List<PathCommand> sub)
    {
        static void Stitch(List<PathCommand> outSub, PathCommand c, PathCommand prev)
        {
            if (c.Op == PathOp.Curve)
                outSub.Add(new() { Op = PathOp.Curve, X1 = c.X2, Y1 = c.Y2, X2 = c.X1, Y2 = c.Y1, X = prev.X, Y = prev.Y });
            else outSub.Add(Line(prev.X, prev.Y));
        }
        // Close commands are dropped; cs[0] is the Move, whose point becomes the last endpoint of
        // the reversed path.
        var cs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(sub, c => c.Op != PathOp.Close));
        // The reversed path starts at the last drawn point and steps back one command at a time.
        var r = new List<PathCommand> { Move(cs[^1].X, cs[^1].Y) };
        for (int i = cs.Count - 1; i >= 1; i--) Stitch(r, cs[i], cs[i - 1]);
        r.Add(Close());
        return r;
    }
}
