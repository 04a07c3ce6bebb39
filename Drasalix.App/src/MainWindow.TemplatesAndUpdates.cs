/*
 * Builds the My templates part of the New page and carries out template saving, importing,
 * renaming, moving and deleting through _templates; after each change, showing "New" again
 * rebuilds the section. Loading, editing and saving are gated by trial licensing. _admittedId
 * holds the document id already allowed to change, so later checks return early. _refusing keeps a
 * refused edit's undo from being checked again. The update banner and UpdateNowAsync download,
 * stage and apply an update, and _updateCts both marks a download in progress and lets a second
 * press cancel it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Drasalix.Core.Licensing;
using Drasalix.Editor;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    // ---- templates ---------------------------------------------------------

    /// <summary>The My templates area of the New file page: ways to add templates, category chips,
    /// preview tiles and a note about the template folder.</summary>
    private Control TemplatesSection()
    {
        var panel = new StackPanel();
        // The unfiltered list is used only to decide whether the library is empty; the tiles below
        // use the filtered list.
        var all = _templates.List();
        panel.Children.Add(Backstage.Sub("My templates"));

        // Ways to add templates: Publisher's own files, DrasaLix ones, or this publication.
        var bring = new StackPanel {Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 8)};
        bring.Children.Add(Ui.Btn("Import Publisher Templates…", () => ImportTemplatesAsync(), "Pick .pub or .lish files to add to your templates", 0));
        bring.Children.Add(Ui.Btn("Import a Folder…", () => ImportTemplatesAsync(folder: true), "Add every .pub and .lish file in a folder (and its subfolders)", 0));
        var defaults = TemplateLibrary.PublisherTemplateFolders();
        // PublisherTemplateFolders may return null or nothing, and then this button is not
        // offered. Distinct keeps a file found through more than one folder from being imported
        // twice.
        if (defaults != null && defaults.Count > 0)
            bring.Children.Add(Ui.Btn("Import Publisher's Own Templates",
                () => ImportFilesAsync(defaults.SelectMany(TemplateLibrary.TemplateFilesIn).Distinct().ToList(), "Publisher"),
                "The templates Publisher and Office keep on this computer: " + string.Join(", ", defaults), 0));
        bring.Children.Add(Ui.Btn("Save This Publication as a Template…", () => SaveAsTemplateAsync(), null, 0));
        panel.Children.Add(bring);

        // With an empty library the import buttons stay, but the category chips, tiles and folder
        // note are skipped.
        if (all.Count == 0)
        {
            panel.Children.Add(Backstage.Note(
                "No templates yet. Import your Publisher templates (.pub), or open any publication and save it as a template."));
            return panel;
        }

        var cats = _templates.Categories();
        // A remembered category that is no longer listed (compared ignoring case) is dropped, so
        // the filter falls back to All rather than showing no tiles.
        if (_templateCategory != null && !cats.Contains(_templateCategory, StringComparer.OrdinalIgnoreCase))
            _templateCategory = null;
        var filters = new WrapPanel {Margin = new Thickness(0, 0, 0, 8)};
        // The chips are All, whose null value means no filter, followed by one chip per category
        // whose label and value are both the category name.
        foreach (var (name, cat) in (IEnumerable<(string label, string value)>)
                 new[] {("All", (string)null)}.Concat(cats.Select(c => (label: c, value: c))))
        {
            var b = new Button {Content = name, Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(12), Background = cat == _templateCategory ? Look.AccentLight : Brushes.Transparent,
                BorderBrush = Look.RibbonLine, BorderThickness = new Thickness(1)};
            var value = cat;
            // Showing "New" again rebuilds this whole section, so the new filter picks the tiles
            // and moves the highlight.
            b.Click += (_, _) => { _templateCategory = value; _backstage.Show("New"); };
            filters.Children.Add(b);
        }
        panel.Children.Add(filters);

        var tiles = new WrapPanel();
        // A null category lists every template, matching the All chip.
        foreach (var t in _templates.List(_templateCategory))
            tiles.Children.Add(TemplateTile(t));
        panel.Children.Add(tiles);

        panel.Children.Add(Backstage.Note("Right-click a template to rename, move or delete it. Templates live in " + _templates.Root));
        return panel;
    }

    /// <summary>
    /// Builds one clickable tile with a thumbnail, name and category line. A click and the first
    /// menu item both start a new publication from the template; the other menu items rename, move
    /// or delete it.
    /// </summary>
    private Control TemplateTile(TemplateEntry t)
    {
        var preview = new Border
        {
            Width = 150, Height = 110, Background = Brushes.White, BorderBrush = Look.RibbonLine, BorderThickness = new Thickness(1),
        };
        // With no thumbnail file the white box stays empty. A thumbnail that cannot be decoded is
        // ignored, so one bad preview does not stop the page from being built.
        try
        {
            if (File.Exists(t.ThumbnailPath))
                preview.Child = new Image
                {
                    Source = new Bitmap(t.ThumbnailPath), Stretch = Stretch.Uniform, Margin = new Thickness(4),
                };
        }
        catch (Exception) { }
        var stack = new StackPanel {Spacing = 4, Width = 150};
        stack.Children.Add(preview);
        stack.Children.Add(new TextBlock {Text = t.Name, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, FontSize = 12.5});
        // ImportedFrom is set only for imported templates, which get the extra "from Publisher"
        // note.
        stack.Children.Add(new TextBlock {Text = t.Category + (t.ImportedFrom != null ? " · from Publisher" : ""),
            FontSize = 11, Foreground = Brushes.Gray, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap});
        var tile = new Button
        {
            Content = stack,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 10, 10),
            VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = Look.RibbonLine,
            BorderThickness = new Thickness(1),
        };
        tile.Classes.Add("rb");
        // A non-empty description becomes the tooltip; otherwise a generic line naming the
        // template is used.
        ToolTip.SetTip(tile, t.Description is {Length: > 0} d ? d : "Start a new publication from " + t.Name);
        // The task is discarded, but errors while loading are caught and shown inside
        // NewFromTemplateAsync.
        tile.Click += (_, _) => { HideBackstage(); _ = NewFromTemplateAsync(t); };
        var menu = new ContextMenu();
        menu.ItemsSource = new object[]
        {
            Item("Use This Template", () => { HideBackstage(); _ = NewFromTemplateAsync(t); }),
            Item("Rename…", () => RenameTemplateAsync(t)),
            Item("Move to Category…", () => MoveTemplateAsync(t)),
            new Separator(),
            Item("Delete", () => DeleteTemplateAsync(t)),
        };
        tile.ContextMenu = menu;
        return tile;
    }

    /// <summary>
    /// Start a new publication from a saved template. The template file is never opened in place, so
    /// it stays untouched; the new publication is Untitled until the user saves it.
    /// </summary>
    public async Task NewFromTemplateAsync(TemplateEntry t)
    {
        // The user is asked about unsaved changes first; cancelling leaves the open publication as
        // it is.
        if (!await ConfirmDiscard()) return;
        try
        {
            // NewFrom builds a fresh document from the template. LoadAdmittedAsync returns false
            // when the trial has expired, after its own message, and nothing else changes.
            if (!await LoadAdmittedAsync(TemplateLibrary.NewFrom(t))) return;
            HideBackstage();
            ReconnectRecipients();
            // The print layout is reset for the new publication, rather than carried over from the
            // previous one.
            _print.Layout = PrintLayout.OnePerSheet;
            ShowAtStartZoom();
            Say("New publication from the template " + t.Name + ". Save it under its own name; the template stays as it is.");
        }
        catch (Exception ex)
        {
            AppLog.Write("New from template " + t.Path, ex);
            await Ui.Info(this, "Could not open the template", ex.Message);
        }
    }

    /// <summary>Save the open publication as a template, with its own category and preview.</summary>
    private async Task SaveAsTemplateAsync()
    {
        // Text still being typed is committed first, so it is part of the saved template.
        _m.EndTextEditing();
        var suggested = Path.GetFileNameWithoutExtension(DocName());
        // An Untitled document gets a friendlier suggested name.
        if (suggested.Equals("Untitled", StringComparison.OrdinalIgnoreCase)) suggested = "My template";
        var details = await Dialogs.TemplateDetails(this, "Save as Template", suggested,
            _templates.Categories(), "General", true);
        if (details is null) return;
        var (name, category, description) = details.Value;
        // Duplicate check: a blank category counts as General, and names and categories are
        // compared ignoring case. Anything but Yes to Replace cancels the save.
        if (_templates.List().Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
                                       && string.Equals(x.Category, string.IsNullOrWhiteSpace(category) ? "General" : category,
                                           StringComparison.OrdinalIgnoreCase))
            && await Ui.Ask(this, "Save as Template",
                $"There is already a template called \"{name}\" in {category}. Replace it?",
                "Replace") != Ui.Answer.Yes)
            return;
        try
        {
            // The returned entry's Name and Category are used in the message, rather than the
            // typed values.
            var e = _templates.Save(_m.Doc.Doc, name, category, description, null);
            Say($"Saved as the template {e.Name} in {e.Category}. Find it under File → New → My templates.");
        }
        catch (Exception ex)
        {
            AppLog.Write("Save as template", ex);
            await Ui.Info(this, "Could not save the template", ex.Message);
        }
    }

    /// <summary>Add templates from Publisher (.pub) or DrasaLix (.lish) files, or every file in a folder.</summary>
    private async Task ImportTemplatesAsync(bool folder = false)
    {
        List<string> files;
        // Folder mode uses only the first picked folder. A folder without a local path ends
        // quietly, as does picking nothing.
        if (folder)
        {
            var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Import every template in a folder", AllowMultiple = false,
            });
            if (picked.Count == 0) return;
            var dir = picked[0].TryGetLocalPath();
            if (dir is null) return;
            files = TemplateLibrary.TemplateFilesIn(dir);
            if (files.Count == 0) { await Ui.Info(this, "Import templates", "No .pub or .lish files were found in that folder."); return; }
        }
        else
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Publisher templates",
                AllowMultiple = true,
                FileTypeFilter = new[] {new FilePickerFileType("Publisher and DrasaLix files")
                    {Patterns = new[] {"*.pub", "*.lish"}}},
            });
            // Picked files that have no local path are dropped; if none remain, nothing happens.
            files = picked.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
            if (files.Count == 0) return;
        }

        await ImportFilesAsync(files, null);
    }

    /// <summary>Import a list of template files into the library, with one category for the lot.</summary>
    private async Task ImportFilesAsync(List<string> files, string suggestedCategory)
    {
        // The title counts the files, so one file gives "Import 1 template" and three give "Import
        // 3 templates". Only the category from the dialog is used.
        var details = await Dialogs.TemplateDetails(this, $"Import {files.Count} template{(files.Count == 1 ? "" : "s")}", null,
            _templates.Categories(), suggestedCategory ?? "Imported", false);
        if (details is null) return;
        var category = details.Value.Item2;
        Say($"Importing {files.Count} template(s)…");
        // The import runs on the thread pool so the window stays responsive. It returns the
        // entries it made and a (path, message) pair for each file it could not read.
        var (made, problems) = await Task.Run(() => _templates.Import(files, category));
        // The filter moves to the import category, so the rebuilt page shows the new tiles.
        _templateCategory = category;
        _backstage.Show("New");
        Say($"Imported {made.Count} template(s) into {category}" +
            (problems.Count > 0 ? $"; {problems.Count} could not be read." : "."));
        // Only the first eight failures are listed. With twelve bad files the status line says 12,
        // but the dialog shows eight lines.
        if (problems.Count > 0)
            await Ui.Info(this, "Some files could not be imported",
                string.Join("\n", problems.Take(8).Select(p => Path.GetFileName(p.Item1) + ": " + p.Item2)));
    }

    private async Task RenameTemplateAsync(TemplateEntry t)
    {
        var details = await Dialogs.TemplateDetails(this, "Rename Template", t.Name, null, null, false);
        // An unchanged name, compared exactly, skips the rename; a change of letter case alone
        // still goes through.
        if (details is null || details.Value.Item1 == t.Name) return;
        try
        {
            _templates.Rename(t, details.Value.Item1);
            _backstage.Show("New");
        }
        catch (Exception ex)
        {
            await Ui.Info(this, "Could not rename", ex.Message);
        }
    }

    private async Task MoveTemplateAsync(TemplateEntry t)
    {
        var details = await Dialogs.TemplateDetails(this, "Move to Category", null,
            _templates.Categories(), t.Category, false);
        if (details is null) return;
        try
        {
            _templates.Move(t, details.Value.Item2);
            // The filter follows the template, so it stays visible after the page is rebuilt.
            _templateCategory = details.Value.Item2;
            _backstage.Show("New");
        }
        catch (Exception ex)
        {
            await Ui.Info(this, "Could not move", ex.Message);
        }
    }

    private async Task DeleteTemplateAsync(TemplateEntry t)
    {
        // Only an explicit Yes deletes; closing the question keeps the template.
        if (await Ui.Ask(this, "Delete template",
                "Delete the template \"" + t.Name + "\"? Publications made from it are not affected.",
                "Delete") != Ui.Answer.Yes)
            return;
        try
        {
            _templates.Delete(t);
            _backstage.Show("New");
        }
        catch (Exception ex)
        {
            await Ui.Info(this, "Could not delete", ex.Message);
        }
    }

    // -- licensing: the trial counts files, and a file keeps its place once it has one -------------

    private async Task<bool> AdmitAsync(EditorDocument doc)
    {
        // Returns whether the document may be loaded. Without enforcement, or with a licence, it
        // is admitted for editing at once.
        if (!Licensing.Enforced)
        {
            _admittedId = doc.DocumentId;
            return true;
        }
        var access = Licensing.Current();
        if (access.Kind == AccessKind.Licensed)
        {
            _admittedId = doc.DocumentId;
            return true;
        }
        // An expired trial refuses the load after showing the message, so the open document is not
        // replaced.
        if (access.Kind == AccessKind.Expired)
        {
            await ShowTrialLimitAsync(AdmitResult.Expired);
            return false;
        }
        // During the trial any file can be opened. Edits are allowed at once only if the trial
        // already holds a place for this id; otherwise _admittedId is null and the first change
        // goes through TrialModelChanged.
        _admittedId = Licensing.Trial.Holds(doc.DocumentId) ? doc.DocumentId : null;
        return true;
    }

    private async Task<bool> LoadAdmittedAsync(EditorDocument doc)
    {
        // Admission runs before Load, so a refusal leaves the current document in place.
        if (!await AdmitAsync(doc)) return false;
        _m.Load(doc);
        return true;
    }

    private void TrialModelChanged()
    {
        // Returns early while a refusal is being undone, when not enforced, when the document has
        // no unsaved changes, or when this id is already admitted. The dirty check means opening
        // or reading a file never uses a place.
        if (_refusing || !Licensing.Enforced || !_m.Doc.Dirty || _m.Doc.DocumentId == _admittedId) return;
        // A licence activated during the session admits the document without using a trial place.
        if (Licensing.Current().Kind == AccessKind.Licensed)
        {
            _admittedId = _m.Doc.DocumentId;
            return;
        }
        // Admit tries to give this document a trial place; once admitted, its id is remembered and
        // later changes return early.
        var result = Licensing.Admit(_m.Doc, _m.Doc.DocumentId);
        if (result == AdmitResult.Admitted)
        {
            _admittedId = _m.Doc.DocumentId;
            return;
        }
        // _refusing is set before posting so the model changes caused by TakeBack and Notify hit
        // the first check and are not refused again. Posting queues the undo and message on the UI
        // thread rather than running them inside the current change handling.
        _refusing = true;
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // The change is taken back only when there is something to undo; the finally
                // clears _refusing even if the message fails.
                if (_m.Doc.CanUndo)
                {
                    _m.Doc.TakeBack();
                    _m.Notify();
                }
                await ShowTrialLimitAsync(result);
            }
            finally
            {
                _refusing = false;
            }
        });
    }

    private async Task<bool> AdmitForSaveAsync()
    {
        // The save check follows the same rules; with no free place the message is shown and the
        // caller gets false.
        if (!Licensing.Enforced || Licensing.Current().Kind == AccessKind.Licensed) return true;
        var result = Licensing.Admit(_m.Doc, _m.Doc.DocumentId);
        if (result == AdmitResult.Admitted)
        {
            _admittedId = _m.Doc.DocumentId;
            return true;
        }
        await ShowTrialLimitAsync(result);
        return false;
    }

    /// <summary>
    /// When set, the hook replaces every trial message below, including the expired one.
    /// </summary>
    public static Action<AdmitResult> TrialLimitHook { get; set; }

    private async Task ShowTrialLimitAsync(AdmitResult why)
    {
        var hook = TrialLimitHook;
        if (hook != null)
        {
            hook(why);
            return;
        }
        if (why == AdmitResult.Expired)
        {
            await Ui.Info(this, "DrasaLix trial", Licensing.Current().Message);
            return;
        }
        // The number in the text is this constant; it is not read from the licensing state.
        const int places = 10;
        // Each held file is named by the last entry in its Paths list, or as an unsaved
        // publication when it has no paths.
        var names = Licensing.Trial.Files()
            .Select(f => f.Paths.Count > 0 ? Path.GetFileName(f.Paths[f.Paths.Count - 1]) : "an unsaved publication")
            .ToList();
        var answer = await Ui.Ask(this, $"DrasaLix trial: {places} files",
            $"The trial lets you change {places} different files, and all {places} are used. A file uses a place the first time you change or save it, and keeps it for the whole trial. You can still open, read, print and export any file.\n\n"
            + "Files using a place:\n"
            + string.Join("\n", names.Select(n => "•  " + n))
            + "\n\nBuy a licence to work on any number of files.",
            "Show my files", "Buy a licence", true);
        // Yes opens the About page and No the buying page; any other answer does nothing.
        if (answer == Ui.Answer.Yes)
            _backstage.Show("About");
        else if (answer == Ui.Answer.No)
            AboutInfo.OpenBuy();
    }

    // -- updates -------------------------------------------------------------------------------------

    public static Func<Updater> UpdaterFactory { get; set; }

    /// <summary>
    /// When set, the hook receives the staged file in place of ApplyWindows or ApplyMac. It also
    /// makes in-place updates possible where the Updater cannot install itself.
    /// </summary>
    public static Action<string> UpdateApplyHook { get; set; }

    /// <summary>
    /// An in-place update needs a notice, a package for it, and either the hook or self-install
    /// support.
    /// </summary>
    private bool CanUpdateInPlace(UpdateNotice n) =>
        n is not null && Updater.PackageFor(n) is not null && (UpdateApplyHook != null || Updater.CanInstallItself);

    public static Func<Task<UpdateNotice>> UpdateSource { get; set; }

    private Control UpdateBanner()
    {
        // The lambda reads _updateDownload when clicked, after this assignment has finished, so it
        // gets the button itself.
        _updateDownload = Ui.InfoButton("Update now",
            () => UpdateNowAsync(s => _updateText.Text = s, _updateDownload),
            "Download and install the new version");
        var hide = Ui.DismissButton(() =>
        {
            _updateBanner.IsVisible = false;
            var n = _pendingUpdate;
            // Dismissal is remembered by version so the banner stays hidden until a newer release.
            // Important updates are not remembered, so they can come back.
            if (n is not null && n.StateFor(AppVersion) != UpdateState.Important)
            {
                _settings.DismissedUpdate = n.Latest;
                _settings.Save();
            }
        });
        ToolTip.SetTip(hide, "Hide this until a newer version comes out");
        _updateBanner = Ui.InfoBar(_updateText, new Control[] {_updateDownload, hide});
        DockPanel.SetDock(_updateBanner, Dock.Top);
        return _updateBanner;
    }

    /// <summary>Download the pending update and hand it to the installer; pressing the button again cancels.</summary>
    public async Task UpdateNowAsync(Action<string> status, Button button)
    {
        // A live token source means a download is running; this press cancels it, and the running
        // call restores the button and status.
        if (_updateCts != null)
        {
            _updateCts.Cancel();
            return;
        }
        var n = _pendingUpdate;
        if (n is null) return;
        // Without in-place support the download page is opened instead.
        if (!CanUpdateInPlace(n))
        {
            OpenUpdateDownload();
            return;
        }
        var package = Updater.PackageFor(n);
        // Unsaved work is confirmed before downloading because success ends by closing the window.
        if (!await ConfirmDiscard()) return;

        var label = button.Content;
        _updateCts = new CancellationTokenSource();
        button.Content = "Cancel";
        // The banner sentence is kept so a cancel can restore it.
        var sentence = UpdateSentence(n, AppVersion);
        try
        {
            // UpdaterFactory can supply the Updater; otherwise one is built with null arguments.
            var updater = UpdaterFactory?.Invoke() ?? new Updater(null, null, null);
            // The percentage is done * 100 / max(1, total): 3,500,000 of 7,000,000 bytes gives
            // 50%, and a zero total divides by 1 instead of throwing.
            var progress = new Progress<(long done, long total)>(p =>
                status($"Downloading DrasaLix {n.Latest}… {p.done * 100L / Math.Max(1L, p.total)}%"));
            status("Downloading DrasaLix " + n.Latest + "…");
            var file = await updater.DownloadAsync(n, package, progress, _updateCts.Token);
            status("Checking the download…");
            // On Windows the downloaded file is applied as it is; elsewhere Stage prepares it on
            // the thread pool.
            var staged = OperatingSystem.IsWindows()
                ? file
                : await Task.Run(() => updater.Stage(file, n.Latest));
            status("Installing DrasaLix " + n.Latest + "…");
            var apply = UpdateApplyHook;
            if (apply != null) apply(staged);
            else if (OperatingSystem.IsWindows()) Updater.ApplyWindows(staged);
            else Updater.ApplyMac(staged);
            // Discarding was already confirmed, so the window closes without asking again.
            CloseWithoutAsking = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // A cancel puts back the normal banner sentence. UpdateException messages are shown as
            // they are, and any other error is logged and replaced by a general message.
            status(sentence);
        }
        catch (UpdateException ex)
        {
            status(ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Write("Update now", ex);
            status("The update could not be installed, so nothing was changed. Try again later or use the download page.");
        }
        finally
        {
            // The token source is cleared so the next press starts a new download rather than
            // cancelling.
            _updateCts?.Dispose();
            _updateCts = null;
            button.Content = label;
        }
    }

    private void OpenUpdateDownload()
    {
        var n = _pendingUpdate;
        // The notice's own URL is opened only when its UrlIsSafe flag holds; otherwise the general
        // updates page is used.
        if (n is not null && n.UrlIsSafe)
        {
            IssueReport.OpenUrl(n.Url);
            return;
        }
        AboutInfo.OpenUpdates();
    }

    /// <summary>
    /// Important updates get the stronger wording. Non-empty notes are appended after a space; with
    /// empty notes the sentence ends at the closing parenthesis.
    /// </summary>
    public static string UpdateSentence(UpdateNotice n, string current) =>
        (n.StateFor(current) == UpdateState.Important
            ? $"An important update is available: DrasaLix {n.Latest} (you have {current})."
            : $"DrasaLix {n.Latest} is available (you have {current}).")
        + (n.Notes.Length > 0 ? " " + n.Notes : "");
}
