/*
 * Holds one scoring run's per-page results; Median takes the upper middle score when the page
 * count is even, and 0 when there are no pages.
 */
namespace Drasalix.Writers.Fidelity;

/// <summary>Per-page metrics + summary.</summary>
public sealed record FidelityReport(
    string Source,
    string Reference,
    double Threshold,
    IReadOnlyList<PageScore> Pages)
{
    public double Median => Pages.Count == 0 ? 0 : Pages.Select(p => p.Score).Order().ElementAt(Pages.Count / 2);
    public bool AnyFlagged => Pages.Any(p => p.Flagged);
}
