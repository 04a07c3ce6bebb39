namespace Drasalix.App;

// Where a window goes on the screen it opens on, and how small the owner may make
// it by hand (editor design rules, section 10). The two numbers for a window are its
// daily working size and the smallest the owner can pull it down to; both shrink so a
// window on a small or magnified screen still fits inside it rather than spilling off
// the edges. It only ever SHRINKS: a monitor that can show everything a window wants is
// given exactly what it wants, unchanged.
public static class WindowPlacement
{
    // area: the screen's usable rectangle in its own physical pixels; scale: its display
    // magnification, physical pixels per logical pixel; width/height: the window's daily
    // working size; min: the smallest the owner may make it; chromeW/chromeH: the space
    // the window's own title bar and borders take, which is NOT part of the content size.
    // The result is both asked-for and minimum sizes shrunk to fit, plus where to centre.
    public readonly record struct Result(double Width, double Height,
                                         double MinWidth, double MinHeight, int X, int Y);

    public static Result Compute(int areaX, int areaY, int areaW, int areaH, double scale,
                                 double width, double height, double minW, double minH,
                                 double chromeW, double chromeH)
    {
        // A zero or negative scale would divide to infinity or flip signs, so it is treated as
        // unmagnified.
        if (scale <= 0) scale = 1;
        // The usable area in logical pixels, less the window's own chrome.
        var maxW = areaW / scale - chromeW;
        var maxH = areaH / scale - chromeH;
        // Leave a 5% margin, but never go below a usable floor.
        var baseW = Math.Max(300, maxW * 0.95);
        var baseH = Math.Max(240, maxH * 0.95);
        var w = Math.Min(width, baseW);
        var h = Math.Min(height, baseH);
        // A minimum larger than the shrunk size would stop the window being shown at that size, so
        // it is capped by it.
        var mw = Math.Min(minW, w);
        var mh = Math.Min(minH, h);
        // Back in physical pixels including chrome, since the area and the returned position are
        // physical.
        var physW = (w + chromeW) * scale;
        var physH = (h + chromeH) * scale;
        // When the window is wider than the area, the offset is held at zero so it starts at the
        // area's left edge rather than off the screen.
        var x = areaX + (int)Math.Max(0, (areaW - physW) / 2);
        var y = areaY + (int)Math.Max(0, (areaH - physH) / 2);
        return new Result(w, h, mw, mh, x, y);
    }
}
