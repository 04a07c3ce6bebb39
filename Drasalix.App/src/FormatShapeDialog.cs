/*
 * Shows a modal window that edits the fill and the line or border of the current selection and
 * previews the result. The constructor snapshots the selected ids and the first selected element
 * and builds the controls. Load then seeds them from that element while _loading keeps change
 * handlers from firing, and only after that are the handlers attached. Each later edit marks the
 * fill or the line as touched and re-renders the preview. Apply turns the controls into a Fill and
 * a Stroke and hands only the touched halves to Operations.Format, so untouched settings of a
 * mixed selection are left alone.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Readers.Pub.Format;
using Drasalix.Writers.Rendering;
using SkiaSharp;
using Color = Drasalix.Core.Ir.Color;
using DashStyle = Drasalix.Core.Ir.DashStyle;
using Page = Drasalix.Core.Ir.Page;

namespace Drasalix.App;

/// <summary>
/// Single dialog for fill + weight + dash + arrowheads, used for shapes as well as
/// images/text frames (the line section is labelled "Border" for those).
/// </summary>
public sealed class FormatShapeDialog : Window
{
    // PowerPoint gradient-direction presets expressed as fill-to-line angle (deg).
    static readonly double[] GradientAngles = { 0, 90, 45, 135 };

    /// <summary>
    /// _ids is a copy taken at open time, so Apply formats the same elements even if the selection
    /// changes later; _first alone supplies the initial values and the preview.
    /// </summary>
    readonly AppModel _m;
    readonly List<string> _ids;
    readonly Element _first;
    /// <summary>
    /// The touched flags decide which half Apply writes; _loading stays true until the constructor
    /// has finished wiring events.
    /// </summary>
    bool _fillTouched, _lineTouched, _loading = true;

    readonly ComboBox _fillKind;
    readonly ColorButton _fillColor, _fillColor2;
    readonly ComboBox _gradDir;
    readonly Slider _fillTransparency;
    readonly TextBlock _fillTransLabel;
    readonly ComboBox _lineKind;
    readonly ColorButton _lineColor;
    readonly NumericUpDown _lineWeight;
    readonly ComboBox _dash, _beginArrow, _endArrow;
    readonly Image _preview;
    readonly StackPanel _gradientRows, _colourRow, _transRow, _lineRows, _arrowRows;
    /// <summary>
    /// Last picked fill, second gradient and line colours; these defaults remain when the element
    /// has no fill or no line.
    /// </summary>
    Color _c1 = new(0xDD, 0xE8, 0xF5), _c2 = Color.White, _lc = new(0x1F, 0x4E, 0x79);

    public FormatShapeDialog(AppModel m)
    {
        // Needs at least one selected element, because First() throws on an empty selection.
        _m = m; _ids = m.Selection.ToList(); _first = m.SelectedElements.First();
        Title = _first is TextFrameElement ? "Format Text Box"
              : _first is ImageElement     ? "Format Picture" : "Format Shape";
        SizeToContent = SizeToContent.WidthAndHeight; CanResize = false; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _fillKind = Combo("No fill", "Solid fill", "Gradient fill");
        // A null pick keeps the previous colour but still counts as a fill change.
        _fillColor = Ui.ColorButton("Colour", c => { if (c is { } x) _c1 = x; FillChanged(); }, "Fill colour");
        _fillColor2 = Ui.ColorButton("Colour 2", c => { if (c is { } x) _c2 = x; FillChanged(); }, "Second gradient colour");
        _gradDir = Combo("Top to bottom", "Left to right", "Diagonal down", "Diagonal up", "From the centre");
        _fillTransparency = new Slider { Minimum = 0, Maximum = 100, Width = 150, TickFrequency = 5, IsSnapToTickEnabled = true };
        _fillTransLabel = new TextBlock { Width = 40, VerticalAlignment = VerticalAlignment.Center };

        _lineKind = Combo("No line", "Solid line");
        _lineColor = Ui.ColorButton("Colour", c => { if (c is { } x) _lc = x; LineChanged(); }, "Line colour");
        _lineWeight = new NumericUpDown { Minimum = (decimal)0.25, Maximum = 100, Increment = (decimal)0.25, FormatString = "0.## pt", Width = 150 };
        _dash = Combo("Solid", "Dash", "Square dot", "Round dot", "Dash dot", "Long dash", "Long dash dot", "Long dash dot dot");
        _beginArrow = Combo("None", "Arrow", "Stealth arrow", "Diamond", "Oval", "Open arrow");
        _endArrow = Combo("None", "Arrow", "Stealth arrow", "Diamond", "Oval", "Open arrow");

        _preview = new Image { Width = 180, Height = 180 };

        _colourRow = Row("Colour", _fillColor);
        _gradientRows = new StackPanel
        {
            Spacing = 4,
            Children = { Row("Second colour", _fillColor2), Row("Direction", _gradDir) },
        };
        _transRow = Row("Transparency", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _fillTransparency, _fillTransLabel } });

        var leftFill = Section("Fill",
            Row("Fill", _fillKind), _colourRow, _gradientRows, _transRow);
        // The fill section is hidden when the first element is an image, or when every selected
        // element is an image.
        leftFill.IsVisible = _first is not ImageElement && m.SelectedElements.Any(e => e is not ImageElement);

        _lineRows = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Row("Colour", _lineColor),
                Row("Weight", _lineWeight),
                Row("Dash type", _dash),
                (_arrowRows = new StackPanel
                {
                    Spacing = 4,
                    Children = { Row("Begin style", _beginArrow), Row("End style", _endArrow) },
                }),
            },
        };
        var lineSection = Section(_first is ImageElement or TextFrameElement ? "Border" : "Line",
            Row("Line", _lineKind), _lineRows);
        // Arrowheads appear only if some selected shape has a non-empty path whose last command is
        // not Close, i.e. an open path.
        _arrowRows.IsVisible = m.SelectedElements.OfType<ShapeElement>().Any(static s => s.Path.Count > 0 && s.Path[^1].Op != PathOp.Close);

        var ok = Ui.Btn("OK", () => { Apply(); Close(); }, null, 80);
        var cancel = Ui.Btn("Cancel", Close, null, 80);
        var apply = Ui.Btn("Apply", Apply, null, 80);

        Content = new StackPanel
        {
            Margin = new(16),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { new StackPanel { Width = 300, Spacing = 6, Children = { leftFill, lineSection } }, Preview() },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 14, 0, 0),
                    Children = { ok, cancel, apply },
                },
            },
        };
        // Load must run before the handlers below are attached, so seeding the controls neither
        // marks anything touched nor renders a preview for each value set.
        Load();
        _fillKind.SelectionChanged += (_, _) => FillChanged();
        _gradDir.SelectionChanged += (_, _) => FillChanged();
        _fillTransparency.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) FillChanged(); };
        _lineKind.SelectionChanged += (_, _) => LineChanged();
        _lineWeight.ValueChanged += (_, _) => LineChanged();
        _dash.SelectionChanged += (_, _) => LineChanged();
        _beginArrow.SelectionChanged += (_, _) => LineChanged();
        _endArrow.SelectionChanged += (_, _) => LineChanged();
        // Clearing _loading first lets Refresh set row visibility and draw the first preview.
        _loading = false; Refresh();
    }

    StackPanel Preview() => new StackPanel
    {
        Margin = new(16, 0, 0, 0),
        Children =
        {
            new TextBlock { Text = "Preview", FontWeight = FontWeight.SemiBold, Margin = new(0, 6, 0, 4) },
            new Border { Child = _preview, BorderBrush = Brushes.LightGray, BorderThickness = new(1), Background = Brushes.White, Padding = new(6) },
        },
    };

    static StackPanel Section(string title, params Control[] rows)
    {
        var p = new StackPanel { Spacing = 4, Margin = new(0, 4, 0, 8), Children = { new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 14 } } };
        foreach (var r in rows) p.Children.Add(r);
        return p;
    }

    static StackPanel Row(string label, Control c) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Children = { new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center }, c },
    };

    static ComboBox Combo(params string[] items) => new() { ItemsSource = items, Width = 150, SelectedIndex = 0 };

    void Load()
    {
        var f = Operations.FillOf(_m.Doc, _first);
        // No fill maps to index 0, both gradient kinds to 2, and every other kind to 1 (solid).
        _fillKind.SelectedIndex = f is null ? 0 : f.Kind switch { FillKind.Gradient or FillKind.GradientRadial => 2, _ => 1 };
        if (f is not null)
        {
            // Gradient stops win over the flat colours; the second colour is the last stop, else
            // Color2, else white.
            _c1 = f.Stops is { Count: > 0 } s ? s[0].Color : f.Color;
            _c2 = f.Stops is { Count: > 1 } ss ? ss[^1].Color : f.Color2 ?? Color.White;
            // Opacity becomes a percentage of transparency, e.g. opacity 0.7 gives 30.
            _fillTransparency.Value = Math.Round((1 - f.Opacity) * 100);
            // Radial gradients pick "From the centre"; otherwise the angle is matched within one
            // degree, so 44.6 selects "Diagonal down" (45), and an unmatched angle gives -1, which
            // Max turns into 0.
            _gradDir.SelectedIndex = f.Kind == FillKind.GradientRadial ? 4
                : Math.Max(0, Array.FindIndex(GradientAngles, a => Math.Abs(a - f.GradientAngle) < 1));
        }
        _fillColor.Current = _c1;
        _fillColor2.Current = _c2;

        var l = Operations.LineOf(_m.Doc, _first);
        _lineKind.SelectedIndex = l is null ? 0 : 1;
        if (l is not null)
        {
            _lc = l.Color;
            // EMU width to points rounded to two decimals, e.g. a width of 3 × Emu.PerPoint shows
            // as 3 pt.
            _lineWeight.Value = Math.Round((decimal)l.Width / (decimal)Emu.PerPoint, 2);
            // Enum values are used directly as combo indices, so the item order in the dash and
            // arrow combos must stay aligned with DashStyle and ArrowHead.
            _dash.SelectedIndex = (int)l.EffectiveDash;
            _beginArrow.SelectedIndex = (int)l.StartArrow;
            _endArrow.SelectedIndex = (int)l.EndArrow;
        }
        else _lineWeight.Value = (decimal)0.75;
        // Without a line the weight shows 0.75 pt, so switching to "Solid line" starts from a
        // visible width.
        _lineColor.Current = _lc;
    }

    /// <summary>
    /// Events raised while Load is filling the controls are ignored.
    /// </summary>
    void FillChanged() { if (_loading) return; _fillTouched = true; Refresh(); }
    void LineChanged() { if (_loading) return; _lineTouched = true; Refresh(); }

    Fill? BuildFill()
    {
        // Slider transparency is inverted into opacity, e.g. 25 gives 0.75.
        var t = 1 - _fillTransparency.Value / 100;
        if (_fillKind.SelectedIndex == 1) return new Fill { Kind = FillKind.Solid, Color = _c1, Opacity = t };
        // Index 0, or -1 with nothing selected, means no fill.
        if (_fillKind.SelectedIndex != 2) return null;
        // Indices 0 to 3 take their angle from GradientAngles; "From the centre" becomes a radial
        // gradient with angle 0.
        return new Fill
        {
            Kind = _gradDir.SelectedIndex == 4 ? FillKind.GradientRadial : FillKind.Gradient,
            Color = _c1, Color2 = _c2, GradientFocus = 0,
            GradientAngle = _gradDir.SelectedIndex is >= 0 and < 4 ? GradientAngles[_gradDir.SelectedIndex] : 0,
            Opacity = t,
        };
    }

    Stroke? BuildLine()
    {
        if (_lineKind.SelectedIndex == 0) return null;
        // A cleared weight falls back to 0.75 pt, and 1.5 pt becomes 1.5 × Emu.PerPoint rounded to
        // whole EMU; Max(0, …) turns an unselected combo (-1) into the first enum value.
        return new Stroke
        {
            Color = _lc,
            Width = (long)Math.Round((double)((decimal?)_lineWeight.Value ?? (decimal)0.75) * Emu.PerPoint),
            Dash = (DashStyle)Math.Max(0, _dash.SelectedIndex),
            StartArrow = (ArrowHead)Math.Max(0, _beginArrow.SelectedIndex),
            EndArrow = (ArrowHead)Math.Max(0, _endArrow.SelectedIndex),
        };
    }

    void Refresh()
    {
        // True for both solid and gradient fills, so colour and transparency rows show for both.
        var solid = _fillKind.SelectedIndex > 0;
        _colourRow.IsVisible = solid;
        _transRow.IsVisible = solid;
        _gradientRows.IsVisible = _fillKind.SelectedIndex == 2;
        _lineRows.IsVisible = _lineKind.SelectedIndex == 1;
        _fillTransLabel.Text = $"{_fillTransparency.Value:0}%";
        _preview.Source = RenderPreview();
    }

    void Apply()
    {
        // With nothing touched, Operations.Format is never called.
        if (!_fillTouched && !_lineTouched) return;
        Fill? fill = BuildFill();
        Stroke? line = BuildLine();
        // Only touched halves receive a delegate; an untouched half is passed as null, and a
        // touched "No fill" or "No line" yields a delegate returning the clone of null.
        Operations.Format(_m.Doc, _ids, Title ?? "Format",
            _fillTouched ? _ => Operations.Clone(fill) : null,
            _lineTouched ? _ => Operations.Clone(line) : null);
        // Only colours the user actually set, and only when not none, are remembered.
        if (_fillTouched && fill is not null) Ui.Remember(fill.Color);
        if (_lineTouched && line is not null) Ui.Remember(line.Color);
        // Resetting the flags means OK right after Apply makes no second Format call.
        _fillTouched = _lineTouched = false;
    }

    Bitmap RenderPreview()
    {
        var doc = new PubDocument();
        // The page is a 1828800 EMU square, and the element is fitted to 1463040, 80 percent of
        // it, leaving a 10 percent margin on each side.
        var page = new Page { Id = "p", Width = 1828800, Height = 1828800 };
        doc.Pages.Add(page);
        // Fit the element (loaded artwork included) to the preview instead of the user's canvas rect,
        // so a huge background box doesn't overflow and a dot/arrow still shows.
        var b = _first.Bounds;
        // Max(1, …) avoids dividing by zero for a flat line; e.g. bounds 3657600 × 914400 give
        // scale min(0.4, 1.6) = 0.4, a 1463040 × 365760 box, ox 182880 and oy 731520.
        double scale = Math.Min(1463040d / Math.Max(1, b.Width), 1463040d / Math.Max(1, b.Height));
        long ox = (long)((1828800d - b.Width * scale) / 2);
        long oy = (long)((1828800d - b.Height * scale) / 2);
        long X(long x) => ox + (long)((x - b.X) * scale);
        long Y(long y) => oy + (long)((y - b.Y) * scale);
        // Shapes keep their own path mapped into the fitted box; images and text frames get
        // PresetShapes.Build(1, …) over the fitted rectangle instead.
        var track = _first is ShapeElement s0 ? s0.Path.Select(c => new PathCommand
        {
            Op = c.Op, X = X(c.X), Y = Y(c.Y), X1 = X(c.X1), Y1 = Y(c.Y1), X2 = X(c.X2), Y2 = Y(c.Y2),
            // Lengths/radii scale like coordinates; without this an oval reads as a horizontal segment.
            Rx = (long)(c.Rx * scale), Ry = (long)(c.Ry * scale),
            XAxisRotation = c.XAxisRotation, LargeArc = c.LargeArc, Sweep = c.Sweep,
        }).ToList() : PresetShapes.Build(1, new RectEmu(ox, oy, (long)(b.Width * scale), (long)(b.Height * scale)), (_, d) => d, out _);
        // Images always preview with a fixed light grey solid fill, since the fill section is
        // hidden for them.
        var fill = _first is ImageElement ? new Fill { Kind = FillKind.Solid, Color = new(0xE8, 0xE8, 0xE8) }
            : _fillTouched ? BuildFill() : Operations.FillOf(_m.Doc, _first);
        // Untouched halves show the element's current styling rather than the control values.
        var line = _lineTouched ? BuildLine() : Operations.LineOf(_m.Doc, _first);
        // Scaling the canvas to the swatch can push a thin line below a pixel, which rasterises
        // faintly enough to read as "no dot". Floor it for the preview only; the element is untouched.
        if (line is not null)
            line = new Stroke { Color = line.Color, Width = Math.Max(Emu.PerPoint / 4, line.Width), Dash = line.EffectiveDash,
                StartArrow = line.StartArrow, EndArrow = line.EndArrow, Opacity = line.Opacity };
        // The element covers the whole page because its path is already in page coordinates.
        page.Elements.Add(new ShapeElement
        {
            Id = "x", Bounds = new RectEmu(0, 0, 1828800, 1828800),
            Path = track, Fill = fill, Stroke = line,
        });
        using var surface = SKSurface.Create(new SKImageInfo(180, 180));
        // The checkerboard is drawn before the canvas is scaled, so its tiles stay 10 pixels.
        DrawChecker(surface.Canvas, 180);
        surface.Canvas.Scale(1.25f);
        new SkiaPageRenderer(doc, true).RenderContent(surface.Canvas, page);
        using var snapshot = surface.Snapshot();
        using var bitmap = SKBitmap.FromImage(snapshot);
        return Ui.ToBitmap(bitmap);
    }

    /// <summary>
    /// Grey 10-pixel squares are drawn every 20 pixels, odd rows shifted by 10, e.g. the row at y =
    /// 10 starts at x = 10.
    /// </summary>
    static void DrawChecker(SKCanvas c, int px)
    {
        c.Clear(SKColors.White);
        using var grey = new SKPaint { Color = new((byte)238, (byte)238, (byte)238) };
        for (int y = 0; y < px; y += 10)
            for (int x = (y / 10 % 2) * 10; x < px; x += 20)
                c.DrawRect(x, y, 10, 10, grey);
    }
}
