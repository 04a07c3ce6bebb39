/*
 * Converts one input file by sniffing its format, trying the matching readers until one yields a
 * document with pages, normalizing that document, and then handing it to each requested writer.
 * Readers are sorted by Priority when the engine is built, and writers are looked up by their
 * OutputFormat. ReadAsync reports failures as an ErrorCode and message in its returned tuple
 * rather than throwing; only cancellation escapes. ConvertAsync runs ReadAsync first and then
 * records a separate result for each output format, so one failed writer does not stop the others.
 */
using System.Diagnostics;
using Drasalix.Core.Ir;
using Drasalix.Core.Sniffing;

namespace Drasalix.Core.Engine;

/// <summary>Orchestrates sniff → read → normalize → write.</summary>
public sealed class ConversionEngine
{
    private readonly List<IPubReader> _readers;
    private readonly Dictionary<OutputFormat, IPubWriter> _writers;

    public ConversionEngine(IEnumerable<IPubReader> readers, IEnumerable<IPubWriter> writers)
    {
        // OrderBy is ascending, so readers with a lower Priority value are tried first; ties keep
        // their registration order.
        _readers = readers.OrderBy(r => r.Priority).ToList();
        // ToDictionary throws if two writers report the same Format, so each format may have only
        // one writer.
        _writers = writers.ToDictionary(w => w.Format);
    }

    public IReadOnlyList<IPubReader> Readers => _readers;
    public IReadOnlyCollection<IPubWriter> Writers => _writers.Values;

    /// <summary>
    /// Sniff + pick a reader (preferred first, else by priority) + read, with normalization and integrity guards.
    /// Returns the document, the sniff, the name of the reader that worked, and a failure if reading could not proceed.
    /// </summary>
    public async Task<(PubDocument? Document, SniffResult Sniff, string? ReaderName, ErrorCode Error, string? Message)>
        ReadAsync(string path, string? preferredReader, ReaderOptions options, CancellationToken ct = default)
    {
        // A missing file gets a placeholder NotPublisher sniff so callers always receive a
        // non-null SniffResult.
        if (!File.Exists(path)) return (null, new SniffResult(PubFormatFamily.NotPublisher, null, "", [], ""), null, ErrorCode.FileNotFound, $"Input file not found: {path}");

        var sniff = Sniffer.Sniff(path);
        // These four families end the read with their matching error code; every other family goes
        // on to reader selection.
        switch (sniff.Family)
        {
            case PubFormatFamily.NotPublisher: return (null, sniff, null, ErrorCode.NotPublisher, sniff.Problem);
            case PubFormatFamily.Encrypted:    return (null, sniff, null, ErrorCode.Encrypted, sniff.Problem);
            case PubFormatFamily.Corrupt:      return (null, sniff, null, ErrorCode.Corrupt, sniff.Problem);
            case PubFormatFamily.Publisher1And2: return (null, sniff, null, ErrorCode.UnsupportedVersion, sniff.Problem);
        }

        var candidates = _readers.Where(r => r.CanRead(sniff)).ToList();
        // A preferred name narrows the list to that reader only, without falling back, so a
        // preferred reader that cannot read this sniff yields NoReaderAvailable.
        if (preferredReader is not null)
            candidates = candidates.Where(r => r.Name.Equals(preferredReader, StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 0)
            return (null, sniff, null, ErrorCode.NoReaderAvailable, $"No reader can open this file. Format: {sniff.VersionLabel}");

        options ??= new ReaderOptions();
        var attempted = new List<string>();
        foreach (var reader in candidates)
        {
            try
            {
                var doc = await reader.ReadAsync(path, sniff, options, ct);
                doc.Source.FileName = Path.GetFileName(path);
                doc.Source.Sha256 = Sha256Of(path);
                doc.Source.Reader = reader.Name;
                doc.Source.FormatFamily = sniff.Family.ToString();
                doc.Source.SavedByAppVersion = sniff.SavedByAppVersion;
                // A document with zero pages counts as a failed attempt, and the next candidate is
                // tried.
                if (doc.Pages.Count == 0) { attempted.Add($"{reader.Name}: no pages"); continue; }
                Normalizer.Normalize(doc);
                if (sniff.Streams.Any(s => s.Equals("Macros", StringComparison.OrdinalIgnoreCase)))
                    doc.Warnings.Add("File contains VBA macros (Macros stream); macros were not converted.");
                // Earlier failures go to the front of the warnings, e.g. if A fails and B
                // succeeds, the first warning is "Reader skipped — A: …".
                doc.Warnings.InsertRange(0, attempted.Select(a => "Reader skipped — " + a));
                return (doc, sniff, reader.Name, ErrorCode.None, null);
            }
            catch (EngineException ex)
            {
                attempted.Add($"{reader.Name}: {ex.Message}");
                // A timeout ends the read only when it came from the sole candidate; with several
                // candidates the next one is still tried.
                if (ex.Code == ErrorCode.ReaderTimeout && candidates.Count == 1) return (null, sniff, reader.Name, ex.Code, ex.Message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                attempted.Add($"{reader.Name}: {ex.GetType().Name}: {ex.Message}");
            }
        }
        // Reached only when every candidate failed; the messages are joined with " | ".
        return (null, sniff, null, ErrorCode.ReaderFailed, string.Join(" | ", attempted));
    }

    public async Task<ConversionResult> ConvertAsync(ConversionRequest req, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var (doc, sniff, readerName, err, msg) = await ReadAsync(req.InputPath, req.PreferredReader, req.ReaderOptions, ct);
        // The hash is empty when the input file no longer exists.
        var sha = File.Exists(req.InputPath) ? Sha256Of(req.InputPath) : "";

        if (doc is null)
            return new ConversionResult(req.InputPath, sha, sniff, readerName, 0, Array.Empty<OutputResult>(), Array.Empty<string>(), err, msg, sw.ElapsedMilliseconds);

        Directory.CreateDirectory(req.OutputDirectory);
        // Writers receive the output path without an extension, e.g. out/report for report.pub,
        // and return the files they produced.
        var baseName = Path.Combine(req.OutputDirectory, Path.GetFileNameWithoutExtension(req.InputPath));
        var outputs = new List<OutputResult>();
        // Distinct makes a format that was requested twice produce one output.
        foreach (var fmt in req.Formats.Distinct())
        {
            // A format with no registered writer, or whose writer is unavailable, is reported in
            // its result instead of throwing.
            if (!_writers.TryGetValue(fmt, out var writer) || !writer.IsAvailable)
            {
                outputs.Add(new OutputResult(fmt, Array.Empty<string>(), $"{fmt} export is not available on this system."));
                continue;
            }
            try { outputs.Add(new OutputResult(fmt, writer.Write(doc, baseName, req.WriterOptions ?? new WriterOptions()), null)); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { outputs.Add(new OutputResult(fmt, Array.Empty<string>(), ex.GetType().Name + ": " + ex.Message)); }
        }
        return new ConversionResult(req.InputPath, sha, sniff, readerName, doc.Pages.Count, outputs, doc.Warnings, ErrorCode.None, null, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Returns the file's SHA-256 as 64 lowercase hex characters, reading the whole stream.
    /// </summary>
    public static string Sha256Of(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).ToLowerInvariant();
    }
}
