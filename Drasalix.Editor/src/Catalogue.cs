using System.Text.Json;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using SkiaSharp;

namespace Drasalix.Editor;

/// <summary>A grid of cells on one page into which mail-merge records are flowed,
/// each cell a copy of the first cell's content moved to its position, the whole
/// before each next page's original content.</summary>
public static class Catalogue
{
    public const string Key = "drasalix:catalogue";

    public static CatalogueArea? Of(PubDocument doc)
    {
        if (!doc.Metadata.TryGetValue(Key, out var json)) return null;
        try
        {
            var s = JsonSerializer.Deserialize<Stored>(json);
            // An area whose page no longer exists is treated as absent.
            if (s is null || doc.Pages.All(p => p.Id != s.Page)) return null;
            var a = new CatalogueArea(s.Page, new RectEmu(s.X, s.Y, s.W, s.H), s.Across, s.Down, s.GapX, s.GapY);
            return a.IsValid ? a : null;   // a damaged area is no area
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Set or, when null, remove; undoable and saved with the project (throws if the cells would be too small).</summary>
    public static void Set(EditorDocument d, CatalogueArea? a)
    {
        if (a is not null && !a.IsValid)
            throw new ArgumentException("The cells would be too small: use fewer cells across or down, or smaller gaps.");
        d.Edit(a is null ? "Remove catalogue area" : "Catalogue area", () =>
        {
            if (a is null) d.Doc.Metadata.Remove(Key);
            else d.Doc.Metadata[Key] = JsonSerializer.Serialize(new Stored(
                a.PageId, a.Area.X, a.Area.Y, a.Area.Width, a.Area.Height, a.Across, a.Down, a.GapX, a.GapY));
        });
    }

    /// <summary>Whether an element counts as the record template: its centre lies in the first cell.</summary>
    public static bool InFirstCell(CatalogueArea a, Element e)
    {
        var c = a.Cell(0);
        var cx = e.Bounds.X + e.Bounds.Width / 2;
        var cy = e.Bounds.Y + e.Bounds.Height / 2;
        return cx >= c.X && cx <= c.Right && cy >= c.Y && cy <= c.Bottom;
    }

    /// <summary>Print copy with the area: the area's page is repeated as often as the
    /// records need, its content outside the first cell kept on every copy and the
    /// first cell's content copied into each cell, one record per cell.</summary>
    public static PubDocument Merge(EditorDocument d, MergeSource src, CatalogueArea area,
                                    ICollection<string>? missingPictures = null)
    {
        var doc = PrintPlanner.PrintCopy(d);
        var idx = src.IncludedIndexes.ToList();
        bool blank = MailMerge.UsesList(d.Doc, src);
        var pictures = new PictureCache(src, doc, missingPictures);
        // The index is looked up in the editor's pages and then used on the print copy; the bounds
        // check below returns the copy unmerged when the two disagree or the page is gone.
        int pi = d.Doc.Pages.FindIndex(p => p.Id == area.PageId);
        if (pi < 0 || pi >= doc.Pages.Count) return doc;
        var page = doc.Pages[pi];
        // Membership is decided by each element's centre, so an element straddling the first
        // cell's edge goes wholly into the template or wholly into the leftover content, never
        // both.
        var local = page.Elements.Where(e => InFirstCell(area, e)).ToList();           // the record template
        var rest = page.Elements.Where(e => !InFirstCell(area, e)).ToList();           // everything else, as-is
        // Pages before and after the area, and master pages, are filled with the first included
        // record, or blanked when there is none.
        int recRow0 = idx.Count > 0 ? idx[0] : -1;
        var pages = new List<Page>();
        // earlier pages are merged as they are
        foreach (var p in doc.Pages.Take(pi))
        {
            Fill(p.Elements, src, recRow0, blank, pictures);
            pages.Add(p);
        }
        // With no included records one empty chunk still yields a single copy of the area's page,
        // its fields blanked through record -1, so the page never disappears from the output.
        var chunks = idx.Count == 0 ? [Array.Empty<int>()] : idx.Chunk(area.PerPage).ToList();
        int n = 0;
        foreach (var chunk in chunks)
        {
            // Page ids take a ~n suffix and element ids ~n or ~n.slot, keeping every id distinct
            // across the repeated pages and cells.
            var p = new Page { Id = $"{page.Id}~{n}", Width = page.Width, Height = page.Height,
                               MasterPageId = page.MasterPageId, Confidence = page.Confidence };
            int first = chunk.Length > 0 ? chunk[0] : -1;
            // Leftover content is added before the cells so the records are drawn above it; it
            // takes the chunk's first record, letting a field outside the grid show that page's
            // first entry.
            foreach (var e in rest) p.Elements.Add(CloneFor(e, $"~{n}", 0, 0));        // the leftover content, first
            Fill(p.Elements, src, first, blank, pictures);
            for (int slot = 0; slot < chunk.Length; slot++)
            {
                var cell = area.Cell(slot);
                // The offset is measured from the area's corner, so the template keeps its place
                // inside the first cell and each copy lands at the same spot in its own cell.
                long dx = cell.X - area.Area.X, dy = cell.Y - area.Area.Y;
                var clones = local.Select(e => CloneFor(e, $"~{n}.{slot}", dx, dy)).ToList();
                Fill(clones, src, chunk[slot], blank, pictures);
                p.Elements.AddRange(clones);
            }
            pages.Add(p);
            n++;
        }
        // then the following pages
        foreach (var p in doc.Pages.Skip(pi + 1))
        {
            Fill(p.Elements, src, recRow0, blank, pictures);
            pages.Add(p);
        }
        foreach (var m in doc.MasterPages) Fill(m.Elements, src, recRow0, blank, pictures);
        doc.Pages = pages;
        return doc;
    }

    /// <summary>A deep copy of an element (and its tables / groups) under fresh ids, its frame links relinked, moved by the offset.</summary>
    static Element CloneFor(Element e, string suffix, long dx, long dy)
    {
        // A round trip through JSON gives a copy sharing nothing with the template, so filling one
        // cell cannot change another.
        var cp = JsonSerializer.Deserialize<Element>(
            JsonSerializer.Serialize(e, PubIrJson.Options), PubIrJson.Options)!;
        foreach (var x in Normalizer.Flatten([cp]))
        {
            x.Id += suffix;
            if (x is TextFrameElement tt)
            {
                // Frame links are given the same suffix as the ids, so a copied text chain points
                // to its own copies rather than back to the template's frames.
                tt.NextFrameId = tt.NextFrameId is null ? null : tt.NextFrameId + suffix;
                tt.NoticeFor   = tt.NoticeFor   is null ? null : tt.NoticeFor   + suffix;
            }
        }
        Geometry.Translate(cp, dx, dy);
        return cp;
    }

    /// <summary>Expand the mail-merge fields on a page's own elements with a record's
    /// values (or blank them for <paramref name="record"/> &lt; 0).</summary>
    internal static void Fill(IEnumerable<Element> roots, MergeSource src, int record, bool blank, PictureCache pictures)
    {
        string? Value(string f) => record >= 0
            ? MailMerge.ValueForOutput(src, record, f, blank)
            : (blank && src.Fields.Contains(f, StringComparer.OrdinalIgnoreCase) ? "" : null);
        foreach (var x in Normalizer.Flatten(roots))
        {
            switch (x)
            {
                case TextFrameElement tf:
                    tf.Paragraphs = MailMerge.Substitute(tf.Paragraphs, Value).ToList();
                    break;
                case TableElement t:
                    foreach (var c in t.Rows.SelectMany(r => r.Cells))
                        c.Paragraphs = MailMerge.Substitute(c.Paragraphs, Value).ToList();
                    break;
                case ImageElement img:
                    // An image outside any record gets "", which hides it rather than keeping the
                    // template's picture.
                    if (img.MergeField is { } ff) pictures.Apply(img, record < 0 ? "" : src.ValueOrNull(record, ff));
                    break;
            }
        }
    }

    private sealed record Stored(string Page, long X, long Y, long W, long H, int Across, int Down, long GapX, long GapY);
}

/// <summary>Resolves a merge-field value to an image in the target document.
/// An unreadable or missing picture is noted and the image left as it is; relative
/// paths are taken from the spreadsheet's folder.</summary>
internal sealed class PictureCache(MergeSource src, PubDocument target, ICollection<string>? missing)
{
    readonly Dictionary<string, string?> _ids = new(StringComparer.OrdinalIgnoreCase);

    public void Apply(ImageElement img, string? value)
    {
        if (value is null) return;                  // the field isn't in this spreadsheet / not a records run
        value = value.Trim().Trim('"');
        if (value.Length == 0) { img.Hidden = true; return; }   // blank record: no picture, none recorded as missing
        // Failed loads are cached as null too, so each missing path is tried once and reported
        // once per merge.
        if (!_ids.TryGetValue(value, out var id)) _ids[value] = id = Load(value);
        if (id is null)                                          // can't be read/found: note it, keep the rest
        {
            if (missing is not null && !missing.Contains(value)) missing.Add(value);
            return;
        }
        img.ResourceId = id;
        // The crop is cleared because it was set for the template's picture, whose size the new
        // one need not share.
        img.Crop = null;
    }

    string? Load(string value)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(src.Path)) ?? "";
            var path = Path.IsPathRooted(value) ? value : Path.Combine(dir, value.Replace('\\', Path.DirectorySeparatorChar)
                                                                          .Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            string mime = ext == ".png" ? "image/png" : (ext is ".jpg" or ".jpeg") ? "image/jpeg" : "";
            using var bmp = SKBitmap.Decode(bytes);
            if (bmp == null || bmp.Width < 1) return null;            // a file that isn't a picture
            // A decodable picture that is neither PNG nor JPEG is re-encoded as PNG so only those
            // two types are stored.
            if (mime.Length == 0) { using var img = SKImage.FromBitmap(bmp); using var png = img.Encode(SKEncodedImageFormat.Png, 100); bytes = png.ToArray(); mime = "image/png"; }
            var data = Convert.ToBase64String(bytes);
            // reuse the resource if this very picture is already in the target
            var existing = target.Resources.Values.FirstOrDefault(r => r.MimeType == mime && r.DataBase64 == data);
            if (existing is not null) return existing.Id;
            var res = new Resource { Id = "merge" + Guid.NewGuid().ToString("N")[..10], MimeType = mime, DataBase64 = data };
            target.Resources[res.Id] = res;
            return res.Id;
        }
        catch (Exception) { return null; }     // locked, vanished, unreadable
    }
}
