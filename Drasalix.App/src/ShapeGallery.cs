using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Writers.Rendering;
using SkiaSharp;
using Color = Avalonia.Media.Color;

namespace Drasalix.App;

/// <summary>
/// The insert catalogue as clickable tiles: each tile draws its own shape, so the
/// user sees what they will get before they drag it onto a page.
/// </summary>
public static class ShapeGallery
{
    /// <summary>One cached thumbnail per shape: drawn once, through the same Skia
    /// renderer the page uses, so an arrow in the gallery looks like an arrow.</summary>
    private static readonly Dictionary<string, Bitmap> Icons = [];

    public static Bitmap Icon(ShapeDef s)
    {
        // The cache is keyed by name only, so two shapes with the same name share one icon, and
        // icons are never evicted.
        if (Icons.TryGetValue(s.Name, out var cached))
        {
            return cached;
        }

        // 45720 EMU is a twentieth of an inch, so ten of them make a half-inch page; the pad of
        // 45000 on each side leaves an extent of 367200.
        const long size = 45720L * 10L;            // half-inch square, showing the whole shape
        var doc = EditorDocument.New(size, size);
        var page = doc.Doc.Pages[0];
        const long pad = 45000L;
        var extent = size - 2 * pad;
        // A line runs from bottom-left to top-right: the negative height flips the box so the
        // drawn segment rises, filling the same square as a closed shape.
        var box = s.IsLine ? new RectEmu(pad, size - pad, extent, -extent) : new RectEmu(pad, pad, extent, extent);
        if (s.Group == "Callouts")
        {
            // Callouts keep three quarters of the height for the bubble, which leaves the bottom
            // quarter for the tail to reach its tip inside the icon.
            box = new RectEmu(pad, pad, extent, extent * 3 / 4); // bubble up, tail to its tip
        }

        var id = Operations.InsertShape(doc, page, s, box);
        if (doc.Find(id) is ShapeElement shape && shape.Stroke is { } stroke)
        {
            // Only shapes with a stroke are touched; a fill-only shape keeps its default look.
            stroke.Width = 19050L;                 // 1.5 pt reads in a 24 px icon
        }

        // The surface is 48 px and the scale of 48/36 maps the renderer's output onto it, so a
        // page half an inch wide fills the whole tile.
        using var surface = SKSurface.Create(new SKImageInfo(48, 48));
        surface.Canvas.Clear(SKColors.Transparent);
        surface.Canvas.Scale(48f / 36f);
        new SkiaPageRenderer(doc.Doc, true).RenderContent(surface.Canvas, page);
        using var image = surface.Snapshot();
        using var pixels = SKBitmap.FromImage(image);
        var bitmap = Ui.ToBitmap(pixels);
        Icons[s.Name] = bitmap;
        return bitmap;
    }

    private static Button IconButton(ShapeDef s, Action click, double size = 32)
    {
        var image = new Image { Source = Icon(s), Width = size - 6, Height = size - 6 };
        var button = new Button { Content = image, Width = size + 4, Height = size + 4, Padding = new Thickness(2),
                                  Margin = new Thickness(1), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        ToolTip.SetTip(button, s.Name);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// One ribbon button, drawn as the shape it inserts. Such a button needs no
    /// Shapes flyout: one click arms the tool and the next drag places the shape,
    /// which is the two-step flow the controls above already use.
    /// </summary>
    public static Button QuickButton(string tip, ShapeDef s, Action<ShapeDef> pick)
    {
        // The smaller size of 22 keeps the tile on the ribbon's line; the tip given here replaces
        // the shape name that IconButton set.
        var button = IconButton(s, () => pick(s), 22);
        ToolTip.SetTip(button, tip);
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    /// <summary>Ribbon button with a dropdown of every shape, grouped.</summary>
    public static Button Button(Action<ShapeDef> pick)
    {
        var button = new Button { Content = "Shapes ▾", Padding = new Thickness(8, 4), Margin = new Thickness(1),
                                  VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(button, "Insert a shape: pick one, then drag on the page (Shift keeps proportions)");
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The panel is rebuilt on each opening, so every open shows fresh tiles drawn from the
        // cached icons; hiding first lets the pick run with the flyout already gone.
        flyout.Opening += (_, _) => flyout.Content = Panel(s => { flyout.Hide(); pick(s); });
        button.Flyout = flyout;
        return button;
    }

    public static Control Panel(Action<ShapeDef> pick)
    {
        var root = new StackPanel { Margin = new Thickness(8), Width = 388 };
        foreach (var group in ShapeCatalog.Groups)
        {
            root.Children.Add(new TextBlock { Text = group, FontWeight = FontWeight.SemiBold,
                                              Margin = new Thickness(2, 6, 0, 2), Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)) });
            var wrap = new WrapPanel();
            foreach (var s in ShapeCatalog.All.Where(x => x.Group == group))
            {
                // The pick uses this local copy inside its closure.
                var shape = s;
                // The empty action is a placeholder, because the real handler below needs the
                // button itself to find its popup.
                var button = IconButton(s, () => { });
                button.Click += (_, _) =>
                {
                    // Closing the enclosing popup lets the same panel work inside any popup host;
                    // outside one, the pick still runs.
                    if (button.FindLogicalAncestorOfType<Popup>() is { } popup)
                    {
                        popup.IsOpen = false;
                    }
                    pick(shape);
                };
                wrap.Children.Add(button);
            }
            root.Children.Add(wrap);
        }
        // The height cap makes a long catalogue scroll rather than grow past the screen.
        return new ScrollViewer { Content = root, MaxHeight = 520 };
    }
}
