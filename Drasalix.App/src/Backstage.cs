/*
 * Builds a full-window page with an accent-coloured sidebar of navigation buttons on the left and
 * a scrollable content area on the right. Callers register pages with AddPage and dividers with
 * AddSeparator, and each nav button calls Show with its page's name. Show either runs a page's
 * action at once, or highlights the matching button and builds fresh content for the view. The
 * Back button only raises CloseRequested and leaves the closing to the subscriber. The static
 * helpers Heading, Sub, Note, Tile and Row produce the styled controls that pages use for their
 * content.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Drasalix.App;

/// <summary>The "File" menu as a full-window page that slides over the ribbon —
/// the way modern desktop apps do it: a narrow navigation column along the
/// left, large readable actions in the middle.</summary>
public sealed class Backstage : DockPanel
{
    /// <summary>One screen: a file operation (run straight away), or a
    /// settings / about page whose content fills the view.</summary>
    public sealed record Page(string Name, string Icon, Func<Control> Build, Action? Run = null);

    /// <summary>
    /// Navigation column that holds nav buttons and separators in the order they were added.
    /// </summary>
    readonly StackPanel _nav = new() { Spacing = 0 };
    readonly ContentControl _content = new() { Margin = new(36, 24, 24, 24) };
    /// <summary>
    /// Pairs each registered page with its button, so Show can find a page by name and restyle
    /// every button.
    /// </summary>
    readonly List<(Page Page, Button Nav)> _pages = [];

    public event Action? CloseRequested;

    public Backstage()
    {
        Background = Brushes.White;

        // -- Sidebar ----------------------------------------------------------
        Button back = new() { Content = Icons.Get("Back", 24, Brushes.White), Padding = new(18, 14), HorizontalAlignment = HorizontalAlignment.Left };
        back.Classes.Add("bs");
        ToolTip.SetTip(back, "Back to the publication (Esc)");
        back.Click += (_, _) => CloseRequested?.Invoke();

        DockPanel side = new() { Width = 190, Background = Look.Accent };
        // Back is docked to the top before it is added, so _nav, the last child, fills the rest of
        // the sidebar.
        DockPanel.SetDock(back, Dock.Top);
        side.Children.Add(back);
        side.Children.Add(_nav);
        DockPanel.SetDock(side, Dock.Left);
        Children.Add(side);
        // Added last, the scroll viewer fills the space to the right of the sidebar. Horizontal
        // scrolling is disabled, so content is measured to the view's width.
        Children.Add(new ScrollViewer { Content = _content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
    }

    // -- Navigation (called once each, while building) -------------------------

    public void AddPage(Page p)
    {
        Button nav = new()
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { Icons.Get(p.Icon, 18, Brushes.White), new TextBlock { Text = p.Name, FontSize = 14, Foreground = Brushes.White } } },
            Padding = new(22, 11), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left
        };
        nav.Classes.Add("bs");
        nav.Click += (_, _) => Show(p.Name);
        _pages.Add((p, nav));
        _nav.Children.Add(nav);
    }

    public void AddSeparator() => _nav.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255), 1), Margin = new(20, 8) });

    public void Show(string name)
    {
        // FirstOrDefault on this tuple list returns a default tuple whose Page is null when no
        // name matches, which is why the null check follows. With duplicate names, the first
        // registered page wins.
        var page = _pages.FirstOrDefault(x => x.Page.Name == name).Page;
        if (page is null)
            return;
        // Action pages leave the current selection and the displayed content unchanged.
        if (page.Run is not null)
        {
            page.Run();              // plain actions need no screen
            return;
        }
        foreach (var (p, nav) in _pages)
        {
            // Every button whose page equals the chosen one gets the sel class and the dark
            // accent, and all other buttons are reset to transparent.
            nav.Classes.Set("sel", p == page);
            nav.Background = p == page ? Look.AccentDark : Brushes.Transparent;
        }
        // Build runs on every Show, so a page's content is rebuilt from scratch each time it is
        // opened.
        _content.Content = page.Build?.Invoke();
    }

    // -- Building blocks for the pages -------------------------------------

    public static TextBlock Heading(string text) => new() { Text = text, FontSize = 26, FontWeight = FontWeight.Light, Foreground = Look.BodyText, Margin = new(0, 0, 0, 16) };
    public static TextBlock Sub(string text) => new() { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Look.BodyText, Margin = new(0, 14, 0, 8) };
    public static TextBlock Note(string text) => new() { Text = text, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>A big action card with an icon above its label — used for the
    /// Save / Open / Print primary actions.</summary>
    public static Button Tile(string icon, string title, string? detail, Action click, double width = 150)
    {
        // The inner width is the tile width minus 20, matching the 10-unit horizontal padding on
        // each side. For example, the default 150 gives a 130-wide stack.
        var content = new StackPanel
        {
            Width = width - 20, Spacing = 6,
            Children = { Icons.Get(icon, 36, Look.Accent),
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center } }
        };
        if (detail is not null)
            content.Children.Add(new TextBlock { Text = detail, FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        // The right and bottom margins of 10 keep adjacent tiles apart.
        Button b = new() { Content = content, Width = width, Padding = new(10, 14), Margin = new(0, 0, 10, 10), VerticalAlignment = VerticalAlignment.Top, BorderBrush = Look.RibbonLine, BorderThickness = new(1) };
        b.Classes.Add("rb");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A wide menu row: icon, label, muted detail underneath.</summary>
    public static Button Row(string icon, string title, string? detail, Action click)
    {
        StackPanel text = new() { Children = { new TextBlock { Text = title, FontSize = 13, Foreground = Look.BodyText } } };
        // The optional detail line is trimmed with an ellipsis instead of wrapping, so a row stays
        // at most two text lines high within its MaxWidth of 720.
        if (detail is not null)
            text.Children.Add(new TextBlock { Text = detail, FontSize = 11.5, Foreground = Look.GroupLabel, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
        Button b = new()
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { Icons.Get(icon, 26, Look.Accent), text } },
            Padding = new(10, 8), HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Left, MinWidth = 520, MaxWidth = 720
        };
        b.Classes.Add("rb");
        b.Click += (_, _) => click();
        return b;
    }
}
