/*
 * Handles the window's formatting, insert, page and clipboard commands, each turning a menu or key
 * action into a change to the open document model `_m`. Most formatting commands choose their
 * target in a fixed order: a selected block of table cells, then a live text-editing session, then
 * the selected frames and tables. Changes made here through `_m.Doc.Edit` run under a named step.
 * Copy stores selected objects in the shared `AppModel.ObjectClipboard` and records in `_clipText`
 * the text it put on the system clipboard. Paste compares against that record to judge whether
 * another app has copied something newer. Commands that replace the document call ConfirmDiscard
 * first and stop when it returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Styling;
using Avalonia.Threading;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Readers.Pub;
using Page = Drasalix.Core.Ir.Page;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Applies a run-style change to the first matching target and then returns. While `_syncing`
    /// is set it does nothing, so toolbar state being filled in from the selection does not restyle
    /// text. For a cell block, every uncovered cell with paragraphs in the block is restyled from
    /// its start to its end, and each row is regrown afterwards.
    /// </summary>
    private void FormatText(string name, Func<RunStyle, RunStyle> change)
    {
        if (_syncing)
            return;
        if (_m.Cells is { } block && _m.Doc.Find(block.Id) is TableElement tbl)
        {
            _m.Doc.Edit(name, () =>
            {
                // Looked up again by id inside the edit callback; the cast relies on the check
                // above having found a TableElement under that id.
                var t = (TableElement)_m.Doc.Find(block.Id)!;
                // Row1 and Col1 are inclusive, and the Count bounds clip the block to the table;
                // e.g. Row0 = 1 and Row1 = 3 on a three-row table visit rows 1 and 2 only.
                for (var r = block.Range.Row0; r <= block.Range.Row1 && r < t.Rows.Count; r++)
                {
                    for (var c = block.Range.Col0; c <= block.Range.Col1 && c < t.Rows[r].Cells.Count; c++)
                    {
                        var cell = t.Rows[r].Cells[c];
                        if (cell is null || cell.Covered || cell.Paragraphs is not { Count: > 0 } paras)
                            continue;
                        TextModel.ApplyStyle(cell.Paragraphs, new TextPos(0, 0),
                            TextModel.End(cell.Paragraphs), change);
                    }
                    // Restyled text can change height, so every row the block touches is grown
                    // after its cells are done.
                    CellTarget.GrowRow(t, r);
                }
            });
            _canvas.Focus();
            return;
        }
        // A live session formats its own selection; Notify then tells the model that something
        // changed.
        if (_m.Editing is { IsAlive: true } sess)
        {
            sess.Format(name, change);
            _m.Notify();
            _canvas.Focus();
            return;
        }
        // Each selected frame is mapped to the id HeadOf returns and duplicates are removed, so
        // frames that share a head are restyled once.
        var frames = _m.SelectedElements.OfType<TextFrameElement>()
            .Select(f => _m.Doc.Text.HeadOf(f).Id).Distinct().ToList();
        var tables = _m.SelectedElements.OfType<TableElement>().Select(t => t.Id).ToList();
        // With nothing styleable selected, no edit step is recorded.
        if (frames.Count == 0 && tables.Count == 0)
            return;
        _m.Doc.Edit(name, () =>
        {
            foreach (var id in frames)
                if (_m.Doc.Find(id) is TextFrameElement f)
                    TextModel.ApplyStyle(f.Paragraphs, new TextPos(0, 0),
                        TextModel.End(f.Paragraphs), change);
            foreach (var id in tables)
                if (_m.Doc.Find(id) is TableElement t)
                {
                    // A whole selected table is restyled cell by cell, skipping cells without
                    // paragraphs, and then every row is regrown.
                    foreach (var cell in t.Rows.SelectMany(r => r.Cells)
                                              .Where(c => c.Paragraphs.Count > 0))
                        TextModel.ApplyStyle(cell.Paragraphs, new TextPos(0, 0),
                            TextModel.End(cell.Paragraphs), change);
                    for (var r = 0; r < t.Rows.Count; r++)
                        CellTarget.GrowRow(t, r);
                }
        });
    }

    /// <summary>
    /// Sets paragraph alignment, trying the same targets in the same order as FormatText. Unlike
    /// FormatText, a selected table outside a cell block is not aligned; only text frames are.
    /// </summary>
    private void SetAlign(TextAlign a)
    {
        if (_syncing)
            return;
        if (_m.Cells is { } block && _m.Doc.Find(block.Id) is TableElement tbl)
        {
            _m.Doc.Edit("Align", () =>
            {
                var t = (TableElement)_m.Doc.Find(block.Id)!;
                for (var r = block.Range.Row0; r <= block.Range.Row1 && r < t.Rows.Count; r++)
                    for (var c = block.Range.Col0; c <= block.Range.Col1 && c < t.Rows[r].Cells.Count; c++)
                        foreach (var p in t.Rows[r].Cells[c].Paragraphs)
                            p.Align = a;
            });
            _canvas.Focus();
            return;
        }
        if (_m.Editing is { IsAlive: true } sess)
        {
            sess.FormatParagraphs("Align", p => p.Align = a);
            _m.Notify();
            _canvas.Focus();
            return;
        }
        var frames = _m.SelectedElements.OfType<TextFrameElement>()
            .Select(f => _m.Doc.Text.HeadOf(f).Id).Distinct().ToList();
        if (frames.Count == 0)
            return;
        _m.Doc.Edit("Align", () =>
        {
            foreach (var id in frames)
                if (_m.Doc.Find(id) is TextFrameElement f)
                    foreach (var p in f.Paragraphs)
                        p.Align = a;
        });
    }
    /// <summary>
    /// Refuses to remove the only page. Text editing is ended before the page goes. The index is
    /// then clamped to the new last page; e.g. deleting index 4 of 5 pages leaves 4 pages and shows
    /// index 3.
    /// </summary>
    private void DeletePage()
    {
        if (_m.Doc.Doc.Pages.Count <= 1)
        {
            Say("A publication needs at least one page, so this page cannot be deleted.");
            return;
        }
        var index = _m.PageIndex;
        _m.EndTextEditing();
        Operations.DeletePage(_m.Doc, index);
        _m.GoToPage(Math.Min(index, _m.Doc.Doc.Pages.Count - 1));
        RefreshThumbnails(force: true);
    }

    /// <summary>
    /// In a session, only the paragraphs TextModel.ParagraphsIn gives for the selection's two ends
    /// are toggled; otherwise every paragraph of each selected frame's head is toggled.
    /// </summary>
    private void ToggleBullets()
    {
        if (_m.Editing is { IsAlive: true } sess)
        {
            var (f, t) = sess.Selection;
            _m.Doc.Edit("Bullets", () => MoreOperations.ToggleBullets(TextModel.ParagraphsIn(sess.Story, f, t)));
            _canvas.Focus();
            return;
        }
        var heads = _m.SelectedElements.OfType<TextFrameElement>()
            .Select(f => _m.Doc.Text.HeadOf(f).Id).Distinct().ToList();
        if (heads.Count == 0)
            return;
        _m.Doc.Edit("Bullets", () =>
        {
            foreach (var id in heads)
                if (_m.Doc.Find(id) is TextFrameElement f)
                    MoreOperations.ToggleBullets(f.Paragraphs);
        });
    }

    /// <summary>
    /// Crop mode toggles only while the first selected element is a picture, even when turning it
    /// off. The empty message clears the crop hint on leaving the mode.
    /// </summary>
    private void ToggleCrop()
    {
        if (_m.SelectedElements.FirstOrDefault() is not ImageElement)
        {
            Say("Select a picture to crop it.");
            return;
        }
        _m.CropMode = !_m.CropMode;
        _m.Notify();
        Say(_m.CropMode
            ? "Crop: drag the black handles to cut the picture. Choose Crop again when done."
            : "");
    }

    /// <summary>
    /// Acts on the first selected picture. A pick with no local path is ignored, and a failure from
    /// ReplacePicture is shown in a dialog instead of being thrown.
    /// </summary>
    private async Task ChangePictureAsync()
    {
        if (_m.SelectedElements.FirstOrDefault() is not ImageElement img)
        {
            Say("Select a picture first.");
            return;
        }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Change Picture",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Pictures")
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.tif", "*.tiff", "*.wmf", "*.emf", "*.webp" },
                },
            },
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
            return;
        try
        {
            MoreOperations.ReplacePicture(_m.Doc, img.Id, path);
        }
        catch (Exception e)
        {
            await Ui.Info(this, "Could not change the picture", e.Message);
        }
    }

    private async Task EditWordArtAsync(TextFrameElement w)
    {
        // The text is edited as one string with a newline per paragraph. A cancelled dialog (null)
        // or unchanged text records no edit step.
        var current = string.Join("\n", w.Paragraphs.Select(p => p.Text));
        var text = await Dialogs.WordArtText(this, current);
        if (text == null || text == current)
            return;
        var id = w.Id;
        _m.Doc.Edit("Edit WordArt text", () =>
        {
            if (_m.Doc.Find(id) is not TextFrameElement f)
                return;
            // Every new paragraph takes the style of the first non-empty run and the first
            // paragraph's alignment, falling back to the default style and centred, so mixed
            // formatting becomes uniform.
            var style = f.Paragraphs.SelectMany(p => p.Runs).FirstOrDefault(r => r.Text.Length > 0)?.Style
                        ?? TextModel.DefaultStyle;
            var align = f.Paragraphs.FirstOrDefault()?.Align ?? TextAlign.Center;
            // CRLF is normalised first so Windows line breaks leave no stray carriage return at
            // the end of each line.
            f.Paragraphs = text.Replace("\r\n", "\n").Split('\n')
                .Select(line => new Paragraph
                {
                    Align = align,
                    Runs = { new Run { Text = line, Style = style } },
                })
                .ToList();
        });
    }

    private async Task InsertTableAsync()
    {
        // A cancelled dialog gives no tuple and ends the command.
        if (await Dialogs.InsertTable(this) is not var (rows, cols))
            return;
        var page = _m.Page;
        // Width is one and a half inches per column, capped at three quarters of the page; e.g. 4
        // columns want 6 inches, while an 8.5-inch page caps at 6.375, so 6 inches are used.
        var w = Math.Min(page.Width * 3 / 4, Units.EmuPerInch * cols * 3 / 2);
        var h = 274320L * rows;
        var spot = FreeSpot(page, w, h);
        var id = MoreOperations.InsertTable(_m.Doc, page, spot, rows, cols);
        _m.Select(new[] { id }.AsReadOnly(), false);
        _m.NotifyInserted();
    }

    /// <summary>The middle of the page, or, when that is taken, just under the content.</summary>
    private static RectEmu FreeSpot(Page p, long w, long h)
    {
        // The centred spot is used when no element's bounds touch it. That includes an empty page,
        // so the Max below never runs on an empty element list.
        var centre = new RectEmu((p.Width - w) / 2, (p.Height - h) / 2, w, h);
        if (p.Elements.All(e => !Intersects(e.Bounds, centre)))
            return centre;
        // Otherwise the table goes a fixed gap below the lowest element, centred across the page.
        // If it would pass the same gap above the page bottom, it falls back to the centre and
        // overlaps.
        var below = p.Elements.Max(e => e.Bounds.Bottom) + 228600L;
        if (below + h > p.Height - 228600L)
            return centre;
        return new RectEmu((p.Width - w) / 2, below, w, h);
    }

    private async Task PageSetupAsync()
    {
        var page = _m.DocumentPage;
        // Sizes come from the document page. Cancelling leaves the size unchanged; after a change
        // the view is refitted to the page.
        if (await Dialogs.PageSetup(this, page.Width, page.Height) is var (wEmu, hEmu))
        {
            ApplyPageSize(wEmu, hEmu);
            FitPage();
        }
    }

    private void ShowFind()
    {
        // A new window is created when there is none or the previous one is no longer visible;
        // otherwise the open one is reused and brought forward.
        if (_find == null || !_find.IsVisible)
        {
            _find = new FindReplaceWindow(_m);
            _find.Show(this);
        }
        // Seed the search with what is highlighted, when it is handy.
        if (_m.Editing is { } sess && sess.HasSelection && !sess.SelectedText.Contains('\n'))
            _find.FindText = sess.SelectedText;
        _find.Activate();
    }
/// <summary>
/// Local paths of the dragged files. Items without a local path are skipped, and a drag with no
/// files gives an empty list.
/// </summary>
private static List<string> DroppedFiles(DragEventArgs e) =>
    e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath())
        .OfType<string>().ToList() ?? new List<string>();

    /// <summary>The system clipboard, for reading and placing text, pictures and files.</summary>
    private IClipboard SystemClipboard => TopLevel.GetTopLevel(this)?.Clipboard;

    /// <summary>
    /// Copies the selected text, or keeps the selected objects for pasting here and puts
    /// their text on the system clipboard for other apps.
    /// </summary>
    private async Task CopyAsync()
    {
        // While editing, only selected text is copied, and nothing at all without a selection;
        // object copying is skipped.
        if (_m.Editing is { } sess)
        {
            if (sess.HasSelection && SystemClipboard is { } cb)
                await cb.SetTextAsync(sess.SelectedText);
            return;
        }
        if (_m.Selection.Count == 0)
            return;
        // Objects are kept in app-wide storage even when no system clipboard is available.
        AppModel.ObjectClipboard = Operations.Copy(_m.Doc, _m.Selection.ToList());
        if (SystemClipboard is not { } clip)
            return;
        // Whole paragraphs, with a line break between them.
        var text = string.Join("\r\n", _m.SelectedElements.OfType<TextFrameElement>()
            .SelectMany(f => _m.Doc.Text.ParagraphsFor(f))
            .Select(p => p.Text));
        await clip.SetTextAsync(text);
        // Remembered so PasteAsync can tell whether the system clipboard still holds this copy or
        // newer text from elsewhere.
        _clipText = text;
    }

    /// <summary>Copy, then remove what was copied; inside a text frame, hand the selection to the system.</summary>
    private async Task CutAsync()
    {
        if (_m.Editing is { } sess)
        {
            // The session removes its selection and returns the text. An empty result leaves the
            // system clipboard untouched.
            var removed = sess.Cut();
            if (SystemClipboard is { } cb && removed.Length > 0)
                await cb.SetTextAsync(removed);
            return;
        }
        // The order matters: the objects must be copied before DeleteSelection removes them.
        await CopyAsync();
        DeleteSelection();
    }

    /// <summary>Puts picture files on the current page: each in the middle, a little offset from the others.</summary>
    private bool InsertPictureFiles(IEnumerable<string> paths, (float X, float Y)? at = null)
    {
        var inserted = new List<string>();
        // Only existing files whose lower-cased extension is in PictureExtensions are tried; the
        // others are skipped without a message.
        foreach (var p in paths.Where(p => PictureExtensions.Contains(Path.GetExtension(p).ToLowerInvariant())
                                           && File.Exists(p)))
        {
            try
            {
                // Only successful inserts advance the nudge, so each picture lands a fixed step
                // right of and below the previous one. A given point is scaled by 12700; e.g. X =
                // 100 gives 1,270,000 plus the nudge.
                var nudge = inserted.Count * 228600L;
                var centre = at is { } pt ? ((long)(pt.X * 12700f) + nudge, (long)(pt.Y * 12700f) + nudge)
                                         : (_m.Page.Width / 2 + nudge, _m.Page.Height / 2 + nudge);
                inserted.Add(Operations.InsertPicture(_m.Doc, _m.Page, p, null, centre));
            }
            catch (Exception e)
            {
                AppLog.Write("Insert picture " + p, e);
                // A failed file is logged and reported, and the loop continues. An
                // InvalidDataException message is shown as it is; other errors are prefixed with
                // the file name.
                Say(e is InvalidDataException ? e.Message
                    : "\"" + Path.GetFileName(p) + "\" could not be inserted: " + e.Message);
            }
        }
        // False means nothing was inserted, which lets callers fall back to another source.
        if (inserted.Count == 0)
            return false;
        _m.Select(inserted);
        _m.NotifyInserted();
        return true;
    }

    /// <summary>
    /// Pastes an image that arrived as pixels rather than as a file: a screenshot, or a copy
    /// from a web page. It is stored as PNG and inserted like any other picture.
    /// </summary>
    private async Task<bool> PastePictureAsync()
    {
        if (SystemClipboard is not { } cb)
            return false;
        try
        {
            // A picture copied from Finder or Explorer is a file on the clipboard, and keeps
            // its own format; the bitmap is the fallback for what has no file behind it.
            if (await cb.TryGetFilesAsync() is { } files
                && InsertPictureFiles(files.Select(f => f.TryGetLocalPath()).OfType<string>()))
                return true;
            // Reached when no files were offered or none of them could be inserted as a picture.
            if (await cb.TryGetBitmapAsync() is not { } bitmap)
                return false;
            // The bitmap is written to a temporary PNG file and inserted through the same
            // path a dropped file takes.
            var temp = Path.Combine(Path.GetTempPath(), $"drasalix-paste-{Guid.NewGuid():N}.png");
            try
            {
                using (var f = File.Create(temp))
                    bitmap.Save(f, new PngBitmapEncoderOptions());
                return InsertPictureFiles(new[] { temp });
            }
            finally
            {
                // Deleting the temporary file is best effort, and any failure is ignored. It
                // happens only after InsertPictureFiles has returned.
                try
                { File.Delete(temp); }
                catch (Exception) { }
            }
        }
        catch (Exception e)
        {
            // Any clipboard or file error is logged and treated as nothing pasted.
            AppLog.Write("Paste picture", e);
        }
        return false;
    }

    /// <summary>
    /// The clipboard's HTML flavour, when the source produced one. Each desktop names the
    /// same format differently, which is why the name depends on it.
    /// </summary>
    private async Task<string> ClipboardHtmlAsync()
    {
        if (SystemClipboard is not { } cb)
            return null;
        string format =
            OperatingSystem.IsMacOS() ? "public.html"
            : OperatingSystem.IsWindows() ? "HTML Format"
            : "text/html";
        try
        {
            return await cb.TryGetValueAsync(DataFormat.CreateStringPlatformFormat(format));
        }
        catch (Exception e)
        {
            AppLog.Write("Clipboard HTML", e);
            return null;
        }
    }

    /// <summary>
    /// What the operating system is holding takes precedence, so copying out of another app
    /// always pastes the newer copy. DrasaLix's own objects are the fallback.
    /// </summary>
    private async Task PasteAsync()
    {
        // Word, Pages and a browser all put an image on the clipboard along with its text
        // (a caption, or the URL), so a bitmap is tried first rather than having that text
        // pasted instead of the picture. One copied inside the app still wins on its own.
        var text = SystemClipboard is { } cb ? await cb.TryGetTextAsync() : null;
        // The picture is tried when not editing or when there is no text, and only if the text is
        // not what this app last copied alongside its objects. E.g. after copying a shape here the
        // text equals `_clipText`, so the objects win; after copying from a browser it differs, so
        // the bitmap goes first.
        if ((_m.Editing == null || string.IsNullOrEmpty(text))
            && (AppModel.ObjectClipboard == null || text != _clipText))
            if (await PastePictureAsync())
                return;
        if (_m.Editing is { } sess)
        {
            var basis = sess.CurrentStyle;
            // HTML is used only when it parses to paragraphs that carry formatting beyond the
            // current style. Otherwise plain text is pasted, and with neither available nothing
            // changes.
            if (await ClipboardHtmlAsync() is { } html
                && HtmlText.Parse(html, basis) is { Count: > 0 } formatted
                && HtmlText.HasFormatting(formatted, basis))
            {
                sess.PasteFormatted(formatted);
            }
            else if (!string.IsNullOrEmpty(text))
            {
                sess.Paste(text);
            }
            else
                return;
            _m.Notify();
            return;
        }
        // Objects copied here are pasted when the system clipboard has no text or still holds the
        // text copied with them. They are placed with a fixed offset.
        if (AppModel.ObjectClipboard is { } c && (text == null || text == _clipText))
        {
            _m.Select(Operations.Paste(_m.Doc, _m.Page, c, 228600L));
            return;
        }
        // Other non-blank text becomes a new text box, half the page wide and a sixth high, inset
        // a quarter from the top-left corner.
        if (!string.IsNullOrWhiteSpace(text))
        {
            var p = _m.Page;
            var id = Operations.InsertTextBox(_m.Doc, p,
                new RectEmu(p.Width / 4, p.Height / 4, p.Width / 2, p.Height / 6), text);
            _m.Select(new[] { id });
        }
    }

    // Before the document is replaced, unsaved changes are offered for saving, so nothing
    // is lost quietly.
    private async Task<bool> ConfirmDiscard()
    {
        // Returns true when the caller may go ahead and replace the document.
        if (!_m.Doc.Dirty)
        {
            DiscardRecoveryCopy(); // nothing to lose, so there is nothing to recover either
            return true;
        }
        var answer = await Ui.Ask(this, "DrasaLix", $"Save changes to {DocName()}?",
            "Save", "Don't Save", allowCancel: true);
        if (answer == Ui.Answer.Cancel)
            return false;
        if (answer == Ui.Answer.Yes)
        {
            // Only a successful save discards the recovery copy. A cancelled or failed save
            // returns false, so the caller stops.
            var saved = await SaveAsync(saveAs: false);
            if (saved)
                DiscardRecoveryCopy();
            return saved;
        }
        DiscardRecoveryCopy(); // the user said no; the recovery copy must not resurrect this later
        return true;
    }

    /// <summary>
    /// The default page is 8.5 by 11 inches.
    /// </summary>
    private async Task NewDocument() => await NewDocument(8.5, 11);

    private async Task NewDocument(double wIn, double hIn)
    {
        if (!await ConfirmDiscard())
            return;
        // Inches are converted to EMU and rounded. If loading is not admitted, recipients, print
        // layout and zoom stay as they were.
        if (!await LoadAdmittedAsync(EditorDocument.New(
            (long)Math.Round(wIn * Emu.PerInch), (long)Math.Round(hIn * Emu.PerInch))))
            return;
        ReconnectRecipients();
        _print.Layout = PrintLayout.OnePerSheet;
        ShowAtStartZoom();
    }

    /// <summary>
    /// Unsaved changes are settled before the picker opens, so cancelling either step leaves the
    /// current document open.
    /// </summary>
    private async Task OpenDialog()
    {
        if (!await ConfirmDiscard())
            return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open",
            AllowMultiple = false,
            FileTypeFilter = new[] { PubType, FilePickerFileTypes.All },
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
            return;
        await OpenPath(path);
    }
}
