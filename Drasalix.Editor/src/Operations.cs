namespace Drasalix.Editor;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Drasalix.Core.Ir;
using Drasalix.Core.Engine;

public static class Operations
{
    public static void Move(EditorDocument d, IReadOnlyCollection<string> ids, long dx, long dy, string? coalesce = null)
    {
        // An empty selection or a zero move returns before Edit, so no empty undo step is
        // recorded.
        if (ids.Count == 0 || (dx == 0 && dy == 0)) return;
        d.Edit("Move", () => { foreach (var e in Units(d, ids)) Geometry.Translate(e, dx, dy); }, coalesce);
    }

    public static void SetBounds(EditorDocument d, string id, RectEmu to, string name = "Resize", string? coalesce = null)
    {
        var e = d.Find(id);
        if (e is null || e.Bounds == to) return;
        // Goes through Units so a frame's backing shape is resized together with it.
        d.Edit(name, () => { var r = Normalise(to); foreach (var x in Units(d, [id])) Geometry.Resize(x, r); }, coalesce);
    }

    /// <summary>Scales several elements together so their combined bounds become <paramref name="to"/>.</summary>
    public static void ResizeGroup(EditorDocument d, IReadOnlyCollection<string> ids, RectEmu from, RectEmu to, string? coalesce = null)
    {
        // A zero or negative source size would divide by zero in the scale factors, so that call
        // changes nothing.
        if (ids.Count == 0 || from.Width <= 0 || from.Height <= 0) return;
        to = Normalise(to);
        d.Edit("Resize", () =>
        {
            var ex = (double)to.Width / from.Width;
            var ey = (double)to.Height / from.Height;
            foreach (var e in Units(d, ids))
            {
                var b = e.Bounds;
                // Each position is scaled relative to the old combined box. With from.Width 1000
                // and to.Width 2000 (ex = 2), an element 100 in from the left and 300 wide ends up
                // 200 in and 600 wide. Sizes never drop below 1 EMU.
                var nb = new RectEmu(to.X + (long)Math.Round((b.X - from.X) * ex), to.Y + (long)Math.Round((b.Y - from.Y) * ey),
                    Math.Max(1L, (long)Math.Round(b.Width * ex)), Math.Max(1L, (long)Math.Round(b.Height * ey)));
                Geometry.Resize(e, nb);
            }
        }, coalesce);
    }

    /// <summary>
    /// Flips a rectangle dragged backwards into positive form and enforces a 12700 EMU (1 pt)
    /// minimum. X 100 with Width -50 becomes X 50 with Width 12700.
    /// </summary>
    private static RectEmu Normalise(RectEmu r) => new(
        Math.Min(r.X, r.Right), Math.Min(r.Y, r.Bottom), Math.Max(12700L, Math.Abs(r.Width)), Math.Max(12700L, Math.Abs(r.Height)));

    /// <summary>How text runs around objects.</summary>
    public static void SetTextWrap(EditorDocument d, IReadOnlyCollection<string> ids, WrapMode mode, long? margin = null)
    {
        var targets = Els(d, ids).ToList();
        if (targets.Count == 0) return;
        d.Edit(mode == WrapMode.none ? "Text wrap: none" : "Text wrap", () =>
        {
            // Elements are re-resolved by id inside the edit because undo restores whole
            // documents, which makes the objects found beforehand stale.
            foreach (var e in targets.Select(t => d.Find(t.Id)).OfType<Element>())
            {
                e.Wrap = mode;
                if (margin is { } m)
                {
                    // The margin is clamped to 0..5,000,000 EMU, about 5.5 inch.
                    var gap = Math.Clamp(m, 0, 5_000_000);
                    // 91440 EMU is 0.1 inch, so storing null keeps the default implicit.
                    e.WrapMargin = gap == 91440 ? null : gap;   // the default gap is stored as none
                }
            }
        });
    }

    /// <summary>The space between the object and the text around it (EMU). The default gap
    /// of 0.1 inch is stored as no margin at all.</summary>
    public static void SetWrapGap(EditorDocument d, IReadOnlyCollection<string> ids, long margin)
    {
        var targets = Els(d, ids).ToList();
        if (targets.Count == 0) return;
        var m = Math.Clamp(margin, 0, 5_000_000);
        d.Edit("Text wrap gap", () =>
        {
            foreach (var e in targets.Select(t => d.Find(t.Id)).OfType<Element>())
                e.WrapMargin = m == 91440 ? null : m;
        }, coalesceKey: "wrapgap:" + string.Join(",", ids));
    }

    public static void SetRotation(EditorDocument d, IReadOnlyCollection<string> ids, double degrees, string? coalesce = null)
    {
        // Folds any angle into [0, 360): -90 gives ((-90 % 360) + 360) % 360 = 270, and 725 gives
        // 5. C#'s % keeps the sign of the dividend, so the +360 is needed for negative input.
        degrees = ((degrees % 360) + 360) % 360;   // one revolution is the same rotation
        d.Edit("Rotate", () => { foreach (var e in Units(d, ids)) e.Rotation = degrees; }, coalesce);
    }

    public static void RotateBy(EditorDocument d, IReadOnlyCollection<string> ids, double delta)
        => d.Edit("Rotate", () => { foreach (var e in Units(d, ids)) e.Rotation = ((e.Rotation + delta) % 360 + 360) % 360; });

    public static void Flip(EditorDocument d, IReadOnlyCollection<string> ids, bool horizontal)
    {
        d.Edit(horizontal ? "Flip horizontal" : "Flip vertical", () =>
        {
            foreach (var e in Els(d, ids))
            {
                var b = e.Bounds;
                // Mirrors a *local* point, i.e. before the shape's own rotation is applied:
                // flipping a rotated shape mirrors its geometry and keeps the rotation unchanged.
                Func<long, long, (long, long)> mirror = horizontal
                    ? (x, y) => (b.X + b.Right - x, y)
                    : (x, y) => (x, b.Y + b.Bottom - y);

                if (e is ShapeElement s)
                    foreach (var c in s.Path)
                    {
                        (c.X, c.Y) = mirror(c.X, c.Y);
                        (c.X1, c.Y1) = mirror(c.X1, c.Y1);
                        (c.X2, c.Y2) = mirror(c.X2, c.Y2);
                        if (c.Op == PathOp.arcTo) c.Sweep = !c.Sweep;   // mirroring reverses it
                    }
                else if (e is ImageElement i)
                {
                    i.FlipHorizontal = !i.FlipHorizontal;
                    // Images carry only a horizontal flag, so a vertical flip is a horizontal flip
                    // plus a half turn. Two vertical flips add 360 and land back on the original
                    // angle.
                    if (!horizontal) i.Rotation = (i.Rotation + 180) % 360;   // y-flip == flipH + 180°
                }
            }
        });
    }

    public static void Delete(EditorDocument d, IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0) return;
        d.Edit("Delete", () =>
        {
            var gone = new HashSet<string>();

            foreach (var e in Units(d, ids))
            {
                if (e is TextFrameElement f) Unchain(d, f);   // close the gap in the story
                gone.Add(e.Id);
                // Removed from whichever list owns it, including a group's children.
                if (d.Container(e.Id) is var (list, i)) list.RemoveAt(i);
            }
            // Deleting an anchored callout's box also deletes the callout drawn there.
            foreach (var p in d.Doc.Pages)
                p.Elements.RemoveAll(x => x is TextFrameElement { NoticeFor: { } note } && gone.Contains(note));
        });
    }

    /// <summary>Removes a frame from its story without losing the text: if it was stored down
    /// the chain, the next frame takes it over.</summary>
    private static void Unchain(EditorDocument d, TextFrameElement t)
    {
        var all = d.Doc.EveryPage.SelectMany(p => Normalizer.Flatten(p.Elements)).OfType<TextFrameElement>().ToList();
        var previous = all.FirstOrDefault(f => f.NextFrameId == t.Id);
        var next = t.NextFrameId is { } nid ? all.FirstOrDefault(f => f.Id == nid) : null;
        // Relinking the previous frame to our successor keeps the story continuous. The text stays
        // with the head frame, so it needs no move here.
        if (previous is not null) previous.NextFrameId = next?.Id;           // unstitch around us
        else if (next is not null) { next.Paragraphs = t.Paragraphs; t.Paragraphs = []; }  // we held the story
        // Cleared in every case, so the removed frame never points back into the story.
        t.NextFrameId = null;
    }

    /// <summary>Duplicates are offset diagonally. Returns the new ids.</summary>
    public static List<string> Duplicate(EditorDocument d, IReadOnlyCollection<string> ids)
    {
        var made = new List<string>();
        d.Edit("Duplicate", () =>
        {
            foreach (var b in Primary(d, ids))   // the text box, not the shape behind it
            {
                // The box's position in its list. Each copy goes in directly after the previous
                // one, so the backing copy and the box copy stay adjacent and in the same order.
                var at = d.Container(b.Id)!.Value.Item2;
                foreach (var unit in Units(d, [b.Id]))   // box + backing shape travel as one copy
                {
                    var copy = Clone(unit);
                    GiveNewIds(d, copy);
                    if (copy is TextFrameElement t && t.NextFrameId is not null)
                    {
                        // A copy of a linked frame leaves the chain and takes the frame's own
                        // text with it, so the two stories do not pour into each other.
                        t.NextFrameId = null;
                        // ParagraphsFor gives this frame's share of the story. Slicing each
                        // paragraph over its full length hands the copy its own paragraphs to
                        // keep.
                        t.Paragraphs = d.Text.ParagraphsFor((TextFrameElement)unit).Select(p => TextModel.Slice(p, 0, TextModel.Length(p))).ToList();
                    }
                    Geometry.Translate(copy, 228600, 228600);   // 0.25 inch
                    // Container is looked up again after each insert because the list has grown.
                    d.Container(b.Id)!.Value.Item1.Insert(++at, copy);
                    if (ReferenceEquals(unit, b))             // hand the caller the box, not the backing
                        made.Add(copy.Id);
                }
            }
        });
        return made;
    }

    public static void Order(EditorDocument d, IReadOnlyCollection<string> ids, ZOrder op)
    {
        d.Edit(op switch { ZOrder.BringToFront => "Bring to front", ZOrder.SendToBack => "Send to back",
                           ZOrder.BringForward => "Bring forward", _ => "Send backward" }, () =>
        {
            // Order within each owning collection, but keep each group's members adjacent.
            var lists = ids.Select(id => d.Container(id)).OfType<(List<Element>, int)>().Select(c => c.Item1).Distinct().ToList();
            var moving = Units(d, ids).Select(e => e.Id).ToHashSet();
            foreach (var list in lists)
            {
                // Cluster first so each group moves as one.
                var blocks = new List<List<Element>>();
                // Walks the list bottom to top. A frame joins the block of the single shape just
                // below it when that shape is its backing, so the pair is reordered as one block.
                foreach (var e in list)
                {
                    // A frame stays glued to the backing that drew it. Letting z-order part
                    // them puts the text on top of the wrong shape the moment the boxes
                    // overlap, which is exactly when bringing one forward comes up.
                    if (e is TextFrameElement f && blocks.Count > 0 && blocks[^1] is { Count: 1 } last
                        && last[0] is ShapeElement b && IsBacking(b, f)) { blocks[^1].Add(e); continue; }
                    blocks.Add([e]);
                }

                // A block counts as selected if any member is moving. Selecting only the frame
                // still moves its backing.
                var selected = (List<Element> b) => b.Any(e => moving.Contains(e.Id));

                switch (op)
                {
                    case ZOrder.BringToFront:
                        // Stable partition: unselected blocks keep their order below, and selected
                        // blocks keep their order on top.
                        blocks = blocks.Where(b => !selected(b)).Concat(blocks.Where(selected)).ToList();
                        break;
                    case ZOrder.SendToBack:
                        blocks = blocks.Where(selected).Concat(blocks.Where(b => !selected(b))).ToList();
                        break;
                    case ZOrder.BringForward:
                        // Each selected block steps up past one unselected neighbour. Scanning
                        // from the top down, [A*, B, C] becomes [B, A*, C]. A run of selected
                        // blocks moves as a unit with its inner order kept.
                        for (int i = blocks.Count - 2; i >= 0; i--)
                            if (selected(blocks[i]) && !selected(blocks[i + 1])) (blocks[i], blocks[i + 1]) = (blocks[i + 1], blocks[i]);
                        break;
                    case ZOrder.SendBackward:
                        // Mirror of BringForward: scanning from the bottom up, each selected block
                        // drops below one unselected neighbour.
                        for (int i = 1; i < blocks.Count; i++)
                            if (selected(blocks[i]) && !selected(blocks[i - 1])) (blocks[i], blocks[i - 1]) = (blocks[i - 1], blocks[i]);
                        break;
                }

                var flat = blocks.SelectMany(b => b).ToList();
                // The list is rewritten in place because other code holds this same List instance
                // as the container.
                list.Clear(); list.AddRange(flat);
            }
        });
    }

    /// <summary>Wraps the selection in a group. Returns the new group's id.</summary>
    public static string? Group(EditorDocument d, IReadOnlyCollection<string> ids)
    {
        // Counted on Primary, so a text box plus its backing is one object, and selecting just
        // that pair makes no group.
        if (ids.Count < 2 || Primary(d, ids).Count < 2) return null;   // a box and its own backing aren't a group
        string gid = d.NewId();
        d.Edit("Group", () =>
        {
            // All from one list, in document order.
            var located = Units(d, ids).Select(e => d.Container(e.Id)).OfType<(List<Element> List, int Index)>().ToList();
            if (located.Count < 2) return;
            var list = located[0].List;
            // Only members sharing the first member's list are grouped, in their current stacking
            // order. Elements from other lists stay where they are.
            var members = located.Where(c => ReferenceEquals(c.List, list)).OrderBy(c => c.Index).Select(c => list[c.Index]).ToList();

            // The group goes in just above its topmost member. Removing the members afterwards
            // leaves it at that member's z-position.
            int at = list.IndexOf(members[^1]);
            var group = new GroupElement
            {
                Id = gid,
                Bounds = Geometry.Union(members.Select(m => m.Bounds)),
                Children = members,
            };
            list.Insert(at + 1, group);
            foreach (var m in members) list.Remove(m);
        });
        // The id is returned even when the edit exits early because fewer than two units were
        // found.
        return gid;
    }

    public static List<string> Ungroup(EditorDocument d, string id)
    {
        var ids = new List<string>();
        if (d.Find(id) is not GroupElement) return ids;
        d.Edit("Ungroup", () =>
        {
            // Children go back at the group's index in their stored order, so their z-order
            // relative to the rest of the list is unchanged.
            var (list, i) = d.Container(id)!.Value;
            var group = (GroupElement)list[i];
            list.RemoveAt(i);
            list.InsertRange(i, group.Children);
            ids.AddRange(group.Children.Select(x => x.Id));
        });
        return ids;
    }

    public static string InsertTextBox(EditorDocument d, Page page, RectEmu r, string text = "")
    {
        string id = d.NewId();
        d.Edit("Insert text box", () =>
        {
            var live = Live(d, page);
            var t = new TextFrameElement
            {
                Id = id,
                Bounds = Normalise(r),
                Padding = new Insets { Left = 91440, Right = 91440, Top = 45720, Bottom = 45720 },
                Paragraphs = { new Paragraph { Runs = { new Run { Text = "", Style = TextModel.DefaultStyle } } } },
            };
            if (text.Length > 0) TextModel.Insert(t.Paragraphs, new TextPos(0, 0), text);
            live.Elements.Add(t);
        });
        return id;
    }

    public static string InsertShape(EditorDocument d, Page page, ShapeKind kind, RectEmu r)
        => InsertShape(d, page, kind switch { ShapeKind.Arrow => ShapeCatalog.ByName("Arrow"),
                                              ShapeKind.Line => ShapeCatalog.ByName("Line"),
                                              _ => ShapeCatalog.All.First(s => s.Spt == (int)kind) }, r);

    /// <summary>One insert for every entry in <see cref="ShapeCatalog"/>. The geometry comes
    /// from the same preset builder the document reader uses.</summary>
    public static string InsertShape(EditorDocument d, Page page, ShapeDef shape, RectEmu r)
    {
        string id = d.NewId();
        // A line's rectangle keeps its signed extent, since its start and end points come from the
        // corners.
        r = shape.IsLine ? r : Normalise(r);     // a drawn line keeps its direction
        d.Edit("Insert " + shape.Name.ToLowerInvariant(), () =>
        {
            // Shape type 1 is the fallback preset, so path is never null.
            var path = Drasalix.Readers.Pub.Format.PresetShapes.Build(shape.Spt, r, (_, def) => def, out bool filled)
                       // A preset we don't know is drawn as a rectangle.
                       ?? Drasalix.Readers.Pub.Format.PresetShapes.Build(1, r, (_, def) => def, out filled)!;

            Live(d, page).Elements.Add(new ShapeElement
            {
                Id = id,
                // From the geometry that was actually drawn, so a star is selected as a star.
                Bounds = BoundsOf(path, r),
                Path = path,
                Fill = filled ? new Fill { Kind = FillKind.Solid, Color = new Color(221, 232, 245) } : null,
                Stroke = new Stroke
                {
                    Color = new Color(31, 78, 121),
                    Width = 12700,
                    StartArrow = shape.StartArrow,
                    EndArrow = shape.EndArrow,
                },
            });
        });
        return id;
    }

    /// <summary>The bounding box of the commands that are actually drawn (a close carries no
    /// point of its own, so it is ignored outright).</summary>
    private static RectEmu BoundsOf(List<PathCommand> path, RectEmu r)
    {
        // Starts from the requested box with positive size, then grows it to take in each
        // command's end point. Control points are not included.
        var box = new RectEmu(Math.Min(r.X, r.Right), Math.Min(r.Y, r.Bottom), Math.Abs(r.Width), Math.Abs(r.Height));
        long x0 = box.X, y0 = box.Y, x1 = box.Right, y1 = box.Bottom;
        foreach (var c in path.Where(c => c.Op != PathOp.close))
        {
            x0 = Math.Min(x0, c.X); y0 = Math.Min(y0, c.Y); x1 = Math.Max(x1, c.X); y1 = Math.Max(y1, c.Y);
        }
        return new RectEmu(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>Pictures are de-duplicated by content.</summary>
    public static string? InsertPicture(EditorDocument d, Page page, string file, RectEmu? at = null, (long X, long Y)? center = null)
    {
        var bytes = File.ReadAllBytes(file);
        var mime = System.IO.Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif",
            ".bmp" => "image/bmp", ".tif" or ".tiff" => "image/tiff", ".wmf" => "image/wmf",
            ".emf" => "image/emf", ".webp" => "image/webp", _ => "application/octet-stream",
        };
        // Anything that cannot be decoded is refused outright -- not inserted as a broken
        // image.
        bool vector = mime is "image/wmf" or "image/emf";
        if (!vector)
        {
            SkiaSharp.SKBitmap? probe;
            // SkiaSharp 4 throws for data no codec takes, where earlier versions returned null.
            try { probe = SkiaSharp.SKBitmap.Decode(bytes); } catch (ArgumentException) { probe = null; }
            using var _ = probe;
            if (probe is null || probe.Width < 1 || probe.Height < 1)
                throw new InvalidDataException($"\"{System.IO.Path.GetFileName(file)}\" is not a picture DrasaLix can read, or it is damaged.");
        }
        var res = AddResource(d, bytes, mime);

        // A picture goes in at its natural size at 96 dpi (3 x 2 in if that cannot be read),
        // scaled down to fit 80% of the page.
        long w = 2743200, h = 1828800;
        // 9525 EMU per pixel is 914400 / 96, so 800 x 600 px becomes 7,620,000 x 5,715,000 EMU. An
        // undecodable vector file keeps the 3 x 2 inch default.
        try { using var bmp = SkiaSharp.SKBitmap.Decode(res.Bytes); if (bmp != null) { w = bmp.Width * 9525L; h = bmp.Height * 9525L; } }
        catch { }
        // Capped at 1, so a picture is only ever shrunk to fit 80% of the page and never enlarged.
        double scale = Math.Min(1.0, Math.Min(page.Width * 0.8 / w, page.Height * 0.8 / h));
        w = (long)(w * scale); h = (long)(h * scale);

        // An explicit box wins. Otherwise the picture is centred on the given point, or on the
        // page.
        var box = at ?? new RectEmu(center is { } c ? c.X - w / 2 : (page.Width - w) / 2, center is { } c2 ? c2.Y - h / 2 : (page.Height - h) / 2, w, h);

        // Successive inserts are staggered so a repeat never lands exactly on top of the
        // previous picture.
        if (at is null)
        {
            var live = Live(d, page).Elements;
            // Only exact top-left matches count, and the guard stops after 40 steps of 0.25 inch.
            for (int guard = 0; guard < 40 && live.Any(e => e.Bounds.X == box.X && e.Bounds.Y == box.Y); guard++)
                box = box with { X = box.X + 228600, Y = box.Y + 228600 };   // 0.25 in
        }

        string id = d.NewId();
        d.Edit("Insert picture", () => Live(d, page).Elements.Add(new ImageElement { Id = id, ResourceId = res.Id, Bounds = box }));
        return id;
    }

    /// <summary>Places a picture *slot* for a fill field: a placeholder picture carrying the
    /// field's name, bound to the field.</summary>
    public static string InsertPictureField(EditorDocument d, Page page, string field, RectEmu box)
    {
        // Added once and shared: every instance of one field is the same picture.
        var res = AddResource(d, PicturePlaceholder(field), "image/png");
        string id = d.NewId();
        d.Edit("Insert picture field", () =>
            Live(d, page).Elements.Add(new ImageElement { Id = id, ResourceId = res.Id, Bounds = box, MergeField = field }));
        return id;
    }

    /// <summary>Turns a picture into (or away from) a fill field.</summary>
    public static void SetPictureField(EditorDocument d, string id, string? field)
    {
        if (d.Find(id) is not ImageElement i || i.MergeField == field) return;
        d.Edit(field is null ? "Remove picture field" : "Picture field", () =>
        {
            if (d.Find(id) is ImageElement j) j.MergeField = field;
        });
    }

    /// <summary>A plain frame carrying the field's name -- drawn identically every time, so
    /// one field always makes the same picture.</summary>
    private static byte[] PicturePlaceholder(string field)
    {
        using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(600, 450));
        var c = surface.Canvas;
        c.Clear(new SkiaSharp.SKColor(228, 233, 240));
        using (var pen = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(154, 166, 182), Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 6, IsAntialias = true })
            c.DrawRect(3, 3, 594, 444, pen);
        using (var mount = new SkiaSharp.SKPath())
        {
            // The universal picture motif -- two hills and a sun -- drawn rather than
            // shipped as an asset, so this file has no resource to go missing.
            mount.MoveTo(120, 330); mount.LineTo(230, 200); mount.LineTo(300, 280); mount.LineTo(370, 220); mount.LineTo(480, 330); mount.Close();
            using var g = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(184, 194, 207), IsAntialias = true };
            c.DrawPath(mount, g);
            c.DrawCircle(400, 150, 32, g);
        }
        using var font = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 40f);
        using var ink = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(68, 80, 96), IsAntialias = true };
        // Names longer than 22 characters are cut to 21 plus an ellipsis, so the label stays
        // within the 600 px frame.
        var label = "«" + (field.Length > 22 ? field[..21] + "…" : field) + "»";
        c.DrawText(label, 300, 400, SkiaSharp.SKTextAlign.Center, font, ink);
        using var img = surface.Snapshot();
        using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Adds picture bytes to the document's resources, stored base64-encoded and
    /// pooled by content.</summary>
    public static Resource AddResource(EditorDocument d, byte[] bytes, string mime)
    {
        // Pooling compares the encoded strings, so identical bytes with the same MIME type match.
        var data = Convert.ToBase64String(bytes);
        // Pooled: the same picture is only stored once.
        if (d.Doc.Resources.Values.FirstOrDefault(r => r.MimeType == mime && r.DataBase64 == data) is { } existing)
            return existing;

        var res = new Resource { Id = "pic" + Guid.NewGuid().ToString("N")[..10], MimeType = mime, DataBase64 = data };

        // A type that cannot be embedded as it is goes through the first converter that
        // takes it. The pool is asked again *after* conversion, because the converted
        // picture may already be there.
        if (!Normalizer.EmbeddableImageTypes.Contains(mime))
            foreach (var converter in Normalizer.ImageConverters.Where(c => c.CanConvert(mime)))
            {
                if (converter.Convert(res) is { } converted)
                {
                    // A converted picture keeps the id generated for the request, so callers get a
                    // consistent id shape.
                    converted.Id = res.Id;           // the id stays the request's
                    res = converted;
                    break;
                }
            }

        // Compared on the converted type and data, which may differ from what was passed in.
        if (d.Doc.Resources.Values.FirstOrDefault(r => r.MimeType == res.MimeType && r.DataBase64 == res.DataBase64) is { } again)
            return again;

        d.Doc.Resources[res.Id] = res;
        return res;
    }

    /// <summary>Undo restores whole documents, so a cached page object goes stale -- always
    /// resolve from the live document before mutating.</summary>
    public static Page Live(EditorDocument d, Page page)
        => d.Doc.EveryPage.FirstOrDefault(p => p.Id == page.Id) ?? page;

    // ---- Formatting (works on multiple selections) ----

    public static void SetFill(EditorDocument d, IReadOnlyCollection<string> ids, Color? color)
        => Format(d, ids, "Fill colour", fill: f => color is { } c ? new Fill { Kind = FillKind.Solid, Color = c, Opacity = f?.Opacity ?? 1 } : null);

    public static void SetLine(EditorDocument d, IReadOnlyCollection<string> ids, Color? color, long? width = null)
        => Format(d, ids, "Line", line: st =>
        {
            if (color is not { } c) return null;
            var s = Clone(st) ?? new Stroke { Width = 12700 };
            s.Color = c;
            if (width is { } w) s.Width = w;
            return s;
        });

    public static void Format(EditorDocument d, IReadOnlyCollection<string> ids, string name,
        Func<Fill?, Fill?>? fill = null, Func<Stroke?, Stroke?>? line = null, string? coalesce = null)
    {
        if (ids.Count == 0) return;
        d.Edit(name, () =>
        {
            foreach (var e in Els(d, ids))
                switch (e)
                {
                    case ShapeElement s:
                        if (fill != null) s.Fill = fill(Clone(s.Fill));
                        if (line != null) s.Stroke = line(Clone(s.Stroke));
                        break;
                    case TextFrameElement t:
                        // A text frame's box can live on its own shape or as overrides (RTF box
                        // colours). Formatting through the backing shape keeps the two in step.
                        if (fill != null) SetBoxFill(d, t, fill(Clone(FillOf(d, t))));
                        if (line != null) SetBorder(d, t, line(Clone(BorderOf(d, t))));
                        break;
                    case ImageElement i:
                        if (line != null) i.Stroke = line(Clone(i.Stroke));
                        break;
                }
        }, coalesce);
    }

    public static Fill? FillOf(Element e) => e switch { ShapeElement s => s.Fill, TextFrameElement t => t.Fill, _ => null };

    /// <summary>For a frame, the backing decides. A frame that still carries an override would
    /// otherwise show the backing's fill while the inspector reports none.</summary>
    public static Fill? FillOf(EditorDocument d, Element e) => e is TextFrameElement t && BackingOf(d, t) is { } b ? b.Fill ?? t.Fill : FillOf(e);

    public static Stroke? LineOf(EditorDocument d, Element e) => e switch
    {
        ShapeElement s => s.Stroke,
        ImageElement i => i.Stroke,
        TextFrameElement t => BorderOf(d, t),
        _ => null,
    };

    /// <summary>The shape a frame borrows its border and fill from, if there is one: same box,
    /// same rotation, somewhere behind it in the same list.</summary>
    public static ShapeElement? BackingOf(EditorDocument d, TextFrameElement t)
    {
        // A frame outside any list has no backing.
        if (d.Container(t.Id) is not var (list, i)) return null;
        // Scanned downwards, not just the element it stacks: a bring-to-front puts the *frame*
        // on top, so the object it relates to is somewhere below, possibly behind others.
        for (int k = i - 1; k >= 0; k--)
            if (list[k] is ShapeElement b && IsBacking(b, t)) return b;
        return null;
    }

    private static bool IsBacking(ShapeElement s, TextFrameElement t)
        => s.Bounds == t.Bounds && Math.Abs(s.Rotation - t.Rotation) < 0.01;

    /// <summary>The objects a selection *acts on*: each text box brings the shape behind it
    /// along, ahead of the box itself, so the pair moves as one. Order is preserved and
    /// nothing appears twice.</summary>
    public static List<Element> Units(EditorDocument d, IEnumerable<string> ids)
    {
        var units = new List<Element>();
        foreach (var e in Els(d, ids))
        {
            // The backing is listed before its frame, so moves and deletes treat the pair in
            // drawing order.
            if (e is TextFrameElement t && BackingOf(d, t) is { } b && !units.Contains(b)) units.Add(b);
            if (!units.Contains(e)) units.Add(e);
        }
        return units;
    }

    /// <summary>The reverse of <see cref="Units"/>, for operations that name one *thing* --
    /// duplicate, group membership: a text box stands for itself, never for its backing.</summary>
    public static List<Element> Primary(EditorDocument d, IEnumerable<string> ids)
    {
        var all = Els(d, ids).Distinct().ToList();
        // Shapes that back a frame named in the same selection are dropped, leaving the frame to
        // stand for the pair.
        var backings = all.OfType<TextFrameElement>().Select(t => BackingOf(d, t)).Where(b => b is not null).Select(b => b!).ToHashSet();
        return all.Where(e => !(e is ShapeElement s && backings.Contains(s))).ToList();
    }

    private static Stroke? BorderOf(EditorDocument d, TextFrameElement t) => BackingOf(d, t)?.Stroke;

    private static void SetBoxFill(EditorDocument d, TextFrameElement t, Fill? fill)
    {
        // The frame's override is cleared so only the backing decides. A backing left with neither
        // fill nor stroke is removed.
        if (BackingOf(d, t) is { } b) { b.Fill = fill; t.Fill = null; if (b.Fill is null && b.Stroke is null && d.Container(b.Id) is { } c) c.Item1.Remove(b); }
        else t.Fill = fill;
    }

    private static void SetBorder(EditorDocument d, TextFrameElement t, Stroke? st)
    {
        if (st is null)
        {
            if (BackingOf(d, t) is not { } b) return;
            b.Stroke = null;                                 // a backing with nothing left is just clutter
            if (b.Fill is null && d.Container(b.Id) is { } c) c.Item1.Remove(b);
            return;
        }
        if (BackingOf(d, t) is { } existing) { existing.Stroke = st; return; }

        // Box and border read as one object, so the border becomes a shape that shares its
        // box exactly, stacked immediately behind the caption, carrying any fill the box
        // has (else drawing a border strands that fill on the frame, behind everything).
        if (d.Container(t.Id) is var (list, i))
        {
            var path = Drasalix.Readers.Pub.Format.PresetShapes.Build(
                1, t.Bounds, (_, def) => def, out _)!;

            // Inserting at the frame's index pushes the frame up by one, so the new shape sits
            // directly behind it. The frame's fill moves onto the shape.
            list.Insert(i, new ShapeElement
            {
                Id = d.NewId(),
                Bounds = t.Bounds,
                Rotation = t.Rotation,
                Path = path,
                Stroke = st,
                Fill = t.Fill,
            });
            t.Fill = null;
        }
    }

    // ---- Shared clipboard and cloning ----

    public static Fill? Clone(Fill? f) => f is null ? null : new Fill
    {
        Kind = f.Kind, Color = f.Color, Color2 = f.Color2, GradientAngle = f.GradientAngle, GradientFocus = f.GradientFocus,
        Stops = f.Stops?.ToList(), ImageResourceId = f.ImageResourceId, ImageTile = f.ImageTile, Opacity = f.Opacity,
    };

    public static Stroke? Clone(Stroke? s) => s is null ? null : new Stroke
    {
        Color = s.Color, Width = s.Width, Opacity = s.Opacity, Dashed = s.Dashed, Dash = s.Dash,
        StartArrow = s.StartArrow, EndArrow = s.EndArrow,
    };

    // ---- Story links and follow text ----

    /// <summary>Chains two frames so text overflowing from the first continues in the second.
    /// Refuses (returns false) if the second frame already has text or sits in another chain --
    /// joining a story that would be destroyed is not something to offer quietly.</summary>
    public static bool Link(EditorDocument d, string fromId, string toId)
    {
        if (d.Find(fromId) is not TextFrameElement from || d.Find(toId) is not TextFrameElement to || ReferenceEquals(from, to)) return false;
        var chain = d.Text.ChainOf(from);
        var last = chain[^1];
        // The target must be a head with no successor, not already in this chain, and empty.
        // Otherwise linking would discard or merge another story's text.
        if (to.NextFrameId is not null || chain.Contains(to) || !ReferenceEquals(d.Text.HeadOf(to), to) ||
            to.Paragraphs.Any(p => TextModel.Length(p) > 0))
            return false;
        d.Edit("Link text boxes", () =>
        {
            ((TextFrameElement)d.Find(last.Id)!).NextFrameId = toId;
            ((TextFrameElement)d.Find(toId)!).Paragraphs = [];
        });
        return true;
    }

    /// <summary>Breaks the link out of a frame; the text stays where it is, in this frame.
    /// The frame that was behind it gets one empty paragraph.</summary>
    public static void Unlink(EditorDocument d, string fromId)
    {
        if (d.Find(fromId) is not TextFrameElement from || from.NextFrameId is null) return;
        d.Edit("Break link", () =>
        {
            var openedFrom = (TextFrameElement)d.Find(fromId)!;
            var severed = (TextFrameElement?)d.Find(openedFrom.NextFrameId!);
            openedFrom.NextFrameId = null;
            // If the severed frame continues to another existing frame, it restarts with one empty
            // paragraph. In every other case the severed frame also gets one empty paragraph.
            if (severed is { } tail && tail.NextFrameId is { } after && d.Find(after) is TextFrameElement)
                tail.Paragraphs = [new() { Runs = { new Run { Text = "", Style = TextModel.DefaultStyle } } }];
            else if (severed is not null) severed.Paragraphs = [new() { Runs = { new Run { Text = "", Style = TextModel.DefaultStyle } } }];
        });
    }

    // ---- Pages ----

    /// <summary>The new page carries no elements: a blank page is the point. Size and master
    /// are taken from the page it follows.</summary>
    public static Page AddPage(EditorDocument d, int afterIndex)
    {
        // afterIndex is clamped to an existing page. With no pages, 7772400 x 10058400 EMU (8.5 x
        // 11 inch) is used.
        var src = d.Doc.Pages.Count > 0 ? d.Doc.Pages[Math.Clamp(afterIndex, 0, d.Doc.Pages.Count - 1)] : null;
        var page = new Page
        {
            Id = "pg" + d.NewId(),
            Width = src?.Width ?? 7772400, Height = src?.Height ?? 10058400,
            MasterPageId = src?.MasterPageId,
        };
        // The insert position is clamped, so an out-of-range index appends or prepends instead of
        // throwing.
        d.Edit("Insert page", () => d.Doc.Pages.Insert(Math.Clamp(afterIndex + 1, 0, d.Doc.Pages.Count), page));
        // Returned from the live list after the edit, not the local object.
        return d.Doc.Pages.First(p => p.Id == page.Id);
    }

    /// <summary>A duplicate page is a deep copy through the same JSON contract the editor uses
    /// as its clipboard. Text frames are kept self-contained (story not split across the
    /// copy's boundary).</summary>
    public static Page? DuplicatePage(EditorDocument d, int index)
    {
        // Out-of-range indexes return null and record no edit.
        if (index < 0 || index >= d.Doc.Pages.Count) return null;
        var source = d.Doc.Pages[index];
        // A whole-page selection copy: cheap to reuse rather than a second cloning path.
        var clip = System.Text.Json.JsonSerializer.Deserialize<Clip>(
            Copy(d, source.Elements.Select(e => e.Id).ToList()), Drasalix.Core.Ir.PubIrJson.Options)!;
        var page = new Page
        {
            Id = "pg" + d.NewId(), Width = source.Width, Height = source.Height,
            MasterPageId = source.MasterPageId, Confidence = source.Confidence,
        };
        d.Edit("Duplicate page", () =>
        {
            foreach (var (id, res) in clip.Resources) d.Doc.Resources.TryAdd(id, res);
            var map = new Dictionary<string, string>();
            // Every id is remapped first, so Renotice can redirect callouts to copies anywhere in
            // the set.
            foreach (var e in clip.Elements) { GiveNewIds(d, e, map); page.Elements.Add(e); }
            Renotice(clip.Elements, map);
            d.Doc.Pages.Insert(index + 1, page);
        });
        return d.Doc.Pages.First(p => p.Id == page.Id);
    }

    /// <summary>Never the last page -- a document always keeps at least one.</summary>
    public static void DeletePage(EditorDocument d, int index)
    {
        if (d.Doc.Pages.Count <= 1 || index < 0 || index >= d.Doc.Pages.Count) return;
        d.Edit("Delete page", () =>
        {
            // Unstitch every chain that touches this page before its frames leave the
            // story, or the survivors keep pointers at frames that no longer exist.
            foreach (var t in Normalizer.Flatten(d.Doc.Pages[index].Elements).OfType<TextFrameElement>().ToList()) Unchain(d, t);
            d.Doc.Pages.RemoveAt(index);
        });
    }

    public static void MovePage(EditorDocument d, int from, int to)
    {
        // Both indexes must already be valid. to is the final index after removal.
        if (from == to || from < 0 || to < 0 || from >= d.Doc.Pages.Count || to >= d.Doc.Pages.Count) return;
        d.Edit("Move page", () =>
        {
            var p = d.Doc.Pages[from];
            d.Doc.Pages.RemoveAt(from);
            d.Doc.Pages.Insert(to, p);
        });
    }

    /// <summary>Serialises the selection as a JSON clipboard payload.</summary>
    public static string Copy(EditorDocument d, IReadOnlyCollection<string> ids)
    {
        // A text box takes its backing shape with it: they are one object on the page.
        var clip = new Clip();
        foreach (var e in Units(d, ids))
        {
            var copy = Clone(e);
            // Each frame carries its own text rather than its position in a story.
            foreach (var t in Normalizer.Flatten([copy]).OfType<TextFrameElement>())
            {
                if (d.Find(t.Id) is TextFrameElement src)
                    t.Paragraphs = d.Text.ParagraphsFor(src).Select(p => TextModel.Slice(p, 0, TextModel.Length(p))).ToList();
                // The link is cut so a pasted frame never pours into a frame of the source story.
                t.NextFrameId = null;
            }
            clip.Elements.Add(copy);
            // And so is every picture the copy carries -- including one inside a shape's
            // fill, which the image elements alone would miss.
            foreach (var img in Normalizer.Flatten([copy]))
            {
                // Covers image elements and shapes with a picture fill, so pasting into another
                // document keeps those references resolvable.
                string? rid = img is ImageElement im ? im.ResourceId : (img as ShapeElement)?.Fill?.ImageResourceId;
                if (rid is not null && d.Doc.Resources.TryGetValue(rid, out var res)) clip.Resources[rid] = res;
            }
        }
        return JsonSerializer.Serialize(clip, PubIrJson.Options);
    }

    /// <summary>Pasted a little apart from where the objects were copied.</summary>
    public static List<string> Paste(EditorDocument d, Page page, string clipJson, long offset = 228600)
    {
        var ids = new List<string>();
        Clip clip;
        // Malformed clipboard text pastes nothing instead of throwing.
        try { clip = JsonSerializer.Deserialize<Clip>(clipJson, PubIrJson.Options)!; }
        catch (JsonException) { return ids; }
        if (clip is null || clip.Elements.Count == 0) return ids;

        d.Edit("Paste", () =>
        {
            // TryAdd keeps any resource already present under the same id.
            foreach (var (id, res) in clip.Resources) d.Doc.Resources.TryAdd(id, res);
            var map = new Dictionary<string, string>();
            foreach (var e in clip.Elements) GiveNewIds(d, e, map);
            Renotice(clip.Elements, map);
            foreach (var e in clip.Elements)
            {
                Geometry.Translate(e, offset, offset);
                // If that still overlaps something, nudge again -- never stack one on the other.
                for (int guard = 0; guard < 40 && Live(d, page).Elements.Any(x => x.Bounds == e.Bounds && x.GetType() == e.GetType()); guard++)
                    Geometry.Translate(e, offset, offset);
                Live(d, page).Elements.Add(e);
                ids.Add(e.Id);
            }
        });
        return ids;
    }

    public static IEnumerable<Element> Els(EditorDocument d, IEnumerable<string> ids)
        => ids.Select(d.Find).OfType<Element>();

    /// <summary>
    /// A deep copy through the JSON contract, so nested children and paths are not shared with the
    /// original.
    /// </summary>
    private static Element Clone(Element e)
        => JsonSerializer.Deserialize<Element>(JsonSerializer.Serialize(e, PubIrJson.Options), PubIrJson.Options)!;

    private static void GiveNewIds(EditorDocument d, Element root, Dictionary<string, string>? map = null)
    {
        foreach (var e in Normalizer.Flatten([root]))
        {
            var was = e.Id;
            // Every element in the subtree gets a new id, so a copy never collides with its
            // source.
            e.Id = d.NewId();
            // Noting the correspondence lets a notice anchored to the original be anchored
            // to its copy instead.
            if (map is not null) map[was] = e.Id;
        }
    }

    /// <summary>A notice is anchored by id, so a copy must point at the copy of its anchor
    /// or it points at nothing.</summary>
    private static void Renotice(IEnumerable<Element> roots, Dictionary<string, string> map)
    {
        // Notices whose anchor was not part of the copy keep their old anchor id.
        foreach (var t in Normalizer.Flatten(roots).OfType<TextFrameElement>())
            if (t.NoticeFor is { } was && map.TryGetValue(was, out var now)) t.NoticeFor = now;
    }

    private sealed class Clip
    {
        public List<Element> Elements { get; set; } = [];

        /// <summary>Every picture the objects in <see cref="Elements"/> carry, by id, so an
        /// image reference pasted into another document finds its resource.</summary>
        public Dictionary<string, Resource> Resources { get; set; } = [];
    }
}
