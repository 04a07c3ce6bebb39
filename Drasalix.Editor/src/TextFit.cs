namespace Drasalix.Editor;

using Drasalix.Core.Ir;

// Scaling a frame's text to its box. Font size and per-line exact leading scale together so the
// scaled lines do not collapse onto each other. The search runs inside one Edit transaction.
public static class TextFit
{
    /// <summary>
    /// Only acts when the chain already overflows, and never enlarges text.
    /// </summary>
    public static bool ShrinkOnOverflow(EditorDocument d, string frameId) => Fit(d, frameId, grow: false);

    public static bool BestFit(EditorDocument d, string frameId) => Fit(d, frameId, grow: true);

    static bool Fit(EditorDocument d, string frameId, bool grow)
    {
        // An unknown id or a non-text element is ignored rather than thrown.
        if (d.Find(frameId) is not TextFrameElement frame) return false;
        // Sizing is read from and applied to the head frame of the linked chain, not the frame
        // passed in.
        var head = d.Text.HeadOf(frame);
        // An empty chain has nothing to fit.
        if (((TextFrameElement)d.Find(head.Id)).Paragraphs.All(p => TextModel.Length(p) == 0)) return false;
        if (!grow && !d.Text.Overflows(frame)) return false;

        var lead = head;
        // The version is compared afterwards to tell whether the edit changed anything.
        var before = d.Version;
        d.Edit(grow ? "Best fit" : "Shrink text on overflow", () =>
        {
            var head = (TextFrameElement)d.Find(lead.Id);
            var runs = head.Paragraphs.SelectMany(p => p.Runs).ToList();
            // Original sizes are captured once so every trial scales from the starting values
            // instead of compounding the previous trial.
            var sizes = runs.Select(r => r.Style.FontSizePt).ToList();
            var exact = head.Paragraphs.Select(p => p.LineHeightExact).ToList();
            Func<double, bool> apply = s =>
            {
                for (var i = 0; i < runs.Count; i++)
                    runs[i].Style = runs[i].Style with { FontSizePt = Math.Max(1, Math.Round(sizes[i] * s * 2) / 2) };
                // Each exact line scales with the text or the printed lines collapse onto each other.
                for (var i = 0; i < exact.Count; i++)
                    if (exact[i] is { } height) head.Paragraphs[i].LineHeightExact = (long)(height * s);
                // Layout is rebuilt for each trial because the cached text view still reflects the
                // previous styles.
                return TextView.Build(d.Doc).Overflows(head);
            };
            // Best fit may grow the text; shrink only backs off until it fits. Sizes round to half points.
            var low = 0.05; var high = grow ? 12.0 : 1.0;
            if (grow && !apply(high)) { low = high; }   // even the largest scale fits
            else for (var i = 0; i < 14; i++)           // bisect toward the largest scale that fits
            {
                var mid = (low + high) / 2;
                if (apply(mid)) high = mid; else low = mid;
            }
            // The bisection may stop on a scale that overflows, so low is reapplied to leave the
            // last fitting styles in place.
            apply(low);   // final styles come from the largest size that fit
        });
        return d.Version != before;
    }
}
