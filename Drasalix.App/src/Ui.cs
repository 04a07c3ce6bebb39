using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using SkiaSharp;
using Color = Drasalix.Core.Ir.Color;

namespace Drasalix.App;

/// <summary>The small pieces every window is built from: buttons, message boxes, pickers, banners
/// and the colour palette.</summary>
public static class Ui
{
    /// <summary>Which button closed a question; closing the window counts as Cancel.</summary>
    public enum Answer { Yes, No, Cancel }

    /// <summary>A ".std" button; a width above 0 is the least it takes.</summary>
    public static Button Btn(string text, Action click, string? tip = null, double width = 0)
    {
        var b = new Button { Content = text, MinWidth = width };
        b.Classes.Add("std");
        if (tip != null) ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    public static async Task Info(Window owner, string title, string text) =>
        await Message(owner, title, text, false, ("OK", Answer.Yes));

    /// <summary>Logs the error, then tells the user what went wrong.</summary>
    public static Task Error(Window owner, string title, Exception ex)
    {
        AppLog.Write(title, ex);
        return Info(owner, title, ex.Message);
    }

    /// <summary>A question with a Yes button, a No button when <paramref name="no"/> is given, and
    /// Cancel when asked for or when there is no No. A dangerous Yes is red and not the default.</summary>
    public static Task<Answer> Ask(Window owner, string title, string text, string yes, string? no = null,
        bool allowCancel = false, bool dangerous = false)
    {
        var choices = new List<(string, Answer)> { (yes, Answer.Yes) };
        if (no != null) choices.Add((no, Answer.No));
        if (allowCancel || no == null) choices.Add(("Cancel", Answer.Cancel));
        return Message(owner, title, text, dangerous, choices.ToArray());
    }

    static async Task<Answer> Message(Window owner, string title, string text, bool dangerous,
        params (string Text, Answer Value)[] choices)
    {
        var answer = Answer.Cancel;
        var dlg = Dialogs.Make(title, 440);
        var buttons = choices.Select(c => Btn(c.Text, () => { answer = c.Value; dlg.Close(); }, null, 80)).ToArray();
        if (dangerous) buttons[0].Foreground = Brushes.Firebrick;
        else buttons[0].IsDefault = true;
        // Esc closes like the window's own close button, which answers Cancel.
        dlg.KeyDown += (_, e) => { if (e.Key == Key.Escape) dlg.Close(); };
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(Dialogs.Buttons(buttons));
        dlg.Content = body;
        await dlg.ShowDialog(owner);
        return answer;
    }

    public static async Task<string?> PickFolder(Window owner, string title)
    {
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <summary>The "More Colours…" dialog; null when cancelled.</summary>
    public static async Task<Color?> PickCustomColor(Window owner, Color? start)
    {
        Color? result = null;
        var dlg = Dialogs.Make("Colours", 520);
        var s = start ?? Color.Black;
        var view = new ColorView
        {
            Color = Avalonia.Media.Color.FromRgb(s.R, s.G, s.B),
            IsAlphaEnabled = false, IsAlphaVisible = false,
        };
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(view);
        body.Children.Add(Dialogs.Buttons(
            Btn("OK", () => { var c = view.Color; result = new Color(c.R, c.G, c.B); dlg.Close(); }, null, 80),
            Btn("Cancel", dlg.Close, null, 80)));
        dlg.Content = body;
        await dlg.ShowDialog(owner);
        return result;
    }

    /// <summary>A copy of a Skia bitmap that Avalonia can show.</summary>
    public static Bitmap ToBitmap(SKBitmap source)
    {
        var bitmap = new WriteableBitmap(new PixelSize(source.Width, source.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var target = bitmap.Lock())
        using (var pixels = source.PeekPixels())
            pixels.ReadPixels(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
                target.Address, target.RowBytes);
        return bitmap;
    }

    public static IBrush Brush(Color c) => new SolidColorBrush(Avalonia.Media.Color.FromArgb(c.A, c.R, c.G, c.B));

    public static ColorButton ColorButton(string label, Action<Color?> pick, string tip, bool allowNone = false,
        string? iconName = null) => new(label, pick, tip, allowNone, iconName);

    /// <summary>A button on an info bar.</summary>
    public static Button InfoButton(string text, Action click, string? tip = null) => Btn(text, click, tip);

    /// <summary>The ✕ that hides an info bar.</summary>
    public static Button DismissButton(Action click) => CloseX(click, "Hide");

    /// <summary>A strip across the window with a message and its buttons; hidden until shown.</summary>
    public static Border InfoBar(TextBlock text, params Control[] actions)
    {
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 0, 0) };
        foreach (var a in actions) buttons.Children.Add(a);
        var row = new DockPanel { Margin = new Thickness(12, 6) };
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        row.Children.Add(text);
        return new Border
        {
            Background = Look.AccentLight, BorderBrush = Look.RibbonLine, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = row, IsVisible = false,
        };
    }

    /// <summary>The small ✕ in a pane's header.</summary>
    public static Button CloseX(Action click, string tip)
    {
        var b = new Button { Content = "✕", FontSize = 12, Padding = new Thickness(6, 2), VerticalAlignment = VerticalAlignment.Center };
        b.Classes.Add("rb");
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A strip on a pane's edge that drags <paramref name="target"/>'s width between
    /// <paramref name="min"/> and <paramref name="max"/>; on the right edge dragging right widens
    /// it, on the left edge dragging left does.</summary>
    public static Control ResizeGrip(Control target, double min, double max, bool rightEdge)
    {
        var grip = new Border { Width = 5, Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.SizeWestEast) };
        double? startX = null;
        double startWidth = 0;
        // Positions are taken in the window, because the grip itself moves as the pane changes size.
        double X(PointerEventArgs e) => e.GetPosition(TopLevel.GetTopLevel(grip)).X;
        grip.PointerPressed += (_, e) =>
        {
            startX = X(e);
            startWidth = target.Bounds.Width;
            e.Pointer.Capture(grip);
            e.Handled = true;
        };
        grip.PointerMoved += (_, e) =>
        {
            if (startX is not { } x0) return;
            var dx = X(e) - x0;
            target.Width = Math.Clamp(startWidth + (rightEdge ? dx : -dx), min, max);
        };
        grip.PointerReleased += (_, e) => { startX = null; e.Pointer.Capture(null); };
        return grip;
    }

    /// <summary>A thin upright line between ribbon buttons.</summary>
    public static Control Sep() => new Border { Width = 1, Margin = new Thickness(4, 3), Background = Look.RibbonLine };

    // ---- the palette ----

    /// <summary>The top row of the palette; each has its lighter and darker steps under it.</summary>
    public static readonly (string Name, Color Colour)[] BaseColors =
    {
        ("White", new(255, 255, 255)), ("Black", new(0, 0, 0)), ("Grey", new(0x80, 0x80, 0x80)),
        ("Navy", new(0x1F, 0x2A, 0x44)), ("Blue", new(0x1D, 0x5F, 0xB4)), ("Red", new(0xC8, 0x10, 0x2E)),
        ("Green", new(0x00, 0x8A, 0x4C)), ("Gold", new(0xF2, 0xA9, 0x00)), ("Purple", new(0x6A, 0x2C, 0x91)),
        ("Teal", new(0x00, 0x9C, 0xBD)),
    };

    public static readonly (string Name, Color Colour)[] StandardColors =
    {
        ("Dark Red", new(0xC0, 0, 0)), ("Red", new(0xFF, 0, 0)), ("Orange", new(0xFF, 0xC0, 0)),
        ("Yellow", new(0xFF, 0xFF, 0)), ("Light Green", new(0x92, 0xD0, 0x50)), ("Green", new(0, 0xB0, 0x50)),
        ("Light Blue", new(0, 0xB0, 0xF0)), ("Blue", new(0, 0x70, 0xC0)), ("Dark Blue", new(0, 0x20, 0x60)),
        ("Purple", new(0x70, 0x30, 0xA0)),
    };

    /// <summary>Five steps of a colour: a light colour only gets darker, a dark one only lighter,
    /// the rest three lighter and two darker.</summary>
    public static IEnumerable<(string Name, Color Colour)> Steps(string name, Color c)
    {
        int lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
        double[] steps = lum > 200 ? [-0.05, -0.15, -0.25, -0.35, -0.5]
            : lum < 40 ? [0.5, 0.35, 0.25, 0.15, 0.05]
            : [0.8, 0.6, 0.4, -0.25, -0.5];
        foreach (var p in steps)
        {
            byte Mix(byte v) => (byte)Math.Round(p > 0 ? v + (255 - v) * p : v * (1 + p));
            yield return ($"{name}, {(p > 0 ? "Lighter" : "Darker")} {Math.Abs(p) * 100:0}%", new Color(Mix(c.R), Mix(c.G), Mix(c.B)));
        }
    }

    /// <summary>The open publication's spot inks, by name; the main window hands in its own.</summary>
    public static Func<IReadOnlyList<(string, Color)>> SpotColors { get; set; } = () => [];

    /// <summary>The colours most used in the open publication; the main window hands in its own.</summary>
    public static Func<IReadOnlyList<Color>> DocumentColors { get; set; } = () => [];

    /// <summary>Colours picked lately, newest first.</summary>
    public static readonly List<Color> RecentColors = [];

    public static void Remember(Color c)
    {
        RecentColors.RemoveAll(x => x.R == c.R && x.G == c.G && x.B == c.B);
        RecentColors.Insert(0, c);
        if (RecentColors.Count > 10) RecentColors.RemoveAt(10);
    }
}
