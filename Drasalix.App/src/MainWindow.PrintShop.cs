/*
 * Builds and runs the Print Shop Package dialog, then either opens the design checker or writes
 * the printer's package to a chosen folder. The dialog gathers quality, bleed, marks, colour
 * handling, PDF/X, separations and packaging choices. The design check is rerun whenever quality
 * or bleed changes, and its latest findings are handed to the package writer. The last ICC profile
 * used is kept in settings and offered again. Smaller helpers show the rulers, report where the
 * master page-number box sits, compare or set the margin guides, and read the current line
 * spacing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Drasalix.Core.Ir;
using Drasalix.Editor;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    /// <summary>Prepare the set of files a commercial printer asks for, and give back a checklist before doing it.</summary>
    private async Task SaveForCommercialPrinterAsync()
    {
        // Text editing is ended first, so the checks and the package work from the document rather
        // than from an open edit.
        _m.EndTextEditing();
        // This first result is replaced by RefreshChecker below once the bleed and quality
        // controls exist, and the captured variable is what Write finally receives.
        var issues = Editor.DesignChecker.Run(_m.Doc,
            new Editor.DesignChecker.Options { CommercialPrinting = true });

        // One window carries the whole decision: the problems found, what the printer asked for, and
        // what is wanted in the delivery. Cancel, fix the document and come back.
        var dlg = new Window { Title = "Print Shop Package", Width = 520,
            SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };

        // Items follow the order of Quality.All, so SelectedIndex indexes Quality.All directly
        // later on; Math.Max turns a missing selection (-1) into the first quality.
        var quality = new ComboBox
        {
            ItemsSource = Editor.PrintShopPackage.Quality.All.Select(q => q.Name + " — " + q.Use).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        var includeDoc = new CheckBox { Content = "Include the DrasaLix document (.lish), so corrections can be made",
            IsChecked = true };
        var zip = new CheckBox { Content = "Pack everything into one .zip file, ready to send", IsChecked = true };
        // Bleed indices map to points in two places: 0 is none, 1 is 9 pt (0.125 in × 72) and 2 is
        // 18 pt (0.25 in × 72), so both switches must follow this item order.
        var bleed = new ComboBox
        {
            ItemsSource = new[] { "No bleed", "0.125 in bleed (the usual)", "0.25 in bleed" },
            SelectedIndex = 1,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        var marksBox = new CheckBox
        { Content = "Crop marks, registration marks and a slug line", IsChecked = true };

        // Which ICC profile to build CMYK through: RGB, CMYK by formula, or one of the profiles
        // installed on this machine.
        var profiles = await Task.Run(IccProfile.Installed);
        // colourItems and profilePaths are parallel lists, and a selected index is read from both.
        var colourItems = new List<string>
        {
            "RGB — the printer converts to CMYK",
            "CMYK by formula — no press profile",
        };
        // RGB and formula CMYK both have no path; they are told apart only by index, with 0
        // meaning RGB.
        var profilePaths = new List<string?> { null, null };
        // Installed profiles therefore start at index 2.
        foreach (var (p, desc) in profiles)
        {
            colourItems.Add("CMYK through profile: " + desc);
            profilePaths.Add(p);
        }

        // The profile used last time is offered again and picked by default, since the same
        // print shop will usually ask for the same one.
        if (_settings.PrintProfile is { } remembered && File.Exists(remembered) &&
            !profilePaths.Contains(remembered))
        {
            // The remembered profile is added only if its file still exists and it is not already
            // listed; if it fails to load, it is left out.
            try
            {
                colourItems.Add("CMYK through profile: " + IccProfile.Load(remembered).Description);
                profilePaths.Add(remembered);
            }
            catch (Exception) { /* unreadable: leave it out */ }
        }

        // The "?" path marks the entry that asks for a file; the Length > 1 test later excludes
        // both it and null.
        colourItems.Add("CMYK through a profile file the print shop sent…");
        profilePaths.Add("?");
        // This picks the remembered path's index if it is listed, else the first installed profile
        // (2), else formula CMYK (1). For example, with no installed profiles and nothing
        // remembered, the pick is 1.
        int pick = _settings.PrintProfile is { } last &&
            profilePaths.IndexOf(last) is { } at and >= 0
            ? at : profiles.Count > 0 ? 2 : 1;
        var colours = new ComboBox
        {
            ItemsSource = colourItems,
            SelectedIndex = pick,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The box starts ticked only when the picked entry carries a profile path.
        var pdfx = new CheckBox { Content = "PDF/X (X-1a when the file has no transparency, else X-4) — needs a profile",
            IsChecked = profilePaths[pick] is not null };
        var seps = new CheckBox { Content = "Also write the separations: one greyscale page per ink (C, M, Y, K and each spot colour)" };
        // Assigning SelectedIndex inside this handler raises it again, and the fallback then runs
        // through the normal branch below.
        colours.SelectionChanged += async (_, _) =>
        {
            var ch = colours.SelectedIndex;
            // The last entry asks for the print shop's file; with none chosen, the default comes back.
            if (ch >= 0 && profilePaths[ch] == "?")
            {
                // If no file is added, the selection returns to the same default as the initial
                // pick.
                if (!await AddProfileFileAsync(colours, colourItems, profilePaths)) colours.SelectedIndex = profiles.Count > 0 ? 2 : 1;
                return;
            }
            pdfx.IsChecked = ch > 0 && profilePaths[ch] is not null;
            // Choosing RGB resets bleed to 0.125 in, which also reruns the check through the bleed
            // handler when the index changes.
            if (ch == 0) bleed.SelectedIndex = 1;
        };
        var checker = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        // The check follows the chosen quality and bleed; its findings go into the READ ME for the printer.
        void RefreshChecker()
        {
            // Only bleed and picture resolution vary here; colour and marks choices do not affect
            // the check.
            issues = Editor.DesignChecker.Run(_m.Doc, new Editor.DesignChecker.Options { CommercialPrinting = true,
                BleedPt = bleed.SelectedIndex switch { 0 => 0, 2 => 18, _ => 9 },
                MinPictureDpi = Editor.PrintShopPackage.Quality.All[Math.Max(0, quality.SelectedIndex)].Dpi });
            checker.Text = issues.Count == 0 ? "Design Validator: no problems found for this quality and bleed."
                : $"Design Validator: {issues.Count} item(s) to look at before you send this (Review Problems lists them).";
        }
        quality.SelectionChanged += (_, _) => RefreshChecker();
        bleed.SelectionChanged += (_, _) => RefreshChecker();
        RefreshChecker();

        // The buttons set these flags before closing, so Cancel or closing the window leaves both
        // false and nothing happens.
        var go = false;
        var review = false;
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8,
            Margin = new Avalonia.Thickness(0, 14, 0, 0) };
        buttons.Children.Add(Ui.Btn("Review Problems", () => { review = true; dlg.Close(); }, width: 120));
        buttons.Children.Add(Ui.Btn("Choose Folder…", () => { go = true; dlg.Close(); }, width: 120));
        buttons.Children.Add(Ui.Btn("Cancel", dlg.Close, width: 80));

        dlg.Content = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Makes a print-ready PDF with every font embedded, plus a " +
                    "READ ME for the printer with the fonts, size and page count. " +
                    "Choose the quality the printer asked for.",
                    TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Quality", Margin = new Avalonia.Thickness(0, 8, 0, 0) },
                quality,
                new TextBlock { Text = "Bleed: objects that run off the page print to the edge after trimming",
                    Margin = new Avalonia.Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap },
                bleed, marksBox,
                new TextBlock { Text = "Colours", Margin = new Avalonia.Thickness(0, 8, 0, 0) },
                colours,
                // Black and spot colours are stated here, with the document's spot colours listed.
                new TextBlock {
                    Text = "Black stays 100% K either way. Spot colours "
                        + "(Page → Spot Colours)"
                        + (_m.Doc.Doc.SpotColors.Count > 0
                            ? ": " + string.Join(", ", _m.Doc.Doc.SpotColors.Select(s => s.Name))
                            : ": none")
                        + " go on their own plates.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Opacity = 0.75 },
                pdfx, seps, includeDoc, zip,
                checker, buttons,
            } };
        await dlg.ShowDialog(this);
        // Review Problems opens the checker in commercial mode with the same bleed index instead
        // of writing anything.
        if (review)
        {
            HideBackstage();
            ShowDesignChecker(true);
            _checkerCommercial!.IsChecked = true;
            _checkerBleed!.SelectedIndex = bleed.SelectedIndex;
            return;
        }
        if (!go) return;

        var folder = await PickFolderAsync("Save the printer's files in");
        // A null folder means the picker was cancelled.
        if (folder is null) return;
        try
        {
            var chosen = Editor.PrintShopPackage.Quality.All[Math.Max(0, quality.SelectedIndex)];
            var doc = includeDoc.IsChecked == true;
            var pack = zip.IsChecked == true;
            var marks = new Editor.PrintShopPackage.Marks(
                bleed.SelectedIndex switch { 0 => 0, 2 => 18, _ => 9 }, marksBox.IsChecked == true);
            // colour stays null for RGB (index 0), so Write receives no CMYK options.
            CmykPdf.Options? colour = null;
            if (colours.SelectedIndex > 0)
            {
                var chosenPath = profilePaths[colours.SelectedIndex];
                // Formula CMYK (null path) gives no profile here, so the output uses formula CMYK
                // and PDF/X is off.
                var prof = chosenPath is { Length: > 1 } ? IccProfile.Load(chosenPath) : null;
                // Settings are written only when a real profile loaded and it differs from the
                // stored one, so the "?" marker is never saved.
                if (prof is not null && _settings.PrintProfile != chosenPath)
                {
                    // Remember it for next time: this shop will be asking for the same one.
                    _settings.PrintProfile = chosenPath;
                    _settings.Save();
                }
                // X1a is passed whenever PDF/X is ticked and a profile exists; otherwise PDF/X is
                // None even if the box is ticked.
                colour = new CmykPdf.Options { Profile = prof,
                    PdfX = pdfx.IsChecked == true && prof is not null ? CmykPdf.PdfX.X1a : CmykPdf.PdfX.None,
                    Separations = seps.IsChecked == true };
            }
            // Writing runs on the thread pool; r gives the zip path when packing or the folder
            // otherwise.
            var r = await Task.Run(() => Editor.PrintShopPackage.Write(_m.Doc, folder!,
                chosen, doc, pack, issues, marks, colour));
            Say(pack
                ? $"Ready for the printer: {Path.GetFileName(r.Zip)} in {folder}."
                : "Ready for the printer: " + r.Folder + ".");
            IssueReport.OpenFolder(folder);
        }
        catch (Exception ex)
        {
            // Any failure, including a profile that will not load, is logged and shown, and the
            // dialog's choices are not kept.
            AppLog.Write("Commercial printer package", ex);
            await Ui.Info(this, "Could not prepare the files", ex.Message);
        }
    }

    /// <summary>Rulers along the top and left of the page.</summary>
    private void ShowRulers(bool on) =>
        _rulerCorner!.IsVisible = _rulerH!.IsVisible = _rulerV!.IsVisible = on;

    /// <summary>
    /// Takes the first master-page element recognised as a page-number box, paired with its master.
    /// Top or bottom is decided by the box's centre against half the master's height. For example,
    /// with a height of 792, a box at y 740 and height 20 has its centre at 750, past 396, so it
    /// counts as bottom. A box with no paragraphs counts as Start aligned.
    /// </summary>
    private bool PageNumberIs(bool top, TextAlign align)
    {
        var (spread, box) = _m.Doc.Doc.MasterPages.SelectMany(m => m.Elements.Select(e => (m, e)))
            .FirstOrDefault(x => MasterOperations.IsPageNumberBox(x.Item2));
        if (box is not TextFrameElement f) return false;
        var upper = f.Bounds.Y + f.Bounds.Height / 2 < spread.Height / 2;
        return upper == top
            && (f.Paragraphs.FirstOrDefault()?.Align ?? TextAlign.Start) == align;
    }

    /// <summary>
    /// The margin is compared in points, at 72 per inch, within 0.01; for example, 0.5 in matches a
    /// margin of 36 pt.
    /// </summary>
    private bool MarginIs(double inches) =>
        Math.Abs(Guides.Margin(_m.Doc.Doc, _m.DocumentPage) - inches * 72) < 0.01;

    private double CurrentLineSpacing()
    {
        // A frame is looked up only when no live edit exists, because a live edit's paragraph
        // takes precedence.
        var tf = _m.Editing?.IsAlive != true ? _m.SelectedElements.FirstOrDefault() as TextFrameElement : null;
        var p = _m.Editing?.IsAlive == true
            ? _m.Editing.CurrentParagraph
            : tf is null ? null : _m.Doc.Text.HeadOf(tf).Paragraphs.FirstOrDefault();
        // With no edit and no selected text frame, or a frame with no paragraphs, single spacing
        // (1) is reported.
        return p?.LineSpacing ?? 1;
    }

    /// <summary>Set all four margin guides at once.</summary>
    private void SetMargins(double inches)
    {
        // Guides are turned on so the new margins are visible, and the change is recorded as one
        // edit named "Margin guides".
        _m.ShowGuides = true;
        var px = (float)(inches * 72);
        _m.Doc.Edit("Margin guides", () => Guides.SetMargin(_m.Doc.Doc, px));
    }
}
