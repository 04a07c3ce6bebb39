namespace Drasalix.Core.Licensing;

/// <summary>
/// Outcome of asking the service to admit another activation (SCOPE §15.1).
/// </summary>
public enum AdmitResult
{
    /// <summary>
    /// Full and TrialOver both refuse the activation, for different reasons.
    /// </summary>
    Ok        = 0,
    Full      = 1,
    TrialOver = 2,

    /// <summary>Names callers use for Ok and TrialOver.</summary>
    Admitted  = Ok,
    Expired   = TrialOver,
}
