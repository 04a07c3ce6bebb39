using Drasalix.Core.Ir;
using Drasalix.Core.Sniffing;

namespace Drasalix.Core.Engine;

/// <summary>
/// Reader side of the stage pipeline. Each family is a distinct
/// reader with its own priority, and every reader feeds the shared IR —
/// no per-reader quirks cascade into downstream writers.
/// </summary>
public interface IPubReader
{
    /// <summary>
    /// Identifies the reader in messages; Priority decides between readers that all accept a file.
    /// </summary>
    string Name { get; }

    /// <summary>Priority of this reader relative to the other readers.</summary>
    int Priority { get; }

    /// <summary>
    /// Takes the sniff result, not the file, so readers decide without reopening the file.
    /// </summary>
    bool CanRead(SniffResult sniff);

    /// <summary>
    /// The path is reopened here; the token lets a caller stop a reader that runs too long.
    /// </summary>
    Task<PubDocument> ReadAsync(string path, SniffResult sniff, ReaderOptions options, CancellationToken ct);
}
