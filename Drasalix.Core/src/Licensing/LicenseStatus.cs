namespace Drasalix.Core.Licensing;

/// <summary>Result of checking the stored license.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Only Valid grants access; each other value names why the check failed.
    /// </summary>
    Valid = 0,
    Missing = 1,
    Malformed = 2,
    BadSignature = 3,
    WrongMachine = 4,
    Expired = 5,
    NotYetValid = 6,
    LeaseExpired = 7,
    Deactivated = 8,
}
