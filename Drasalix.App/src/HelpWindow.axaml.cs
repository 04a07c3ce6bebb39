/*
 * Builds a searchable user guide window, with a search box and topic list on the left and the
 * chosen topic's text on the right. Each change of the search text rebuilds the list from
 * HelpContent.Search and selects its first topic, and that selection renders the topic through
 * Show. The _filled field holds the last text the list was built for, so repeated fills for the
 * same text do nothing. Topic body lines are turned into numbered steps, bullets, highlighted
 * notes or plain paragraphs by their leading characters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Drasalix.App;

/// <summary>The guide, made to be searched rather than read front to back.
/// The list narrows as you type and an answer is one line away.</summary>
public sealed class HelpWindow : Window
{
    private readonly TextBox _search;
    private readonly ListBox _list;
    private readonly StackPanel _body;
    private List<HelpTopic> _shown = [];
    /// <summary>
    /// Search text the list was last built for; null until the first Fill, so that first call
    /// always builds.
    /// </summary>
    private string? _filled;

    public HelpWindow()
    {
        _search = new TextBox { PlaceholderText = "Search the guide", Margin = new Thickness(10, 10, 10, 6) };
        _list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _body = new StackPanel { Margin = new Thickness(28, 22, 28, 28), Spacing = 8, MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Left };
        Title = "DrasaLix User Guide";
        Width = 940;
        Height = 660;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var left = new DockPanel { Width = 290, Background = Look.RibbonBack };
        DockPanel.SetDock(_search, Dock.Top);
        left.Children.Add(_search);
        left.Children.Add(_list);

        var split = new DockPanel();
        var edge = new Border { Child = left, BorderBrush = Look.RibbonLine, BorderThickness = new Thickness(0, 0, 1, 0) };
        DockPanel.SetDock(edge, Dock.Left);
        split.Children.Add(edge);
        split.Children.Add(new ScrollViewer { Content = _body, Background = Brushes.White,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        Content = split;

        _search.TextChanged += (_, _) => Fill();
        _list.SelectionChanged += (_, _) =>
        {
            // Section headers carry no Tag, and they are disabled, so only topic rows reach Show.
            if (_list.SelectedItem is ListBoxItem { Tag: HelpTopic t }) Show(t);
        };
        Opened += (_, _) => _search.Focus();
        Fill();
    }

    public IReadOnlyList<HelpTopic> Shown => _shown;
    public HelpTopic? Current { get; private set; }

    public string SearchText
    {
        get => _search.Text ?? "";
        set => _search.Text = value;
    }

    /// <summary>
    /// Clears the search so the full list holds the topic, then selects its row, which renders it
    /// through the selection handler; an unknown title leaves the window unchanged.
    /// </summary>
    public void Open(string title)
    {
        var t = HelpContent.Topics.FirstOrDefault(x => x.Title == title);
        if (t is null) return;
        _search.Text = "";
        Fill();
        _list.SelectedItem = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag == t);
    }

    private void Fill()
    {
        // Returns early when the text matches the last fill, so a second call for the same text
        // (such as Open's call after clearing the box) does not rebuild the list or reset the
        // selection.
        if (_filled == (_search.Text ?? "")) return;
        _filled = _search.Text ?? "";
        _shown = HelpContent.Search(_search.Text).ToList();
        bool searching = !string.IsNullOrWhiteSpace(_search.Text);
        var items = new List<ListBoxItem>();
        string? last = null;
        foreach (var t in _shown)
        {
            // A header is added whenever the section differs from the previous topic's, so topics
            // of one section must arrive adjacent or the header repeats; while searching, results
            // are listed without headers.
            if (!searching && t.Section != last)
            {
                last = t.Section;
                items.Add(new ListBoxItem
                {
                    Content = new TextBlock { Text = last.ToUpperInvariant(), FontSize = 10.5,
                        FontWeight = FontWeight.SemiBold, Foreground = Look.GroupLabel },
                    IsEnabled = false, Padding = new Thickness(12, 12, 8, 2), MinHeight = 0
                });
            }
            items.Add(new ListBoxItem
            {
                Content = new TextBlock { Text = t.Title, TextWrapping = TextWrapping.Wrap, FontSize = 13 },
                Tag = t, Padding = new Thickness(18, 5, 8, 5), MinHeight = 0
            });
        }
        _list.ItemsSource = items;
        // Selecting the first topic row fires SelectionChanged, which shows that topic; with no
        // topic rows, the body shows a hint instead and Current is cleared.
        if (items.FirstOrDefault(i => i.Tag is HelpTopic) is { } first)
            _list.SelectedItem = first;
        else
        {
            Current = null;
            _body.Children.Clear();
            _body.Children.Add(new TextBlock { Text = "No topic mentions that. Try another word, or use File → Help → Report a Problem to ask us.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray });
        }
    }

    /// <summary>
    /// On macOS, shortcut text such as "Ctrl+S" is shown as "Cmd+S"; other systems keep the text as
    /// written.
    /// </summary>
    private static string Keys(string s) =>
        OperatingSystem.IsMacOS() ? s.Replace("Ctrl+", "Cmd+").Replace("Ctrl-", "Cmd-") : s;

    private void Show(HelpTopic t)
    {
        Current = t;
        _body.Children.Clear();
        _body.Children.Add(new TextBlock { Text = t.Section, FontSize = 12, Foreground = Look.GroupLabel });
        _body.Children.Add(new TextBlock
        {
            Text = t.Title, FontSize = 22, FontWeight = FontWeight.SemiBold, Foreground = Look.Accent,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
        });
        foreach (var raw in t.Body)
        {
            string line = Keys(raw);
            // A numbered step needs one or two digits before ". ": "12. Save the file" gives dot
            // 2, mark "12." and text "Save the file", while "123. x" has dot 3 and stays a plain
            // paragraph.
            int dot = line.IndexOf(". ", StringComparison.Ordinal);
            if (dot > 0 && dot <= 2 && line[..dot].All(char.IsDigit))
            {
                _body.Children.Add(Marked(line[..dot] + ".", line[(dot + 2)..], true));
                continue;
            }
            // Prefix checks run in order, so a line matching none of them is added as an ordinary
            // wrapped paragraph.
            if (line.StartsWith("* "))
            {
                _body.Children.Add(Marked("•", line[2..], false));
                continue;
            }
            // A "! " line becomes a note on a tinted, rounded background, with the two marker
            // characters dropped.
            if (line.StartsWith("! "))
            {
                _body.Children.Add(new Border
                {
                    Background = Look.AccentLight, CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(12, 8), Margin = new Thickness(0, 4),
                    Child = new TextBlock { Text = line[2..], TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 20 }
                });
                continue;
            }
            _body.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 20 });
        }
    }

    /// <summary>
    /// Docks the mark at a fixed 24 width on the left so wrapped lines of the text stay aligned
    /// past the number or bullet; bold is used for numbered steps only.
    /// </summary>
    private static Control Marked(string mark, string text, bool bold)
    {
        var panel = new DockPanel { Margin = new Thickness(6, 0, 0, 0) };
        var m = new TextBlock { Text = mark, Width = 24, FontSize = 13.5, LineHeight = 20,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, Foreground = Look.Accent };
        DockPanel.SetDock(m, Dock.Left);
        panel.Children.Add(m);
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 20 });
        return panel;
    }
}
