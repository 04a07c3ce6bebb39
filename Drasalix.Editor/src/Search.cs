using Drasalix.Core.Engine;
using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>
/// Document-wide find &amp; replace across every story (spreads, masters, pasteboard, and
/// the text inside tables and frame overflows - search.html: "multiple pages... master
/// pages and pasteboard items", plus facts 6/36/113). A match is anchored to a story by a
/// stable id + logical occurrence rather than a path, so "replace all" and subsequent
/// edits stay coherent.
/// </summary>
public static class Search
{
    /// <summary>All editable text stories in document order: page, index, isMasterPage.</summary>
    public static IEnumerable<(ITextTarget Target, int PageIndex, List<Paragraph> Story, bool Master)>
        Stories(EditorDocument d)
    {
        // Holds the head ids of flow chains, so a chain reached through any of its frames yields
        // its story once.
        var seen = new HashSet<string>();
        // Omits hidden items: invisible text is not searched or replaced. The scratch
        // page is searched under the current page index.
        var pages = d.Doc.Pages.Select((p, i) => (p, i, false))
            .Concat(d.Doc.MasterPages.Select(m => (m, Math.Max(0, d.Doc.Pages.FindIndex(q => q.MasterPageId == m.Id)), true)))
            .Concat(d.Doc.Scratch is { } sc ? new[] { (sc, d.CurrentPageIndex, false) } : Array.Empty<(Page, int, bool)>());
        foreach (var (page, pi, master) in pages)
            foreach (var e in Drasalix.Core.Engine.Normalizer.Flatten(page.Elements))
                if (!e.Hidden) switch (e)
                {
                    // Frames with StretchText set yield no story, so they are neither searched nor
                    // replaced.
                    case TextFrameElement f when !f.StretchText:
                        // A flow chain spans several frames; search and replace see the
                        // whole story once, anchored to the head frame (edits go through
                        // the same mapping, so the chain joins coherently).
                        var head = d.Text.HeadOf(f);
                        if (seen.Add(head.Id)) yield return (new FrameTarget(head.Id), pi, head.Paragraphs, master);
                        break;
                    case TableElement t:
                        for (var r = 0; r < t.Rows.Count; r++)
                            for (var c = 0; c < t.Rows[r].Cells.Count; c++)
                                if (!t.Rows[r].Cells[c].Covered) // span absorbees share the origin's cell
                                    yield return (new CellTarget(t.Id, r, c), pi, t.Rows[r].Cells[c].Paragraphs, master);
                        break;
                }
    }

    /// <summary>Every occurrence of <paramref name="needle"/>; document order.</summary>
    public static List<Match> FindAll(EditorDocument d, string needle, bool matchCase, bool wholeWord = false)
    {
        var list = new List<Match>();
        // A null or empty needle yields no matches instead of matching at every offset.
        if (string.IsNullOrEmpty(needle)) return list;
        var comp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        foreach (var (target, pi, story, master) in Stories(d))
            for (var p = 0; p < story.Count; p++)
            {
                var t = story[p].Text;
                var i = t.IndexOf(needle, comp);
                while (i >= 0)
                {
                    // search.html: "'Whole word' matches characters on each side of
                    // 'Find' text to see whether the characters are punctuation and
                    // spaces" - a letter or digit abutting the match fails it.
                    if (!wholeWord
                        || (i <= 0 || !char.IsLetterOrDigit(t[i - 1]))
                        && (i + needle.Length >= t.Length || !char.IsLetterOrDigit(t[i + needle.Length])))
                        list.Add(new Match(target, pi, new TextPos(p, i), new TextPos(p, i + needle.Length), master));
                    // Advancing by the needle's length keeps matches from overlapping: "aa" in
                    // "aaaa" gives offsets 0 and 2, not 0, 1, 2 and 3. Max(1, ...) guards the
                    // step, though the empty needle has already returned.
                    i = t.IndexOf(needle, i + Math.Max(1, needle.Length), comp);
                }
            }
        return list;
    }

    /// <summary>Replace every occurrence as one undo step. Per story the matches are
    /// replaced back-to-front so earlier offsets stay valid. Returns the count.</summary>
    public static int ReplaceAll(EditorDocument d, string needle, string replacement, bool matchCase, bool wholeWord = false)
    {
        // Matches are collected before the edit begins, so the replacement text is never searched
        // again and a replacement that contains the needle cannot loop.
        var matches = FindAll(d, needle, matchCase, wholeWord);
        if (matches.Count == 0) return 0;
        d.Edit("Replace all", () =>
        {
            // Matches are grouped by target key so each story is resolved once and its matches are
            // ordered together.
            foreach (var grp in matches.GroupBy(m => m.Target.Key))
            {
                var story = grp.First().Target.Story(d);
                // A target that no longer resolves is skipped instead of failing the whole undo
                // step.
                if (story is null) continue;
                // Within one story, later matches are replaced first. A length change then only
                // shifts text after the edit, so the offsets of matches still waiting stay valid.
                foreach (var m in grp.OrderByDescending(m => m.From))
                {
                    // Modelled on the replaced text's own style: the first inserted
                    // character inherits what the deleted range had (fact 101), not the
                    // caret's - a mid-heading match stays a heading.
                    var style = TextModel.StyleAt(story, new TextPos(m.To.Para, m.From.Offset + 1));
                    var del = TextModel.Delete(story, m.From, m.To);
                    // An empty replacement is a pure delete, and nothing is inserted at the
                    // deletion point.
                    if (replacement.Length > 0) TextModel.Insert(story, del, replacement, style);
                }
            }
        });
        // The count is the number of matches found before the edit, so it is also what the caller
        // reports.
        return matches.Count;
    }
}

/// <summary>One search hit: the story it is in, the page it was found under, the range, and whether on a master page.</summary>
public sealed record Match(ITextTarget Target, int PageIndex, TextPos From, TextPos To, bool OnMaster);
