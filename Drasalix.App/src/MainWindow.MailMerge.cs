using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Drasalix.Core.Ir;
using Drasalix.Editor;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    // ---------- Merge ------------------------------------------------------

    /// <summary>IMAGE fields of the current list (for pictures that change per recipient).</summary>
    private IEnumerable<object> PictureFieldItems()
    {
        if (_merge == null)
        {
            yield return Rb.Item("Select recipients first", () => _ = SelectRecipientsAsync());
            yield break;
        }
        // One selected picture → assign one of its columns to IT; otherwise place a new one.
        var sel = _m.SelectedElements.FirstOrDefault();
        // Assigning a column needs exactly one selected picture. With several selected, or none,
        // the items offer to place new pictures.
        if (sel is ImageElement pic && _m.SelectedElements.Count() == 1)
        {
            var id = pic.Id;
            foreach (var f in _merge.Fields)
            {
                // Each closure gets its own copy of the field name from the loop.
                var field = f;
                yield return Rb.Item("This picture comes from «" + field + "»", () =>
                {
                    Drasalix.Editor.Operations.SetPictureField(_m.Doc, id, field);
                    _m.Notify();
                    Say("The selected picture now shows each record's file from «" + field
                        + "» when you merge (Preview Sheet shows them).");
                }, check: string.Equals(pic.MergeField, field, StringComparison.OrdinalIgnoreCase));
            }
            if (pic.MergeField != null)
                yield return Rb.Item("Make it an ordinary picture again", () =>
                {
                    Drasalix.Editor.Operations.SetPictureField(_m.Doc, id, null);
                    _m.Notify();
                });
            yield break;
        }
        foreach (var f in _merge.Fields)
        {
            var field = f;
            yield return Rb.Item("Insert a «" + field + "» picture",
                () => InsertPictureField(field));
        }
    }

    private void InsertPictureField(string field)
    {
        if (_m.ShowMaster) { Say("Picture fields go on a publication page."); return; }
        _m.EndTextEditing();
        var page = _m.DocumentPage;
        // The picture goes in the first place the records will fill (or the whole page).
        var area = Drasalix.Editor.Catalogue.Of(_m.Doc.Doc);
        // The catalogue's first cell is used only when the catalogue sits on this page. Otherwise
        // the whole page is the box.
        RectEmu box = area != null && area.PageId == page.Id
            ? area.Cell(0)
            : new RectEmu(0, 0, page.Width, page.Height);
        // The picture is at most 1,371,600 EMU (1.5 in) wide and 90% of the box. Its height is 3/4
        // of that width, capped at 90% of the box height. The width is then cut back to keep 4:3.
        // For example, a 1 in tall cell gives h = 822,960 and w = 1,097,280.
        long w = Math.Min(1_371_600L, box.Width * 9 / 10);
        long h = Math.Min(w * 3 / 4, box.Height * 9 / 10);
        w = Math.Min(w, h * 4 / 3);
        // Centres the picture in the box.
        var rect = new RectEmu(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
        var id = Drasalix.Editor.Operations.InsertPictureField(_m.Doc, page, field, rect);
        _m.Select([id], false);
        _m.Notify();
        Say("Picture field «" + field + "»: each record shows the picture file named in that column "
            + "(a full path, or a path from the list's folder). Move and size it like any picture.");
    }

    /// Read the list again when its file changed on disk.
    /// The include/exclude choices carry over; returns whether anything changed.
    private bool RefreshRecipients()
    {
        var src = _merge;
        if (src == null) return false;
        try
        {
            // Reading the list again only happens when the file's write time differs from the one
            // recorded at load time. Calling this from every UI update therefore costs one file
            // check, not a reload.
            if (!File.Exists(src.Path) || File.GetLastWriteTimeUtc(src.Path) == _mergeStamp) return false;
            // The stamp is read before the load. If the file changes while it is being read, the
            // next check sees a newer time and reads it again.
            var stamp = File.GetLastWriteTimeUtc(src.Path);
            var fresh = MergeSource.Load(src.Path, src.Sheet);
            // Same person count: keep who was left out. A different count: everyone is back in.
            if (fresh.Records.Count == src.Records.Count)
                for (int i = 0; i < src.Included.Count; i++) fresh.Included[i] = src.Included[i];
            _merge = fresh;
            _mergeStamp = stamp;
            // Moves the preview position back inside the new count of included records, so the "n
            // of m" caption and the record shown stay valid. With no one included, the position is
            // 0.
            _mergePos = Math.Clamp(_mergePos, 0, Math.Max(0, fresh.IncludedIndexes.Count() - 1));
            Say($"The list {Path.GetFileName(fresh.Path)} has changed and was read again: {fresh.Records.Count} recipients.");
            return true;
        }
        catch (Exception ex) { AppLog.Write("Refresh recipient list " + src.Path, ex); return false; }
    }

    private IEnumerable<object> MergeFieldItems()
    {
        if (_merge == null)
        {
            yield return Rb.Item("Select recipients first", () => _ = SelectRecipientsAsync());
            yield break;
        }
        foreach (var f in _merge.Fields)
        {
            var field = f;
            yield return Rb.Item(field, () => InsertMergeText(MailMerge.Token(field)));
        }
    }

    /// <summary>
    /// Place a merge field or the Address Block where the caret is in the text box being
    /// edited — or, with a text box selected, in that box.
    /// </summary>
    private void InsertMergeText(string text)
    {
        var s = _m.Editing;
        if (s == null || !s.IsAlive)
        {
            // Not editing: a selected text box takes the text.
            var frame = _m.SelectedElements.FirstOrDefault() as TextFrameElement;
            if (frame != null) s = _m.BeginTextEditing(frame);
            else { Say("Click in a text box where the field should go, then choose the field."); return; }
        }
        s.Paste(text);
        _m.Notify();
        _canvas.Focus();
    }

    private void InsertAddressBlock()
    {
        if (_merge == null) { Say("Select recipients first (Mail Merge → Select Recipients)."); return; }
        InsertMergeText(MailMerge.AddressBlock(_merge));
    }

    /// <summary>Mail Merge → Select Recipients…: an Excel workbook (one of its sheets) or a CSV/TSV list.</summary>
    private async Task SelectRecipientsAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select a recipient list",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Excel and text lists") { Patterns = new[] { "*.xlsx", "*.xlsm", "*.csv", "*.txt", "*.tsv" } },
                FilePickerFileTypes.All,
            },
        });
        if (picked.Count == 0) return;
        var path = picked[0].TryGetLocalPath();
        if (path == null) return;

        var sheets = MergeSource.Sheets(path);
        string? sheet = sheets.Count > 0 ? sheets[0] : null;
        if (sheets.Count > 1)
        {
            sheet = await Dialogs.ChooseSheet(this, sheets);
            if (sheet == null) return;
        }
        await LoadRecipients(path, sheet);
    }

    /// <param name="quiet">Set when a publication reconnects its list: no undo step
    /// and no messages.</param>
    private async Task LoadRecipients(string path, string? sheet, bool quiet = false)
    {
        try
        {
            // The write time is read before the load, so a change made during the load counts as
            // new on the next refresh.
            var stamp = File.GetLastWriteTimeUtc(path);
            _merge = MergeSource.Load(path, sheet);
            _mergeStamp = stamp;
            _mergePos = 0;
            // A user's connection is one undo step. A reconnect on open writes the same keys
            // without an undo step, so opening a publication does not leave it edited.
            if (!quiet) _m.Doc.Edit("Connect recipient list", () =>
            {
                _m.Doc.Doc.Metadata[MergeSourceKey] = path;
                if (sheet != null) _m.Doc.Doc.Metadata[MergeSheetKey] = sheet;
                else _m.Doc.Doc.Metadata.Remove(MergeSheetKey);
            });
            else
            {
                _m.Doc.Doc.Metadata[MergeSourceKey] = path;
                if (sheet != null) _m.Doc.Doc.Metadata[MergeSheetKey] = sheet;
                else _m.Doc.Doc.Metadata.Remove(MergeSheetKey);
            }
            // Match the publication's fields to the list's column names.
            var renamed = MailMerge.MapFields(_m.Doc.Doc, _merge);
            if (renamed.Count > 0)
                MailMerge.RenameFields(_m.Doc, renamed);
            if (!quiet) Say($"Connected {Path.GetFileName(path)}: {_merge.Records.Count} recipients, fields "
                + string.Join(", ", _merge.Fields.Take(6)) + (_merge.Fields.Count > 6 ? "…" : "") + "."
                + (renamed.Count > 0
                    ? "  Matched to your columns: "
                        + string.Join(", ", renamed.Select(r => $"«{r.Item1}» → «{r.Item2}»")) + "."
                    : ""));
            // Runs after the metadata and renames, so the preview reads the fields as they now
            // stand.
            UpdateMergeUi();
        }
        catch (Exception ex)
        {
            if (!quiet) await Ui.Info(this, "Could not read the list", ex.Message);
        }
    }

    /// <summary>Bring the connected list in line with what the open publication says.</summary>
    private void SyncMergeWithDocument()
    {
        // Guards against re-entry while the metadata is being brought in line, in case a metadata
        // change triggers this sync again.
        if (_syncingMerge) return;
        var meta = _m.Doc.Doc.Metadata;
        meta.TryGetValue(MergeSourceKey, out var advertised);
        _syncingMerge = true;
        try
        {
            if (advertised == null && _merge != null)
            {
                _merge = null;
                _mergePreview = false;
                UpdateMergeUi();
                return;
            }
            // Reloads only when the named file exists and differs from the connected path,
            // compared without regard to case. A missing file leaves any current list as it is.
            if (advertised != null && File.Exists(advertised)
                && (_merge == null || !string.Equals(_merge.Path, advertised, StringComparison.OrdinalIgnoreCase)))
                _ = LoadRecipients(advertised, meta.GetValueOrDefault(MergeSheetKey), quiet: true);
        }
        finally
        {
            _syncingMerge = false;
        }
    }

    /// <summary>Reconnect the list the opened publication names.</summary>
    private void ReconnectRecipients()
    {
        // Clears the old list first. A publication whose named file is gone then opens with no
        // list, not with the previous publication's list.
        _merge = null;
        _mergePreview = false;
        if (_m.Doc.Doc.Metadata.TryGetValue(MergeSourceKey, out var advertised) && File.Exists(advertised))
            _ = LoadRecipients(advertised, _m.Doc.Doc.Metadata.GetValueOrDefault(MergeSheetKey), quiet: true);
        UpdateMergeUi();
    }

    private void RemoveRecipients()
    {
        _merge = null;
        _m.Doc.Edit("Remove recipient list", () =>
        {
            _m.Doc.Doc.Metadata.Remove(MergeSourceKey);
            _m.Doc.Doc.Metadata.Remove(MergeSheetKey);
        });
        SetMergePreview(false);
    }

    private async Task EditRecipientsAsync()
    {
        if (_merge == null) { await SelectRecipientsAsync(); if (_merge == null) return; }
        RefreshRecipients();
        await Dialogs.RecipientList(this, _merge);
        // The recipient dialog can exclude records, so the position is clamped to the new included
        // count.
        _mergePos = Math.Min(_mergePos, Math.Max(0, _merge.IncludedIndexes.Count() - 1));
        UpdateMergeUi();
    }

    private void SetMergePreview(bool on)
    {
        if (on && _merge == null) { Say("Select recipients first (Mail Merge → Select Recipients)."); on = false; }
        _mergePreview = on;
        UpdateMergeUi();
    }

    private void GoRecord(int pos)
    {
        if (_merge == null) return;
        var n = _merge.IncludedIndexes.Count();
        _mergePos = Math.Clamp(pos, 0, Math.Max(0, n - 1));
        // Moving to a record turns the preview on.
        if (!_mergePreview) _mergePreview = true;
        UpdateMergeUi();
    }

    /// <summary>Point the model at the current record (or none) and show where the
    /// preview is.</summary>
    private void UpdateMergeUi()
    {
        // Every UI update first checks whether the list file changed on disk.
        RefreshRecipients();
        var included = _merge?.IncludedIndexes.ToList() ?? new List<int>();
        if (_mergePreview && _merge != null && included.Count > 0)
        {
            // The position is clamped again here because the included set can shrink between
            // updates, for example after the list is read again.
            var rec = included[Math.Clamp(_mergePos, 0, included.Count - 1)];
            var src = _merge;
            // Worked out once per update and captured with the source and the record, so the value
            // lookup does not reread the model.
            var blank = MailMerge.UsesList(_m.Doc.Doc, src);
            _m.MergeValue = f => MailMerge.ValueForOutput(src, rec, f, blank);
            _recordText.Text = $"{_mergePos + 1} of {included.Count}";
        }
        else
        {
            _m.MergeValue = null;
            _recordText.Text = _merge == null ? "—" : $"{included.Count} recipients";
        }
        if (_previewToggle != null) _previewToggle.IsChecked = _mergePreview && _merge != null;
        _m.Notify();
    }

    /// <summary>Finish the merge: show the merged records, and open Print when asked.</summary>
    private void FinishMerge(bool toPrint)
    {
        if (_merge == null) return;
        _mergePreview = true;
        UpdateMergeUi();
        if (toPrint) ShowBackstage("Print");
    }

    /// <summary>Write the merge into a new, unsaved publication as ordinary pages; the
    /// open file is untouched and the new one carries no link back to the list.</summary>
    private async Task MergeToNewPublicationAsync()
    {
        if (_merge == null || !await ConfirmDiscard()) return;
        RefreshRecipients();
        var src = _merge;
        var missing = new List<string>();
        var merged = await Task.Run(() =>
        {
            // Runs on the thread pool. The missing list collects picture files that could not be
            // found, and it is reported after the merge.
            var d = MailMerge.MergedPublication(_m.Doc, src, missing);
            // The new publication keeps neither the list nor the catalogue area.
            d.Metadata.Remove(MergeSourceKey);
            d.Metadata.Remove("drasalix:catalogue");
            // The merged pages hold each record's own picture: drop the picture-field markers.
            foreach (var img in d.Pages.Concat(d.MasterPages)
                .SelectMany(p => Drasalix.Core.Engine.Normalizer.Flatten(p.Elements)).OfType<ImageElement>())
                img.MergeField = null;
            return d;
        });
        // The new document is loaded and then treated like an opened file. Reconnecting finds no
        // list key and leaves the merge empty.
        if (!await LoadAdmittedAsync(EditorDocument.FromDocument(merged, true))) return;
        ReconnectRecipients();
        ShowAtStartZoom();
        Say($"Merged {merged.Pages.Count} page(s) into a new publication. Save it to keep it.");
        SayMissingPictures(missing);
    }

    /// <summary>A tile for each known label sheet.</summary>
    // ---------- Labels and starters ----------------------------------------

    private Avalonia.Controls.Control LabelTiles(Action<LabelSheet> pick)
    {
        var panel = new WrapPanel();
        foreach (var l in LabelSheet.All)
        {
            var label = l;
            panel.Children.Add(Backstage.Tile("Labels", label.Name,
                label.Use + $" ({label.LabelW:0.##} × {label.LabelH:0.##} in)", () => pick(label), 170));
        }
        return panel;
    }

    private async Task NewLabelsDocument(Drasalix.Editor.LabelSheet l)
    {
        if (!await ConfirmDiscard()) return;
        // Label size in inches times 914,400 EMU per inch. For example, 2.625 in becomes 2,400,300
        // EMU.
        if (!await LoadAdmittedAsync(EditorDocument.New(
            (long)Math.Round(l.LabelW * Emu.PerInch), (long)Math.Round(l.LabelH * Emu.PerInch)))) return;
        ReconnectRecipients();
        UseLabels(l, addTextBox: true); // with a spare text box on the label
    }

    /// <summary>A starter publication and the print layout that goes with it
    /// (labels, or one per page).</summary>
    private async Task NewFromStarterAsync(Drasalix.Editor.Templates.Starter starter)
    {
        if (!await ConfirmDiscard()) return;
        if (!await LoadAdmittedAsync(starter.Build())) return;
        ReconnectRecipients();
        if (starter.Labels != null)
        {
            _print.Layout = PrintLayout.Labels;
            _print.Labels = starter.Labels;
        }
        else
            _print.Layout = PrintLayout.OnePerSheet;
        RememberPrintLayout();
        ShowAtStartZoom();
        Say(starter.Name + ": connect a list with the columns " + starter.Columns
            + " (Mail Merge → Select Recipients), then Preview Results.");
    }

    /// <summary>A design from the authored catalogue, ready to type over.</summary>
    private async Task NewFromDesignAsync(Drasalix.Editor.StarterDesigns.Design design)
    {
        if (!await ConfirmDiscard()) return;
        if (!await LoadAdmittedAsync(design.Build())) return;
        ReconnectRecipients();
        _print.Layout = Drasalix.Editor.PrintLayout.OnePerSheet;
        RememberPrintLayout();
        ShowAtStartZoom();
        Say(design.Name + ": type over the [bracketed words]. Save it as your own file (Ctrl+S).");
    }

    /// <summary>Sheet Preview: the merged records laid out on the sheet, one sheet at a
    /// time, with Print beside them.</summary>
    private async Task PreviewSheetAsync()
    {
        if (_merge == null) { Say("Select recipients first (Mail Merge → Select Recipients)."); return; }
        _m.EndTextEditing();
        _mergePreview = true;
        UpdateMergeUi();

        // Merge and lay out on the thread pool, with the print settings (labels on their sheet).
        var merge = _merge;
        var sheets = await Task.Run(() => Drasalix.Editor.PrintPlanner.Plan(MailMerge.MergedPages(_m.Doc, merge), _print));
        // Nothing to show when no slot fits, so no empty dialog opens.
        if (sheets.Count == 0) return;
        int at = 0;

        var dlg = new Window { Title = "Sheet Preview", Width = 760, Height = 820,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        var image = new Avalonia.Controls.Image { Stretch = Stretch.Uniform, Margin = new(12) };
        var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 220,
            TextAlignment = Avalonia.Media.TextAlignment.Center };
        void Show()
        {
            using var bmp = Drasalix.Editor.PrintPlanner.RenderPreview(sheets[at], 736, 760);
            image.Source = Ui.ToBitmap(bmp);
            caption.Text = $"Sheet {at + 1} of {sheets.Count}";
        }
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8, Margin = new(0, 0, 0, 12) };
        bar.Children.Add(Ui.Btn("◀ Previous", () => { at = Math.Max(0, at - 1); Show(); }, null, 100));
        bar.Children.Add(caption);
        bar.Children.Add(Ui.Btn("Next ▶", () => { at = Math.Min(sheets.Count - 1, at + 1); Show(); }, null, 100));
        bar.Children.Add(Ui.Btn("Print…", () => { dlg.Close(); ShowBackstage("Print"); }, null, 90));
        bar.Children.Add(Ui.Btn("Close", dlg.Close, null, 80));
        var outer = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        outer.Children.Add(bar);
        outer.Children.Add(new Border { Background = Look.Workspace, Child = image });
        dlg.Content = outer;
        Show();
        await dlg.ShowDialog(this);
        _canvas.Focus();
    }

    /// <summary>Merge to PDF: every included record laid out for print in one PDF; the
    /// open file is untouched.</summary>
    private async Task MergeToPdfAsync()
    {
        if (_merge == null) return;
        _mergePreview = true;
        UpdateMergeUi();
        await SavePrintPdfAsync(Drasalix.Editor.PrintPlanner.Plan(PrintPages(), _print), " - merged");
    }

    /// <summary>Print as labels: keep the label print settings and make the page the
    /// label's size, so the page IS a label and the editor shows what prints.
    /// <paramref name="addTextBox"/> adds a text box inset on the label.</summary>
    private void UseLabels(Drasalix.Editor.LabelSheet l) => UseLabels(l, addTextBox: false);

    private void UseLabels(Drasalix.Editor.LabelSheet l, bool addTextBox)
    {
        // A catalogue area already puts several records on a page; labels would do the
        // same, so the two are not combined.
        if (Drasalix.Editor.Catalogue.Of(_m.Doc.Doc) != null)
        {
            Say("This publication has a catalogue area, which already puts several records on a page. "
                + "Remove it (Mail Merge → Catalogue Area → Remove Area) to print labels.");
            return;
        }
        long wEmu = (long)Math.Round(l.LabelW * Emu.PerInch);
        long hEmu = (long)Math.Round(l.LabelH * Emu.PerInch);
        var page = _m.DocumentPage;
        // The page is resized only when it differs, so applying the same label again adds no
        // resize.
        if (page.Width != wEmu || page.Height != hEmu) ApplyPageSize(wEmu, hEmu);
        if (addTextBox)
        {
            // Inset of one twelfth of the shorter side on every edge. For example, a 1 in tall
            // label gets a 76,200 EMU inset.
            long inset = Math.Min(wEmu, hEmu) / 12;
            // The text box starts empty, so the user types or inserts fields into it.
            var id = Drasalix.Editor.Operations.InsertTextBox(_m.Doc, _m.Page,
                new RectEmu(inset, inset, wEmu - 2 * inset, hEmu - 2 * inset), "");
            _m.Select([id], false);
        }
        _print.Layout = PrintLayout.Labels;
        _print.Labels = l;
        RememberPrintLayout();
        ShowAtStartZoom(); // the label fills the window
        Say($"Labels: {l.Name}, {l.PerSheet} per sheet. Add a recipient list (Mail Merge) to print one label per recipient.");
    }

    // ---------- Mini text toolbar ------------------------------------------

    /// <summary>A compact formatting bar shown right above the selection: font, size,
    /// bold/italic/underline, colour and alignment.</summary>
    private Border BuildMiniToolbar()
    {
        var t = NewTextControls();
        t.Font.Width = 132;
        var mini = new Border
        {
            Background = Brushes.White,
            BorderBrush = Look.RibbonLine,
            BorderThickness = new(1),
            CornerRadius = new(5),
            Padding = new(5, 4),
            BoxShadow = BoxShadows.Parse("0 2 8 0 #40000000"),
            IsVisible = false,
        };
        mini.Child = Rb.Stack(new Control[]
        {
            Rb.Row(new Control[]
            {
                t.Font, t.Size,
                Rb.Small("FontBigger", null, () => FormatText("Font size",
                    s => s with { FontSizePt = Math.Min(400d, s.FontSizePt + Step(s.FontSizePt)) }), "Grow font (Ctrl+])"),
                Rb.Small("FontSmaller", null, () => FormatText("Font size",
                    s => s with { FontSizePt = Math.Max(1d, s.FontSizePt - Step(s.FontSizePt)) }), "Shrink font (Ctrl+[)"),
            }),
            Rb.Row(new Control[]
            {
                t.Bold, t.Italic, t.Underline, t.Color,
                new Border { Width = 8 },
                t.Align[0], t.Align[1], t.Align[2], t.Align[3],
            }),
        });
        return mini;
    }

    private void ShowMiniToolbar()
    {
        var sel = _canvas.SelectionRectDip();
        Point? corner = sel.HasValue ? _canvas.TranslatePoint(sel.Value.TopLeft, _overlay) : null;
        // No selection, or a point that cannot be mapped to the overlay, hides the bar.
        if (sel == null || corner == null) { HideMiniToolbar(); return; }
        var rect = sel.Value;
        var p = corner.Value;
        _mini.IsVisible = true;
        // Measured after it is made visible, so the size is known before placing it.
        _mini.Measure(Size.Infinity);
        var size = _mini.DesiredSize;
        // The top edge of the scroll view in overlay coordinates. The bar flips below the
        // selection rather than cover the ruler area above it.
        var top = _scroll.TranslatePoint(new Point(0, 0), _overlay)?.Y ?? 0d;
        // Keeps a 4 px margin from both sides of the overlay. The max stops the range from
        // inverting when the overlay is narrower than the bar.
        var x = Math.Clamp(p.X, 4d, Math.Max(4d, _overlay.Bounds.Width - size.Width - 4d));
        var y = p.Y - size.Height - 10d;
        // Above the selection; below it when there is no room there.
        if (y < top + 2d) y = p.Y + rect.Height + 10d;
        Canvas.SetLeft(_mini, x);
        Canvas.SetTop(_mini, y);
    }

    private void HideMiniToolbar()
    {
        _mini.IsVisible = false;
    }

    private List<PageRef> PreviewPages()
    {
        var merged = MergedPages();
        // The merged pages are used when a merge preview is active. Otherwise a print copy of the
        // document is used.
        if (merged != null) return merged;
        var copy = PrintPlanner.PrintCopy(_m.Doc);
        return copy.Pages.Select(p => new PageRef(copy, p)).ToList();
    }
}
