using System.Collections.Generic;

namespace Drasalix.Core.Engine;

/// <summary>
/// Input to a conversion run. Pure data, immutable.
/// </summary>
public sealed record ConversionRequest(
    string InputPath,
    string OutputDirectory,
    IReadOnlyList<OutputFormat> Formats,
    string? PreferredReader = null,
    ReaderOptions? ReaderOptions = null,
    WriterOptions? WriterOptions = null);
