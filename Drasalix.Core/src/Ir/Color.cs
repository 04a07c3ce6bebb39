namespace Drasalix.Core.Ir;

/// <summary>An sRGB colour with alpha; alpha comes last and is opaque unless given.</summary>
public readonly record struct Color(byte R, byte G, byte B, byte A = 255)
{
    public static Color White => new(255, 255, 255);
    public static Color Black => new(0, 0, 0);

    /// <summary>Six hex digits, RRGGBB, without a leading '#'.</summary>
    public string ToHex() => $"{R:X2}{G:X2}{B:X2}";

    /// <summary>Reads RRGGBB (a leading '#' is allowed); null when it is not six hex digits.</summary>
    public static Color? TryParse(string hex)
    {
        var s = hex.Trim().TrimStart('#');
        if (s.Length != 6 || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v)) return null;
        return new Color((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
}
