using Localization;
using Drasalix.Core.Ir;
using SkiaSharp;

namespace Drasalix.Writers.Rendering;

/// <summary>
/// Turns the IR's paragraphs into positioned text pieces inside a box: wrapping,
/// justification, columns, flow around wrap regions and vertical alignment.
/// </summary>
public static class TextLayout
{
    const float DefaultTabStop = 36f; // default tab interval (0.5 inch)

    /// <summary>A wrap region in text-relative pt coordinates.</summary>
    public readonly record struct Obstacle(float Left, float Top, float Right, float Bottom);

    /// <summary>
    /// The wrap regions a frame's text must flow around, in pt relative to the frame's
    /// text area (bounds plus padding). A multi-column frame ignores
    /// <see cref="TextFrameElement.WrapAround"/>; derived wrap regions always apply.
    /// Returns null when there are none.
    /// </summary>
    public static List<Obstacle> ObstaclesFor(TextFrameElement t)
    {
        long tl = t.Bounds.X + t.Padding.Left;
        long tt = t.Bounds.Y + t.Padding.Top;
        var wrap = new List<Obstacle>();
        if (t.Columns <= 1)
        {
            var wa = t.WrapAround;
            if (wa is { Count: > 0 })
                wrap.AddRange(wa.Select(r => new Obstacle(ToPt(r.X - tl), ToPt(r.Y - tt),
                    ToPt(r.Right - tl), ToPt(r.Bottom - tt))));
        }
        var wd = t.WrapDerived;
        if (wd is { Count: > 0 })
            wrap.AddRange(wd.Select(r => new Obstacle(ToPt(r.X - tl), ToPt(r.Y - tt),
                ToPt(r.Right - tl), ToPt(r.Bottom - tt))));
        return wrap.Count > 0 ? wrap : null;
    }

    /// <summary>
    /// The widest horizontal gap within <c>[left, right]</c> that no obstacle overlapping
    /// the band <c>[top, top + height]</c> covers. When that gap is narrower than a quarter
    /// of the span (at least 24pt), the full span is returned with <c>Top</c> moved down
    /// to the lowest-reaching bottom edge that clears the nearest obstacle.
    /// </summary>
    static (float Left, float Right, float Top) FreeSpan(IReadOnlyList<Obstacle> obs,
        float left, float right, float top, float height)
    {
        // Example: a 200pt span needs a 50pt free gap; an 80pt span needs 24pt, because the floor
        // is higher than a quarter of it.
        float minSlice = Math.Max(24f, (right - left) * 0.25f);
        var applicable = obs.Where(o =>
                o.Top < top + height && o.Bottom > top
                && o.Right > left && o.Left < right)
            .OrderBy(o => o.Left).ToList();
        if (applicable.Count == 0) return (left, right, top);
        float bestL = left, bestR = left, prev = left;
        foreach (var o in applicable)
        {
            if (o.Left - prev > bestR - bestL) { bestL = prev; bestR = o.Left; }
            // prev only moves right, so overlapping or nested obstacles merge into one covered run
            // and never give a negative gap.
            prev = Math.Max(prev, o.Right);
        }
        if (right - prev > bestR - bestL) { bestL = prev; bestR = right; }
        if (bestR - bestL >= minSlice)
            return (bestL, bestR, top);
        // No gap is wide enough, so the whole span is kept and the line drops to the first bottom
        // edge among the overlapping obstacles; FitToObstacles then retries from there.
        return (left, right, applicable.Min(o => o.Bottom));
    }

    /// <summary>
    /// The obstacles that reach into the column starting at <paramref name="columnStart"/>,
    /// shifted into that column's coordinates. Returns null when none do.
    /// </summary>
    static List<Obstacle> ForColumn(IReadOnlyList<Obstacle> obs, float columnStart, float columnWidth)
    {
        if (obs == null) return null;
        // The first column starts at 0, so its obstacles are already in column coordinates and are
        // passed through without shifting or filtering.
        if (columnStart == 0) return obs as List<Obstacle> ?? obs.ToList();
        var w = obs.Where(o => o.Right > columnStart && o.Left < columnStart + columnWidth)
            .Select(o => new Obstacle(o.Left - columnStart, o.Top, o.Right - columnStart, o.Bottom))
            .ToList();
        return w.Count > 0 ? w : null;
    }

    /// <summary>
    /// The rest of a paragraph from source offset <paramref name="cut"/> on. Flow
    /// properties are carried over; space before, first-line indent and the bullet are
    /// dropped (one marker per list paragraph).
    /// </summary>
    static Paragraph Remainder(Paragraph para, int cut)
    {
        var rest = new Paragraph
        {
            Align = para.Align,
            SpaceBefore = 0,
            SpaceAfter = para.SpaceAfter,
            IndentLeft = para.IndentLeft,
            IndentRight = para.IndentRight,
            IndentFirstLine = 0,
            LineSpacing = para.LineSpacing,
            LineHeightExact = para.LineHeightExact,
            ListBullet = null,
            TabStops = para.TabStops,
        };
        int p = 0;
        foreach (var run in para.Runs)
        {
            int e = p + run.Text.Length;
            if (p >= cut)
                rest.Runs.Add(run);
            else if (e > cut)
                rest.Runs.Add(new Run { Text = run.Text.Substring(cut - p), Style = run.Style, Hyperlink = run.Hyperlink });
            p = e;
        }
        // A cut at or past the end of the text still leaves one run, keeping the paragraph's first
        // style so the empty line can be measured.
        if (rest.Runs.Count == 0) rest.Runs.Add(new Run { Text = StringTable.GetString21(), Style = para.Runs.FirstOrDefault()?.Style ?? new RunStyle() });
        return rest;
    }

    /// <summary>
    /// Lays the paragraphs out in the box's columns and returns the placed text with its
    /// realised height and the point (paragraph, source offset) where text overflowed.
    /// When a line doesn't fit a column, layout continues in the next one.
    /// </summary>
    public static LayoutResult Layout(IReadOnlyList<Paragraph> paragraphs, float boxWidth, float boxHeight,
        int columns = 1, float columnGap = 0,
        VerticalAlign valign = VerticalAlign.Top,
        // Wrap regions in text-relative pt coordinates (see ObstaclesFor).
        IReadOnlyList<Obstacle> obstacles = null)
    {
        // An empty obstacle list is no obstacle at all.
        if (obstacles is { Count: 0 }) obstacles = null;
        columns = Math.Max(1, columns);
        float columnW = Math.Max(1f, (boxWidth - columnGap * (columns - 1)) / columns);
        var placed = new List<PlacedText>();
        var lines = new List<LayoutLine>();
        int column = 0;
        float y = 0;
        bool overflow = false;
        float totalH = 0;
        int overflowParagraph = -1, overflowStart = -1;
        int logicalParagraph = -1;
        foreach (var paraIn in paragraphs)
        {
            logicalParagraph++;
            var para = paraIn;
            int cut = 0;
            // Negative indents would wrap lines outside the box - treat impossible
            // indent combinations as no indent.
            float indL = ToPt(para.IndentLeft), indR = ToPt(para.IndentRight),
                indF = ToPt(para.IndentFirstLine);
            if (indL + indR > columnW * 0.9f || indL < -columnW || indR < -columnW)
                indL = indR = 0;
            if (indL + indF < 0 || indF > columnW * 0.9f)
                indF = Math.Max(-indL, Math.Min(indF, columnW * 0.5f));
            // A list marker fills the hanging indent, so the first line's text starts at the left
            // indent, as the following lines do.
            if (para.ListBullet != null && indF < 0) indF = 0;
            y += ToPt(para.SpaceBefore);
            var paraLines = Paragraph(para, columnW - indL - indR, indL, indF, y,
                ForColumn(obstacles, column * (columnW + columnGap), columnW));
            // Only a paragraph that starts already below the last column records overflow at its
            // own offset 0. The first paragraph is exempt because its space before alone cannot
            // push it out of the box.
            if (y > boxHeight + 0.5f && column + 1 >= columns && !overflow && logicalParagraph > 0)
            { overflowParagraph = logicalParagraph; overflowStart = 0; overflow = true; }
            for (int li = 0; li < paraLines.Count; li++)
            {
                var line = paraLines[li];
                if (line.IsSpacer) { y += line.Height; continue; }
                // The y > 0 test lets a line that is taller than the box still be placed at the
                // top of a column, so layout always makes progress.
                if (y + line.Height > boxHeight + 0.5f && y > 0)
                {
                    if (column + 1 < columns)
                    {
                        column++;
                        y = 0;
                        // Wrap regions differ per column: re-wrap the rest of the
                        // paragraph against the new column's obstacles.
                        if (obstacles != null && line.Pieces.Count > 0)
                        {
                            // The line's source offset is used to cut the paragraph so that the
                            // rewrap starts at this line. The first-line indent is cleared because
                            // the rest of the text is no longer a first line.
                            int resumeAt = line.Pieces[0].StartIndex;
                            if (resumeAt > 0)
                            {
                                para = Remainder(para, resumeAt);
                                cut += resumeAt;
                                indF = 0;
                            }
                            paraLines = Paragraph(para, columnW - indL - indR, indL, indF, 0,
                                ForColumn(obstacles, column * (columnW + columnGap), columnW));
                            // li = -1 restarts the loop at line 0 of the rewrapped lines. Without
                            // obstacles the lines are reused as they are and only y is reset,
                            // because their widths do not depend on the column.
                            li = -1;
                            continue;
                        }
                    }
                    else
                    {
                        if (!overflow)
                        {
                            overflowParagraph = logicalParagraph;
                            // Overflow offsets are absolute in the source paragraph, so cut is
                            // added back after any rewrap made by Remainder.
                            overflowStart = (line.Pieces.Count > 0 ? line.Pieces[0].StartIndex : 0) + cut;
                        }
                        overflow = true;
                    }
                }
                // Spacer bands before the first text line do not count as lines, so the first-line
                // indent still applies after the paragraph has been pushed down past an obstacle.
                bool firstLine = li == 0 || paraLines.Take(li).All(l => l.IsSpacer);
                float xStart = indL + (firstLine ? indF : 0) + line.LeftOffset;
                // AvailableWidth comes from an obstacle-narrowed span and overrides the column
                // measure, so alignment and justification work within the free gap only.
                float extentLine = line.AvailableWidth ?? columnW - indL - indR - (firstLine ? indF : 0);
                float shift = Math.Max(0, extentLine - line.Width);
                float start = para.Align switch
                {
                    TextAlign.Center => xStart + shift / 2f,
                    TextAlign.Right => xStart + shift,
                    _ => xStart,
                };
                // Distribute slack across the spaces so a justified line reaches
                // the full measure instead of ending at the last word.
                int joins = line.Pieces.Take(line.Pieces.FindLastIndex(p => !p.IsSpace && !p.IsNewline) + 1).Count(p => p.IsSpace);
                // A paragraph's last line and lines ending in a break are never stretched.
                // Example: 30pt of slack over 6 spaces widens each space by 5pt.
                float gap = para.Align == TextAlign.Justify && !line.IsParagraphEnd && joins > 0 ? shift / joins : 0;
                // Bullet marker (first line of a list paragraph) at the hanging indent.
                if (li == 0 && para.ListBullet is { } bullet && line.Pieces.Count > 0)
                {
                    var style = line.Pieces[0].Style;
                    using var markerFont = FontMap.FontFor(style, null);
                    float bullW = markerFont.MeasureText(bullet);
                    placed.Add(new PlacedText(bullet, style,
                        column * (columnW + columnGap) + Math.Max(0, start - bullW - 4),
                        y + line.Ascent, bullW, null, null));
                }
                float baseline = y + line.Ascent;
                float cursor = start;
                var lineSource = new List<LayoutPiece>(line.Pieces.Count);
                float columnX = column * (columnW + columnGap);
                foreach (var piece in line.Pieces)
                {
                    float w = piece.IsNewline ? 0 : piece.PlacedWidth + (piece.IsSpace ? gap : 0);
                    lineSource.Add(new LayoutPiece(piece.StartIndex + cut,
                        piece.IsTab ? StringTable.GetString148() : piece.IsNewline ? StringTable.GetString426() : piece.Text,
                        columnX + cursor, w, piece.Style, piece.FontOverride,
                        piece.IsSpace, piece.IsTab, piece.IsNewline));
                    if (piece.IsTab)
                        cursor += piece.PlacedWidth;
                    else if (!piece.IsNewline)
                    {
                        if (!piece.IsSpace)
                        {
                            // The shift is relative to the baseline: superscript goes up by a
                            // third of the font size and subscript down by 0.14 of it. Example: a
                            // 12pt superscript is raised about 4pt.
                            float rise = piece.Style.Superscript ? -(float)piece.Style.FontSizePt * 0.33f
                                : piece.Style.Subscript ? (float)piece.Style.FontSizePt * 0.14f : 0;
                            placed.Add(new PlacedText(piece.Text, piece.Style,
                                column * (columnW + columnGap) + cursor, baseline + rise,
                                piece.AdvanceWidth, piece.Hyperlink, piece.FontOverride));
                        }
                        cursor += piece.PlacedWidth + (piece.IsSpace ? gap : 0);
                    }
                }
                int lineStart = line.Pieces.Count > 0
                    ? line.Pieces[0].StartIndex + cut
                    : (lines.LastOrDefault(l => l.Paragraph == logicalParagraph)?.End ?? 0);
                int lineEnd = line.Pieces.Count > 0
                    ? line.Pieces[^1].StartIndex + cut + (line.Pieces[^1].IsNewline ? 1 : line.Pieces[^1].Text.Length)
                    : lineStart;
                lines.Add(new LayoutLine(logicalParagraph, columnX + start, y, line.Height, baseline,
                    lineStart, lineEnd, lineSource, line.IsParagraphEnd));
                y += line.Height;
                totalH = Math.Max(totalH, y);
            }
            y += ToPt(para.SpaceAfter);
            totalH = Math.Max(totalH, y);
        }
        // Vertical alignment applies only to single-column text that fits; with overflow or
        // several columns, text stays top-aligned. A negative dy, meaning the content is taller
        // than the box, is ignored.
        if (columns == 1 && valign != VerticalAlign.Top && !overflow)
        {
            float dy = valign == VerticalAlign.Middle ? (boxHeight - totalH) / 2 : boxHeight - totalH;
            if (dy > 0)
            {
                placed = placed.Select(p => p with { Baseline = p.Baseline + dy }).ToList();
                lines = lines.Select(l => l with { Top = l.Top + dy, Baseline = l.Baseline + dy }).ToList();
            }
        }
        return new LayoutResult(placed, totalH, overflow, overflowParagraph, overflowStart) { Lines = lines };
    }

    static float ToPt(long emu) => (float)Units.EmuToPt(emu); // indents/spaces (stored as EMU)

    /// <summary>
    /// Wraps one paragraph into lines of at most <paramref name="width"/>, flowing around
    /// the obstacles (a band an obstacle blocks becomes a spacer line); a word wider than
    /// a whole line is broken at character level.
    /// </summary>
    static List<WrappedLine> Paragraph(Paragraph para, float width, float indentLeft, float firstLineIndent,
        float textTopAbs = 0, IReadOnlyList<Obstacle> obstacles = null)
    {
        var pieces = Pieces(para);
        var lines = new List<WrappedLine>();
        var current = new WrappedLine();
        // The first line's measure is reduced by the first-line indent. A negative indent, which
        // is a hanging indent, widens it instead.
        float remaining = width - firstLineIndent;
        float cursorX = indentLeft + firstLineIndent;
        float usedHeight = textTopAbs;
        // Until a line has been measured, the obstacle band is taken as the first run's font size,
        // or 10pt when there are no runs.
        float lineHeight = (float)(para.Runs.FirstOrDefault()?.Style.FontSizePt ?? 10d);
        FitToObstacles();
        float x = 0;
        foreach (var piece in pieces)
        {
            if (piece.IsNewline)
            {
                current.Pieces.Add(piece);
                FinishLine(false, true);
                x = 0;
                continue;
            }
            float w = piece.IsTab ? TabAdvance(x) : piece.AdvanceWidth;
            // Spaces never force a wrap, so trailing spaces may run past the measure; FinishLine
            // leaves them out of the line width.
            if (!piece.IsSpace && x + w > remaining)
            {
                if (current.Pieces.Any(p => !p.IsSpace))
                {
                    // A word split across font segments moves to the next line whole.
                    var carried = new List<TextPiece>();
                    if (piece.AttachesToPrevious)
                    {
                        for (int q = current.Pieces.Count - 1; q >= 0 && !current.Pieces[q].IsSpace && !current.Pieces[q].IsTab; q--)
                        {
                            carried.Insert(0, current.Pieces[q]);
                            if (!current.Pieces[q].AttachesToPrevious) break;
                        }
                        // If the whole line belongs to the one word, moving it would leave an
                        // empty line, so the word stays and is broken or overflows instead.
                        if (carried.Count == current.Pieces.Count)
                            carried.Clear();
                        else
                            current.Pieces.RemoveRange(current.Pieces.Count - carried.Count, carried.Count);
                    }
                    FinishLine(false);
                    x = 0;
                    foreach (var c in carried)
                    {
                        c.PlacedWidth = c.AdvanceWidth;
                        current.Pieces.Add(c);
                        x += c.AdvanceWidth;
                    }
                    // A tab's width depends on its start offset, so it is recomputed after the
                    // wrap resets x.
                    if (piece.IsTab) w = TabAdvance(x);
                }
            }
            // Only a word wider than the whole fresh line reaches this point. When remaining is 0
            // or less, the word is placed unbroken so the loop cannot spin.
            if (!piece.IsSpace && !piece.IsTab && w > remaining && remaining > 0)
            {
                foreach (var part in BreakWord(piece, remaining))
                {
                    if (current.Pieces.Count > 0)
                    {
                        FinishLine(false);
                        x = 0;
                    }
                    part.PlacedWidth = part.AdvanceWidth;
                    current.Pieces.Add(part);
                    x += part.AdvanceWidth;
                }
                continue;
            }
            // A space at the start of a soft-wrapped line is dropped.
            if (piece.IsSpace && current.Pieces.Count == 0 && lines.Count > 0
                && !lines[^1].IsParagraphEnd && !lines[^1].EndsWithBreak)
                continue;
            piece.PlacedWidth = w;
            current.Pieces.Add(piece);
            x += w;
        }
        FinishLine(true);
        // Spacer bands after the last text line would only add empty height, so they are trimmed.
        while (lines.Count > 0 && lines[^1].IsSpacer)
            lines.RemoveAt(lines.Count - 1);
        return lines;

        // Moves the current line down past obstacles until a usable span is found,
        // then narrows it to that span.
        void FitToObstacles()
        {
            if (obstacles == null) return;
            float spanLeft = cursorX;
            float spanRight = cursorX + remaining;
            // The 200-attempt cap bounds the search. Each attempt moves down to an obstacle
            // bottom, so stacked obstacles are cleared one at a time.
            for (int attempt = 0; attempt < 200; attempt++)
            {
                var (freeLeft, freeRight, freeTop) = FreeSpan(obstacles, spanLeft, spanRight, usedHeight, lineHeight);
                // The 0.01pt tolerance stops a zero-height spacer from being added when the free
                // top equals the current height.
                if (freeTop > usedHeight + 0.01f)
                {
                    lines.Add(new WrappedLine { IsSpacer = true, Height = freeTop - usedHeight });
                    usedHeight = freeTop;
                }
                else
                {
                    current.LeftOffset = freeLeft - spanLeft;
                    current.AvailableWidth = freeRight - freeLeft;
                    remaining = freeRight - freeLeft;
                    cursorX = freeLeft;
                    return;
                }
            }
        }

        // Distance from the given line offset to the next tab stop (hanging indent,
        // explicit stops, then the default interval).
        float TabAdvance(float offset)
        {
            float at = cursorX + offset;
            // A tab that starts left of the left indent, which happens with a hanging first line,
            // stops at the indent first.
            if (at < indentLeft - 0.5f) return indentLeft - at;
            var stops = para.TabStops;
            if (stops is { Count: > 0 })
            {
                foreach (long stop in stops.OrderBy(s => s))
                    if (ToPt(stop) > at + 0.5f)
                        return ToPt(stop) - at;
            }
            // The 0.001 nudge makes a position sitting exactly on a default stop move on to the
            // next one. Example: at 36pt, the tab advances 36pt to 72pt.
            return (MathF.Floor(at / DefaultTabStop + 0.001f) + 1f) * DefaultTabStop - at;
        }

        void FinishLine(bool paragraphEnd, bool endsWithBreak = false)
        {
            float lineWidth = 0;
            // Trailing spaces and the break piece are left out of the width, so alignment ignores
            // them.
            for (int last = current.Pieces.FindLastIndex(p => !p.IsSpace && !p.IsNewline), k = 0; k <= last; k++)
                lineWidth += current.Pieces[k].PlacedWidth;
            current.Width = lineWidth;
            if (current.Pieces.Count == 0)
                Measure(current, para.Runs.FirstOrDefault()?.Style ?? new RunStyle(), para);
            else
                Measure(current, null, para);
            current.IsParagraphEnd = paragraphEnd;
            current.EndsWithBreak = endsWithBreak;
            lines.Add(current);
            usedHeight += current.Height;
            // The next obstacle band uses the glyph extent rather than the spaced height, so loose
            // line spacing does not overstate what the next line blocks.
            lineHeight = Math.Min(current.Height, current.Ascent + current.Descent);
            current = new WrappedLine();
            remaining = width;
            cursorX = indentLeft;
            FitToObstacles();
        }
    }

    /// <summary>Breaks a word too wide for any line into pieces of at most <paramref name="maxWidth"/>.</summary>
    static IEnumerable<TextPiece> BreakWord(TextPiece piece, float maxWidth)
    {
        using var font = FontMap.FontFor(piece.Style, piece.FontOverride);
        string rest = piece.Text;
        int startIndex = piece.StartIndex;
        while (rest.Length > 0)
        {
            // At least one character is always taken, even when none fits maxWidth, so the loop
            // always ends.
            int n = Math.Max(1, font.BreakText(rest, maxWidth));
            string part = rest.Substring(0, n);
            rest = rest.Substring(n);
            yield return new TextPiece
            {
                Text = part,
                Style = piece.Style,
                Hyperlink = piece.Hyperlink,
                FontOverride = piece.FontOverride,
                AdvanceWidth = Advance(font, part, piece.Style),
                StartIndex = startIndex,
            };
            startIndex += part.Length;
        }
    }

    /// <summary>
    /// Sets a line's ascent, descent and height from the fonts of its pieces (or of
    /// <paramref name="emptyStyle"/> for an empty line) and the paragraph's line spacing.
    /// </summary>
    static void Measure(WrappedLine line, RunStyle emptyStyle, Paragraph para)
    {
        var styles = emptyStyle == null
            ? line.Pieces.Select(p => p.Style).Distinct().ToList()
            : new List<RunStyle> { emptyStyle };
        float ascent = 0, descent = 0, natural = 0;
        foreach (var s in styles)
        {
            // Metrics come from the plain face, so super/subscript runs do not change line height;
            // only their drawn baseline moves.
            var plain = s with { Superscript = false, Subscript = false };
            using var font = FontMap.FontFor(plain, null);
            font.GetFontMetrics(out var metrics);
            ascent = Math.Max(ascent, -metrics.Ascent);
            descent = Math.Max(descent, metrics.Descent);
            natural = Math.Max(natural, -metrics.Ascent + metrics.Descent + metrics.Leading);
        }
        line.Ascent = ascent;
        line.Descent = descent;
        if (para.LineHeightExact is long exact)
        {
            line.Height = ToPt(exact);
            // With exact line height, the extra space goes above the text: the baseline sits at
            // the height minus the descent. If the descent is larger than the height, 80% of the
            // height is used instead.
            line.Ascent = line.Height - descent;
            if (line.Ascent < 0) line.Ascent = line.Height * 0.8f;
        }
        else
            line.Height = natural * (float)(para.LineSpacing ?? 1d);
        // A zero or negative result, from zero spacing or empty metrics, falls back to 12pt so
        // that y always advances.
        if (line.Height <= 0) line.Height = 12f;
        if (para.LineSpacing is double spacing && spacing < 1d)
            line.Ascent = Math.Max(line.Height - descent, line.Height * 0.75f);
    }

    /// <summary>Advance width of text in a font, including the run's letter tracking.</summary>
    public static float Advance(SKFont font, string text, RunStyle style) =>
        font.MeasureText(text) + (style.Tracking == 0 ? 0 : (float)(style.Tracking * style.FontSizePt) * text.Length);

    /// <summary>Splits a paragraph into words, spaces, tabs and line breaks.</summary>
    static List<TextPiece> Pieces(Paragraph para)
    {
        var pieces = new List<TextPiece>();
        int start = 0;
        foreach (var run in para.Runs)
        {
            int go = start; start += run.Text.Length;
            using var font = FontMap.FontFor(run.Style, null);
            int i = 0; var t = run.Text;
            while (i < t.Length)
            {
                char c = t[i];
                if (c == '\n' || c == '\u000b' || c == '\u2028') { pieces.Add(new TextPiece { Text = StringTable.GetString21(), StartIndex = go + i, Style = run.Style, IsNewline = true }); i++; continue; }
                if (c == '\t') { pieces.Add(new TextPiece { Text = StringTable.GetString148(), StartIndex = go + i, Style = run.Style, IsTab = true }); i++; continue; }
                if (c == ' ') { pieces.Add(new TextPiece { Text = StringTable.GetString427(), StartIndex = go + i, Style = run.Style, IsSpace = true, AdvanceWidth = Advance(font, StringTable.GetString427(), run.Style), Hyperlink = run.Hyperlink }); i++; continue; }
                int j = i; while (j < t.Length && t[j] is not '\t' and not '\n' and not '\u000b' and not ' ' and not '\u2028') j++;
                var word = t[i..j];
                // A run's word need not be one font's glyphs (Latin run with CJK quoted
                // inside): measure, break and draw per font-coverage segment so the
                // fallback width is counted, not measured through the Latin face.
                int segOffset = go + i;
                foreach (var (segText, segFace) in FontMap.SplitByCoverage(word, run.Style))
                {
                    // A segment directly after a word piece belongs to the same word, so a wrap
                    // keeps the segments together.
                    bool attaches = pieces.Count > 0 && !pieces[^1].IsSpace && !pieces[^1].IsTab && !pieces[^1].IsNewline;
                    using var segFont = FontMap.FontFor(run.Style, segFace);
                    pieces.Add(new TextPiece { Text = segText, StartIndex = segOffset, Style = run.Style,
                        Hyperlink = run.Hyperlink, FontOverride = segFace, AttachesToPrevious = attaches,
                        AdvanceWidth = Advance(segFont, segText, run.Style) });
                    segOffset += segText.Length;
                }
                i = j;
            }
        }
        return pieces;
    }

    /// <summary>An atomic piece of a line; styles can differ between pieces.</summary>
    sealed class TextPiece
    {
        public required string Text;
        public required RunStyle Style;
        public string Hyperlink;
        public string FontOverride;
        public float AdvanceWidth;
        public bool IsSpace, IsTab, IsNewline;
        /// True when this piece continues the previous one's word (a font-coverage split).
        public bool AttachesToPrevious;
        public int StartIndex;
        public float PlacedWidth;
    }

    /// <summary>One wrapped line, or a spacer band skipped to clear an obstacle.</summary>
    sealed class WrappedLine
    {
        public float Width, Ascent, Descent, Height;
        public bool IsParagraphEnd, EndsWithBreak;
        public float LeftOffset;
        public float? AvailableWidth;
        public bool IsSpacer;
        public List<TextPiece> Pieces = new();
    }
}
