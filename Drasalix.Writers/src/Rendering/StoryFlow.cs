using Drasalix.Core.Engine;
using Drasalix.Core.Ir;

namespace Drasalix.Writers.Rendering;

/// <summary>
/// InDesign-faithful story flow. In InDesign a story is a text FLOW that continues
/// from one text frame into the next linked frame: when content overruns one frame it
/// spills into the next in the chain, always starting at the first line of that frame.
/// Drasalix frames carry their own <c>Paragraphs</c>; <see cref="Apply"/> pools the
/// paragraphs of each NextFrame chain into the first frame and redistributes them across
/// the chain by laying them out into each frame's own rect and cutting exactly where the
/// layout overflowed. The solver never moves or resizes anything — frames keep the
/// author's manual placement.
/// </summary>
public static class StoryFlow
{
    public static void Apply(PubDocument doc)
    {
        // 1) Every addressable text frame in the document, by id.
        var frames = new Dictionary<string, TextFrameElement>();
        // Master-page frames are indexed as well. TryAdd keeps the first frame seen for a
        // duplicate id, and frames without an id can't be reached through NextFrame.
        foreach (var page in doc.Pages.Concat(doc.MasterPages))
            foreach (var el in Normalizer.Flatten(page.Elements))
                if (el is TextFrameElement tf && !string.IsNullOrEmpty(tf.Id))
                    frames.TryAdd(tf.Id!, tf);

        // 2) Frames that are the target of some other frame's NextFrame are chain
        //    members, not chain heads.
        var isTarget = new HashSet<string>(
            frames.Values.Where(f => f.NextFrameId != null).Select(f => f.NextFrameId!));

        foreach (var head in frames.Values)
        {
            // A frame is a head only if it links onward and no frame links to it. A chain that is
            // a pure cycle has no head and is never reflowed.
            if (head.NextFrameId == null || isTarget.Contains(head.Id!)) continue;

            // 3) Walk the chain, cycle-safe.
            var chain = new List<TextFrameElement> { head };
            var seen = new HashSet<string> { head.Id! };
            var cur = head;
            // seen stops the walk at a cycle, and a missing target ends it there, so the chain
            // stays finite and holds no repeats.
            while (cur.NextFrameId is { } nextId
                   && frames.TryGetValue(nextId, out var next)
                   && seen.Add(nextId))
            {
                chain.Add(next);
                cur = next;
            }
            if (chain.Count < 2) continue;                       // a lone link is a no-op
            // If a later frame already has text, the chain is left as authored rather than
            // overwritten.
            if (chain.Skip(1).Any(f => f.Paragraphs.Count > 0)) continue; // author already spilled

            // 4)–5) Pool into the head, then redistribute.
            RedistributeChain(chain);
        }
    }

    /// <summary>
    /// Moves a chain's text out of the head and deals it back frame by frame. Each frame except the
    /// last keeps only what layout fits into its inner area, and the last frame takes whatever is
    /// left, even if it overflows.
    /// </summary>
    private static void RedistributeChain(List<TextFrameElement> chain)
    {
        // The head's list is detached before the loop, so chain[0] is refilled like any other
        // frame.
        List<Paragraph> remaining = chain[0].Paragraphs;
        chain[0].Paragraphs = [];

        for (int i = 0; i < chain.Count; i++)
        {
            var frame = chain[i];
            if (i == chain.Count - 1 || remaining.Count == 0)
            {
                frame.Paragraphs = remaining;          // last frame absorbs any overflow
                remaining = [];
                continue;
            }

            var r = frame.Bounds;
            var innerW = Em(r.Width - frame.Padding.Left - frame.Padding.Right);
            var innerH = Em(r.Height - frame.Padding.Top - frame.Padding.Bottom);
            // Inner sizes are floored at 1 point, so padding larger than the frame still gives
            // layout a positive area.
            var res = TextLayout.Layout(remaining, Math.Max(1f, innerW), Math.Max(1f, innerH),
                frame.Columns, Em(frame.ColumnGap), VerticalAlign.Top,
                TextLayout.ObstaclesFor(frame));

            // An overflow with no paragraph index gives no place to cut, so the frame is treated
            // as if everything fit.
            if (!res.Overflowed || res.OverflowParagraph < 0)
            {
                frame.Paragraphs = remaining;          // everything fits this frame
                remaining = [];
                continue;
            }

            int pIdx = res.OverflowParagraph;
            int charIdx = res.OverflowChar;
            var keep = remaining.Take(pIdx).ToList();
            var restParas = remaining.Skip(pIdx).ToList();

            // A positive OverflowChar means the cut fell inside this paragraph, so the part that
            // fit stays here and the rest continues in the next frame. At offset 0 the whole
            // paragraph moves on.
            if (charIdx > 0 && restParas.Count > 0)
            {
                var (pre, post) = SplitParagraphAt(restParas[0], charIdx);
                keep.Add(pre);
                restParas[0] = post;
            }
            // Makes sure every frame keeps at least one paragraph. Without this, a paragraph
            // taller than every frame would never be placed, and each frame would hand all the
            // text to the next until the last one took it.
            if (keep.Count == 0 && restParas.Count > 0)
            {
                keep.Add(restParas[0]);
                restParas.RemoveAt(0);
            }
            frame.Paragraphs = keep;
            remaining = restParas;
        }
    }

    /// <summary>Split a paragraph into the pre/post halves at string index
    /// <paramref name="charIndex"/>, redistributing its runs. The pre half drops its
    /// SpaceAfter; the post half drops its SpaceBefore, first-line indent and list bullet
    /// and continues running text — a mid-paragraph cut.</summary>
    private static (Paragraph pre, Paragraph post) SplitParagraphAt(Paragraph p, int charIndex)
    {
        var baseDef = CloneNoMetrics(p);
        baseDef.SpaceAfter = 0;
        var restDef = CloneNoMetrics(p);
        restDef.SpaceBefore = 0;
        restDef.IndentFirstLine = 0;   // the continuation sits at the left margin, not indented
        restDef.ListBullet = null;     // a hanging-indent bullet must not repeat on the split-off half

        int idx = 0;
        foreach (var r in p.Runs)
        {
            // Runs are walked by cumulative string offset. With runs of length 5 and 7 and
            // charIndex 8, the first run goes whole to pre, and the second splits into 3 and 4
            // characters.
            int next = idx + r.Text.Length;
            if (next <= charIndex) { baseDef.Runs.Add(r); }
            else if (idx >= charIndex) { restDef.Runs.Add(r); }
            else
            {
                var left = charIndex - idx;
                baseDef.Runs.Add(new Run { Text = r.Text[..left], Style = r.Style, Hyperlink = r.Hyperlink });
                restDef.Runs.Add(new Run
                {
                    Text = r.Text[left..].TrimStart(' '),
                    Style = r.Style,
                    Hyperlink = r.Hyperlink
                });
            }
            idx = next;
        }
        return (baseDef, restDef);
    }

    /// <summary>
    /// EMU to points. Converting through double avoids integer division truncating the result.
    /// </summary>
    private static float Em(long emu) => (float)(emu / (double)Emu.PerPoint);

    /// <summary>A fresh Paragraph with the paragraph-level properties of <paramref name="src"/> copied, and no runs.</summary>
    private static Paragraph CloneNoMetrics(Paragraph src) => new()
    {
        Align = src.Align,
        SpaceBefore = src.SpaceBefore,
        SpaceAfter = src.SpaceAfter,
        IndentLeft = src.IndentLeft,
        IndentRight = src.IndentRight,
        IndentFirstLine = src.IndentFirstLine,
        LineSpacing = src.LineSpacing,
        LineHeightExact = src.LineHeightExact,
        ListBullet = src.ListBullet
    };
}
