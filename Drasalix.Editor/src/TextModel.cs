using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>A caret position: paragraph index + character offset within it.</summary>
public readonly record struct TextPos(int Para, int Offset) : IComparable<TextPos>
{
    /// <summary>
    /// Orders by paragraph first, then by offset, so (1,0) sorts after (0,500) however long
    /// paragraph 0 is.
    /// </summary>
    public int CompareTo(TextPos o) => Para != o.Para ? Para.CompareTo(o.Para) : Offset.CompareTo(o.Offset);
    public static bool operator <(TextPos a, TextPos b) => a.CompareTo(b) < 0;
    public static bool operator >(TextPos a, TextPos b) => a.CompareTo(b) > 0;
    public static bool operator <=(TextPos a, TextPos b) => a.CompareTo(b) <= 0;
    public static bool operator >=(TextPos a, TextPos b) => a.CompareTo(b) >= 0;
}

/// <summary>Pure rich-text editing operations over a story (paragraph list). No UI code — fully unit testable.</summary>
public static class TextModel
{
    public static readonly RunStyle DefaultStyle = new() { FontFamily = "Arial", FontSizePt = 12.0 };

    // ---------------------------------------------------------------- queries

    public static int Length(Paragraph p) => p.Runs.Sum(r => r.Text.Length);

    public static TextPos End(IReadOnlyList<Paragraph> story) =>
        story.Count == 0 ? new TextPos(0, 0) : new TextPos(story.Count - 1, Length(story[^1]));

    public static TextPos Clamp(IReadOnlyList<Paragraph> story, TextPos p)
    {
        if (story.Count == 0) return new TextPos(0, 0);
        int para = Math.Clamp(p.Para, 0, story.Count - 1);
        return new TextPos(para, Math.Clamp(p.Offset, 0, Length(story[para])));
    }

    /// <summary>The style a caret at this position would type with: the run just before it, or just after at a paragraph start.</summary>
    public static RunStyle StyleAt(IReadOnlyList<Paragraph> story, TextPos pos)
    {
        if (story.Count == 0) return DefaultStyle;
        pos = Clamp(story, pos);
        var p = story[pos.Para];
        int off = 0;
        Run? before = null, after = null;
        foreach (var r in p.Runs)
        {
            int end = off + r.Text.Length;
            if (r.Text.Length > 0)
            {
                // The run that ends exactly at the caret counts as "before", so typing right after
                // "bold" continues in bold.
                if (off < pos.Offset && pos.Offset <= end) before = r;
                // Only the first non-empty run starting at or after the caret is taken. It is used
                // only when nothing lies before, for example at offset 0.
                if (after == null && off >= pos.Offset) after = r;
            }
            off = end;
        }
        var inside = before ?? after ?? p.Runs.FirstOrDefault();
        if (inside?.Style != null) return inside.Style;
        // An empty paragraph with no style of its own types in the style of the previous
        // paragraph's last run.
        if (pos.Para > 0 && story[pos.Para - 1].Runs.LastOrDefault() is Run prev) return prev.Style;
        return DefaultStyle;
    }

    // ---------------------------------------------------------------- edits

    /// <summary>Ensures an offset boundary between runs at <paramref name="offset"/> chars into the paragraph; returns the run index where it starts.</summary>
    static int SplitAt(Paragraph p, int offset)
    {
        int acc = 0;
        for (int i = 0; i < p.Runs.Count; i++)
        {
            var r = p.Runs[i];
            int end = acc + r.Text.Length;
            // When the offset already falls on a run boundary, no run is split and the index of
            // the run starting there is returned.
            if (offset == acc) return i;
            if (offset < end)
            {
                // The right half copies the style and hyperlink, so splitting a run never changes
                // how its text looks or where it links.
                var right = new Run { Text = r.Text[(offset - acc)..], Style = r.Style, Hyperlink = r.Hyperlink };
                r.Text = r.Text[..(offset - acc)];
                p.Runs.Insert(i + 1, right);
                return i + 1;
            }
            acc = end;
        }
        // An offset at or past the paragraph's end gives Runs.Count, so inserting at that index
        // appends.
        return p.Runs.Count;
    }

    static Paragraph CloneProps(Paragraph p) => new()
    {
        Align = p.Align,
        SpaceBefore = p.SpaceBefore, SpaceAfter = p.SpaceAfter,
        IndentLeft = p.IndentLeft, IndentRight = p.IndentRight, IndentFirstLine = p.IndentFirstLine,
        LineSpacing = p.LineSpacing, LineHeightExact = p.LineHeightExact,
        TabStops = p.TabStops?.ToList(), ListBullet = p.ListBullet
    };

    /// <summary>Merges adjacent runs that share a style, and drops empty ones (keeping at least one run).</summary>
    static void Tidy(Paragraph p)
    {
        var merged = new List<Run>();
        foreach (var r in p.Runs)
        {
            // Runs merge only if both style and hyperlink are equal, so two adjacent links to
            // different addresses stay apart.
            if (merged.Count > 0 && merged[^1].Style == r.Style && merged[^1].Hyperlink == r.Hyperlink)
                merged[^1].Text += r.Text;
            else if (r.Text.Length != 0 || p.Runs.Count <= 1)
                merged.Add(r);
        }
        // Every paragraph keeps at least one run, so StyleAt and later edits always find a style
        // for an emptied line.
        if (merged.Count == 0 && p.Runs.Count > 0) merged.Add(new Run { Text = "", Style = p.Runs[0].Style });
        p.Runs = merged;
    }

    /// <summary>Inserts text at the position (replacing nothing), returns the position after it. <paramref name="style"/>
    /// defaults to the run under the caret. "\n" or "\r" in the text start a new paragraph.</summary>
    public static TextPos Insert(List<Paragraph> story, TextPos pos, string text, RunStyle? style = null)
    {
        // An empty story gets one blank paragraph, so Clamp and the indexing below always have a
        // paragraph to work on.
        if (story.Count == 0) story.Add(new Paragraph { Runs = { new Run { Text = "", Style = style ?? DefaultStyle } } });
        pos = Clamp(story, pos);
        style ??= StyleAt(story, pos);
        // Normalises CRLF and lone CR to LF, so "a\r\nb" makes two paragraphs, not three.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var parts = text.Split('\n');
        for (int i = 0; i < parts.Length; i++)
        {
            // Each newline splits the paragraph at the current caret, so text after the caret ends
            // up after the last inserted part.
            if (i > 0) pos = SplitParagraph(story, pos);
            // An empty part, such as the ends of "\nx\n", adds no run, but the split above still
            // makes its paragraph.
            if (parts[i].Length == 0) continue;
            var p = story[pos.Para];
            int at = SplitAt(p, pos.Offset);
            string? link;
            // The link is kept only when the runs on both sides of the insertion point carry the
            // same link.
            if (at > 0 && at < p.Runs.Count && p.Runs[at - 1].Hyperlink is { } l && l == p.Runs[at].Hyperlink) link = l;
            else link = null;                               // text typed inside a link joins it; elsewhere it stays unlinked
            p.Runs.Insert(at, new Run { Text = parts[i], Style = style, Hyperlink = link });
            Tidy(p);
            // The caret advances by the inserted length. Tidy merges runs but never changes
            // character offsets.
            pos = pos with { Offset = pos.Offset + parts[i].Length };
        }
        return pos;
    }

    /// <summary>Splits the paragraph at the position (Enter); the caret lands at the start of the new paragraph.</summary>
    public static TextPos SplitParagraph(List<Paragraph> story, TextPos pos)
    {
        pos = Clamp(story, pos);
        var p = story[pos.Para];
        // The style is taken before the split, so a paragraph left empty on either side keeps the
        // style typed at the caret.
        var styleAt = StyleAt(story, pos);
        int at = SplitAt(p, pos.Offset);
        var tail = CloneProps(p);
        // Run objects move to the tail rather than being copied. Only the paragraph properties are
        // cloned.
        tail.Runs = p.Runs.Skip(at).ToList();
        p.Runs = p.Runs.Take(at).ToList();
        if (p.Runs.Count == 0) p.Runs.Add(new Run { Text = "", Style = styleAt });
        if (tail.Runs.Count == 0) tail.Runs.Add(new Run { Text = "", Style = styleAt });
        Tidy(p); Tidy(tail);
        story.Insert(pos.Para + 1, tail);
        return new TextPos(pos.Para + 1, 0);
    }

    /// <summary>Deletes the range (Backspace/Delete/selection), returns the new caret (the range start). A caret = <paramref name="from"/> == <paramref name="to"/>.</summary>
    public static TextPos Delete(List<Paragraph> story, TextPos from, TextPos to)
    {
        if (story.Count == 0) return new TextPos(0, 0);
        from = Clamp(story, from); to = Clamp(story, to);
        if (to < from) (from, to) = (to, from);
        if (from == to) return from;
        var first = story[from.Para];
        var last = story[to.Para];
        int a = SplitAt(first, from.Offset);
        var lead = first.Runs.Take(a).ToList();
        // The first paragraph is split before the last. When both are the same paragraph, the
        // second split sees the runs the first split made, and the offsets still hold.
        int c = SplitAt(last, to.Offset);
        var rest = last.Runs.Skip(c).ToList();
        // A fully-emptied paragraph keeps the style in front of the deletion, or else that of its first run.
        var keep = lead.LastOrDefault()?.Style
            ?? first.Runs.FirstOrDefault()?.Style ?? DefaultStyle;
        // Text before the range joins text after it. For a multi-paragraph range this merges the
        // last paragraph's tail into the first.
        first.Runs = lead.Concat(rest).ToList();
        if (first.Runs.Count == 0) first.Runs.Add(new Run { Text = "", Style = keep });
        // Removes every paragraph after the first up to and including the last. A range inside one
        // paragraph removes none.
        story.RemoveRange(from.Para + 1, to.Para - from.Para);
        Tidy(first);
        return from;
    }

    public static string GetText(IReadOnlyList<Paragraph> story, TextPos from, TextPos to)
    {
        if (story.Count == 0) return "";
        from = Clamp(story, from); to = Clamp(story, to);
        if (to < from) (from, to) = (to, from);
        var sb = new System.Text.StringBuilder();
        for (int p = from.Para; p <= to.Para; p++)
        {
            var t = story[p].Text;
            int s = p == from.Para ? from.Offset : 0;
            int e = p == to.Para ? to.Offset : t.Length;
            // Math.Max guards against a negative count when the clamped offsets would cross.
            sb.Append(t, s, Math.Max(0, e - s));
            // Paragraph breaks are copied out as CRLF, which Insert turns back into single
            // paragraph splits.
            if (p < to.Para) sb.Append("\r\n");
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- formatting

    /// <summary>Applies a style change over the range.</summary>
    public static void ApplyStyle(List<Paragraph> story, TextPos from, TextPos to, Func<RunStyle, RunStyle> change)
    {
        if (story.Count == 0) return;
        from = Clamp(story, from); to = Clamp(story, to);
        if (to < from) (from, to) = (to, from);
        for (int pi = from.Para; pi <= to.Para; pi++)
        {
            var p = story[pi];
            int s = pi == from.Para ? from.Offset : 0;
            int e = pi == to.Para ? to.Offset : Length(p);
            // Empty paragraphs are handled first, because the e <= s check below would otherwise
            // always skip them.
            if (Length(p) == 0)
            {
                // Selection spans an empty paragraph (or the whole document is empty): styling it must
                // still style its runs, so the blank line takes the new formatting.
                foreach (var r in p.Runs) r.Style = change(r.Style);
                continue;
            }
            if (e <= s) continue;
            int i1 = SplitAt(p, s);
            // Splitting at s first can move e's run index, so i2 must be computed after i1.
            int i2 = SplitAt(p, e);
            for (int i = i1; i < i2; i++) p.Runs[i].Style = change(p.Runs[i].Style);
            Tidy(p);
        }
    }

    /// <summary>Splits runs at the range edges and applies <paramref name="change"/> to each run inside the range.</summary>
    public static void ApplyRuns(List<Paragraph> story, TextPos from, TextPos to, Action<Run> change)
    {
        if (story.Count == 0) return;
        from = Clamp(story, from); to = Clamp(story, to);
        if (to < from) (from, to) = (to, from);
        for (int pi = from.Para; pi <= to.Para; pi++)
        {
            var p = story[pi];
            int s = pi == from.Para ? from.Offset : 0;
            int e = pi == to.Para ? to.Offset : Length(p);
            // Unlike ApplyStyle, empty paragraphs and empty ranges are left untouched.
            if (e <= s) continue;
            int i = SplitAt(p, s);
            int i2 = SplitAt(p, e);
            for (int k = i; k < i2; k++) change(p.Runs[k]);
            Tidy(p);
        }
    }

    public static void SetHyperlink(List<Paragraph> story, TextPos from, TextPos to, string? address) =>
        ApplyRuns(story, from, to, r => { bool was = r.Hyperlink != null; r.Hyperlink = string.IsNullOrWhiteSpace(address) ? null : address.Trim();
            if (r.Hyperlink != null)
            {
                // Linked text is shown blue and underlined.
                r.Style = r.Style with { Underline = true, Color = LinkColor };
            }
            else if (was)
            {
                // Colour and underline are reset only on runs that had a link, so plain text in
                // the range keeps its formatting.
                r.Style = r.Style with { Underline = false, Color = Color.Black };
            } });

    /// <summary>Expands a position to the run with the same hyperlink (whole link) — for following/editing links.</summary>
    public static (TextPos From, TextPos To, string Link)? LinkAt(IReadOnlyList<Paragraph> story, TextPos pos)
    {
        if (story.Count == 0) return null;
        pos = Clamp(story, pos);
        var p = story[pos.Para];
        int off = 0;
        for (int i = 0; i < p.Runs.Count; i++)
        {
            int end = off + p.Runs[i].Text.Length;
            // The end > off check skips empty runs. A caret on either edge of a link run still
            // counts as inside the link.
            if (p.Runs[i].Hyperlink is { } link && pos.Offset >= off && pos.Offset <= end && end > off)
            {
                int s = off, e = end;
                // Neighbouring runs with the same address are added in, because Tidy keeps runs of
                // differing styles separate even inside one link.
                for (int j = i - 1; j >= 0 && p.Runs[j].Hyperlink == link; j--) s -= p.Runs[j].Text.Length;
                for (int j = i + 1; j < p.Runs.Count && p.Runs[j].Hyperlink == link; j++) e += p.Runs[j].Text.Length;
                return (new TextPos(pos.Para, s), new TextPos(pos.Para, e), link);
            }
            off = end;
        }
        return null;
    }

    // ---------------------------------------------------------------- numbering

    /// <summary>True for runs of digits followed by a dot — auto-numbered paragraphs store the literal marker ("1.", "2.", …).</summary>
    public static bool IsNumbered(Paragraph p) => p.ListBullet is { Length: > 1 } s && s[^1] == '.'
                                                  && s[..^1].All(char.IsDigit);

    public static void Renumber(IReadOnlyList<Paragraph> story)
    {
        int n = 0;
        foreach (var p in story)
        {
            // Numbers are rewritten in story order, so "1." set by ToggleNumbering becomes the
            // paragraph's real position in its list.
            if (IsNumbered(p)) p.ListBullet = ++n + ".";
            else n = 0;                                   // the count restarts after any non-numbered paragraph
        }
    }

    /// <summary>Word-style toggle over the given paragraphs: all numbered → remove all; otherwise number them all.</summary>
    public static void ToggleNumbering(IEnumerable<Paragraph> paras)
    {
        var list = paras.ToList();
        // This is true if any paragraph is unnumbered, and then all get numbered. Only a fully
        // numbered set is un-numbered.
        bool all = list.Any(p => !IsNumbered(p));
        foreach (var p in list)
            if (all)
            {
                p.ListBullet = "1.";
                // 18 pt left indent with a −18 pt first line gives a hanging indent. An existing
                // left indent is kept.
                if (p.IndentLeft == 0) p.IndentLeft = Emu.PerPoint * 18;            // 0.25" hanging indent
                p.IndentFirstLine = -Emu.PerPoint * 18;
            }
            else
            {
                p.ListBullet = null;
                // The indent is undone only when it still has the exact values set above, so a
                // hand-set indent survives.
                if (p.IndentFirstLine == -Emu.PerPoint * 18)
                { p.IndentFirstLine = 0; if (p.IndentLeft == Emu.PerPoint * 18) p.IndentLeft = 0; }
            }
    }

    /// <summary>Paragraphs overlapping the selection range (Word-style: empty selection = the caret's paragraph).</summary>
    public static IEnumerable<Paragraph> ParagraphsIn(IReadOnlyList<Paragraph> story, TextPos from, TextPos to)
    {
        if (story.Count == 0) yield break;
        from = Clamp(story, from); to = Clamp(story, to);
        if (to < from) (from, to) = (to, from);
        for (int i = from.Para; i <= to.Para; i++) yield return story[i];
    }

    /// <summary>The style a selection "is": the first non-empty run's style.</summary>
    public static RunStyle StyleOfRange(IReadOnlyList<Paragraph> story, TextPos from, TextPos to)
    {
        // An empty selection reports the caret's typing style, not the style of a run.
        if (from == to) return StyleAt(story, from);
        var list = new List<RunStyle>();
        from = Clamp(story, from); to = Clamp(story, to);
        if (to < from) (from, to) = (to, from);
        for (int pi = from.Para; pi <= to.Para; pi++)
        {
            var p = story[pi];
            int off = 0;
            int s = pi == from.Para ? from.Offset : 0;
            // int.MaxValue means "to the end" for paragraphs before the last one in the range.
            int e = pi == to.Para ? to.Offset : int.MaxValue;
            foreach (var r in p.Runs)
            {
                int end = off + r.Text.Length;
                if (r.Text.Length > 0 && end > s && off < e) list.Add(r.Style);
                off = end;
            }
        }
        // A selection over only empty runs falls back to the style at its start.
        return list.FirstOrDefault() ?? StyleAt(story, from);
    }

    /// <summary>Start and end of the word (letter/digit run) around <paramref name="offset"/> — for
    /// double-tap word selection. When the offset isn't on a word, a single unit (char/space) is selected.</summary>
    public static (int Start, int End) WordAt(Paragraph p, int offset)
    {
        static bool Word(char c) => char.IsLetterOrDigit(c) || c is '\'' or '-' or '_' or '’';
        string t = p.Text;
        if (t.Length == 0) return (0, 0);
        offset = Math.Clamp(offset, 0, t.Length);
        int s = offset, e = offset;
        // The caret counts as on a word if the character after or before it is a word character,
        // so a caret right after "cat" still selects "cat".
        if (!(s < t.Length && Word(t[s]) || s > 0 && Word(t[s - 1])))   // not on / at the edge of a word → one char
            return (s, Math.Min(t.Length, s + 1));
        while (s > 0 && Word(t[s - 1])) s--;
        while (e < t.Length && Word(t[e])) e++;
        return (s, e);
    }

    /// <summary>Steps a caret one char / word in a direction (−1 = left, +1 = right) across paragraph joins.
    /// By word, a word is any run of non-whitespace characters.</summary>
    public static TextPos Step(IReadOnlyList<Paragraph> story, TextPos pos, int dir, bool byWord = false)
    {
        pos = Clamp(story, pos);
        if (dir < 0)
        {
            // At a paragraph start, moving left goes to the end of the previous paragraph, and at
            // the story start it stays put.
            if (pos.Offset == 0) return pos.Para <= 0 ? pos : new TextPos(pos.Para - 1, Length(story[pos.Para - 1]));
            if (!byWord) return pos with { Offset = pos.Offset - 1 };
            string u = story[pos.Para].Text;
            int i = pos.Offset;
            while (i > 0 && char.IsWhiteSpace(u[i - 1])) i--;
            while (i > 0 && !char.IsWhiteSpace(u[i - 1])) i--;     // back to the start of the word
            return pos with { Offset = i };
        }
        if (story.Count == 0) return pos;
        int len = Length(story[pos.Para]);
        // At a paragraph end, moving right goes to the start of the next paragraph, and at the
        // story end it stays put.
        if (pos.Offset >= len) return pos.Para + 1 >= story.Count ? pos : new TextPos(pos.Para + 1, 0);
        if (!byWord) return pos with { Offset = pos.Offset + 1 };
        string t = story[pos.Para].Text;
        int j = pos.Offset;
        while (j < t.Length && !char.IsWhiteSpace(t[j])) j++;       // over the rest of the word…
        while (j < t.Length && char.IsWhiteSpace(t[j])) j++;       // …then the whitespace after it
        return pos with { Offset = j };
    }

    /// <summary>A slice of a paragraph's runs between two offsets (clone-safe copy), used when wrapping the flow across pages.</summary>
    public static Paragraph Slice(Paragraph p, int start, int end, bool continuation = false)
    {
        var c = CloneProps(p);
        // A continuation piece is not the paragraph's start, so it drops space above, first-line
        // indent and list marker.
        if (continuation) { c.SpaceBefore = 0; c.IndentFirstLine = 0; c.ListBullet = null; }
        if (end < Length(p)) c.SpaceAfter = 0;              // the rest of the paragraph continues on the next page
        int off = 0;
        foreach (var r in p.Runs)
        {
            int rEnd = off + r.Text.Length;
            int s = Math.Max(off, start), e = Math.Min(rEnd, end);
            // Only the part of each run inside [start, end) is copied. For a run at 10..20 with
            // start 15, the slice is Text[5..10].
            if (e > s) c.Runs.Add(new Run { Text = r.Text[(s - off)..(e - off)], Style = r.Style, Hyperlink = r.Hyperlink });
            off = rEnd;
        }
        // A slice containing no characters still gets one empty run, styled from the paragraph's
        // first run.
        if (c.Runs.Count == 0) c.Runs.Add(new Run { Text = "", Style = p.Runs.FirstOrDefault()?.Style ?? DefaultStyle });
        return c;
    }

    public static readonly Color LinkColor = new(5, 99, 193, 255);
}
