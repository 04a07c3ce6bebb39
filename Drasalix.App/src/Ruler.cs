/*
 * Draws one ruler bar beside a PageCanvas and turns drags on it into guide lines. Render asks the
 * canvas where the page's origin falls in this control's coordinates, scales inches by the model's
 * zoom, whitens the visible page span, then draws ticks and inch labels. The orientation flag
 * picks the axis, page dimension and guide direction. A left press captures the pointer and starts
 * a guide; moves and the release reach the canvas only while this ruler holds the capture.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Drasalix.App;

/// <summary>
/// One bar of the ruler: tick marks track the canvas's zoom and scroll, and only
/// the visible slice of the page is drawn in white. Dragging a bar draws a guide
/// line along the cursor.
/// </summary>
public sealed class Ruler : Control
{
    public const double Thickness = 18;

    static readonly IBrush Back = new SolidColorBrush(Color.FromRgb(236, 236, 236));
    static readonly IPen Tick = new Pen(new SolidColorBrush(Color.FromRgb(128, 128, 128)));
    static readonly IBrush Label = new SolidColorBrush(Color.FromRgb(85, 85, 85));
    static readonly Typeface Face = new("Inter");

    readonly PageCanvas _canvas;
    readonly AppModel _m;
    readonly bool _horizontal;

    public Ruler(PageCanvas canvas, AppModel model, bool horizontal)
    {
        _canvas = canvas;
        _m = model;
        _horizontal = horizontal;
        // Only the cross-axis size is fixed; the bar's length comes from layout.
        if (horizontal) Height = Thickness; else Width = Thickness;
        ClipToBounds = true;
        Cursor = new Cursor(horizontal ? StandardCursorType.SizeNorthSouth : StandardCursorType.SizeWestEast);
        ToolTip.SetTip(this, "Drag onto the page for a ruler guide");
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        ctx.FillRectangle(Back, new Rect(size));
        var origin = _canvas.TranslatePoint(_canvas.ToDip(0, 0), this);
        // If the page origin can't be mapped into this control, only the grey background is drawn.
        if (origin is not Point o) return;

        double step = _m.Zoom * 96;                 // DIPs per inch
        double offset = _horizontal ? o.X : o.Y;    // the page's 0" edge
        double span = _horizontal ? size.Width : size.Height;
        // Page dimensions are divided by 914400 to get inches.
        double pageIn = (_horizontal ? _m.Page.Width : _m.Page.Height) / 914400d;

        // The page's extent is white.
        var page = _horizontal
            ? new Rect(offset, 0, pageIn * step, size.Height)
            : new Rect(0, offset, size.Width, pageIn * step);
        ctx.FillRectangle(Brushes.White, page.Intersect(new Rect(size)));

        (int each, int every) = step >= 64 ? (8, 1)     // eighths
            : step >= 32 ? (4, 1)                       // quarters
            : step >= 16 ? (2, step >= 28 ? 1 : 2)      // halves
            : (1, step >= 14 ? 2 : 5);                  // inches, labelled every 2 or 5

        // Tick density follows step: at zoom 0.25 step is 24, giving halves labelled every 2
        // inches. One extra inch on each side covers partly visible inches: offset 30, step 96 and
        // span 500 give first -2 and last 6.
        int first = (int)Math.Floor(-offset / step) - 1;
        int last = (int)Math.Ceiling((span - offset) / step) + 1;
        for (int i = first; i <= last; i++)
        {
            for (int sub = 0; sub < each; sub++)
            {
                // Rounding and then adding 0.5 puts the one-unit pen on a pixel centre, which
                // keeps ticks sharp.
                double p = Math.Round(offset + (i + sub / (double)each) * step) + 0.5;
                if (p < 0 || p > span) continue;
                // Inch ticks span the full bar, half-inch ticks are 8, quarter ticks 6 and the
                // rest 4; with eighths, sub 2 and 6 pass the quarter test.
                double len = sub == 0 ? Thickness : sub * 2 == each ? 8 : sub * 4 % each == 0 ? 6 : 4;
                if (_horizontal) ctx.DrawLine(Tick, new Point(p, Thickness - len), new Point(p, Thickness));
                else ctx.DrawLine(Tick, new Point(Thickness - len, p), new Point(Thickness, p));
            }
            if (i % every == 0)
            {
                // Abs keeps inches before the page's edge positive rather than negative.
                var text = new FormattedText(Math.Abs(i).ToString(), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, Face, 9, Label);
                // Labels aren't range-checked; ClipToBounds trims any that spill outside the bar.
                double p = offset + i * step;
                if (_horizontal) ctx.DrawText(text, new Point(p + 3, 0));
                else ctx.DrawText(text, new Point(2, p + 2));
            }
        }

        // The boundary against the canvas.
        ctx.DrawLine(Tick,
            _horizontal ? new Point(0, size.Height - 0.5) : new Point(size.Width - 0.5, 0),
            _horizontal ? new Point(size.Width, size.Height - 0.5) : new Point(size.Width - 0.5, size.Height));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Capturing first routes the following moves and the release to this ruler even once the
        // cursor is over the canvas.
        e.Pointer.Capture(this);
        _canvas.BeginGuide(vertical: !_horizontal, e.GetPosition(_canvas));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Moves without a press from this ruler are ignored.
        if (ReferenceEquals(e.Pointer.Captured, this)) _canvas.MoveGuide(e.GetPosition(_canvas));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!ReferenceEquals(e.Pointer.Captured, this)) return;
        e.Pointer.Capture(null);
        _canvas.EndGuide(e.GetPosition(_canvas));
    }
}
