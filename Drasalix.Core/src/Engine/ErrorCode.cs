namespace Drasalix.Core.Engine;

/// <summary>
/// Stable error codes shared between the CLI and the GUI.
/// Never reorder or renumber — these are part of the public contract for automation.
/// </summary>
public enum ErrorCode
{
    /// <summary>
    /// Zero means success; codes are grouped in tens by stage, so new codes take a free slot in
    /// their stage's range.
    /// </summary>
    None = 0,
    Ok = None,

    // Stage 1 — read.
    FileNotFound = 10,
    NotPublisher = 20,
    UnsupportedVersion = 21,
    Encrypted = 22,
    Corrupt = 23,
    NoReaderAvailable = 30,
    ReaderFailed = 31,
    ReaderTimeout = 32,

    // Stage 3 — write.
    WriterFailed = 40,
    WriterUnavailable = 41,
    EngineFailed = WriterFailed,
    DocConversionUnavailable = WriterUnavailable
}
