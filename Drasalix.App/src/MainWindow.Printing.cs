/*
 * Handles printing and previewing for the main window: a separate preview window that follows
 * document edits, the Print backstage page, and the routes that send planned sheets to a printer
 * or a PDF viewer. The Print page reads its controls from the shared fields _print, _pagesChoice,
 * _previewSheet, _copies and _printer. Each change writes back to those fields and calls Reopen,
 * so new choices show up only when the page is rebuilt. Sheets come from PrintPlanner.Plan over
 * the pages chosen by PrintPages. PrintNowAsync then prints them through Windows printing or the
 * Printers service, or falls back to opening a print-ready PDF. A labels layout is stored in
 * document metadata by RememberPrintLayout and read back by LoadPrintSettings.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Drasalix.Editor;
using SkiaSharp;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens the preview beside the editor, or, if one is already open, brings it forward and
    /// refreshes it rather than making a second window. The callbacks give it the pages to show, a
    /// PDF save with default print settings, and a way back to the Print page with the page choice
    /// reset to all pages.
    /// </summary>
    void ShowPreview()
    {
        // Text editing is ended first so the pages read for the preview reflect the edit in
        // progress.
        _m.EndTextEditing();
        if (_preview is { } shown) { shown.Activate(); shown.Refresh(); return; }
        _preview = new PreviewWindow(
            DocName() + " — Preview",
            () => PreviewPages(),
            () => _ = SavePrintPdfAsync(Drasalix.Editor.PrintPlanner.Plan(PreviewPages(),
                new Drasalix.Editor.PrintSettings()), ""),
            () => { Activate(); _pagesChoice = 0; _backstage.Show("Print"); });
        _preview.PlaceBesideEditor(this, _settings.PreviewBounds);
        // Both document events refresh the preview; the Closed handler below unhooks them so a
        // closed window is not refreshed and handlers do not pile up across openings.
        _m.Changed += RefreshPreview;
        _m.DocumentReplaced += RefreshPreview;
        // The window is captured in a local because the Closed handler sets _preview to null, and
        // it still needs the instance to read its bounds.
        var closing = _preview;
        _preview.Closed += (_, _) =>
        {
            // A failure while saving the bounds is swallowed so the events are still unhooked and
            // _preview is cleared.
            try { _settings.PreviewBounds = closing.CurrentBounds(); _settings.Save(); } catch (Exception) { }
            _m.Changed -= RefreshPreview;
            _m.DocumentReplaced -= RefreshPreview;
            _preview = null;
        };
        _preview.Show(this);
    }
    void RefreshPreview()
    {
        // Called from document events, so it does nothing once the preview has closed.
        if (_preview is null) return;
        // The title is reset on every refresh because the document name can change between events.
        _preview.Title = DocName() + " — Preview";
        _preview.RequestRefresh();
    }

    /// <summary>
    /// Only a labels layout with a chosen sheet is stored; any other layout removes both keys, so
    /// LoadPrintSettings falls back to one page per sheet.
    /// </summary>
    void RememberPrintLayout()
    {
        var md = _m.Doc.Doc.Metadata;
        if (_print.Layout == PrintLayout.Labels && _print.Labels is { } l)
        {
            md[PrintLayoutKey] = "Labels";
            md[PrintLabelsKey] = l.Name;
        }
        else
        {
            md.Remove(PrintLayoutKey);
            md.Remove(PrintLabelsKey);
        }
    }

    /// <summary>
    /// Resets every print field to its default, then restores the labels layout only when the
    /// stored layout is "Labels" and the stored name matches a known LabelSheet; an unknown name
    /// leaves one page per sheet.
    /// </summary>
    void LoadPrintSettings()
    {
        _print.Pages = "";
        _print.Layout = PrintLayout.OnePerSheet;
        _print.Labels = null;
        _print.FirstLabel = 1;
        _print.Paper = PaperSize.SameAsPage;
        _print.Sides = PrintSides.OneSided;
        _pagesChoice = 0;
        _previewSheet = 0;
        var md = _m.Doc.Doc.Metadata;
        if (md.GetValueOrDefault(PrintLayoutKey) == "Labels" &&
            LabelSheet.All.FirstOrDefault(l => l.Name == md.GetValueOrDefault(PrintLabelsKey)) is { } sheet)
        {
            _print.Layout = PrintLayout.Labels;
            _print.Labels = sheet;
        }
    }

    /// <summary>
    /// Mail-merge pages, when present, replace the page choice entirely. Otherwise _pagesChoice 0
    /// means all pages, 1 means the current page and 2 means the parsed custom range.
    /// </summary>
    List<PageRef> PrintPages()
    {
        var override_ = MergedPages();
        if (override_ != null) return override_;
        var doc = PrintPlanner.PrintCopy(_m.Doc);
        // The current page index is clamped to the print copy; for example, index 7 in a 5-page
        // copy becomes 4.
        var pages = _pagesChoice == 1 ? new List<int> { Math.Clamp(_m.PageIndex, 0, doc.Pages.Count - 1) }
            : _pagesChoice == 2 ? PrintPlanner.ParsePages(_print.Pages, doc.Pages.Count)
            : Enumerable.Range(0, doc.Pages.Count).ToList();
        return pages.Select(i => new PageRef(doc, doc.Pages[i])).ToList();
    }

    /// <summary>
    /// Builds the Print backstage page. The sheets are planned once here and captured by the
    /// buttons, so a setting change reaches them only after Reopen rebuilds the page.
    /// </summary>
    Control PrintPage()
    {
        _m.EndTextEditing();
        var pages = PrintPages();
        var sheets = PrintPlanner.Plan(pages, _print);
        // Keeps the previewed sheet in range after settings change the sheet count: 5 with 3
        // sheets becomes 2, and with no sheets it becomes 0.
        _previewSheet = Math.Clamp(_previewSheet, 0, Math.Max(0, sheets.Count - 1));

        var left = new StackPanel { Spacing = 6, Width = 320 };
        left.Children.Add(Backstage.Heading("Print"));
        var pdNote = DesignProblemsNote();
        if (pdNote != null) left.Children.Add(pdNote);

        // Copies, and the go/no-go buttons above the controls that decide the result.
        _printers ??= Printers.List();
        // The remembered printer is kept only while it is still listed; otherwise the first
        // printer is chosen, or null if there are none.
        if (_printer == null || !_printers.Contains(_printer)) _printer = _printers.FirstOrDefault();
        bool canPrint = Printers.Supported && _printers.Count > 0;

        var printButton = Backstage.Tile(
            "Print", "Print", null, () => _ = PrintNowAsync(sheets), 110);
        var copies = new NumericUpDown { Minimum = 1, Maximum = 999, Value = _copies, Increment = 1, Width = 120, FormatString = "0", VerticalAlignment = VerticalAlignment.Center };
        copies.ValueChanged += (_, _) =>
        {
            // A cleared box gives a null value and leaves _copies unchanged.
            if (copies.Value is { } c) _copies = (int)Math.Clamp(c, 1, 999);
        };
        left.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            Children = { printButton, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4,
                Children = { new TextBlock { Text = "Copies" }, copies } } }
        });

        left.Children.Add(new TextBlock { Text = "Printer", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
        if (canPrint)
        {
            var printer = new ComboBox { ItemsSource = _printers, SelectedItem = _printer, HorizontalAlignment = HorizontalAlignment.Stretch };
            printer.SelectionChanged += (_, _) => _printer = printer.SelectedItem as string;
            left.Children.Add(printer);
        }
        else
        {
            left.Children.Add(Backstage.Note(Printers.Supported
                ? "No printer is set up on this computer. Add one in System Settings → Printers & Scanners, or use Save as PDF."
                : "Print opens the print-ready file in your PDF viewer, where you choose the printer."));
        }
        var another = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        another.Children.Add(Rb.Small("Pdf", "Save as PDF…", () => _ = SavePrintPdfAsync(sheets), "Save the print-ready file, for a print shop or to email"));
        if (canPrint) another.Children.Add(Rb.Small("Open", "Open in PDF viewer", () => _ = OpenPrintPdfAsync(sheets), "Print from your PDF viewer with all of the printer's own options"));
        left.Children.Add(another);

        // With mail merge active, the page choices are replaced by a note, because PrintPages
        // ignores them.
        if (MergedPages() == null)
        {
            left.Children.Add(Label("Pages"));
            left.Children.Add(Option(new[] { "Print all pages", "Print current page", "Custom range" }, _pagesChoice, i => { _pagesChoice = i; Reopen(); }));
            if (_pagesChoice == 2)
            {
                var range = new TextBox { Text = _print.Pages, PlaceholderText = "e.g. 1-3, 5" };
                // The range is applied when the box loses focus or on Enter, not on every
                // keystroke.
                range.LostFocus += (_, _) => { _print.Pages = range.Text ?? ""; Reopen(); };
                range.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { _print.Pages = range.Text ?? ""; Reopen(); } };
                left.Children.Add(range);
            }
        }
        else left.Children.Add(Backstage.Note($"Mail merge: printing {pages.Count} record(s). Turn off Preview Results on the Mail Merge tab to print the publication itself."));

        left.Children.Add(Label("Layout"));
        left.Children.Add(Option(new[] { "One page per sheet", "Multiple copies per sheet", "Multiple pages per sheet", "Booklet, side-fold", "Labels" },
            (int)_print.Layout, i => { _print.Layout = (PrintLayout)i; if (_print.Layout == PrintLayout.Labels) _print.Labels ??= LabelSheet.All[0]; Reopen(); }));
        if (_print.Layout == PrintLayout.Labels)
        {
            left.Children.Add(Label("Label sheet"));
            left.Children.Add(Option(LabelSheet.All.Select(l => l.Name + " — " + l.Use),
                Array.IndexOf(LabelSheet.All, _print.Labels ?? LabelSheet.All[0]),
                i => { _print.Labels = LabelSheet.All[i]; Reopen(); }));
            // The starting label can go up to the number of labels on the chosen sheet.
            var first = new NumericUpDown
            {
                Minimum = 1, Maximum = (_print.Labels ?? LabelSheet.All[0]).PerSheet, Value = _print.FirstLabel,
                Increment = 1, FormatString = "0"
            };
            first.ValueChanged += (_, _) =>
            {
                // Typed values are clamped to 1 through the sheet's label count before the page is
                // rebuilt.
                if (first.Value is { } v) { _print.FirstLabel = (int)Math.Clamp(v, 1, (_print.Labels ?? LabelSheet.All[0]).PerSheet); Reopen(); }
            };
            left.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                { new TextBlock { Text = "Start at label", VerticalAlignment = VerticalAlignment.Center }, first } });
        }
        else
        {
            left.Children.Add(Label("Paper"));
            left.Children.Add(Option(PaperSize.All.Select(p => p.Name), Array.IndexOf(PaperSize.All, _print.Paper), i => { _print.Paper = PaperSize.All[i]; Reopen(); }));
        }
        left.Children.Add(Label("Sides"));
        left.Children.Add(Option(new[] { "Print one sided", "Both sides — flip on long edge", "Both sides — flip on short edge", "Manual both sides (printer without two-sided)" },
            (int)_print.Sides, i => { _print.Sides = (PrintSides)i; Reopen(); }));

        // Two-sided printing puts two sides on each sheet of paper, rounding up: 5 sides need 3
        // sheets.
        int paperSheets = _print.Sides == PrintSides.OneSided ? sheets.Count : (sheets.Count + 1) / 2;
        left.Children.Add(new Border { Height = 1, Background = Look.RibbonLine, Margin = new Thickness(0, 12, 0, 6) });
        left.Children.Add(new TextBlock { Text = $"{pages.Count} page(s) on {paperSheets} sheet(s) of paper", FontWeight = FontWeight.SemiBold });
        left.Children.Add(Backstage.Note(PrintAdvice()));

        var preview = new StackPanel { Spacing = 8, Margin = new Thickness(30, 54, 0, 0) };
        var image = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Center };
        if (sheets.Count > 0)
        {
            // The rendered bitmap is disposed once it has been converted for display.
            using var bmp = PrintPlanner.RenderPreview(sheets[_previewSheet], 620, 560);
            image.Source = Ui.ToBitmap(bmp);
        }
        preview.Children.Add(new Border { Background = Look.Workspace, Padding = new Thickness(16), Child = image, MinWidth = 640, MinHeight = 560 });
        var current = sheets.Count > 0 ? sheets[_previewSheet] : null;
        var pagingRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 8 };
        // Previous and Next move the index without bounds; the clamp in this method pulls it back
        // on rebuild, so Previous on the first sheet gives -1, which becomes 0.
        pagingRow.Children.Add(Rb.Small("Previous", null, () => { _previewSheet--; Reopen(); }, "Previous sheet"));
        pagingRow.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = sheets.Count == 0 ? "Nothing to print"
                : $"Side {_previewSheet + 1} of {sheets.Count}" + (_print.Sides != PrintSides.OneSided ? (current!.IsBack ? " (back)" : " (front)") : "")
        });
        pagingRow.Children.Add(Rb.Small("Next", null, () => { _previewSheet++; Reopen(); }, "Next sheet"));
        preview.Children.Add(pagingRow);

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(left);
        panel.Children.Add(preview);
        return panel;
    }

    /// <summary>
    /// Arms are tried in order, so label advice wins over any sides setting, and manual booklet
    /// advice must come before the general booklet arm.
    /// </summary>
    string PrintAdvice() => (_print.Layout, _print.Sides) switch
    {
        (PrintLayout.Labels, _) => "Print at 100% (Actual size, no 'fit to page') so each item lands on its label. Try one sheet on plain paper first and hold it against a label sheet.",
        (PrintLayout.Booklet, PrintSides.ManualBothSides) => "Print the fronts file, put the printed stack back in the paper tray (turned over the way your printer needs), then print the backs file. Fold the stack in the middle.",
        (PrintLayout.Booklet, _) => "Prints on both sides, flipping on the short edge, at 100%. Fold the stack in the middle; pages come out in reading order. If your printer can't print both sides, choose Manual both sides.",
        (_, PrintSides.ManualBothSides) => "Prints the fronts first; then DrasaLix asks you to put the stack back in the tray and prints the backs.",
        (_, PrintSides.BothSidesShortEdge) => "Prints on both sides, flipping on the short edge.",
        (_, PrintSides.BothSidesLongEdge) => "Prints on both sides, flipping on the long edge (like a book).",
        _ => "Pages print at 100% (actual size).",
    };

    // Sheets are written as one print-ready PDF (for a print shop, or to inspect): for
    // manual duplexing the fronts and backs go to separate files.
    async Task<List<string>> WritePrintFiles(List<Drasalix.Editor.Sheet> sheets)
    {
        // Files go to a fixed temp folder and are named after the document, so printing the same
        // document again overwrites its earlier file.
        string printDir = Path.Combine(Path.GetTempPath(), "Drasalix Print");
        Directory.CreateDirectory(printDir);
        string path = Path.Combine(printDir, Path.GetFileNameWithoutExtension(DocName()) + ".pdf");
        // The settings are read on the calling thread before the background write starts.
        var print = _print;
        // The returned list holds one file, or two for manual duplex; callers treat the first as
        // fronts and the second as backs.
        return await Task.Run(() => Drasalix.Editor.PrintPlanner.WritePdf(sheets, path, print.Sides));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    async Task PrintOnWindowsAsync(List<Drasalix.Editor.Sheet> sheets)
    {
        var printer = _printer!;
        var title = Path.GetFileNameWithoutExtension(DocName());
        // Manual duplex applies only with more than one sheet. Fronts are the even-indexed sheets
        // and backs the odd ones: with 5 sheets, fronts are 0, 2 and 4, backs 1 and 3.
        bool manual = _print.Sides == PrintSides.ManualBothSides && sheets.Count > 1;
        var fronts = manual ? sheets.Where((_, i) => i % 2 == 0).ToList() : sheets;
        var sides = manual ? PrintSides.OneSided : _print.Sides;
        var copies = _copies;
        // A null error means the job was accepted.
        var error = await Task.Run(() => WindowsPrinting.Print(fronts, printer, copies, sides, title));
        if (error == null && manual)
        {
            var answer = await Ui.Ask(this, "Print the backs",
                "The fronts are printing. When they are done, put the printed stack back in the paper tray (turned over the way your printer needs), then click Print Backs.",
                "Print Backs", allowCancel: true);
            var backs = sheets.Where((_, i) => i % 2 == 1).ToList();
            // Cancelling skips the backs without setting an error, so the run still reports
            // success.
            if (answer == Ui.Answer.Yes)
                error = await Task.Run(() => WindowsPrinting.Print(backs, printer, copies, PrintSides.OneSided, title + " (backs)"));
        }
        if (error != null)
        {
            AppLog.Write("Windows print: " + error);
            // A failed job is logged, and the publication is then opened as a PDF so the user can
            // still print.
            await Ui.Info(this, "Could not print", $"The printer \"{printer}\" did not take the job:\n{error}\n\nThe publication opens as a PDF instead, so you can print it from there.");
            await OpenPrintPdfAsync(sheets);
            return;
        }
        HideBackstage();
        // The sheet count uses the selected sides setting, so manual duplex is also counted as two
        // sides per sheet.
        var paper = _print.Sides == PrintSides.OneSided ? sheets.Count : (sheets.Count + 1) / 2;
        Say($"Sent to {printer}: {paper} sheet(s){(_copies > 1 ? $" × {_copies} copies" : "")}.");
    }

    async Task PrintNowAsync(List<Drasalix.Editor.Sheet> sheets)
    {
        // Nothing is planned, so nothing is printed and no message is shown.
        if (sheets.Count == 0) return;
        // Without printer support or a selected printer, the PDF viewer takes over.
        if (!Printers.Supported || _printer is null) { await OpenPrintPdfAsync(sheets); return; }
        if (OperatingSystem.IsWindows()) { await PrintOnWindowsAsync(sheets); return; }
        try
        {
            var files = await WritePrintFiles(sheets);
            // The paper size sent to the printer comes from the first sheet.
            var media = Printers.Media(sheets[0].Width, sheets[0].Height);
            var printer = _printer;
            var error = await Task.Run(() => Printers.Print(files[0], printer, _copies, _print.Sides, media));
            // A second file exists only for manual duplex; its backs are printed one-sided after
            // the user confirms.
            if (error == null && files.Count > 1)
            {
                var answer = await Ui.Ask(this, "Print the backs",
                    "The fronts are printing. When they are done, put the printed stack back in the paper tray (turned over the way your printer needs), then click Print Backs.",
                    "Print Backs", allowCancel: true);
                if (answer == Ui.Answer.Yes)
                    error = await Task.Run(() => Printers.Print(files[1], printer, _copies, PrintSides.OneSided, media));
            }
            // Unlike the Windows route, a rejected job does not open the PDF automatically; the
            // message points the user to the PDF buttons.
            if (error != null)
            {
                await Ui.Info(this, "Could not print", $"The printer \"{printer}\" did not take the job:\n{error}\n\nYou can use Open in PDF viewer or Save as PDF instead.");
                return;
            }
            HideBackstage();
            var paper = _print.Sides == PrintSides.OneSided ? sheets.Count : (sheets.Count + 1) / 2;
            Say($"Sent to {printer}: {paper} sheet(s){(_copies > 1 ? $" × {_copies} copies" : "")}.");
        }
        catch (Exception ex) { AppLog.Write("Print", ex); await Ui.Info(this, "Could not print", ex.Message); }
    }

    // The fallback when there is no usable print dialog: a PDF in the system viewer.
    async Task OpenPrintPdfAsync(List<Drasalix.Editor.Sheet> sheets)
    {
        // With no sheets, no file is written or opened.
        if (sheets.Count == 0) return;
        try
        {
            var files = await WritePrintFiles(sheets);
            // Each written file is opened; for manual duplex this opens both the fronts and backs
            // files.
            foreach (var file in files) OpenWithSystem(file);
            HideBackstage();
            Say(files.Count > 1
                ? "Opened the fronts and backs files — print the fronts first (File → Print, or ⌘P / Ctrl+P)."
                : "Opened the print-ready file — print it from the viewer (File → Print, or ⌘P / Ctrl+P) at 100%.");
        }
        catch (Exception ex) { AppLog.Write("Open print PDF", ex); await Ui.Info(this, "Could not print", ex.Message); }
    }
}
