namespace Drasalix.Core.Licensing;

/// <summary>What the user can actually DO right now.</summary>
public sealed record Access(
    AccessKind Kind,
    string Message,
    int DaysLeft,
    LicenseCheck Licence,
    bool Damaged = false,
    bool NeedsInternet = false);
