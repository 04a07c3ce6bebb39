/*
 * Builds the main window's whole control tree in code: a ribbon with quick-access commands, fixed
 * and contextual tabs, a resizable pages column, a resizable Format pane, a status bar with zoom
 * controls, rulers around the document scroll area, banners, the checker pane, and the overlay and
 * backstage layers. BuildChrome reads window fields such as _pages, _props, _scroll, _canvas,
 * _zoomSlider, _status and _settings rather than creating them. It also assigns fields like
 * _ribbon, _pagesPane, _propsPane, the rulers, _backstage and _mini. The handlers it wires keep
 * the rulers, the zoom slider and the Format pane in step with scrolling, pointer input and zoom
 * changes. HomeTab and EditTab return ribbon tab contents built from the Rb helpers.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Color = Avalonia.Media.Color;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Readers.Pub;
using Drasalix.Writers;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns _rootGrid, which stacks root, _overlay and _backstage in one grid cell. Later
    /// children draw over earlier ones, so the backstage covers everything when visible.
    /// </summary>
    private Avalonia.Controls.Control BuildChrome()
    {
        // The ribbon styles go into the window's own Styles, so they reach every control built
        // below.
        Styles.Add(Look.RibbonStyles());
        Background = Look.RibbonBack;

        _ribbon = new Ribbon();
        _ribbon.AddQuickAccess("Save", "Save (Ctrl+S)", () => SaveAsync(false));
        _ribbon.AddQuickAccess("Undo", "Undo (Ctrl+Z)", Undo);
        _ribbon.AddQuickAccess("Redo", "Redo (Ctrl+Y)", Redo);
        _ribbon.AddQuickAccess("Preview", "Preview: every page as it will print (Ctrl+Shift+P)", ShowPreview);
        _ribbon.AddQuickAccess("Help", "User Guide (F1)", () => ShowGuide());
        // The ribbon's File button opens the backstage on its Info page.
        _ribbon.FileRequested += () => ShowBackstage("Info");

        _ribbon.AddTab("Home", HomeTab());
        _ribbon.AddTab("Edit", EditTab());
        _ribbon.AddTab("Insert", InsertTab());
        _ribbon.AddTab("Page", PageDesignTab());
        _ribbon.AddTab("Mail Merge", MailingsTab());
        _ribbon.AddTab("View", ViewTab());
        // The contextual tool tabs, hidden until there is a selection to work on.
        _textTab = _ribbon.AddTab("Format", TextBoxToolsTab(), "Text Box Tools");
        // The three Format tabs share one header text. The third argument is the label that tells
        // them apart.
        _drawTab = _ribbon.AddTab("Format", DrawingToolsTab(), "Drawing Tools");
        _pictureTab = _ribbon.AddTab("Format", PictureToolsTab(), "Picture Tools");
        _tableTab = _ribbon.AddTab("Layout", TableToolsTab(), "Table Tools");
        // All four contextual tabs start hidden here.
        foreach (var t in new[] { _textTab, _drawTab, _pictureTab, _tableTab })
            _ribbon.SetVisible(t, false);

        // The pages column: add, delete, reorder. Shown only when View > Page Navigation is on.
        var pagesBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(2, 4) };
        pagesBar.Children.Add(Rb.Small("AddPage", null, () => InsertPage(after: true), "Insert a page after this one"));
        pagesBar.Children.Add(Rb.Small("Duplicate", null, DuplicateCurrentPage, "Duplicate this page"));
        pagesBar.Children.Add(Rb.Small("DeletePage", null, DeletePage, "Delete this page"));
        pagesBar.Children.Add(Rb.Small("MoveUp", null, () => MoveCurrentPage(-1), "Move this page earlier"));
        pagesBar.Children.Add(Rb.Small("MoveDown", null, () => MoveCurrentPage(1), "Move this page later"));
        // The close button only clears _showNav's check state. It does not hide _pagesPane itself
        // here.
        var pagesHead = Ui.CloseX(() => _showNav.IsChecked = false, "Close the page list (View → Page Navigation brings it back)");
        var pagesHeader = new DockPanel { Margin = new Thickness(10, 4, 4, 0) };
        DockPanel.SetDock(pagesHead, Dock.Right);
        pagesHeader.Children.Add(pagesHead);
        pagesHeader.Children.Add(new TextBlock { Text = "Pages", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 });
        var pagesInner = new DockPanel { Width = 150, Background = Look.RibbonBack };
        // Header and button bar are docked before _pages is added, so _pages, as the last child,
        // fills the column's remaining height.
        DockPanel.SetDock(pagesHeader, Dock.Top);
        DockPanel.SetDock(pagesBar, Dock.Bottom);
        pagesInner.Children.Add(pagesHeader);
        pagesInner.Children.Add(pagesBar);
        pagesInner.Children.Add(_pages);
        // The grip is docked on the column's right edge and is given pagesInner, the 150-wide
        // panel, as its target.
        var grip = Ui.ResizeGrip(pagesInner, 110, 320, true);
        DockPanel.SetDock(grip, Dock.Right);
        _pagesPane = new Border
        {
            BorderBrush = Look.RibbonLine,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new DockPanel { Children = { grip, pagesInner } }
        };

        // The Format panel: one header, all the formatting sections below it. Closing it keeps it
        // closed until the selection changes.
        var formatScroll = new ScrollViewer { Content = _props, Width = 290, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, AllowAutoHide = false };
        // The scroll viewer is kept in a field so other code can reach the Format pane's scroll
        // position.
        _propsScroll = formatScroll;
        // Stores the current selection's key in _formatDismissedFor before calling
        // UpdateFormatPane, so that update can see the pane was closed for this selection.
        var close = Ui.CloseX(() => { _formatDismissedFor = SelectionKey(); UpdateFormatPane(); },
            "Close the Format pane (it opens again with the next selection)");
        var header = new DockPanel { Margin = new Thickness(12, 6, 6, 0) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock { Text = "Format", FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        var inner = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        inner.Children.Add(header);
        inner.Children.Add(formatScroll);
        // This grip sits on the left because the pane is on the window's right. It sizes
        // formatScroll, the 290-wide viewer, not the header.
        var pgrip = Ui.ResizeGrip(formatScroll, 240, 620, false);
        DockPanel.SetDock(pgrip, Dock.Left);
        // The Format pane starts hidden and is shown by UpdateFormatPane.
        _propsPane = new Border
        {
            BorderBrush = Look.RibbonLine,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Background = Brushes.White,
            IsVisible = false,
            Child = new DockPanel { Children = { pgrip, inner } }
        };

        // The slider works in percent, so a value of 150 becomes SetZoom(1.5).
        _zoomSlider.PropertyChanged += (_, e) =>
        {
            // Only Value changes react. While _syncing is set, code that moves the slider to match
            // the zoom does not call SetZoom back.
            if (e.Property == RangeBase.ValueProperty && !_syncing)
                SetZoom(_zoomSlider.Value / 100.0);
        };

        var zoomBar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        zoomBar.Children.Add(Rb.Small("WholePage", null, FitPage, "Whole page (Ctrl+Shift+L)"));
        // Each step is a factor of 1.25. Zooming out from 1.0 asks for 0.8, and zooming in twice
        // from 1.0 asks for 1.5625.
        zoomBar.Children.Add(Rb.Small("ZoomOut", null, () => SetZoom(_m.Zoom / 1.25), "Zoom out"));
        zoomBar.Children.Add(_zoomSlider);
        zoomBar.Children.Add(Rb.Small("ZoomIn", null, () => SetZoom(_m.Zoom * 1.25), "Zoom in"));
        zoomBar.Children.Add(_zoomText);
        // Docking order sets the layout: zoomBar takes the far right, the design-size button sits
        // left of it, and _status, added last, fills the rest.
        var statusBar = new DockPanel();
        DockPanel.SetDock(zoomBar, Dock.Right);
        statusBar.Children.Add(zoomBar);
        var statusSize = DesignStatusButton();
        DockPanel.SetDock(statusSize, Dock.Right);
        statusBar.Children.Add(statusSize);
        statusBar.Children.Add(_status);
        var statusBorder = new Border
        {
            Background = Look.RibbonBack,
            BorderBrush = Look.RibbonLine,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Height = 34,
            Child = statusBar
        };
        _scroll.Background = Look.Workspace;

        var root = new DockPanel();
        DockPanel.SetDock(_ribbon, Dock.Top);
        root.Children.Add(_ribbon);
        // A banner shown while the master page is being edited, docked under the ribbon.
        _masterBanner = Ui.InfoBar(
            new TextBlock { Text = "Master page: what you put here (headers, footers, page numbers, a background) shows on every page that uses it. The page's own objects are shown faint." },
            Ui.InfoButton("Back to the page", () =>
            {
                // The button only leaves master view. Since ToggleMaster runs only when ShowMaster
                // is true, it never switches into master view.
                if (_m.ShowMaster)
                    ToggleMaster();
            }, "Leave the master page (Ctrl+M)"));
        DockPanel.SetDock(_masterBanner, Dock.Top);
        root.Children.Add(_masterBanner);
        root.Children.Add(ImportBanner());
        root.Children.Add(UpdateBanner());
        DockPanel.SetDock(statusBorder, Dock.Bottom);
        root.Children.Add(statusBorder);
        // Root children dock in order: ribbon and banners at the top, status at the bottom, pages
        // at the left, checker at the right. docRow, added last, fills the middle.
        DockPanel.SetDock(_pagesPane, Dock.Left);
        root.Children.Add(_pagesPane);

        // The rulers: along the top edge of the page row and down its left edge, marking the document
        // at the current zoom and following the scroll position.
        _rulerH = new Ruler(_canvas, _m, horizontal: true);
        _rulerV = new Ruler(_canvas, _m, horizontal: false);
        _rulerCorner = new Border { Background = new SolidColorBrush(Color.FromRgb(236, 236, 236)) };
        // A 2x2 grid: the corner at row 0 column 0, the horizontal ruler at row 0 column 1, the
        // vertical ruler at row 1 column 0, and the document area at row 1 column 1.
        var docRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,*") };
        _checkerPane = BuildCheckerPane();
        // The Format pane sits in an Auto column, so while it is hidden the scroll viewer's star
        // column gets the full width.
        var sideArea = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        sideArea.Children.Add(_scroll);
        sideArea.Children.Add(_propsPane);
        Grid.SetColumn(_propsPane, 1);
        // _pointerDown is true while a click or a drag is in progress; the Format pane is updated
        // when it ends.
        _scroll.AddHandler(InputElement.PointerPressedEvent, (_, _) => _pointerDown = true, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Release is caught even if handled, so the Format pane refreshes once the click or drag
        // ends, not during it.
        _scroll.AddHandler(InputElement.PointerReleasedEvent, (_, _) => { _pointerDown = false; UpdateFormatPane(); }, RoutingStrategies.Bubble, handledEventsToo: true);
        // A lost capture also ends the gesture, so _pointerDown cannot stay true after an
        // interrupted drag.
        _scroll.PointerCaptureLost += (_, _) => { _pointerDown = false; UpdateFormatPane(); };
        Grid.SetColumn(_rulerH, 1);
        Grid.SetRow(_rulerV, 1);
        Grid.SetColumn(sideArea, 1);
        Grid.SetRow(sideArea, 1);
        docRow.Children.Add(_rulerCorner);
        docRow.Children.Add(_rulerH);
        docRow.Children.Add(_rulerV);
        docRow.Children.Add(sideArea);
        // The rulers follow the scroll offset, so they repaint on every scroll.
        _scroll.ScrollChanged += (_, _) => { _rulerH.InvalidateVisual(); _rulerV.InvalidateVisual(); };
        // Canvas layout changes, such as a new zoom, also move the ruler marks.
        _canvas.LayoutUpdated += (_, _) => { _rulerH.InvalidateVisual(); _rulerV.InvalidateVisual(); };
        // Ruler visibility starts from the saved settings.
        ShowRulers(_settings.Rulers);
        // The checker pane is added before docRow so that docRow stays the last, filling child.
        DockPanel.SetDock(_checkerPane, Dock.Right);
        root.Children.Add(_checkerPane);
        root.Children.Add(docRow);

        // The Mini Toolbar in the overlay, and the backstage over everything.
        _backstage = BuildBackstage();
        _backstage.IsVisible = false;
        _mini = BuildMiniToolbar();
        _overlay.Children.Add(_mini);
        // The backstage is the last child of the root grid, so it draws over the overlay and the
        // main layout.
        _rootGrid = new Grid { Children = { root, _overlay, _backstage } };
        return _rootGrid;
    }

    // The ribbon's tabs.
    private Avalonia.Controls.Control EditTab() => Rb.Tab(
        Rb.Group("Undo", null,
            Rb.Large("Undo", "Undo", Undo, "Undo (Ctrl+Z)"),
            Rb.Large("Redo", "Redo", Redo, "Redo (Ctrl+Y)")),
        Rb.Group("Clipboard", null,
            Rb.Large("Paste", "Paste", () => PasteAsync(), "Paste (Ctrl+V)"),
            Rb.Stack(
                Rb.Small("Cut", "Cut", () => CutAsync(), "Cut (Ctrl+X)"),
                Rb.Small("Copy", "Copy", () => CopyAsync(), "Copy (Ctrl+C)")),
            Rb.Stack(
                Rb.Small("FormatShape", "Format Painter", StartFormatPainter, "Copy the look of text: click in the text to copy from, choose this, then select the text to format"),
                Rb.Small("Duplicate", "Duplicate", Duplicate, "Duplicate (Ctrl+D)"))),
        Rb.Group("Find", null,
            Rb.Large("Find", "Find", ShowFind, "Find text anywhere in the publication (Ctrl+F)"),
            Rb.Large("Replace", "Replace", ShowFind, "Find and replace (Ctrl+H)"),
            Rb.Large("Pages", "Replace in Files", ShowReplaceInFiles, "Find and replace text across a whole folder of publications, into new copies (your originals are not changed)")),
        Rb.Group("Select", null,
            Rb.Large("SelectAll", "Select All", SelectAll, "Select everything on the page, or all the text in the box (Ctrl+A)"),
            Rb.Large("Delete", "Delete", DeleteSelection, "Delete the selection (Delete)")),
        Rb.Group("Check", null,
            Rb.Large("Check", "Design Validator", () => ShowDesignChecker(userOpened: true),
                "Find what may print badly or not at all"),
            Rb.Large("WordArt", "Fonts", () => FontsAsync(), "The fonts used, and replacing one")));

    /// <summary>
    /// Builds the Home tab from the text controls, paragraph commands, object inserts, ordering and
    /// grouping controls, and the design checker.
    /// </summary>
    private Avalonia.Controls.Control HomeTab()
    {
        // The font, size, style, colour and alignment controls come from the first entry of
        // _textControls.
        var txt = _textControls[0];
        // Grow and shrink add or subtract Step of the current size, clamped to 1–400. For example,
        // if Step gave 4 at 398, growing gives Math.Min(400, 402) = 400. In the spacing menu, a
        // preset is checked when the current tracking is within 0.001 of it, and a missing text
        // style counts as 0, which checks "Normal".
        var textSet = Rb.Stack(
            Rb.Row(txt.Font, txt.Size,
                Rb.Small("FontBigger", null, () => FormatText("Font size",
                    s => s with { FontSizePt = Math.Min(400, s.FontSizePt + Step(s.FontSizePt)) }), "Grow font (Ctrl+])"),
                Rb.Small("FontSmaller", null, () => FormatText("Font size",
                    s => s with { FontSizePt = Math.Max(1, s.FontSizePt - Step(s.FontSizePt)) }), "Shrink font (Ctrl+[)")),
            Rb.Row(txt.Bold, txt.Italic, txt.Underline, txt.Color, txt.Strike, txt.Super, txt.Sub,
                Rb.SmallMenu(null, "AV", () => new (string, double)[] {
                    // Spacing between the letters.
                    ("Very Tight", -0.08), ("Tight", -0.04), ("Normal", 0.0), ("Loose", 0.06), ("Very Loose", 0.12)
                }.Select(x => (object)Rb.Item(x.Item1, () => FormatText("Character spacing",
                    s => s with { Tracking = x.Item2 }),
                    null, null, true, Math.Abs((CurrentTextStyle()?.Tracking ?? 0) - x.Item2) < 0.001)), "Character spacing: the space between letters")));
        // The paragraph row: list toggles, indent by one level each way, alignment, line spacing,
        // tab stops, and a button that opens the Format pane.
        var paragraphs = Rb.Row(Rb.Small("Bullets", null, ToggleBullets, "Bullets"),
                Rb.Small(null, "1.", ToggleNumbering, "Numbering"),
                Rb.Small("IndentLess", null, () => Indent(-1), "Decrease indent"),
                Rb.Small("IndentMore", null, () => Indent(1), "Increase indent"),
                Ui.Sep(),
                Rb.Row(txt.Align),
                Ui.Sep(),
                Rb.SmallMenu("Spacing", "Line spacing", LineSpacingItems, "Line spacing"),
                Rb.Small(null, "Tabs…", () => TabsAsync(), "Tab stops for the selected paragraphs"),
                Rb.Small("Panel", null, ShowFormatPane, "More text and paragraph options in the format pane"));
        // A fixed 70-high panel holding the large insert buttons and the shapes menu.
        var objects = new StackPanel { Orientation = Orientation.Horizontal, Height = 70, Spacing = 2 };
        foreach (var c in new Avalonia.Controls.Control[]
        {
            Rb.Large("TextBox", "Draw Text Box", () => SetTool(Tool.TextBox), "Draw a text box (Ctrl+T)"),
            Rb.Large("Table", "Table", () => InsertTableAsync(), "Insert a table"),
            Rb.Large("Picture", "Pictures", () => InsertPictureAsync(), "Insert a picture from a file"),
            ShapesButton()
        })
            objects.Children.Add(c);
        var checkBtn = Rb.Large("Check", "Design Validator", () => ShowDesignChecker(userOpened: true),
                "Find what may print badly or not at all: objects off the page, text that does not fit, low-resolution pictures, missing fonts");
        // The tab has four sets. The first set holds two rows, the text controls above the
        // paragraph controls, and the ordering and grouping rows form another set.
        return Rb.Tab(
            Rb.Sets(textSet, paragraphs),
            Rb.Sets(objects),
            Rb.Sets(Rb.Row(OrderControls()), Rb.Row(GroupControls())),
            Rb.Sets(checkBtn));
    }
}
