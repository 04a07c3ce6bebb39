namespace Drasalix.Core.Sniffing;

/// <summary>
/// Coarse family for a raw .pub file. Each family may map to a distinct reader.
/// New generations get a new family rather than a quirk toggle on an existing reader.
/// </summary>
public enum PubFormatFamily
{
    /// <summary>Not recognised as a Publisher file — hand off to next reader.</summary>
    NotPublisher,
    /// <summary>Publisher 1.0 / 2.0.</summary>
    Publisher1And2,
    /// <summary>Publisher 97 to 2000.</summary>
    Publisher97To2000,
    /// <summary>Publisher 2002 and later.</summary>
    Publisher2002Plus,
    /// <summary>OLE header present but CFB structural invariants failed.</summary>
    Corrupt,
    /// <summary>Encryption scheme markers detected in a stream — deferred.</summary>
    Encrypted
}
