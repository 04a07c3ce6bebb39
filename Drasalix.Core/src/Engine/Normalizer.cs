using Drasalix.Core.Ir;

namespace Drasalix.Core.Engine;

/// <summary>
/// Makes an IR renderer-independent: master-page content is copied into its pages, page numbers are
/// baked, hidden elements are dropped, ids are stamped, runs with identical styling are merged and
/// images that can't be embedded as-is go through the registered converters.
/// </summary>
public static class Normalizer
{
    /// <summary>Image types every renderer can embed as-is; any other image type goes through <see cref="ImageConverters"/>.</summary>
    public static readonly HashSet<string> EmbeddableImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/png", "image/jpeg", "image/gif"
    };

    /// <summary>
    /// Order matters: master content must be on the pages before numbers are baked and hidden items
    /// dropped, and ids are stamped only after hidden elements are gone, so numbering has no gaps.
    /// </summary>
    public static void Normalize(PubDocument doc)
    {
        // Cleared first so nothing left from an earlier pass reaches the output.
        doc.Scratch = null;
        PromoteProperties(doc);
        PageNumbers.Bake(doc);
        DropHidden(doc);
        StampPositions(doc);
        foreach (var page in doc.Pages)
            foreach (var frame in Flatten(page.Elements))
                foreach (var p in ParagraphsOf(frame))
                    MergeRuns(p);
        ConvertIncompatibleResources(doc);
        TextWrap.Apply(doc);
    }

    /// <summary>
    /// Copies each page's master-page elements into the page and drops the master pages, so downstream never sees them. Pages without a known master are left as they are.
    /// </summary>
    static void PromoteProperties(PubDocument doc)
    {
        if (doc.MasterPages.Count == 0) return;
        // ToDictionary throws on duplicate master ids.
        var byId = doc.MasterPages.ToDictionary(p => p.Id);
        foreach (var page in doc.Pages)
        {
            if (page.MasterPageId == null || !byId.TryGetValue(page.MasterPageId, out var master))
                continue;
            // Master page elements go UNDER the page content. The same master drives many pages,
            // so each page gets its own copy, reloaded through the wire format rather than hand-copied.
            var clone = PubIrJson.Deserialize(PubIrJson.Serialize(
                new PubDocument { Pages = { master } })).Pages[0];
            // Inserting at index zero puts master elements before the page's own, so they come
            // first in the stamped order and sit beneath the page content.
            page.Elements.InsertRange(0, clone.Elements);
            page.MasterPageId = null;
        }
        doc.MasterPages.Clear();
    }

    /// <summary>
    /// Stamp deterministic page and element ids, and remap each text frame's link to the next frame onto the new ids.
    /// Links to frames that aren't in the document are cleared.
    /// </summary>
    static void StampPositions(PubDocument doc)
    {
        var frameIds = new Dictionary<string, string>();
        for (var p = 0; p < doc.Pages.Count; p++)
        {
            var page = doc.Pages[p];

            // Ids follow page position, one-based: the third page becomes "p3" and its second
            // element "p3-e2".
            page.Id = $"p{p + 1}";
            var z = 0;

            foreach (var el in Flatten(page.Elements))
            {
                // The counter runs over the flattened tree, so group children are numbered right
                // after their group.
                var id = $"{page.Id}-e{z += 1}";
                // TryAdd keeps the first frame with a given old id; later duplicates don't
                // overwrite the mapping.
                if (!string.IsNullOrEmpty(el.Id) && el is TextFrameElement) frameIds.TryAdd(el.Id, id);
                el.Id = id;
            }
        }

        // Remapping waits for a second pass because a link may point to a frame on a later page
        // that has no new id yet.
        foreach (var page in doc.Pages)
            foreach (var el in Flatten(page.Elements))
                if (el is TextFrameElement frame && frame.NextFrameId != null)
                    frame.NextFrameId = frameIds.TryGetValue(frame.NextFrameId, out var mapped) ? mapped : null; // not in this document
    }

    static void DropHidden(PubDocument doc)
    {
        foreach (var page in doc.Pages)
            DropHidden(page.Elements);
    }

    /// <summary>Removes hidden elements recursively, so everything downstream is oblivious to them.</summary>
    internal static void DropHidden(List<Element> elements)
    {
        // Removing a group also removes its children, so recursion only visits groups that stay.
        elements.RemoveAll(e => e.Hidden);
        foreach (var group in elements.OfType<GroupElement>()) DropHidden(group.Children);
    }

    public static IEnumerable<Element> Flatten(IEnumerable<Element> elements)
    {
        foreach (var el in elements)
        {
            // Parent is yielded before its children, depth first.
            yield return el;
            if (el is GroupElement group)
                foreach (var child in Flatten(group.Children))
                    yield return child;
        }
    }

    public static IEnumerable<Paragraph> ParagraphsOf(Element e) => e switch
    {
        TextFrameElement f => f.Paragraphs,
        TableElement t => t.Rows.SelectMany(r => r.Cells).SelectMany(c => c.Paragraphs),
        _ => []
    };

    /// <summary>
    /// One run per identical style — every unnecessary boundary is a layout and measurement seam. Empty runs go too.
    /// </summary>
    static void MergeRuns(Paragraph p)
    {
        var merged = new List<Run>();
        foreach (var run in p.Runs)
        {
            // Empty runs are skipped, so their style never starts a new run or splits two
            // neighbouring runs.
            if (run.Text.Length == 0) continue;
            // Runs merge only when both style and hyperlink are equal; Text is appended onto the
            // first run instance, which is kept.
            if (merged.Count > 0 && merged[^1].Style == run.Style && merged[^1].Hyperlink == run.Hyperlink)
                merged[^1].Text += run.Text;
            else
                merged.Add(run);
        }
        p.Runs = merged;
    }

    static readonly List<IImageConverter> imageConverters = [];

    /// <summary>
    /// Image converters; the first that handles a mime type and returns a result wins. An image no converter handles stays as it is and a warning is recorded.
    /// </summary>
    public static List<IImageConverter> ImageConverters => imageConverters;

    static void ConvertIncompatibleResources(PubDocument doc)
    {
        // ToList snapshots the entries because the loop replaces dictionary values.
        foreach (var (id, resource) in doc.Resources.ToList())
        {
            // Checked before the "image/" prefix test so common types skip the converter search.
            if (EmbeddableImageTypes.Contains(resource.MimeType)) continue;
            // Non-image resources are never converted or warned about.
            if (!resource.MimeType.StartsWith("image/")) continue;
            Resource? converted = null;
            foreach (var converter in ImageConverters.Where(c => c.CanConvert(resource.MimeType)))
                if ((converted = converter.Convert(resource)) != null) break;
            if (converted != null)
            {
                // The converted resource takes the original key so existing references still
                // resolve.
                converted.Id = id;
                doc.Resources[id] = converted;
            }
            else doc.Warnings.Add($"Image resource '{id}' ({resource.MimeType}) can't be embedded as-is and no converter is registered; it'll appear as a broken image.");
        }
    }
}
