/*
 * Names the numeric record type identifiers used when reading Office drawing records, with
 * container and atom types grouped under one class.
 */
namespace Drasalix.Readers.Pub.Format;

/// <summary>
/// Office drawing (escher) record type identifiers.
/// </summary>
public static class ArtTypes
{
    /// <summary>
    /// Container types run consecutively from 0xF000 to 0xF004.
    /// </summary>
    public const ushort DggContainer = 0xF000;
    public const ushort BStoreContainer = 0xF001;
    public const ushort DgContainer = 0xF002;
    public const ushort SpgrContainer = 0xF003;
    public const ushort SpContainer = 0xF004;
    public const ushort Fbse = 0xF007;
    public const ushort Fdg = 0xF008;
    public const ushort Fspgr = 0xF009;
    public const ushort Fsp = 0xF00A;
    public const ushort Fopt = 0xF00B;
    public const ushort ClientTextbox = 0xF00D;
    public const ushort ChildAnchor = 0xF00F;
    public const ushort ClientAnchor = 0xF010;
    public const ushort ClientData = 0xF011;
    /// <summary>
    /// The secondary and tertiary property tables sit apart from the main range, at 0xF121 and
    /// 0xF122.
    /// </summary>
    public const ushort SecondaryFopt = 0xF121;
    public const ushort TertiaryFopt = 0xF122;
}
