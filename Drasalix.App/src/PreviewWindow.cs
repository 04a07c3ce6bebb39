/*
 * Shows a print preview in its own window, with drawing done off the UI thread. Refresh pulls the
 * current pages from the supplied delegate and works out a scale from the zoom mode and the
 * viewport size. It then renders each page in a background task through PrintPlanner and posts the
 * bitmaps back to the UI thread, where Show lays them out. A version counter drops results that a
 * newer refresh has replaced. A timer lets rapid requests, such as resize events, merge into one
 * redraw. Closing the window sets a flag that stops all further work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Drasalix.Editor;
using SkiaSharp;

namespace Drasalix.App;

/// <summary>
/// A separate window that shows the pages as they will print: fit width, fit page,
/// or a chosen percentage, one page or two side by side. It says at the bottom how
/// many pages that is.
/// </summary>
public sealed class PreviewWindow : Window {
    private readonly Func<List<PageRef>> _pages;
    private readonly Action _export;
    private readonly Action _print;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _stack;
    private readonly TextBlock _status;
    private readonly ComboBox _zoom;
    private readonly TextBlock _percentText;
    private readonly ToggleButton _spread;
    private readonly DispatcherTimer _delay;
    private enum Mode { FitWidth, FitPage, Percent }
    private Mode _mode = Mode.Percent;
    private int _percent = 60;
    private double _shownScale = 1;
    private int _version;
    private bool _disposed;

    /// <summary>
    /// Number of pages in the last successful draw; 0 when the supplier returned nothing.
    /// </summary>
    public int PageCount { get; private set; }

    public PreviewWindow(string title, Func<List<PageRef>> pages, Action export, Action print) {
        _pages = pages; _export = export; _print = print;
        Title = title; Width = 940; Height = 860; MinWidth = 520; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = Look.Workspace;

        _zoom = new ComboBox { Width = 130, VerticalAlignment = VerticalAlignment.Center };
        _zoom.ItemsSource = new[] { "Fit width", "Fit page" }
            .Concat(Percents.Select(p => p + "%")).ToList();
        // Items are "Fit width", "Fit page", then one per entry of Percents, so index 3 is 60%,
        // which matches the initial Percent mode and _percent.
        _zoom.SelectedIndex = 3;
        _zoom.SelectionChanged += (_, _) => {
            var i = _zoom.SelectedIndex;
            if (i < 0) return;
            _mode = i == 0 ? Mode.FitWidth : i == 1 ? Mode.FitPage : Mode.Percent;
            // The two fit entries come first, so index i maps to Percents[i - 2]; e.g. index 5
            // gives 125.
            if (_mode == Mode.Percent) _percent = Percents[i - 2];
            Refresh();
        };
        _percentText = new TextBlock { FontSize = 12.5, Foreground = Look.GroupLabel, VerticalAlignment = VerticalAlignment.Center, MinWidth = 40 };
        _spread = new ToggleButton { Content = "Two pages", Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        _spread.IsCheckedChanged += (_, _) => Refresh();
        _spread.Classes.Add("std");

        // A ribbon, to match the rest of Drasalix.
        var bar = new Avalonia.Controls.DockPanel { Background = Look.RibbonBack, Height = 44 };
        var left = new StackPanel {
            Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center, Spacing = 6
        };
        left.Children.Add(new TextBlock { Text = "Zoom", FontSize = 12.5, Foreground = Look.GroupLabel, VerticalAlignment = VerticalAlignment.Center });
        left.Children.Add(_zoom);
        left.Children.Add(_percentText);
        left.Children.Add(_spread);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center, Spacing = 6 };
        right.Children.Add(Ui.Btn("Export PDF…", () => _export(), "Save the print-ready PDF"));
        right.Children.Add(Ui.Btn("Print…", () => _print(), "Go to the print page"));
        // The right panel is docked first, so left, added last, fills the remaining width.
        Avalonia.Controls.DockPanel.SetDock(right, Avalonia.Controls.Dock.Right);
        bar.Children.Add(right);
        bar.Children.Add(left);
        var rule = new Avalonia.Controls.Border { Height = 1, Background = Look.RibbonLine };
        _status = new TextBlock { FontSize = 12.5, Foreground = Look.GroupLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(14, 0) };
        var foot = new Avalonia.Controls.Border {
            Background = Look.RibbonBack, BorderBrush = Look.RibbonLine,
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0), Height = 28, Child = _status
        };

        _stack = new StackPanel { Spacing = 22, Margin = new Avalonia.Thickness(0, 24), HorizontalAlignment = HorizontalAlignment.Center };
        _scroll = new ScrollViewer {
            Content = _stack, Background = Look.Workspace,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };

        var dock = new Avalonia.Controls.DockPanel();
        Avalonia.Controls.DockPanel.SetDock(bar, Avalonia.Controls.Dock.Top);
        Avalonia.Controls.DockPanel.SetDock(rule, Avalonia.Controls.Dock.Top);
        Avalonia.Controls.DockPanel.SetDock(foot, Avalonia.Controls.Dock.Bottom);
        // _scroll is added last and so takes the space between the ribbon, the rule and the
        // footer.
        dock.Children.Add(bar); dock.Children.Add(rule); dock.Children.Add(foot); dock.Children.Add(_scroll);
        Content = dock;

        // Each RequestRefresh restarts this timer, so a burst of calls produces one Refresh 700 ms
        // after the last one.
        _delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _delay.Tick += (_, _) => { _delay.Stop(); Refresh(); };

        // In the fit modes, refit shortly after the window is resized.
        _scroll.SizeChanged += (_, _) => { if (_mode != Mode.Percent) RequestRefresh(); };

        Opened += (_, _) => Refresh();
        // Stops the timer and makes Refresh and any pending render result return without touching
        // the window.
        Closed += (_, _) => { _disposed = true; _delay.Stop(); };
    }

    private static readonly int[] Percents = { 50, 60, 75, 100, 125, 150, 200 };

    /// <summary>Restores the remembered position and size if they still lie on a screen;
    /// otherwise places the window at the right edge of another screen, or of the
    /// editor's own one.</summary>
    public void PlaceBesideEditor(Window owner, int[] remembered) {
        var sc = owner.Screens;
        // Without any screen there is nothing to place against, so the window keeps its default
        // placement.
        var here = sc.ScreenFromWindow(owner) ?? sc.Primary; if (here == null) return;
        // remembered holds x, y, width, height in pixels, as CurrentBounds returns them; the point
        // 40 pixels inside the top-left corner must lie on some working area.
        if (remembered != null && remembered.Length == 4
            && sc.All.Any(s => s.WorkingArea.Contains(new PixelPoint(remembered[0] + 40, remembered[1] + 40)))) {
            Position = new PixelPoint(remembered[0], remembered[1]);
            // The pixel size is turned back into window units using the editor screen's scaling.
            var k = here.Scaling;
            Width = Math.Max(MinWidth, remembered[2] / k);
            Height = Math.Max(MinHeight, remembered[3] / k);
            return;
        }
        // Prefers the first screen other than the editor's; on the editor's own screen the width
        // share drops from 60% to 42%.
        var wanted = sc.All.FirstOrDefault(s => s != here) ?? here;
        var wa = wanted.WorkingArea; var k2 = wanted.Scaling;
        var h = wa.Height / k2 * 0.94;
        // Example at scaling 1 on a 1920×1040 other screen: h = 977.6, w = min(1152, max(560,
        // 842.5)) = 842.5.
        var w = Math.Min(wa.Width / k2 * (wanted == here ? 0.42 : 0.6), Math.Max(560, h * 0.78 + 80));
        Width = Math.Max(MinWidth, w); Height = Math.Max(MinHeight, h);
        // Continuing the example with wa.X = 0: x = 1920 − 842 − 16 = 1062, a 16-pixel gap from
        // the right edge; Math.Max keeps x from starting left of the area.
        int x = wa.X + wa.Width - (int)(Width * k2) - (int)(16 * k2);
        Position = new PixelPoint(Math.Max(wa.X, x), wa.Y + (int)(10 * k2));
    }

    /// <summary>The window's position and size in pixels, for the next time.</summary>
    public int[] CurrentBounds() {
        // Falls back to scaling 1 when no screen is found for the window.
        var k = Screens.ScreenFromWindow(this)?.Scaling ?? 1;
        return new[] { Position.X, Position.Y, (int)(Width * k), (int)(Height * k) };
    }

    public void RequestRefresh() {
        if (_disposed) return;
        _delay.Stop();
        _delay.Start();
    }

    public void Refresh() {
        if (_disposed) return;
        _delay.Stop();
        // Stamps this refresh so a later one can mark its result as stale.
        var my = ++_version;
        List<PageRef> refs;
        // If the supplier throws, the error is logged and the pages already on screen stay as they
        // were.
        try { refs = _pages(); } catch (Exception ex) { AppLog.Write("Preview", ex); return; }
        // At most 80 pages are rendered; cut adds a note to the status line.
        var cut = refs.Count > 80;
        if (cut) refs = refs.Take(80).ToList();
        if (refs.Count == 0) {
            _stack.Children.Clear();
            _status.Text = "Nothing to show";
            PageCount = 0; return;
        }
        // Before layout the scroll viewer has zero bounds, so the window size stands in; 60 and 50
        // leave margin, and both results are at least 200.
        var availW = Math.Max(200, (_scroll.Bounds.Width > 0 ? _scroll.Bounds.Width : Width) - 60);
        var availH = Math.Max(200, (_scroll.Bounds.Height > 0 ? _scroll.Bounds.Height : Height - 90) - 50);
        var spread = _spread.IsChecked == true;

        // Only the first page's size drives the fit modes; dividing by 12,700 gives the sizes
        // named in points.
        double pageWidthPt = refs[0].Page.Width / 12_700.0;
        double pageHeightPt = refs[0].Page.Height / 12_700.0;
        double per = spread ? 2 : 1;
        // Example: availW 880 and a 612-point page give 1.438 in FitWidth; in two-page mode (880 −
        // 18) / 1224 gives 0.704; Percent 60 gives 0.6 × 96 / 72 = 0.8.
        double scale = _mode switch {
            Mode.FitWidth => (availW - (per - 1) * 18) / (pageWidthPt * per),
            Mode.FitPage => Math.Min((availW - (per - 1) * 18) / (pageWidthPt * per), availH / pageHeightPt),
            _ => _percent / 100.0 * 96.0 / 72.0,
        };
        scale = Math.Clamp(scale, 0.1, 4);
        _shownScale = scale;
        // If the root isn't a TopLevel, the nullable product is null and ?? falls back to 72 ×
        // scale; e.g. scale 0.8 at 1.5 render scaling gives 86.4.
        float dpi = (float)(72 * scale * (VisualRoot as TopLevel)?.RenderScaling ?? 72 * scale);
        _status.Text = "Drawing…";
        var list = refs;
        Task.Run(() => {
            var outv = new List<(SKBitmap bmp, double w, double h)>();
            foreach (var p in list) {
                // Each page is planned alone with default settings; a page that yields no sheet is
                // skipped, so fewer pages than refs may be shown.
                var sheet = PrintPlanner.Plan(new[] { p }, new PrintSettings()).FirstOrDefault();
                if (sheet == null) continue;
                outv.Add((PrintPlanner.RenderSheet(sheet, dpi), sheet.Width * scale, sheet.Height * scale));
            }
            return outv;
        }).ContinueWith(task => {
            Dispatcher.UIThread.Post(() => {
                // Stale or post-close results are discarded, and their bitmaps are disposed here
                // because nothing else will take them.
                if (_disposed || my != _version) { // a newer refresh replaced this one
                    if (task.IsCompletedSuccessfully) foreach (var r in task.Result) r.bmp.Dispose();
                    return;
                }
                if (task.IsFaulted) { AppLog.Write("Preview", task.Exception); _status.Text = "Could not draw the preview"; return; }
                // The note uses cut from this refresh, which fits the page list it rendered.
                Show(task.Result, spread, cut ? $" · first {80} pages shown" : "");
            });
        });
    }

    private void Show(List<(SKBitmap bmp, double w, double h)> pages, bool spread, string note) {
        _stack.Children.Clear();
        // Numbers follow position in the rendered list, not the pages' own numbering.
        if (!spread) {
            for (var i = 0; i < pages.Count; i++)
                _stack.Children.Add(RenderPageFrame(pages[i], i + 1));
        } else {
            for (var i = 0; i < pages.Count; i += 2) {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, HorizontalAlignment = HorizontalAlignment.Center };
                row.Children.Add(RenderPageFrame(pages[i], i + 1));
                // With an odd count the last row holds a single page.
                if (i + 1 < pages.Count) row.Children.Add(RenderPageFrame(pages[i + 1], i + 2));
                _stack.Children.Add(row);
            }
        }
        PageCount = pages.Count;
        _status.Text = $"{pages.Count} page{(pages.Count == 1 ? "" : "s")}{note} · what will print; updates as you work";
        // Reverses the percent formula, so a scale of 0.8 reads "60%", and fit modes show their
        // effective percent.
        _percentText.Text = $"{_shownScale * 72.0 / 96.0 * 100:0}%"; // 72 points = one inch
    }

    /// <summary>
    /// Shared frame for one rendered page, with a white backing, a shadow and its number
    /// underneath.
    /// </summary>
    internal static Control RenderPageFrame((SKBitmap bmp, double w, double h) p, int number) {
        var img = new Image {
            Source = Ui.ToBitmap(p.bmp),
            Width = p.w, Height = p.h, Stretch = Stretch.Uniform
        };
        // The Skia bitmap is disposed right after conversion, so each tuple passed here must not
        // be used again.
        p.bmp.Dispose();
        var shadow = new Avalonia.Controls.Border {
            Background = Brushes.White,
            Child = img,
            BoxShadow = BoxShadows.Parse("0 2 10 0 #38000000")
        };
        return new StackPanel {
            Spacing = 6,
            Children = {
                shadow,
                new TextBlock { Text = number.ToString(), FontSize = 11.5, Foreground = Look.GroupLabel, HorizontalAlignment = HorizontalAlignment.Center }
            }
        };
    }
}
