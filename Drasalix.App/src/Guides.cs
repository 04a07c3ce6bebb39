using Drasalix.Core.Ir;

namespace Drasalix.App;

/// <summary>
/// Hand-drawn ruler guides (Word's light blue lines), carried per page in
/// document metadata under one key: "v72;v540;h100" - a 'v'/'h' prefix and a point
/// position from the page's top-left.
/// </summary>
public static class Guides
{
    private const string MarginKey = "drasalix:margin";

    /// One page margin for the document (points). Generated docs carry it; the
    /// default is half an inch. At a quarter of the page's smaller side or more it
    /// reads as unset.
    public static float Margin(PubDocument d, Page page)
    {
        // A missing or unparsable value falls back to 36 points, which is half an inch.
        var v = d.Metadata.TryGetValue(MarginKey, out var s)
            && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m)
            ? m : 36f;
        // The page size is divided by 12700, the EMU-per-point factor. On a 612 by 792 point page
        // a margin must be under 153 points; otherwise 0 is returned.
        return v * 4 < Math.Min(page.Width, page.Height) / 12700f ? v : 0;
    }

    public static void SetMargin(PubDocument d, float points)
        => d.Metadata[MarginKey] = points.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    public static List<(bool vertical, float pos)> Of(PubDocument d, Page page)
    {
        var list = new List<(bool, float)>();
        if (!d.Metadata.TryGetValue(Key(page), out var s)) return list;
        // Empty segments, a lone letter and unparsable numbers are skipped silently. Any prefix
        // other than 'v' reads as horizontal.
        foreach (var part in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (part.Length > 1 && float.TryParse(part[1..], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var p))
                list.Add((part[0] == 'v', p));
        return list;
    }

    public static void Set(PubDocument d, Page page, IEnumerable<(bool vertical, float pos)> guides)
    {
        // Only exact duplicates are dropped. Positions are written with two decimals, so two
        // near-equal guides can still serialize to the same text.
        guides = guides.Distinct();
        var text = string.Join(";", guides.Select(g => (g.vertical ? "v" : "h") + g.pos.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
        // An empty guide set removes the key instead of storing an empty string, so Of then
        // returns an empty list.
        if (text.Length == 0) d.Metadata.Remove(Key(page));
        else d.Metadata[Key(page)] = text;
    }

    /// <summary>
    /// Keyed by page Id, so guides follow the page rather than its position in the document.
    /// </summary>
    private static string Key(Page p) => "drasalix:guides:" + p.Id;
}
