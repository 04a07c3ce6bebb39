namespace Drasalix.Core.Ir;

/// <summary>EMU per unit.</summary>
public static class Emu
{
    public const double PerInch = 914400;
    public const long PerPoint = 12700;
}

/// <summary>Unit conversions from EMU.</summary>
public static class Units
{
    public const long EmuPerInch = (long)Emu.PerInch;
    public const long EmuPerPoint = Emu.PerPoint;
    public static double EmuToPt(long emu) => emu / (double)EmuPerPoint;
    /// <summary>Twentieths of a point, rounded.</summary>
    public static int EmuToTwips(long emu) => (int)Math.Round(emu / 635.0);
}
