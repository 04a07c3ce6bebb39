using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Writers.Rendering;
using SkiaSharp;
using Color = Avalonia.Media.Color;
using Page = Drasalix.Core.Ir.Page;

namespace Drasalix.App;

/// <summary>
/// The editing surface. The page picture is recorded once per document version and replayed every frame with
/// the overlay — selection, carets, guides — recorded fresh, so changing a marquee doesn't re-run layout over
/// every paragraph in the story.
/// </summary>
public sealed class PageCanvas : Control
{
    private static readonly SKColor Accent = new SKColor(0x1A, 0x73, 0xE8);

    /// <summary>
    /// A rendered page as an <see cref="SKPicture"/>, reference-counted: the canvas holds it while it is the
    /// current page picture, and each draw operation holds it until it is disposed. The native picture is
    /// disposed when the last holder releases it.
    /// </summary>
    public sealed class SharedPicture
    {
        private SKPicture _picture;
        private int _holds;

        public SharedPicture(SKPicture picture)
        {
            _picture = picture;
            // The creating holder starts with one hold; each AddRef adds one and each Release
            // drops one, and the picture is disposed exactly when the count reaches zero.
            _holds = 1;                 // the holder of this record
        }

        public SKPicture Picture => _picture;

        /// <summary>True once no holder remains, so the native picture has been (or is about to be) freed.</summary>
        public bool IsFreed => Volatile.Read(ref _holds) <= 0;

        public SharedPicture AddRef()
        {
            Interlocked.Increment(ref _holds);
            return this;
        }

        public void Release()
        {
            // Only the Release that takes the count from one to zero disposes, so concurrent
            // releases from the render thread and the UI thread free the picture once.
            if (Interlocked.Decrement(ref _holds) == 0) _picture.Dispose();
        }
    }

    /// <summary>
    /// Draws the shared page picture and this frame's overlay, scaled to the zoom. Disposing it frees the overlay
    /// and releases its hold on the page picture.
    /// </summary>
    private sealed class PictureOp : ICustomDrawOperation
    {
        private readonly Rect _bounds;
        private readonly SharedPicture _content;
        private readonly SKPicture _overlay;
        private readonly float _scale;
        private int _disposed;

        public PictureOp(Rect bounds, SharedPicture content, SKPicture overlay, float scale)
        {
            _bounds = bounds;
            _content = content;
            _overlay = overlay;
            _scale = scale;
        }

        public Rect Bounds => _bounds;

        public bool HitTest(Point p) => _bounds.Contains(p);

        public bool Equals(ICustomDrawOperation other) => false;

        public void Dispose()
        {
            // Idempotent: the operation may be disposed more than once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _overlay.Dispose();
            _content.Release();
        }

        public void Render(ImmediateDrawingContext context)
        {
            // Without a Skia lease there is nothing to draw into, and the frame is left with just
            // the background fill.
            if (context.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) is not ISkiaSharpApiLeaseFeature f) return;
            using var lease = f.Lease();
            var k = lease.SkCanvas;
            k.Save();
            // Scale before translate, so the margin is given in page points and multiplied by the
            // zoom along with everything else.
            k.Scale(_scale);
            // Recordings have the page's top-left at the origin with the margin at negative
            // coordinates, so this shift puts the margin back on screen.
            k.Translate(PageCanvas.MarginPt, PageCanvas.MarginPt);
            // The record itself is freed only when the last holder releases it, so a replay after the canvas has
            // moved on to its next page still finds valid native memory.
            k.DrawPicture(_content.Picture);
            k.DrawPicture(_overlay);
            k.Restore();
        }
    }

    /// <summary>
    /// The picture bounds, the coordinate conversions and the operation's translate all assume this
    /// same margin; changing it moves all of them together.
    /// </summary>
    public const float MarginPt = 108;        // 1.5 in around the page

    /// <summary>Spell-checking for the stories on the page.</summary>
    public Drasalix.Editor.SpellChecker Spell { get; set; }

    /// <summary>The misspelling under the pointer when the context menu was requested.</summary>
    public SpellMark SpellHit { get; private set; }

    /// <summary>
    /// The red squiggle under a misspelled word. Marks are collected while the overlay records, memoised in
    /// <see cref="SpellMarks"/> on the document version, the checker's own version and the page.
    /// </summary>
    public sealed record SpellMark(Element Frame, float X, float Top, float Width, float Height,
        Editor.ITextTarget Target, int Para, Editor.Misspelling Word);
    /// <summary>
    /// Document geometry is stored in EMU, 12700 to a point; a 72 pt inch is 914400 EMU.
    /// </summary>
    private const float EmuPerPt = 12700f;

    private readonly AppModel _m;
    private SkiaPageRenderer _renderer;
    private EditorDocument _rendererDoc;
    private SharedPicture _content;
    private (int, string, bool, int, bool, string)? _contentKey;
    private readonly DispatcherTimer _blink;

    /// <summary>The page's own objects <em>plus</em> what lies on the ScratchSpace beside it — every one of them is live.</summary>
    private IEnumerable<Element> Everything(Page page)
    {
        var scratch = _m.Doc.Doc.Scratch;
        // The scratch space is joined only for a real document page, so a master page shows none
        // of its objects and hit-tests none of them.
        return scratch is not null && _m.Doc.Doc.Pages.Contains(page)
            ? page.Elements.Concat(scratch.Elements) : page.Elements;
    }
    private bool _caretOn = true;

    public PageCanvas(AppModel model)
    {
        _m = model;
        Focusable = true;
        ClipToBounds = true;
        // Any model change can alter the page size and drawing, and it restarts the caret blink
        // visible so typing never lands on a hidden caret.
        _m.Changed += () => { InvalidateMeasure(); InvalidateVisual(); _caretOn = true; };
        // A wholly different file: the pooled renderer belongs to the old one, and an SKPicture recorded
        // against the old page, or spelling marks found on it, must never be shown on the new page.
        _m.DocumentReplaced += () =>
        {
            _renderer = null;
            _spellKey = null;
            // The canvas's own hold is released here; pictures still held by draw operations in
            // flight stay valid until those are disposed.
            _content?.Release();
            _content = null;
            _contentKey = null;
        };
        _blink = new DispatcherTimer(TimeSpan.FromMilliseconds(530), DispatcherPriority.Background,
            (_, _) => { if (_m.Editing is not null) { _caretOn = !_caretOn; InvalidateVisual(); } });
        _blink.Start();
        Cursor = new Cursor(StandardCursorType.Arrow);
    }

    /// <summary>Zoom is a fraction of screen size — 100% is about a third larger than exact.</summary>
    private double Scale => _m.Zoom * 96.0 / 72.0;

    protected override Size MeasureOverride(Size availableSize)
    {
        var (w, h) = CanvasPt(_m.Page);
        return new Size(w * Scale, h * Scale);
    }

    /// <summary>
    /// The size of the surface, in points.
    /// <para>
    /// With the master shown, or with no document pages, it is the page and the margin on every side. Otherwise
    /// it reaches past the scratch space to the right, and is as tall as the page or what lies on the scratch
    /// space, whichever is lower.
    /// </para>
    /// </summary>
    private (float W, float H) CanvasPt(Page p)
    {
        var w = Pt(p.Width);
        var h = Pt(p.Height);
        // 216 is twice the 108 pt margin, so the page is centred with a margin on every side.
        if (_m.ShowMaster || _m.Doc.Doc.Pages.Count == 0) return (w + 216, h + 216);

        // The ScratchSpace is the area to the right of the page, so measure its real extent.
        var x = _m.Doc.ScratchExtent(p);
        // Width runs to the scratch extent's right edge plus 36 pt and one margin; height is the
        // taller of page and scratch content plus both margins.
        return (Pt(x.Right) + 36 + MarginPt, Math.Max(h, Pt(x.Bottom)) + 216);
    }

    /// <summary>Cursor position in page points.</summary>
    public (float X, float Y) ToPt(Point dip) => ((float)(dip.X / Scale - MarginPt), (float)(dip.Y / Scale - MarginPt));
    public Point ToDip(float x, float y) => new((x + MarginPt) * Scale, (y + MarginPt) * Scale);

    /// <summary>
    /// Rounds to the nearest EMU so a point value converted back and forth does not drift by
    /// truncation.
    /// </summary>
    private static long Emu(float pt) => (long)Math.Round(pt * EmuPerPt);
    private static float Pt(long emu) => emu / EmuPerPt;
    private float Px(float dip) => (float)(dip / Scale);       // dip -> page points

    internal static SKRect ToSkRect(RectEmu r) => SKRect.Create(Pt(r.X), Pt(r.Y), Pt(r.Width), Pt(r.Height));

    private SkiaPageRenderer Renderer
    {
        get
        {
            // The renderer is rebuilt when the editor document object changes, so its callbacks
            // never capture an old document.
            if (_renderer is null || !ReferenceEquals(_rendererDoc, _m.Doc))
            {
                _rendererDoc = _m.Doc;
                // MergeValue stands in for a field while previewing a merge.
                _renderer = new SkiaPageRenderer(_m.Doc.Doc, false)
                {
                    KeepPageNumberField = f =>
                        _m.Editing is { IsAlive: true } e && e.Target.Owns(_m.Doc, f),
                    TextOverride = f =>
                    {
                        var sub = _m.MergeValue;
                        // During editing the real paragraphs are shown even with a merge record
                        // chosen, so the caret lines up with what is typed.
                        if (sub is null || _m.Editing is not null) return _m.Doc.Text.ParagraphsFor(f);
                        return MailMerge.Substitute(_m.Doc.Text.ParagraphsFor(f), sub);
                    }
                };
            }
            return _renderer;
        }
    }

    public override void Render(DrawingContext context)
    {
        var page = _m.Page;
        var w = Pt(page.Width);
        var h = Pt(page.Height);

        // Everything that changes the page picture is in the key: document version, page, master
        // view, merge record, whether merge text replaces fields, and the edited story, whose
        // fields are drawn unexpanded.
        var key = (_m.Doc.Version, page.Id, _m.ShowMaster, _m.MergeVersion, _m.MergeValue is not null && _m.Editing is null,
                   _m.Editing?.Target.Key);
        if (_content is null || _contentKey != key)
        {
            // The merge preview is part of the key, so the picture is recorded afresh whenever it flips.
            _content?.Release();
            using var rec = new SKPictureRecorder();
            // The recording spans the whole canvas in page points, starting at minus the margin,
            // so shadow, scratch space and margins are all captured.
            var cv = rec.BeginRecording(SKRect.Create(-MarginPt, -MarginPt, CanvasPt(page).W, CanvasPt(page).H));

            using (var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 40), IsAntialias = true })
                cv.DrawRect(SKRect.Create(3, 3, w, h), shadow);
            cv.DrawRect(SKRect.Create(0, 0, w, h), new SKPaint { Color = SKColors.White });

            try
            {
                // While the master is shown, the document page sits underneath, ghosted. Otherwise the scratch
                // space is marked and what lies on it is drawn after the page.
                if (_m.ShowMaster)
                {
                    var master = _m.DocumentPage;
                    if (master is not null && master.Id != page.Id)
                    {
                        using var ghost = new SKPaint { Color = new SKColor(255, 255, 255, 70) };
                        // The master page is drawn into a layer that is then composited with a
                        // 70-alpha white paint, which fades it under the page drawn over it.
                        cv.SaveLayer(ghost);
                        Renderer.RenderContent(cv, master);
                        cv.Restore();
                    }
                }
                Renderer.RenderContent(cv, page);
                if (!_m.ShowMaster)
                {
                    DrawScratchSpace(cv, page);
                    Renderer.RenderScratch(cv, _m.Doc.Doc.Scratch);
                }
            }
            catch (Exception ex) { DrawError(cv, ex.Message); }

            // The new record starts with one hold, which belongs to the canvas.
            _content = new SharedPicture(rec.EndRecording());
            _contentKey = key;
        }

        using var orec = new SKPictureRecorder();
        // The overlay is recorded fresh every frame into the same coordinate space, so it lines up
        // with the cached page picture.
        var oc = orec.BeginRecording(SKRect.Create(-MarginPt, -MarginPt, CanvasPt(page).W, CanvasPt(page).H));
        DrawOverlay(oc, page);
        var overlay = orec.EndRecording();

        var dip = new Rect(Bounds.Size);
        context.FillRectangle(new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6)), dip);
        // The record handed over carries its own hold; the canvas keeps the one taken above.
        context.Custom(new PictureOp(dip, _content.AddRef(), overlay, (float)Scale));
    }

    /// <summary>Marks where the ScratchSpace sits to the right of the page, with a faint fill, a frame and a caption.</summary>
    private void DrawScratchSpace(SKCanvas c, Page page)
    {
        var b = EditorDocument.ScratchBox(page);
        // Edges are rounded to whole points and set half a point in, so the one-pixel frame falls
        // on pixel centres at 100% and stays sharp.
        var r = new SKRect((float)Math.Round(Pt(b.X)) + .5f, .5f, (float)Math.Round(Pt(b.Right)) - .5f, (float)Math.Round(Pt(b.Bottom)) - .5f);

        using var fill = new SKPaint { Color = new SKColor(255, 255, 255, 28) };
        c.DrawRect(r, fill);

        using var frame = new SKPaint
        {
            Color = new SKColor(0x96, 0x96, 0x96, 210), Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f / (float)Scale, IsAntialias = false,
        };
        c.DrawRect(r, frame);

        using var caption = new SKPaint { Color = new SKColor(0x82, 0x82, 0x82, 200), IsAntialias = true };
        using var font = new SKFont(SKTypeface.Default, 12, 1, 0);
        c.DrawText("ScratchSpace", (r.Left + r.Right) / 2, r.Top + 16, SKTextAlign.Center, font, caption);
    }

    private static void DrawError(SKCanvas c, string msg)
    {
        using var p = new SKPaint { Color = SKColors.Red };
        using var f = new SKFont(SKTypeface.Default, 10, 1, 0);
        c.DrawText("Could not draw this page: " + msg, 10, 20, SKTextAlign.Left, f, p);
    }

    private void DrawOverlay(SKCanvas c, Page page)
    {
        // One dip in page points; every overlay line width and dash is sized from this so marks
        // keep their screen size while zooming.
        var hairline = Px(1);

        // Ruler guides: the page margin and the page's own guides.
        if (_m.ShowGuides)
        {
            var pw = Pt(page.Width);
            var ph = Pt(page.Height);
            var margin = Guides.Margin(_m.Doc.Doc, page);
            if (margin > 0)
            {
                using var m = new SKPaint
                    { Color = new SKColor(0x4A, 0x90, 0xD9), Style = SKPaintStyle.Stroke, StrokeWidth = hairline, IsAntialias = false, PathEffect = SKPathEffect.CreateDash([Px(2), Px(2)], 0) };
                c.DrawRect(SKRect.Create(margin, margin, pw - 2 * margin, ph - 2 * margin), m);
            }
            using var g = new SKPaint { Color = new SKColor(0x2E, 0xA0, 0x4E), StrokeWidth = hairline, IsAntialias = false };
            // A guide being dragged is drawn at its live position, not where it was picked up.
            var skippedOrigin = false;
            // The live guide is added at the end, so it is drawn even when it is a new guide taken
            // from a ruler with no origin.
            var live = _liveGuide is { } lg ? new[] { lg } : Array.Empty<(bool, float)>();
            foreach (var (vertical, pos) in Guides.Of(_m.Doc.Doc, page)
                                               .Where(gd => skippedOrigin || !(skippedOrigin =
                                                   _guideOrigin is { } o && gd == o))
                                               .Concat(live))
            {
                if (vertical) c.DrawLine(pos, 0, pos, ph, g);
                else c.DrawLine(0, pos, pw, pos, g);
            }
        }

        // The catalogue area: its first cell filled, every cell outlined, and a label above.
        var catalogue = Editor.Catalogue.Of(_m.Doc.Doc);
        if (catalogue is not null && catalogue.PageId == page.Id)
        {
            using var capture = new SKPaint
                { Color = new SKColor(0xE0, 0x8A, 0x1E), Style = SKPaintStyle.Stroke, StrokeWidth = Px(1.2f), IsAntialias = true, PathEffect = SKPathEffect.CreateDash([Px(5), Px(3)], 0) };
            using var fill = new SKPaint { Color = new SKColor(0xE0, 0x8A, 0x1E, 28), Style = SKPaintStyle.Fill };
            c.DrawRect(ToSkRect(catalogue.Cell(0)), fill);
            // Cells are indexed 0 to PerPage minus 1; with PerPage zero only the filled cell 0 and
            // its label remain.
            for (var i = 0; i < catalogue.PerPage; i++) c.DrawRect(ToSkRect(catalogue.Cell(i)), capture);
            using var label = new SKFont(SKTypeface.Default, Px(10), 1, 0);
            using var tag = new SKPaint { Color = new SKColor(0xB0, 0x60, 0x0A), IsAntialias = true };
            var first = ToSkRect(catalogue.Cell(0));
            c.DrawText($"Design this cell · {catalogue.PerPage} per page", first.Left + Px(4), first.Top - Px(4),
                SKTextAlign.Left, label, tag);
        }

        // Element bounds for text frames, images, tables and groups, and the red "text overflows" mark.
        if (_m.ShowBoundaries)
        {
            using var b = new SKPaint { Color = new SKColor(0x9A, 0xA4, 0xB1), Style = SKPaintStyle.Stroke, StrokeWidth = hairline, IsAntialias = true, PathEffect = SKPathEffect.CreateDash([Px(3), Px(3)], 0) };
            foreach (var e in Everything(page))
                if (e is TextFrameElement or ImageElement or TableElement or GroupElement)
                    DrawBox(c, e.Bounds, e.Rotation, b);
        }
        using var over = new SKPaint { Color = new SKColor(0xD9, 0x30, 0x25), Style = SKPaintStyle.Fill, IsAntialias = true };
        using var overText = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var ovf = new SKFont(SKTypeface.Default, Px(9), 1, 0);
        // Only the last frame of a chain whose story doesn't fit carries the mark.
        foreach (var t in Normalizer.Flatten(Everything(page)).OfType<TextFrameElement>())
        {
            var chain = _m.Doc.Text.ChainOf(t);
            // chain[^1] expects the chain to have at least one frame; every other frame in the
            // chain is skipped so the mark appears once per story.
            if (!ReferenceEquals(chain[^1], t) || !_m.Doc.Text.Overflows(t)) continue;
            var rOver = t.Bounds;
            // The mark is 16 by 12 dips, right-aligned to the frame and 2 dips below it; the
            // frame's rotation is not applied.
            var markR = SKRect.Create(Pt(rOver.Right) - Px(16), Pt(rOver.Bottom) + Px(2), Px(16), Px(12));
            c.DrawRect(markR, over);
            c.DrawText("A…", markR.Left + Px(2), markR.Bottom - Px(3), SKTextAlign.Left, ovf, overText);
        }

        DrawSpelling(c, page);

        // Selection, caret and the edited story's frames, for whichever story is being typed into.
        var edit = _m.Editing;

        if (edit is { IsAlive: true })
        {
            // The elements on this page, collected once.
            var inPage = Normalizer.Flatten(Everything(page)).ToHashSet();
            using var sel = new SKPaint { Color = new SKColor(0x1A, 0x73, 0xE8, 70), Style = SKPaintStyle.Fill };
            if (edit.HasSelection)
                foreach (var (f, x, top, w, h) in edit.Target.SelectionBoxes(_m.Doc, edit.Selection.a, edit.Selection.b))
                    if (inPage.Contains(f)) WithRotation(c, f, () => c.DrawRect(SKRect.Create(x, top, w, h), sel));

            // The caret is at least 0.75 pt wide, so it stays visible when zoomed far out while
            // the hairline becomes thinner.
            if (_caretOn && edit.Target.Caret(_m.Doc, edit.Caret) is { } caret && inPage.Contains(caret.Frame))
                using (var cp = new SKPaint { Color = SKColors.Black, StrokeWidth = Math.Max(hairline, 0.75f), IsAntialias = false })
                    WithRotation(c, caret.Frame, () => c.DrawLine(caret.X, caret.Top, caret.X, caret.Top + caret.Height, cp));

            using var target = new SKPaint { Color = Accent, Style = SKPaintStyle.Stroke, StrokeWidth = hairline, IsAntialias = true, PathEffect = SKPathEffect.CreateDash([Px(4), Px(2)], 0) };
            if (edit.Target is FrameTarget)
            {
                foreach (var chained in _m.Doc.Text.ChainOf(edit.Head).Where(inPage.Contains))
                    DrawBox(c, chained.Bounds, chained.Rotation, target);
            }
            else if (edit.Target is CellTarget cell && _m.Doc.Find(cell.TableId) is TableElement t &&
                     SkiaPageRenderer.CellLayout(t, cell.Row, cell.Col) is { } cr)
            {
                // CellLayout's first item is the cell's rectangle in unrotated page points, so it
                // is drawn inside the table's rotation.
                WithRotation(c, t, () => c.DrawRect(cr.Item1, target));
            }
        }
        // Both table id and range must be set, and the table must be on this page, so a block on
        // another page draws nothing here.
        if (_m.Cells is var sel2 && sel2 is ({ } tableId, { } range) &&
                 _m.Doc.Find(tableId) is TableElement tb && Normalizer.Flatten(Everything(page)).Contains(tb))
        {
            // A block of selected cells, filled cell by cell; covered cells are skipped.
            using var cell = new SKPaint { Color = new SKColor(0x1A, 0x73, 0xE8, 60), Style = SKPaintStyle.Fill };
            // Both loops stop at the table's real row and cell counts, so a range left from before
            // rows or cells were removed never indexes past them.
            for (var r = range.Row0; r <= range.Row1 && r < tb.Rows.Count; r++)
                for (var cIdx = range.Col0; cIdx <= range.Col1 && cIdx < tb.Rows[r].Cells.Count; cIdx++)
                {
                    if (tb.Rows[r].Cells[cIdx].Covered) continue;
                    if (SkiaPageRenderer.CellLayout(tb, r, cIdx) is { } lr)
                        WithRotation(c, tb, () => c.DrawRect(lr.Item1, cell));
                }
        }

        // Selection outlines, and handles while no text is being typed into.
        var selected = _m.SelectedElements.Where(e => Normalizer.Flatten(Everything(page)).Contains(e)).ToList();
        // During a marquee drag the outlines are hidden so the band is the only selection
        // feedback.
        if (selected.Count > 0 && _drag != Drag.Marquee)
        {
            var (box, rot) = HandleFrame(selected);
            using var sp = new SKPaint { Color = Accent, Style = SKPaintStyle.Stroke, StrokeWidth = hairline * 1.5f, IsAntialias = true };
            foreach (var s in selected) DrawBox(c, s.Bounds, s.Rotation, sp);

            // Handles are left out while text is being edited, so a click near a frame edge
            // reaches the text and not a resize.
            if (edit is null)
            {
                foreach (var (hx, hy) in Handles(box, rot)) DrawHandle(c, hx, hy, _m.CropMode);

                // Rotation handle on a stem above the selection.
                var (rx, ry) = RotateHandle(box, rot);
                // The stem runs from the rotated top-edge midpoint to the handle, both rotated
                // about the frame centre.
                var (stemX, stemY) = Editor.Geometry.Rotate(Pt(box.X) + Pt(box.Width) / 2, Pt(box.Y), Pt(box.X) + Pt(box.Width) / 2, Pt(box.Y) + Pt(box.Height) / 2, rot);
                c.DrawLine((float)stemX, (float)stemY, rx, ry, sp);
                using var rp = new SKPaint { Color = new SKColor(0x1E, 0x8E, 0x3E), Style = SKPaintStyle.Fill, IsAntialias = true };
                c.DrawCircle(rx, ry, Px(5), rp);
            }
        }

        // Rubber band / creation outline, in the one accent.
        if (_drag == Drag.Marquee && _marqueeEnd is { } end)
        {
            var r = SKRect.Create(Math.Min(_downPt.X, end.X), Math.Min(_downPt.Y, end.Y),
                                  Math.Abs(end.X - _downPt.X), Math.Abs(end.Y - _downPt.Y));
            using var fill = new SKPaint { Color = new SKColor(0x1A, 0x73, 0xE8, 30), Style = SKPaintStyle.Fill };
            using var line = new SKPaint { Color = Accent, Style = SKPaintStyle.Stroke, StrokeWidth = hairline };
            c.DrawRect(r, fill);
            c.DrawRect(r, line);
        }

        if (_drag == Drag.Create && _marqueeEnd is { } nw)
        {
            using var paint = new SKPaint { Color = Accent, Style = SKPaintStyle.Stroke, StrokeWidth = hairline * 1.5f, IsAntialias = true };
            var box = Constrain(_downPt, nw);
            // A shape dragged as a line is stored as the preset's two endpoints, so the outline is the data.
            if (_m.Tool == Tool.Shape && _m.ShapeTool.IsLine)
            {
                c.DrawLine(_downPt.X, _downPt.Y, box.X, box.Y, paint);
            }
            else
            {
                var r = SKRect.Create(Math.Min(_downPt.X, box.X), Math.Min(_downPt.Y, box.Y),
                                      Math.Abs(box.X - _downPt.X), Math.Abs(box.Y - _downPt.Y));
                var drawn = false;
                if (_m.Tool == Tool.Shape && r.Width > 1 && r.Height > 1)
                {
                    // The adjust-value callback gives back each default unchanged, so the outline
                    // is the preset at its standard adjustments.
                    var cmds = Readers.Pub.Format.PresetShapes.Build(_m.ShapeTool.Spt, new RectEmu(Emu(r.Left), Emu(r.Top), Emu(r.Width), Emu(r.Height)), (a, d) => d, out _);
                    if (cmds is not null)
                    {
                        using var gp = new SKPathBuilder();
                        foreach (var pc in cmds)
                            switch (pc.Op)
                            {
                                case PathOp.MoveTo: gp.MoveTo(Pt(pc.X), Pt(pc.Y)); break;
                                case PathOp.LineTo: gp.LineTo(Pt(pc.X), Pt(pc.Y)); break;
                                case PathOp.CubicTo: gp.CubicTo(Pt(pc.X1), Pt(pc.Y1), Pt(pc.X2), Pt(pc.Y2), Pt(pc.X), Pt(pc.Y)); break;
                                case PathOp.Close: gp.Close(); break;
                            }
                        using var path = gp.Detach();
                        c.DrawPath(path, paint);
                        drawn = true;
                    }
                }
                // Presets that produce no path, and boxes of 1 pt or less, show a plain rectangle.
                if (!drawn) c.DrawRect(r, paint);
            }
        }

        // Snap guides found while moving, in pink.
        if (_guides.Count > 0)
        {
            using var g = new SKPaint { Color = new SKColor(0xE0, 0x2D, 0x8A), StrokeWidth = hairline, IsAntialias = true };
            var pw = Pt(page.Width); var ph = Pt(page.Height);
            foreach (var gd in _guides)
            {
                // Snap lines reach across the margin as well, so alignment with an object on the
                // scratch or past the page edge stays visible.
                if (gd.Vertical) c.DrawLine(gd.Pos, -MarginPt, gd.Pos, ph + MarginPt, g);
                else c.DrawLine(-MarginPt, gd.Pos, pw + MarginPt, gd.Pos, g);
            }
        }
    }

    /// <summary>Records what's inside <paramref name="e"/>'s rotation into the current picture.</summary>
    private static void WithRotation(SKCanvas c, Element e, Action draw)
    {
        var b = e.Bounds;
        c.Save();
        // Rotations within a hundredth of a degree are treated as none, the same threshold used
        // for hit-testing and snapping.
        if (Math.Abs(e.Rotation) > 0.01)
            c.RotateDegrees((float)e.Rotation, Pt(b.X) + Pt(b.Width) / 2, Pt(b.Y) + Pt(b.Height) / 2);
        draw();
        c.Restore();
    }

    private static void DrawBox(SKCanvas c, RectEmu b, double rotation, SKPaint p)
    {
        c.Save();
        if (Math.Abs(rotation) > 0.01)
            c.RotateDegrees((float)rotation, Pt(b.X) + Pt(b.Width) / 2, Pt(b.Y) + Pt(b.Height) / 2);
        c.DrawRect(SKRect.Create(Pt(b.X), Pt(b.Y), Pt(b.Width), Pt(b.Height)), p);
        c.Restore();
    }

    private void DrawHandle(SKCanvas c, float x, float y, bool crop = false)
    {
        var s = Px(4);
        if (crop)
        {
            using var p = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill };
            c.DrawRect(SKRect.Create(x - s, y - s, 2 * s, 2 * s), p);
            return;
        }
        using var fill = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill };
        using var line = new SKPaint { Color = Accent, Style = SKPaintStyle.Stroke, StrokeWidth = Px(1.2f), IsAntialias = true };
        c.DrawRect(SKRect.Create(x - s, y - s, 2 * s, 2 * s), fill);
        c.DrawRect(SKRect.Create(x - s, y - s, 2 * s, 2 * s), line);
    }

    /// <summary>Handle frame for a selection: a single object's own box and rotation, or the group's extents.</summary>
    private static (RectEmu Box, double Rotation) HandleFrame(List<Element> selected) =>
        selected.Count == 1
            ? (selected[0].Bounds, selected[0].Rotation)
            : (Editor.Geometry.Union(selected.Select(e => e.Bounds)), 0);

    /// <summary>Corner and edge handles (clockwise from top-left), rotated with a possibly rotated frame.</summary>
    private static IEnumerable<(float X, float Y)> Handles(RectEmu b, double rot)
    {
        var l = Pt(b.X); var t = Pt(b.Y); var r = Pt(b.X + b.Width); var bo = Pt(b.Y + b.Height);
        var cx = (l + r) / 2; var cy = (t + bo) / 2;
        (float X, float Y)[] pts = [(l, t), (cx, t), (r, t), (r, cy), (r, bo), (cx, bo), (l, bo), (l, cy)];
        foreach (var (px, py) in pts)
        {
            var (rx, ry) = Editor.Geometry.Rotate(px, py, cx, cy, rot);
            yield return ((float)rx, (float)ry);
        }
    }

    /// <summary>The rotation handle sits 22px above the top edge midpoint, rotated with the frame.</summary>
    private (float X, float Y) RotateHandle(RectEmu b, double rot)
    {
        var l = Pt(b.X); var t = Pt(b.Y); var r = Pt(b.X + b.Width); var bo = Pt(b.Y + b.Height);
        var cx = (l + r) / 2; var cy = (t + bo) / 2;
        // The 22 dip offset is converted to points before rotating, so the handle stays the same
        // screen distance above the frame at any zoom.
        var (x, y) = Editor.Geometry.Rotate(cx, t - Px(22), cx, cy, rot);
        return ((float)x, (float)y);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        // Raised before any hit-test or selection change, so whoever listens sees the state before
        // this click.
        PagePressed?.Invoke();
        var pp = e.GetCurrentPoint(this).Properties;
        var dip = e.GetPosition(this);
        var pt = ToPt(dip);
        _downDip = dip;
        _downPt = pt;
        _lastPt = pt;
        _marqueeEnd = null;

        // Right-click opens the context menu.
        var extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // A right click happens before block-cell clearing and pointer capture, so the context
        // menu can still act on selected cells.
        if (pp.IsRightButtonPressed) { RightClick(pt); return; }
        if (!pp.IsLeftButtonPressed) return;
        // Any fresh press abandons a block selection; only the band drag sets one again.
        _m.Cells = null;
        // Capture keeps moves and the release coming here when the pointer leaves the canvas
        // mid-drag.
        e.Pointer.Capture(this);
        var page = _m.Page;

        if (_m.Tool != Tool.Select)
        {
            _drag = Drag.Create;
            // A creation tool ends text editing so the new object is not made while a story holds
            // the caret.
            _m.EndTextEditing();
            return;
        }

        // A table's column or row line.
        if (TableLineAt(page, pt) is { } tableLine)
        {
            _tableLine = tableLine;
            _drag = Drag.TableLine;
            return;
        }

        // While a story is being edited, a click inside it places the caret; two clicks select a word, three
        // a paragraph.
        var editing = _m.Editing;
        if (editing is { IsAlive: true })
        {
            Element inside = TextFrameAt(page, pt, inner: true);
            // A click in the cell being edited stays in that cell rather than going to a frame beneath it.
            if (editing.Target is CellTarget inC && _m.Doc.Find(inC.TableId) is TableElement insT
                && Editor.Geometry.Hit(insT, Emu(pt.X), Emu(pt.Y)))
                if (CellTarget.CellAt(insT, pt.X, pt.Y) is { } at && at.Item1 == inC.Row && at.Item2 == inC.Col)
                    inside = insT;
            if (inside is not null && editing.Target.Owns(_m.Doc, inside))
            {
                if (editing.Target.HitTest(_m.Doc, inside, pt.X, pt.Y) is { } gp2)
                {
                    if (e.ClickCount == 2) editing.SelectWord(gp2);
                    else if (e.ClickCount >= 3) editing.SelectParagraph(gp2);
                    else editing.SetCaret(gp2, extend);
                }
                // A double or triple click selects a word or paragraph, and no drag follows, so
                // the selection is not reduced to a caret when the mouse moves.
                _drag = e.ClickCount == 1 ? Drag.Text : Drag.None;
                _m.Notify();
                return;
            }
        }

        // A press on the rotation handle or a resize handle of the live selection starts a transform.
        var live = _m.SelectedElements.Where(x => Normalizer.Flatten(Everything(page)).Contains(x)).ToList();
        if (live.Count > 0 && _m.Editing is null)
        {
            var (box, rot) = HandleFrame(live);
            var (rx, ry) = RotateHandle(box, rot);
            // The rotation handle is tested before the resize handles, so where the two overlap on
            // a small frame rotation is chosen.
            if (Near(pt, rx, ry, 7)) { StartTransform(Drag.Rotate, live, box, rot); return; }
            int i = 0;
            foreach (var (hx, hy) in Handles(box, rot))
            {
                if (Near(pt, hx, hy, 6)) { _handle = i; StartTransform(Drag.Resize, live, box, rot); return; }
                i++;
            }
        }

        // Hit testing allows 3 dips of slack, so hairline shapes and lines can be picked.
        var  hit = _m.Doc.HitTest(page, Emu(pt.X), Emu(pt.Y), Emu(Px(3)));
        if (hit is null)
        {
            if (_m.ShowGuides)
            {
                var gs = Guides.Of(_m.Doc.Doc, page);
                // Guides are tested only when nothing is hit, so an object on top of a guide is
                // picked first.
                var gi = gs.FindIndex(g => Math.Abs((g.Item1 ? pt.X : pt.Y) - g.Item2) <= Px(3));
                if (gi >= 0) { _liveGuide = gs[gi]; _guideOrigin = gs[gi]; _drag = Drag.Guide; InvalidateVisual(); return; }
            }
            // Shift keeps the current selection, so the band adds to it on release.
            if (!extend) _m.ClearSelection();
            _drag = Drag.Marquee;
            return;
        }

        _pressedId = hit.Id;
        // Whether the object was selected before this press decides, on release, if a plain click
        // narrows a multiple selection to it.
        _pressedWasSelected = _m.Selection.Contains(hit.Id);

        // Inside a text frame: a plain click starts editing its text. Holding a modifier selects the frame as an
        // object instead.
        if (!extend && !toggle && hit is TextFrameElement tf && !tf.StretchText && IsInner(tf, pt))
        {
            var te = _m.BeginTextEditing(tf);
            if (_m.Doc.Text.HitTest(tf, pt.X, pt.Y) is { } cp)
            {
                if (e.ClickCount == 2) te.SelectWord(cp);
                else te.SetCaret(cp, false);
            }
            _drag = Drag.Text;
            _m.Notify();
            return;
        }

        // Inside a table's box: the cell under the pointer takes the text cursor. Holding a modifier selects the
        // table as an object instead, as with a frame.
        if (!extend && !toggle && hit is TableElement tbl && IsInnerBox(tbl, pt) &&
            CellTarget.CellAt(tbl, pt.X, pt.Y) is { } cellAt)
        {
            var te = _m.BeginCellEditing(tbl, cellAt.Item1, cellAt.Item2);
            if (te.Target.HitTest(_m.Doc, tbl, pt.X, pt.Y) is { } pos)
            {
                if (e.ClickCount == 2) te.SelectWord(pos);
                else te.SetCaret(pos, false);
            }
            _drag = Drag.Text;
            _m.Notify();
            return;
        }

        // A double click on a shape, picture or stretched text frame opens it for editing on release.
        bool editOnUp = e.ClickCount == 2 && !extend && !toggle
            && (hit is ShapeElement or ImageElement or TextFrameElement { StretchText: true });
        _editOnRelease = editOnUp ? hit.Id : null;
        // Ends text editing before the selection changes, so a story being typed into does not
        // stay open under a new object selection.
        _m.EndTextEditing();
        if (extend || toggle) _m.Toggle(hit.Id);
        else if (!_pressedWasSelected) _m.Select([hit.Id]);
        _drag = Drag.Pending;
        // Starting bounds are saved now; each move is measured from them so that rounding does not
        // add up over many small moves.
        _origAll = _m.SelectedElements.Select(x => (x.Id, x.Bounds)).ToList();
    }

    /// <summary>Captures the starting geometry for a handle drag: the crop of a single picture, and the bounds.</summary>
    private void StartTransform(Drag kind, List<Element> selected, RectEmu box, double rot)
    {
        // The crop is saved only for a single picture, since crop mode applies to nothing else.
        _origCrop = selected.Count == 1 && selected[0] is ImageElement im ? im.Crop : null;
        _drag = kind; _origBounds = box; _origRotation = rot;
        _origAll = selected.Select(x => (x.Id, x.Bounds)).ToList();
    }

    /// <summary>
    /// The column or row line of an unrotated table nearest the cursor (3 dip tolerance) — dragging it with the
    /// selection tool sets that column's width or row's height.
    /// Returned as (table, vertical, index, the column's width or row's height at the start, in Emu).
    /// </summary>
    private (string TableId, bool Vertical, int Index, long StartEmu)? TableLineAt(Page page, (float X, float Y) pt)
    {
        var tol = Px(3);
        var tables = Everything(page).ToList();
        // Walks from the top of the stack down, so the table drawn last wins; the first table
        // whose box contains the point decides, and its null return stops the search.
        for (int ti = tables.Count - 1; ti >= 0; ti--)
        {
            if (tables[ti] is not TableElement t || t.Hidden || Math.Abs(t.Rotation) > 0.01 || t.Rows.Count == 0)
                continue;
            var ox = Pt(t.Bounds.X); var oy = Pt(t.Bounds.Y);
            var w = Pt(t.Bounds.X + t.Bounds.Width); var h = Pt(t.Bounds.Y + t.Bounds.Height);
            if (pt.X < ox - tol || pt.X > w + tol || pt.Y < oy - tol || pt.Y > h + tol) continue;
            // The table's outer right and bottom edges are offered only while one of its cells is being edited.
            bool inCell = _m.Editing?.Target is CellTarget ce && ce.TableId == t.Id;
            // Without stored widths the column count is the widest row and every column gets an
            // equal share of the table width.
            int cc = t.ColumnWidths.Count > 0 ? t.ColumnWidths.Count : t.Rows.Max(r => r.Cells.Count);
            float x = ox;
            for (int i = 0; i < cc; i++)
            {
                long width = i < t.ColumnWidths.Count ? t.ColumnWidths[i] : t.Bounds.Width / cc;
                x += Pt(width);
                bool edge = i == cc - 1;
                // Lines are taken only strictly between the top and bottom edges, so a point just
                // outside a corner offers no column line.
                if (Math.Abs(pt.X - x) <= tol && pt.Y > oy && pt.Y < h && (!edge || inCell) && !CrossesMergedCell(t, pt, true, i))
                    return (t.Id, true, i, width);
            }
            float y = oy;
            for (int i = 0; i < t.Rows.Count; i++)
            {
                // Rows of zero or negative height get an equal share of the table height.
                long height = t.Rows[i].Height > 0 ? t.Rows[i].Height : t.Bounds.Height / t.Rows.Count;
                y += Pt(height);
                bool edge = i == t.Rows.Count - 1;
                if (Math.Abs(pt.Y - y) <= tol && pt.X > ox && pt.X < w && (!edge || inCell) && !CrossesMergedCell(t, pt, false, i))
                    return (t.Id, false, i, height);
            }
            return null;
        }
        return null;
    }

    // A line that runs through a merged cell under the cursor is not offered.
    private static bool CrossesMergedCell(TableElement t, (float X, float Y) pt, bool column, int index)
    {
        if (CellTarget.CellAt(t, pt.X, pt.Y) is not { } at) return false;
        var (r, c) = (at.Item1, at.Item2);
        var cell = t.Rows[r].Cells[c];
        // The line is inside the merged cell when the index lies from the cell's first column or
        // row to one before its last; spans of zero count as one.
        return column ? c <= index && c + Math.Max(1, cell.ColumnSpan) - 1 > index
                      : r <= index && r + Math.Max(1, cell.RowSpan) - 1 > index;
    }

    private bool Near(( float X, float Y) p, float x, float y, float dip) =>
        Math.Abs(p.X - x) <= Px(dip) && Math.Abs(p.Y - y) <= Px(dip);

    /// <summary>Inside a table's own box but not on its boundary, so a text cursor belongs there.</summary>
    private bool IsInnerBox(Element t, (float X, float Y) pt) => InnerBox(t.Bounds, t.Rotation, pt);

    /// <summary>Inside a frame's boundary, so typing belongs there, not to the frame being selected.</summary>
    private bool IsInner(TextFrameElement t, (float X, float Y) pt) => InnerBox(t.Bounds, t.Rotation, pt);

    private bool InnerBox(RectEmu b, double rotation, (float X, float Y) pt)
    {
        // The point is turned back by the frame's rotation about its centre, so the inner test can
        // be a plain rectangle check.
        var (lx, ly) = Editor.Geometry.Unrotate(pt.X, pt.Y, Pt(b.X) + Pt(b.Width) / 2, Pt(b.Y) + Pt(b.Height) / 2, rotation);
        // The 5 dip border belongs to the frame as an object, so its edge can be dragged while its
        // inside takes a caret.
        var inset = Px(5);
        return lx > Pt(b.X) + inset && lx < Pt(b.X + b.Width) - inset && ly > Pt(b.Y) + inset && ly < Pt(b.Y + b.Height) - inset;
    }

    private TextFrameElement TextFrameAt(Page page, (float X, float Y) pt, bool inner)
    {
        // Walks from the top of the stack down, so the topmost frame under the point is returned.
        foreach (var e in Enumerable.Reverse(Normalizer.Flatten(Everything(page))))
            if (e is TextFrameElement tf && Editor.Geometry.Hit(tf, Emu(pt.X), Emu(pt.Y)))
                if (!inner || IsInner(tf, pt)) return tf;
        return null;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var dip = e.GetPosition(this);
        var pt = ToPt(dip);
        UpdateCursor(pt);
        if (_drag == Drag.None) return;
        var snap = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        switch (_drag)
        {
            // Past a 3 dip Manhattan distance, a pending press becomes a move; below that it stays
            // a click.
            case Drag.Pending when Math.Abs(dip.X - _downDip.X) + Math.Abs(dip.Y - _downDip.Y) > 3:
            case Drag.Move:
                {
                    _drag = Drag.Move;
                    if (_origAll.Count == 0) break;
                    var dx = pt.X - _downPt.X; var dy = pt.Y - _downPt.Y;
                    if (snap)
                    {
                        // With Shift held, the move is locked to whichever axis has moved further.
                        if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0;
                    }
                    var box = Editor.Geometry.Union(_origAll.Select(o => o.Bounds));
                    (dx, dy) = Snap(box, dx, dy, Editor.Operations.Units(_m.Doc, _origAll.Select(o => o.Id))
                        .Select(x => x.Id).ToHashSet());
                    // The move is relative to the first element's current bounds, so each step places it at its
                    // original position plus the drag.
                    if (_m.Doc.Find(_origAll[0].Id)?.Bounds is not { } ob) break;
                    // Each step computes the step still needed to take the first element from
                    // where it is now to its start plus the drag, so repeated moves set a place
                    // rather than adding up.
                    var dxe = Emu(Pt(_origAll[0].Bounds.X) + dx) - ob.X;
                    var dye = Emu(Pt(_origAll[0].Bounds.Y) + dy) - ob.Y;
                    Editor.Operations.Move(_m.Doc, _m.Selection, dxe, dye, "drag");
                    break;
                }
            case Drag.Resize:
                ResizeTo(pt, snap);
                break;

            case Drag.Rotate:
                {
                    var (fw, fh) = (Pt(_origBounds.Width), Pt(_origBounds.Height));
                    // Rotates by however far the cursor has swung about the centre since the drag began.
                    var cx = Pt(_origBounds.X) + fw / 2; var cy = Pt(_origBounds.Y) + fh / 2;
                    var a0 = Math.Atan2(_downPt.Y - cy, _downPt.X - cx);
                    var a1 = Math.Atan2(pt.Y - cy, pt.X - cx);
                    // The angle is the start rotation plus how far the cursor has swung since the
                    // press; Atan2 handles the crossing at 180° because the difference is used
                    // unchanged.
                    var deg = _origRotation + (a1 - a0) * 180 / Math.PI;
                    // With Shift held, rotation goes in steps of 15°.
                    if (snap) deg = Math.Round(deg / 15) * 15;
                    Editor.Operations.SetRotation(_m.Doc, _m.Selection, deg, "drag");
                    break;
                }
            case Drag.Marquee:
            case Drag.Create:
                _marqueeEnd = pt;
                _constrain = snap;
                InvalidateVisual();
                break;

            case Drag.Guide:
                MoveGuide(e.GetPosition(this));
                break;

            case Drag.TableLine:
                {
                    // The new size is the size at the press plus the full drag, so it does not
                    // build up from step to step.
                    long delta = Emu(_tableLine!.Vertical ? pt.X - _downPt.X : pt.Y - _downPt.Y);
                    if (_tableLine.Vertical)
                        Editor.TableOperations.MoveColumnLine(_m.Doc, _tableLine.TableId, _tableLine.Index,
                            _tableLine.StartEmu + delta, "drag");
                    else
                        Editor.TableOperations.MoveRowLine(_m.Doc, _tableLine.TableId, _tableLine.Index,
                            _tableLine.StartEmu + delta, "drag");
                    break;
                }
            case Drag.Text:
                if (_m.Editing is { } ed)
                {
                    // A drag from the edited cell into another cell selects the block of cells between them.
                    if (ed.Target is CellTarget from && _m.Doc.Find(from.TableId) is TableElement src)
                    {
                        (string, CellRange)? block = null;
                        if (CellTarget.CellAt(src, pt.X, pt.Y) is { } to
                            && TableOperations.AnchorOf(src, to.Item1, to.Item2) != (from.Row, from.Col))
                            block = (src.Id, TableOperations.Expand(src, CellRange.Of(from.Row, from.Col, to.Item1, to.Item2)));
                        if (block is not null || _m.Cells is not null)
                        {
                            // The model is told only when the block changes, so a drag that stays
                            // in one cell does not redraw the whole UI on every move.
                            var changed = _m.Cells != block;
                            _m.Cells = block;
                            if (block is not null)
                            {
                                if (changed) _m.Notify();
                                // While a cell block is selected, text selection inside the cell
                                // is not extended.
                                break;
                            }
                        }
                    }

                    // Dragging over another frame of the story extends the selection into it.
                    var target = TextFrameAt(_m.Page, pt, false) ?? ed.CaretFrame;
                    // A cell's caret frame is the table itself, which the page hit test never returns.
                    if (ed.Target is CellTarget) target = ed.CaretFrame;
                    if (ed.Target.Owns(_m.Doc, target)
                        && ed.Target.HitTest(_m.Doc, target, pt.X, pt.Y) is { } gp)
                    {
                        ed.SetCaret(gp, true);
                        _m.Notify();
                    }
                }
                break;
        }
        _lastPt = pt;
    }

    /// <summary>Moves the dragged edges to the pointer; with the aspect kept, a corner drag stays proportional.</summary>
    private void ResizeTo((float, float) pt, bool keepAspect)
    {
        var b = _origBounds;
        // Edges are taken in the unrotated frame; the pointer is turned back into that frame so a
        // rotated handle still moves the edge under it.
        float l = Pt(b.X), t = Pt(b.Y), r = Pt(b.X + b.Width), bo = Pt(b.Y + b.Height);
        var cx = (l + r) / 2; var cy = (t + bo) / 2;
        var (ux, uy) = Editor.Geometry.Unrotate(pt.Item1, pt.Item2, cx, cy, _origRotation);
        float nl = l, nt = t, nr = r, nb = bo;
        switch (_handle)
        {
            case 0: nl = (float)ux; nt = (float)uy; break;
            case 1: nt = (float)uy; break;
            case 2: nr = (float)ux; nt = (float)uy; break;
            case 3: nr = (float)ux; break;
            case 4: nr = (float)ux; nb = (float)uy; break;
            case 5: nb = (float)uy; break;
            case 6: nl = (float)ux; nb = (float)uy; break;
            case 7: nl = (float)ux; break;
        }
        var isImage = _origAll.Count == 1 && _m.Doc.Find(_origAll[0].Id) is ImageElement;
        // A single picture keeps its aspect by default and Shift frees it; anything else keeps its aspect only
        // with Shift.
        if (keepAspect ^ isImage && _handle % 2 == 0 && b.Width > 0 && b.Height > 0)
        {
            var aspect = Pt(b.Width) / Pt(b.Height);
            var w = Math.Abs(nr - nl);
            var h = Math.Abs(nb - nt);
            // The larger of the two proposed sizes wins: from a 2:1 box dragged to 100 by 30, the
            // height grows to 50.
            if (w / aspect > h) h = w / aspect; else w = h * aspect;
            // The edge opposite the dragged corner stays put: the left and top corners move the
            // left or top edge.
            if (_handle is 0 or 6) nl = nr - w; else nr = nl + w;
            if (_handle is 0 or 2) nt = nb - h; else nb = nt + h;
        }
        const float minPt = 2; // never invert or collapse
        // Below 2 pt, the dragged edge is pushed back so the opposite edge stays and the box never
        // turns inside out.
        if (nr - nl < minPt) { if (_handle is 0 or 6 or 7) nl = nr - minPt; else nr = nl + minPt; }
        if (nb - nt < minPt) { if (_handle is 0 or 1 or 2) nt = nb - minPt; else nb = nt + minPt; }

        // The new centre is rotated back into page space about the old centre, so a rotated object
        // grows in the direction dragged.
        var (nx, ny) = Editor.Geometry.Rotate((nl + nr) / 2, (nt + nb) / 2, cx, cy, _origRotation);
        var nw = nr - nl; var nh = nb - nt;
        var box = new RectEmu(Emu((float)nx - nw / 2), Emu((float)ny - nh / 2), Emu(nw), Emu(nh));

        // Crop mode on a picture: resizing moves the crop window instead of scaling the content.
        if (_origAll.Count == 1 && _m.CropMode && _m.Doc.Find(_origAll[0].Id) is ImageElement img && Math.Abs(_origRotation) < 0.01)
        {
            var cur = _origCrop ?? new Crop(0, 0, 0, 0);
            // The crop fractions give the picture's full uncropped size; the 0.05 floor stops a
            // division blow-up when nearly everything is cropped.
            double ew = b.Width / Math.Max(0.05, 1 - cur.Left - cur.Right);
            double eh = b.Height / Math.Max(0.05, 1 - cur.Top - cur.Bottom);
            double el = b.X - cur.Left * ew, et = b.Y - cur.Top * eh;
            // New crop fractions measure how far the new box is inset from the full image: a box
            // narrowed at the left gives a larger left crop.
            var crop = new Crop((box.X - el) / ew, (box.Y - et) / eh, (el + ew - box.Right) / ew, (et + eh - box.Bottom) / eh);
            Editor.MoreOperations.SetCrop(_m.Doc, img.Id, crop, box, "drag");
            return;
        }
        if (_origAll.Count == 1) Editor.Operations.SetBounds(_m.Doc, _origAll[0].Id, box, "Resize", "drag");
        else
        {
            // Group resize starts from the elements' current union, since ResizeGroup works from
            // the bounds they have now.
            var orig = Editor.Geometry.Union(_origAll.Select(o => _m.Doc.Find(o.Id)?.Bounds ?? o.Bounds));
            Editor.Operations.ResizeGroup(_m.Doc, _origAll.Select(o => o.Id).ToList(), orig, box, "drag");
        }
    }

    private (int Doc, int Spell, string Page, bool Master, string Caret, TextPos At)? _spellKey;
    private List<SpellMark> _spellMarks = [];

    /// <summary>
    /// The marks, memoised. Checking a whole story is not free — every paragraph is walked for words and each one
    /// looked up — and the mark list is also asked for on every right-click, so a single-character edit must not
    /// pay for the whole document. Keyed on the document version, the checker's own version and the page drawn —
    /// and on the caret position, since the mark under the word being typed is suppressed.
    /// </summary>
    private List<SpellMark> SpellMarks(Page page)
    {
        // Squiggles are off during merge preview, since the substituted text on show is not the
        // stored text.
        if (Spell is null || !_m.ShowSpelling || _m.MergeValue is not null) return [];
        var edit = _m.Editing is { IsAlive: true } session ? session : null;
        var key = (_m.Doc.Version, Spell.Version, page.Id, _m.ShowMaster, edit?.Target.Key, edit?.Caret ?? default);
        if (_spellKey == key) return _spellMarks;

        var marks = new List<SpellMark>();
        var live = Normalizer.Flatten(Everything(page)).ToHashSet();
        var targets = new List<Editor.ITextTarget>();
        var seen = new HashSet<string>();
        foreach (var e in live)
        {
            // Each chained story is checked once, through its head frame, however many of its
            // frames are on the page.
            if (e is TextFrameElement f && !f.StretchText && seen.Add(_m.Doc.Text.HeadOf(f).Id))
                targets.Add(new FrameTarget(_m.Doc.Text.HeadOf(f).Id));
            else if (e is TableElement t)
                for (int r = 0; r < t.Rows.Count; r++)
                    for (int c = 0; c < t.Rows[r].Cells.Count; c++)
                        if (t.Rows[r].Cells[c]?.Covered == false
                            && t.Rows[r].Cells[c].Paragraphs.Any(p => p.Runs.Any(x => x.Text.Length > 1)))
                            targets.Add(new CellTarget(t.Id, r, c));
        }
        foreach (var target in targets)
        {
            var story = target.Story(_m.Doc);
            if (story is null) continue;
            var editing = edit is not null && edit.Target.Key == target.Key;
            for (int p = 0; p < story.Count; p++)
                foreach (var w in Spell.Check(story[p]))
                {
                    // The word under the caret in the story being typed into is not marked, so a
                    // word is not flagged while it is being typed.
                    if (editing && edit!.Caret.Para == p && edit.Caret.Offset >= w.Start && edit.Caret.Offset <= w.Start + w.Length) continue;
                    foreach (var (f, x, top, ww, hh) in target.SelectionBoxes(_m.Doc, new TextPos(p, w.Start), new TextPos(p, w.Start + w.Length)))
                        if (live.Contains(f))
                            marks.Add(new SpellMark(f, x, top, ww, hh, target, p, w));
                }
        }

        _spellKey = key;
        return _spellMarks = marks;
    }

    private void DrawSpelling(SKCanvas c, Page page)
    {
        var marks = SpellMarks(page);
        if (marks.Count == 0) return;
        using var red = new SKPaint { Color = new SKColor(0xE0, 0x24, 0x24), Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(Px(1), 0.5f), IsAntialias = true };
        float amp = Px(2), period = Px(1.5f);
        foreach (var m in marks)
        {
            // A squiggle is a zigzag polyline, one path per word, drawn under the word's rotation like every
            // other overlay mark.
            using var gp = new SKPathBuilder();
            float baseY = m.Top + m.Height - Px(1), x0 = m.X;
            gp.MoveTo(x0, baseY);
            int i = 0;
            // Every amp points along, the line moves between the baseline and one period below it,
            // so the zigzag keeps its screen size at any zoom.
            for (float x = x0 + amp; x <= x0 + m.Width + 0.01f; x += amp)
                gp.LineTo(x, baseY + (i++ % 2 == 0 ? period : 0));
            using var path = gp.Detach();
            WithRotation(c, m.Frame, () => c.DrawPath(path, red));
        }
    }

    /// <summary>Starts dragging a new guide from a ruler, at the position under the pointer.</summary>
    public void BeginGuide(bool vertical, Point dip)
    {
        _m.ShowGuides = true;
        var (ex, ey) = ToPt(dip);
        _liveGuide = (vertical, vertical ? ex : ey);
        InvalidateVisual();
    }

    /// <summary>Drags the guide being created, snapping it to whole points.</summary>
    public void MoveGuide(Point dip)
    {
        if (_liveGuide is not { } g) return;
        var (ex, ey) = ToPt(dip);
        // Rounding to whole points keeps guide positions tidy and lets a released guide match an
        // existing one exactly.
        _liveGuide = (g.Vertical, (float)Math.Round(g.Vertical ? ex : ey));
        InvalidateVisual();
    }

    /// <summary>
    /// Ends a ruler-guide drag as one undoable edit: a guide released on the page is placed, replacing the one it
    /// was picked up from; one released off the page is removed.
    /// </summary>
    public void EndGuide(Point dip)
    {
        MoveGuide(dip);
        if (_liveGuide is not { } g) return;
        _liveGuide = null;
        var origin = _guideOrigin;
        _guideOrigin = null;
        var page = _m.Page;
        // A guide from 0 to the page edge inclusive counts as on the page; anything past it
        // removes the guide.
        bool onPage = g.Pos >= 0 && g.Pos <= (g.Vertical ? Pt(page.Width) : Pt(page.Height));
        _m.Doc.Edit(onPage ? "Ruler guide" : "Remove ruler guide", () =>
        {
            // Guides are read again inside the edit from the live page, so the change applies to
            // the document's current copy of the page.
            var p = Editor.Operations.Live(_m.Doc, page);
            var gs = Guides.Of(_m.Doc.Doc, p);
            if (origin is { } o) gs.Remove(o);
            if (onPage) gs.Add(g);
            Guides.Set(_m.Doc.Doc, p, gs);
        });
        InvalidateVisual();
    }

    /// <summary>
    /// Snaps a moving object's left/center/right and top/middle/bottom to page edges, the page centre, the margin,
    /// ruler guides and other objects' edges (6 dip at the current zoom), recording the guide lines it snapped
    /// to — and returns the adjusted drag delta.
    /// </summary>
    private (float Dx, float Dy) Snap(RectEmu box, float dx, float dy, HashSet<string> moving)
    {
        _guides.Clear();
        var p = _m.Page;
        // 6 dips in page points, so snapping feels the same at every zoom.
        var tol = Px(6);

        var xs = new List<float> { 0, Pt(p.Width) / 2, Pt(p.Width) };
        var ys = new List<float> { 0, Pt(p.Height) / 2, Pt(p.Height) };

        // The margin and the page's own ruler guides are snap targets while guides are shown.
        if (_m.ShowGuides)
        {
            var m = Guides.Margin(_m.Doc.Doc, p);
            if (m > 0) { xs.AddRange([m, Pt(p.Width) - m]); ys.AddRange([m, Pt(p.Height) - m]); }
            foreach (var (vert, pos) in Guides.Of(_m.Doc.Doc, p))
                (vert ? xs : ys).Add(pos);
        }

        // Other unrotated objects' edges and centres.
        foreach (var e in Everything(p))
        {
            if (moving.Contains(e.Id) || Math.Abs(e.Rotation) > 0.01) continue;
            var b = e.Bounds;
            xs.AddRange([Pt(b.X), Pt(b.X) + Pt(b.Width) / 2, Pt(b.X + b.Width)]);
            ys.AddRange([Pt(b.Y), Pt(b.Y) + Pt(b.Height) / 2, Pt(b.Y + b.Height)]);
        }

        // The dragged object's three x positions (left, centre, right) at this drag preview, likewise for y.
        float mx = Pt(box.X) + dx, mcx = mx + Pt(box.Width) / 2, mrx = Pt(box.X + box.Width) + dx;
        float my = Pt(box.Y) + dy, mcy = my + Pt(box.Height) / 2, mby = Pt(box.Y + box.Height) + dy;

        // The nearest target for a set of dragged lines: the signed pull to it, and the target itself.
        (float Pull, float Target) Near(List<float> targets, float[] lines)
        {
            // The starting distance is just over the tolerance, so when no target is close the
            // returned pull fails the check below and nothing snaps.
            float bestDist = tol + 1, bestGuide = 0;
            foreach (var target in targets)
                foreach (var l in lines)
                    if (Math.Abs(target - l) is var dist && dist < Math.Abs(bestDist))
                    { bestDist = target - l; bestGuide = target; }
            return (bestDist, bestGuide);
        }

        var (ax, gx) = Near(xs, [mx, mcx, mrx]);
        var (ay, gy) = Near(ys, [my, mcy, mby]);
        float odx = 0, ody = 0;

        if (Math.Abs(ax) <= tol) { odx = ax; _guides.Add((true, gx)); }
        if (Math.Abs(ay) <= tol) { ody = ay; _guides.Add((false, gy)); }
        return (dx + odx, dy + ody);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Pointer.Capture(null);
        var pt = ToPt(e.GetPosition(this));
        var snap = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        switch (_drag)
        {
            case Drag.Pending:
                // A plain click on an already-selected object keeps its siblings selected until the press is known
                // to be a click; then the selection collapses to just it.
                if (_pressedWasSelected && _pressedId is not null && !snap && _m.Selection.Count > 1 && _m.Selection.Contains(_pressedId))
                    _m.Select([_pressedId]);
                // A double click that asked for editing selects the object and opens it.
                if (_editOnRelease is { } eid && _m.Doc.Find(eid) is { } eo)
                {
                    _editOnRelease = null;
                    _drag = Drag.None;
                    _m.Select([eid]);
                    _m.RequestEditObject(eo);
                    return;
                }
                break;
            case Drag.Marquee:
                if (_marqueeEnd is { } mn)
                {
                    var l = Math.Min(_downPt.X, mn.X); var t = Math.Min(_downPt.Y, mn.Y);
                    var r = Math.Max(_downPt.X, mn.X); var bo = Math.Max(_downPt.Y, mn.Y);
                    // Only objects fully inside the band are picked, by their unrotated bounds,
                    // including those on the scratch space.
                    var hits = Everything(_m.Page).Where(x => Pt(x.Bounds.X) >= l && Pt(x.Bounds.X + x.Bounds.Width) <= r &&
                                                              Pt(x.Bounds.Y) >= t && Pt(x.Bounds.Y + x.Bounds.Height) <= bo)
                                           .Select(x => x.Id);
                    _m.Select(hits, snap);
                }
                break;
            case Drag.Create:
                // Shift is read again at release, so holding or letting go of it during the last
                // move still counts.
                _constrain = snap;
                CreateObject(Constrain(_downPt, (pt.X, pt.Y)));
                break;

            case Drag.Guide:
                EndGuide(e.GetPosition(this));
                break;

            case Drag.Text:
                break;

            case Drag.TableLine:
                break;
        }
        _drag = Drag.None;
        _marqueeEnd = null;
        _guides.Clear();
        // Ends undo coalescing, so each drag is its own undo step and not merged with the next
        // one.
        _m.Doc.BreakCoalescing();
        InvalidateVisual();
        // A drag that ended with text selected announces itself; otherwise a click in text does.
        if (_m.Editing is { IsAlive: true } dragged && dragged.HasSelection) TextSelectedByMouse?.Invoke();
        else if (_m.Editing is { IsAlive: true }) TextClicked?.Invoke();
    }

    /// <summary>Fired when a click in text ends with a caret and no selection.</summary>
    public event Action TextClicked;

    /// <summary>
    /// Fired on the press — before focus moves or an object is hit-tested — so a commitment in progress elsewhere
    /// can be resolved before the canvas acts on the click.
    /// </summary>
    public event Action PagePressed;
    public event Action TextSelectedByMouse;

    /// <summary>
    /// The rectangle around the editor's text selection on this page, in view dips. Null with no selection to
    /// look at.
    /// </summary>
    public Rect? SelectionRectDip()
    {
        var edit = _m.Editing;
        if (edit is not { IsAlive: true } || !edit.HasSelection) return null;
        var live = Normalizer.Flatten(Everything(_m.Page)).ToHashSet();
        Rect? r = null;
        foreach (var (f, x, top, w, h) in edit.Target.SelectionBoxes(_m.Doc, edit.Selection.a, edit.Selection.b))
        {
            if (!live.Contains(f)) continue;
            var d = new Rect(ToDip(x, top), ToDip(x + w, top + h));
            r = r is { } a ? a.Union(d) : d;
        }
        return r;
    }

    /// <summary>
    /// With Shift held while creating, a line shape's end is snapped to the nearest multiple of 45° at the dragged
    /// length; any other object gets a square box in the direction of the drag.
    /// </summary>
    private (float X, float Y) Constrain((float X, float Y) from, (float X, float Y) to)
    {
        if (!_constrain) return to;
        var dx = to.X - from.X; var dy = to.Y - from.Y;
        if (_m.Tool == Tool.Shape && _m.ShapeTool.IsLine)
        {
            var dist = Math.Sqrt(dx * dx + dy * dy);
            // The angle is rounded to the nearest 45°, keeping the length: a drag of 30 by 28
            // becomes a 45° line about 41 pt long.
            var a = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
            return (from.X + (float)(Math.Cos(a) * dist), from.Y + (float)(Math.Sin(a) * dist));
        }
        var d = Math.Max(Math.Abs(dx), Math.Abs(dy));
        // A zero drag on an axis counts as positive, so a straight sideways drag still makes a
        // square going down.
        return (from.X + d * Math.Sign(dx == 0 ? 1 : dx), from.Y + d * Math.Sign(dy == 0 ? 1 : dy));
    }

    private void CreateObject((float X, float Y) end)
    {
        var p = _m.Page;
        var line = _m.Tool == Tool.Shape && _m.ShapeTool.IsLine;
        float x0 = _downPt.X, y0 = _downPt.Y, x1 = end.X, y1 = end.Y;
        var click = Math.Abs(x1 - x0) < Px(4) && Math.Abs(y1 - y0) < Px(4);
        // A click with no drag gives a default size: a line 108 pt long, a text box 144 by 72, any
        // other shape 72 by 72.
        if (click) { x1 = x0 + (line ? 108 : _m.Tool == Tool.TextBox ? 144 : 72); y1 = y0 + (line ? 0 : 72); }
        // A drawn line keeps its own two endpoints, so a down-left one stays down-left.
        var b = line ? new RectEmu(Emu(x0), Emu(y0), Emu(x1 - x0), Emu(y1 - y0))
                     : new RectEmu(Emu(Math.Min(x0, x1)), Emu(Math.Min(y0, y1)), Emu(Math.Abs(x1 - x0)), Emu(Math.Abs(y1 - y0)));
        switch (_m.Tool)
        {
            case Tool.TextBox:
                {
                    // After inserting, the tool reverts to select and the new text box opens for
                    // typing at once.
                    var id = Editor.Operations.InsertTextBox(_m.Doc, p, b, "");
                    _m.Tool = Tool.Select;
                    if (_m.Doc.Find(id) is TextFrameElement tf) _m.BeginTextEditing(tf);
                    _m.NotifyInserted();
                    break;
                }
            default:
                var id2 = Editor.Operations.InsertShape(_m.Doc, p, _m.ShapeTool, b);
                _m.Tool = Tool.Select;
                _m.Select([id2]);
                _m.NotifyInserted();
                break;
        }
    }

    private void RightClick((float X, float Y) pt)
    {
        var hit = _m.Doc.HitTest(_m.Page, Emu(pt.X), Emu(pt.Y), Emu(Px(3)));
        // Right-clicking an unselected object selects it so the menu's actions apply to it — but not while a
        // text story is being typed into.
        if (hit is not null && !_m.Selection.Contains(hit.Id) && _m.Editing is null) _m.Select([hit.Id]);
        // Remember the misspelling under the cursor for the spelling menu.
        SpellHit = SpellMarks(_m.Page).FirstOrDefault(k =>
        {
            var r = k.Frame.Bounds;
            var (ux, uy) = Editor.Geometry.Unrotate(pt.X, pt.Y,
                Pt(r.X) + Pt(r.Width) / 2, Pt(r.Y) + Pt(r.Height) / 2, k.Frame.Rotation);
            // Words are tested in the frame's unrotated space, allowing 1 dip on each side and 3
            // dips below for the squiggle.
            return ux >= k.X - Px(1) && ux <= k.X + k.Width + Px(1) && uy >= k.Top && uy <= k.Top + k.Height + Px(3);
        });
        MenuRequested?.Invoke(this);
    }

    public event Action<Control> MenuRequested;

    /// <summary>
    /// Cursor feedback, applied only when it changes to avoid flicker. A move drag shows the closed hand; any other
    /// drag leaves the cursor as it is.
    /// </summary>
    private void UpdateCursor((float X, float Y) pt)
    {
        // The closed hand is set while moving; any other drag keeps the cursor it started with.
        if (_drag == Drag.Move) { SetHand(true); return; }           // mid-drag: closed
        if (_drag != Drag.None) return;

        // Creation tools have their own cursor. With the selection tool: handles, table lines, text, and the
        // open hand over any other object.
        bool hand = false;
        var shape = StandardCursorType.Arrow;
        if (_m.Tool != Tool.Select)
            shape = _m.Tool == Tool.TextBox ? StandardCursorType.Ibeam : StandardCursorType.Cross;
        else
        {
            var page = _m.Page;
            var selected = _m.SelectedElements.ToList();
            bool onClip = false;

            // Handles of the (possibly rotated) selection frame.
            if (selected.Count > 0 && _m.Editing is null)
            {
                var (fb, rot) = HandleFrame(selected);
                var (rx, ry) = RotateHandle(fb, rot);
                if (Near(pt, rx, ry, 7)) { shape = StandardCursorType.Hand; onClip = true; }
                int i = 0;
                foreach (var (hx, hy) in Handles(fb, rot))
                {
                    if (Near(pt, hx, hy, 6))
                    {
                        // Indices four apart share a cursor; opposite corners use the same
                        // diagonal, and rotation is not taken into account.
                        shape = (i % 4) switch { 0 => StandardCursorType.TopLeftCorner, 1 => StandardCursorType.SizeNorthSouth, 2 => StandardCursorType.TopRightCorner, _ => StandardCursorType.SizeWestEast };
                        onClip = true;
                        break;
                    }
                    i++;
                }
            }

            if (!onClip && TableLineAt(page, pt) is { } tl)
            {
                shape = tl.Vertical ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth;
                onClip = true;
            }
            if (!onClip)
            {
                var hit = _m.Doc.HitTest(page, Emu(pt.X), Emu(pt.Y), Emu(Px(3)));
                if (hit is TextFrameElement tf && !tf.StretchText && IsInner(tf, pt)) shape = StandardCursorType.Ibeam;
                else if (hit is TableElement th && IsInnerBox(th, pt)) shape = StandardCursorType.Ibeam;
                else if (hit is not null) hand = true;
            }
        }

        if (hand) SetHand(false);
        else
        {
            // A new cursor is made only when the shape changes or when leaving a hand cursor.
            if (_lastCursor != shape || _handKind != 0)
            {
                Cursor = new Cursor(shape);
                _lastCursor = shape;
                _handKind = 0;
            }
        }
    }

    private void SetHand(bool closed)
    {
        var kind = closed ? 2 : 1;
        if (_handKind == kind)
        {
            return;
        }

        Cursor = closed ? HandCursors.Closed : HandCursors.Open;
        _handKind = kind;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Ctrl/Meta+wheel zooms rather than scrolling; a plain wheel still scrolls.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            // Up zooms in; the host multiplies.
            ZoomRequested?.Invoke(e.Delta.Y > 0 ? 1.15 : 1.0 / 1.15, e.GetPosition(this));
            e.Handled = true;
            return;
        }
        base.OnPointerWheelChanged(e);
    }

    public event Action<double, Point> ZoomRequested;

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (_m.Editing is { IsAlive: true } ed && !string.IsNullOrEmpty(e.Text))
        {
            // Control characters other than tab are dropped, so keys that arrive as text input do
            // not put control codes in the story.
            var chars = new string(e.Text.Where(ch => !char.IsControl(ch) || ch == '\t').ToArray());
            if (chars.Length > 0)
            {
                // Typing clears a cell block selection, so the edit applies only to the caret's
                // cell.
                _m.Cells = null;
                ed.Type(chars);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// The keys of typing: caret moves (Shift extends, Ctrl by word or paragraph), Backspace, Delete, Enter
    /// (Shift+Enter a line break), Tab (next cell in a table), Esc stops typing. With objects selected: Enter
    /// types into a text box, Delete removes, the arrows nudge by a tenth of an inch (Alt: one screen dot).
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (_m.Editing is { IsAlive: true } ed)
        {
            CaretMove? move = e.Key switch
            {
                Key.Left => ctrl ? CaretMove.WordLeft : CaretMove.Left,
                Key.Right => ctrl ? CaretMove.WordRight : CaretMove.Right,
                Key.Up => ctrl ? CaretMove.ParaUp : CaretMove.Up,
                Key.Down => ctrl ? CaretMove.ParaDown : CaretMove.Down,
                Key.Home => ctrl ? CaretMove.StoryStart : CaretMove.LineStart,
                Key.End => ctrl ? CaretMove.StoryEnd : CaretMove.LineEnd,
                _ => null
            };
            if (move is { } mv) ed.Move(mv, shift);
            else switch (e.Key)
            {
                case Key.Back: _m.Cells = null; ed.Backspace(ctrl); break;
                case Key.Delete: _m.Cells = null; ed.DeleteForward(ctrl); break;
                case Key.Enter when shift: _m.Cells = null; ed.LineBreak(); break;
                case Key.Enter: _m.Cells = null; ed.Enter(); break;
                case Key.Tab when ed.Target is CellTarget ct && _m.Doc.Find(ct.TableId) is TableElement t: NextCell(t, ct, shift ? -1 : 1); break;
                case Key.Tab: ed.Type("\t"); break;
                case Key.Escape:
                    // Typing stops; the box (or table) stays selected.
                    var owner = ed.Target.Owner(_m.Doc);
                    _m.EndTextEditing();
                    if (owner is not null) _m.Select([owner.Id]);
                    break;
                default: return;
            }
            _m.Notify();
            e.Handled = true;
            return;
        }
        if (_m.Selection.Count == 0 || ctrl) return;
        if (e.Key == Key.Enter && _m.Selection.Count == 1 && _m.SelectedElements.FirstOrDefault() is TextFrameElement tf && !tf.StretchText)
            _m.BeginTextEditing(tf).Move(CaretMove.StoryEnd, false);
        else if (e.Key is Key.Delete or Key.Back)
        {
            Editor.Operations.Delete(_m.Doc, _m.Selection.ToList());
            _m.ClearSelection();
        }
        else if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            long step = e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? Emu(Px(1)) : 91440;
            long dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0, dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
            Editor.Operations.Move(_m.Doc, _m.Selection.ToList(), dx, dy, "nudge");
        }
        else return;
        _m.Notify();
        e.Handled = true;
    }

    private void NextCell(TableElement t, CellTarget ct, int dir)
    {
        var (r, c) = (ct.Row, ct.Col);
        // The guard caps the walk over covered cells so a table of nothing but covered cells
        // cannot loop forever.
        for (int guard = 0; guard < 10_000; guard++)
        {
            c += dir;
            if (c >= t.Rows[r].Cells.Count) { c = 0; r++; }
            // Stepping back from the first cell goes to the end of the row above; before the first
            // row, nothing changes.
            if (c < 0) { r--; if (r < 0) return; c = t.Rows[r].Cells.Count - 1; }
            if (r >= t.Rows.Count) return;
            // Covered cells belong to a merged anchor and are skipped. If the guard runs out, the
            // last cell reached is used.
            if (!t.Rows[r].Cells[c].Covered) break;
        }
        _m.BeginCellEditing(t, r, c).SelectAll();
        _m.Notify();
    }

    /// <summary>A dragged ruler guide already moved onto the page, not yet placed.</summary>
    private (bool Vertical, float Pos)? _liveGuide;
    /// <summary>The guide a ruler drag picked up, when it started on an existing one rather than on the ruler.</summary>
    private (bool Vertical, float Pos)? _guideOrigin;
    /// <summary>The column or row line a table-line drag began on, and its width or height at the start.</summary>
    private (string TableId, bool Vertical, int Index, long StartEmu) _tableLine;

    private enum Drag { None, Pending, Move, Resize, Rotate, Marquee, Create, Text, TableLine, Guide }
    private Drag _drag;
    private Point _downDip;
    private (float X, float Y) _downPt;
    private (float X, float Y) _lastPt;
    private int _handle;
    private RectEmu _origBounds;
    private double _origRotation;
    private (float X, float Y)? _marqueeEnd;
    // Plain left-button-down on an already-selected object must not deselect siblings until we know whether it was a click or a move.
    private string _pressedId;
    private bool _pressedWasSelected;
    private Crop _origCrop;
    private string _editOnRelease;     // element to open for editing if this was a double click with no drag
    private List<(string Id, RectEmu Bounds)> _origAll = [];
    /// <summary>The snap lines found while moving, drawn as thin pink lines across the page.</summary>
    private readonly List<(bool Vertical, float Pos)> _guides = [];
    private bool _constrain;           // Shift while creating constrains to square / 45° lines
    private StandardCursorType _lastCursor = StandardCursorType.Arrow;
    private int _handKind;             // 0 none, 1 open hand, 2 closed grab
}
