using System.Text.Json;
using SkiaSharp;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Readers.Pub;
using Drasalix.Writers;
using Drasalix.Writers.Metafiles;

namespace Drasalix.Editor;

/// <summary>
/// The edited document. Single source of truth: a <see cref="PubDocument"/> IR that is
/// also what gets saved and what every writer consumes. Z-order is list order:
/// back-to-front within a page.
/// </summary>
public sealed class EditorDocument
{
    public const string NativeExtension = ".lish";
    public const string ScratchId = "scratch";
    /// <summary>Gap between the page's right edge and the scratch column, in EMU.</summary>
    public const long ScratchGap = 457200L;
    /// <summary>Width of the scratch column, in EMU.</summary>
    public const long ScratchWidth = 2743200L;

    private int _seq;

    private sealed class UndoEntry
    {
        public required string Name;
        public required string Before;
        public string After;
        public bool WasDirty;
    }

    private readonly List<UndoEntry> _undo = new();
    private readonly List<UndoEntry> _redo = new();
    private int _textVersion = -1;
    private string _coalesceKey;

    public PubDocument Doc { get; private set; }

    /// <summary>Native .lish document path, or null if never saved.</summary>
    public string Path { get; private set; }
    /// <summary>Imported source (set for .pub imports), or null.</summary>
    public string ImportedFrom { get; private set; }

    public bool Dirty { get; private set; }

    public string DocumentId { get; }

    /// <summary>The paths this document is known by (saved and imported), if any.</summary>
    public IEnumerable<string> KnownPaths =>
        new[] { Path, ImportedFrom }.Where(p => !string.IsNullOrEmpty(p));

    /// <summary>A new document nobody has put anything into.</summary>
    public bool IsUntouchedBlank =>
        Path is null && ImportedFrom is null && !Dirty &&
        Doc.Pages.All(p => p.Elements.Count == 0) && Doc.Scratch is null;

    public int Version { get; private set; }

    public event System.Action Changed;

    /// <summary>First page changed by the last undo/redo, or -1.</summary>
    public int LastChangedPage { get; private set; } = -1;

    private EditorDocument(PubDocument doc, string path, string importedFrom)
    {
        Doc = doc;
        Path = path;
        ImportedFrom = importedFrom;
        // A document no file identifies — never saved, not imported — still gets a
        // unique id.
        if ((path is null && importedFrom is null) || string.IsNullOrEmpty(doc.DocumentId))
            doc.DocumentId = "new:" + Guid.NewGuid().ToString("N");
        DocumentId = doc.DocumentId;
        // Resume ids past the document's own, so a freshly inserted element can't collide
        // with an existing one.
        var highest = 0;
        foreach (var e in Drasalix.Core.Engine.Normalizer
                     .Flatten(doc.EveryPage.SelectMany(p => p.Elements)))
        {
            // Scans back from the end of the id over trailing digits; "e12" gives 12, an id with
            // no trailing digits gives nothing.
            var digits = e.Id.Length;
            var start = digits;
            while (start > 0 && char.IsDigit(e.Id[start - 1]))
                start--;
            if (start < digits && digits - start <= 9 &&
                int.Parse(e.Id.AsSpan(start, digits - start)) is var n && n > highest)
                highest = n;
        }
        // The counter resumes past both the highest trailing number in any id and the element
        // count, so NewId's "n" ids cannot repeat an existing number; digit runs longer than 9 are
        // skipped because they may not fit in an int.
        _seq = Math.Max(highest,
            Drasalix.Core.Engine.Normalizer.Flatten(doc.EveryPage.SelectMany(p => p.Elements)).Count()) + 1;
        // Only imported sources get their off-page objects parked in the scratch column.
        if (importedFrom is not null) ParkObjectsOffThePage();
        Drasalix.Core.Engine.TextWrap.Adopt(doc);
        Drasalix.Core.Engine.TextWrap.Apply(doc);
    }

    /// <summary>
    /// Moves every object that lies outside its page into the scratch column right of
    /// the first page, stacked top to bottom in source order, so nothing is lost.
    /// </summary>
    private void ParkObjectsOffThePage()
    {
        if (Doc.Pages.Count == 0) return;
        var scratch = ScratchBox(Doc.Pages[0]);
        var cy = scratch.Y;
        foreach (var page in Doc.Pages)
            foreach (var e in page.Elements.ToList())
                if (!OnPage(e, page))
                {
                    page.Elements.Remove(e);
                    (Doc.Scratch ??= new Drasalix.Core.Ir.Page { Id = ScratchId }).Elements.Add(e);
                    var b = Drasalix.Core.Engine.TextWrap.BoundsOf(e);
                    Geometry.Translate(e, scratch.X - b.X, cy - b.Y);
                    // Parked objects are stacked with a gap of 137160 EMU between them.
                    cy += b.Height + 137160L;
                }
    }

    // --- IR → editable convention ---

    static EditorDocument()
    {
        // The image converters are registered once, in this order, into the hook
        // Core provides for them.
        if (Drasalix.Core.Engine.Normalizer.ImageConverters.Count == 0)
        {
            Drasalix.Core.Engine.Normalizer.ImageConverters.Add(new MetafileConverter());
            Drasalix.Core.Engine.Normalizer.ImageConverters.Add(new TiffImageConverter());
            Drasalix.Core.Engine.Normalizer.ImageConverters.Add(new SkiaImageConverter());
        }
    }

    /// <summary>Open a native .lish document, or import a .pub.</summary>
    public static EditorDocument Open(string path)
    {
        if (NativeFile.IsNative(path))
        {
            var d = NativeFile.Load(path);
            // Only fill a missing id; an existing one is kept.
            if (string.IsNullOrEmpty(d.DocumentId))
                d.DocumentId = "lish:" + FileHash(path);
            // A native document gets its id from its contents hash only when the file carries
            // none.
            return new EditorDocument(d, path, null);   // native saves to itself; nothing to adopt
        }
        var pub = PubReader.Read(path);
        PrepareForEditing(pub);
        // Hash of the source, prefixed with its kind.
        pub.DocumentId = "pub:" + FileHash(path);
        return new EditorDocument(pub, null, path);
    }

    /// <summary>Identity for matching a loosely tied sidecar to its document.</summary>
    private static string FileHash(string path)
    {
        using var fs = File.OpenRead(path);
        // The first 32 hex characters of the SHA-256 of the file contents, lowercased.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant()[..32];
    }

    /// <summary>A new, empty one-page document (Letter size by default).</summary>
    public static EditorDocument New(long widthEmu = 7772400L, long heightEmu = 10058400L) =>
        new(new PubDocument
        {
            Source = new SourceInfo { FileName = "Untitled", Reader = "editor" },
            Pages = { new Drasalix.Core.Ir.Page { Id = "page1", Width = widthEmu, Height = heightEmu } }
        }, null, null);

    /// <summary>Wrap an IR document that arrived from elsewhere, optionally marked unsaved.</summary>
    public static EditorDocument FromDocument(PubDocument doc, bool unsaved = false)
    {
        PrepareForEditing(doc);
        // Dirty is set after construction, so the unsaved flag survives the constructor.
        return new EditorDocument(doc, null, null) { Dirty = unsaved };
    }

    /// <summary>
    /// The one consumer of "a document just arrived as IR": runtime ids plus the
    /// run-normalisation the element editor's per-run caret model depends on.
    /// </summary>
    public static void PrepareForEditing(PubDocument doc)
    {
        // IDs first, so frame links can be rewritten by the same table. Masters get ids
        // too, so every element can be resolved by a unique id. The first element holding
        // a source id seeds the mapping for it.
        var map = new Dictionary<string, string>();
        int n = 0;
        foreach (var pg in doc.MasterPages.Concat(doc.Pages))
            foreach (var e in Drasalix.Core.Engine.Normalizer.Flatten(pg.Elements))
            {
                // Ids are renumbered e1, e2, … across masters then pages in flattened order; a
                // duplicate source id keeps the mapping of its first holder.
                var id = $"e{++n}";
                if (!string.IsNullOrEmpty(e.Id)) map.TryAdd(e.Id, id);
                e.Id = id;
            }

        foreach (var pg in doc.MasterPages.Concat(doc.Pages))
            foreach (var e in Drasalix.Core.Engine.Normalizer.Flatten(pg.Elements))
            {
                if (e is TextFrameElement tf && tf.NextFrameId is { } next)
                    tf.NextFrameId = map.GetValueOrDefault(next);
                foreach (var para in Drasalix.Core.Engine.Normalizer.ParagraphsOf(e))
                {
                    // Empty runs are removed only while the paragraph has more than one run; a
                    // paragraph left with none gets one empty default-styled run.
                    para.Runs.RemoveAll(r => r.Text.Length == 0 && para.Runs.Count > 1);
                    if (para.Runs.Count == 0) para.Runs.Add(new Run { Text = "", Style = TextModel.DefaultStyle });
                }
            }

        // Images in formats the writers can't embed are decoded once here, so the
        // stored bytes are already in a format every writer reads.
        ConvertImages(doc);
    }

    /// <summary>
    /// The one place a foreign image becomes raster — decoded once, so nothing
    /// re-decodes it per render or per format afterwards.
    /// </summary>
    private static void ConvertImages(PubDocument doc)
    {
        foreach (var (id, res) in doc.Resources.ToList())
        {
            // Only images in a type the writers can't embed are converted.
            bool readable = Drasalix.Core.Engine.Normalizer.EmbeddableImageTypes.Contains(res.MimeType);
            // Types already embeddable and non-image resources are left as they are.
            if (readable || !res.MimeType.StartsWith("image/"))
                continue;
            // Converters are tried in registration order; the first one returning a result wins.
            foreach (var conv in Drasalix.Core.Engine.Normalizer.ImageConverters.Where(c => c.CanConvert(res.MimeType)))
                try
                {
                    if (conv.Convert(res) is { } converted)
                    {
                        converted.Id = id;
                        doc.Resources[id] = converted;   // id preserved: every Image element still points here
                        break;
                    }
                }
                catch (Exception)
                {
                    // One converter failing must not stop the next from trying.
                }
        }
    }

    /// <summary>Syncs the paginated text view — the typing model (runs, inlines, breaks).</summary>
    public TextView Text
    {
        get
        {
            // The view is rebuilt lazily whenever Version has moved since the last build.
            if (_text is null || _textVersion != Version)
            {
                _text = TextView.Build(Doc);
                _textVersion = Version;
            }
            return _text;
        }
    }
    private TextView _text;

    public string NewId() => $"n{_seq++}";

    public Drasalix.Core.Ir.Page PageOf(string elementId) =>
        Doc.EveryPage.FirstOrDefault(p =>
            Drasalix.Core.Engine.Normalizer.Flatten(p.Elements).Any(e => e.Id == elementId));

    public Element Find(string id)
    {
        foreach (var p in Doc.EveryPage)
            foreach (var e in Drasalix.Core.Engine.Normalizer.Flatten(p.Elements))
                if (e.Id == id) return e;
        return null;
    }

    /// <summary>The list an element lives in, and its index within it.</summary>
    public (List<Element> list, int index)? Container(string id)
    {
        static (List<Element>, int)? FindIn(List<Element> list, string id)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == id) return (list, i);
                if (list[i] is GroupElement g && FindIn(g.Children, id) is { } hit) return hit;
            }
            return null;
        }
        // Pages *and* masters, so master elements can be reordered, deleted and copied too.
        foreach (var p in Doc.EveryPage)
            if (FindIn(p.Elements, id) is { } hit) return hit;
        return null;
    }

    /// <summary>
    /// The topmost visible element under (x, y) — within <paramref name="tolerance"/>
    /// EMU — honouring z-order. On a regular page the scratch column is tested first.
    /// </summary>
    public Element HitTest(Drasalix.Core.Ir.Page page, long x, long y, long tolerance)
    {
        // The scratch column is tested only for regular pages, never for masters, and above every
        // page element.
        if (Doc.Scratch is { } scratch && Doc.Pages.Contains(page))
            for (int i = scratch.Elements.Count - 1; i >= 0; i--)
                if (!scratch.Elements[i].Hidden && Geometry.Hit(scratch.Elements[i], x, y, tolerance))
                    return scratch.Elements[i];
        // Scanning from the end finds the frontmost element first, since list order is back to
        // front.
        for (int i = page.Elements.Count - 1; i >= 0; i--)
            if (!page.Elements[i].Hidden && Geometry.Hit(page.Elements[i], x, y, tolerance))
                return page.Elements[i];
        return null;
    }

    /// <summary>Supplies the index of the page the view shows.</summary>
    public Func<int> CurrentPageProvider { get; set; }

    public int CurrentPageIndex => CurrentPage;

    /// <summary>
    /// The provider's index is clamped to a valid page, and 0 when there is none or no provider is
    /// set.
    /// </summary>
    private int CurrentPage =>
        Math.Clamp(CurrentPageProvider?.Invoke() ?? 0, 0, Math.Max(0, Doc.Pages.Count - 1));

    // --- scratch column ---

    private Dictionary<string, (RectEmu Bounds, double Rotation)> ElementBounds()
    {
        var bounds = new Dictionary<string, (RectEmu Bounds, double Rotation)>();
        foreach (var p in Doc.EveryPage)
            foreach (var e in p.Elements)
                bounds.TryAdd(e.Id, (e.Bounds, e.Rotation));
        return bounds;
    }

    private static bool OnPage(Element e, Drasalix.Core.Ir.Page page)
    {
        var b = Drasalix.Core.Engine.TextWrap.BoundsOf(e);
        // An element touching the page edge still counts as on the page.
        return b.Right >= 0 && b.X <= page.Width && b.Bottom >= 0 && b.Y <= page.Height;
    }

    /// <summary>
    /// After an edit, moves the elements it touched between the pages and the scratch
    /// column: scratch objects brought onto the current page join it, page objects moved
    /// off their page go to the scratch column, and the column is dropped when empty.
    /// </summary>
    private void Rebalance(Dictionary<string, (RectEmu Bounds, double Rotation)> before)
    {
        bool Touched(Element s) =>
            !before.TryGetValue(s.Id, out var was) || was.Bounds != s.Bounds || was.Rotation != s.Rotation;

        var moved = new HashSet<string>();
        // Scratch objects touched by the edit that now lie on the current page join that page, at
        // the top of its z-order.
        if (Doc.Scratch is { Elements: { Count: > 0 } } scratch && Doc.Pages.Count > 0)
        {
            var current = Doc.Pages[CurrentPage];
            foreach (var e in scratch.Elements.ToList())
                if (Touched(e) && OnPage(e, current))
                {
                    scratch.Elements.Remove(e);
                    current.Elements.Add(e);
                    moved.Add(e.Id);
                }
        }

        foreach (var page in Doc.Pages)
            foreach (var e in page.Elements.ToList())
                if (!moved.Contains(e.Id) && Touched(e) && !OnPage(e, page))
                {
                    page.Elements.Remove(e);
                    (Doc.Scratch ??= new Drasalix.Core.Ir.Page { Id = ScratchId }).Elements.Add(e);
                    if (Doc.Pages.Count > 0)
                        Settle(e, Doc.Pages[CurrentPage]);
                }

        // Touched scratch objects still off the current page are pulled back into the column's
        // home area.
        if (Doc.Scratch is { } column && Doc.Pages.Count > 0)
            foreach (var e in column.Elements)
                if (!moved.Contains(e.Id) && Touched(e) && !OnPage(e, Doc.Pages[CurrentPage]))
                    Settle(e, Doc.Pages[CurrentPage]);

        // An empty column is dropped so IsUntouchedBlank and snapshots see no scratch page.
        if (Doc.Scratch is { Elements: { Count: 0 } })
            Doc.Scratch = null;
    }

    /// <summary>The scratch column's home area, right of <paramref name="page"/>.</summary>
    public static RectEmu ScratchBox(Drasalix.Core.Ir.Page page) =>
        new(page.Width + ScratchGap, 0L, ScratchWidth, page.Height);

    /// <summary>The scratch column's area grown to take in every object parked in it.</summary>
    public RectEmu ScratchExtent(Drasalix.Core.Ir.Page page)
    {
        var box = ScratchBox(page);
        long right = box.Right;
        long bottom = box.Bottom;
        if (Doc.Scratch is { } scratch)
            foreach (var e in scratch.Elements)
            {
                var b = Drasalix.Core.Engine.TextWrap.BoundsOf(e);
                right = Math.Max(right, b.Right);
                bottom = Math.Max(bottom, b.Bottom);
            }
        return new RectEmu(box.X, box.Y, right - box.X, bottom - box.Y);
    }

    /// <summary>Moves an element into the scratch column's home area, as little as possible.</summary>
    private void Settle(Element e, Drasalix.Core.Ir.Page page)
    {
        var box = ScratchBox(page);
        var b = Drasalix.Core.Engine.TextWrap.BoundsOf(e);
        // An element wider than the box is aligned to its left edge; otherwise it is clamped
        // inside with the least movement. The same rule applies vertically.
        long x = b.Width >= box.Width ? box.X : Math.Clamp(b.X, box.X, box.Right - b.Width);
        long y = b.Height >= box.Height ? box.Y : Math.Clamp(b.Y, box.Y, box.Bottom - b.Height);
        Geometry.Translate(e, x - b.X, y - b.Y);
    }

    // --- edit/snapshot core ---

    public void Save(string path)
    {
        // Native save: our own IR, whole fidelity, no conversion.
        NativeFile.Save(Doc, path);
        Path = path;
        Dirty = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Apply a change through an undo barrier. Snapshot-based undo: element
    /// state is small and this is correct for every edit type. <paramref name="coalesceKey"/>
    /// merges consecutive edits of one burst (keystrokes) into a single undo step.
    /// </summary>
    public void Edit(string name, System.Action change, string coalesceKey = null)
    {
        UndoEntry entry = null;
        // A new undo step starts unless this edit carries the same non-null key as the previous
        // one and an entry exists to continue.
        if (coalesceKey is null || coalesceKey != _coalesceKey || _undo.Count == 0)
        {
            // Seal the previous open burst with the state before this change.
            if (_undo.Count > 0 && _undo[^1].After is null) _undo[^1].After = Snapshot();
            entry = new UndoEntry { Name = name, Before = Snapshot(), WasDirty = Dirty };
            _undo.Add(entry);
            // History is capped at 200 steps; the oldest is dropped first.
            if (_undo.Count > 200) _undo.RemoveAt(0);
        }
        else
            // Continuing the burst: the step stays open until it is sealed.
            _undo[^1].After = null;
        _coalesceKey = coalesceKey;
        // Bounds are captured before the change so Rebalance moves only elements the edit moved,
        // rotated or added.
        var before = ElementBounds();
        try { change(); }
        catch
        {
            // A failed change that left the document as it was leaves no undo step
            // behind; the failure itself passes through untouched.
            if (entry is not null && _undo.Count > 0 && ReferenceEquals(_undo[^1], entry)
                && Snapshot() == entry.Before)
                _undo.RemoveAt(_undo.Count - 1);
            throw;
        }
        Rebalance(before);

        if (entry is not null)
        {
            entry.After = Snapshot();
            // A change that left the document as found is no step at all.
            if (entry.After == entry.Before) { _undo.Remove(entry); _coalesceKey = null; return; }
        }
        // Any real change invalidates the redo history.
        _redo.Clear();
        Touch();
    }

    /// <summary>
    /// The first page the restored snapshot changes, or -1. Per-page comparison;
    /// a changed count shifts every later page.
    /// </summary>
    private int FirstChangedPage(string restoreJson)
    {
        try
        {
            var other = JsonSerializer.Deserialize<Snap>(restoreJson, PubIrJson.Options);
            int n = Math.Max(Doc.Pages.Count, other.Pages.Count);
            for (int i = 0; i < n; i++)
            {
                // When the page counts differ, the first missing index is reported, clamped to the
                // restored document's last page; with no pages in the restored document that is
                // -1.
                if (i >= Doc.Pages.Count || i >= other.Pages.Count) return Math.Min(i, other.Pages.Count - 1);
                if (JsonSerializer.Serialize(Doc.Pages[i], PubIrJson.Options)
                    != JsonSerializer.Serialize(other.Pages[i], PubIrJson.Options)) return i;
            }
        }
        catch { }
        return -1;
    }

    /// <summary>Seal the current edit burst so the next edit starts a new undo step.</summary>
    public void BreakCoalescing() => _coalesceKey = null;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string UndoName => _undo.Count > 0 ? _undo[^1].Name : null;
    public string RedoName => _redo.Count > 0 ? _redo[^1].Name : null;

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var e = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        // An undo of a still-open burst records the current state as After, so Redo can return to
        // it.
        e.After ??= Snapshot();                               // sealing an open burst
        var restore = e.Before;
        LastChangedPage = FirstChangedPage(restore);
        Restore(restore);
        _redo.Add(e);
        _coalesceKey = null;
        Touch();
    }

    public void TakeBack()
    {
        if (_undo.Count == 0) return;
        var lastWasDirty = _undo[^1].WasDirty;
        Undo();
        // Undo pushed this entry onto the redo list; it is taken off again, and the dirty flag
        // restored to what it was before the step.
        _redo.RemoveAt(_redo.Count - 1);   // not redoable — it never was a change
        Dirty = lastWasDirty;
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var e = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        LastChangedPage = FirstChangedPage(e.After);
        Restore(e.After);
        _undo.Add(e);
        _coalesceKey = null;
        Touch();
    }

    private void Touch()
    {
        TextWrap.Apply(Doc);
        Dirty = true;
        Version++;
        Changed?.Invoke();
    }

    /// <summary>
    /// Resources and the document id are outside the snapshot, so undo never restores them.
    /// </summary>
    private string Snapshot() => JsonSerializer.Serialize(new Snap
    {
        Pages = Doc.Pages, MasterPages = Doc.MasterPages,
        Metadata = Doc.Metadata, SpotColors = Doc.SpotColors,
        Scratch = Doc.Scratch
    }, Compact);

    private void Restore(string json)
    {
        var s = JsonSerializer.Deserialize<Snap>(json, PubIrJson.Options);
        Doc.Pages = s.Pages;
        Doc.MasterPages = s.MasterPages;
        Doc.Metadata = s.Metadata;
        Doc.SpotColors = s.SpotColors;
        Doc.Scratch = s.Scratch;
    }

    private sealed class Snap
    {
        public List<Drasalix.Core.Ir.Page> Pages { get; set; } = new();
        public List<Drasalix.Core.Ir.Page> MasterPages { get; set; } = new();
        public Dictionary<string, string> Metadata { get; set; } = new();
        public List<SpotColor> SpotColors { get; set; } = new();
        /// <summary>The scratch column: one undo rides all pages, scratch included.</summary>
        public Drasalix.Core.Ir.Page Scratch { get; set; }
    }

    /// <summary>Compact snapshot serializer (no indent) for undo — the hot path.</summary>
    static readonly JsonSerializerOptions Compact =
        new(PubIrJson.Options) { WriteIndented = false };
}
