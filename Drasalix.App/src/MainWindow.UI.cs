/*
 * The partial MainWindow handles page resizing, object alignment, paragraph indent and line
 * spacing, text box settings, the format pane's visibility, the File tab (backstage) pages and the
 * Table Tools ribbon tab. Text commands take one of two paths. While a live editing session
 * exists, they change the session's paragraphs through FormatParagraphs, then notify and refocus
 * the canvas. Otherwise they change every paragraph of the selected text frames inside one named
 * Doc.Edit, finding each frame again by Id. Backstage entries either build a page or run an action
 * that first hides the backstage.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Drasalix.Core;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Readers;
using Drasalix.Writers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Drasalix.App;

/// <summary>Page size, object and text commands, the format pane, the File tab and the Table Tools tab.</summary>
public partial class MainWindow
{
    // ————— Page size —————

    void SetPageSize(double wIn, double hIn)
    {
        // Keeps the current orientation: a page wider than tall counts as landscape, and the
        // larger converted side then becomes the width. For example, on a landscape page
        // SetPageSize(8.5, 11) sets an 11 in width and an 8.5 in height. A square page counts as
        // portrait, so the sizes pass through unchanged.
        bool landscape = _m.DocumentPage.Width > _m.DocumentPage.Height;
        long w = (long)Math.Round(wIn * Emu.PerInch), h = (long)Math.Round(hIn * Emu.PerInch);
        SetPageSize(landscape ? Math.Max(w, h) : w, landscape ? Math.Min(w, h) : h);
    }

    /// <summary>Change the size of the page, and the guides with it.</summary>
    void SetPageSize(long w, long h) { ApplyPageSize(w, h); FitPage(); }

    /// <summary>
    /// Resizes through MoreOperations.SetPageSize with a callback that trims guides, then counts
    /// objects that now extend past the page. Only the right and bottom edges are tested.
    /// </summary>
    void ApplyPageSize(long w, long h)
    {
        MoreOperations.SetPageSize(_m.Doc, w, h,
            doc =>
            {
                // Drop the guides that now fall outside the page.
                foreach (var p in doc.Pages)
                {
                    // Dividing EMU by 12700 gives points, so guide positions are compared in
                    // points. Vertical guides are checked against the width and horizontal ones
                    // against the height, with both ends inclusive.
                    var gs = Guides.Of(doc, p).Where(g => g.pos >= 0 && g.pos <= (g.vertical ? p.Width : p.Height) / 12700f).ToList();
                    // Guides.Set runs only when at least one guide was dropped, so pages whose
                    // guides all still fit are left as they are.
                    if (gs.Count != Guides.Of(doc, p).Count) Guides.Set(doc, p, gs);
                }
            });
        int off = _m.Doc.Doc.Pages.SelectMany(p => p.Elements.Select(e => (p, e)))
            .Count(x => x.e.Bounds.Right > x.p.Width || x.e.Bounds.Bottom > x.p.Height);
        // The message agrees with the count: with off == 1 it reads "1 object is now partly off
        // the page … bring it back", and otherwise "objects are … them".
        if (off > 0)
            Say($"{off} object{(off == 1 ? " is" : "s are")} now partly off the page. The Design Validator (Edit tab) can bring {(off == 1 ? "it" : "them")} back.");
    }

    // ————— Drawing Tools —————

    /// <summary>Line up the selected objects.</summary>
    void AlignObjects(AlignMode mode)
    {
        // With nothing selected, the command only explains itself and changes nothing.
        if (_m.Selection.Count == 0) { Say("Select the objects to align first."); return; }
        ArrangeOperations.Align(_m.Doc, _m.Page, _m.Selection.ToList(), mode);
    }

    // ————— Text alignment and indents —————

    /// <summary>Move the chosen paragraphs' start along by <paramref name="dir"/> × 0.25 in, to 4 in.</summary>
    void Indent(int dir)
    {
        // 3657600 EMU is 4 in, so step is 228600 EMU (0.25 in). Each paragraph is clamped to 0–4
        // in: stepping +1 from 3.9 in gives 4 in, and stepping −1 from 0.1 in gives 0.
        const long step = 3657600 / 16;
        var session = _m.Editing;
        // Inside a live session only the session's chosen paragraphs change. The return keeps the
        // whole-frame edit below from also running.
        if (session is { IsAlive: true })
        {
            session.FormatParagraphs("Indent", p => p.IndentLeft = Math.Clamp(p.IndentLeft + dir * step, 0, 3657600));
            _m.Notify();
            // Refocusing the canvas lets typing carry on after a ribbon click.
            _canvas.Focus();
            return;
        }
        // Distinct keeps a frame listed twice from being indented by two steps. With no text
        // frames selected, no edit is recorded.
        var heads = _m.SelectedElements.OfType<TextFrameElement>().Select(e => e.Id).Distinct().ToList();
        if (heads.Count == 0) return;
        // Each frame is looked up by Id inside the single "Indent" edit, so one undo step covers
        // all frames, and Ids that no longer resolve are skipped.
        _m.Doc.Edit("Indent", () =>
        {
            foreach (var id in heads)
                if (_m.Doc.Find(id) is TextFrameElement t)
                    foreach (var p in t.Paragraphs)
                        p.IndentLeft = Math.Clamp(p.IndentLeft + dir * step, 0, 3657600);
        });
    }

    /// <summary>Line spacing: a multiple of the font's own height.</summary>
    void SetLineSpacing(double v)
    {
        var session = _m.Editing;
        if (session is { IsAlive: true })
        {
            // The multiple is set and an exact line height dropped in both branches, so typing and
            // whole-box changes leave the same values.
            session.FormatParagraphs("Line spacing", p => { p.LineSpacing = v; p.LineHeightExact = null; });
            _m.Notify();
            _canvas.Focus();
            return;
        }
        // Every paragraph of each selected text frame gets the multiple, as in the session branch
        // above.
        var heads = _m.SelectedElements.OfType<TextFrameElement>().Select(e => e.Id).Distinct().ToList();
        _m.Doc.Edit("Line spacing", () =>
        {
            foreach (var id in heads)
                if (_m.Doc.Find(id) is TextFrameElement t)
                    foreach (var p in t.Paragraphs) { p.LineSpacing = v; p.LineHeightExact = null; }
        });
    }

    // ————— Text Box Tools —————

    /// <summary>The text box whose controls are showing: the one being typed in, else the selected one.</summary>
    TextFrameElement? CurrentFrame()
    {
        var s = _m.Editing;
        // If a live session exists, this returns its caret frame. Otherwise it returns the first
        // selected element, and only if that element is a text frame. Any other case gives null,
        // so the callers below do nothing.
        return s is { IsAlive: true } ? s.CaretFrame as TextFrameElement : _m.SelectedElements.FirstOrDefault() as TextFrameElement;
    }

    void SetVerticalAlign(VerticalAlign v)
    {
        // Only the Id is kept, and the frame is found again inside the edit, which then acts on
        // the document's current object.
        var id = CurrentFrame()?.Id;
        if (id == null) return;
        _m.Doc.Edit("Vertical alignment", () => { if (_m.Doc.Find(id) is TextFrameElement t) t.VerticalAlign = v; });
        // Notify follows the edit so that the text box controls show the new alignment.
        _m.Notify();
    }

    void SetColumns(int n)
    {
        var id = CurrentFrame()?.Id;
        if (id == null) return;
        // Columns takes n exactly as given; no range is enforced here.
        _m.Doc.Edit("Columns", () => { if (_m.Doc.Find(id) is TextFrameElement t) t.Columns = n; });
    }

    /// <summary>Type today's date into the text box being typed in.</summary>
    void InsertDate()
    {
        var s = _m.Editing;
        if (s is { IsAlive: true })
        {
            // The format gives the day without a leading zero, the full month name in the current
            // culture, and a four-digit year, typed at the caret like ordinary text.
            s.Type(DateTime.Now.ToString("d MMMM yyyy"));
            _m.Notify();
            return;
        }
        // Without a live session nothing is inserted; only a hint is shown.
        Say("Click in a text box first, then choose Date & Time.");
    }

    // ————— Format pane —————

    void ShowFormatPane()
    {
        // Editing text counts as well.
        if (_m.Editing == null && !_m.SelectedElements.Any()) { Say("Click in a text box (or select an object) first, then choose this again to see its settings."); return; }
        // The Design Validator pane and the format pane are not open together. UpdateFormatPane
        // will not show the format pane while the checker is visible, so the checker is closed
        // first.
        if (_checkerPane.IsVisible) ShowDesignChecker(false);
        _formatDismissedFor = null;                    // deliberate: open it for the current selection
        UpdateFormatPane();
    }

    // Opens for what is selected now, shuts when that changes, and stays shut for a selection it was dismissed for.
    string SelectionKey() =>
        _m.Editing != null || _m.SelectedElements.Any()
            ? (_m.Editing == null ? "" : "edit:") + string.Join(",", _m.SelectedElements.Select(e => e.Id)) : null;

    /// <summary>
    /// The pane is shown for the current selection key unless it was dismissed for that same key.
    /// Keys are element Ids joined by commas, prefixed "edit:" while typing. So selecting frame A
    /// gives "A" and then typing in it gives "edit:A", which counts as a new selection. No
    /// selection gives null, which hides the pane.
    /// </summary>
    void UpdateFormatPane()
    {
        // Changes are skipped while the pointer is held, so the pane does not open and close
        // during a drag.
        if (_pointerDown) return;                      // not mid-drag
        var key = SelectionKey();
        // A dismissal only lasts for the key it was made for. Once the key changes, the record is
        // cleared and the pane may open again.
        if (key != _formatDismissedFor) _formatDismissedFor = null;
        bool show = key != null && key != _formatDismissedFor && !_checkerPane.IsVisible;
        // Nothing runs unless visibility actually changes, so Sync and the toolbar post happen
        // only when the pane opens or shuts.
        if (show == _propsPane.IsVisible) return;
        _propsPane.IsVisible = show;
        // Sync fills the pane only while it is visible, so a pane that opens now is filled here.
        if (show) _props.Sync();
        // Bring the mini toolbar back up over a text selection.
        Dispatcher.UIThread.Post(() => { if (_m.Editing is { IsAlive: true, HasSelection: true }) ShowMiniToolbar(); }, Avalonia.Threading.DispatcherPriority.Background);
    }

    // ————— Backstage —————

    void ShowBackstage(string page)
    {
        // Typing ends before the backstage covers the canvas.
        _m.EndTextEditing();          // leaving to the File tab ends typing, as leaving a document would
        _backstage.IsVisible = true;
        _backstage.Show(page);
    }

    void HideBackstage()
    {
        _backstage.IsVisible = false;
        // Focus goes back to the canvas so keyboard input reaches the document again.
        _canvas.Focus();
    }

    Backstage BuildBackstage()
    {
        var b = new Backstage();
        // The backstage's close request hides it in the same way as the commands below.
        b.CloseRequested += HideBackstage;

        b.AddPage(new Backstage.Page("Info", "Info", InfoPage));
        b.AddPage(new Backstage.Page("New", "New", NewPage));
        b.AddPage(new Backstage.Page("Open", "Open", OpenPage));
        b.AddSeparator();
        // Entries with no page builder act as commands. Each one hides the backstage and then
        // starts its task without awaiting it.
        b.AddPage(new Backstage.Page("Save", "Save", null, () => { HideBackstage(); _ = SaveAsync(false); }));
        b.AddPage(new Backstage.Page("Save As", "Save", null, () => { HideBackstage(); _ = SaveAsync(true); }));
        b.AddPage(new Backstage.Page("Save as Template", "Pages", null, () => { HideBackstage(); _ = SaveAsTemplateAsync(); }));
        b.AddPage(new Backstage.Page("Print", "Print", PrintPage));
        b.AddPage(new Backstage.Page("Export", "Export", ExportPage));
        b.AddSeparator();
        b.AddPage(new Backstage.Page("Close", "Close", null, () => { HideBackstage(); NewDocument(); }));
        b.AddPage(new Backstage.Page("Help", "Help", HelpPage));
        b.AddPage(new Backstage.Page("About", "Info", AboutPage));
        b.AddSeparator();
        b.AddPage(new Backstage.Page("Quit", "Close", null, () => { HideBackstage(); Close(); }));
        return b;
    }

    Control InfoPage()
    {
        var p = new StackPanel { Spacing = 4 };
        p.Children.Add(Backstage.Heading("Info"));
        p.Children.Add(new TextBlock { Text = DocName(), FontSize = 18, FontWeight = FontWeight.SemiBold });
        // The saved path and the import source are shown only when they exist.
        var path = _m.Doc.Path;
        if (path != null) p.Children.Add(Backstage.Note(path));
        var imported = _m.Doc.ImportedFrom;
        if (imported != null)
            p.Children.Add(Backstage.Note("Opened from the Publisher file " + imported + ". The original file is never changed; your work saves as a DrasaLix document (.lish)."));

        p.Children.Add(Backstage.Sub("Publication"));
        p.Children.Add(new TextBlock
        {
            Text = $"{_m.Doc.Doc.Pages.Count} page(s), {_m.DocumentPage.Width / Emu.PerInch:0.##} × {_m.DocumentPage.Height / Emu.PerInch:0.##} in" + (_m.Doc.Dirty ? " — unsaved changes" : "")
        });

        // Each quick-action tile hides the backstage before starting its dialog or save, as the
        // menu entries do.
        var row = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        row.Children.Add(Backstage.Tile("Save", "Save", null, () => { HideBackstage(); _ = SaveAsync(false); }, 120));
        row.Children.Add(Backstage.Tile("Save", "Save As", null, () => { HideBackstage(); _ = SaveAsync(true); }, 120));
        row.Children.Add(Backstage.Tile("Size", "Page Setup", null, () => { HideBackstage(); _ = PageSetupAsync(); }, 120));
        row.Children.Add(Backstage.Tile("Pages", "Save as Template", null, () => { HideBackstage(); _ = SaveAsTemplateAsync(); }, 120));
        p.Children.Add(row);

        p.Children.Add(Backstage.Sub("Check before you print"));
        // The Design Validator row opens the checker pane, which replaces the format pane.
        p.Children.Add(Backstage.Row("Check", "Design Validator", "Finds objects off the page, text that does not fit, low-resolution pictures, missing fonts and more", () => { HideBackstage(); ShowDesignChecker(true); }));
        p.Children.Add(Backstage.Row("WordArt", "Fonts", "The fonts used, which ones this computer lacks, and replacing a font throughout", () => { HideBackstage(); _ = FontsAsync(); }));
        return p;
    }

    Control NewPage()
    {
        var p = new StackPanel();
        p.Children.Add(Backstage.Heading("New"));
        p.Children.Add(TemplatesSection());
        p.Children.Add(Backstage.Sub("Starter designs"));
        p.Children.Add(Backstage.Note("Layouts to start from. Type over the [bracketed words]; put a picture over a shaded picture spot."));
        var designs = new global::Avalonia.Controls.WrapPanel();
        // Each starter design gets a tile that starts a new document from that design.
        foreach (var d in StarterDesigns.All)
            designs.Children.Add(Backstage.Tile("Page", d.Name, d.Use, () => { HideBackstage(); _ = NewFromDesignAsync(d); }, 190));
        p.Children.Add(designs);
        p.Children.Add(Backstage.Sub("Blank page sizes"));
        var gallery = new global::Avalonia.Controls.WrapPanel();
        foreach (var (size, w, h) in Dialogs.PageSizes)
        {
            var (wi, hi) = (w, h);
            // A size name of the form "X (Y)" becomes the title "X" and the subtitle "(Y)". A name
            // with no parenthesis has no subtitle.
            gallery.Children.Add(Backstage.Tile("Page", size.Split(" (")[0], size.Contains('(') ? "(" + size.Split(" (")[1] : null, () => { HideBackstage(); NewDocument(wi, hi); }, 140));
        }
        // Landscape is the first standard size turned round.
        foreach (var (size, w, h) in Dialogs.PageSizes.Take(1))
            gallery.Children.Add(Backstage.Tile("Orientation", "Letter landscape", "(11 × 8.5 in)", () => { HideBackstage(); NewDocument(11, 8.5); }, 140));
        p.Children.Add(gallery);
        p.Children.Add(Backstage.Sub("Mail merge starters"));
        p.Children.Add(Backstage.Note("The «fields» are already in place: connect a list whose columns have these names (Mail Merge → Select Recipients) and Preview Results fills them."));
        var starters = new global::Avalonia.Controls.WrapPanel();
        // Each merge starter shows its column names under its name, so a recipient list can be
        // matched to them.
        foreach (var s in Templates.All)
            starters.Children.Add(Backstage.Tile("Merge", s.Name, s.Columns, () => { HideBackstage(); _ = NewFromStarterAsync(s); }, 190));
        p.Children.Add(starters);
        p.Children.Add(Backstage.Sub("Mailing labels"));
        // Choosing a label layout hides the backstage and creates a labels document for it.
        p.Children.Add(LabelTiles(l => { HideBackstage(); NewLabelsDocument(l); }));
        return p;
    }

    Control OpenPage()
    {
        var p = new StackPanel { Spacing = 2 };
        p.Children.Add(Backstage.Heading("Open"));
        p.Children.Add(Backstage.Row("Open", "Browse…", "Open a Publisher file (.pub) or a DrasaLix document (.lish)", () => { HideBackstage(); OpenDialog(); }));
        p.Children.Add(Backstage.Sub("Recent"));
        // Only recent files that still exist on disk are listed. The note appears only when none
        // remain.
        var recent = RecentFiles.Load().Where(File.Exists).ToList();
        if (recent.Count == 0) p.Children.Add(Backstage.Note("Files you open or save appear here."));
        foreach (var path in recent)
        {
            var from = path;
            // A .pub extension, in any letter case, gets the "Page" tile; anything else gets
            // "Pages".
            p.Children.Add(Backstage.Row(from.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) ? "Page" : "Pages",
                Path.GetFileName(from), Path.GetDirectoryName(from),
                async () => { HideBackstage(); if (await ConfirmDiscard()) await OpenPath(from); }));
        }
        return p;
    }

    Control ExportPage()
    {
        var p = new StackPanel { Spacing = 2 };
        p.Children.Add(Backstage.Heading("Export"));
        // When DesignProblemsNote returns a control, it appears above the export choices.
        if (DesignProblemsNote() is { } warn) p.Children.Add(warn);
        p.Children.Add(Backstage.Row("Pdf", "PDF", "A fixed copy for email, printing services and archives", () => { HideBackstage(); _ = ExportAsync(OutputFormat.Pdf); }));
        p.Children.Add(Backstage.Row("Page", "Word document", "Editable in Microsoft Word (layout may shift)", () => { HideBackstage(); _ = ExportAsync(OutputFormat.Docx); }));
        p.Children.Add(Backstage.Row("Pages", "PowerPoint", "One slide per page", () => { HideBackstage(); _ = ExportAsync(OutputFormat.Pptx); }));
        p.Children.Add(Backstage.Row("Picture", "PNG pictures", "One picture per page, for web and social media", () => { HideBackstage(); _ = ExportAsync(OutputFormat.Png); }));
        p.Children.Add(Backstage.Row("Pages", "Convert Several Publications", "Turn a whole set of .pub or .lish files into PDFs (or Word, PowerPoint, pictures) in one go", () => { HideBackstage(); _ = BatchConvertAsync(); }));
        p.Children.Add(Backstage.Sub("For a printing service"));
        p.Children.Add(Backstage.Row("Picture", "Photo Print Files", "Each page as a JPEG or PNG at 300 dots per inch, for photo printing services and kiosks", () => { HideBackstage(); _ = SaveForPhotoPrintingAsync(); }));
        p.Children.Add(Backstage.Row("Print", "Print Shop Package", "A print-ready PDF with embedded fonts, the document and a note for the printer, packed in one .zip", () => { HideBackstage(); _ = SaveForCommercialPrinterAsync(); }));
        return p;
    }

    // ————— Table Tools —————

    /// <summary>The Table Tools tab: rows and columns, merging, cell shading, font and alignment.</summary>
    Control TableToolsTab()
    {
        // The shared text controls in w feed both the font group and the alignment row.
        var w = NewTextControls();
        // The shading button is kept in _cellShading and allows "none" to clear cell shading.
        _cellShading = Ui.ColorButton("Shading", ShadeCells, "Cell shading", allowNone: true);
        _cellShading.Classes.Add("rb");
        // The Delete menu's items are built by a lambda that returns them as an array. Every table
        // command is wired straight to its handler.
        return Rb.Tab(
            Rb.Group("Rows & Columns", null, Rb.Stack(Rb.Small("MoveUp", "Insert Above", () => InsertTableRow(false), "Insert a row above"), Rb.Small("MoveDown", "Insert Below", () => InsertTableRow(true), "Insert a row below")), Rb.Stack(Rb.Small("Previous", "Insert Left", () => InsertTableColumn(false), "Insert a column to the left"), Rb.Small("Next", "Insert Right", () => InsertTableColumn(true), "Insert a column to the right")), Rb.LargeMenu("Delete", "Delete", () => [Rb.Item("Delete Rows", () => DeleteTableRows(), "Delete"), Rb.Item("Delete Columns", () => DeleteTableColumns(), "Delete"), new Separator(), Rb.Item("Delete Table", DeleteTable, "Delete")], "Delete rows, columns or the table")),
            Rb.Group("Merge", null, Rb.Large("Group", "Merge Cells", MergeCells, "Merge the selected cells into one (drag across cells to select them)"), Rb.Large("Ungroup", "Split Cells", SplitCells, "Split a merged cell back into single cells")),
            Rb.Group("Cells", null, Rb.Stack(_cellShading)),
            FontGroup(w),
            Rb.Group("Alignment", null, Rb.Stack(Rb.Row(w.Align))),
            ArrangeGroup());
    }
}
