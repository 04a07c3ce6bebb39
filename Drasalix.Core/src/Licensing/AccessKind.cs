namespace Drasalix.Core.Licensing;

/// <summary>Top-level access posture. Drives every desktop/CLI export path.</summary>
public enum AccessKind
{
    /// <summary>
    /// Values are fixed, so stored or reported states keep their meaning.
    /// </summary>
    Licensed = 0,
    Trial    = 1,
    Locked   = 2,

    /// <summary>Names callers use: a start that stopped at the gate, and an ended trial; both are Locked.</summary>
    Started  = Locked,
    Expired  = Locked,
}
