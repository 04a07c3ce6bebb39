namespace Drasalix.Core.Licensing;

/// <summary>What a signed licence key says.</summary>
/// <param name="Machine">The normalized machine code the key is bound to.</param>
/// <param name="Expires">End of the licence; null for a licence for life.</param>
/// <param name="Lease">The seat lease's end (yyyy-MM-dd) for a licence activated through the
/// service; null for a key that holds no seat.</param>
public sealed record LicenseClaims(
    string Product,
    string Machine,
    string? Name = null,
    DateTime? NotBefore = null,
    DateTime? Expires = null,
    string? Lease = null);

/// <summary>The result of checking a licence key against a machine at one moment.</summary>
public sealed record LicenseCheck(LicenseStatus Status, LicenseClaims? Claims, string Message)
{
    public bool Valid => Status == LicenseStatus.Valid;

    /// <summary>Whole days until the licence ends, rounded up; int.MaxValue for a licence for life.</summary>
    public int DaysLeft(DateTime now) =>
        Claims?.Expires is { } end ? Math.Max(0, (int)Math.Ceiling((end - now).TotalDays)) : int.MaxValue;
}
