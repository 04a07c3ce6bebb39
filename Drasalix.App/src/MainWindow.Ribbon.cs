/*
 * Builds the contents of the main window's ribbon tabs: Insert, Page Design and View, and the
 * contextual tool tabs for text boxes, drawings and pictures. It also holds the page and notice
 * commands those tabs call. Each tab is assembled from Rb groups, buttons and menus. Most menus
 * receive a lambda rather than a fixed list, so their items and check marks are computed from the
 * model `_m` when that lambda runs, not when the tab is built. Commands act on `_m.Doc`,
 * `_m.Selection` and `_m.PageIndex`, then call `_m.Notify` or `_m.GoToPage`. Building ViewTab,
 * TextBoxToolsTab and PictureToolsTab also fills window fields such as `_masterToggle`, `_vAlign`
 * and `_cropToggle`, and the tracked colour-button lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Drasalix.Core.Ir;
using Drasalix.Editor;

namespace Drasalix.App;

public sealed partial class MainWindow
{
    // --- the Insert tab ----------------------------------------------

    private Control InsertTab() => Rb.Tab(
        Rb.Group("Pages", null,
            Rb.LargeMenu("AddPage", "Page",
                () => new object[]
                {
                    Rb.Item("Insert Page After This One", () => InsertPage(after: true), "AddPage"),
                    Rb.Item("Insert Page Before This One", () => InsertPage(after: false), "AddPage"),
                    Rb.Item("Duplicate This Page", DuplicateCurrentPage, "Duplicate"),
                }, "Insert a page")),
        Rb.Group("Tables", null,
            Rb.Large("Table", "Table", () => _ = InsertTableAsync(), null)),
        Rb.Group("Illustrations", null,
            Rb.Large("Picture", "Pictures", () => _ = InsertPictureAsync(), "Insert a picture from a file"),
            ShapesButton()),
        Rb.Group("Text", null,
            Rb.Large("TextBox", "Draw Text Box", () => SetTool(Tool.TextBox), "Draw a text box (Ctrl+T)"),
            Rb.Large("Calendar", "Date & Time", InsertDate, "Insert today's date at the cursor")),
        Rb.Group("Header & Footer", null,
            Rb.Large("VTop", "Header", () => AddHeaderFooter(top: true), "Text at the top of every page (on the master page)"),
            Rb.Large("VBottom", "Footer", () => AddHeaderFooter(top: false), "Text at the bottom of every page (on the master page)"),
            Rb.LargeMenu("Pages", "Page Number",
                () => new object[]
                {
                    Rb.Item("At the Cursor", InsertPageNumberAtCursor),
                    new Separator(),
                    Rb.Item("Bottom of Every Page, Centre", () => AddPageNumber(false, TextAlign.Center),
                        check: PageNumberIs(false, TextAlign.Center)),
                    Rb.Item("Bottom of Every Page, Right", () => AddPageNumber(false, TextAlign.End),
                        check: PageNumberIs(false, TextAlign.End)),
                    Rb.Item("Top of Every Page, Right", () => AddPageNumber(true, TextAlign.End),
                        check: PageNumberIs(true, TextAlign.End)),
                    new Separator(),
                    Rb.Item("Remove Page Numbers", RemovePageNumbers),
                }, "Number the pages")),
        Rb.Group("Links", null,
            Rb.Large("Link", "Hyperlink", () => _ = HyperlinkAsync(),
                "Make the selected text a link to a web page or email address (Ctrl+K)")));

    // --- the Page Design tab -----------------------------------------

    private Control PageDesignTab() => Rb.Tab(
        Rb.Group("Page Setup", () => _ = PageSetupAsync(),
            Rb.LargeMenu("Orientation", "Orientation",
                () =>
                {
                    // The page is read inside the factory, so the tick shows the current
                    // orientation each time the items are produced; a square page (Width ==
                    // Height) counts as Portrait.
                    var p = _m.DocumentPage;
                    return new object[]
                    {
                        Rb.Item("Portrait", () => SetOrientation(false),
                            check: p.Width <= p.Height),
                        Rb.Item("Landscape", () => SetOrientation(true),
                            check: p.Width > p.Height),
                    };
                }),
            Rb.LargeMenu("Size", "Size", PageSizeItems, "Page size and mailing labels"),
            Rb.LargeMenu("Margins", "Margins",
                () => new object[]
                {
                    Rb.Item("None", () => SetMargins(0), check: MarginIs(0)),
                    Rb.Item("Narrow (0.25 in)", () => SetMargins(0.25), check: MarginIs(0.25)),
                    Rb.Item("Moderate (0.5 in)", () => SetMargins(0.5), check: MarginIs(0.5)),
                    Rb.Item("Wide (1 in)", () => SetMargins(1.0), check: MarginIs(1.0)),
                }, "Margin guides: where text and pictures should stop (they do not print)")),
        Rb.Group("Colours", null,
            Rb.Large("Fill", "Spot Colours", () => _ = SpotColorsAsync(),
                "Spot inks for a commercial printer: objects in exactly these colours print on their own plate")),
        Rb.Group("Pages", null,
            Rb.Large("DeletePage", "Delete", DeletePage, "Delete this page"),
            Rb.LargeMenu("Pages", "Move",
                () => new object[]
                {
                    Rb.Item("Move Page Earlier", () => MoveCurrentPage(-1), "MoveUp"),
                    Rb.Item("Move Page Later", () => MoveCurrentPage(1), "MoveDown"),
                }),
            Rb.LargeMenu("Master", "Master Pages",
                () => new object[]
                {
                    Rb.Item(_m.ShowMaster ? "Close Master Page" : "Edit Master Page", ToggleMaster, "Master", "Ctrl+M"),
                })));

    // --- the View tab ------------------------------------------------

    private Control ViewTab()
    {
        // Kept in a field; its handler ignores the new pressed state and simply flips
        // `_m.ShowMaster` through ToggleMaster.
        _masterToggle = Rb.LargeToggle("Master", "Master Page", _ => ToggleMaster(),
            "Show and edit the master page (Ctrl+M)");
        // Boundaries and Guides write to the model and call Notify so the canvas redraws with the
        // new setting.
        _showBoundaries = Rb.Check("Boundaries", true, on =>
        {
            // While `_syncing` is true the change is neither pushed into the model nor notified.
            if (_syncing) return;
            _m.ShowBoundaries = on;
            _m.Notify();
        });
        // Only the pane's visibility changes; nothing is stored in the model or the settings.
        _showNav = Rb.Check("Page Navigation", true, on => _pagesPane.IsVisible = on);

        // Zoom In multiplies by 1.25 and Zoom Out divides by it, so one step each way returns to
        // the same zoom (for example 1.0 → 1.25 → 1.5625, then back).
        return Rb.Tab(
            Rb.Group("Views", null,
                Rb.Large("Page", "Normal", () =>
                {
                    // Normal view only leaves the master page; when already on the document page
                    // it does nothing.
                    if (_m.ShowMaster) ToggleMaster();
                }, "Normal view"),
                _masterToggle,
                Rb.Large("Preview", "Preview", ShowPreview,
                    "A clean look at every page as it will print, kept up to date while you work (Ctrl+Shift+P)")),
            Rb.Group("Show", null,
                Rb.Stack(_showBoundaries, _showNav),
                Rb.Stack(_showChecker = Rb.Check("Design Validator", false, on =>
                {
                    // ShowDesignChecker is called only when the pane's visibility actually differs
                    // from the requested state.
                    if (_checkerPane.IsVisible != on) ShowDesignChecker(on);
                })),
                Rb.Stack(
                    Rb.Check("Rulers", _settings.Rulers, on =>
                    {
                        // Rulers are applied on every change, but the settings file is written
                        // only when the stored value really differs.
                        ShowRulers(on);
                        if (_settings.Rulers != on) { _settings.Rulers = on; _settings.Save(); }
                    }),
                    _showGuides = Rb.Check("Guides", true, on =>
                    {
                        if (_syncing) return;
                        _m.ShowGuides = on;
                        _m.Notify();
                    }),
                    Rb.Check("Spelling", _settings.Spelling, on =>
                    {
                        // Spelling is set on the model, persisted only on a real change, and then
                        // Notify repaints so underlines appear or vanish.
                        _m.ShowSpelling = on;
                        if (_settings.Spelling != on) { _settings.Spelling = on; _settings.Save(); }
                        _m.Notify();
                    }))),
            Rb.Group("Zoom", null,
                Rb.Large("ZoomFit", "100%", () => SetZoom(1.0), "Actual size"),
                Rb.Large("WholePage", "Whole Page", FitPage, "Whole page (Ctrl+Shift+L)"),
                Rb.Stack(
                    Rb.Small("ZoomIn", "Zoom In", () => SetZoom(_m.Zoom * 1.25), null),
                    Rb.Small("ZoomOut", "Zoom Out", () => SetZoom(_m.Zoom / 1.25), null))));
    }

    // --- the Text Box Tools tab ------------------------------

    private Control TextBoxToolsTab()
    {
        // vertical alignment is a toggle group: exactly one is pressed
        _vAlign.Clear();
        // Each toggle pairs `names[i]` with `(VerticalAlign)i`, so the first three enum values are
        // taken to be Top, Middle and Bottom in that order; the icon names become "VTop",
        // "VMiddle" and "VBottom".
        var names = new[] { "Top", "Middle", "Bottom" };
        for (var i = 0; i < 3; i++)
        {
            // Copying `i` into a per-iteration local matters: a lambda capturing the shared loop
            // variable `i` would see 3 after the loop ends.
            var value = (VerticalAlign)i;
            _vAlign.Add(Rb.Toggle("V" + names[i], _ => SetVerticalAlign(value),
                "Align text to the " + names[i].ToLowerInvariant() + " of the box", names[i]));
        }

        // One set of text controls is shared, so the horizontal alignment row and the font group
        // come from the same `tc` instance.
        var tc = NewTextControls();
        // The Columns menu offers 1 to 4 columns via `Enumerable.Range(1, 4)`, each item made by
        // Cols.
        return Rb.Tab(
            FontGroup(tc),
            Rb.Group("Alignment", null,
                Rb.Stack(
                    Rb.Row(tc.Align),
                    Rb.Row(_vAlign[0], _vAlign[1], _vAlign[2]))),
            Rb.Group("Linking", null,
                Rb.Large("Link", "Create Link", BeginLink,
                    "Continue this story in an empty text box"),
                Rb.Large("Unlink", "Break", BreakLink,
                    "Stop the story flowing on from this box"),
                Rb.LargeMenu("Link", "Continued",
                    () => new object[]
                    {
                        Rb.Item("\"Continued on page…\" Notice",
                            () => ToggleNotice(from: false), check: NoticeOn(false)),
                        Rb.Item("\"Continued from page…\" Notice",
                            () => ToggleNotice(from: true), check: NoticeOn(true)),
                    }, "Add or remove \"Continued on page N\" and \"Continued from page N\" notices for this box")),
            Rb.Group("Text", ShowFormatPane,
                Rb.LargeMenu("Columns", "Columns", () => Enumerable.Range(1, 4).Select<int, object>(Cols), null),
                Rb.LargeMenu("WordArt", "Text Fit", () => new object[]
                {
                    Rb.Item("Shrink Text on Overflow", () => FitText(false)),
                    Rb.Item("Best Fit", () => FitText(true)),
                    new Separator(),
                    Rb.Item("Margins, Columns and Spacing…", ShowFormatPane),
                }, "Make the text fit its box")),
            // the text box's own styling: its fill, border and the like
            Rb.Group("Text Box Styles", () => _ = FormatShapeAsync(),
                Rb.Stack(
                    Track(_fillButtons, Ui.ColorButton("Fill",
                        c => Operations.SetFill(_m.Doc, _m.Selection, c), "Text box fill", iconName: "Fill")),
                    Track(_lineButtons, Ui.ColorButton("Border",
                        c => Operations.SetLine(_m.Doc, _m.Selection, c), "Border colour", iconName: "Outline"))),
                Rb.Large("FormatShape", "Format Text Box", () => _ = FormatShapeAsync(), null)),
            WrapGroup(),
            ArrangeGroup());
    }

    // --- the Drawing Tools tab --------------------------------------------

    private Control DrawingToolsTab() => Rb.Tab(
        Rb.Group("Insert Shapes", null, ShapesButton()),
        Rb.Group("Shape Styles", () => _ = FormatShapeAsync(),
            Rb.Stack(
                Track(_fillButtons, Ui.ColorButton("Shape Fill",
                    c => Operations.SetFill(_m.Doc, _m.Selection, c), "Shape fill", iconName: "Fill")),
                Track(_lineButtons, Ui.ColorButton("Shape Outline",
                    c => Operations.SetLine(_m.Doc, _m.Selection, c), "Shape outline", iconName: "Outline")),
                Rb.SmallMenu("Outline", "Weight", LineWeightItems, "Line weight")),
            Rb.Large("FormatShape", "Format Shape", () => _ = FormatShapeAsync(), null)),
        WrapGroup(),
        ArrangeGroup(),
        Rb.Group("Size", ShowFormatPane,
            Rb.Large("Size", "Size & Position", ShowFormatPane, "Exact size, position and rotation")));

    // --- the Picture Tools tab -----------------------------------------------

    private Control PictureToolsTab()
    {
        // Kept in a field like the master toggle; its handler ignores the pressed state and calls
        // ToggleCrop.
        _cropToggle = Rb.LargeToggle("Crop", "Crop", _ => ToggleCrop(),
            "Crop the picture (drag the black handles)");
        return Rb.Tab(
            Rb.Group("Adjust", null,
                Rb.Large("ChangePicture", "Change Picture", () => _ = ChangePictureAsync(), null)),
            Rb.Group("Picture Styles", () => _ = FormatShapeAsync(),
                Rb.Stack(
                    Track(_lineButtons, Ui.ColorButton("Picture Border",
                        c => Operations.SetLine(_m.Doc, _m.Selection, c), "Picture border", iconName: "Outline")),
                    Rb.SmallMenu("Outline", "Weight", LineWeightItems, "Border weight")),
                Rb.Large("FormatShape", "Format Picture", () => _ = FormatShapeAsync(), null)),
            WrapGroup(),
            ArrangeGroup(),
            Rb.Group("Crop", null, _cropToggle));
    }

    // --- the arrange group shared by the tool tabs ---------------------------------------

    private Control ArrangeGroup() => Rb.Group("Arrange", null,
        Rb.Stack(OrderControls()),
        Rb.Stack(GroupControls()));

    /// <summary>
    /// A method rather than a shared field: an Avalonia control can have only one parent, so every
    /// tab that shows the Arrange group needs fresh controls.
    /// </summary>
    private Control[] OrderControls() => new Control[]
    {
        Rb.SmallMenu("ToFront", "Bring Forward", () => new object[]
        {
            Rb.Item("Bring to Front", () => Order(ZOrder.BringToFront), "ToFront", "Ctrl+Shift+F"),
            Rb.Item("Bring Forward", () => Order(ZOrder.BringForward), "Forward"),
        }, null),
        Rb.SmallMenu("ToBack", "Send Backward", () => new object[]
        {
            Rb.Item("Send to Back", () => Order(ZOrder.SendToBack), "ToBack", "Ctrl+Shift+B"),
            Rb.Item("Send Backward", () => Order(ZOrder.SendBackward), "Backward"),
        }, null),
        Rb.SmallMenu("AlignObjLeft", "Align", () => new object[]
        {
            Rb.Item("Align Left", () => AlignObjects(AlignMode.Left), "AlignObjLeft"),
            Rb.Item("Align Center", () => AlignObjects(AlignMode.Center), "AlignObjCenter"),
            Rb.Item("Align Right", () => AlignObjects(AlignMode.Right), "AlignObjRight"),
            new Separator(),
            Rb.Item("Align Top", () => AlignObjects(AlignMode.Top), "AlignObjTop"),
            Rb.Item("Align Middle", () => AlignObjects(AlignMode.Middle), "AlignObjMiddle"),
            Rb.Item("Align Bottom", () => AlignObjects(AlignMode.Bottom), "AlignObjBottom"),
            new Separator(),
            Rb.Item("Distribute Horizontally", () => AlignObjects(AlignMode.DistributeHorizontally), "DistributeH"),
            Rb.Item("Distribute Vertically", () => AlignObjects(AlignMode.DistributeVertically), "DistributeV"),
        }, "Align objects with each other (one object: with the page)"),
    };

    /// <summary>
    /// Rotate passes ±90 to RotateBy, and Flip's boolean is true for horizontal and false for
    /// vertical.
    /// </summary>
    private Control[] GroupControls() => new Control[]
    {
        Rb.Small("Group", "Group", Group, "Group (Ctrl+Shift+G)"),
        Rb.Small("Ungroup", "Ungroup", Ungroup, "Ungroup (Ctrl+Shift+U)"),
        Rb.SmallMenu("Rotate", "Rotate", () => new object[]
        {
            Rb.Item("Rotate Right 90°", () => Operations.RotateBy(_m.Doc, _m.Selection, 90), "Rotate"),
            Rb.Item("Rotate Left 90°", () => Operations.RotateBy(_m.Doc, _m.Selection, -90)),
            Rb.Item("Flip Horizontal", () => Operations.Flip(_m.Doc, _m.Selection, true), "FlipH"),
            Rb.Item("Flip Vertical", () => Operations.Flip(_m.Doc, _m.Selection, false), "FlipV"),
        }, null),
    };

    // --- small helpers -------------------------------------------------

    /// A colour button that a tab's "what is selected" refresh can track.
    private static ColorButton Track(List<ColorButton> list, ColorButton b)
    {
        // The "rb" class gives ribbon styling; the button is appended to the given list, and
        // nothing here ever removes it, then returned so it can be used inline.
        b.Classes.Add("rb");
        list.Add(b);
        return b;
    }

    /// The font-colour button, with dark red as its current colour.
    private ColorButton FontColorButton()
    {
        // A null colour from the picker is ignored; otherwise the text style is copied with
        // `with`, changing only Color.
        var b = Ui.ColorButton("", c =>
        {
            if (c is { } color) FormatText("Font colour", s => s with { Color = color });
        }, "Font colour", iconName: "FontColor");
        b.Classes.Add("rb");
        // The initial swatch is (0xC0, 0, 0) with full alpha.
        b.Current = new Color(0xC0, 0, 0, 0xFF);
        return b;
    }

    /// <summary>
    /// Each call creates a new flyout button, since both the Insert and Drawing Tools tabs show
    /// one; picking a shape in the gallery starts DrawShape with it.
    /// </summary>
    private Button ShapesButton() => Rb.LargeFlyout("Shapes", "Shapes",
        () => ShapeGallery.Panel(shape => DrawShape(shape)),
        "Insert a shape: pick one, then drag on the page");

    private IEnumerable<object> LineSpacingItems()
    {
        // The format "0.0#" shows 1.0 as "1.0" and 1.15 as "1.15". The 0.001 tolerance lets a
        // stored 1.1500001 still tick 1.15. `foreach` gives each lambda its own `spacing`.
        foreach (var spacing in new[] { 1.0, 1.15, 1.5, 2.0, 2.5, 3.0 })
            yield return Rb.Item(spacing.ToString("0.0#"), () => SetLineSpacing(spacing),
                check: Math.Abs(CurrentLineSpacing() - spacing) < 0.001);
        yield return new Separator();
        yield return Rb.Item("Paragraph spacing options…", ShowFormatPane);
    }

    /// <summary>
    /// The label uses "0.##", so 0.25 shows "0.25 pt" and 1.0 shows "1 pt".
    /// </summary>
    private IEnumerable<object> LineWeightItems()
    {
        foreach (var pt in new[] { 0.25, 0.5, 0.75, 1.0, 1.5, 2.25, 3.0, 4.5, 6.0 })
            yield return Rb.Item($"{pt:0.##} pt", () => Operations.Format(_m.Doc, _m.Selection, "Line weight", null,
                st =>
                {
                    // When the selection has no stroke yet, a new one is made with colour (31, 78,
                    // 121, 255); the width is then set on whichever stroke is returned.
                    var stroke = st ?? new Stroke { Color = new Color(31, 78, 121, 255) };
                    // Points are converted to Emu units and rounded to a whole long, so a weight
                    // of pt becomes round(pt × Emu.PerPoint).
                    stroke.Width = (long)Math.Round(pt * Emu.PerPoint);
                    return stroke;
                }));
        // After the fixed weights, "More Lines…" opens the full shape format dialog.
        yield return new Separator();
        yield return Rb.Item("More Lines…", () => _ = FormatShapeAsync());
    }

    /// <summary>
    /// The loop also checks the current page against each standard size.
    /// </summary>
    private IEnumerable<object> PageSizeItems()
    {
        foreach (var size in Dialogs.PageSizes)
        {
            var p = _m.DocumentPage;
            // The comparison uses the shorter and longer page sides, so a landscape page still
            // ticks its size. `size.W` is matched to the short side and `size.H` to the long side,
            // each within 9144 units.
            var on = Math.Abs(Math.Min(p.Width, p.Height) - size.W * Emu.PerInch) < 9144
                && Math.Abs(Math.Max(p.Width, p.Height) - size.H * Emu.PerInch) < 9144;
            yield return Rb.Item(size.Name, () => SetPageSize(size.W, size.H), "Size", check: on);
        }
        yield return new Separator();
        // The labels submenu ticks a sheet only when the print layout is Labels and
        // `_print.Labels` is that same LabelSheet instance (reference equality), not merely an
        // equal one.
        var labels = new MenuItem { Header = "Mailing Labels", Icon = Icons.Get("Labels", 16) };
        labels.ItemsSource = LabelSheet.All.Select(l => Rb.Item(l.Name + " — " + l.Use,
            () => UseLabels(l), check: _print.Layout == PrintLayout.Labels && ReferenceEquals(_print.Labels, l))).ToList();
        yield return labels;
        yield return Rb.Item("More Page Sizes…", () => _ = PageSetupAsync());
    }

    // --- page commands -------------------------------------------------------

    private void InsertPage(bool after)
    {
        // After inserts with PageIndex and before with PageIndex − 1; on page index 2 that passes
        // 2 or 1. The new page is then located by Id, since only the page object is returned.
        var p = Operations.AddPage(_m.Doc, after ? _m.PageIndex : _m.PageIndex - 1);
        _m.GoToPage(_m.Doc.Doc.Pages.FindIndex(x => x.Id == p.Id));
    }

    private bool NoticeOn(bool from)
    {
        // Returns false when no text frame is selected, so both Continued items show unticked.
        var f = CurrentFrame();
        return f is not null && ContinuedNotices.Has(_m.Doc, f.Id, from);
    }

    private void ToggleNotice(bool from)
    {
        // Without a selected frame a message is shown and nothing changes.
        var f = CurrentFrame();
        if (f is null) { Say("Select a text box first."); return; }
        var chain = _m.Doc.Text.ChainOf(f);
        // `at` is the box's position in its linked chain; FindIndex gives −1 if the box is absent,
        // which the "from" test also rejects.
        var at = chain.ToList().FindIndex(x => x.Id == f.Id);
        // The position test runs only when turning a notice on; switching one off is always
        // allowed. In a three-box chain, the first box (at 0) cannot get "continued from" and the
        // last (at 2) cannot get "continued on".
        if (!NoticeOn(from))
            if (from ? at <= 0 : at >= chain.Count - 1)
            {
                Say(from
                    ? "This box is the first of its story, so there is nothing to continue from. Link a box before it."
                    : "This box is the last of its story, so nothing continues from it. Link another box after it first.");
                return;
            }
        // NoticeOn is re-read here, so `on` is the opposite of the current state and the call
        // flips the notice.
        ContinuedNotices.Set(_m.Doc, f.Id, from, on: !NoticeOn(from));
        _m.Notify();
    }

    private void DuplicateCurrentPage()
    {
        // Text editing is ended before the page is copied.
        _m.EndTextEditing();
        var p = Operations.DuplicatePage(_m.Doc, _m.PageIndex);
        // A null result from DuplicatePage leaves the view and thumbnails untouched.
        if (p is null) return;
        // The copy is found by Id and shown, then every thumbnail is refreshed because page
        // positions shifted.
        _m.GoToPage(_m.Doc.Doc.Pages.FindIndex(x => x.Id == p.Id));
        RefreshThumbnails(true);
    }

    private void MoveCurrentPage(int delta)
    {
        var from = _m.PageIndex;
        var to = from + delta;
        // Moving past either end is a no-op: with 5 pages, index 4 and delta 1 gives 5, which is
        // rejected.
        if (to < 0 || to >= _m.Doc.Doc.Pages.Count) return;
        Operations.MovePage(_m.Doc, from, to);
        // The view follows the moved page to its new index.
        _m.GoToPage(to);
        RefreshThumbnails(true);
    }

    private void ToggleMaster()
    {
        // Editing ends before switching, since the text being edited belongs to the view being
        // left.
        _m.EndTextEditing();
        // Only when entering master view, and only if the page has no master id or its id matches
        // no master page, is a master ensured inside a Doc.Edit step named "Master page".
        if (!_m.ShowMaster && (_m.DocumentPage.MasterPageId is null ||
            _m.Doc.Doc.MasterPages.All(x => x.Id != _m.DocumentPage.MasterPageId)))
            _m.Doc.Edit("Master page", () => MasterOperations.Ensure(_m.Doc, _m.DocumentPage));
        _m.ShowMaster = !_m.ShowMaster;
        // The selection is cleared because it was made on the other view.
        _m.Selection.Clear();
        _m.Notify();
    }

    private void SetOrientation(bool landscape)
    {
        var p = _m.DocumentPage;
        // Swapping the short and long sides keeps the paper size and only changes orientation: 8.5
        // × 11 in becomes 11 × 8.5 for landscape. Choosing the current orientation passes the same
        // sizes again.
        var small = Math.Min(p.Width, p.Height);
        var big = Math.Max(p.Width, p.Height);
        SetPageSize(landscape ? big : small, landscape ? small : big);
    }
}
