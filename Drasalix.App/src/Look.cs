/*
 * Sets up the app's colors as static brushes and builds three Avalonia style sets from them:
 * tooltip timing, the ".std" button look and the ribbon button look. Each method makes a new
 * Styles collection on every call and fills it through small local helpers. Those helpers mostly
 * pair a base style on a class selector with state styles for pseudo-classes such as :pointerover
 * or :pressed. The state styles set their colors on the template part PART_ContentPresenter.
 * Within each collection, later styles win over earlier ones of equal weight, so the order of the
 * Add and helper calls matters.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Drasalix.App;

// Avalonia's Styles, not the global namespace Styles of the writers.
using Styles = Avalonia.Styling.Styles;

/// <summary>
/// Theme palette and shared control looks in the style of a classic office
/// ribbon: mid-blue chrome, a light workspace and a warm contextual tab color.
/// </summary>
public static class Look
{
    /// <summary>
    /// Font size for ".std" buttons and toggles in StandardStyles.
    /// </summary>
    public const double BodySize = 12.5;

    public const double SmallSize = 11.5;

    // ---- palette --------------------------------------------------------
    public static readonly Color AccentColor = Color.FromRgb(0x1D, 0x5F, 0xB4);
    public static readonly Color AccentDarkColor = Color.FromRgb(0x16, 0x4A, 0x8C);
    public static readonly Color AccentLightColor = Color.FromRgb(0xDC, 0xE8, 0xF7);

    /// <summary>
    /// Static initializers run in textual order, so the Color fields above must stay declared
    /// before the brushes that read them; moved below, these brushes would be built from
    /// default(Color).
    /// </summary>
    public static readonly IBrush Accent = new SolidColorBrush(AccentColor);
    public static readonly IBrush AccentDark = new SolidColorBrush(AccentDarkColor);
    public static readonly IBrush AccentLight = new SolidColorBrush(AccentLightColor);

    /// <summary>
    /// Used as the hover background of a selected ".tab" button, with Accent text.
    /// </summary>
    public static readonly IBrush RibbonBack = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5));
    /// <summary>
    /// Border color of a disabled ".std" button.
    /// </summary>
    public static readonly IBrush RibbonLine = new SolidColorBrush(Color.FromRgb(0xD6, 0xD6, 0xD6));
    public static readonly IBrush SeparatorLine = new SolidColorBrush(Color.FromRgb(0xBF, 0xC7, 0xD3));

    /// <summary>
    /// Hover and Pressed serve ".rb" controls as both background and border, so the 1px border
    /// merges with the fill.
    /// </summary>
    public static readonly IBrush Hover = new SolidColorBrush(Color.FromRgb(0xE3, 0xE3, 0xE3));
    public static readonly IBrush Pressed = new SolidColorBrush(Color.FromRgb(0xC9, 0xC9, 0xC9));
    /// <summary>
    /// Fill for a pressed ".std" button, a checked ".std" toggle and a checked ".rb" toggle.
    /// </summary>
    public static readonly IBrush Checked = new SolidColorBrush(Color.FromRgb(0xC9, 0xDB, 0xF2));
    public static readonly IBrush CheckedBorder = new SolidColorBrush(Color.FromRgb(0x86, 0xAD, 0xE0));

    /// <summary>
    /// Foreground of a checked ".rb" toggle, hovered or not.
    /// </summary>
    public static readonly IBrush IconBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A));
    /// <summary>
    /// Text color of a disabled ".std" button.
    /// </summary>
    public static readonly IBrush GroupLabel = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));

    public static readonly IBrush Workspace = new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xE4));
    public static readonly IBrush Contextual = new SolidColorBrush(Color.FromRgb(0xF2, 0xC8, 0x4B));
    public static readonly IBrush BodyText = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B));

    // ---- shared control looks -------------------------------------------

    /// <summary>
    /// Common ToolTip behaviour (bottom placement, 650 ms delay) on each listed control type.
    /// </summary>
    public static Styles ToolTipStyles()
    {
        // Collection that ForType fills; the caller gets this instance.
        var s = new Styles();

        // Adds one style per call; T must be a Control, and the selector matches that exact type
        // only.
        void ForType<T>() where T : Control
        {
            var style = new Style(x => x.OfType<T>());
            style.Setters.Add(new Setter(ToolTip.PlacementProperty, PlacementMode.Bottom));
            // Written as a double literal to match the double-typed VerticalOffset property.
            style.Setters.Add(new Setter(ToolTip.VerticalOffsetProperty, 10.0));
            // Show delays are in milliseconds: 650 before the first tooltip, then 120 when moving
            // on to the next one.
            style.Setters.Add(new Setter(ToolTip.ShowDelayProperty, 650));
            style.Setters.Add(new Setter(ToolTip.BetweenShowDelayProperty, 120));
            s.Add(style);
        }

        // OfType matches the exact type, not derived ones, so ToggleButton, CheckBox, RadioButton
        // and RepeatButton each need their own entry, even though they derive from Button.
        ForType<Button>();
        ForType<ToggleButton>();
        ForType<CheckBox>();
        ForType<RadioButton>();
        ForType<ComboBox>();
        ForType<TextBox>();
        ForType<Slider>();
        ForType<RepeatButton>();
        ForType<Border>();
        ForType<Image>();
        ForType<TextBlock>();
        ForType<StackPanel>();
        return s;
    }

    /// <summary>
    /// ".std" buttons and toggles: flat blue chrome with blue text; the
    /// template's content presenter (and its background) is targeted.
    /// </summary>
    public static Styles StandardStyles()
    {
        var s = new Styles();

        // h is a pseudo-class such as ":pointerover"; the style needs both the std class and that
        // state before it colors the template's presenter.
        void State(string h, IBrush back, IBrush border, IBrush fore)
        {
            s.Add(new Style(x => x.OfType<Button>().Class("std").Class(h)
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, back),
                    new Setter(ContentPresenter.BorderBrushProperty, border),
                    new Setter(ContentPresenter.ForegroundProperty, fore),
                },
            });
        }

        // Base look set on the control itself; the state styles below override only the
        // presenter's colors.
        s.Add(new Style(x => x.OfType<Button>().Class("std"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Accent),
                new Setter(TemplatedControl.BorderBrushProperty, Accent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Avalonia.Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new Avalonia.CornerRadius(5)),
                new Setter(TemplatedControl.PaddingProperty, new Avalonia.Thickness(12, 3)),
                new Setter(TemplatedControl.FontSizeProperty, BodySize),
                new Setter(Layoutable.MinHeightProperty, 28.0),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            },
        });
        // Added in this order, so when a button is both hovered and pressed, the later :pressed
        // style wins.
        State(":pointerover", AccentLight, Accent, Accent);
        State(":pressed", Checked, Accent, Accent);
        // Disabled keeps the fill transparent and grays the border and text with RibbonLine and
        // GroupLabel.
        State(":disabled", Brushes.Transparent, RibbonLine, GroupLabel);

        // ToggleButton.std: identical blue chrome to .std buttons, plus checked
        s.Add(new Style(x => x.OfType<ToggleButton>().Class("std"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Accent),
                new Setter(TemplatedControl.BorderBrushProperty, Accent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Avalonia.Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new Avalonia.CornerRadius(5)),
                new Setter(TemplatedControl.FontSizeProperty, BodySize),
                new Setter(Layoutable.MinHeightProperty, 28.0),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            },
        });
        // Builds one presenter style per state; :checked comes after :pointerover, so a checked
        // toggle under the pointer keeps the Checked fill.
        foreach (var (pseudo, back) in
            new[] { (":pointerover", AccentLight), (":checked", Checked) })
        {
            s.Add(new Style(x => x.OfType<ToggleButton>().Class("std").Class(pseudo)
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, back),
                    new Setter(ContentPresenter.BorderBrushProperty, Accent),
                    new Setter(ContentPresenter.ForegroundProperty, Accent),
                },
            });
        }
        return s;
    }

    /// <summary>
    /// The ribbon look: flat icon buttons with the mouse-over /
    /// pressed / checked states.
    /// </summary>
    public static Styles RibbonStyles()
    {
        // Owner, declared at the end of this method, captures this collection; it is assigned
        // before the first Owner call.
        var s = new Styles();

        // flat by default for buttons and toggles alike
        foreach (var cls in new[] { "rb", "tab" })
        {
            // The same flat setters are added for Button and for ToggleButton because OfType does
            // not cover derived types. The 1px transparent border keeps the size fixed when a
            // state later colors it.
            s.Add(new Style(x => x.OfType<Button>().Class(cls))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Avalonia.Thickness(1)),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.CornerRadiusProperty, new Avalonia.CornerRadius(2)),
                },
            });
            s.Add(new Style(x => x.OfType<ToggleButton>().Class(cls))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Avalonia.Thickness(1)),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.CornerRadiusProperty, new Avalonia.CornerRadius(2)),
                },
            });
        }

        // Each selector function yields one pair of disabled styles: 40% opacity on the control
        // and a transparent presenter fill and border.
        foreach (Func<Selector, Selector> owner in new Func<Selector, Selector>[]
        {
            x => x.OfType<Button>().Class("rb"),
            x => x.OfType<ToggleButton>().Class("rb"),
        })
        {
            s.Add(new Style(x => owner(x).Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.4),
                },
            });
            // Owner calls owner(x) and then appends ":disabled" and the template presenter to the
            // selector.
            Owner(owner, ":disabled", Brushes.Transparent, Brushes.Transparent);
        }
        // disabled ComboBox: the box itself is dimmed
        s.Add(new Style(x => x.OfType<ComboBox>().Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.5),
            },
        });
        // Selected list items get the light accent fill on their presenter.
        s.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, AccentLight),
            },
        });
        // A separate style for the selected-and-hovered state keeps the selected fill while the
        // pointer is over the item.
        s.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected")
            .Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, AccentLight),
            },
        });
        // Background and border get the same brush and no foreground is passed, so the text color
        // stays whatever other styles set.
        Owner(x => x.OfType<Button>().Class("rb"), ":pointerover", Hover, Hover);
        Owner(x => x.OfType<Button>().Class("rb"), ":pressed", Pressed, Pressed);
        Owner(x => x.OfType<ToggleButton>().Class("rb"), ":pointerover", Hover, Hover);
        // Checked ".rb" toggles also get a darker border and the icon foreground.
        Owner(x => x.OfType<ToggleButton>().Class("rb"), ":checked", Checked, CheckedBorder,
            IconBrush);
        // Added after the plain hover at 236 and with one more class, so hovering a checked toggle
        // keeps the checked look instead of Hover.
        Owner(x => x.OfType<ToggleButton>().Class("rb").Class(":checked"), ":pointerover",
            Checked, CheckedBorder, IconBrush);
        // Added last among the ".rb" toggle states, so pressing outweighs hover and checked.
        Owner(x => x.OfType<ToggleButton>().Class("rb"), ":pressed", Pressed, Pressed);
        // Tabs turn dark blue with white text on hover and on press.
        Owner(x => x.OfType<Button>().Class("tab"), ":pointerover", AccentDark, AccentDark,
            Brushes.White);
        // Added after 242, so a selected tab under the pointer keeps the ribbon background with
        // accent text instead of dark blue.
        Owner(x => x.OfType<Button>().Class("tab").Class("sel"), ":pointerover", RibbonBack,
            RibbonBack, Accent);
        Owner(x => x.OfType<Button>().Class("tab"), ":pressed", AccentDark, AccentDark,
            Brushes.White);

        // the ".qat" button: white on the blue chrome
        Owner(x => x.OfType<Button>().Class("qat"), ":pointerover", AccentDark,
            AccentDark, Brushes.White);
        // Base style on the control, while the hover style above targets the presenter, so their
        // order does not matter.
        s.Add(new Style(x => x.OfType<Button>().Class("qat"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Avalonia.Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
            },
        });
        // ".bs" buttons are flat and square-cornered with white text and no border.
        s.Add(new Style(x => x.OfType<Button>().Class("bs"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Avalonia.Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.CornerRadiusProperty, new Avalonia.CornerRadius(0)),
            },
        });
        // Hover gives dark blue with white text; the "sel" variant below uses the same colors.
        Owner(x => x.OfType<Button>().Class("bs"), ":pointerover", AccentDark, AccentDark,
            Brushes.White);
        Owner(x => x.OfType<Button>().Class("bs").Class("sel"), ":pointerover", AccentDark,
            AccentDark, Brushes.White);

        return s;

        void Owner(Func<Selector, Selector> owner, string pseudo, IBrush back,
            IBrush? border = null, IBrush? fore = null)
        {
            var style = new Style(x => owner(x).Class(pseudo)
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
            style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, back));
            if (border != null)
                style.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, border));
            if (fore != null)
                style.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, fore));
            // Appended at the end, so the order of Owner calls decides which state wins when
            // equal-weight selectors both match.
            s.Add(style);
        }
    }
}
