/*
 * Converts stored 32-bit colour references into concrete colours. One flag bit selects a mixed
 * colour derived from a special or fallback base, and another selects an entry from the scheme
 * list given at construction. An all-ones top byte yields the fallback, and anything else is read
 * as a plain BGR value.
 */
using Drasalix.Core.Ir;

namespace Drasalix.Readers.Pub.Format;

public sealed class ColorResolver
{
    private readonly List<Color?> _scheme;

    public ColorResolver(List<Color?> scheme) { _scheme = scheme; }

    /// <summary>
    /// Applies f to each channel and clamps the result to 0..255 before narrowing, so out-of-range
    /// results saturate.
    /// </summary>
    private static Color Map(Color c, Func<int, int> f) => new(
        (byte)Math.Clamp(f(c.R), 0, 255),
        (byte)Math.Clamp(f(c.G), 0, 255),
        (byte)Math.Clamp(f(c.B), 0, 255));

    /// <summary>
    /// The low byte is red, the next green and the next blue: 0x00FF8040 gives R 0x40, G 0x80, B
    /// 0xFF.
    /// </summary>
    public static Color FromBgr(uint v) => new((byte)(v & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 16) & 0xFF));

    /// <summary>
    /// Resolve a Publisher colorref. <paramref name="special"/> supplies the
    /// doc-level special colours by type byte.
    /// </summary>
    public Color Resolve(uint v, Color fallback, Func<int, Color?>? special = null)
    {
        if ((v & 0x10000000) != 0)
        {
            // The low byte picks the base type, bits 8..11 the operation and bits 16..23 its
            // parameter. Only types 240 and above consult special.
            int mixMap = (int)v & 0xFFFF;
            int t = mixMap & 0xFF;
            int n = (mixMap >> 8) & 0x0F;
            byte param = (byte)((v >> 16) & 0xFF);
            var baseCol = (t >= 240 ? special?.Invoke(t) : null) ?? fallback;
            // Operation 1 scales toward black, so x=200 with param 128 gives 100; operation 2
            // scales toward white; operation 6 thresholds the channel average.
            Color mixed = n switch
            {
                1 => Map(baseCol, x => x * param / 255),
                2 => Map(baseCol, x => 255 - (255 - x) * param / 255),
                3 => Map(baseCol, x => Math.Min(255, x + param)),
                4 => Map(baseCol, x => Math.Max(0, x - param)),
                5 => Map(baseCol, x => Math.Max(0, param - x)),
                6 => (baseCol.R + baseCol.G + baseCol.B) / 3 < param ? Color.Black : Color.White,
                _ => baseCol
            };
            // The flags then apply in order: invert, XOR with 128, and greyscale with 30/59/11
            // weights.
            if ((mixMap & 0x2000) != 0) mixed = Map(mixed, x => 255 - x);
            if ((mixMap & 0x4000) != 0) mixed = Map(mixed, x => x ^ 128);
            if ((mixMap & 0x8000) != 0) { int g = (mixed.R * 30 + mixed.G * 59 + mixed.B * 11) / 100; mixed = new((byte)g, (byte)g, (byte)g); }
            return mixed;
        }
        if ((v & 0x08000000) != 0)
        {
            int idx = (int)v & 0xFF;
            // Indices past the list, or null entries, fall back to the fallback colour, except
            // index 0, which gives black.
            if (idx < _scheme.Count && _scheme[idx] is { } sc) return sc;
            return idx == 0 ? Color.Black : fallback; // scheme 0 is black
        }
        if ((v & 0xFF000000u) == 0xFF000000u) return fallback; // system colour
        return FromBgr(v & 0x00FFFFFF);
    }
}
