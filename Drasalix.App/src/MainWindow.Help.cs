/*
 * Builds the main window's help and mail-merge surfaces: page-gallery thumbnails, the Help
 * backstage page, a guided problem-report dialog, the banner shown after converting a Publisher
 * file, the Mailings ribbon tab and the catalogue-area command. A problem report captures the
 * screenshot first, then shows a modal dialog whose checkbox state is read only after it closes.
 * It then builds IssueReport.Contents, zips it on a worker thread and either opens an email or
 * reveals the saved file. ImportBanner fills the _importBanner and _importFonts fields that
 * ShowImportSummary later changes, so the banner must be built before any summary is shown.
 */
using System;
using Avalonia.Controls.Primitives;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Readers.Pub;
using Drasalix.Writers.Rendering;

namespace Drasalix.App;

public sealed partial class MainWindow : Avalonia.Controls.Window
{
    // Small page previews for the page gallery.
    private static Avalonia.Controls.Control Thumb(EditorDocument doc, int i)
    {
        // Each thumbnail is a 100-wide image above its 1-based page number; when ThumbBitmap
        // returns null the Image simply has no source.
        var panel = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(4) };
        panel.Children.Add(new Avalonia.Controls.Image { Source = ThumbBitmap(doc, i), Width = 100, Stretch = Avalonia.Media.Stretch.Uniform });
        panel.Children.Add(new Avalonia.Controls.TextBlock { Text = (i + 1).ToString(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, FontSize = 11 });
        return panel;
    }

    private static Avalonia.Media.Imaging.Bitmap? ThumbBitmap(EditorDocument doc, int i)
    {
        // Any failure, including an index outside the page list, is swallowed and gives null, so
        // one bad page leaves a blank thumbnail instead of breaking the gallery.
        try
        {
            var page = doc.Doc.Pages[i];
            const int width = 100;
            // Page sizes are converted to points, then scaled so the width lands on 100 pixels: a
            // 500-point-wide page gives scale 0.2, and a 700-point-tall page then gets a
            // 140-pixel-high bitmap.
            float scale = width / (page.Width / (float)Emu.PerPoint);
            // Math.Max keeps the bitmap at least one pixel high, even when a very flat page would
            // round its height down to zero.
            using var bitmap = new SKBitmap(width, Math.Max(1, (int)(page.Height / (float)Emu.PerPoint * scale)), false);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.White);
            // After scaling, the renderer can draw in points and the result still fits the
            // 100-pixel bitmap.
            canvas.Scale(scale);
            // TextOverride takes each frame's paragraphs from doc.Text rather than from doc.Doc
            // alone.
            new SkiaPageRenderer(doc.Doc, false) { TextOverride = f => doc.Text.ParagraphsFor(f) }.RenderContent(canvas, page);
            return Ui.ToBitmap(bitmap);
        }
        catch (Exception) { return null; }
    }

    private void ShowGuide(string? topic = null)
    {
        // An existing guide window is reused only while it is still visible; otherwise a new one
        // is created and shown owned by this window.
        if (_guide == null || !_guide.IsVisible)
        {
            _guide = new HelpWindow();
            _guide.Show(this);
        }
        // With a topic the guide jumps to it, and Activate brings the window forward whether it is
        // new or reused.
        if (topic != null) _guide.Open(topic);
        _guide.Activate();
    }

    /// <summary>
    /// Computed on every read from AppData.Root, so it follows that root.
    /// </summary>
    private static string RecoveryFolder => System.IO.Path.Combine(AppData.Root, "Recovery");

    /// <summary>The File ▸ Help page: guide, About and the problem-report form.</summary>
    private Avalonia.Controls.Control HelpPage()
    {
        // Each Row takes an icon key, a title, a description and a click action; the guide rows
        // hide the Backstage before opening the guide.
        var panel = new Avalonia.Controls.StackPanel { Spacing = 6 };
        panel.Children.Add(Backstage.Heading("Help"));
        panel.Children.Add(Backstage.Row("Info", "About DrasaLix", "Version " + AboutInfo.FullVersion + " · what's new, updates, licence and terms", () => _backstage.Show("About")));
        panel.Children.Add(Backstage.Sub("How do I…?"));
        panel.Children.Add(Backstage.Row("Help", "User Guide", "Short how-to topics with a search box: text, pictures, tables, mail merge, printing… (F1)", () => { HideBackstage(); ShowGuide(); }));
        panel.Children.Add(Backstage.Row("Info", "Keyboard Shortcuts", "The keys for the common commands", () => { HideBackstage(); ShowGuide("Keyboard shortcuts"); }));
        panel.Children.Add(Backstage.Sub("Something not working?"));
        // Passing null starts the report with no error, so its description box opens empty.
        panel.Children.Add(Backstage.Row("Mail", "Report a Problem…", "Describe what happened; a screenshot and the app's log go with it to " + IssueReport.Address, () => ReportProblemAsync(null)));
        panel.Children.Add(Backstage.Row("Open", "Open Log Folder", AppLog.Folder, () => IssueReport.OpenFolder(AppLog.Folder)));
        panel.Children.Add(Backstage.Row("Open", "Open Recovery Folder", "Copies of unsaved work, saved every two minutes: " + RecoveryFolder, () => IssueReport.OpenFolder(RecoveryFolder)));
        return panel;
    }

    /// <summary>A capture of the main window for the problem report (hidden Backstage excluded).</summary>
    private byte[]? CaptureScreenshot()
    {
        // The Backstage's visibility is saved here and put back in the finally block, so it is
        // restored whether or not the capture succeeds.
        bool backstageVisible = _backstage.IsVisible;
        try
        {
            // Hiding the Backstage before rendering lets the capture show the document window
            // under it.
            _backstage.IsVisible = false;
            double scaling = RenderScaling;
            // The size in device pixels is the window bounds times the render scaling, at
            // 96×scaling DPI: a 1200×800 window at scaling 1.5 gives an 1800×1200 bitmap at 144
            // DPI. Math.Max guards a zero-sized window.
            var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(
                new Avalonia.PixelSize(Math.Max(1, (int)(Bounds.Width * scaling)), Math.Max(1, (int)(Bounds.Height * scaling))),
                new Avalonia.Vector(96 * scaling, 96 * scaling));
            using (bitmap)
            {
                bitmap.Render(this);
                using var stream = new System.IO.MemoryStream();
                bitmap.Save(stream, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
                // The PNG bytes are returned; on any failure the error is logged and null comes
                // back, which turns off the screenshot option in the report dialog.
                return stream.ToArray();
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Screenshot", ex);
            return null;
        }
        finally { _backstage.IsVisible = backstageVisible; }
    }

    /// <summary>
    /// Checkbox labels are wrapped at 330 wide so the option column stays narrow beside the
    /// thumbnail.
    /// </summary>
    private static Avalonia.Controls.TextBlock Wrap(string text) =>
        new() { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 330 };

    /// <summary>Guided problem report: description → what's included → save the .zip → email it.</summary>
    private async System.Threading.Tasks.Task ReportProblemAsync(Exception? error)
    {
        var screenshot = CaptureScreenshot(); // taken before the dialog, so it shows the app, not the dialog

        // The width is fixed and the height follows the content; it opens centred over the main
        // window and has no taskbar entry.
        var dlg = new Avalonia.Controls.Window { Title = "Report a Problem", Width = 620, SizeToContent = Avalonia.Controls.SizeToContent.Height, CanResize = false, WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        // The TextBoxes keep their natural size: a narrow column layout squeezes them to a
        // sliver, and their own first pass can ask the window for a height far taller than
        // the dialog gets — a window that grows until it covers the screen.
        var desc = new Avalonia.Controls.TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 130,
            PlaceholderText = "What were you doing, and what happened? For example: \"I edited the newsletter and clicked Save; the app closed.\"",
            Text = error == null ? "" : "\n\n(The app reported: " + error.Message + ")" };
        // The reply address is optional; its trimmed text, or null, goes straight into the report
        // contents.
        var reply = new Avalonia.Controls.TextBox { PlaceholderText = "Your email, so we can reply (optional)" };
        // The screenshot option is ticked and enabled only when the capture produced bytes, so a
        // failed capture cannot be included.
        var withShot = new Avalonia.Controls.CheckBox { Content = Wrap("Include a screenshot of the DrasaLix window"), IsChecked = screenshot != null, IsEnabled = screenshot != null };
        var withLog = new Avalonia.Controls.CheckBox { Content = Wrap("Include the DrasaLix log (technical details, no document contents)"), IsChecked = true };
        // Offer the current publication only when there is one worth sending (not the start screen).
        bool hasDocument = _m.Doc.Doc.Pages.Count > 0 && (_m.Doc.Path != null || _m.Doc.ImportedFrom != null || _m.Doc.Dirty);
        // Even when enabled, sending the publication is opt-in: the box always starts unticked
        // because the file may hold personal details.
        var withDoc = new Avalonia.Controls.CheckBox { Content = Wrap("Include my publication (" + DocName() + "). It helps us reproduce the problem, but may contain personal details."), IsChecked = false, IsEnabled = hasDocument };
        var thumb = new Avalonia.Controls.Image { MaxHeight = 140, MaxWidth = 220, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        // The preview is decoded from the PNG bytes already captured; the stream is disposed once
        // the Bitmap is built.
        if (screenshot != null) using (var stream = new System.IO.MemoryStream(screenshot)) thumb.Source = new Avalonia.Media.Imaging.Bitmap(stream);

        // zip also works as a marker: "save-only" is set by the third button and later replaced
        // with the real zip path. done stays false if the dialog is closed by Cancel or the title
        // bar.
        string? zip = null;
        bool viaApp = false, done = false;
        // The primary button opens a ready-made email inside the user's own mail program;
        // web mail and plain saving are clearly secondary.
        var send = Ui.Btn(OperatingSystem.IsMacOS() ? "Send with Apple Mail" : "Send with my email program", () =>
        {
            // viaApp true asks IssueReport.Email to use the desktop mail program rather than the
            // web-mail path.
            done = true; viaApp = true;
            dlg.Close();
        }, width: 120);
        var sendWeb = Ui.Btn("I use web mail (Gmail, Outlook.com…)", () =>
        {
            done = true; viaApp = false;
            dlg.Close();
        });
        var justSave = Ui.Btn("Save report only", () =>
        {
            done = true; zip = "save-only"; // handled after the dialog closes
            dlg.Close();
        });
        // Cancel only closes; since done stays false, the method returns right after the dialog.
        var cancel = Ui.Btn("Cancel", dlg.Close, width: 80);

        dlg.Content = new Avalonia.Controls.StackPanel
        {
            Margin = new Avalonia.Thickness(18), Spacing = 8,
            Children =
            {
                new Avalonia.Controls.TextBlock { Text = "Tell us what went wrong", FontSize = 16, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                desc, reply,
                new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, Children =
                {
                    thumb,
                    new Avalonia.Controls.StackPanel { Spacing = 4, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Children = { withShot, withLog, withDoc } },
                } },
                Backstage.Note($"The report is saved as one .zip file and emailed to {IssueReport.Address}. Nothing is sent without your email program's Send button."),
                new Avalonia.Controls.WrapPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0), Children = { send, sendWeb, justSave, cancel } },
            },
        };

        // Focus the description once the window is shown (the desktop default focus is
        // awkward, and the user wants to type right away).
        dlg.Opened += (_, _) => desc.Focus();

        // The dialog's controls stay readable after it closes, so their final values are read
        // below.
        await dlg.ShowDialog(this);
        if (!done) return;

        // With an error, its type name is added unless the text already mentions it. The
        // pre-filled text holds only the message, so "crash" plus an IOException becomes "crash"
        // followed by "Error: IOException: …".
        string text = (desc.Text ?? "").Trim();
        if (error != null && !text.Contains(error.GetType().Name))
            text += "\n\nError: " + error.GetType().Name + ": " + error.Message;
        try
        {
            // The document snapshot is taken on the UI thread (it may be mid-edit).
            var doc = _m.Doc; Action<string>? addDoc = withDoc.IsChecked == true ? zip => NativeFile.Save(doc.Doc, zip) : null;
            string? docImportedFrom = withDoc.IsChecked == true ? doc.ImportedFrom : null;

            // A blank description is replaced by "(no description)"; the log option is passed as a
            // flag and the screenshot bytes only when ticked.
            var contents = new IssueReport.Contents(
                string.IsNullOrWhiteSpace(text) ? "(no description)" : text,
                reply.Text?.Trim(),
                withShot.IsChecked == true ? screenshot : null, withLog.IsChecked == true, DocName(), addDoc, docImportedFrom);

            // The save-only choice must be read before zip is overwritten with the real path two
            // lines down.
            bool saveOnlyChosen = zip == "save-only";
            // MakeZip runs on the thread pool so building the zip does not block the window; the
            // rest continues after it is awaited.
            string path = await System.Threading.Tasks.Task.Run(() => IssueReport.MakeZip(contents));
            zip = path;
            AppLog.Write("Problem report saved: " + zip);

            if (saveOnlyChosen)
            {
                // Save-only ends here: the file is revealed in its folder and a status message
                // names it, and no email is attempted.
                IssueReport.Reveal(zip!);
                Say("Problem report saved: " + System.IO.Path.GetFileName(zip));
                return;
            }

            // Email reports whether a message with the attachment could be opened; on false the
            // user is shown the file and told to attach it by hand.
            bool opened = IssueReport.Email(zip, IssueReport.Subject(text), IssueReport.Body(text, zip), viaApp);
            if (opened)
                Say("Your email is ready with the report attached — check it and click Send.");
            else
            {
                IssueReport.Reveal(zip!);
                await Ui.Info(this, "Attach the report", $"A new email to {IssueReport.Address} has been started. Please attach the report file before sending:\n\n{System.IO.Path.GetFileName(zip)}\n\nThe folder holding it has been opened; drag the file into the email. If no email opened, send it to the address above from your usual email.");
            }
        }
        catch (Exception ex)
        {
            // A failure anywhere in snapshot, zip or email is logged, and the message still gives
            // the address and where to find the log.
            AppLog.Write("Problem report", ex);
            await Ui.Info(this, "Could not create the report", ex.Message + "\n\nYou can still email " + IssueReport.Address + " and attach the log from File → Help → Open Log Folder.");
        }
    }

    // ---- Import assistance ---------------------------------------------------

    /// <summary>The strip that tells the user a file was converted and what to check (font
    /// substitutions and skipped features, PublisherToOO *Loss-of-fidelity* + *Checking List*
    /// territory). Hidden for documents that are being edited rather than converted.</summary>
    private Avalonia.Controls.Control ImportBanner()
    {
        // The banner's controls are stored in fields that ShowImportSummary changes later; the
        // dismiss button only hides the bar, so a later summary can show it again.
        _importFonts = Ui.InfoButton("Fonts…", () => FontsAsync(), "Which fonts the file uses and which this computer lacks");
        var check = Ui.InfoButton("Check Design…", () => ShowDesignChecker(whenNothingFound: true), "Look for text that does not fit, missing pictures and other problems");
        var dismiss = Ui.DismissButton(() => _importBanner.IsVisible = false);
        _importBanner = Ui.InfoBar(_importText, new Avalonia.Controls.Control[] { _importFonts, check, dismiss });
        Avalonia.Controls.DockPanel.SetDock(_importBanner, Avalonia.Controls.Dock.Top);
        // Opening a different file makes the old summary meaningless.
        _m.DocumentReplaced += () => _importBanner.IsVisible = false;
        return _importBanner;
    }

    private void ShowImportSummary(EditorDocument doc, string path)
    {
        // Only converted Publisher documents need the checking list.
        if (!string.Equals(System.IO.Path.GetExtension(path), ".pub", StringComparison.OrdinalIgnoreCase))
        {
            _importBanner.IsVisible = false;
            return;
        }
        // Only fonts reported as not installed count as missing.
        var missing = FontReport.Fonts(doc).Where(f => !f.Installed).ToList();
        var warnings = doc.Doc.Warnings.Count;
        string summary = $"Opened a copy of {System.IO.Path.GetFileName(path)}. Your original file is untouched.";
        if (missing.Count > 0)
        {
            // At most three family names are listed, then a count: five missing fonts A–E give "5
            // fonts are not on this computer (A, B, C and 2 more)".
            string names = string.Join(", ", missing.Take(3).Select(f => f.Family)) + (missing.Count > 3 ? $" and {missing.Count - 3} more" : "");
            summary += $" {(missing.Count == 1 ? "A font is" : $"{missing.Count} fonts are")} not on this computer ({names}) and shown with substitutes: check that text still fits before printing.";
        }
        // The count of document warnings becomes the number of features shown approximately.
        if (warnings > 0) summary += $" {warnings} {(warnings == 1 ? "feature is" : "features are")} shown approximately.";
        _importText.Text = summary;
        // The Fonts… button appears only when something is missing; the Check Design… button
        // always stays.
        _importFonts.IsVisible = missing.Count > 0;
        _importBanner.IsVisible = true;
    }

    // ---- Mailings tab (mail merge) --------------------------------------------

    private Avalonia.Controls.Control MailingsTab()
    {
        // The toggle is kept in a field so code outside the ribbon can reflect the preview state;
        // switching it calls SetMergePreview.
        _previewToggle = Rb.LargeToggle("Preview", "Preview Results", on => SetMergePreview(on),
            "Show each recipient's details in place of the «fields»");
        // The menu contents are passed as functions, so the enabled states that test _merge and
        // the label check marks reflect the state when the function is called, not when the tab is
        // built. First, Previous, Next and Last read _mergePos at click time and pass their target
        // to GoRecord.
        return Rb.Tab(
            Rb.Group("Start", null,
                Rb.LargeMenu("Recipients", "Select Recipients",
                    () => new object[]
                    {
                        Rb.Item("Use an Existing List… (Excel or CSV)", () => SelectRecipientsAsync(), "Open"),
                        Rb.Item("Remove the List", RemoveRecipients, "Close", enabled: _merge != null),
                    }),
                Rb.Large("EditList", "Edit Recipient List", () => EditRecipientsAsync(), "Choose which recipients to include")),
            Rb.Group("Write & Insert Fields", null,
                Rb.LargeMenu("MergeField", "Insert Merge Field",
                    MergeFieldItems, "Put a «field» at the cursor"),
                Rb.Large("Mail", "Address Block", InsertAddressBlock,
                    "Insert name and address fields, laid out as an address")),
            Rb.Group("Catalogue", null,
                Rb.Large("Table", "Catalogue Area", () => CatalogueAreaAsync(),
                    "Several records on one page (product sheets, directories): a grid of cells; design the first cell"),
                Rb.LargeMenu("Picture", "Picture Field",
                    PictureFieldItems, "Each record's own picture, named by its file in a list column")),
            Rb.Group("Preview Results", null,
                _previewToggle,
                Rb.Stack(
                    Rb.Row(
                        Rb.Small("First", null, () => GoRecord(0), "First record"),
                        Rb.Small("Previous", null, () => GoRecord(_mergePos - 1), "Previous record"),
                        _recordText,
                        Rb.Small("Next", null, () => GoRecord(_mergePos + 1), "Next record"),
                        Rb.Small("Last", null, () => GoRecord(int.MaxValue), "Last record")),
                    Rb.Small("Labels", "Preview Sheet", () => PreviewSheetAsync(), "See the whole printed sheet with every recipient in place"))),
            Rb.Group("Labels", null,
                Rb.LargeMenu("Labels", "Labels", () =>
                    LabelSheet.All.Select(l => Rb.Item(l.Name + " — " + l.Use, () => UseLabels(l),
                        check: _print.Layout == PrintLayout.Labels && _print.Labels == l)),
                    "Set this publication up as a sheet of labels")),
            Rb.Group("Finish", null,
                Rb.LargeMenu("MailMerge", "Finish & Merge",
                    () => new object[]
                    {
                        Rb.Item("Merge to Printer…", () => FinishMerge(toPrint: true), "Print", enabled: _merge != null),
                        Rb.Item("Merge to PDF…", () => MergeToPdfAsync(), "Pdf", enabled: _merge != null),
                        Rb.Item("Merge to New Publication", () => MergeToNewPublicationAsync(), "New", enabled: _merge != null),
                    })));
    }

    /// <summary>The merged pages for the chosen recipients, or null when no merge is being previewed.</summary>
    private List<PageRef>? MergedPages()
    {
        // Refreshing first means a recipient list changed on disk is reread before any pages are
        // merged.
        RefreshRecipients(); // a List sheet saved since it was loaded is picked up
        var merge = _merge;
        // Null means a normal view: no list loaded, preview off, or every recipient excluded.
        if (merge == null || !_mergePreview || !merge.IncludedIndexes.Any()) return null;
        var missing = new List<string>();
        // MailMerge fills missing with the picture names it could not load while building the
        // pages.
        var pages = MailMerge.MergedPages(_m.Doc, merge, missing);
        SayMissingPictures(missing);
        return pages;
    }

    /// <summary>Tells the user which picture files named in the list could not be found or
    /// read; otherwise only a plain placeholder box shows.</summary>
    private void SayMissingPictures(IReadOnlyCollection<string> missing)
    {
        // With nothing missing no message is shown, so a successful merge stays quiet.
        if (missing.Count == 0) return;
        // Only the first three names are listed, with an ellipsis beyond that: four missing files
        // show three names and "…".
        Say($"{missing.Count} picture{(missing.Count == 1 ? "" : "s")} named in the list could not be found or read, so the placeholder stays: {string.Join(", ", missing.Take(3))}{(missing.Count > 3 ? "…" : "")}. Use a full path, or a path from the list's folder.");
    }

    /// <summary>Catalogue area: set up, change or remove the grid of record cells on a page
    /// (no Publisher counterpart).</summary>
    private async System.Threading.Tasks.Task CatalogueAreaAsync()
    {
        // A catalogue area is refused while the print layout is labels, and also while the master
        // page is shown.
        if (_print.Layout == PrintLayout.Labels)
        {
            Say("This publication prints as a sheet of labels. Labels already put one record on each label; choose another print layout before using a catalogue area.");
            return;
        }
        if (_m.ShowMaster)
        {
            Say("A catalogue area goes on a publication page, not on the master page.");
            return;
        }
        // Text editing is ended first so the dialog and the page lookup see committed content.
        _m.EndTextEditing();
        // An existing area is edited on its own page; otherwise the new area goes on the current
        // page.
        var existing = Catalogue.Of(_m.Doc.Doc);
        var page = existing == null ? _m.DocumentPage
            : _m.Doc.Doc.Pages.First(p => p.Id == existing.PageId);
        // The margin is the smaller of 457200 EMU and an eighth of the shorter side: a
        // 1828800-EMU-wide page gets 228600, while any page whose shorter side is at least 3657600
        // keeps 457200.
        long margin = Math.Min(457200L, Math.Min(page.Width, page.Height) / 8); // half an inch
        // A new area defaults to 2 across by 3 down, six records per page, with 228600-EMU gaps
        // inside the margins.
        var initial = existing ?? new CatalogueArea(page.Id,
            new RectEmu(margin, margin, page.Width - 2 * margin, page.Height - 2 * margin),
            Across: 2, Down: 3, GapX: 228600L, GapY: 228600L);
        // The last argument tells the dialog whether an area already exists; a null result means
        // it was cancelled, and focus goes back to the canvas.
        var chosen = await Dialogs.CatalogueArea(this, initial, existing != null);
        if (chosen == null) { _canvas.Focus(); return; }
        var (area, remove) = chosen.Value;
        if (remove)
        {
            Catalogue.Set(_m.Doc, null);
            Say("The catalogue area is removed: merging makes one copy of the publication per record again.");
        }
        else if (area != null)
        {
            Catalogue.Set(_m.Doc, area);
            // After setting the area the view moves to its page when that page exists and is not
            // already shown.
            int pageIndex = _m.Doc.Doc.Pages.FindIndex(p => p.Id == area.PageId);
            if (pageIndex >= 0 && pageIndex != _m.PageIndex) _m.GoToPage(pageIndex);
            Say($"Catalogue area: {area.PerPage} records per page. Design the top-left cell (the highlighted box): «fields» from Insert Merge Field and pictures from Picture Field. Preview Sheet shows every page.");
        }
        // Notify runs after a removal or a change, and the canvas gets keyboard focus back.
        _m.Notify();
        _canvas.Focus();
    }
}
