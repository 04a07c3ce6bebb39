/*
 * Maps requested font families to Skia typefaces and splits text by which family can draw each
 * character. Resolve tries the exact family, then the Substitutes list, then a mono/serif/sans
 * guess from keywords in the name, then Skia defaults, and records every substitution in
 * SubstitutionsUsed. TryMatch checks installed fonts before fonts embedded in the assembly.
 * FontFor builds an SKFont from a run style and fakes bold or italic when the face lacks them.
 * SplitByCoverage groups consecutive code points that share the same fallback family. All lookups
 * are memoized in static concurrent caches that live for the whole process.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Drasalix.Core.Ir;
using SkiaSharp;

namespace Drasalix.Writers.Rendering;

public static class FontMap
{
    // Maps source typeface -> general-purpose target typeface. Ordered by plausibility.
    public static readonly IReadOnlyDictionary<string, string[]> Substitutes = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Sabon Next"] = new[] { "George", "Libertinus Serif", "Linux Libertine O", "Liberation Serif" },
        ["Iowan Old Style"] = new[] { "George", "Libertinus Serif", "Linux Libertine O" },
        ["Palatino"] = new[] { "Palatino Linotype", "Book Antiqua", "George", "Libertinus Serif", "Linux Libertine O" },
        ["Midnight Sun"] = new[] { "Georgia", "Cambria", "George", "Libertinus Serif" },
        ["Georgia Pro"] = new[] { "George", "Libertinus Serif", "Linux Libertine O" },
        ["Times New Roman"] = new[] { "Liberation Serif", "Times", "Libertinus Serif", "Linux Libertine O" },
        ["Helvetica Neue"] = new[] { "Helvetica", "Arial", "Liberation Sans", "DejaVu Sans", "Noto Sans", "George" },
        ["Helvetica"] = new[] { "Liberation Sans", "Arial", "DejaVu Sans", "Noto Sans" },
        ["OCR B MT"] = new[] { "Menlo", "Courier New", "JetBrains Mono", "Liberation Mono", "DejaVu Sans Mono" },
        ["Avenir Next"] = new[] { "Helvetica", "Gill Sans", "Trebuchet MS", "Verdana", "DejaVu Sans", "Noto Sans" },
        ["Gill Sans"] = new[] { "Liberation Sans", "Trebuchet MS", "Verdana", "DejaVu Sans" },
        ["Optima"] = new[] { "Nimbus Roman", "Liberation Serif", "Gill Sans" },
        ["Futura"] = new[] { "Avenir", "Verdana", "Trebuchet MS", "DejaVu Sans", "Noto Sans" },
        ["Geneva"] = new[] { "Liberation Sans", "Verdana", "DejaVu Sans", "Noto Sans" },
        ["Verdana"] = new[] { "DejaVu Sans", "Noto Sans", "Liberation Sans", "Trebuchet MS" },
        ["Trebuchet MS"] = new[] { "Verdana", "Gill Sans", "DejaVu Sans", "Noto Sans" },
        ["Tahoma"] = new[] { "DejaVu Sans", "Verdana", "Noto Sans", "Liberation Sans" },
        ["Courier New"] = new[] { "Liberation Mono", "DejaVu Sans Mono", "Courier New" },
        ["SF Pro"] = new[] { "Helvetica", "Arial", "DejaVu Sans", "Noto Sans", "Liberation Sans" },
        ["Geronimo"] = new[] { "Liberation Sans", "Verdana", "Gill Sans", "DejaVu Sans" },
        ["Editorial New"] = new[] { "Palatino", "Georgia", "George", "Times New Roman", "Liberation Serif", "Libertinus Serif", "Linux Libertine O" },
        ["Commissioner"] = new[] { "George", "Times New Roman", "Liberation Serif", "Libertinus Serif", "Linux Libertine O" },
        ["ABC Ginto Nord"] = new[] { "Helvetica", "Liberation Sans", "Avenir", "DejaVu Sans", "Noto Sans" },
        ["Clarendon"] = new[] { "Liberation Serif", "Rockwell", "Nimbus Roman", "Georgia", "Libertinus Serif", "George" },
        ["Times"] = new[] { "Liberation Serif", "Times New Roman", "Libertinus Serif" },
        ["Arial"] = new[] { "Liberation Sans", "Helvetica", "DejaVu Sans", "Noto Sans" },
        ["Roboto Condensed"] = new[] { "Roboto", "Helvetica", "Liberation Sans", "DejaVu Sans", "Noto Sans" },
        ["Symbol"] = new[] { "Libertinus Serif", "DejaVu Serif", "Noto Serif" },
        ["Trebuchet"] = new[] { "DejaVu Sans", "Noto Sans", "Liberation Sans" },
        ["Arimo"] = new[] { "Liberation Sans", "Roboto", "Helvetica", "DejaVu Sans", "Noto Sans" },
        ["Roboto"] = new[] { "DejaVu Sans", "Helvetica", "Liberation Sans", "Noto Sans" },
        ["Noto Sans"] = new[] { "DejaVu Sans", "Liberation Sans", "Roboto" },
        ["Sans-serif"] = new[] { "Liberation Sans", "DejaVu Sans", "Noto Sans" },
        ["Neue Helvetica"] = new[] { "Helvetica", "Arial", "Liberation Sans", "DejaVu Sans", "Noto Sans" },
        ["Source Code Pro"] = new[] { "Menlo", "JetBrains Mono", "Courier New", "Liberation Mono" },
        ["Monospace"] = new[] { "Menlo", "JetBrains Mono", "Courier New", "Liberation Mono", "DejaVu Sans Mono" },
        ["Menlo"] = new[] { "JetBrains Mono", "Courier New", "Liberation Mono" },
        ["Serif"] = new[] { "Liberation Serif", "Linux Libertine O", "Libertinus Serif", "Times New Roman", "Noto Serif" },
        ["Bodoni"] = new[] { "GFS Didot",  "Liberation Serif", "Didot", "Times New Roman", "Linux Libertine O" },
    };

    static readonly string[] SerifKeywords = { "Serif", "Roman", "Georgia", "Times", "Book Antiqua", "Palatino", "Cambria", "Didot", "Bodoni" };
    static readonly string[] MonoKeywords = { "Mono", "Code", "Courier", "Console", "Typewriter" };

    /// <summary>
    /// The tuple key compares strings ordinally, so "Arial" and "arial" are cached separately even
    /// though the Substitutes lookup ignores case.
    /// </summary>
    static readonly ConcurrentDictionary<(string fam, bool b, bool i), SKTypeface> Cache = new();
    /// <summary>
    /// Maps each requested family to the family actually used; exact hits are not recorded, and a
    /// later resolution of the same name overwrites the entry.
    /// </summary>
    public static ConcurrentDictionary<string, string> SubstitutionsUsed { get; } = new();

    public static SKTypeface Resolve(string family, bool bold, bool italic)
    {
        // ConcurrentDictionary may run this factory more than once under contention and keep just
        // one result, so SubstitutionsUsed can be written by a losing call.
        return Cache.GetOrAdd((family, bold, italic), k =>
        {
            var (fam, b, i) = k;
            var style = new SKFontStyle(b ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                i ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

            SKTypeface hit = TryMatch(fam, style);
            if (hit is not null) return hit;

            // Candidates are tried in list order and the first available one wins: for "Helvetica"
            // with Liberation Sans absent but Arial present, Arial is used and recorded.
            if (Substitutes.TryGetValue(fam, out var list))
            {
                foreach (var candidate in list)
                {
                    var sub = TryMatch(candidate, style);
                    if (sub is not null) { SubstitutionsUsed[fam] = candidate; return sub; }
                }
            }

            // isSerif is only used by the last fallback. "Source Code Pro" contains "Code" and
            // goes to the mono list; "Old Times" contains "Times" and ends on Libertinus Serif.
            bool isSerif = SerifKeywords.Any(w => fam.Contains(w, System.StringComparison.OrdinalIgnoreCase));
            if (MonoKeywords.Any(w => fam.Contains(w, System.StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var generic in new[] { "Liberation Mono", "DejaVu Sans Mono", "Courier New", "Menlo" })
                {
                    var tf = TryMatch(generic, style);
                    if (tf is not null) { SubstitutionsUsed[fam] = generic; return tf; }
                }
            }

            // Falls through to whatever the font manager picks for a null family, then
            // SKTypeface.Default.
            var final = TryMatch(isSerif ? "Libertinus Serif" : "Liberation Sans", style)
                ?? SKFontManager.Default.MatchFamily(null, style) ?? SKTypeface.Default;
            SubstitutionsUsed[fam] = final.FamilyName;
            return final;
        });
    }

    static SKTypeface TryMatch(string candidate, SKFontStyle style)
    {
        var m = SKFontManager.Default.MatchFamily(candidate, style);
        // MatchFamily may return some other family as its own substitute; the name check rejects
        // that so the substitute lists keep control.
        if (m is not null && m.FamilyName.Equals(candidate, System.StringComparison.OrdinalIgnoreCase)) return m;
        // Weight 600 or more counts as bold, so a Bold request (700) passes; any non-upright
        // slant, oblique included, counts as italic.
        return MatchBundledFont(candidate, style.Weight >= (int)SKFontStyleWeight.SemiBold, (int)style.Slant != 0);
    }

    static SKTypeface MatchBundledFont(string candidate, bool bold, bool italic)
    {
        var matches = BundledFonts.Value.Where(t => t.FamilyName.Equals(candidate, System.StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0) return null;
        // A bold mismatch costs 2 and an italic mismatch 1, so weight wins. Wanting bold italic
        // from a Bold face (score 1) and an Italic face (score 2) picks Bold. Ties keep resource
        // order.
        return matches.OrderBy(t => (t.IsBold == bold ? 0 : 2) + (t.IsItalic == italic ? 0 : 1)).First();
    }

    /// <summary>
    /// Built once on first use; Lazy's default mode makes that initialization thread-safe.
    /// </summary>
    static readonly System.Lazy<List<SKTypeface>> BundledFonts = new(() =>
    {
        var list = new List<SKTypeface>();
        var asm = typeof(FontMap).Assembly;
        // Only resource names containing ".Fonts." are loaded.
        foreach (var res in asm.GetManifestResourceNames().Where(n => n.Contains(".Fonts.", System.StringComparison.Ordinal)))
        {
            using var s = asm.GetManifestResourceStream(res);
            if (s is null) continue;
            var ms = new System.IO.MemoryStream(); s.CopyTo(ms); ms.Position = 0;
            var tf = SKTypeface.FromStream(ms);
            if (tf is not null) list.Add(tf);
        }
        return list;
    });

    /// <summary>
    /// A null value means either the preferred face has the glyph or no fallback was found; both
    /// mean "draw with the preferred face".
    /// </summary>
    static readonly ConcurrentDictionary<(string fam, bool b, bool i, int cp), string> CoverCache = new();

    static bool HasGlyph(SKTypeface tf, int cp)
    {
        using var f = new SKFont(tf, 12);
        // Glyph id 0 is .notdef, meaning the face has no glyph for cp.
        return f.GetGlyph(cp) != 0;
    }

    // family that can actually draw codepoint cp for this style
    static string CoverFor(SKTypeface tf, bool bold, bool italic, int cp)
    {
        if (HasGlyph(tf, cp)) return null;
        var style = new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        // Asks the system font manager for any face containing cp, then checks that face really
        // has the glyph.
        var any = SKFontManager.Default.MatchCharacter(tf.FamilyName, style, null, cp);
        return any is not null && HasGlyph(any, cp) ? any.FamilyName : null;
    }

    public static SKFont FontFor(RunStyle s, string fallbackFamily = null)
    {
        float size = (float)s.FontSizePt;
        // A 12pt superscript becomes 6.96pt.
        if (s.Superscript || s.Subscript) size *= 0.58f;
        // A fallbackFamily, such as a coverFamily from SplitByCoverage, skips the substitute chain
        // and is not recorded in SubstitutionsUsed.
        var tf = fallbackFamily is null ? Resolve(s.FontFamily, s.Bold, s.Italic) : PreferredTypeface(fallbackFamily, s.Bold, s.Italic);
        // The 0.5 floor keeps zero or negative style sizes from producing an unusable font.
        var f = new SKFont(tf, System.Math.Max(size, 0.5f)) { Subpixel = true, LinearMetrics = true };
        // Synthetic bold applies only below weight 600, so a SemiBold face is not emboldened.
        if (s.Bold && !tf.IsBold && tf.FontWeight < 600) f.Embolden = true;
        // The skew fakes italic only for upright faces, so an oblique face is never slanted twice.
        if (s.Italic && !tf.IsItalic && tf.FontSlant == SKFontStyleSlant.Upright) f.SkewX = -0.2f;
        return f;
    }

    static readonly ConcurrentDictionary<(string fam, bool b, bool i), SKTypeface> PreferredCache = new();
    /// <summary>
    /// Unlike TryMatch, this neither checks the returned family name nor looks at bundled fonts.
    /// </summary>
    static SKTypeface PreferredTypeface(string fam, bool bold, bool italic)
        => PreferredCache.GetOrAdd((fam, bold, italic), k =>
            SKFontManager.Default.MatchFamily(k.fam, new SKFontStyle(k.b ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                k.i ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)) ?? SKTypeface.Default);

    public static IEnumerable<(string text, string coverFamily)> SplitByCoverage(string text, RunStyle s)
    {
        var preferred = Resolve(s.FontFamily, s.Bold, s.Italic);
        var sb = new StringBuilder();
        string cur = null;
        for (int i = 0; i < text.Length;)
        {
            // ConvertToUtf32 throws ArgumentException on a lone surrogate.
            int cp = char.ConvertToUtf32(text, i);
            string cover = null;
            // Control characters get a null cover and so join or break runs like characters the
            // preferred face covers.
            if (!char.IsControl(text[i])) cover = CoverCache.GetOrAdd((preferred.FamilyName, s.Bold, s.Italic, cp),
                k => CoverFor(preferred, k.Item2, k.Item3, k.cp));
            // A new segment starts whenever the cover family changes. With "a", an emoji, then
            // "b", and a preferred face lacking the emoji, this yields ("a", null), (emoji, its
            // family), ("b", null).
            if (sb.Length > 0 && cover != cur)
            {
                yield return (sb.ToString(), cur);
                sb.Clear();
            }
            cur = cover;
            sb.Append(char.ConvertFromUtf32(cp));
            i += char.IsSurrogatePair(text, i) ? 2 : 1;
        }
        // Flushes the last segment; empty text yields nothing.
        if (sb.Length > 0) yield return (sb.ToString(), cur);
    }
}
