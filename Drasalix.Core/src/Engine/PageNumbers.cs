using Drasalix.Core.Ir;

namespace Drasalix.Core.Engine;

/// <summary>
/// Page-number substitution. One pass rewrites the tokens so every renderer sees plain numbers.
///
/// «#» is the page's own number, «&gt;»/«&lt;» are the jump tokens of a notice frame, resolved through the links of the frame the notice is for.
/// </summary>
public static class PageNumbers
{
    /// <summary>The page's own number.</summary>
    public const string Token = "\u00ab#\u00bb";
    /// <summary>Jump token of a notice frame.</summary>
    public const string NextToken = "\u00ab>\u00bb";
    /// <summary>
    /// Jump token pointing back to the previous linked frame's page.
    /// </summary>
    public const string PrevToken = "\u00ab<\u00bb";

    /// <summary>
    /// The page numbers of the frames linked to and from the given frame. A side is null when there is no such link or the linked frame is not in this document.
    /// </summary>
    public static (int? prev, int? next) NoticePages(PubDocument doc, string frameId)
    {
        // Pages are numbered from one.
        var pageOf = new Dictionary<string, int>();
        string? last = null, next = null;
        for (var i = 0; i < doc.Pages.Count; i++)
        foreach (var el in Normalizer.Flatten(doc.Pages[i].Elements))
        {
            // Every element is mapped, so a link target on any page resolves.
            pageOf[el.Id] = i + 1;
            if (el is TextFrameElement f)
            {
                // The notice's frame links forward to last; the frame linking into it is stored in
                // next.
                if (f.Id == frameId) last = f.NextFrameId;
                else if (f.NextFrameId == frameId) next = f.Id;
            }
        }
        // A link whose target id isn't on any page gives null on that side.
        // The frame linking in is the previous side, the frame linked to the next side.
        return (next is not null && pageOf.TryGetValue(next, out var q) ? q : null,
                last is not null && pageOf.TryGetValue(last, out var p) ? p : null);
    }

    /// <summary>
    /// Substitute a notice's jump tokens with the page numbers from <see cref="NoticePages"/>. A notice that uses a token whose page can't be resolved loses its text.
    /// </summary>
    public static IReadOnlyList<Paragraph> SubstituteNotice(IReadOnlyList<Paragraph> paragraphs, PubDocument doc, string frameId)
    {
        var (last, next) = NoticePages(doc, frameId);
        var usesPrev = paragraphs.Any(p => p.Runs.Any(r => r.Text.Contains(PrevToken, StringComparison.Ordinal)));
        var usesNext = paragraphs.Any(p => p.Runs.Any(r => r.Text.Contains(NextToken, StringComparison.Ordinal)));
        // One missing page blanks every run of the notice, including text without tokens, rather
        // than showing a partial reference.
        var unresolved = usesPrev && !last.HasValue || usesNext && !next.HasValue;
        // New paragraph and run objects are built; the input list is not changed.
        return paragraphs.Select(p => new Paragraph
        {
            Align = p.Align, SpaceBefore = p.SpaceBefore, SpaceAfter = p.SpaceAfter,
            IndentLeft = p.IndentLeft, IndentRight = p.IndentRight, IndentFirstLine = p.IndentFirstLine,
            LineSpacing = p.LineSpacing, LineHeightExact = p.LineHeightExact, ListBullet = p.ListBullet, TabStops = p.TabStops,
            Runs = p.Runs.Select(r => new Run
            {
                Text = unresolved ? "" : r.Text.Replace(PrevToken, last?.ToString(), StringComparison.Ordinal)
                       .Replace(NextToken, next?.ToString(), StringComparison.Ordinal),
                Style = r.Style, Hyperlink = r.Hyperlink
            }).ToList()
        }).ToList();
    }

    /// <summary>
    /// True when any run holds the page-number token.
    /// </summary>
    public static bool Has(IEnumerable<Paragraph> paragraphs) =>
        paragraphs.Any(p => p.Runs.Any(r => r.Text.Contains(Token, StringComparison.Ordinal)));

    /// <summary>
    /// Returns the same list unchanged when no token is present, otherwise new copies with the
    /// number in place.
    /// </summary>
    public static IReadOnlyList<Paragraph> Substitute(IReadOnlyList<Paragraph> paragraphs, int number)
    {
        // Tokens are matched only inside one run; a token split across runs is not replaced.
        if (!Has(paragraphs)) return paragraphs;
        var s = number.ToString();
        return paragraphs.Select(p => new Paragraph
        {
            Align = p.Align, SpaceBefore = p.SpaceBefore, SpaceAfter = p.SpaceAfter,
            IndentLeft = p.IndentLeft, IndentRight = p.IndentRight, IndentFirstLine = p.IndentFirstLine,
            LineSpacing = p.LineSpacing, LineHeightExact = p.LineHeightExact, ListBullet = p.ListBullet, TabStops = p.TabStops,
            Runs = p.Runs.Select(r => new Run
            {
                Text = r.Text.Replace(Token, s, StringComparison.Ordinal),
                Style = r.Style, Hyperlink = r.Hyperlink
            }).ToList()
        }).ToList();
    }

    /// <summary>
    /// Page numbers come from list position after master promotion, so master-page tokens get each
    /// page's own number.
    /// </summary>
    public static void Bake(PubDocument doc)
    {
        // Runs are edited in place, which is safe since each page holds its own master copy.
        for (var i = 0; i < doc.Pages.Count; i++)
            foreach (var el in Normalizer.Flatten(doc.Pages[i].Elements))
                foreach (var p in Normalizer.ParagraphsOf(el))
                    foreach (var run in p.Runs)
                        if (run.Text.Contains(Token, StringComparison.Ordinal))
                            run.Text = run.Text.Replace(Token, (i + 1).ToString(), StringComparison.Ordinal);

        // The notice's jump tokens are substituted once page numbers are final.
        foreach (var page in doc.Pages)
        foreach (var frame in Normalizer.Flatten(page.Elements).OfType<TextFrameElement>().Where(f => f.NoticeFor != null).ToList())
            frame.Paragraphs = SubstituteNotice(frame.Paragraphs, doc, frame.NoticeFor!).ToList();
    }
}
