using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Drasalix.Core.Engine;
using Drasalix.Editor;

namespace Drasalix.App;

// File jobs: open, save, the question on closing, recovery copies, export and the pickers they use.
public sealed partial class MainWindow : Window
{
    /// <summary>The publication's file name, or "Untitled" when it has none yet.</summary>
    private string DocName() =>
        Path.GetFileName(_m.Doc.Path ?? _m.Doc.ImportedFrom) is { Length: > 0 } name ? name : "Untitled";

    /// <summary>Opens a Publisher file or a DrasaLix document in place of the open one (the caller has asked about unsaved changes).</summary>
    private async Task OpenPath(string path)
    {
        EditorDocument doc;
        try
        {
            doc = await Task.Run(() => EditorDocument.Open(path));
        }
        catch (Exception e)
        {
            AppLog.Write("Open " + path, e);
            await Ui.Info(this, "Could not open the file", $"\"{Path.GetFileName(path)}\" could not be opened: {e.Message}");
            return;
        }
        if (!await LoadAdmittedAsync(doc)) return;
        RecentFiles.Add(path);
        ReconnectRecipients();
        ShowImportSummary(doc, path);
        ShowAtStartZoom();
        Say("Opened " + Path.GetFileName(path));
    }

    /// <summary>
    /// Saves as a DrasaLix document: in place, or through the save picker when asked for, when the
    /// publication is new or when it was opened from a Publisher file. `false` when nothing was saved.
    /// </summary>
    private async Task<bool> SaveAsync(bool saveAs)
    {
        _m.EndTextEditing();
        if (!await AdmitForSaveAsync()) return false;
        var path = _m.Doc.Path;
        if (saveAs || path == null)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = saveAs ? "Save As" : "Save",
                SuggestedFileName = Path.GetFileNameWithoutExtension(DocName()) + EditorDocument.NativeExtension,
                DefaultExtension = EditorDocument.NativeExtension[1..],
                FileTypeChoices = new[] { LishType },
                SuggestedStartLocation = await PublicationFolderAsync(),
                ShowOverwritePrompt = true,
            });
            path = file?.TryGetLocalPath();
            if (path == null) return false;
            if (!path.EndsWith(EditorDocument.NativeExtension, StringComparison.OrdinalIgnoreCase))
                path += EditorDocument.NativeExtension;
        }
        try
        {
            _m.Doc.Save(path);
        }
        catch (Exception e)
        {
            AppLog.Write("Save " + path, e);
            await Ui.Info(this, "Could not save", e.Message);
            return false;
        }
        RecentFiles.Add(path);
        // Saved work needs no recovery copy.
        DiscardRecoveryCopy();
        Say("Saved " + Path.GetFileName(path));
        return true;
    }

    /// <summary>Asks about unsaved changes before the window goes, unless that was already settled.</summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || CloseWithoutAsking || _closingConfirmed) return;
        if (!_m.Doc.Dirty)
        {
            DiscardRecoveryCopy();
            return;
        }
        e.Cancel = true;
        Dispatcher.UIThread.Post(async () =>
        {
            if (!await ConfirmDiscard()) return;
            _closingConfirmed = true;
            Close();
        });
    }

    /// <summary>Keeps a copy of unsaved work in the recovery folder (every two minutes, and before the licence dialog).</summary>
    private void Autosave()
    {
        if (!_m.Doc.Dirty) return;
        try
        {
            _recoveryFile ??= Recovery.PathFor(Path.GetFileNameWithoutExtension(DocName()));
            Recovery.Write(_m.Doc.Doc, _recoveryFile, DocName());
        }
        catch (Exception e) { AppLog.Write("Autosave", e); }
    }

    /// <summary>Removes this publication's recovery copy: the work is saved, or the user let it go.</summary>
    private void DiscardRecoveryCopy()
    {
        if (_recoveryFile != null) Recovery.Delete(_recoveryFile);
        _recoveryFile = null;
    }

    /// <summary>A closed window keeps no copies: what it left was saved, let go, or already copied.</summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _autosave.Stop();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (Recovery.OfferAtStart) Dispatcher.UIThread.Post(() => _ = OfferRecoveryAsync());
    }

    /// <summary>Offers the work a crash left behind, newest first; a copy turned down is deleted.</summary>
    private async Task OfferRecoveryAsync()
    {
        foreach (var copy in Recovery.Pending())
        {
            var answer = await Ui.Ask(this, "Recover unsaved work",
                $"DrasaLix closed before the changes to {copy.Name} were saved. A copy was kept at {copy.SavedAt:g}. Open it?",
                "Open the Copy", "Delete It", allowCancel: true);
            if (answer == Ui.Answer.Cancel) return;
            if (answer == Ui.Answer.No)
            {
                Recovery.Delete(copy.File);
                continue;
            }
            try
            {
                // Opened as unsaved work, so saving asks where it goes rather than writing into the recovery folder.
                var doc = EditorDocument.FromDocument(NativeFile.Load(copy.File), unsaved: true);
                if (!await ConfirmDiscard() || !await LoadAdmittedAsync(doc)) return;
                _recoveryFile = copy.File;
                ReconnectRecipients();
                ShowAtStartZoom();
                Say($"Recovered {copy.Name}. Save it to keep it.");
            }
            catch (Exception ex)
            {
                AppLog.Write("Recover " + copy.File, ex);
                await Ui.Info(this, "Could not recover the copy", ex.Message);
            }
            return;
        }
    }

    /// <summary>File ▸ Export: the publication as PDF, Word, PowerPoint or PNG pictures.</summary>
    private async Task ExportAsync(OutputFormat format)
    {
        _m.EndTextEditing();
        var (kind, ext) = format switch
        {
            OutputFormat.Pdf => ("PDF", "pdf"),
            OutputFormat.Docx => ("Word document", "docx"),
            OutputFormat.Pptx => ("PowerPoint", "pptx"),
            _ => ("PNG pictures", "png"),
        };
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export as " + kind,
            SuggestedFileName = Path.GetFileNameWithoutExtension(DocName()) + "." + ext,
            DefaultExtension = ext,
            FileTypeChoices = new[] { new FilePickerFileType(kind) { Patterns = new[] { "*." + ext } } },
            SuggestedStartLocation = await PublicationFolderAsync(),
            ShowOverwritePrompt = true,
        });
        if (file?.TryGetLocalPath() is not { } path) return;
        try
        {
            var written = Exporter.Export(_m.Doc, path, format);
            Say(written.Count == 1 ? "Exported " + Path.GetFileName(written[0])
                : $"Exported {written.Count} files into {Path.GetDirectoryName(path)}");
        }
        catch (Exception e)
        {
            AppLog.Write("Export " + format, e);
            await Ui.Info(this, "Could not export", e.Message);
        }
    }

    /// <summary>Each page as a JPEG or PNG picture at 300 dpi, into a folder, for photo printing.</summary>
    private async Task SaveForPhotoPrintingAsync()
    {
        _m.EndTextEditing();
        var answer = await Ui.Ask(this, "Photo Print Files",
            "Each page is saved as a picture at 300 dots per inch. JPEG suits most photo services and kiosks; PNG keeps every detail but makes bigger files.",
            "JPEG", "PNG", allowCancel: true);
        if (answer == Ui.Answer.Cancel) return;
        var folder = await PickFolderAsync("Save the photo print files in");
        if (folder == null) return;
        try
        {
            var written = PhotoExport.Write(_m.Doc, folder, answer == Ui.Answer.Yes, 300);
            Say($"Saved {written.Count} picture{(written.Count == 1 ? "" : "s")} in {folder}");
        }
        catch (Exception e)
        {
            AppLog.Write("Photo print files", e);
            await Ui.Info(this, "Could not save the pictures", e.Message);
        }
    }

    /// <summary>Where pickers start: the open publication's folder, else Documents.</summary>
    private async Task<IStorageFolder?> PublicationFolderAsync()
    {
        try
        {
            var dir = Path.GetDirectoryName(_m.Doc.Path ?? _m.Doc.ImportedFrom ?? "");
            return !string.IsNullOrEmpty(dir) && Directory.Exists(dir)
                ? await StorageProvider.TryGetFolderFromPathAsync(dir)
                : await StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);
        }
        catch (Exception) { return null; }
    }

    /// <summary>A folder chosen by the user, or `null`.</summary>
    private async Task<string?> PickFolderAsync(string title)
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title, AllowMultiple = false, SuggestedStartLocation = await PublicationFolderAsync(),
        });
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    /// <summary>Insert ▸ Pictures: picture files onto the current page.</summary>
    private async Task InsertPictureAsync()
    {
        _m.EndTextEditing();
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Insert Pictures",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Pictures") { Patterns = PictureExtensions.Select(x => "*" + x).ToArray() } },
        });
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0) InsertPictureFiles(paths);
    }
}
