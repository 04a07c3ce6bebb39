/*
 * Converts an HTML clipboard fragment into IR paragraphs whose runs carry a style and an optional
 * hyperlink. Parse first narrows the input to the StartFragment/EndFragment slice when both
 * markers are present. It then walks the TagPattern matches in order, passing the text between
 * tags to the local Text function, which collapses whitespace and appends to or merges with the
 * current paragraph's runs. Each opening tag saves the current style and link on a stack and
 * derives a new style from the tag, its font/href attributes and inline CSS (ApplyCss, Family,
 * ParseColor); each closing tag pops back to its match. Block tags end the current paragraph, and
 * TrimEnd strips its trailing spaces.
 */
namespace Drasalix.Editor;

using System.Text.RegularExpressions;
using Drasalix.Core.Ir;

/// <summary>Translate an HTML run (what Word puts on the clipboard) into IR paragraphs, so a pasted
/// selection keeps its bold/italic/underline/font. The tags handled are the
/// ones Word and Writer actually emit — b/strong/i/em/u and inline style="…"; the rest (spans, divs, pictures)
/// are ignored rather than guessed at.</summary>
public static partial class HtmlText
{
    /// <summary>
    /// Matches either a comment (lazy, and Singleline so it can span lines) or a tag with an
    /// optional leading slash, a name, and the raw attribute text up to the next '&gt;'. A comment
    /// match has no tag group, which Parse uses to skip it.
    /// </summary>
    [GeneratedRegex(@"<!--.*?-->|<(?<close>/)?(?<tag>[a-zA-Z][a-zA-Z0-9]*)(?<attrs>[^>]*)>", RegexOptions.Singleline)]
    private static partial Regex TagPattern();

    /// <summary>
    /// The value may be double-quoted, single-quoted or bare, and all three forms land in the same
    /// group v.
    /// </summary>
    [GeneratedRegex(@"(?<name>[a-zA-Z-]+)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))")]
    private static partial Regex AttrPattern();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// Opening or closing any of these tags ends the current paragraph, so the next text starts a
    /// new one.
    /// </summary>
    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "tr", "blockquote", "pre", "table", "ul", "ol",
    };

    /// <summary>
    /// Text inside these tags is dropped entirely; nesting is counted in skipDepth.
    /// </summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase) { "head", "style", "script", "title" };

    /// <summary>Parse an HTML fragment. When the clipboard carries the usual StartFragment/EndFragment markers
    /// only that slice is meant to be pasted; the rest of the document (meta, style, the document wrapper) is
    /// left out.</summary>
    public static List<Paragraph> Parse(string html, RunStyle basis)
    {
        // With only one marker, or EndFragment before StartFragment, the whole input is parsed.
        int start = html.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        int end = html.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
        if (start >= 0 && end > start)
        {
            // The slice excludes both marker comments themselves.
            html = html[(start + "<!--StartFragment-->".Length)..end];
        }

        var paras = new List<Paragraph>();
        // Null between blocks; Text opens a paragraph lazily only when non-blank text arrives.
        Paragraph? cur = null;

        // The element stack carries each tag's style, and — for an <a> — its link, so styles land back
        // cleanly whatever the nesting depth.
        var stack = new Stack<(string Tag, RunStyle Style, string? Link)>();
        // Always the style of the innermost open tag; it is restored from the stack when that tag
        // closes.
        RunStyle style = basis;
        string? link = null;
        int skipDepth = 0;
        bool pendingSpace = false;

        // Adds one span of raw text between tags to the current paragraph, opening a new paragraph
        // if none is open.
        void Text(string raw)
        {
            if (skipDepth > 0)
            {
                return;
            }
            // HTML runs on whitespace; only an explicit <br> breaks a line.
            string s = Spaces().Replace(System.Net.WebUtility.HtmlDecode(raw).Replace('\u00A0', ' '), " ");
            if (s.Length == 0)
            {
                return;
            }
            if (cur is null)
            {
                // Text outside any block element starts a paragraph.
                if (s.Trim().Length == 0)
                {
                    return;
                }
                cur = new Paragraph();
                paras.Add(cur);
                s = s.TrimStart();
                pendingSpace = false;
            }
            else if (cur.Runs.Count == 0)
            {
                // A paragraph that has no runs yet drops leading spaces, so indentation after a
                // block tag is not kept.
                s = s.TrimStart();
            }
            if (s.Length == 0)
            {
                return;
            }

            // Whitespace that ran across a tag boundary still counts as one
            // space, once, and never at a paragraph's start.
            if (pendingSpace && !s.StartsWith(' ') && cur.Runs.Count > 0 && !cur.Runs[^1].Text.EndsWith(' '))
            {
                s = " " + s;
            }
            pendingSpace = false;

            // Adjacent text with an equal style and the same link joins the previous run instead
            // of starting a new one.
            if (cur.Runs.Count > 0 && cur.Runs[^1].Style == style && cur.Runs[^1].Hyperlink == link)
            {
                cur.Runs[^1].Text += s;
            }
            else
            {
                cur.Runs.Add(new Run { Text = s, Style = style, Hyperlink = link });
            }
        }

        // Finishes the open paragraph, if any, by trimming trailing spaces; the next text opens a
        // fresh one.
        void EndParagraph()
        {
            if (cur is not null)
            {
                TrimEnd(cur);
                cur = null;
            }
        }

        int pos = 0;
        // pos marks the end of the previous match, so the text before each tag is emitted before
        // the tag changes the style.
        foreach (System.Text.RegularExpressions.Match m in TagPattern().Matches(html))
        {
            Text(html[pos..m.Index]);
            pos = m.Index + m.Length;
            if (!m.Groups["tag"].Success)
            {
                continue; // a comment
            }
            string tag = m.Groups["tag"].Value.ToLowerInvariant();
            bool close = m.Groups["close"].Success;

            if (Skipped.Contains(tag))
            {
                // An opening skipped tag deepens the count and a closing one reduces it, never
                // below zero, so a stray close cannot unbalance the count.
                skipDepth = Math.Max(0, skipDepth + (close ? -1 : 1));
                continue;
            }
            if (skipDepth > 0)
            {
                continue;
            }

            // A break with no open paragraph is dropped, so a leading <br> adds nothing.
            if (tag == "br")
            {
                // VT is the manual line break.
                cur?.Runs.Add(new Run { Text = "\u000B", Style = style });
                continue;
            }

            // A table cell boundary is an ordinary tab, so the paste lands in the next cell once it is
            // converted back to cell text.
            if (tag is "td" or "th")
            {
                // Only a cell that follows earlier text adds a tab. Since tr is a block,
                // <tr><td>A</td><td>B</td></tr> yields one paragraph "A\tB" with no leading tab.
                if (!close && cur is { Runs.Count: > 0 })
                {
                    cur.Runs.Add(new Run { Text = "\t", Style = style });
                }
                continue;
            }

            // Runs for both opening and closing block tags.
            if (Blocks.Contains(tag))
            {
                EndParagraph();
            }

            if (close)
            {
                // A close with no matching open tag is ignored. Otherwise entries are popped down
                // to and including the match, so any unclosed inner tags lose their styling too.
                if (stack.Any(s => s.Tag == tag))
                {
                    while (stack.Count > 0)
                    {
                        (string t, RunStyle s, string? l) = stack.Pop();
                        style = s;
                        link = l;
                        if (t == tag)
                        {
                            break;
                        }
                    }
                }
                continue;
            }
            // A self-closing tag is never pushed, so it cannot change the style or leave an entry
            // on the stack.
            if (m.Groups["attrs"].Value.TrimEnd().EndsWith('/'))
            {
                continue; // a void element (<br/>, <img/>) has no content
            }
            // The pre-tag style and link are saved before this tag changes them.
            stack.Push((tag, style, link));
            // Attribute names are lowercased, the first of any duplicates wins, and values are
            // entity-decoded.
            var attrs = AttrPattern().Matches(m.Groups["attrs"].Value)
                .DistinctBy(x => x.Groups["name"].Value.ToLowerInvariant(), StringComparer.Ordinal)
                .ToDictionary(x => x.Groups["name"].Value.ToLowerInvariant(), x => System.Net.WebUtility.HtmlDecode(x.Groups["v"].Value), StringComparer.Ordinal);

            style = tag switch
            {
                "b" or "strong" or "h1" or "h2" or "h3" or "h4" or "th" => style with { Bold = true },
                "i" or "em" => style with { Italic = true },
                "u" or "ins" => style with { Underline = true },
                "s" or "strike" or "del" => style with { Strikethrough = true },
                "sup" => style with { Superscript = true, Subscript = false },
                "sub" => style with { Subscript = true, Superscript = false },
                _ => style,
            };
            // Headings only raise the size: an h1 inside 24 pt text stays at 24 pt.
            if (tag == "h1")
            {
                style = style with { FontSizePt = Math.Max(style.FontSizePt, 20) };
            }
            if (tag == "h2")
            {
                style = style with { FontSizePt = Math.Max(style.FontSizePt, 16) };
            }
            // An empty href or an in-page "#" anchor does not create a link.
            if (tag == "a" && attrs.TryGetValue("href", out string? href) && href.Length > 0 && !href.StartsWith('#'))
            {
                // The target on the run, plus the conventional underline and blue that marks a hyperlink.
                link = href;
                style = style with { Underline = true, Color = TextModel.LinkColor };
            }
            if (tag == "font")
            {
                if (attrs.TryGetValue("color", out string? c) && ParseColor(c) is Color colored)
                {
                    style = style with { Color = colored };
                }
                if (attrs.TryGetValue("face", out string? face) && Family(face) is string name)
                {
                    style = style with { FontFamily = name };
                }
            }
            // Inline CSS is applied last, so it overrides values set by the tag or by <font>.
            if (attrs.TryGetValue("style", out string? css))
            {
                style = ApplyCss(style, css);
            }
        }
        // Text after the last tag would otherwise be lost.
        Text(html[pos..]);
        EndParagraph();

        // A paragraph of nothing but whitespace (an empty wrapper div, a trailing <br>) is not a paragraph.
        paras.RemoveAll(p => p.Runs.All(r => r.Text.Trim().Length == 0));
        return paras;
    }

    /// <summary>
    /// Only spaces are trimmed, so a final tab or line-break run is kept; whitespace-only runs at
    /// the end are removed before the last remaining run is trimmed.
    /// </summary>
    private static void TrimEnd(Paragraph p)
    {
        // Trailing whitespace before a block boundary is not significant.
        while (p.Runs.Count > 0 && p.Runs[^1].Text.TrimEnd(' ').Length == 0)
        {
            p.Runs.RemoveAt(p.Runs.Count - 1);
        }
        if (p.Runs.Count > 0)
        {
            p.Runs[^1].Text = p.Runs[^1].Text.TrimEnd(' ');
        }
    }

    /// <summary>
    /// Applies each "property: value" declaration in order, so a later declaration overrides an
    /// earlier one. Names and values are lowercased and unknown properties are ignored.
    /// </summary>
    private static RunStyle ApplyCss(RunStyle style, string css)
    {
        foreach (string decl in css.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int c = decl.IndexOf(':');
            if (c < 0)
            {
                continue;
            }
            string prop = decl[..c].Trim().ToLowerInvariant();
            string val = decl[(c + 1)..].Trim().ToLowerInvariant();
            switch (prop)
            {
                case "font-weight":
                    // Any other value clears bold: "700" sets it, while "500" or "normal" clears
                    // it.
                    style = style with { Bold = val is "bold" or "bolder" || (int.TryParse(val, out int w) && w >= 600) };
                    break;
                case "font-style":
                    style = style with { Italic = val.StartsWith("italic") || val.StartsWith("oblique") };
                    break;
                case "text-decoration" or "text-decoration-line":
                    if (val.Contains("underline"))
                    {
                        style = style with { Underline = true };
                    }
                    if (val.Contains("line-through"))
                    {
                        style = style with { Strikethrough = true };
                    }
                    // "none" clears both decorations, even if an earlier underline or line-through
                    // set them.
                    if (val.StartsWith("none"))
                    {
                        style = style with { Underline = false, Strikethrough = false };
                    }
                    break;
                case "color" when ParseColor(val) is Color col:
                    style = style with { Color = col };
                    break;
                // The original text is passed instead of val so that the family name keeps its
                // case.
                case "font-family" when Family(decl[(c + 1)..]) is string family:
                    style = style with { FontFamily = family };
                    break;
                case "vertical-align":
                    if (val == "super")
                    {
                        style = style with { Superscript = true, Subscript = false };
                    }
                    if (val == "sub")
                    {
                        style = style with { Subscript = true, Superscript = false };
                    }
                    break;
                case "font-size":
                    // Only the leading digits and dots are parsed; the unit is read from the end
                    // of the value.
                    double num = double.TryParse(new string(val.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
                    if (num > 0)
                    {
                        // Units other than pt and px, such as em or %, give 0 and are ignored.
                        // "14px" gives 10.5 pt, and "11.3pt" rounds to the nearest half point,
                        // 11.5.
                        double pt = val.EndsWith("pt") ? num : val.EndsWith("px") ? num * 0.75 : 0;
                        if (pt is >= 4 and <= 400)
                        {
                            style = style with { FontSizePt = Math.Round(pt * 2) / 2 };
                        }
                    }
                    break;
            }
        }
        return style;
    }

    /// <summary>The first real family name in a CSS font-family list, skipping generic families.</summary>
    private static string? Family(string list)
    {
        // Quotes are stripped, and generic families, CSS keywords and names starting with '-' are
        // passed over. With no other name left, the result is null.
        foreach (string name in list.Split(','))
        {
            string n = name.Trim().Trim('"', '\'').Trim();
            if (n.Length > 0 && n.ToLowerInvariant() is not "serif" and not "sans-serif" and not "monospace" and not "system-ui"
                and not "cursive" and not "fantasy" and not "inherit" and not "initial" && !n.StartsWith('-'))
            {
                return n;
            }
        }
        return null;
    }

    private static Color? ParseColor(string value)
    {
        value = value.Trim().ToLowerInvariant();
        if (value.StartsWith('#'))
        {
            string hex = value[1..];
            // Three-digit shorthand doubles each digit, so "abc" becomes "aabbcc"; longer hex is
            // cut to six digits, so an alpha pair is dropped.
            if (hex.Length == 3)
            {
                hex = string.Concat(hex.Select(ch => $"{ch}{ch}"));
            }
            return Color.TryParse(hex.Length >= 6 ? hex[..6] : hex);
        }
        if (value.StartsWith("rgb"))
        {
            // The first three numbers are clamped to 0–255 and the alpha is always 255, so
            // "rgba(10,20,30,0.5)" gives (10,20,30) opaque.
            var nums = System.Text.RegularExpressions.Regex.Matches(value, @"\d+(\.\d+)?").Select(m => double.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
            if (nums.Count >= 3)
            {
                return new Color((byte)Math.Clamp(nums[0], 0, 255), (byte)Math.Clamp(nums[1], 0, 255), (byte)Math.Clamp(nums[2], 0, 255), 255);
            }
        }
        // Only these named colors are recognized; anything else, including an rgb() with fewer
        // than three numbers, gives null.
        return value switch
        {
            "black" => new Color(0, 0, 0, 255),
            "white" => new Color(255, 255, 255, 255),
            "red" => new Color(255, 0, 0, 255),
            "blue" => new Color(0, 0, 255, 255),
            "green" => new Color(0, 128, 0, 255),
            "gray" or "grey" => new Color(128, 128, 128, 255),
            _ => null,
        };
    }

    /// <summary>True if the fragment amounts to something HTML adds — more than the plain text it carries.</summary>
    public static bool HasFormatting(IEnumerable<Paragraph> paragraphs, RunStyle basis)
        => paragraphs.SelectMany(p => p.Runs).Any(r => r.Style != basis || r.Hyperlink is not null);
}
