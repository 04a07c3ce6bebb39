/*
 * Works out, for each page, the areas that text frames must keep text out of, and can also turn
 * such recorded areas back into wrap settings on images. Apply first clears every frame's
 * WrapDerived list, then AddWrapAreas pairs each frame with the visible wrapping shapes that come
 * later in the same element list. AreaFor builds each area from the shape's rotated bounds plus
 * its margin. Adopt works in reverse on WrapAround lists: it tries Around on an unrotated image
 * that a recorded area surrounds evenly. It keeps that setting only if Affected, which calls the
 * same AreaFor, picks exactly the frames that recorded such areas.
 */
using Drasalix.Core.Ir;

namespace Drasalix.Core.Engine;

/// <summary>
/// 自動テキスト回り込み。
/// 回り込み指定のある図形と重なる文字枠について、文字を避けさせる面を導出する(<see cref="Apply(PubDocument)"/>)。
/// 逆向きに、文字枠に記録された回り込み面のうち画像を一様な余白で囲んでいるものを、
/// 画像側の回り込み指定へ戻す(<see cref="Adopt(PubDocument)"/>)。
/// </summary>
public static class TextWrap
{
    /// <summary>余白の既定値(0.1 インチ)。</summary>
    public const long DefaultMargin = Units.EmuPerInch / 10;

    /// <summary>重なり面積が文字枠の面積に対してこの割合を超える場合は回り込ませない。</summary>
    private const double MaxOverlapRatio = 0.6;

    /// <summary>この図形に対する余白。未指定なら既定値、0〜5,000,000 EMU に収める。</summary>
    public static long MarginOf(Element e) => Math.Clamp(e.WrapMargin ?? DefaultMargin, 0, 5_000_000);

    /// <summary>文書の全ページについて回り込み面を導出する。</summary>
    /// <param name="doc">対象の文書表現。</param>
    public static void Apply(PubDocument doc)
    {
        foreach (var page in doc.EveryPage)
            Apply(page);
    }

    /// <summary>1ページ分。</summary>
    /// <param name="page">回り込む側と回り込まれる側が同時にあり得るページ。</param>
    public static void Apply(Page page)
    {
        var any = false;
        foreach (var e in Normalizer.Flatten(page.Elements))
        {
            if (e is TextFrameElement tf) tf.WrapDerived = null; // 残存値で二重に絞らない。
            if (e.Wrap != Ir.WrapMode.None && !e.Hidden) any = true;
        }
        // AddWrapAreas runs only when some visible shape wraps, which saves the walk otherwise.
        if (any) AddWrapAreas(page.Elements);
    }

    /// <summary>列の中で回り込み図形より前にある文字枠に、その図形が作る回り込み面を加える。グループの中も同様に処理する。</summary>
    private static void AddWrapAreas(List<Element> order)
    {
        // Each wrapper keeps its index so that only shapes later in the list act on a frame; the
        // recursion below covers wrappers inside groups.
        var wrappers = new List<(int I, Element E)>();
        for (var i = 0; i < order.Count; i++)
            if (order[i].Wrap != Ir.WrapMode.None && !order[i].Hidden) wrappers.Add((i, order[i]));
        if (wrappers.Count > 0)
        {
            for (var ti = 0; ti < order.Count; ti++)
            {
                foreach (var tf in TextFramesIn(order[ti]))
                    foreach (var (ci, c) in wrappers)
                    {
                        // The frame's index is that of its top-level item, so a frame inside a
                        // group at 2 takes an area from a wrapper at 5 but not from one at 1. A
                        // group that wraps skips the frames inside it, because there ci equals ti.
                        if (ci <= ti) continue;
                        if (AreaFor(c, tf) is not { } area) continue;
                        (tf.WrapDerived ??= []).Add(area);
                    }
            }
        }
        // Each group is handled on its own, so a wrapper inside a group only affects frames that
        // come before it in that group's child list.
        foreach (var g in order.OfType<GroupElement>()) AddWrapAreas(g.Children);
    }

    /// <summary>列の項から見た文字列。</summary>
    private static IEnumerable<TextFrameElement> TextFramesIn(Element e)
        => e is TextFrameElement tf ? [tf] : e is GroupElement g ? Normalizer.Flatten(g.Children).OfType<TextFrameElement>() : [];

    /// <summary>
    /// <paramref name="wrapper"/> が <paramref name="frame"/> に作る回り込み面。
    /// 文字枠が伸縮する・非表示・大きさがない、余白込みの面と重ならない、
    /// または重なり面積が文字枠の面積の 6 割を超えるときは null。
    /// </summary>
    public static RectEmu? AreaFor(Element wrapper, TextFrameElement frame)
    {
        if (frame.StretchText || frame.Hidden) return null;
        var fb = frame.Bounds;
        if (fb.Width <= 0 || fb.Height <= 0) return null;
        var wb = BoundsOf(wrapper);
        var m = MarginOf(wrapper);
        // A margin of 10 turns a wrapper spanning X 100 to 200 into a halo spanning 90 to 210.
        var halo = new RectEmu(wb.X - m, wb.Y - m, wb.Width + 2 * m, wb.Height + 2 * m);
        if (!Overlaps(halo, fb)) return null;
        // 重なり面積が文字枠の6割を超えるなら回り込ませない。
        var x0 = Math.Max(wb.X, fb.X);
        var y0 = Math.Max(wb.Y, fb.Y);
        // The overlap is measured on the bare bounds and not on the halo: a 1000×1000 frame
        // covered by 800×800 gives 640,000, above 600,000, so it is null.
        var overlapW = Math.Min(wb.Right, fb.Right) - x0;
        var overlapH = Math.Min(wb.Bottom, fb.Bottom) - y0;
        if (overlapW > 0 && overlapH > 0 && (double)overlapW * overlapH > MaxOverlapRatio * fb.Width * fb.Height) return null;
        // 上下の回り込みでは文字枠の幅いっぱいを取りのける。
        return wrapper.Wrap == WrapMode.TopBottom ? new RectEmu(fb.X, halo.Y, fb.Width, halo.Height) : halo;
    }

    /// <summary>回転を考慮した図形の外接矩形。</summary>
    public static RectEmu BoundsOf(Element e)
    {
        var r = e.Bounds;
        // Rotation is brought into 0 to 360, so -90 becomes 270; values within 0.001 of a full
        // turn count as unrotated.
        var deg = e.Rotation % 360;
        if (deg < 0) deg += 360;
        if (deg is < 0.001 or > 359.999) return r;
        var rad = deg * Math.PI / 180.0;
        var c = Math.Abs(Math.Cos(rad));
        var s = Math.Abs(Math.Sin(rad));
        // A 100×50 shape turned 90° has c≈0 and s=1, so its box is 50 wide and 100 high and keeps
        // the same center.
        var w = r.Width * c + r.Height * s;
        var h = r.Width * s + r.Height * c;
        var cx = r.X + r.Width / 2.0;
        var cy = r.Y + r.Height / 2.0;
        return new RectEmu((long)Math.Round(cx - w / 2.0), (long)Math.Round(cy - h / 2.0), (long)Math.Round(w), (long)Math.Round(h));
    }

    /// <summary>
    /// The comparisons are strict, so rectangles that only touch at an edge do not overlap.
    /// </summary>
    private static bool Overlaps(RectEmu a, RectEmu b)
        => a.X < b.Right && a.Right > b.X && a.Y < b.Bottom && a.Bottom > b.Y;

    /// <summary>全ページとマスターページについて、文字枠の回り込み面を画像の回り込み指定へ戻す。戻した画像の数を返す。</summary>
    public static int Adopt(PubDocument doc)
    {
        var n = 0;
        foreach (var page in doc.Pages.Concat(doc.MasterPages))
            n += Adopt(page);
        return n;
    }

    /// <summary>
    /// 1ページ分。回り込み面が画像を四辺同じ余白で囲んでいれば、その画像に回り込み(余白つき)を指定し、
    /// その指定から導出される回り込み先が記録と一致する場合に限って文字枠側の記録を取り除く。
    /// </summary>
    private static int Adopt(Page page)
    {
        var order = page.Elements;
        // Only top-level frames and images are searched; items inside groups are not.
        var frames = order.OfType<TextFrameElement>().Where(t => t.WrapAround is { Count: > 0 }).ToList();
        if (frames.Count == 0) return 0;
        // Images that already wrap are left out, as are rotated or empty ones. Rotation is checked
        // as an absolute value, so 359.9999 does not count as unrotated here.
        var images = order.OfType<ImageElement>()
            .Where(i => !i.Hidden && i.Wrap == WrapMode.None && Math.Abs(i.Rotation) < 0.001 && i.Bounds.Width > 0 && i.Bounds.Height > 0)
            .ToList();
        var found = new Dictionary<ImageElement, (long Margin, List<(TextFrameElement Frame, RectEmu Area)> Hits)>();
        foreach (var tf in frames)
            foreach (var area in tf.WrapAround!)
            {
                // The first image in list order that the area surrounds evenly is used; an area
                // equal to the image's own bounds matches with margin 0.
                var img = images.FirstOrDefault(i => UniformMargin(i.Bounds, area).HasValue);
                if (img is null) continue;
                var margin = UniformMargin(img.Bounds, area)!.Value;
                // The first matching area sets the margin. If a later one differs, the margin is
                // set to -1; no area can then match it again, so the image stays rejected.
                if (!found.TryGetValue(img, out var entry))
                    found[img] = entry = (margin, new List<(TextFrameElement Frame, RectEmu Area)>());
                // 余白が面ごとに食い違う画像は戻さない。
                if (entry.Margin != margin) found[img] = (-1, entry.Hits);
                else entry.Hits.Add((tf, area));
            }
        var adopted = 0;
        foreach (var (img, (margin, hits)) in found)
        {
            if (margin < 0) continue;
            var carried = hits.Select(h => h.Frame).ToHashSet();
            // The trial setting has to be in place before Affected runs, because AreaFor reads
            // Wrap and MarginOf from the image.
            img.Wrap = WrapMode.Around;
            img.WrapMargin = margin;
            // The sets of frames are compared, not the rectangles. The image is rejected if an
            // earlier frame would get an area it never recorded, or a later frame recorded one.
            if (carried.Any(t => t.Columns > 1) || !Affected(order, img).SetEquals(carried))
            {
                img.Wrap = WrapMode.None;
                img.WrapMargin = null;
                continue;
            }
            foreach (var (tf, area) in hits) tf.WrapAround!.Remove(area);
            // An emptied list becomes null, so the frame matches the Count > 0 filter above no
            // longer.
            foreach (var tf in carried)
                if (tf.WrapAround is { Count: 0 }) tf.WrapAround = null;
            adopted++;
        }
        return adopted;
    }

    /// <summary><paramref name="outer"/> が <paramref name="inner"/> を四辺同じ非負の余白で囲んでいればその余白、そうでなければ null。</summary>
    private static long? UniformMargin(RectEmu inner, RectEmu outer)
    {
        // For inner (10,10,80,80) in outer (0,0,100,100) every side is 10, so the result is 10.
        var left = inner.X - outer.X;
        var top = inner.Y - outer.Y;
        var right = outer.Right - inner.Right;
        var bottom = outer.Bottom - inner.Bottom;
        if (left < 0 || top < 0 || right < 0 || bottom < 0) return null;
        if (left != top || top != right || right != bottom) return null;
        return left;
    }

    /// <summary>列の中で <paramref name="wrapper"/> より前にあり、その回り込み面を受ける文字枠の集合。</summary>
    private static HashSet<TextFrameElement> Affected(List<Element> order, Element wrapper)
    {
        var set = new HashSet<TextFrameElement>();
        // If the wrapper is not a top-level item, IndexOf gives -1, the loop does not run, and the
        // set is empty.
        var index = order.IndexOf(wrapper);
        for (var i = 0; i < index; i++)
            foreach (var tf in TextFramesIn(order[i]))
                if (AreaFor(wrapper, tf).HasValue) set.Add(tf);
        return set;
    }
}
