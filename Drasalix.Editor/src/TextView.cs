/*
 * Lays out each chain of linked text frames by splitting the head frame's paragraphs into
 * per-frame slices. It then maps between story positions (paragraph, offset) and frame coordinates
 * for carets, hit tests, arrow steps, line edges and selection boxes. Build must run first: it
 * gathers the frames, walks their NextFrameId links into chains and calls Flow, which fills the
 * three dictionaries that every query reads. A layout line's paragraph index points into the
 * frame's slice list, and its offsets are relative to that slice's start, so queries add
 * Slice.Start to get story offsets.
 */
using Drasalix.Core.Ir;
using Drasalix.Writers.Rendering;

namespace Drasalix.Editor;

/// <summary>
/// Text editing runs on per-frame <i>slices</i> of the immutable model; linking is derived at
/// flow time, so this class never mutates the IR.
/// </summary>
public sealed class TextView
{
  /// <summary>
  /// Filled by Flow for each frame Build collects; Of returns null for any other frame.
  /// </summary>
  private readonly Dictionary<string, FrameText>               _byFrame = [];
  /// <summary>
  /// Frames of each chain in link order, keyed by the head frame's id.
  /// </summary>
  private readonly Dictionary<string, List<TextFrameElement>>  _chains = [];
  /// <summary>
  /// Maps each chained frame id to its chain's head, whose paragraphs supply the text.
  /// </summary>
  private readonly Dictionary<string, TextFrameElement>        _headOf = [];

  public static TextView Build(PubDocument doc)
  {
    var tv = new TextView();
    var frames = new Dictionary<string, TextFrameElement>();
    // Only frames with a non-empty id take part; if an id repeats, the first frame found keeps it.
    foreach (var page in doc.EveryPage)
      foreach (var el in Core.Engine.Normalizer.Flatten(page.Elements))
        if (el is TextFrameElement t && !string.IsNullOrEmpty(t.Id)) frames.TryAdd(t.Id, t);

    // Ids that some frame links to; a frame missing from this set starts a chain.
    var roots = new HashSet<string>(frames.Values.Where(f => f.NextFrameId != null).Select(f => f.NextFrameId!));
    foreach (var f in frames.Values)
    {
      if (roots.Contains(f.Id)) continue;
      var chain = new List<TextFrameElement> { f };
      var seen = new HashSet<string> { f.Id };
      var cur = f;
      // The walk stops at a link to an unknown id or at a frame already in the chain, so a cycle
      // cannot loop forever.
      while (cur.NextFrameId != null && frames.TryGetValue(cur.NextFrameId, out var n) && seen.Add(cur.NextFrameId))
      {
        chain.Add(n); cur = n;
      }
      tv._chains[f.Id] = chain;
      foreach (var c in chain) tv._headOf[c.Id] = f;
      tv.Flow(chain);
    }
    // Frames still without flow, such as frames in a cycle that has no head, each become a
    // one-frame chain.
    foreach (var f in frames.Values)
      if (!tv._byFrame.ContainsKey(f.Id)) { tv._chains[f.Id] = [f]; tv._headOf[f.Id] = f; tv.Flow([f]); }
    return tv;
  }

  private void Flow(List<TextFrameElement> chain)
  {
    // Text always comes from the head frame; later frames only receive slices of it.
    var paras = chain[0].Paragraphs;
    // Each chain starts with one slice per paragraph, spanning offset 0 to that paragraph's
    // length.
    var remaining = paras.Select((p, i) => new Slice(i, 0, TextModel.Length(p), p)).ToList();
    for (int i = 0; i < chain.Count; i++)
    {
      var frame = chain[i];
      bool last = i == chain.Count - 1;
      var probe = remaining.Select(s => s.Paragraph).ToList();
      // Everything not yet placed is laid out first, to find where this frame overflows.
      var (ox, oy, res) = SkiaPageRenderer.LayoutFrame(frame, probe);
      // The last frame keeps whatever is left even when it overflows, and that is what Overflows
      // reports.
      if (!last && res.Overflowed && res.OverflowParagraph >= 0 && remaining.Count > 0)
      {
        // OverflowParagraph indexes the remaining slices, and OverflowChar is relative to that
        // slice's start.
        int ovP = res.OverflowParagraph, ovC = res.OverflowChar;
        var fits = remaining.Take(ovP).ToList();
        var over = remaining.Skip(ovP).ToList();
        if (ovC > 0 && over.Count > 0)
        {
          var s0 = over[0];
          // Example: a slice starting at offset 10 that overflows 25 characters in is cut at 35;
          // the first part stays here and the rest moves on.
          int cut = s0.Start + ovC;
          var p = paras[s0.Para];
          fits.Add(new Slice(s0.Para, s0.Start, cut, TextModel.Slice(p, s0.Start, cut, s0.Start > 0)));
          // Skip the spaces at the cut so the next frame starts on its first word.
          int ns = cut;
          var textLen = p.Text;
          while (ns < s0.End && textLen[ns] == ' ') ns++;
          over[0] = new Slice(s0.Para, ns, s0.End, TextModel.Slice(p, ns, s0.End, true));
        }
        // A frame takes at least one slice; what it can't fit overflows into the next frame.
        if (fits.Count == 0 && over.Count > 0) { fits.Add(over[0]); over.RemoveAt(0); }
        // The frame is laid out again with only its kept slices, so its lines and origin match
        // what it shows.
        var (x2, y2, r2) = SkiaPageRenderer.LayoutFrame(frame, [.. fits.Select(s => s.Paragraph)]);
        _byFrame[frame.Id] = new FrameText { Frame = frame, Head = chain[0], Slices = fits, Layout = r2, OriginX = x2, OriginY = y2 };
        remaining = over;
      }
      else
      {
        _byFrame[frame.Id] = new FrameText
        { Frame = frame, Head = chain[0], Slices = remaining, Layout = res, OriginX = ox, OriginY = oy };
        // Nothing is passed on, so any later frames in the chain get empty slice lists.
        remaining = [];
      }
    }
  }

  public FrameText? Of(TextFrameElement f) => _byFrame.GetValueOrDefault(f.Id);
  /// <summary>
  /// A frame that belongs to no chain is its own head.
  /// </summary>
  public TextFrameElement HeadOf(TextFrameElement f) => _headOf.GetValueOrDefault(f.Id) ?? f;
  public IReadOnlyList<TextFrameElement> ChainOf(TextFrameElement f)
    => _chains.GetValueOrDefault(HeadOf(f).Id) ?? [f];
  public IReadOnlyList<Paragraph> ParagraphsFor(TextFrameElement f) => Of(f)?.Paragraphs ?? f.Paragraphs;
  /// <summary>
  /// Only the chain's last frame is checked, because it holds all the text the earlier frames could
  /// not take.
  /// </summary>
  public bool Overflows(TextFrameElement f) => Of(ChainOf(f)[^1])?.Layout.Overflowed == true;

  /// <summary>Caret box (story coords) for a position, or null if the frame has no text.</summary>
  public CaretBox? Caret(TextFrameElement anyFrameOfChain, TextPos pos)
  {
    // Frames are searched in chain order, and the first slice that owns the position wins.
    var chain = ChainOf(anyFrameOfChain);
    foreach (var f in chain)
    {
      var ft = Of(f);
      if (ft == null) continue;
      // A caret at the end of a slice whose paragraph goes on belongs to the next frame,
      // except in the chain's last frame.
      for (int si = 0; si < ft.Slices.Count; si++)
      {
        var s = ft.Slices[si];
        if (s.Para != pos.Para || pos.Offset > s.End) continue;
        // Offsets on the spaces skipped at a frame cut belong to the start of the next frame's slice.
        if (pos.Offset < s.Start && !(si == 0 && pos.Offset >= 0
            && Enumerable.Range(pos.Offset, s.Start - pos.Offset).All(k => chain[0].Paragraphs[s.Para].Text[k] == ' '))) continue;
        // Example: a paragraph of length 50 cut at 35 with no space there skips offset 35 here, so
        // the next frame's slice, which starts at 35, shows the caret.
        if (pos.Offset == s.End && s.End < TextModel.Length(chain[0].Paragraphs[s.Para]) && !ReferenceEquals(f, chain[^1])) continue;
        // The value is clamped at zero for offsets on skipped spaces, which show at the slice
        // start.
        int rel = Math.Max(0, pos.Offset - s.Start);
        // Layout lines carry the slice index, not the story paragraph.
        var lines = ft.Layout.Lines.Where(l => l.Paragraph == si).ToList();
        // A slice without lines gets a caret of default height at the frame origin.
        if (lines.Count == 0) return new CaretBox(f, ft.OriginX, ft.OriginY, 12f);
        // The line containing rel wins; otherwise the last line starting before it is used, such
        // as when rel is at the paragraph's end.
        var line = lines.FirstOrDefault(l => rel >= l.Start && rel < l.End && rel != l.End)
                   ?? lines.LastOrDefault(l => rel >= l.Start) ?? lines[0];
        float x = XOf(line, rel);
        return new CaretBox(f, ft.OriginX + x, ft.OriginY + line.Top, line.Height);
      }
    }
    // Past the end: after the last line of the last frame.
    var last = chain[^1];
    var lf = Of(last);
    if (lf != null && lf.Layout.Lines.Count > 0)
    {
      var line = lf.Layout.Lines[^1];
      return new CaretBox(last, lf.OriginX + line.X + line.Pieces.Sum(p => p.Width), lf.OriginY + line.Top, line.Height);
    }
    return null;
  }

  /// <summary>
  /// Maps a slice-relative offset to an x within the line by finding the piece that holds it.
  /// </summary>
  internal static float XOf(LayoutLine line, int rel)
  {
    foreach (var p in line.Pieces)
    {
      int len = p.IsBreak ? 1 : p.Text.Length;
      if (rel < p.Src) return p.X;
      if (rel < p.Src + len)
      {
        // An offset inside a break, tab or space lands on the piece's right edge.
        if (p.IsBreak || p.IsTab || p.IsSpace || rel == p.Src) return p.X + (rel == p.Src ? 0 : p.Width);
        using var font = FontMap.FontFor(p.Style, p.Fallback);
        // The measured prefix is scaled by laid-out width over measured width, so x agrees with
        // the layout. Example: with width 60, a measured width of 50 and a prefix of 20, x is 24
        // past the piece start.
        float total = font.MeasureText(p.Text), pre = font.MeasureText(p.Text[..(rel - p.Src)]);
        return p.X + (total > 0 ? pre * p.Width / total : pre);
      }
    }
    // An offset past every piece sits after the last visible piece, or at the line's start x when
    // there is none.
    var last = line.Pieces.LastOrDefault(p => !p.IsBreak);
    return last == null ? line.X : last.X + last.Width;
  }

  /// <summary>
  /// One arrow step from <paramref name="pos"/>: on the next/prev visible line, crossing into
  /// the linked neighbour frame when the current frame has no line there.
  /// <paramref name="keepX"/> preserves the requested x across repeated steps.
  /// </summary>
  public TextPos? LineStep(TextFrameElement anyFrame, TextPos pos, int dir, float? keepX = null)
  {
    var current = Caret(anyFrame, pos);
    if (current is not { } cb || cb.Frame is not TextFrameElement cf) return null;
    var ft = Of(cf);
    if (ft == null) return null;
    float x = keepX ?? cb.X;
    // The probe point lies one point beyond the caret's top or bottom edge, to land in the
    // neighbouring line.
    float py = dir < 0 ? cb.Top - 1 : cb.Top + cb.Height + 1;
    bool InFrameLine(FrameText ft, float px, float py)
      => ft.Layout.Lines.Any(l => py >= ft.OriginY + l.Top && py < ft.OriginY + l.Top + l.Height);
    if (!InFrameLine(ft, x, py))
    {
      // Cross into the linked neighbour frame.
      var chain = ChainOf(anyFrame).ToList();
      // dir is added to the chain index, so a step of 1 or -1 reaches the adjacent frame.
      int at = chain.IndexOf(cf) + dir;
      if (at < 0 || at >= chain.Count || Of(chain[at]) is not { } nf || nf.Layout.Lines.Count == 0)
        return null;
      // Moving down enters the neighbour's first line, and moving up enters its last line.
      var edge = dir >= 0 ? nf.Layout.Lines[0] : nf.Layout.Lines[^1];
      var sl = nf.Slices[edge.Paragraph];
      // x is made relative to the neighbour's origin, and the line offset becomes a story offset
      // through the slice start.
      return new TextPos(sl.Para, sl.Start + OffsetAt(edge, x - nf.OriginX));
    }
    return HitTestLocal(ft, x, py);
  }

  private static TextPos? HitTestLocal(FrameText ft, float px, float py)
  {
    float x = px - ft.OriginX, y = py - ft.OriginY;
    // Among the lines at this height, the one whose start x is nearest wins.
    var line = ft.Layout.Lines.Where(l => y >= l.Top && y < l.Top + l.Height)
                              .OrderBy(l => Math.Abs(l.X - x)).FirstOrDefault();
    if (line == null) return null;
    var s = ft.Slices[line.Paragraph];
    return new TextPos(s.Para, s.Start + OffsetAt(line, x));
  }

  public TextPos? HitTest(TextFrameElement frame, float px, float py)
  {
    var ft = Of(frame);
    if (ft == null) return null;
    var b = frame.Bounds;
    // The point is rotated back about the frame's centre, measured in points, so hit testing works
    // on the unrotated layout.
    var (ux, uy) = Geometry.Unrotate(px,py, SkiaPageRenderer.Pt(b.X) + SkiaPageRenderer.Pt(b.Width)/2, SkiaPageRenderer.Pt(b.Y) + SkiaPageRenderer.Pt(b.Height)/2, frame.Rotation);
    float x = (float)ux - ft.OriginX, y = (float)uy - ft.OriginY;
    if (ft.Slices.Count == 0)
      // Empty frame: only the chain's head frame gets a caret.
      return ReferenceEquals(ft.Head, frame) ? new TextPos(0, 0) : null;
    var lines = ft.Layout.Lines;
    // When there are slices but no lines, the click goes to the first slice's start.
    if (lines.Count == 0) { var s0 = ft.Slices[0]; return new TextPos(s0.Para, s0.Start); }
    var line = lines.Where(l => y >= l.Top && y < l.Top + l.Height)
                    .OrderBy(l => Math.Abs(l.X - x)).FirstOrDefault()
               ?? lines.OrderBy(l => Math.Min(Math.Abs(y - l.Top), Math.Abs(y - (l.Top + l.Height)))).First();
    var sl = ft.Slices[line.Paragraph];
    int off = OffsetAt(line, x);
    return new TextPos(sl.Para, sl.Start + off);
  }

  /// <summary>
  /// Inverse of XOf: turns a local x into a slice-relative offset at the nearest character
  /// boundary.
  /// </summary>
  internal static int OffsetAt(LayoutLine line, float x)
  {
    int off = line.Start;
    foreach (var p in line.Pieces)
    {
      // Any x that reaches a break piece maps to the offset before the break.
      if (p.IsBreak) return p.Src;
      if (x < p.X) return p.Src;
      if (x <= p.X + p.Width)
      {
        // Single-width pieces snap to the nearer edge: with width 8, x at 3 past the piece start
        // gives Src, and x at 5 gives Src plus one.
        if (p.IsSpace || p.IsTab || p.Text.Length <= 1) return x - p.X < p.Width / 2 ? p.Src : p.Src + Math.Max(1, p.Text.Length);
        using var font2 = FontMap.FontFor(p.Style, p.Fallback);
        float total = font2.MeasureText(p.Text), k = total > 0 ? p.Width / total : 1f;
        for (int i = 1; i <= p.Text.Length; i++)
        {
          float a = font2.MeasureText(p.Text[..(i - 1)]) * k, b = font2.MeasureText(p.Text[..i]) * k;
          // Returns the boundary before character i when x is left of the midpoint between the
          // boundaries on either side of that character.
          if (x - p.X < (a + b) / 2) return p.Src + i - 1;
        }
        return p.Src + p.Text.Length;
      }
      off = p.Src + (p.IsBreak ? 0 : p.Text.Length);
    }
    // Past all pieces, the result is the offset before a trailing break, or otherwise the line
    // end.
    return line.Pieces.Count > 0 && line.Pieces[^1].IsBreak ? line.Pieces[^1].Src : Math.Max(off, line.End);
  }

  /// <summary>Selection highlight boxes, one per laid-out line the range touches.</summary>
  public IEnumerable<(Element Frame, float X, float Y, float Width, float Height)> SelectionBoxes(TextFrameElement anyFrame, TextPos from, TextPos to)
  {
    if (to < from) (from, to) = (to, from);
    foreach (var f in ChainOf(anyFrame))
    {
      var ft = Of(f);
      if (ft == null) continue;
      foreach (var line in ft.Layout.Lines)
      {
        var sl = ft.Slices[line.Paragraph];
        var (lf, lt) = (new TextPos(sl.Para, sl.Start + line.Start), new TextPos(sl.Para, sl.Start + line.End));
        if (lt < from || lf > to) continue;
        // A line that touches the selection start only at its end is skipped, unless it ends a
        // paragraph the selection runs past, so the paragraph break still shows as selected.
        if (lt == from && !(line.EndsParagraph && from.Para < to.Para)) continue;
        int s = from > lf ? from.Offset - sl.Start : line.Start;
        int e = to < lt ? to.Offset - sl.Start : line.End;
        float x1 = XOf(line, s);
        // When the selection runs beyond this line, the box extends 4 past the text end to mark
        // the selected break or wrap.
        float x2 = to < lt ? XOf(line, e) : XOf(line, line.End) + (to.Para > sl.Para || to > lt ? 4 : 0);
        // Near-zero boxes are dropped for a real range, while a collapsed range still yields a
        // mark at least 2 wide.
        if (x2 - x1 < 0.5f && from != to) continue;
        yield return (f, ft.OriginX + x1, ft.OriginY + line.Top, Math.Max(2f, x2 - x1), line.Height);
      }
    }
  }

  /// <summary>
  /// Pass 0 treats lines as half-open, so an offset at a soft wrap belongs to the following line;
  /// pass 1 includes the line end to catch offsets such as the paragraph's end.
  /// </summary>
  public TextPos LineEdge(TextFrameElement anyFrame, TextPos pos, bool end)
  {
    // Visual line = wrapped line (story coords); prefer the line whose start/end owns the offset.
    for (int pass = 0; pass < 2; pass++)
      foreach (var f in ChainOf(anyFrame))
      {
        var ft = Of(f);
        if (ft == null) continue;
        foreach (var line in ft.Layout.Lines)
        {
          var sl = ft.Slices[line.Paragraph];
          if (sl.Para != pos.Para) continue;
          int lineStart = sl.Start + line.Start, lineEnd = sl.Start + line.End;
          bool owns = pass == 0 ? pos.Offset >= lineStart && pos.Offset < lineEnd
                                : pos.Offset >= lineStart && pos.Offset <= lineEnd;
          if (!owns) continue;
          if (!end) return new TextPos(sl.Para, lineStart);
          bool hard = line.Pieces.Count > 0 && line.Pieces[^1].IsBreak;
          // Before a hard break, the end is one offset earlier so the caret stays ahead of the
          // break.
          int e = hard ? lineEnd - 1 : lineEnd;
          // On a soft-wrapped line ending in a space, the end moves before that space to keep the
          // caret on this visual line. Example: a line over slice offsets 0 to 12 with a space at
          // 11 gives end 11.
          if (!line.EndsParagraph && !hard && e > lineStart && sl.Paragraph.Text.Length >= line.End
              && line.End > 0 && sl.Paragraph.Text[line.End-1] == ' ') e--;
          return new TextPos(sl.Para, e);
        }
      }
    // A position that lies on no laid-out line is returned unchanged.
    return pos;
  }
}
