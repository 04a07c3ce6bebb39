/*
 * Converts sRGB colours to device CMYK through a printer's ICC profile. The constructor checks the
 * header and reads the tag table. It takes the description and one B2A tag, preferring B2A1, then
 * B2A0, then B2A2, and compiles that tag into a closure that maps PCS values to device channels.
 * FromRgb linearises sRGB, converts it to D50 XYZ (and to Lab when the profile's PCS is Lab), runs
 * the closure, clamps the result and memoises it per 8-bit RGB triple. Installed scans platform
 * profile folders and keeps the files that pass this same loading.
 */
using System.Buffers.Binary;
using System.Text;

namespace Drasalix.Editor;

/// <summary>
/// sRGB to device CMYK using a printer's ICC profile and its PCS-to-device
/// (B2A) table. The profile's connection space may be CIEXYZ or CIELab (D50).
/// </summary>
public sealed class IccProfile
{
    /// <summary>Bytes.</summary>
    public byte[] Bytes { get; }
    /// <summary>Description.</summary>
    public string Description { get; }
    /// <summary>Path.</summary>
    public string Path { get; }
    /// <summary>Version.</summary>
    public int Version { get; }

    /// <summary>
    /// Built once by the constructor. It takes PCS values in natural units (XYZ near 0..1, or L
    /// 0..100 and a/b −128..127) and returns raw device values, which FromRgb clamps.
    /// </summary>
    private readonly Func<double, double, double, double[]> _pcsToDevice;
    private readonly string _pcs;
    /// <summary>
    /// Keyed by the packed 24-bit RGB from FromRgb and capped at 1,048,576 entries; a plain
    /// dictionary that FromRgb writes on each miss.
    /// </summary>
    private readonly Dictionary<int, (double, double, double, double)> _cache = new();

    private IccProfile(string path, byte[] bytes)
    {
        Path = path;
        Bytes = bytes;
        // 132 bytes is the 128-byte header plus the 4-byte tag count, and "acsp" is the ICC
        // signature at offset 36.
        if (bytes.Length < 132 || Encoding.ASCII.GetString(bytes, 36, 4) != "acsp") throw new InvalidDataException("Not an ICC profile");
        // Only the major version byte is kept.
        Version = bytes[8];
        var cls = Encoding.ASCII.GetString(bytes, 16, 4);
        // Kept as the padded four-character signature, so later tests compare against "Lab " and
        // "XYZ " with their trailing space.
        _pcs = Encoding.ASCII.GetString(bytes, 20, 4);
        // Offset 16 of an ICC header is the data colour space, so only CMYK device profiles pass.
        if (cls != "CMYK") throw new InvalidDataException("Not a CMYK profile (" + cls.Trim() + ")");
        var tags = new Dictionary<string, (int, int)>();
        int n = (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(128));
        // Each tag entry takes 12 bytes, and the sum is computed in long so a huge count cannot
        // overflow; for example, 10 tags need 252 bytes. A count with its top bit set becomes
        // negative through the int cast and is rejected.
        if (n < 0 || 132L + 12L * n > bytes.Length) throw new InvalidDataException("Tag table exceeds profile data");
        for (int i = 0; i < n; i++)
        {
            int e = 132 + 12 * i;
            // Each entry is signature, offset, size; a repeated signature overwrites the earlier
            // entry.
            tags[Encoding.ASCII.GetString(bytes, e, 4)] = ((int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(e + 4)), (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(e + 8)));
        }
        Description = tags.TryGetValue("desc", out var d) ? ReadDescription(bytes, d.Item1) : System.IO.Path.GetFileNameWithoutExtension(path);
        var b2a = tags.TryGetValue("B2A1", out var t1) ? t1 :
            tags.TryGetValue("B2A0", out var t0) ? t0 :
            tags.TryGetValue("B2A2", out var t2) ? t2 : throw new InvalidDataException("The profile has no PCS-to-CMYK table (B2A)");
        _pcsToDevice = BuildLut(bytes, b2a.Item1);
    }

    /// <summary>Load.</summary>
    public static IccProfile Load(string path) => new(path, File.ReadAllBytes(path));

    /// <summary>sRGB (0..1) to device CMYK (0..1) via the supplied profile's
    /// own B2A table. The sRGB to PCS step is the standard fixed matrix and
    /// curves sRGB itself is specified to; only the PCS to device step depends
    /// on the profile and is not assumed here. Cached.</summary>
    public (double C, double M, double Y, double K) FromRgb(double r, double g, double b)
    {
        // Inverse sRGB companding: for example, 0.5 gives ((0.555)/1.055)^2.4 ≈ 0.214, while
        // values up to 0.04045 are divided by 12.92.
        static double Lin(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        // CIE Lab's f(): cube root above 216/24389, the linear segment below it.
        static double F(double w) => w > 216.0 / 24389.0 ? Math.Cbrt(w) : (24389.0 / 27.0 * w + 16) / 116;
        // Each channel is rounded to 0..255 and packed, so r=1, g=0.5, b=0 gives 0xFF8000
        // (Math.Round(127.5) is 128). Nearby inputs that round alike share one cached result.
        int key = ((int)Math.Round(r * 255) << 16) | ((int)Math.Round(g * 255) << 8) | (int)Math.Round(b * 255);
        if (_cache.TryGetValue(key, out var hit)) return hit;
        double R = Lin(r), G = Lin(g), B = Lin(b);
        // D50-adapted sRGB matrix: each row sums to the D50 white, so (1,1,1) gives X≈0.9642,
        // Y=1.0, Z≈0.8252.
        double x = 0.4360747 * R + 0.3850649 * G + 0.1430804 * B;
        double y = 0.2225045 * R + 0.7168786 * G + 0.0606169 * B;
        double z = 0.0139322 * R + 0.0971045 * G + 0.7141733 * B;
        double[] c;
        if (_pcs == "Lab ")
        {
            // Normalises by the D50 white, so sRGB white yields L=100 with a and b near 0.
            double fx = F(x / 0.9642), fy = F(y / 1.0), fz = F(z / 0.8249);
            // The clamps keep values inside the ranges that EncodeLab maps onto 0..1.
            double L = Math.Clamp(116 * fy - 16, 0, 100), A = Math.Clamp(500 * (fx - fy), -128, 127), Bb = Math.Clamp(200 * (fy - fz), -128, 127);
            c = _pcsToDevice(L, A, Bb);
        }
        else c = _pcsToDevice(x, y, z);
        // The first four outputs are read as C, M, Y, K.
        var result = (Math.Clamp(c[0], 0, 1), Math.Clamp(c[1], 0, 1), Math.Clamp(c[2], 0, 1), Math.Clamp(c[3], 0, 1));
        // Once the cap is reached, new colours are still computed but no longer stored.
        if (_cache.Count < 1_048_576) _cache[key] = result;
        return result;
    }

    private Func<double, double, double, double[]> BuildLut(byte[] b, int at)
    {
        // The first four bytes of tag data name its type: mft1 is lut8, mft2 is lut16, and "mBA "
        // is lutBToA.
        string type = Encoding.ASCII.GetString(b, at, 4);
        return type switch
        {
            "mft1" => BuildMft(b, at, true),
            "mft2" => BuildMft(b, at, false),
            "mBA " => BuildMba(b, at),
            _ => throw new InvalidDataException("Unsupported lookup table type " + type),
        };
    }

    private Func<double, double, double, double[]> BuildMft(byte[] b, int at, bool eightBit)
    {
        // Bytes 8, 9 and 10 hold the input channel count, the output channel count and the grid
        // points per dimension.
        int inCh = b[at + 8], outCh = b[at + 9], grid = b[at + 10];
        if (inCh != 3) throw new InvalidDataException("Unexpected table shape");
        double[] matrix = new double[9];
        // The 3x3 matrix starts at offset 12 in s15Fixed16 form.
        for (int i = 0; i < 9; i++) matrix[i] = S15(b, at + 12 + 4 * i);
        // lut8 tables always have 256 entries; lut16 stores its two table lengths at offset 48,
        // ahead of the tables.
        int p = at + 48, inCount = 256, outCount = 256;
        if (!eightBit) { inCount = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p)); outCount = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p + 2)); p += 4; }
        var inputs = new double[inCh][];
        for (int i = 0; i < inCh; i++) inputs[i] = ReadTable(b, ref p, inCount, eightBit);
        // All three inputs share one grid size: 33 points and 4 outputs give 33³·4 = 143,748
        // entries.
        int clutCount = (int)Math.Pow(grid, inCh) * outCh;
        double[] clut = ReadTable(b, ref p, clutCount, eightBit);
        var outputs = new double[outCh][];
        for (int i = 0; i < outCh; i++) outputs[i] = ReadTable(b, ref p, outCount, eightBit);
        bool xyz = _pcs == "XYZ ";
        // lut16 uses the legacy 16-bit Lab encoding; lut8 uses the /255 encoding.
        bool legacyLab = !eightBit;
        return (v0, v1, v2) =>
        {
            double[] e = xyz ? EncodeXyz(v0, v1, v2) : EncodeLab(v0, v1, v2, legacyLab);
            // The matrix is applied only when the PCS is XYZ, as the ICC lut8/lut16 format
            // specifies.
            if (xyz) { double x = e[0], y = e[1], z = e[2]; e = new[] { matrix[0] * x + matrix[1] * y + matrix[2] * z, matrix[3] * x + matrix[4] * y + matrix[5] * z, matrix[6] * x + matrix[7] * y + matrix[8] * z }; }
            for (int i = 0; i < 3; i++) e[i] = Curve(inputs[i], Math.Clamp(e[i], 0, 1));
            var o = Clut3(clut, grid, outCh, e);
            // Output curves work on the interpolated values unclamped; FromRgb clamps afterwards.
            for (int i = 0; i < outCh; i++) o[i] = Curve(outputs[i], o[i]);
            return o;
        };
    }

    private Func<double, double, double, double[]> BuildMba(byte[] b, int at)
    {
        int inCh = b[at + 8], outCh = b[at + 9];
        if (inCh != 3) throw new InvalidDataException("Unexpected table shape");
        // Offsets count from the tag start, and 0 marks an element as absent. The closure applies
        // the elements in B-curves, matrix, M-curves, CLUT, A-curves order.
        int oBCurves = I32(b, at + 12), oMatrix = I32(b, at + 16), oMCurves = I32(b, at + 20), oCLUT = I32(b, at + 24), oACurves = I32(b, at + 28);
        Func<double, double>[] bCurves = oBCurves > 0 ? ReadCurves(b, at + oBCurves, inCh) : null;
        double[] mat = null;
        // Nine matrix coefficients followed by three offsets that are added to each row.
        if (oMatrix > 0) { mat = new double[12]; for (int i = 0; i < 12; i++) mat[i] = S15(b, at + oMatrix + 4 * i); }
        Func<double, double>[] mCurves = oMCurves > 0 ? ReadCurves(b, at + oMCurves, inCh) : null;
        double[] clut = null;
        int[] grids = new int[inCh];
        if (oCLUT > 0)
        {
            int c0 = at + oCLUT;
            // The first bytes of the 16-byte grid field give points per dimension; byte 16 is the
            // precision (1 means 8-bit, anything else 16-bit), and data starts at byte 20.
            for (int i = 0; i < inCh; i++) grids[i] = b[c0 + i];
            int prec = b[c0 + 16];
            long n = 1;
            for (int i = 0; i < inCh; i++) n *= grids[i];
            n *= outCh;
            // This rough bound runs before the int cast; ReadTable then checks the exact extent.
            if (n > b.Length) throw new InvalidDataException("Table exceeds profile data");
            int p = c0 + 20;
            clut = ReadTable(b, ref p, (int)n, prec == 1);
        }
        Func<double, double>[] aCurves = oACurves > 0 ? ReadCurves(b, at + oACurves, outCh) : null;
        bool xyz = _pcs == "XYZ ";
        return (v0, v1, v2) =>
        {
            double[] e = xyz ? EncodeXyz(v0, v1, v2) : EncodeLab(v0, v1, v2, false);
            if (bCurves != null) for (int i = 0; i < 3; i++) e[i] = bCurves[i](Math.Clamp(e[i], 0, 1));
            if (mat != null)
            {
                double x = e[0], y = e[1], z = e[2];
                e = new[] { mat[0] * x + mat[1] * y + mat[2] * z + mat[9], mat[3] * x + mat[4] * y + mat[5] * z + mat[10], mat[6] * x + mat[7] * y + mat[8] * z + mat[11] };
            }
            if (mCurves != null) for (int i = 0; i < 3; i++) e[i] = mCurves[i](Math.Clamp(e[i], 0, 1));
            double[] o;
            if (clut != null)
            {
                for (int i = 0; i < 3; i++) e[i] = Math.Clamp(e[i], 0, 1);
                o = Clut3(clut, grids, outCh, e);
            }
            else o = e;
            // Both counts bound the loop, so it never indexes past either array.
            if (aCurves != null) for (int i = 0; i < outCh && i < aCurves.Length; i++) o[i] = aCurves[i](Math.Clamp(o[i], 0, 1));
            return o;
        };
    }

    /// <summary>
    /// Legacy form: L=100 maps to 65280/65535 (0xFF00), and a=0 maps to 32768/65535. The other form
    /// maps L=50 to 0.5 and a=0 to 128/255 ≈ 0.502.
    /// </summary>
    private static double[] EncodeLab(double L, double a, double b, bool legacy)
        => legacy ? new[] { L * 652.8 / 65535.0, (a + 128) * 0x100 / 65535.0, (b + 128) * 0x100 / 65535.0 }
                  : new[] { L / 100, (a + 128) / 255, (b + 128) / 255 };
    /// <summary>
    /// u1Fixed15 scaling: 1.0 maps to 32768/65535 ≈ 0.50001, so the 0..1 range covers XYZ 0 to just
    /// under 2.
    /// </summary>
    private static double[] EncodeXyz(double x, double y, double z)
        => new[] { x * 32768 / 65535.0, y * 32768 / 65535.0, z * 32768 / 65535.0 };

    private static double[] ReadTable(byte[] b, ref int p, int count, bool eightBit)
    {
        long size = eightBit ? 1 : 2;
        // Because size is long, count*size cannot overflow before the comparison.
        if (count < 0 || p < 0 || p > b.Length || count * size > b.Length - p)
            throw new InvalidDataException("Table exceeds profile data");
        var t = new double[count];
        // Advancing p past the table lets callers read consecutive tables through the same ref.
        if (eightBit) { for (int i = 0; i < count; i++) t[i] = b[p + i] / 255.0; p += count; }
        else { for (int i = 0; i < count; i++) t[i] = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p + 2 * i)) / 65535.0; p += 2 * count; }
        return t;
    }

    private static double Curve(double[] table, double v)
    {
        // Tables with 0 or 1 entries act as identity.
        if (table.Length < 2) return v;
        double pos = v * (table.Length - 1);
        // Capping the index makes v=1 use the last segment with f=1. With 5 entries, v=0.6 gives
        // pos 2.4, i=2 and f=0.4; v=1 gives i=3, f=1, which returns table[4].
        int i = Math.Min((int)pos, table.Length - 2);
        double f = pos - i;
        return table[i] + (table[i + 1] - table[i]) * f;
    }

    /// <summary>
    /// lut8/lut16 share one grid size across the three dimensions.
    /// </summary>
    private static double[] Clut3(double[] clut, int grid, int outCh, double[] e)
        => Clut3(clut, new[] { grid, grid, grid }, outCh, e);

    private static double[] Clut3(double[] clut, int[] grids, int outCh, double[] e)
    {
        int g0 = grids[0], g1 = grids[1], g2 = grids[2];
        double p0 = e[0] * (g0 - 1), p1 = e[1] * (g1 - 1), p2 = e[2] * (g2 - 1);
        // Trilinear interpolation: the same capping as Curve keeps each cell's upper corner inside
        // the grid.
        int i0 = Math.Min((int)p0, g0 - 2), i1 = Math.Min((int)p1, g1 - 2), i2 = Math.Min((int)p2, g2 - 2);
        if (i0 < 0) i0 = 0; if (i1 < 0) i1 = 0; if (i2 < 0) i2 = 0;
        double f0 = p0 - i0, f1 = p1 - i1, f2 = p2 - i2;
        var result = new double[outCh];
        for (int d0 = 0; d0 <= 1; d0++)
        for (int d1 = 0; d1 <= 1; d1++)
        for (int d2 = 0; d2 <= 1; d2++)
        {
            double w = (d0 == 1 ? f0 : 1 - f0) * (d1 == 1 ? f1 : 1 - f1) * (d2 == 1 ? f2 : 1 - f2);
            // With a one-point dimension, i is 0 and f is 0, so the corner beyond the grid gets
            // zero weight and is skipped here, never read.
            if (w == 0) continue;
            // ICC stores the first input as the most significant grid dimension.
            int idx = (((i0 + d0) * g1 + (i1 + d1)) * g2 + (i2 + d2)) * outCh;
            for (int k = 0; k < outCh; k++) result[k] += w * clut[idx + k];
        }
        return result;
    }

    /// <summary>
    /// Reads count curve elements back to back, each starting on a 4-byte boundary.
    /// </summary>
    private static Func<double, double>[] ReadCurves(byte[] b, int at, int count)
    {
        var fns = new Func<double, double>[count];
        int p = at;
        for (int i = 0; i < count; i++)
        {
            string type = Encoding.ASCII.GetString(b, p, 4);
            if (type == "curv")
            {
                // The entry count sits at +8: 0 means identity, and 1 means a u8Fixed8 gamma
                // (0x0233 = 563/256 ≈ 2.2); otherwise it is a 16-bit table.
                int n = I32(b, p + 8);
                if (n == 0) fns[i] = v => v;
                else if (n == 1)
                {
                    double gamma = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p + 12)) / 256.0;
                    fns[i] = v => Math.Pow(v, gamma);
                }
                else
                {
                    int pp = p + 12;
                    var t = ReadTable(b, ref pp, n, false);
                    fns[i] = v => Curve(t, v);
                }
                // 12-byte header plus 2 bytes per entry.
                p += 12 + 2 * n;
            }
            else if (type == "para")
            {
                int fn = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p + 8));
                // Parametric types 0 to 4 take 1, 3, 4, 5 and 7 parameters.
                int paras = fn switch { 0 => 1, 1 => 3, 2 => 4, 3 => 5, 4 => 7, _ => throw new InvalidDataException("Bad curve") };
                var q = new double[paras];
                for (int j = 0; j < paras; j++) q[j] = S15(b, p + 12 + 4 * j);
                // q holds g, a, b, c, d, e, f in that order; each branch is the ICC parametric
                // formula for its type.
                fns[i] = fn switch
                {
                    0 => v => Math.Pow(v, q[0]),
                    1 => v => v >= -q[2] / q[1] ? Math.Pow(q[1] * v + q[2], q[0]) : 0,
                    2 => v => v >= -q[2] / q[1] ? Math.Pow(q[1] * v + q[2], q[0]) + q[3] : q[3],
                    3 => v => v >= q[4] ? Math.Pow(q[1] * v + q[2], q[0]) : q[3] * v,
                    _ => v => v >= q[4] ? Math.Pow(q[1] * v + q[2], q[0]) + q[5] : q[3] * v + q[6],
                };
                p += 12 + 4 * paras;
            }
            else throw new InvalidDataException("Unsupported curve type " + type);
            // Rounds up to the next multiple of four, for example 0x13E to 0x140, measured from
            // the start of the file.
            p = (p + 3) & ~3;
        }
        return fns;
    }

    /// <summary>
    /// s15Fixed16: a signed 32-bit value over 65536, so 0x00010000 is 1.0.
    /// </summary>
    private static double S15(byte[] b, int at) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(at)) / 65536.0;
    /// <summary>
    /// Values above int.MaxValue turn negative through the cast.
    /// </summary>
    private static int I32(byte[] b, int at) => (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));

    private static string ReadDescription(byte[] b, int at)
    {
        string type = Encoding.ASCII.GetString(b, at, 4);
        if (type == "desc")
        {
            int n = I32(b, at + 8);
            // The v2 ASCII count includes the terminating null, hence n−1; Math.Max covers a count
            // of 0.
            return Encoding.ASCII.GetString(b, at + 12, Math.Max(0, n - 1)).TrimEnd('\0', ' ');
        }
        if (type == "mluc")
        {
            int count = I32(b, at + 8);
            int best = -1, bestLen = 0;
            for (int i = 0; i < count; i++)
            {
                // mluc records start at +16, 12 bytes each: a two-letter language, a country code,
                // a length, and an offset from the tag start.
                int e = at + 16 + 12 * i;
                string lang = Encoding.ASCII.GetString(b, e, 2);
                int len = I32(b, e + 4), off = I32(b, e + 8);
                // The first record is kept as a fallback; the first "en" record replaces it and
                // ends the scan.
                if (best < 0 || lang == "en") { best = at + off; bestLen = len; if (lang == "en") break; }
            }
            if (best < 0) return "";
            // mluc strings are UTF-16 big-endian.
            return Encoding.BigEndianUnicode.GetString(b, best, bestLen).TrimEnd('\0');
        }
        return "";
    }

    /// <summary>CMYK profiles installed on this machine, searched in the
    /// platform's profile locations and recognised by their content rather
    /// than by their file name alone.</summary>
    public static List<(string Path, string Name)> Installed()
    {
        var dirs = new List<string>();
        if (OperatingSystem.IsWindows())
            dirs.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "spool", "drivers", "color"));
        else if (OperatingSystem.IsMacOS())
        {
            dirs.Add("/System/Library/ColorSync/Profiles");
            dirs.Add("/Library/ColorSync/Profiles");
            dirs.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/ColorSync/Profiles"));
            dirs.Add("/Library/Application Support/Adobe/Color/Profiles");
            dirs.Add("/Library/Application Support/Adobe/Color/Profiles/Recommended");
        }
        else
        {
            dirs.Add("/usr/share/color/icc");
            dirs.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/icc"));
        }

        // Recognise by content: a CMYK colour space and a B2A table.
        var found = new List<(string Path, string Name)>();
        // Missing folders are skipped and subfolders are not searched.
        foreach (var d in dirs.Where(Directory.Exists))
            foreach (var f in Directory.EnumerateFiles(d, "*.*", SearchOption.TopDirectoryOnly))
            {
                if (!f.EndsWith(".icc", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".icm", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    using var fs = File.OpenRead(f);
                    var head = new byte[24];
                    // The 24-byte prefix holds the colour space at offset 16, so non-CMYK files
                    // are dropped before a full load.
                    if (fs.Read(head, 0, 24) < 24 || Encoding.ASCII.GetString(head, 16, 4) != "CMYK") continue;
                    var p = Load(f);                              // throws if there is no B2A table
                    found.Add((f, p.Description));
                }
                catch (Exception) { /* not a usable CMYK profile; skip */ }
            }
        // Sorted by description, case-insensitively; duplicate names from different folders all
        // stay.
        return found.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
