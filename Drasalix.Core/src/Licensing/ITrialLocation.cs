namespace Drasalix.Core.Licensing;

/// <summary>
/// Abstracts where the trial state blob is persisted.
/// </summary>
public interface ITrialLocation
{
    /// <summary>Returns the full text of the backing store; null if absent.</summary>
    string? Read();

    /// <summary>Replaces the backing store.</summary>
    void Write(string text);
}
