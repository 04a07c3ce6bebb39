/*
 * Immutable per-page result pairing a score with a flag and note.
 */
namespace Drasalix.Writers.Fidelity;

public sealed record PageScore(int Page, double Score, bool Flagged, string Note);
