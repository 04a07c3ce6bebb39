using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Drasalix.Core.Ir;

namespace Drasalix.Readers.Pub.Format;

/// <summary>
/// Reads the formatting overlay of a <see cref="Quill"/> container: the character (FDPC) and paragraph
/// (FDPP) plexes, the FONT table, the PL palette and the STSH styles, and maps them onto run and
/// paragraph styles.
/// </summary>
public sealed class QuillFormatting
{
    private readonly Quill _q;
    private readonly ColorResolver _colors;
    public int TextFc { get; private set; }

    /// <summary>Optional mapping for colours given as a plain value instead of a palette index.</summary>
    public Func<uint, Color>? LegacyColour { get; set; }

    public sealed record Span(int FcStart, int FcEnd, PropList Props);

    public List<Span> CharRuns { get; } = new();
    public List<Span> ParaRuns { get; } = new();
    public List<string> Fonts { get; } = new();
    public List<uint> Palette { get; } = new();
    public PropList BaseChar { get; private set; } = PropList.Empty;
    public PropList BasePara { get; private set; } = PropList.Empty;
    /// <summary>List index i = style i.</summary>
    public List<PropList> StyleChar { get; } = new();
    public List<PropList> StylePara { get; } = new();

    public QuillFormatting(Quill q, ColorResolver colors)
    {
        _q = q;
        _colors = colors;
        TextFc = q.Find("TEXT")?.Offset ?? 0;
        foreach (var e in q.Entries.Where(e => e.Name == "FDPC").OrderBy(e => e.Index)) ReadFdp(e, CharRuns);
        foreach (var e in q.Entries.Where(e => e.Name == "FDPP").OrderBy(e => e.Index)) ReadFdp(e, ParaRuns);
        CharRuns.Sort((a, b) => a.FcStart.CompareTo(b.FcStart));
        // Some writers address the plex by position local to the TEXT member rather than by absolute
        // offset: when the highest FC lies nearer the member's length than its end, positions are local.
        if (q.Find("TEXT") is { } te)
        {
            // This takes the ends of both plexes, so it must run after both ReadFdp loops.
            // ParaRuns may still be unsorted here, and Max does not depend on order.
            var hi = CharRuns.Concat(ParaRuns).Select(r => r.FcEnd).DefaultIfEmpty(0).Max();
            // For example, if TEXT sits at offset 4096 with length 2000 and the highest FC is
            // 1998, the FC is nearer the length, so TextFc becomes 0. If the highest FC were 6090,
            // the offset stays.
            if (hi > 0 && Math.Abs(hi - te.Length) < Math.Abs(hi - (te.Offset + te.Length)))
                TextFc = 0;
        }
        // Find is a binary search, so both run lists must be sorted by FcStart before any query.
        ParaRuns.Sort((a, b) => a.FcStart.CompareTo(b.FcStart));

        if (q.Find("FONT") is { } fo) ReadFonts(fo);
        if (q.Find("PL  ") is { } pl) ReadPalette(pl);
        if (q.Find("STSH", 1) is { } st) ReadDefaultStyle(st);
    }

    private ReadOnlySpan<byte> D => _q.Data;

    /// <summary>
    /// A plex entry: a u16 run count, count+1 u32 positions, then count u16 offsets (relative to the
    /// entry start) of each run's property chunk; 0 means the run carries no formatting.
    /// </summary>
    private void ReadFdp(Quill.Entry e, List<Span> into)
    {
        try
        {
            var d = _q.Data;
            int o = e.Offset;
            ushort w = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o));
            // The header is taken as 4 bytes before the positions, even though the count field is
            // a u16. A zero count, or a table that would overrun the entry, drops the whole plex.
            if (w <= 0 || 4 + (w + 1) * 4 + w * 2 > e.Length) return;
            for (int i = 0; i < w; i++)
            {
                int s = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + 4 + i * 4));
                int end = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + 4 + (i + 1) * 4));
                ushort fp = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 4 + (w + 1) * 4 + i * 2));
                PropList p = PropList.Empty;
                // The u32-at-fp read must stay inside the entry.
                if (fp > 0 && fp + 4 <= e.Length) try { p = PropList.ParseChunk(d.AsSpan(o, e.Length), fp); } catch (InvalidDataException) { }
                into.Add(new Span(s, end, p));
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // Unreadable plex: the text stays, unformatted.
        }
    }

    private void ReadFonts(Quill.Entry e)
    {
        // A u32 count at +4; from +20 a table of u32 offsets relative to +20, each → a u16 length
        // and a UTF-16LE name.
        var d = _q.Data;
        int baseOff = e.Offset + 20;
        if (baseOff + 4 > e.Offset + e.Length) return;
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(e.Offset + 4));
        for (int i = 0; i < count && baseOff + i * 4 + 4 <= e.Offset + e.Length; i++)
        {
            int nameOff = baseOff + (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(baseOff + i * 4));
            // An empty name keeps the table indices aligned. FontOfSlot skips empty names.
            if (nameOff + 2 > e.Offset + e.Length) { Fonts.Add(""); continue; }
            int chars = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(nameOff));
            // The stored character count is clamped to what remains in the member. A name running
            // past the end is truncated, not dropped.
            chars = Math.Min(chars, (e.Offset + e.Length - nameOff - 2) / 2);
            Fonts.Add(Encoding.Unicode.GetString(d, nameOff + 2, Math.Max(0, chars) * 2).TrimEnd('\0'));
        }
    }

    /// <summary>
    /// PL member: a u32 colour count, then from +12 a chain of entries, each led by its u32 length; each
    /// entry's property chunk holds the colour under key 0x0201 (opaque black if absent or unreadable).
    /// </summary>
    private void ReadPalette(Quill.Entry e)
    {
        var d = _q.Data;
        int plivarCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(e.Offset));
        int nextPlivarOff = e.Offset + 12;
        int endBlock = e.Offset + e.Length;
        for (int i = 0; i < plivarCount && nextPlivarOff + 4 <= endBlock; i++)
        {
            int localOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(nextPlivarOff));
            // Each entry's length must cover at least its own length field, or the chain cannot
            // advance. Colours parsed before a bad link are kept, so palette indices stay aligned
            // with file order.
            if (localOff < 4 || nextPlivarOff + localOff > endBlock) break;
            // The parse starts at the entry's length field itself and is bounded by the end of the
            // PL member.
            try { Palette.Add(PropList.ParseChunk(d.AsSpan(0, endBlock), nextPlivarOff).UInt(0x0201) ?? 0xFF000000); }
            catch (InvalidDataException) { Palette.Add(0xFF000000); }
            nextPlivarOff += localOff;
        }
    }

    /// <summary>
    /// STSH member: a u32 entry count at +4; from +20 a table of u32 offsets relative to +20, each to a
    /// u16 followed by a property chunk. Entries come in pairs (char, para) per style; the first pair is
    /// also the document's base character and paragraph properties.
    /// </summary>
    private void ReadDefaultStyle(Quill.Entry e)
    {
        var d = _q.Data;
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(e.Offset + 4));
        int baseOff = e.Offset + 20;
        PropList ReadEntry(int i)
        {
            // An out-of-range index yields Empty, so style lists never contain null.
            if (i >= count || baseOff + i * 4 + 4 > e.Offset + e.Length) return PropList.Empty;
            // The u16 before each chunk is skipped without being read.
            int cbOff = baseOff + (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(baseOff + i * 4));
            int propOff = cbOff + 2;
            try { return PropList.ParseChunk(d.AsSpan(0, e.Offset + e.Length), propOff); }
            catch (InvalidDataException) { return PropList.Empty; }
        }
        // With an odd count, the last unpaired entry is ignored.
        for (int k = 0; 2 * k + 1 < count; k++) // 2 entries per style: char, para
        {
            StyleChar.Add(ReadEntry(2 * k));
            StylePara.Add(ReadEntry(2 * k + 1));
        }
        // The base properties are read even when count is below 2, and then come back as Empty.
        BaseChar = ReadEntry(0);
        BasePara = ReadEntry(1);
    }

    // --- plex queries -------------------------------------------------------------------------

    private static T? Find<T>(List<Span> spans, int fc, Func<Span, T> sel) where T : class
    {
        int lo = 0, hi = spans.Count - 1;
        while (lo <= hi)
        {
            // Runs are assumed not to overlap. A position inside several runs returns whichever
            // one the search reaches first.
            int mid = (lo + hi) / 2;
            var s = spans[mid];
            if (fc < s.FcStart) hi = mid - 1;
            else if (fc >= s.FcEnd) lo = mid + 1;
            else return sel(s);
        }
        return null;
    }

    /// <summary>Paragraph properties at character position <paramref name="cp"/>.</summary>
    public PropList ParaPropsAt(int cp) => Find(ParaRuns, TextFc + cp * 2, s => s.Props) ?? PropList.Empty;

    /// <summary>
    /// Character properties for a range, split at run boundaries. From the first unaddressed position on,
    /// the rest of the range yields <see cref="PropList.Empty"/>.
    /// </summary>
    public IEnumerable<(int CStart, int CEnd, PropList P)> CharSpans(int cpStart, int cpEnd)
    {
        int cp = cpStart;
        while (cp < cpEnd)
        {
            int fc = TextFc + cp * 2;
            var r = Find(CharRuns, fc, s => s);
            if (r is null)
            {
                // The first position not covered by any run ends the walk. Later runs inside the
                // range are never consulted.
                yield return (cp, cpEnd, PropList.Empty);
                yield break;
            }
            // The end is converted from a byte FC back to a character position at two bytes per
            // character. The lower bound of cp + 1 guarantees progress even when a run ends before
            // or inside the current character.
            int end = Math.Min(cpEnd, Math.Max(cp + 1, (r.FcEnd - TextFc) / 2));
            yield return (cp, end, r.Props);
            cp = end;
        }
    }

    // --- base-property resolution -------------------------------------------------------------

    /// <summary>Value of <paramref name="key"/> in <paramref name="direct"/>, else in <paramref name="style"/>.</summary>
    private static int? Get(PropList direct, PropList style, int key) =>
        direct.Int(key) ?? style.Int(key);

    private static int? Get(PropList[] chain, int key)
    {
        foreach (var p in chain) if (p.Int(key) is { } v) return v;
        return null;
    }

    private static PropList? GetBlock(PropList[] chain, int key)
    {
        foreach (var p in chain) if (p.Block(key) is { } v) return v;
        return null;
    }

    /// <summary>True if any list in the chain carries <paramref name="key"/>.</summary>
    private static bool Flag(PropList[] chain, int key) => chain.Any(p => p.Has(key));

    /// <summary>Style index of <paramref name="para"/> (or 0).</summary>
    public static int StyleOf(PropList para) => para.Int(0x0219) ?? 0;

    /// <summary>Property chain of a style: direct props, then the style's own, then the base properties.</summary>
    private PropList[] CharChain(PropList direct, int style) =>
        new[]
        {
            direct,
            style > 0 && style < StyleChar.Count ? StyleChar[style] : PropList.Empty,
            BaseChar,
        };

    public RunStyle CharStyle(PropList p, int style = 0)
    {
        var chain = CharChain(p, style);
        string? font = chain.Select(FontOf).FirstOrDefault(f => f is not null)
                       ?? (Fonts.Count > 0 ? Fonts[0] : "Times New Roman");
        // Sizes are EMU at 12700 per point, so the default of 127000 is 10 pt.
        double size = Units.EmuToPt(Get(chain, 0x020C) ?? 127000);
        int kul = Get(chain, 0x021E) ?? 0;
        Color color = Color.Black;
        var ce = GetBlock(chain, 0x0244);
        // A palette colour below, if valid, overrides the plain colour from this block.
        if (LegacyColour is not null
            && chain.Select(c => c.Items.FirstOrDefault(i => i.Key == 0x022E)).FirstOrDefault(i => i is not null) is { } lc)
            color = LegacyColour((uint)lc.Value);
        if (ce?.Int(0x0200) is { } idx && idx >= 0 && idx < Palette.Count)
            color = _colors.Resolve(Palette[idx], Color.Black, null)!;
        // Widths and offsets are EMU (12700 per point); opacities are in 1/100000.
        LetterOutline? outline = null;
        if (GetBlock(chain, 0x0259) is { } oe && oe.Int(0x0207) is { } ow && ow > 0)
        {
            Color oc = Color.Black;
            if (oe.Int(0x0201) is { } oi && oi >= 0 && oi < Palette.Count) oc = _colors.Resolve(Palette[oi], Color.Black, null)!;
            outline = new LetterOutline(oc, Units.EmuToPt(ow), (oe.Int(0x0202) ?? 100000) / 100000.0);
        }
        LetterShadow? shadow = null;
        // A shadow needs a non-zero switch and a non-negative distance. A distance of 0 still
        // yields a shadow, with zero offset.
        if (GetBlock(chain, 0x025C) is { } se && (se.Int(0x0200) ?? 0) != 0 && se.Int(0x0203) is { } sd && sd >= 0)
        {
            // The default of 450 tenths is 45°, so a distance of 12700 gives an offset of about
            // 0.707 pt on each axis.
            double angleRad = ((se.Int(0x0204) ?? 450) / 10.0) * Math.PI / 180.0; // tenths of a degree
            double dist = Units.EmuToPt(sd);
            shadow = new LetterShadow(Color.Black, Math.Cos(angleRad) * dist, Math.Sin(angleRad) * dist,
                Units.EmuToPt(se.Int(0x0202) ?? 0), (se.Int(0x0201) ?? 100000) / 100000.0); // blur, opacity
        }
        var s = new RunStyle
        {
            FontFamily = font,
            FontSizePt = Math.Round(Math.Clamp(size, 1, 1638), 2),
            Bold = Flag(chain, 0x0202),
            Italic = Flag(chain, 0x0203),
            Superscript = (Get(chain, 0x020F) & 0xFF) == 1,
            Subscript = (Get(chain, 0x020F) & 0xFF) == 2,
            SmallCaps = Flag(chain, 0x0213) || Flag(chain, 0x0216),
            Underline = (kul & 0xFF) != 0,
            Color = color,
            Outline = outline,
            DropShadow = shadow,
        };
        return s;
    }

    /// <summary>Properties of <paramref name="under"/> merged beneath those of <paramref name="top"/>.</summary>
    private static PropList Merge(PropList top, PropList under)
    {
        var items = new List<Prop>(top.Items);
        // On a duplicate key, the top list wins.
        foreach (var p in under.Items) if (!top.Has(p.Key)) items.Add(p);
        return new PropList(items);
    }

    /// <summary>
    /// Font name of a property list: slot 0 of its font block, else the lowest of slots 1–7 that names
    /// a known font.
    /// </summary>
    private string? FontOf(PropList p)
    {
        if (p.Block(0x0224) is not { } fb) return null;
        if (FontOfSlot(fb, 0) is { } f0) return f0;
        // Only slots 1 to 7 are tried, in ascending key order, whatever order they appear in the
        // list.
        foreach (int k in fb.Items.Select(i => i.Key).Where(k => k is > 0 and < 8).OrderBy(k => k))
            if (FontOfSlot(fb, k) is { } s) return s;
        return null;
    }

    private string? FontOfSlot(PropList slots, int slot)
    {
        foreach (var item in slots.Items)
        {
            // A slot may hold a child list whose key 0 is the font index, or a plain value that is
            // the index.
            if (item.Key == slot && item.Children is { } ch
                && new PropList(ch).Int(0) is { } fi && fi >= 0 && fi < Fonts.Count && Fonts[fi].Length > 0)
                return Fonts[fi];
            if (item.Key == slot && item.Children is null
                && (int)item.Value is { } vi && vi >= 0 && vi < Fonts.Count && Fonts[vi].Length > 0)
                return Fonts[vi];
        }
        return null;
    }

    /// <summary>
    /// Applies a paragraph's formatting (its direct properties over its style, then the document base):
    /// alignment (1 = right, 2 = centre, 4–6 = justified, anything else = left), indents, spacing and
    /// line spacing.
    /// </summary>
    public void ApplyParagraph(Paragraph para, PropList direct)
    {
        int style = StyleOf(direct);
        // Style indices out of range, and style 0, fall back to the direct properties alone.
        var props = style > 0 && style < StylePara.Count ? Merge(direct, StylePara[style]) : direct;
        var baseProps = BasePara; // document base paragraph props

        int j = (Get(props, baseProps, 0x0204) ?? 0) & 0xFF;
        para.Align = j switch { 1 => TextAlign.Right, 2 => TextAlign.Center, 4 or 5 or 6 => TextAlign.Justify, _ => TextAlign.Left };
        para.IndentLeft = Get(props, baseProps, 0x020D) ?? 0;
        para.IndentFirstLine = Get(props, baseProps, 0x020C) ?? 0;
        // Negative spacing is clamped to 0.
        para.SpaceBefore = Math.Max(0, Get(props, baseProps, 0x0212) ?? 0);
        para.SpaceAfter = Math.Max(0, Get(props, baseProps, 0x0213) ?? 0);
        if (Get(props, baseProps, 0x0234) is { } lsr)
        {
            uint raw = unchecked((uint)lsr); // low bits 2: relative spacing; 0: exact height
            // Subtracting 2 clears the mode bits before scaling by 1.2192e6 per line, so a raw
            // value of 1219202 gives 1.0 and 1828802 gives 1.5. Values with low bits 1 or 3 leave
            // both spacing properties untouched.
            if ((raw & 0x3) == 2) para.LineSpacing = Math.Round((raw - 2) / 1.2192e6, 3);
            else if ((raw & 0x3) == 0 && raw > 0) para.LineHeightExact = (long)raw;
        }
    }

}
