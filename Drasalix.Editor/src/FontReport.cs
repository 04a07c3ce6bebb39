using Drasalix.Core.Engine;
using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>
/// "What fonts are in this document, and how many places use each one."
/// Enterprise designers routinely end up with a dozen near-duplicates of the same typeface,
/// and consolidating them is tedious enough that most don't bother. This puts them in one
/// list, flags the ones that would fall back, and sweeps a whole name in one step.
/// </summary>
/// <remarks>
/// The count is in text boxes, not runs - a box with Arial, Arial Bold and Helvetica in it
/// is one place you'd go and fix, and also three. Writing probably shouldn't read like
/// accounting, but this is a checkup and it's better to be precise.
///
/// <see cref="FontUse.ShownAs"/> says what the writer will actually reach for when it can't
/// find the exact font, which is not always a reasonable substitute. Naming that in advance
/// is more use than silently matching.
/// </remarks>
public static class FontReport
{
    /// <summary>
    /// Every distinct font family in the document, case-insensitively, sorted by name.
    /// Runs with no text and blank family names are skipped.
    /// </summary>
    public static List<FontUse> Fonts(EditorDocument d)
    {
        // Keys compare case-insensitively, so "arial" and "Arial" share one entry. The spelling
        // kept is the first one seen.
        var counts = new Dictionary<string, (int Boxes, string Page, int Number, string Element)>(StringComparer.OrdinalIgnoreCase);

        // Pages come before masters, so a family used on both has its first sighting on a real
        // page. Masters are numbered 0, and pages are numbered from 1 in document order.
        foreach (var (page, number) in d.Doc.Pages.Select((p, i) => (p, i + 1)).Concat(d.Doc.MasterPages.Select(m => (m, 0))))
        foreach (var element in Normalizer.Flatten(page.Elements))
        {
            // Counting the same family twice on one box would count a box, not a use.
            var inThisBox = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var paragraph in Normalizer.ParagraphsOf(element))
            foreach (var run in paragraph.Runs)
            {
                // A run with no text never marks its box. Otherwise the per-box set admits each
                // family once, so a box counts at most once per family however many runs repeat
                // it.
                if (run.Text.Length == 0 || !inThisBox.Add(run.Style.FontFamily) || string.IsNullOrWhiteSpace(run.Style.FontFamily)) continue;
                // The first sighting is where "Show me" goes.
                counts[run.Style.FontFamily] = counts.TryGetValue(run.Style.FontFamily, out var c)
                    ? (c.Boxes + 1, c.Page, c.Number, c.Element)
                    : (1, page.Id, number, element.Id);
            }
        }

        return counts
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv =>
            {
                // This resolves at regular weight and upright only. A family counts as installed
                // when its plain face resolves to itself, even if a bold or italic face might not.
                var ours = Drasalix.Writers.Rendering.FontMap.Resolve(kv.Key, bold: false, italic: false).FamilyName;
                // A resolved name that differs only in case still counts as installed.
                var installed = ours.Equals(kv.Key, StringComparison.OrdinalIgnoreCase);
                return new FontUse(kv.Key, kv.Value.Boxes, installed, ours, kv.Value.Page, kv.Value.Number, kv.Value.Element);
            })
            .ToList();
    }

    /// <summary>
    /// Consolidate: every run that names <paramref name="from"/> names <paramref name="to"/>
    /// instead, whatever its weight or italic. Weight and slant stay put - the designer asked
    /// for a font, not a style, and a sweep that quietly made body text italic would be read
    /// as a bug.
    /// </summary>
    /// <returns>How many runs changed.</returns>
    public static int Replace(EditorDocument d, string from, string to)
    {
        // This is captured by the edit closure and counted inside it, so the total is only read
        // after the edit has run.
        var done = 0;
        // An empty target, or a swap to the same name in other case, changes nothing and adds no
        // undo step.
        if (string.IsNullOrWhiteSpace(to) || from.Equals(to, StringComparison.OrdinalIgnoreCase)) return 0;
 
        d.Edit($"Replace font {from}", () =>
        {
            foreach (var page in d.Doc.EveryPage)
            foreach (var element in Normalizer.Flatten(page.Elements))
            foreach (var paragraph in Normalizer.ParagraphsOf(element))
            foreach (var run in paragraph.Runs)
                if (run.Style.FontFamily.Equals(from, StringComparison.OrdinalIgnoreCase))
                {
                    // The style is replaced, not mutated, and only the family changes. Weight and
                    // slant carry over.
                    run.Style = run.Style with { FontFamily = to };
                    done++;
                }
        });
        // This counts runs, not boxes. A box with three matching runs adds 3.
        return done;
    }
}

/// <summary>
/// One distinct font in a document.
/// </summary>
/// <param name="Family">The name the deck actually uses.</param>
/// <param name="TextBoxes">Text boxes containing it, each once.</param>
/// <param name="Installed">The writer resolves <paramref name="Family"/> to itself, so the exact face will be set.</param>
/// <param name="ShownAs">What will actually be set, when that isn't <paramref name="Family"/> - an exact design face
/// an engine doesn't bundle still writes in the nearest bundled one. The family itself when it resolves directly.</param>
/// <param name="FirstPageId">Where "Show me" goes.</param>
/// <param name="FirstPageNumber">1-based; 0 for a master.</param>
/// <param name="FirstElementId">Where, exactly.</param>
public sealed record FontUse(string Family, int TextBoxes, bool Installed, string ShownAs,
                             string FirstPageId, int FirstPageNumber, string FirstElementId);
