using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Drasalix.App;

/// <summary>
/// Shown before anything else, the first time DrasaLix starts on a computer: the two
/// documents a buyer accepts, with one confirmation, so agreeing is one deliberate click
/// and declining is leaving.
/// </summary>
public sealed class AcceptTermsWindow : Window
{
    private readonly CheckBox _agree;
    private readonly Button _accept;
    private readonly Button _decline;

    /// <summary>Whether they clicked Accept, as opposed to the title bar corner.</summary>
    public bool Accepted { get; private set; }

    /// <summary>Whether the confirmation box is ticked; a test seam, as ticking it is what
    /// asks nothing of the person.</summary>
    public bool AgreeTicked => _agree.IsChecked ?? false;

    public AcceptTermsWindow()
    {
        _agree = new CheckBox
        {
            Content = "I have read and agree to the End-User Licence Agreement and the Terms of Service",
            FontSize = 13.5,
        };
        // Accept starts disabled and is enabled only while the box is ticked, so agreeing takes
        // two deliberate actions.
        _accept = new Button { Classes = { "std", "accent" }, Content = "Accept", MinWidth = 120, IsEnabled = false };
        // As the default button, Enter triggers Accept only when it is enabled.
        _accept.IsDefault = true;
        _decline = new Button { Classes = { "std" }, Content = "Decline and quit", MinWidth = 130 };

        Title = "DrasaLix: licence agreement";
        Width = 800;
        Height = 700;
        // A lawyer's panel is the tallest thing here; it scrolls rather than setting the window.
        MinWidth = 560;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Loading the icon can throw if the asset is missing, and the window opens without one.
        try
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://Drasalix/Assets/drasalix.png")));
        }
        catch (Exception) { /* no icon is not worth failing over */ }

        var intro = new StackPanel
        {
            Margin = new Thickness(26, 20, 26, 8),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Welcome to DrasaLix", FontSize = 22, FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.Gray,
                    Text = "Before you start, please read the licence agreement and the terms of "
                           + "service below. You accept them once: your acceptance carries on if you "
                           + "buy a licence later, and when DrasaLix is updated.",
                },
            },
        };

        // The agreement first, the terms service after it, with a rule between: nobody has
        // to leave this window to know what they are agreeing to, and the order reads true.
        var documents = new StackPanel
        {
            Children =
            {
                AboutInfo.Render(AboutInfo.Text("EULA.txt")),
                new Border { Height = 1, Background = Look.RibbonLine, Margin = new Thickness(18, 10) },
                AboutInfo.Render(AboutInfo.Text("Terms.txt")),
            },
        };
        var documentsBox = new Border
        {
            BorderBrush = Look.RibbonLine,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(26, 4, 26, 8),
            Child = new ScrollViewer { Content = documents, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
        };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children = { _decline, _accept },
        };
        var footer = new StackPanel
        {
            Margin = new Thickness(26, 4, 26, 20),
            Spacing = 12,
            Children = { _agree, actions },
        };

        // Both docked panels are added before the documents box, because the last child of a
        // DockPanel fills the remaining space, which is what lets only the documents scroll.
        var layout = new DockPanel();
        DockPanel.SetDock(intro, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(intro);
        layout.Children.Add(footer);
        layout.Children.Add(documentsBox);
        Content = layout;

        _agree.IsCheckedChanged += (_, _) => _accept.IsEnabled = _agree.IsChecked ?? false;
        _accept.Click += (_, _) =>
        {
            // This repeats the tick check so that a click arriving while the box is unticked, such
            // as Enter, still cannot accept.
            if (!(_agree.IsChecked ?? false))
            {
                return;
            }
            Accepted = true;
            Close();
        };
        // Declining leaves Accepted false, the same as closing from the title bar, so the caller
        // treats both the same.
        _decline.Click += (_, _) => Close();
    }
}
