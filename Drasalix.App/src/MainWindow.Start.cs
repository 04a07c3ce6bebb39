/*
 * Builds the main window and keeps its controls in step with the editing model. The constructor
 * reads settings, creates the controls, builds the chrome, then wires model, canvas and timer
 * events; after that Sync is the single path by which model state reaches the ribbon, panes, page
 * list and status bar. Zoom changes go through SetZoom, which keeps a chosen point of the page
 * fixed on screen. The _syncing flag is raised while these methods write into controls, and the
 * small helpers restore its previous value rather than clearing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Drasalix.Core.Ir;
using Drasalix.Editor;

namespace Drasalix.App;

/// <summary>The window's construction, and the view jobs: zoom, the page list and pushing the model's state into the controls.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// True only while Sync writes the current style into the font, size, colour and alignment
    /// controls.
    /// </summary>
    bool _fontLocked;
    /// <summary>
    /// Static, so AppLog.Install runs once per process however many windows are built.
    /// </summary>
    static bool _logInstalled;
    readonly DispatcherTimer _licenceTimer = new() { Interval = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// A non-null file is opened only after the window has opened.
    /// </summary>
    public MainWindow(string? file)
    {
        Title = "DrasaLix";
        Width = 1280; Height = 820; MinWidth = 760; MinHeight = 520;
        // A missing or unreadable icon is ignored and the window keeps its default icon.
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Drasalix/Assets/drasalix.png"))); } catch (Exception) { }
        // The log's exception hooks go in once, with the first window.
        if (!_logInstalled) { _logInstalled = true; AppLog.Install(); }
        // Settings load first because ShowSpelling is taken from them before SetUpSpelling runs.
        _settings = AppSettings.Load();
        _m.ShowSpelling = _settings.Spelling;
        _templates = new TemplateLibrary(Path.Combine(AppData.Root, "Templates"));
        _fontNames = FontNames();
        _textControls = new();
        _fillButtons = new(); _lineButtons = new(); _vAlign = new();
        _canvas = new PageCanvas(_m);
        SetUpSpelling();
        _scroll = new ScrollViewer { Content = _canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _pages = new ListBox { SelectionMode = SelectionMode.Single, Background = Look.RibbonBack };
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        _zoomText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Width = 46, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 10, 0) };
        // The slider works in percent, matching the 10–400 % that SetZoom clamps to.
        _zoomSlider = new Slider { Minimum = 10, Maximum = 400, Width = 130, VerticalAlignment = VerticalAlignment.Center };
        _props = new PropertiesPanel(_m) { OpenFormat = FormatShapeOnly };
        // Delay before the page list is rebuilt after edits; Sync restarts it on each change.
        _thumbTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _autosave = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _importText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _updateText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _recordText = new TextBlock { Text = "—", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        _overlay = new Canvas();
        _print = new PrintSettings();
        _checkerList = new StackPanel { Spacing = 6 };
        _checkerSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _checkerOptions = new DesignChecker.Options();
        _checkerIgnored = new HashSet<string>();
        _checkStatusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // The Home tab's set of text controls is the first one built.
        _size = NewTextControls().Size;
        Content = BuildChrome();

        // Tunnelling, so the shortcuts come before the scroll viewer's PageUp/PageDown and a text box's own keys.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        _pages.SelectionChanged += PageChosen;
        _scroll.ScrollChanged += ScrolledAway;
        _canvas.MenuRequested += ShowContextMenu;
        _canvas.ZoomRequested += ZoomBy;
        _canvas.TextSelectedByMouse += PaintFormatWithToolbar;
        _canvas.TextClicked += PaintFormatOnly;
        _m.EditObjectRequested += EditElement;
        _m.ObjectInserted += ShowTools;
        // These three run in subscription order on every model change, so Sync sees the trial and
        // merge handlers' work.
        _m.Changed += TrialModelChanged;
        _m.Changed += SyncMergeWithDocument;
        _m.Changed += Sync;
        _m.DocumentReplaced += NewPublicationReset;
        _m.DocumentReplaced += ForgetRecoveryFile;
        _m.DocumentReplaced += RedrawThumbnails;
        _thumbTimer.Tick += UpdateThumbnails;
        _autosave.Tick += AutosaveTick;
        _autosave.Start();
        _licenceTimer.Tick += LicenceTick;
        _licenceTimer.Start();
        AppLog.ErrorShown += ex => Say("Something went wrong and was written to the log: " + ex.Message);
        // The colour palettes offer this publication's spot inks and most-used colours.
        Ui.SpotColors = SpotColours;
        Ui.DocumentColors = DocumentColors;
        DragDrop.SetAllowDrop(this, true);
        // If any dropped file ends in .pub or .lish (any case), only the first such file opens,
        // after the discard prompt, and any pictures dropped with it are not inserted; otherwise
        // all files go in as pictures at the drop point, converted to page points.
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            var files = DroppedFiles(e);
            // A publication opens; pictures go on the page where they were dropped.
            if (files.FirstOrDefault(f => Path.GetExtension(f).ToLowerInvariant() is ".pub" or ".lish") is { } pub)
            {
                if (await ConfirmDiscard()) await OpenPath(pub);
            }
            else if (files.Count > 0) InsertPictureFiles(files, _canvas.ToPt(e.GetPosition(_canvas)));
        });
        Opened += FitOnEvent;
        Opened += CheckOffers;
        // The canvas takes focus only after the licence check has been awaited.
        Opened += async (_, _) => { await EnforceLicenceAsync(); _canvas.Focus(); };

        // Runs before the window opens; the real fit and scroll happen once the viewport has a
        // size.
        Sync();
        RefreshThumbnails(true);
        ShowAtStartZoom();
        // Subscribed last, so it is the last Opened handler to start.
        if (file != null) Opened += async (_, _) => await OpenPath(file);
    }

    /// <summary>Sets the zoom (10–400 %); with a point given, the spot of the page under it stays put.</summary>
    void SetZoom(double zoom, Point? at = null)
    {
        // 0.1–4.0 is 10–400 %.
        zoom = Math.Clamp(zoom, 0.1, 4.0);
        var old = _m.Zoom;
        // The anchor is in canvas coordinates and defaults to the centre of the visible area;
        // onScreen is where it sits within the viewport.
        var anchor = at ?? new Point(_scroll.Offset.X + _scroll.Viewport.Width / 2, _scroll.Offset.Y + _scroll.Viewport.Height / 2);
        var onScreen = anchor - new Point(_scroll.Offset.X, _scroll.Offset.Y);
        _m.Zoom = zoom;
        _canvas.InvalidateMeasure();
        _canvas.InvalidateVisual();
        // Lays out the resized canvas so the new offset is not limited by its old extent.
        _scroll.UpdateLayout();
        var k = zoom / old;
        // From zoom 1.0 to 2.0 with the anchor at x 500 and 200 from the view's left: the offset
        // becomes 500 × 2 − 200 = 800, so the anchor (now at 1000) is still 200 from the edge; Max
        // keeps the offset from going negative.
        _scroll.Offset = new Vector(Math.Max(0, anchor.X * k - onScreen.X), Math.Max(0, anchor.Y * k - onScreen.Y));
        ShowZoom();
    }

    /// <summary>Whole page: the zoom at which the page and a narrow border fit the view, scrolled to it.</summary>
    void FitPage()
    {
        var view = _scroll.Viewport;
        // Before layout the viewport is empty, so the start zoom stands in for a fit.
        if (view.Width <= 0 || view.Height <= 0) { SetZoom(StartZoom); return; }
        var p = _m.Page;
        // The canvas draws 96 dips for 72 points at 100 %; 24 pt is left around the page.
        double w = p.Width / 12700.0 + 48, h = p.Height / 12700.0 + 48;
        // In a 990 × 840 view that page gives min(1.5, 1.0) × 0.75 = 0.75, so the height decides.
        SetZoom(Math.Min(view.Width / w, view.Height / h) * 72 / 96);
        ScrollToPage();
    }

    /// <summary>The zoom a publication opens at, scrolled to its page.</summary>
    void ShowAtStartZoom()
    {
        SetZoom(StartZoom);
        // Posted at background priority so the scroll runs after the new zoom has been laid out.
        Dispatcher.UIThread.Post(ScrollToPage, DispatcherPriority.Background);
    }

    void ScrollToPage()
    {
        _scroll.UpdateLayout();
        // The page's top-left corner, less the 24 pt border, in screen units.
        var corner = _canvas.ToDip(-24, -24);
        // The page width plus both 24 pt borders, in screen units.
        var pageW = _canvas.ToDip(_m.Page.Width / 12700f + 24, 0).X - corner.X;
        // A page narrower than the view is centred across it.
        var x = pageW < _scroll.Viewport.Width ? corner.X - (_scroll.Viewport.Width - pageW) / 2 : corner.X;
        // Centring can push x below zero, which is clamped, so a narrow page simply scrolls fully
        // left.
        _scroll.Offset = new Vector(Math.Max(0, x), Math.Max(0, corner.Y));
    }

    void ShowZoom()
    {
        // Saving and restoring the flag lets this run inside another sync without ending it early.
        var was = _syncing;
        _syncing = true;
        _zoomSlider.Value = _m.Zoom * 100;
        _zoomText.Text = $"{Math.Round(_m.Zoom * 100)}%";
        _syncing = was;
    }

    /// <summary>Rebuilds the page list when the document changed since it was drawn, or always when forced.</summary>
    void RefreshThumbnails(bool force)
    {
        // Stopped because this refresh replaces any delayed one still pending.
        _thumbTimer.Stop();
        var count = _m.Doc.Doc.Pages.Count;
        // Also rebuilds when the list's count no longer matches the pages, even at the same
        // version.
        if (force || _thumbVersion != _m.Doc.Version || _pages.ItemCount != count)
        {
            _thumbVersion = _m.Doc.Version;
            var was = _syncing;
            _syncing = true;
            // Every page gets a fresh thumbnail on each rebuild.
            _pages.ItemsSource = Enumerable.Range(0, count).Select(i => Thumb(_m.Doc, i)).ToList();
            _syncing = was;
        }
        SelectPageInList();
    }

    void SelectPageInList()
    {
        var was = _syncing;
        _syncing = true;
        _pages.SelectedIndex = _m.PageIndex;
        _syncing = was;
    }

    /// <summary>Pushes the model's state into the ribbon, the panes and the status bar.</summary>
    void Sync()
    {
        // Unlike the helpers, Sync does not restore the flag: its finally always clears it.
        _syncing = true;
        try
        {
            var sel = _m.SelectedElements.ToList();
            // Editing inside a table cell hides the Text tab and shows the Table tab instead.
            bool inCell = _m.Editing is { IsAlive: true, Target: CellTarget };
            _ribbon.SetVisible(_textTab, !inCell && (_m.Editing is { IsAlive: true } || sel.Any(e => e is TextFrameElement)));
            _ribbon.SetVisible(_drawTab, sel.Any(e => e is ShapeElement));
            _ribbon.SetVisible(_pictureTab, sel.Any(e => e is ImageElement));
            _ribbon.SetVisible(_tableTab, inCell || sel.Any(e => e is TableElement));
            // Settle waits until the pointer is released.
            if (!_pointerDown) _ribbon.Settle();

            var style = CurrentTextStyle();
            // The live editor's paragraph, else the first paragraph of the current frame's text,
            // else null, which unchecks every alignment button.
            var para = _m.Editing is { IsAlive: true } ed ? ed.CurrentParagraph
                : CurrentFrame() is { } f && _m.Doc.Text.HeadOf(f).Paragraphs is { Count: > 0 } ps ? ps[0] : null;
            _fontLocked = true;
            foreach (var t in _textControls)
            {
                t.Bold.IsChecked = style?.Bold == true;
                t.Italic.IsChecked = style?.Italic == true;
                t.Underline.IsChecked = style?.Underline == true;
                t.Strike.IsChecked = style?.Strikethrough == true;
                t.Super.IsChecked = style?.Superscript == true;
                t.Sub.IsChecked = style?.Subscript == true;
                t.Font.SelectedItem = style?.FontFamily;
                t.Size.Show(style?.FontSizePt);
                t.Color.Current = style?.Color;
                // Alignment buttons are ordered to match the alignment enum's integer values.
                for (int i = 0; i < t.Align.Length; i++) t.Align[i].IsChecked = para != null && (int)para.Align == i;
            }
            _fontLocked = false;
            var frame = CurrentFrame();
            for (int i = 0; i < _vAlign.Count; i++) _vAlign[i].IsChecked = frame != null && (int)frame.VerticalAlign == i;
            var first = sel.FirstOrDefault();
            // Fill and line swatches show only the first selected element's colours.
            foreach (var b in _fillButtons) b.Current = first is null ? null : Operations.FillOf(_m.Doc, first)?.Color;
            foreach (var b in _lineButtons) b.Current = first is null ? null : Operations.LineOf(_m.Doc, first)?.Color;

            if (_masterToggle != null) _masterToggle.IsChecked = _m.ShowMaster;
            if (_masterBanner != null) _masterBanner.IsVisible = _m.ShowMaster;
            if (_cropToggle != null) _cropToggle.IsChecked = _m.CropMode;
            if (_showBoundaries != null) _showBoundaries.IsChecked = _m.ShowBoundaries;
            if (_showGuides != null) _showGuides.IsChecked = _m.ShowGuides;
            // A status message stays until its _statusUntil time has passed, then the next sync
            // clears it.
            if (DateTime.Now > _statusUntil) _status.Text = "";
            SelectPageInList();
            if (_propsPane?.IsVisible == true) _props.Sync();
        }
        finally { _syncing = false; _fontLocked = false; }
        // Outside the try because ShowZoom manages the flag itself.
        ShowZoom();
        UpdateFormatPane();
        // The mini toolbar stays only while a live text edit has a selection.
        if (_m.Editing is not { IsAlive: true, HasSelection: true }) HideMiniToolbar();
        Title = DocName() + " — DrasaLix";
        // The page list follows a moment after the edits stop.
        if (_thumbVersion != _m.Doc.Version) { _thumbTimer.Stop(); _thumbTimer.Start(); }
    }
}
