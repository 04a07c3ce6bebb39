namespace Drasalix.Core.Licensing;

/// <summary>
/// Update prompt classification (SCOPE §15.1.3.2). Severity drives whether a passive
/// banner or the blocking gate appears.
/// </summary>
public enum UpdateState
{
    /// <summary>
    /// Ordered by severity, so higher values mean a stronger prompt.
    /// </summary>
    None = 0,
    Available = 1,
    Important = 2,

    /// <summary>Names callers use: up to date or not comparable (None), a newer version (Available).</summary>
    Current   = None,
    Unknown   = None,
    Newer     = Available,
}
