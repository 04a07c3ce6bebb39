using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Drasalix.App;

/// <summary>
/// A Word-like ribbon: tabs plus a groups panel. Visibility is per-tab so
/// a contextual tab can appear only while its selection lasts.
/// </summary>
public sealed class Ribbon : DockPanel
{
    private readonly List<RibbonTab> _tabs = [];
    private readonly StackPanel _headers;
    private readonly ContentControl _body;
    private readonly StackPanel _qat;
    private readonly TextBlock _title;
    private RibbonTab? _selected;
    /// <summary>
    /// Only tabs without a context are recorded here, so Settle has an ordinary tab to fall back
    /// to.
    /// </summary>
    private RibbonTab? _lastOrdinary; // where we go when the selected context fades away

    public event Action? FileRequested;

    public Ribbon()
    {
        _headers = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        _body = new ContentControl();

        _qat = new StackPanel { Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 0) };
        _title = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5, Margin = new Thickness(14, 0) };

        // "File" stands in the title strip, left of Home.
        var fileBtn = new Button { Classes = { "qat" }, Content = new TextBlock { Text = "File", Foreground = Brushes.White, FontSize = 13 },
            Padding = new Thickness(16, 5), Background = Look.AccentDark, Margin = new Thickness(0, 0, 4, 0) };
        fileBtn.Click += (_, _) => FileRequested?.Invoke();
        _headers.Children.Add(fileBtn);

        var header = new DockPanel { Height = 58, Background = Look.Accent };
        var top = new DockPanel { Height = 28 };
        DockPanel.SetDock(_qat, Dock.Left);
        top.Children.Add(_qat);
        top.Children.Add(_title);
        DockPanel.SetDock(top, Dock.Top);
        header.Children.Add(top);
        header.Children.Add(_headers);
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);

        var band = new Border
        {
            Background = Look.RibbonBack,
            BorderBrush = Look.RibbonLine,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Height = 100, // a fixed band: the whole strip never grows with its contents
            Child = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
        };
        Children.Add(band);
    }

    public string TitleText { set => _title.Text = value; }

    /// A square icon button on the title strip (Word's quick access toolbar: save, undo...).
    public void AddQuickAccess(string icon, string tip, Action click)
    {
        var b = new Button { Classes = { "qat" }, Content = Icons.Get(icon, 16, Brushes.White), Padding = new Thickness(5, 3) };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        _qat.Children.Add(b);
    }

    public RibbonTab AddTab(string name, Control content, string? context = null)
    {
        var header = new Button
        {
            Classes = { "tab" },
            Content = context is null
                ? new TextBlock { Text = name, FontSize = 12.5 }
                : new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = context.ToUpperInvariant(), FontSize = 8.5, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = name, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center },
                    },
                },
            Padding = new Thickness(12, context is null ? 6 : 1, 12, 5),
            Foreground = Brushes.White,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        var tab = new RibbonTab { Name = name, Content = content, Context = context, Header = header };
        if (context is not null)
        {
            header.BorderBrush = Look.Contextual;
            header.BorderThickness = new Thickness(0, 3, 0, 0);
        }
        header.Click += (_, _) => Select(tab);
        _tabs.Add(tab);
        _headers.Children.Add(header);
        // The first tab added becomes selected, so the body is never empty once a tab exists.
        if (_selected is null) Select(tab);
        return tab;
    }

    /// The selected tab.
    public RibbonTab? Selected => _selected;

    /// <summary>
    /// Visibility is not checked here. Callers that care go through SelectByName or SelectTools,
    /// which only pick visible tabs.
    /// </summary>
    public void Select(RibbonTab tab)
    {
        _selected = tab;
        // Picking a contextual tab leaves _lastOrdinary untouched, so a return still lands on the
        // ordinary tab the user was on.
        if (tab.Context is null) _lastOrdinary = tab;
        _body.Content = tab.Content;
        foreach (var t in _tabs)
        {
            var on = ReferenceEquals(t, tab);
            t.Header.Classes.Set("sel", on);
            // Inline, for the instance that never made the visual tree: IsSelected
            // alone gave every off-screen tab the band background at once.
            t.Header.Background = on ? Look.RibbonBack : Brushes.Transparent;
            t.Header.Foreground = on ? Look.Accent : Brushes.White;
        }
    }

    public void SelectByName(string name)
    {
        // A hidden tab with that name is ignored, and so is an unknown name; the selection stays
        // as it was.
        var t = _tabs.FirstOrDefault(t => t.Name == name && t.Visible);
        if (t is not null) Select(t);
    }

    public void SetVisible(RibbonTab tab, bool visible)
    {
        // Hiding the selected tab does not move the selection. Settle does that later.
        if (tab.Visible == visible) return;
        tab.Visible = visible;
        // Only the header collapses here. The body keeps showing a hidden selected tab's content
        // until Settle runs.
        tab.Header.IsVisible = visible;
    }

    /// Tab headers only collapse with their selection. The selection lingers so the
    /// click that deselects its frame does not flip the ribbon under the pointer.
    public void Settle()
    {
        // While the selected tab stays visible this does nothing, so it can be called after every
        // selection change.
        if (_selected is null || _selected.Visible) return;
        // The selection left: move the ribbon to a visible contextual tab, else back
        // to the last ordinary one.
        Select(_tabs.FirstOrDefault(t => t.Context is not null && t.Visible)
            ?? _lastOrdinary ?? _tabs.First());
    }

    public void SelectTools()
    {
        // When several contextual tabs are visible, the first one added wins, matching Settle.
        var tools = _tabs.FirstOrDefault(t => t.Context is not null && t.Visible);
        if (tools is not null) Select(tools);
    }

    public sealed class RibbonTab
    {
        public required string Name { get; init; }
        public required Control Content { get; init; }
        public string? Context { get; init; }
        public required Button Header { get; init; }
        public bool Visible { get; set; } = true;
    }
}
