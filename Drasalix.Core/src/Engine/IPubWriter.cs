using Drasalix.Core.Ir;

namespace Drasalix.Core.Engine;

/// <summary>
/// Writer side of the stage pipeline. Writers consume the IR only —
/// no access to any reader state. This is the invariant that keeps reader quirks
/// from leaking into writers.
/// </summary>
public interface IPubWriter
{
    /// <summary>
    /// One writer per format, so the engine picks a writer by matching this value.
    /// </summary>
    OutputFormat Format { get; }

    /// <summary>
    /// Common case is one file. Writers that split handle it internally and return all paths.
    /// outputBasePath is the desired output path (with or without extension). Writers call
    /// OutputNaming.ResolveConflict on it and return the actually-written paths.
    /// </summary>
    IReadOnlyList<string> Write(PubDocument doc, string outputBasePath, WriterOptions options);

    /// <summary>Writers like Docx/Doc assert at import time that Word is installed.</summary>
    bool IsAvailable { get; }
}

/// <summary>
/// These values name the writers; adding one needs a writer reporting it as Format.
/// </summary>
public enum OutputFormat { Pdf, Docx, Pptx, Doc, Png, Json }
