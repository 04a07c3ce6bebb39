using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Drasalix.Editor;

namespace Drasalix.App;

// The design checker ("Design Validator") side pane and its status-bar count, spelling and spot colours.
public sealed partial class MainWindow
{
    /// <summary>The findings the pane lists now, ignored ones left out.</summary>
    public List<DesignIssue> CheckerIssues { get; private set; } = [];

    /// <summary>The number of design problems the status bar shows.</summary>
    public int DesignProblemCount { get; private set; }

    /// <summary>Opens the pane (closing the Format pane) or closes it. With <paramref name="whenNothingFound"/>
    /// a clean result is also said in the status bar.</summary>
    public void ShowDesignChecker(bool userOpened = true, bool whenNothingFound = false)
    {
        _checkerPane.IsVisible = userOpened;
        if (_showChecker != null && _showChecker.IsChecked != userOpened) _showChecker.IsChecked = userOpened;
        if (!userOpened) { UpdateFormatPane(); return; }
        _propsPane.IsVisible = false;
        RefreshChecker();
        if (whenNothingFound && CheckerIssues.Count == 0) Say("Design Validator: no problems found.");
    }

    Border BuildCheckerPane()
    {
        _checkerThisPage = new CheckBox { Content = "This page only" };
        _checkerCommercial = new CheckBox { Content = "Commercial printing checks" };
        _checkerBleed = new ComboBox { ItemsSource = BleedChoices.Select(b => b == 0 ? "No bleed" : $"{b / 72:0.###} in bleed").ToList(), SelectedIndex = 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        _checkerDpi = new ComboBox { ItemsSource = DpiChoices.Select(d => $"Pictures at least {d} dpi").ToList(), SelectedIndex = 2, HorizontalAlignment = HorizontalAlignment.Stretch };
        _checkerSpec = new StackPanel { Spacing = 4, IsVisible = false, Children = { _checkerBleed, _checkerDpi } };
        foreach (var box in new[] { _checkerThisPage, _checkerCommercial })
            box.IsCheckedChanged += (_, _) => { _checkerSpec.IsVisible = _checkerCommercial.IsChecked == true; RefreshChecker(); };
        foreach (var combo in new[] { _checkerBleed, _checkerDpi })
            combo.SelectionChanged += (_, _) => RefreshChecker();
        _checkerSummary.Margin = new Thickness(0, 6, 0, 4);

        var close = Ui.CloseX(() => ShowDesignChecker(false), "Close the Design Validator");
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock { Text = "Design Validator", FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        var top = new StackPanel { Spacing = 4, Children = { header, _checkerThisPage, _checkerCommercial, _checkerSpec, _checkerSummary } };
        var inner = new DockPanel { Margin = new Thickness(12, 8), Width = 280 };
        DockPanel.SetDock(top, Dock.Top);
        inner.Children.Add(top);
        inner.Children.Add(new ScrollViewer { Content = _checkerList });

        // While the pane is open it follows the edits shortly after they are made.
        _checkerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _checkerTimer.Tick += (_, _) => { _checkerTimer.Stop(); if (_checkerPane.IsVisible) RefreshChecker(); };
        _m.Changed += () => { if (_checkerPane?.IsVisible == true) { _checkerTimer.Stop(); _checkerTimer.Start(); } };
        return new Border { BorderBrush = Look.RibbonLine, BorderThickness = new Thickness(1, 0, 0, 0), Background = Brushes.White, IsVisible = false, Child = inner };
    }

    /// <summary>Runs the check with the pane's settings and lists what it found.</summary>
    void RefreshChecker()
    {
        _checkerOptions.CommercialPrinting = _checkerCommercial?.IsChecked == true;
        _checkerOptions.OnlyPageId = _checkerThisPage?.IsChecked == true ? _m.DocumentPage.Id : null;
        _checkerOptions.BleedPt = BleedChoices[Math.Max(0, _checkerBleed?.SelectedIndex ?? 1)];
        _checkerOptions.MinPictureDpi = DpiChoices[Math.Max(0, _checkerDpi?.SelectedIndex ?? 0)];
        _checkerOptions.MergeColumns = _merge?.Fields;
        CheckerIssues = DesignChecker.Run(_m.Doc, _checkerOptions).Where(i => !_checkerIgnored.Contains(IgnoreKey(i))).ToList();
        _checkerSummary.Text = CheckerIssues.Count == 0 ? "No problems found." : $"{CheckerIssues.Count} item(s) to look at. Click one to go to it.";
        _checkerList.Children.Clear();
        foreach (var issue in CheckerIssues)
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
            if (issue.CanFix)
                buttons.Children.Add(Ui.Btn(issue.FixLabel!, () =>
                {
                    if (!DesignChecker.Fix(_m.Doc, issue, _checkerOptions.BleedPt)) Say("Nothing to change for: " + issue.Title);
                    RefreshChecker();
                }));
            buttons.Children.Add(Ui.Btn("Ignore", () => { _checkerIgnored.Add(IgnoreKey(issue)); RefreshChecker(); RefreshDesignStatus(); }));
            var row = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent, BorderBrush = Look.RibbonLine, BorderThickness = new Thickness(1), Padding = new Thickness(8, 6),
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = issue.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = issue.Where + " — " + issue.Detail, Foreground = Look.GroupLabel, TextWrapping = TextWrapping.Wrap, FontSize = 12 },
                    },
                },
            };
            row.Click += (_, _) => GoToIssue(issue);
            _checkerList.Children.Add(new StackPanel { Children = { row, buttons } });
        }
    }

    static string IgnoreKey(DesignIssue i) => $"{i.Kind}|{i.PageId}|{i.ElementId}";

    /// <summary>Shows the page of a finding and selects its object.</summary>
    void GoToIssue(DesignIssue issue)
    {
        // A finding in the scratch column carries the number of the page the column was checked beside.
        int index = issue.PageId == EditorDocument.ScratchId ? issue.PageNumber - 1 : _m.Doc.Doc.Pages.FindIndex(p => p.Id == issue.PageId);
        if (index >= 0) { if (_m.ShowMaster) ToggleMaster(); _m.GoToPage(index); }
        else if (!_m.ShowMaster) ToggleMaster();
        if (issue.ElementId != null && _m.Doc.Find(issue.ElementId) != null) _m.Select([issue.ElementId]);
    }

    /// <summary>The status-bar count of design problems; a click opens the pane. It follows the edits a moment later.</summary>
    Control DesignStatusButton()
    {
        _checkStatus = new Button { Content = _checkStatusText, Background = Brushes.Transparent, Padding = new Thickness(10, 2), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_checkStatus, "Design Validator: open the list of problems");
        _checkStatus.Click += (_, _) => ShowDesignChecker(true);
        _statusCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _statusCheckTimer.Tick += (_, _) => { _statusCheckTimer.Stop(); RefreshDesignStatus(); };
        _m.Changed += () => { _statusCheckTimer.Stop(); _statusCheckTimer.Start(); };
        RefreshDesignStatus();
        return _checkStatus;
    }

    /// <summary>Counts the problems in the whole publication, with the pane's printing settings.</summary>
    public void RefreshDesignStatus()
    {
        var o = new DesignChecker.Options { CommercialPrinting = _checkerOptions.CommercialPrinting, BleedPt = _checkerOptions.BleedPt,
            MinPictureDpi = _checkerOptions.MinPictureDpi, MergeColumns = _merge?.Fields };
        DesignProblemCount = DesignChecker.Run(_m.Doc, o).Count(i => !_checkerIgnored.Contains(IgnoreKey(i)));
        _checkStatusText.Text = DesignProblemCount == 0 ? "✓ No design problems" : $"⚠ {DesignProblemCount} design problem{(DesignProblemCount == 1 ? "" : "s")}";
    }

    /// <summary>A warning for the Print and Export pages when the publication has design problems; null when it has none.</summary>
    Control? DesignProblemsNote()
    {
        RefreshDesignStatus();
        if (DesignProblemCount == 0) return null;
        return new StackPanel
        {
            Spacing = 4, Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                Backstage.Note($"The Design Validator found {DesignProblemCount} problem(s) that may show in the result."),
                Ui.Btn("Review Problems", () => { HideBackstage(); ShowDesignChecker(true); }),
            },
        };
    }

    /// <summary>Gives the canvas its spelling checker, with the user's own dictionary; View ▸ Spelling shows or hides
    /// what it finds. Called once from the constructor.</summary>
    void SetUpSpelling() => _canvas.Spell = new SpellChecker(Path.Combine(AppData.Root, "dictionary.txt"));

    /// <summary>Page ▸ Spot Colours: edits the publication's spot inks, and remembers them for other publications.</summary>
    async Task SpotColorsAsync()
    {
        var inks = await Dialogs.SpotColors(this, _m.Doc.Doc.SpotColors,
            c => CmykPdf.ToCmyk(c.R / 255.0, c.G / 255.0, c.B / 255.0), _settings.SpotLibrary);
        if (inks != null)
        {
            _m.Doc.Edit("Spot colours", () => _m.Doc.Doc.SpotColors = inks);
            foreach (var s in inks.Where(s => !_settings.SpotLibrary.Any(x => string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase))))
                _settings.SpotLibrary.Add(s);
            Say(inks.Count == 0 ? "The publication has no spot colours." : $"Spot colours: {string.Join(", ", inks.Select(s => s.Name))}.");
        }
        // The dialog can also forget saved inks, so the library is saved either way.
        _settings.Save();
    }
}
