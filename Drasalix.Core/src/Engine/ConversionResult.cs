using System.Collections.Generic;
using System.Linq;
using Drasalix.Core.Sniffing;

namespace Drasalix.Core.Engine;

/// <summary>Per-format outcome within a <see cref="ConversionResult"/>.</summary>
public sealed record OutputResult(
    OutputFormat Format,
    IReadOnlyList<string> Files,
    string? Error);

/// <summary>Result of a full pipeline run. Pure data, immutable.</summary>
public sealed record ConversionResult(
    string InputPath,
    string Sha256,
    SniffResult Sniff,
    string? ReaderUsed,
    int PageCount,
    IReadOnlyList<OutputResult> Outputs,
    IReadOnlyList<string> Warnings,
    ErrorCode Error,
    string? ErrorMessage,
    long ElapsedMs)
{
    /// <summary>True when reader succeeded and every requested format wrote successfully.</summary>
    public bool Success => Error == ErrorCode.Ok && Outputs.All(o => o.Error is null);
}
