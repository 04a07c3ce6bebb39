using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Drasalix.App;

/// <summary>
/// The Word-style editable size box: a font size, both on the character sheet and
/// on block properties. You type the number, or pick from the list.
/// </summary>
public sealed class SizeBox : Border
{
    /// <summary>
    /// Offered in the drop-down list in this order; a typed size need not be one of them.
    /// </summary>
    public static readonly double[] Sizes = [6, 7, 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 60, 72, 96];

    private readonly TextBox _text;
    private readonly Button _arrow;
    private double? _value;

    /// Fired when a size is chosen: a typed size that differs, or any pick from the list.
    public event Action<double>? Chosen;

    /// Fired on Enter and on losing the field: commit whatever is displayed.
    public event Action? Committed;

    public SizeBox()
    {
        _text = new TextBox
        {
            Width = 36, MinWidth = 0, MinHeight = 0, Height = 22,
            Padding = new Thickness(6, 0, 0, 0), FontSize = 12,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The fluent TextBox repaints on these subscripts - they override a local
        // Background = Transparent. Replacing the brushes is the only way.
        foreach (var key in new[] { "TextControlBackgroundPointerOver", "TextControlBackgroundFocused",
            "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused" })
            _text.Resources[key] = Brushes.Transparent;
        _text.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);

        _arrow = new Button
        {
            Classes = { "rb" }, Width = 22, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Focusable = false,
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = StreamGeometry.Parse("M0,0 L4,4 L8,0"), Stroke = Look.IconBrush, StrokeThickness = 1.2,
                Width = 8, Height = 4, VerticalAlignment = VerticalAlignment.Center,
            },
        };

        ToolTip.SetTip(this, "Font size");
        _arrow.Click += (_, _) => OpenList();
        // Selecting on focus lets a new number replace the old one without deleting it first.
        _text.GotFocus += (_, _) => _text.SelectAll();
        // Losing focus commits as well, so Enter and then a click elsewhere commits twice; the
        // second pass finds no change and raises only Committed.
        _text.LostFocus += (_, _) => Commit();
        _text.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Commit(); e.Handled = true; }
            else if (e.Key == Key.Escape) { Show(_value); Committed?.Invoke(); e.Handled = true; }
            else if (e.Key == Key.Down) { OpenList(); e.Handled = true; }
        };

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(_text);
        bar.Children.Add(_arrow);

        Height = 24;
        Background = Brushes.White;
        BorderBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(3);
        VerticalAlignment = VerticalAlignment.Center;
        Child = bar;

        // Controls are not templated in the visual tree off-screen, and the grey
        // has no other job: a box you cannot type into must still read as off.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsEnabledProperty)
                Opacity = IsEnabled ? 1 : 0.5;
        };
    }

    /// The text exactly as the user typed it.
    public string Text { get => _text.Text ?? ""; set => _text.Text = value; }

    /// The size shown, or null for a mix.
    public double? Number => _value;

    /// Display a selection's value; null shows an empty box (a mix).
    public void Show(double? size) { _value = size; _text.Text = size is { } s ? Format(s) : ""; }

    /// <summary>
    /// The invariant culture keeps the separator a dot, matching what Commit parses back; 10.5
    /// shows as "10.5" and 12 as "12".
    /// </summary>
    private static string Format(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    public void Commit()
    {
        // A comma is read as a decimal point, so "10,5" means 10.5. It also turns "1,000" into 1.
        if (!double.TryParse(Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0)
        {
            // Non-numbers, zero and negatives never raise Chosen; only Committed is skipped too,
            // since this returns early.
            Show(_value); // garbage snaps back to what was there
            return;
        }
        // Word snaps to the half point and clamps instead of refusing 0.3 or 2000.
        v = Math.Round(v * 2) / 2;
        v = Math.Clamp(v, 1, 999);
        // With no baseline (a mixed selection shows empty), any valid size counts as a change.
        bool changed = _value is not { } cur || Math.Abs(cur - v) > 0.01;
        Show(v);
        if (changed) Chosen?.Invoke(v);
        Committed?.Invoke();
    }

    private void OpenList()
    {
        // The items are rebuilt on every open so the bold entry tracks the current value.
        var items = Sizes.Select(sz =>
        {
            var m = new MenuItem { Header = Format(sz), FontSize = 12, MinHeight = 0, Padding = new Thickness(10, 3) };
            if (_value is { } cur && Math.Abs(cur - sz) < 0.01) m.FontWeight = FontWeight.Bold;
            // A pick always raises Chosen, even when it equals the current size.
            m.Click += (_, _) => { Show(sz); Chosen?.Invoke(sz); Committed?.Invoke(); };
            return (object)m;
        }).ToList();
        var menu = new ContextMenu
        {
            ItemsSource = items,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            PlacementTarget = this,
            MinWidth = Bounds.Width,
            MaxHeight = 420,
        };
        // Tag holds the menu so it stays referenced while it is open.
        Tag = menu; // keep it reachable
        menu.Open(this);
    }
}
