using Drasalix.Core.Engine;
using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>
/// The Design Checker: the diagnostic that catches the problems a design tool would otherwise only show at print time.
/// Run reads the document without changing it and reports design problems; Fix applies the standard one-click fix for a finding.
/// Commercial-print checks are switched on by Options.CommercialPrinting.
/// </summary>
public static class DesignChecker
{
    /// <summary>Print-safe interior: 0.25 in inset from every page edge.</summary>
    private const long NonPrintingEdge = 228_600;

    public static List<DesignIssue> Run(EditorDocument d, Options o)
    {
        var issues = new List<DesignIssue>();
        var doc = d.Doc;
        // Master pages follow the numbered pages and carry number 0. That number keeps them out of
        // the empty-page check and marks their findings as master-page findings.
        // The scratch column, where objects moved off their page are kept, is checked beside the page it shows next to.
        var pages = doc.Pages.Select((p, i) => (p, number: i + 1)).Concat(doc.MasterPages.Select(m => (p: m, number: 0)))
            .Concat(doc.Scratch is { } scratch ? [(p: scratch, number: d.CurrentPageIndex + 1)] : []);
        bool anyContent = doc.Pages.Any(p => p.Elements.Count > 0) || doc.MasterPages.Any(m => m.Elements.Count > 0);
        bool On(CheckKind k) => !o.Disabled.Contains(k);

        foreach (var (page, number) in pages)
        {
            if (o.OnlyPageId != null && page.Id != o.OnlyPageId)
                continue;
            // A page counts as empty only when the document has content somewhere else and the
            // page's master page adds nothing. Without this, a new blank document would flag every
            // page, and a page drawn entirely by its master would be flagged too.
            if (number > 0 && anyContent && On(CheckKind.EmptyPage) && page.Elements.Count == 0
                && (page.MasterPageId is null || doc.MasterPages.All(m => m.Id != page.MasterPageId || m.Elements.Count == 0)))
                issues.Add(new DesignIssue(CheckKind.EmptyPage, page.Id, number, null, "Page is empty",
                    "Nothing is on this page. It will print blank."));
            foreach (var el in page.Elements)
            {
                RectEmu b0 = el.Bounds;
                string name = Name(el);
                // The page runs from 0 to Width and 0 to Height in EMU. Touching an edge exactly
                // does not count as overlapping, so an element whose right edge is at 0 counts as
                // off the page.
                bool overlapsPage = b0.Right > 0 && b0.Bottom > 0 && b0.X < page.Width && b0.Y < page.Height;
                bool inside = b0.X >= 0 && b0.Y >= 0 && b0.Right <= page.Width && b0.Bottom <= page.Height;
                // Hidden is tested first, so a hidden element gets only that one finding, even
                // when it is also off the page.
                if (el.Hidden)
                {
                    if (On(CheckKind.ObjectHidden))
                        issues.Add(new DesignIssue(CheckKind.ObjectHidden, page.Id, number, el.Id, $"{name} is hidden", "The object is set not to show or print.", "Show it"));
                }
                else if (!overlapsPage)
                {
                    if (On(CheckKind.ObjectOffPage))
                        issues.Add(new DesignIssue(CheckKind.ObjectOffPage, page.Id, number, el.Id, $"{name} is off the page", "It sits in the scratch area and will not print.", "Move onto the page"));
                }
                else if (!inside)
                {
                    // Points become EMU at 12,700 per point, so the default 9 pt bleed is 114,300
                    // EMU, which is 0.125 in.
                    long bleed = (long)(o.BleedPt * 12_700);
                    // This is true only when some edge runs past the page by less than the bleed.
                    // An edge that goes fully into the bleed or beyond it raises nothing here.
                    bool reachesBleed = o.CommercialPrinting && bleed > 0
                        && ((b0.X < 0 && b0.X > -bleed) || (b0.Y < 0 && b0.Y > -bleed)
                        || (b0.Right > page.Width && b0.Right < page.Width + bleed)
                        || (b0.Bottom > page.Height && b0.Bottom < page.Height + bleed));
                    // With commercial printing on, a partial overhang is reported only when it
                    // falls short of the bleed. Without commercial printing, any overhang is
                    // reported as partly off the page.
                    if (o.CommercialPrinting && On(CheckKind.ObjectStopsAtEdge) && reachesBleed)
                        issues.Add(new DesignIssue(CheckKind.ObjectStopsAtEdge, page.Id, number, el.Id, $"{name} does not reach the bleed",
                            $"It runs off the page by less than the {o.BleedPt / 72:0.###} in bleed, so trimming may leave a white sliver.", "Extend into the bleed"));
                    else if (!o.CommercialPrinting && On(CheckKind.ObjectPartiallyOffPage))
                        issues.Add(new DesignIssue(CheckKind.ObjectPartiallyOffPage, page.Id, number, el.Id, $"{name} is partly off the page", "The part outside the page will not print. Fine if you meant a bleed.", "Move onto the page"));
                }
                else
                {
                    // Sitting exactly on the page edge when the print shop trims: anything whose ink is meant to reach the paper
                    // edge must run past it into the bleed, or trimming leaves a sliver of unprinted paper.
                    if (o.CommercialPrinting && o.BleedPt > 0 && On(CheckKind.ObjectStopsAtEdge)
                        && el is not TextFrameElement
                        && (b0.X == 0 || b0.Y == 0 || b0.Right == page.Width || b0.Bottom == page.Height))
                        issues.Add(new DesignIssue(CheckKind.ObjectStopsAtEdge, page.Id, number, el.Id, $"{name} stops at the page edge",
                            $"Anything meant to print to the edge should run {o.BleedPt / 72:0.###} in past it (the bleed), or trimming may leave a white sliver.", "Extend into the bleed"));
                    else if (On(CheckKind.ObjectInNonPrintingRegion) && (el is not ShapeElement sh || sh.Fill != null || sh.Stroke != null))
                        if (b0.X < NonPrintingEdge || b0.Y < NonPrintingEdge || b0.Right > page.Width - NonPrintingEdge || b0.Bottom > page.Height - NonPrintingEdge)
                            issues.Add(new DesignIssue(CheckKind.ObjectInNonPrintingRegion, page.Id, number, el.Id,
                                $"{name} is within ¼ inch of the page edge",
                                "Most desktop printers cannot print there; that part may be cut off. Fine for a print shop that trims.",
                                InsideTarget(b0, page) is var t && (t.X != b0.X || t.Y != b0.Y) ? "Move inside the edge" : null));
                }

                switch (el)
                {
                    case TextFrameElement tf when !tf.StretchText:
                        // This only fires for a box that is the head of a one-frame chain. An
                        // empty frame that is part of a linked chain may still receive text from
                        // the frames before it.
                        if (tf.Paragraphs.All(p => TextModel.Length(p) == 0) && ReferenceEquals(d.Text.HeadOf(tf), tf)
                            && d.Text.ChainOf(tf).Count == 1 && On(CheckKind.EmptyTextBox))
                            issues.Add(new DesignIssue(CheckKind.EmptyTextBox, page.Id, number, el.Id,
                                "Text box is empty", "An empty text box prints nothing; it may be left over.", "Delete it"));
                        var chain = d.Text.ChainOf(tf);
                        // Overflow is reported only on the last frame of a chain, since only text
                        // that runs past the final frame is lost.
                        if (ReferenceEquals(chain[^1], tf) && d.Text.Overflows(tf) && On(CheckKind.TextInOverflow))
                            issues.Add(new DesignIssue(CheckKind.TextInOverflow, page.Id, number, el.Id,
                                "Text does not fit its box", "The end of the text is not shown and will not print.", "Shrink text to fit"));
                        // 0.999 rather than 1 allows for floating-point opacity values that are
                        // meant to be fully opaque.
                        if (o.CommercialPrinting && On(CheckKind.ObjectHasTransparency)
                            && tf.Fill is { Opacity: < 0.999 })
                            issues.Add(new DesignIssue(CheckKind.ObjectHasTransparency, page.Id, number, el.Id,
                                "Text box has a see-through fill", "Transparency prints unpredictably on some commercial presses."));
                        break;
                    case ShapeElement sh3:
                        if (sh3.Fill is null && sh3.Stroke is null && On(CheckKind.ShapeWithoutLineOrFill))
                            issues.Add(new DesignIssue(CheckKind.ShapeWithoutLineOrFill, page.Id, number, el.Id,
                                "Shape has no line or fill", "It is invisible and prints nothing.", "Delete it"));
                        if (o.CommercialPrinting && On(CheckKind.ObjectHasTransparency)
                            && (sh3.Fill is { Opacity: < 0.999 } || sh3.Stroke is { Opacity: < 0.999 }))
                            issues.Add(new DesignIssue(CheckKind.ObjectHasTransparency, page.Id, number, el.Id,
                                "Shape is see-through", "Transparency prints unpredictably on some commercial presses."));
                        break;
                    case ImageElement im:
                        CheckPicture(d, im, page, number, o, issues);
                        break;
                }
            }
        }

        // Font and field checks cover the whole document, so they run once, outside the page loop.
        if (!o.Disabled.Contains(CheckKind.FontNotInstalled))
            CheckFonts(d, o, issues);

        if (o.MergeColumns is { } columns && !o.Disabled.Contains(CheckKind.FieldNotInList))
            CheckFields(d, columns, o, issues);
        return issues;
    }

    /// <summary>A body still holding a «Field» the chosen recipient list does not provide prints blank for everyone.</summary>
    private static void CheckFields(EditorDocument d, IReadOnlyList<string> columns, Options o, List<DesignIssue> issues)
    {
        var pages = d.Doc.Pages.Select((p, i) => (p, number: i + 1)).Concat(d.Doc.MasterPages.Select(m => (p: m, number: 0)));
        foreach (var (page, number) in pages)
        {
            if (o.OnlyPageId != null && page.Id != o.OnlyPageId)
                continue;
            // Flatten makes fields inside grouped elements get checked as well.
            foreach (var el in Normalizer.Flatten(page.Elements))
            {
                var missing = Normalizer.ParagraphsOf(el)
                    .SelectMany(p => MailMerge.FieldPattern.Matches(p.Text).Select(m => m.Groups[1].Value))
                    .Where(f => !columns.Any(c => c.Equals(f, StringComparison.OrdinalIgnoreCase)))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Each element produces one finding that names every missing field. The names are
                // compared ignoring case and listed once each.
                if (missing.Count > 0)
                    issues.Add(new DesignIssue(CheckKind.FieldNotInList, page.Id, number, el.Id,
                        $"«{missing[0]}»{(missing.Count > 1 ? $" and {missing.Count - 1} more" : "")} not in the recipient list",
                        "The list has no column called " + string.Join(", ", missing.Select(m => "\"" + m + "\"")) +
                        ", so it prints blank. Rename the column in the list, or put the right field here."));
            }
        }
    }

    private static string Name(Element e) => e switch
    {
        TextFrameElement t when t.StretchText => "WordArt",
        TextFrameElement => "Text box",
        ImageElement => "Picture",
        TableElement => "Table",
        GroupElement => "Group",
        _ => "Shape",
    };

    private static readonly Dictionary<string, (int W, int H)?> PixelSizes = new();

    private static void CheckPicture(EditorDocument d, ImageElement img, Page page, int number, Options o, List<DesignIssue> issues)
    {
        if (!d.Doc.Resources.TryGetValue(img.ResourceId, out var res) || res.DataBase64.Length == 0)
        {
            if (!o.Disabled.Contains(CheckKind.PictureMissing))
                issues.Add(new DesignIssue(CheckKind.PictureMissing, page.Id, number, img.Id, "Picture is missing",
                    "The picture's data is not in the publication; a blank frame prints.", "Delete the frame"));
            return;
        }
        // When the pixel size is unknown, the resolution and proportion checks are both skipped.
        if (PixelSize(res) is not var (nativeW, nativeH)) return;
        var crop = img.Crop ?? new Crop(0, 0, 0, 0);
        // Effective dots per inch of the visible (cropped) part, against the frame size it is drawn at.
        double visibleW = nativeW * Math.Max(0.01, 1 - crop.Left - crop.Right);
        double visibleH = nativeH * Math.Max(0.01, 1 - crop.Top - crop.Bottom);
        // 914,400 EMU make one inch, so these values are the frame's width and height in inches.
        double frameWidthIn = img.Bounds.Width / Emu.PerInch, frameHeightIn = img.Bounds.Height / Emu.PerInch;
        if (frameWidthIn <= 0 || frameHeightIn <= 0) return;
        // For example, 2400 visible px in a frame 8 in wide gives 300 dots per inch. The lower of
        // the two axes decides.
        double eff = visibleW / frameWidthIn, effV = visibleH / frameHeightIn;
        // Desktop printing needs only 96 dpi. Commercial printing uses the configured minimum,
        // which defaults to 150.
        int need = o.CommercialPrinting ? o.MinPictureDpi : 96;
        if (Math.Min(eff, effV) < need && !o.Disabled.Contains(CheckKind.LowResolutionPicture))
            issues.Add(new DesignIssue(CheckKind.LowResolutionPicture, page.Id, number, img.Id,
                "Picture is low resolution",
                $"About {Math.Min(eff, effV):0} dots per inch at this size; {need} or more is needed to print sharply. Make it smaller or use a larger original."));
        double visibleAspect = visibleW / visibleH, frameAspect = frameWidthIn / frameHeightIn;
        // A 3% tolerance absorbs rounding in the frame size. A 1.5 picture aspect in a 1.6 frame
        // is about 6% off and gets flagged.
        if (Math.Abs(visibleAspect / frameAspect - 1) > 0.03 && !o.Disabled.Contains(CheckKind.PictureNotProportional))
            issues.Add(new DesignIssue(CheckKind.PictureNotProportional, page.Id, number, img.Id,
                "Picture is stretched",
                $"The frame is {Math.Abs(visibleAspect / frameAspect - 1) * 100:0}% off the picture's own shape, so it looks squashed or stretched.", "Restore the shape"));
    }

    /// <summary>Natural pixel size of a picture, cached per resource (this runs on every check).</summary>
    public static (int W, int H)? PixelSize(Resource res)
    {
        // The cache is static and shared, so every read and write happens under this lock.
        lock (PixelSizes)
        {
            // The key includes the data length, so replacing a resource's data under the same Id
            // decodes it again.
            if (PixelSizes.TryGetValue(res.Id + ":" + res.DataBase64.Length, out var cached)) return cached;
            (int W, int H)? size = null;
            try
            {
                // SkiaSharp reads the natural size of the raster formats its codecs decode.
                if (res.MimeType.StartsWith("image/", StringComparison.Ordinal) && res.MimeType is not ("image/wmf" or "image/emf" or "image/svg+xml"))
                    using (var stream = new MemoryStream(res.Bytes))
                    using (var codec = SkiaSharp.SKCodec.Create(stream))
                        if (codec is not null && codec.Info.Width > 0)
                            size = (codec.Info.Width, codec.Info.Height);
            }
            catch (Exception) { /* malformed picture: no size, so its resolution is not checked */ }
            // A null result is cached as well, so a picture that cannot be read is not decoded
            // again on every check.
            PixelSizes[res.Id + ":" + res.DataBase64.Length] = size;
            return size;
        }
    }

    /// <summary>Fonts with no match installed: text is then shown and printed in a stand-in with different metrics, so
    /// lines can break differently from the design.</summary>
    private static void CheckFonts(EditorDocument d, Options o, List<DesignIssue> issues)
    {
        foreach (var font in FontReport.Fonts(d))
        {
            if (font.Installed) continue;
            // A font is matched to a single page by the first page it appears on. Later uses on
            // other pages do not count.
            if (o.OnlyPageId != null && font.FirstPageId != o.OnlyPageId) continue;
            issues.Add(new DesignIssue(CheckKind.FontNotInstalled, font.FirstPageId ?? "", font.FirstPageNumber, font.FirstElementId,
                $"Font \"{font.Family}\" is not on this computer",
                $"It is shown and printed with {font.ShownAs}, so lines may break differently from Publisher. Use File → Info → Fonts to replace it."));
        }
    }

    public sealed class Options
    {
        public bool CommercialPrinting { get; set; }
        public string? OnlyPageId { get; set; }
        public HashSet<CheckKind> Disabled { get; } = new();
        /// <summary>Bleed in points; objects reaching it print to the edge.</summary>
        public float BleedPt { get; set; } = 9f;
        public int MinPictureDpi { get; set; } = 150;
        /// <summary>The «Field» names the chosen recipient list provides. Left null when no mail merge is in scope, in which
        /// case a field has nothing to be missing from.</summary>
        public IReadOnlyList<string>? MergeColumns { get; set; }
    }

    /// <summary>The position that puts the element fully inside the page and its non-printing region by the smallest move.</summary>
    private static (long X, long Y) InsideTarget(RectEmu b, Page page)
    {
        const long inset = 228_600;
        // The 0.25 in inset is used only when the element fits inside it on both axes. For
        // example, 8.5 in is 7,772,400 EMU, so the inset applies to elements up to 7,315,200 EMU
        // wide. Otherwise the target is the page edge.
        long margin = b.Width <= page.Width - 2 * inset && b.Height <= page.Height - 2 * inset ? inset : 0;
        // Math.Max keeps the upper bound at or above the lower bound, because Math.Clamp throws
        // when min > max. An element too large for the page is pinned to the top-left margin.
        return (Math.Clamp(b.X, margin, Math.Max(margin, page.Width - margin - b.Width)),
                Math.Clamp(b.Y, margin, Math.Max(margin, page.Height - margin - b.Height)));
    }

    /// <summary>Resolves a finding with its standard one-click fix; returns false where nothing was changed.</summary>
    public static bool Fix(EditorDocument d, DesignIssue issue, float bleedPt = 9f)
    {
        // The result is false when the finding has no element or the element no longer exists.
        if (issue.ElementId is null || d.Find(issue.ElementId) is not Element e) return false;
        if (d.PageOf(e.Id) is not { } page) return false;
        // An object in the scratch column is moved onto the page the column shows beside.
        if (ReferenceEquals(page, d.Doc.Scratch)) page = d.Doc.Pages[d.CurrentPageIndex];
        switch (issue.Kind)
        {
            case CheckKind.ObjectPartiallyOffPage:
            case CheckKind.ObjectOffPage:
            case CheckKind.ObjectInNonPrintingRegion:
                var b = e.Bounds;
                // An element that fits inside the non-printing margin is moved within it; one that does not fit only as far as the page edge.
                var (dx, dy) = InsideTarget(b, page);
                // Already in place means there is nothing to change, so the result is false and no
                // edit is recorded.
                if (dx == b.X && dy == b.Y)
                    return false;
                Operations.Move(d, [e.Id], dx - b.X, dy - b.Y);
                return true;
            case CheckKind.ObjectHidden:
                // The element is looked up by Id again inside the edit, and it is changed only if
                // still found.
                d.Edit("Show object", () => { if (d.Find(e.Id) is { } el) el.Hidden = false; });
                return true;
            case CheckKind.ObjectStopsAtEdge:
                var rb = e.Bounds;
                long bp = (long)(bleedPt * 12_700);
                // Each edge that sits at or past the page edge is pushed out to the full bleed.
                // Edges inside the page keep their position. For example, X = 0 with a 9 pt bleed
                // becomes -114,300.
                long dx2 = rb.X <= 0 ? -bp : rb.X, dy2 = rb.Y <= 0 ? -bp : rb.Y;
                long r2 = rb.Right >= page.Width ? page.Width + bp : rb.Right, b2 = rb.Bottom >= page.Height ? page.Height + bp : rb.Bottom;
                if (dx2 == rb.X && dy2 == rb.Y && r2 == rb.Right && b2 == rb.Bottom)
                    return false;
                // The width and height are recomputed from the new edges, so moving the left edge
                // outward grows the width rather than shifting the element.
                Operations.SetBounds(d, e.Id, new RectEmu(dx2, dy2, r2 - dx2, b2 - dy2), "Extend into the bleed");
                return true;
            case CheckKind.EmptyTextBox:
            case CheckKind.ShapeWithoutLineOrFill:
            case CheckKind.PictureMissing:
                Operations.Delete(d, [e.Id]);
                return true;
            case CheckKind.TextInOverflow:
                return TextFit.ShrinkOnOverflow(d, e.Id);
            case CheckKind.PictureNotProportional:
                // Snap the frame back to the picture's own proportion, keeping its width.
                if (e is ImageElement im && d.Doc.Resources.TryGetValue(im.ResourceId, out var res) && PixelSize(res) is var (nw, nh))
                {
                    var cr = im.Crop ?? new Crop(0, 0, 0, 0);
                    // The aspect uses the same 1% crop floor as the resolution check, so the fix
                    // agrees with the finding.
                    double aspect = nw * Math.Max(0.01, 1 - cr.Left - cr.Right) / (nh * Math.Max(0.01, 1 - cr.Top - cr.Bottom));
                    var fb = im.Bounds;
                    // The height is derived from the width. For example, a frame 4 in wide with a
                    // 1.5 aspect becomes about 2.667 in tall, with the result rounded to whole
                    // EMU.
                    Operations.SetBounds(d, im.Id, new RectEmu(fb.X, fb.Y, fb.Width, (long)Math.Round(fb.Width / aspect)), "Restore picture shape");
                    return true;
                }
                return false;
            default:
                return false; // low-res picture: choosing a smaller size or cutting is a designer's call
        }
    }
}
