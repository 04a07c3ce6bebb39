using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Brush = Avalonia.Media.IBrush;
using Color = Drasalix.Core.Ir.Color;
using Drasalix.App;
using Drasalix.Core.Ir;

namespace Drasalix.App;

/// <summary>A swatch button with a flyout palette. It is a <see cref="Button"/> on purpose, so it
/// looks like one more ribbon button rather than a drop list.</summary>
public sealed class ColorButton : Button
{
    /// <param name="label">Text beside the swatch. Empty for a swatch-only control.</param>
    /// <param name="pick">Called with a swatch, or with null for "No Colour".</param>
    /// <param name="tip">The <c>ToolTip.Tip</c> for the whole control, not just the swatch.</param>
    /// <param name="allowNone">Whether the palette offers a "No Colour" command.</param>
    /// <param name="icon">An icon drawn above the swatch, with the label beside them; null keeps
    ///   the label over the swatch.</param>
    public ColorButton(string label, System.Action<Color?> pick, string tip, bool allowNone,
        string? icon = null)
    {
        _pick = pick;
        _allowNone = allowNone;
        _swatch = new Border
        {
            Width = 16,
            Height = 4,
            Background = Brushes.Black,
            Margin = new Thickness(0, 1, 0, 0),
        };
        _flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };

        if (icon is null)
        {
            // The ribbon's small form: the name, and underneath it the colour.
            var text = new StackPanel { Orientation = Orientation.Vertical };
            text.Children.Add(new TextBlock
            {
                Text = label,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            text.Children.Add(_swatch);
            Content = text;
        }
        else
        {
            // The ribbon's large form: a 15 px glyph over the colour, and the name with its
            // caret beside them.
            _swatch.Width = 16;
            // The large form's swatch is 1 px thinner than the small form's 4 px, set beneath the
            // 15 px glyph.
            _swatch.Height = 3;
            var stack = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(Icons.Get(icon, 15));
            stack.Children.Add(_swatch);
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
            };
            content.Children.Add(stack);
            // Without a label only the glyph and swatch show, with no caret.
            if (label.Length > 0)
                content.Children.Add(new TextBlock
                {
                    Text = label + " ▾", FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            Content = content;
            Height = 24;
            HorizontalAlignment = HorizontalAlignment.Left;
        }
        Padding = new Thickness(6, 2);
        Margin = new Thickness(1);
        VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(this, tip);
        Flyout = _flyout;
        // Rebuilding on every opening picks up new recent, spot and document colours and the
        // current selection ring.
        _flyout.Opening += (_, _) => _flyout.Content = BuildPanel();   // built when it is shown, from the palette at that moment

    }

    private readonly Border _swatch;
    private readonly System.Action<Color?> _pick;
    private readonly bool _allowNone;
    private readonly Flyout _flyout;
    private Color? _current;
    private const double Cell = 20; private const double Gap = 3;  // size of one colour cell and the space between

    /// <summary>Styled as a plain <see cref="Button"/>, so it takes the ribbon's button look.</summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public Color? Current
    {
        get => _current;
        set
        {
            _current = value;
            // With no colour the swatch is transparent with a 1 px grey outline, so the empty
            // state is still visible.
            _swatch.Background = value is { } c ? Ui.Brush(c) : Brushes.Transparent;
            _swatch.BorderBrush = Brushes.Gray;
            _swatch.BorderThickness = new Thickness(value is { } ? 0 : 1);
        }
    }

    private void Choose(Color? c)
    {
        // Hides first so the flyout is closed before the caller reacts to the new colour.
        _flyout.Hide();
        // Only real colours go to the recent list; "No Colour" is never remembered.
        if (c is { } tc) Ui.Remember(tc);
        Current = c;
        _pick(c);
    }

    // ---- the palette ----
    private static readonly Brush SwatchEdge = new SolidColorBrush(Avalonia.Media.Color.FromRgb(200, 200, 200));

    /// <summary>One colour cell: the fill, with a ring over it the size of the cell that marks the
    /// current colour and the hovered one and takes the click.</summary>
    private Control Swatch(Color c, string name)
    {
        // Matches on R, G and B only, so two colours with the same channels count as the current
        // one whatever else differs.
        bool current = _current is { } cur && cur.R == c.R && cur.G == c.G && cur.B == c.B;
        // Perceived brightness on a 0-255 scale, weighted 299/587/114 per thousand; white
        // (255,255,255) gives 255 and a pale yellow (255,255,200) gives 248, both above 225, so
        // they get a grey edge to stay visible on the light flyout.
        bool light = (c.R * 299 + c.G * 587 + c.B * 114) / 1000 > 225;
        var fill = new Border
        {
            Width = Cell, Height = Cell,
            Background = Ui.Brush(c),
            BorderBrush = SwatchEdge,
            BorderThickness = new Thickness(light ? 1 : 0),
        };
        // The ring lies over the fill at the same size, so the 2 px ring draws inside the cell and
        // adds no space between cells.
        var ring = new Border
        {
            Width = Cell, Height = Cell,
            BorderThickness = new Thickness(2),
            BorderBrush = current ? Look.IconBrush : Brushes.Transparent,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ring.PointerEntered += (_, _) => ring.BorderBrush = Look.Accent;
        // Restores the ring to the state captured when the cell was built, which is correct
        // because the whole panel is rebuilt each time the flyout opens.
        ring.PointerExited += (_, _) => ring.BorderBrush = current ? Look.IconBrush : Brushes.Transparent;
        // Marks the press handled so it goes no further once the flyout has been hidden and the
        // colour applied.
        ring.PointerPressed += (_, e) => { e.Handled = true; Choose(c); };
        ToolTip.SetTip(ring, $"{name}  (#{c.ToHex()})");
        var panel = new Panel { Width = Cell, Height = Cell };
        panel.Children.Add(fill);
        panel.Children.Add(ring);
        return panel;
    }

    /// <summary>One row of cells.</summary>
    private Control Row(IEnumerable<(string Name, Color Colour)> colours)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Gap };
        foreach (var (name, c) in colours) panel.Children.Add(Swatch(c, name));
        return panel;
    }

    /// <summary>A section's caption, above its cells.</summary>
    private static TextBlock Heading(string t) => new()
    {
        Text = t, FontSize = 11.5, FontWeight = FontWeight.SemiBold,
        Foreground = Look.GroupLabel, Margin = new Thickness(0, 8, 0, 4),
    };

    /// <summary>A menu-row button for the palette: a glyph, then the command's name, the row
    /// filling the palette's width.</summary>
    private Button CommandRow(Control icon, string text, System.Action click)
    {
        var row = new Button { Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { icon, new TextBlock { Text = text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center } },
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 5),
        };
        row.Classes.Add("rb");   // the ribbon's own button style
        row.Click += (_, _) => click();
        return row;
    }

    private static Control Divider() => new Border
    {
        Height = 1, Background = Look.RibbonLine,
        Margin = new Thickness(0, 6),
    };

    private Control BuildPanel()
    {
        // Ten cells with nine gaps between them: 10 × (20 + 3) − 3 = 227 px, the width every row
        // is capped to by taking at most ten colours.
        var panel = new StackPanel { Margin = new Thickness(4, 2), Width = 10 * (Cell + Gap) - Gap };

        if (_allowNone)
        {
            var noneIcon = new Panel
            {
                Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Border { Background = Brushes.White, BorderBrush = SwatchEdge, BorderThickness = new Thickness(1) },
                    new Avalonia.Controls.Shapes.Line
                    {
                        StartPoint = new Point(1, 15), EndPoint = new Point(15, 1),
                        Stroke = new SolidColorBrush(Avalonia.Media.Color.FromRgb(220, 38, 38)), StrokeThickness = 1.5,
                    },
                },
            };
            panel.Children.Add(CommandRow(noneIcon, "No Colour", () => Choose(null)));
            panel.Children.Add(Divider());
        }

        var head = Heading("Colours");
        // A smaller top margin than other headings, as this is the palette's first section or
        // follows a divider.
        head.Margin = new Thickness(0, 2, 0, 4);
        panel.Children.Add(head);

        var grid = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Gap };
        foreach (var (name, c) in Ui.BaseColors)
        {
            // One column: the base colour, then its steps under it.
            var column = new StackPanel();
            column.Children.Add(Swatch(c, name));
            // A 5 px gap parts the base colour from its tints and shades.
            column.Children.Add(new Border { Height = 5 });
            foreach (var (n, sc) in Ui.Steps(name, c)) column.Children.Add(Swatch(sc, n));
            grid.Children.Add(column);
        }
        panel.Children.Add(grid);

        panel.Children.Add(Heading("Standard Colours"));
        panel.Children.Add(Row(Ui.StandardColors));

        // Document-defined named colours, shown when the document declares them.
        var spot = Ui.SpotColors();
        if (spot is { Count: > 0 })
        {
            panel.Children.Add(Heading("Spot Colours"));
            panel.Children.Add(Row(spot.Take(10).Select(s => (s.Item1 + " (spot ink)", s.Item2))));
        }
        var used = Ui.DocumentColors();
        if (used is { Count: > 0 })
        {
            panel.Children.Add(Heading("In This Publication"));
            panel.Children.Add(Row(used.Take(10).Select(c => ("Used in this publication", c))));
        }

        if (Ui.RecentColors.Count > 0)
        {
            panel.Children.Add(Heading("Recent Colours"));
            panel.Children.Add(Row(Ui.RecentColors.Take(10).Select(c => ("Recent", c))));
        }

        // The custom-colour dialog, as the palette's last row.
        panel.Children.Add(Divider());
        var wheelIcon = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
            Fill = new ConicGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Colors.Red, 0), new GradientStop(Colors.Yellow, 0.17),
                    new GradientStop(Colors.Lime, 0.33), new GradientStop(Colors.Cyan, 0.5),
                    new GradientStop(Colors.Blue, 0.67), new GradientStop(Colors.Magenta, 0.83),
                    new GradientStop(Colors.Red, 1),
                },
            },
        };
        panel.Children.Add(CommandRow(wheelIcon, "More Colours…", async () =>
        {
            // Hides the flyout before the dialog opens; a cancelled dialog returns null and leaves
            // the colour unchanged.
            _flyout.Hide();
            // The custom picker needs an owning window; hosted anywhere else the command does
            // nothing.
            if (TopLevel.GetTopLevel(this) is Window w && await Ui.PickCustomColor(w, _current) is { } c)
                Choose(c);
        }));
        return panel;
    }
}
