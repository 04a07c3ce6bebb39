/*
 * Builds the ribbon's controls in code and nests them into tab pages. Buttons, toggles and menu
 * buttons share two content layouts, LargeContent (icon over label) and SmallContent (icon beside
 * label). Every button gets the "rb" style class, and its tooltip defaults to its label. Layout
 * helpers build the page: Tab lines up Group or Sets sections, which hold Rows and Stacks of
 * buttons. Menus and flyouts build their content each time they open, so callers pass factories
 * rather than finished lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Drasalix.App;

// Ribbon widget factories: large buttons (icon over label), small buttons,
// toggles, menus, flyouts and labeled groups.
public static class Rb
{
    private static void Tip(Control c, string? tip)
    {
        // Null or empty text leaves no tooltip, so a button with an empty label and no tip gets
        // none.
        if (!string.IsNullOrEmpty(tip))
        {
            ToolTip.SetTip(c, tip);
        }
    }

    // ---- content templates ----

    private static Control LargeContent(string icon, string label, bool dropDown)
    {
        // The icon sits in a fixed 34-high slot, so labels start at the same height on every large
        // button whatever the icon draws.
        var sp = new StackPanel { Spacing = 2 };
        var slot = new Panel { Height = 34 };
        slot.Children.Add(Icons.Get(icon, 30));
        sp.Children.Add(slot);
        // The label wraps at 84 wide in 13-high lines, and a drop-down button gets a " ▾" suffix.
        sp.Children.Add(new TextBlock
        {
            Text = label + (dropDown ? " ▾" : ""),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 84,
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            LineHeight = 13
        });
        return sp;
    }

    private static Control SmallContent(string? icon, string? label, bool dropDown)
    {
        // Icon and text are both optional, and spacing only applies when both are present.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        if (icon != null) sp.Children.Add(Icons.Get(icon, 16));
        // The text block is added only for a label or a drop-down marker, so icon-only toggles
        // stay compact; a drop-down with a null label shows just " ▾".
        if (!string.IsNullOrEmpty(label) || dropDown)
        {
            sp.Children.Add(new TextBlock { Text = label + (dropDown ? " ▾" : ""), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        }

        return sp;
    }

    // ---- buttons ----

    public static Button Large(string icon, string label, Action click, string? tip = null)
    {
        // Stretch with top content alignment lets large buttons fill the group's row height and
        // keep the icon at the top.
        var b = new Button
        {
            Content = LargeContent(icon, label, false),
            Padding = new Thickness(4, 3),
            MinWidth = 48,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        b.Classes.Add("rb");
        Tip(b, tip ?? label);
        // The sender and event arguments are dropped; the callback takes no parameters.
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Small(string icon, string label, Action click, string? tip = null)
    {
        var b = new Button
        {
            Content = SmallContent(icon, label, false),
            Padding = new Thickness(4, 2),
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        b.Classes.Add("rb");
        Tip(b, tip ?? label);
        b.Click += (_, _) => click();
        return b;
    }

    public static ToggleButton Toggle(string icon, Action<bool> click, string tip, string? label = null)
    {
        // Toggles take a required tip because their label is optional and cannot serve as the
        // default.
        var b = new ToggleButton { Content = SmallContent(icon, label, false), Padding = new Thickness(4, 2), Height = 24 };
        b.Classes.Add("rb");
        Tip(b, tip);
        // Click fires after the toggle has switched, so the callback gets the new checked state.
        b.Click += (_, _) => click(b.IsChecked == true);
        return b;
    }

    public static ToggleButton LargeToggle(string icon, string label, Action<bool> click, string? tip = null)
    {
        var b = new ToggleButton
        {
            Content = LargeContent(icon, label, false),
            Padding = new Thickness(4, 3),
            MinWidth = 48,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        b.Classes.Add("rb");
        Tip(b, tip ?? label);
        // Passes the state after the click, as Toggle does.
        b.Click += (_, _) => click(b.IsChecked == true);
        return b;
    }

    // A button carrying a drop-down context menu (templates gallery, etc.).
    // `items` is evaluated when the menu opens so it stays current.
    public static Button LargeMenu(string icon, string label, Func<IEnumerable<object?>> items, string? tip = null)
    {
        // Same shape as Large, but the drop-down marker tells the user a menu opens instead of an
        // action running.
        var b = new Button
        {
            Content = LargeContent(icon, label, true),
            Padding = new Thickness(4, 3),
            MinWidth = 48,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        b.Classes.Add("rb");
        Tip(b, tip ?? label);
        AttachMenu(b, items);
        return b;
    }

    public static Button SmallMenu(string icon, string label, Func<IEnumerable<object?>> items, string? tip = null)
    {
        // Small counterpart of LargeMenu, with the " ▾" marker after the label.
        var b = new Button
        {
            Content = SmallContent(icon, label, true),
            Padding = new Thickness(4, 2),
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        b.Classes.Add("rb");
        Tip(b, tip ?? label);
        AttachMenu(b, items);
        return b;
    }

    private static void AttachMenu(Button b, Func<IEnumerable<object?>> items)
    {
        // A new ContextMenu is built on every click. items() runs then, and ToList fixes the
        // entries for that opening. The menu opens below the button, aligned to its left edge.
        b.Click += (_, _) =>
        {
            var menu = new ContextMenu
            {
                ItemsSource = items().ToList(),
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                PlacementTarget = b
            };
            // Each click replaces the previous menu held in Tag.
            b.Tag = menu; // keep a reference while it is open
            menu.Open(b);
        };
    }

    // A large button that opens a flyout panel (colour picker, etc.).
    public static Button LargeFlyout(string icon, string label, Func<Control> content, string? tip = null)
    {
        var b = new Button
        {
            Content = LargeContent(icon, label, true),
            Padding = new Thickness(4, 3),
            MinWidth = 48,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        b.Classes.Add("rb");
        Tip(b, tip ?? label);
        // Opens below the button, aligned to its left edge, like the menus.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The content factory runs on every opening, so the panel always reflects current state;
        // nothing is cached between openings.
        flyout.Opening += (_, _) => flyout.Content = content();
        b.Flyout = flyout;
        return b;
    }

    // ---- menu items ----

    public static MenuItem Item(string header, Action? click, string? icon = null, string? gesture = null, bool enabled = true, bool check = false)
    {
        // A disabled item still shows its icon and gesture but cannot be clicked.
        var mi = new MenuItem { Header = header, IsEnabled = enabled };
        // check wins over icon: a checked item shows the tick and ignores any icon given. The
        // "checked" tag marks it for code that reads Tag.
        if (check)
        {
            mi.Icon = Icons.Get("Check", 16);
            mi.Tag = "checked";
        }
        else if (icon != null)
        {
            mi.Icon = Icons.Get(icon, 16);
        }

        if (gesture != null)
        {
            // Gestures are written with "Ctrl"; on macOS it becomes "Cmd" before parsing, so
            // "Ctrl+S" is shown as "Cmd+S".
            mi.InputGesture = KeyGesture.Parse(gesture.Replace("Ctrl", OperatingSystem.IsMacOS() ? "Cmd" : "Ctrl"));
        }

        // A null click leaves the item without a handler.
        if (click != null)
        {
            mi.Click += (_, _) => click();
        }

        return mi;
    }

    // ---- layout groups ----

    // Three tier rows stacked vertically.
    public static StackPanel Stack(params Control[] items)
    {
        // Rows stack top-aligned with 1 pixel between them.
        var sp = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(1, 0) };
        foreach (var i in items)
        {
            sp.Children.Add(i);
        }

        return sp;
    }

    public static CheckBox Check(string label, bool on, Action<bool> changed)
    {
        // IsChecked is set here, before the IsCheckedChanged handler is attached further down, so
        // building the box does not call changed.
        var cb = new CheckBox
        {
            Content = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            IsChecked = on,
            MinHeight = 0,
            Height = 22,
            Padding = new Thickness(4, 0, 0, 0),
            Margin = new Thickness(2, 0)
        };

        // De-chrome the box: a calm white square with a light-grey border and a solid
        // brand-blue tick when checked, dimmed while disabled, so even a row of check
        // boxes sits quietly in the ribbon instead of bristling with heavy widgets.
        cb.Template = new FuncControlTemplate<CheckBox>((c, scope) =>
        {
            // Fresh brushes are made each time the template is applied and only the closures below
            // use them.
            var line = new SolidColorBrush(Color.FromRgb(122, 122, 122));
            var brand = new SolidColorBrush(Color.FromRgb(31, 95, 191));
            var box = new Border
            {
                Width = 15,
                Height = 15,
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The tick path is laid out in the same 15-by-15 space as the box, so both overlay
            // exactly in the grid.
            var tick = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M 3.5,7.5 L 6.3,10.3 L 11.5,4.5"),
                Stroke = Brushes.White,
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Width = 15,
                Height = 15
            };
            // All visual state comes from the control: checked gives a brand-filled box with a
            // visible tick, unchecked a white box with a grey border, and disabled halves the
            // box's opacity.
            void Paint()
            {
                bool on = c.IsChecked == true;
                box.Background = on ? brand : Brushes.White;
                box.BorderBrush = on ? brand : line;
                tick.IsVisible = on;
                box.Opacity = c.IsEnabled ? 1 : 0.5;
            }

            // Only IsChecked and IsEnabled changes trigger a repaint. The first Paint call below
            // sets the look before any change occurs.
            c.PropertyChanged += (_, e) =>
            {
                if (e.Property == ToggleButton.IsCheckedProperty || e.Property == InputElement.IsEnabledProperty)
                {
                    Paint();
                }
            };
            Paint();

            var graphics = new Grid
            {
                Width = 15,
                Height = 15,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            graphics.Children.Add(box);
            graphics.Children.Add(tick);
            // The presenter shows the control's content as it is when the template is applied, and
            // it is registered under the standard presenter name.
            var presenter = new ContentPresenter
            {
                Content = c.Content,
                VerticalAlignment = VerticalAlignment.Center
            };
            scope.Register("PART_ContentPresenter", presenter);

            // A transparent background makes the whole row, gaps included, hit-testable, so
            // clicking beside the box or label still toggles it.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = Brushes.Transparent
            };
            row.Children.Add(graphics);
            row.Children.Add(presenter);
            return row;
        });
        // Fires on every change of IsChecked, including ones made in code, passing false for
        // unchecked.
        cb.IsCheckedChanged += (_, _) => changed(cb.IsChecked == true);
        return cb;
    }

    // Tiers stacked horizontally: e.g. one large button beside a column of smalls.
    public static StackPanel Row(params Control[] items)
    {
        // Items sit side by side with 1 pixel between them, such as a large button beside a Stack
        // of small ones.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        foreach (var i in items)
        {
            sp.Children.Add(i);
        }

        return sp;
    }

    // A named ribbon group. `launcher`, if given, adds a small ↘ at its corner
    // opening the related dialog. Items sit side by side in a height-capped row.
    public static Control Group(string label, Action? launcher, params Control[] items)
    {
        // The item row is held at 70 high and the footer at 18, so every group is the same height
        // whatever its items.
        var rows = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = 70, Margin = new Thickness(4, 3, 4, 0) };
        foreach (var i in items)
        {
            rows.Children.Add(i);
        }

        var footer = new DockPanel { Height = 18, Margin = new Thickness(4, 0) };
        if (launcher != null)
        {
            // The launcher is docked right before the label is added, so the label takes the rest
            // of the footer and stays centred in it.
            var l = new Button
            {
                Content = new TextBlock { Text = "↘", FontSize = 10 },
                Padding = new Thickness(2, 0),
                Height = 16,
                Width = 16
            };
            l.Classes.Add("rb");
            // The tooltip uses the lower-cased label, so a "Font" group reads "More font options".
            ToolTip.SetTip(l, "More " + label.ToLowerInvariant() + " options");
            l.Click += (_, _) => launcher();
            DockPanel.SetDock(l, Dock.Right);
            footer.Children.Add(l);
        }

        footer.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = Look.GroupLabel,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Only a right border is drawn, which separates each group from the next one in the tab.
        var group = new Border
        {
            BorderBrush = Look.RibbonLine,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Margin = new Thickness(0, 4),
            Child = new StackPanel { Children = { rows, footer } }
        };
        return group;
    }

    // Sets stacked vertically, divided by thin horizontal lines, inside a
    // bordered ribbon section.
    public static Control Sets(params Control[] sets)
    {
        // Separators go only between sets: three sets get two lines, one set gets none, and no
        // sets leave an empty bordered section.
        var panel = new StackPanel { Margin = new Thickness(6, 4, 8, 4), VerticalAlignment = VerticalAlignment.Top };
        for (int i = 0; i < sets.Length; i++)
        {
            if (i > 0)
            {
                panel.Children.Add(new Border { Height = 1, Background = Look.SeparatorLine, Margin = new Thickness(0, 5) });
            }

            panel.Children.Add(sets[i]);
        }

        // Uses the same right border as Group, so a Sets section and a group look alike side by
        // side.
        return new Border
        {
            BorderBrush = Look.RibbonLine,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Margin = new Thickness(0, 4),
            Child = panel
        };
    }

    // ---- tab page ----

    public static StackPanel Tab(params Control[] groups)
    {
        // Sections go left to right with no spacing; their own right borders and margins separate
        // them.
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var g in groups)
        {
            sp.Children.Add(g);
        }

        return sp;
    }
}
