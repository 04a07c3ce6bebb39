using System.Buffers.Binary;
using System.Text;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Readers.Pub.Cfb;
using Drasalix.Readers.Pub.Format;

namespace Drasalix.Readers.Pub;

public sealed partial class PubReader
{
    // Contents object types.
    private const int TypeTable = 0x10, TypeGroup = 0x30, TypeLogo = 0x31, TypePage = 0x43, TypeDocument = 0x44, TypePalette = 0x5C;

    /// <summary>Text inset used when a frame gives none (0.04 in).</summary>
    private const long DefaultInset = 36576;

    /// <summary>One Escher shape: its place on the page (EMU, top-left origin) and its drawing properties.</summary>
    private sealed class Sp
    {
        public int Seq, Spt, Order;
        public uint Flags;
        public RectEmu Rect;
        public Dictionary<int, ArtProp> Opt = [], Opt3 = [];
        /// <summary>The child coordinate system of a group leader.</summary>
        public (double X0, double Y0, double X1, double Y1)? Group;
        public List<Sp> Children = [];

        public uint? P(int id) => Opt.TryGetValue(id, out var p) ? p.Value : Opt3.TryGetValue(id, out var q) ? q.Value : null;
        public byte[]? Complex(int id) => Opt.TryGetValue(id, out var p) ? p.Complex : null;
        public bool FlipH => (Flags & 0x40) != 0;
        public bool FlipV => (Flags & 0x80) != 0;
        /// <summary>Degrees clockwise, from the 16.16 rotation property.</summary>
        public double Rotation => P(0x04) is { } r ? ((int)r / 65536.0 % 360 + 360) % 360 : 0;
    }

    private sealed class Session(CompoundFile cf, byte[] contents)
    {
        private readonly ContentsStore _cs = new(contents);
        private readonly PubDocument _doc = new();
        private long _w = 7772400, _h = 10058400;
        private ColorResolver _colors = new([]);
        private Quill? _q;
        private QuillFormatting? _fmt;
        private int _textOffset;
        /// <summary>Text id (as the Contents objects name it) → the story's character range in TEXT.</summary>
        private readonly Dictionary<int, (int Start, int Length, int Story)> _stories = [];
        /// <summary>Story index → cell text ends, for stories that fill tables.</summary>
        private readonly Dictionary<int, List<int>> _cellEnds = [];
        private readonly Dictionary<int, Sp> _shapes = [];
        /// <summary>Text id → the frames showing it, by their place in the chain.</summary>
        private readonly Dictionary<int, List<(int Index, TextFrameElement Frame)>> _chains = [];
        private byte[] _escher = [];
        private List<Blips.Picture?> _pictures = [];
        private int _order;

        public PubDocument Build()
        {
            var docId = _cs.OfType(TypeDocument).Select(o => o.Id).DefaultIfEmpty(-1).First();
            var d = _cs.Get(docId);
            if (d.Block(0x12) is { } size && size.UInt(1) is > 0 and var w && size.UInt(2) is > 0 and var h) { _w = w; _h = h; }
            else Warn("The page size is missing; Letter size is used.");
            ReadSummary(cf.ReadStream("\u0005SummaryInformation") ?? cf.ReadStream("SummaryInformation"), _doc.Metadata);
            ReadScheme(d);
            ReadText();
            ReadEscher();

            var pageIds = d.List(2).Select(p => (int)p.UInt).Where(id => _cs.TypeOf(id) == TypePage).ToList();
            var masters = pageIds.Where(IsMaster).ToHashSet();
            foreach (var id in pageIds)
            {
                var pl = _cs.Get(id);
                if (masters.Contains(id)) _doc.MasterPages.Add(BuildPage(id, pl, $"m{id}", null));
                // Pages the document lists but never numbers, or that have neither a master nor
                // content, are the program's own work areas rather than pages of the publication.
                else if ((pl.ULong(6) ?? 0) != 0 && (pl.Has(0x0d) || pl.List(2).Count > 0))
                    _doc.Pages.Add(BuildPage(id, pl, $"p{id}", pl.UInt(0x0d) is { } m && masters.Contains((int)m) ? $"m{m}" : null));
            }
            if (_doc.Pages.Count == 0)
            {
                Warn("No pages were found; one blank page stands in for them.");
                _doc.Pages.Add(new Page { Id = "p1", Width = _w, Height = _h });
            }
            LinkChains();
            return _doc;
        }

        private bool IsMaster(int pageId) => !string.IsNullOrEmpty(_cs.Get(pageId).Str(0x0e));

        private void Warn(string message)
        {
            if (!_doc.Warnings.Contains(message)) _doc.Warnings.Add(message);
        }

        /// <summary>The document's colour scheme: the palette object's entries, each a BGR value under key 1.</summary>
        private void ReadScheme(PropList d)
        {
            int paletteId = d.Int(0x22) ?? _cs.OfType(TypePalette).Select(o => o.Id).DefaultIfEmpty(-1).First();
            var scheme = _cs.Get(paletteId).List(2)
                .Select(e => e.Children is { } ch && new PropList(ch).UInt(1) is { } v ? ColorResolver.FromBgr(v) : (Color?)null)
                .ToList();
            _colors = new ColorResolver(scheme);
        }

        private Color Colour(uint v, Color fallback) => _colors.Resolve(v, fallback);

        // ---- text -------------------------------------------------------------------------------

        private static int U32(byte[] d, int o) => o >= 0 && o + 4 <= d.Length ? (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o)) : 0;

        /// <summary>
        /// Splits TEXT into stories: STRS holds their lengths in characters, SYID the text id of each,
        /// in the same order; each TCD chunk (numbered by story) holds the cell ends of a table's story.
        /// </summary>
        private void ReadText()
        {
            var data = cf.ReadStream("Quill/QuillSub/CONTENTS");
            if (data is null) { Warn("The file has no text stream; text frames are empty."); return; }
            _q = new Quill(data);
            _fmt = new QuillFormatting(_q, _colors);
            if (_q.Find("TEXT") is not { } text || _q.Find("STRS") is not { } strs || _q.Find("SYID") is not { } syid) return;
            _textOffset = text.Offset;
            int count = U32(data, strs.Offset), lengths = strs.Offset + 4 + U32(data, strs.Offset + 4);
            int ids = U32(data, syid.Offset + 4), cp = 0, total = text.Length / 2;
            for (int i = 0; i < count && lengths + 4 * i + 4 <= strs.Offset + strs.Length; i++)
            {
                int len = Math.Clamp(U32(data, lengths + 4 * i), 0, total - cp);
                if (i < ids) _stories[U32(data, syid.Offset + 8 + 4 * i)] = (cp, len, i);
                cp += len;
            }
            foreach (var e in _q.Entries.Where(e => e.Name == "TCD "))
            {
                int n = U32(data, e.Offset) + 1;
                _cellEnds[e.Index] = Enumerable.Range(0, Math.Max(0, Math.Min(n, (e.Length - 12) / 4))).Select(k => U32(data, e.Offset + 12 + 4 * k)).ToList();
            }
        }

        /// <summary>The paragraphs of characters [start, start+length) of TEXT, split at carriage returns.</summary>
        private List<Paragraph> Paragraphs(int start, int length)
        {
            var list = new List<Paragraph>();
            if (_q is null || _fmt is null || length <= 0) return list;
            var all = Encoding.Unicode.GetString(_q.Data, _textOffset + start * 2, length * 2);
            int end = start + length;
            for (int ps = start; ps < end;)
            {
                int pe = ps;
                while (pe < end && all[pe - start] != '\r') pe++;
                var pp = _fmt.ParaPropsAt(ps);
                if (pp.Has(0x257)) Warn("List bullets and numbering aren't read; those paragraphs show without them.");
                var para = new Paragraph();
                _fmt.ApplyParagraph(para, pp);
                int style = QuillFormatting.StyleOf(pp);
                foreach (var (cs, ce, p) in _fmt.CharSpans(ps, pe))
                    para.Runs.Add(new Run { Text = Clean(all.Substring(cs - start, ce - cs), p), Style = _fmt.CharStyle(p, style) });
                // An empty paragraph keeps a run for its size, taken from its paragraph mark.
                if (para.Runs.Count == 0)
                    para.Runs.Add(new Run { Style = _fmt.CharStyle(_fmt.CharSpans(ps, ps + 1).Select(s => s.P).FirstOrDefault() ?? PropList.Empty, style) });
                list.Add(para);
                ps = pe + 1;
            }
            return list;
        }

        /// <summary>
        /// Text as the layout takes it: a line break (0x0B) becomes '\n', a field character whose
        /// character properties mark it as a page-number field (special kind 5, field type -1) becomes
        /// the page-number token, and other control characters are dropped.
        /// </summary>
        private static string Clean(string s, PropList p)
        {
            bool pageField = p.Int(0x200) == 5 && p.Int(0x222) == -1;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (c == '#' && pageField) sb.Append(PageNumbers.Token);
                else if (c == '\v') sb.Append('\n');
                else if (c == 0x1E) sb.Append('\u2011');
                else if (c == '\t' || c >= 0x20) sb.Append(c);
            }
            return sb.ToString();
        }

        // ---- escher -----------------------------------------------------------------------------

        private void ReadEscher()
        {
            _escher = cf.ReadStream("Escher/EscherStm") ?? [];
            if (_escher.Length == 0) { Warn("The file has no drawing stream; objects can't be placed."); return; }
            var (dgg, drawings) = Escher.ParseStream(_escher);
            if (dgg is not null) _pictures = Blips.Load(_escher, dgg, cf.ReadStream("Escher/EscherDelayStm"));
            foreach (var (_, dg) in drawings)
                foreach (var spgr in dg.All(ArtTypes.SpgrContainer))
                    Walk(spgr, null, default, null);
        }

        /// <summary>
        /// Reads a shape group. Its first shape is the group itself (unless it is the drawing's root),
        /// and defines the coordinate system that the anchors of the other members use.
        /// </summary>
        private void Walk(ArtRecord spgr, (double, double, double, double)? sys, RectEmu abs, List<Sp>? into)
        {
            Sp? leader = null;
            foreach (var c in spgr.Children)
            {
                if (c.Type == ArtTypes.SpgrContainer)
                {
                    Walk(c, leader?.Group ?? sys, leader?.Rect ?? abs, leader?.Children ?? into);
                    continue;
                }
                if (c.Type != ArtTypes.SpContainer) continue;
                bool first = leader is null;
                var sp = ReadSp(c, leader?.Group ?? sys, leader?.Rect ?? abs);
                if ((sp.Flags & 0x4) != 0) continue;          // the drawing's root
                if (sp.Seq > 0) _shapes[sp.Seq] = sp;
                if (first && sp.Group is not null && (sp.Flags & 0x1) != 0) { leader = sp; into?.Add(sp); }
                else (leader?.Children ?? into)?.Add(sp);
            }
        }

        private static int I32(ReadOnlySpan<byte> d, int o) => BinaryPrimitives.ReadInt32LittleEndian(d[o..]);

        /// <summary>The (u16 id, u32 value) pairs that follow a 4-byte length in client anchor and data records.</summary>
        private Dictionary<int, int> Pairs(ArtRecord r)
        {
            var res = new Dictionary<int, int>();
            for (int p = r.BodyStart + 4; p + 6 <= r.BodyStart + r.BodyLength; p += 6)
                res[BinaryPrimitives.ReadUInt16LittleEndian(_escher.AsSpan(p))] = I32(_escher, p + 2);
            return res;
        }

        private Sp ReadSp(ArtRecord sp, (double X0, double Y0, double X1, double Y1)? sys, RectEmu abs)
        {
            var s = new Sp { Order = _order++ };
            ReadOnlySpan<byte> d = _escher;
            double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            bool anchored = false;
            foreach (var c in sp.Children)
            {
                int b = c.BodyStart;
                switch (c.Type)
                {
                    case ArtTypes.Fsp when c.BodyLength >= 8:
                        s.Spt = c.Instance;
                        s.Flags = (uint)I32(d, b + 4);
                        break;
                    case ArtTypes.Fspgr when c.BodyLength >= 16:
                        s.Group = (Math.Min(I32(d, b), I32(d, b + 8)), Math.Min(I32(d, b + 4), I32(d, b + 12)),
                                   Math.Max(I32(d, b), I32(d, b + 8)), Math.Max(I32(d, b + 4), I32(d, b + 12)));
                        break;
                    case ArtTypes.Fopt: s.Opt = Escher.ParseFopt(d, c); break;
                    case ArtTypes.TertiaryFopt: s.Opt3 = Escher.ParseFopt(d, c); break;
                    case ArtTypes.ClientData:
                        if (Pairs(c).TryGetValue(0x6801, out var seq)) s.Seq = seq;
                        break;
                    case ArtTypes.ClientAnchor:
                        // Page anchors are measured from the centre of the page.
                        var a = Pairs(c);
                        x0 = a.GetValueOrDefault(0x2001) + _w / 2.0; y0 = a.GetValueOrDefault(0x2002) + _h / 2.0;
                        x1 = a.GetValueOrDefault(0x2003) + _w / 2.0; y1 = a.GetValueOrDefault(0x2004) + _h / 2.0;
                        anchored = true;
                        break;
                    case ArtTypes.ChildAnchor when c.BodyLength >= 16 && sys is { } g:
                        double sx = abs.Width / Math.Max(1.0, g.X1 - g.X0), sy = abs.Height / Math.Max(1.0, g.Y1 - g.Y0);
                        x0 = (I32(d, b) - g.X0) * sx + abs.X; y0 = (I32(d, b + 4) - g.Y0) * sy + abs.Y;
                        x1 = (I32(d, b + 8) - g.X0) * sx + abs.X; y1 = (I32(d, b + 12) - g.Y0) * sy + abs.Y;
                        anchored = true;
                        break;
                }
            }
            if (anchored)
            {
                double w = x1 - x0, h = y1 - y0, r = s.Rotation;
                // A shape turned by about a quarter is anchored by its turned box: swap back to its own.
                if (r is >= 45 and < 135 or >= 225 and < 315)
                {
                    double cx = x0 + w / 2, cy = y0 + h / 2;
                    (w, h) = (h, w);
                    x0 = cx - w / 2; y0 = cy - h / 2;
                }
                s.Rect = new RectEmu((long)Math.Round(x0), (long)Math.Round(y0), (long)Math.Round(w), (long)Math.Round(h));
            }
            return s;
        }

        // ---- pages and elements -----------------------------------------------------------------

        private Page BuildPage(int id, PropList pl, string pageId, string? master)
        {
            var page = new Page { Id = pageId, Width = _w, Height = _h, MasterPageId = master };
            // A background object lends its fill to a rectangle under the whole page.
            if (pl.UInt(0x0a) is { } bg && _shapes.TryGetValue((int)bg, out var bgs) && FillOf(bgs) is { } bgFill)
                page.Elements.Add(new ShapeElement
                {
                    Id = $"s{bg}", Bounds = new RectEmu(0, 0, _w, _h), Fill = bgFill,
                    Path = PresetShapes.Build(1, new RectEmu(0, 0, _w, _h), (_, v) => v, out _)!,
                });
            var seqs = pl.List(2).Select(p => (int)p.UInt)
                .OrderBy(s => _shapes.TryGetValue(s, out var sp) ? sp.Order : int.MaxValue).ToList();
            foreach (var seq in seqs) page.Elements.AddRange(Elements(seq));
            return page;
        }

        private List<Element> Elements(int seq)
        {
            var props = _cs.Get(seq);
            if (!_shapes.TryGetValue(seq, out var sp))
            {
                Warn("Some objects have no position in the drawing and were skipped.");
                return [];
            }
            if ((sp.Flags & 0x8) != 0) return [];
            if (props.Has(0x09)) Warn("Border art isn't read; those borders are left out.");
            var list = new List<Element>();
            switch (_cs.TypeOf(seq))
            {
                case TypeTable:
                    if (Table(seq, props, sp) is { } t) list.Add(t);
                    break;
                case TypeGroup or TypeLogo:
                    var group = new GroupElement { Id = $"s{seq}", Bounds = sp.Rect, Rotation = sp.Rotation };
                    foreach (var c in sp.Children.Where(c => c.Seq > 0)) group.Children.AddRange(Elements(c.Seq));
                    list.Add(group);
                    break;
                default:
                    if (props.Int(0x27) is { } textId) list.AddRange(TextFrame(seq, props, sp, textId));
                    else if (Picture(seq, sp) is { } img) list.Add(img);
                    else list.Add(Shape(seq, sp));
                    break;
            }
            foreach (var e in list.Where(e => e.Shadow is null)) e.Shadow = ShadowOf(sp);
            return list;
        }

        private IEnumerable<Element> TextFrame(int seq, PropList props, Sp sp, int textId)
        {
            // A frame with a border gets the border as a shape under it.
            if (LineOf(sp) is { } border)
                yield return new ShapeElement
                {
                    Id = $"s{seq}b", Bounds = sp.Rect, Rotation = sp.Rotation, Fill = new Fill { Kind = FillKind.None }, Stroke = border,
                    Path = PresetShapes.Build(1, sp.Rect, (_, v) => v, out _)!,
                };
            var f = new TextFrameElement
            {
                Id = $"s{seq}", Bounds = sp.Rect, Rotation = sp.Rotation, Fill = FillOf(sp),
                Padding = new Insets
                {
                    Left = sp.P(0x81) ?? DefaultInset, Top = sp.P(0x82) ?? DefaultInset,
                    Right = sp.P(0x83) ?? DefaultInset, Bottom = sp.P(0x84) ?? DefaultInset,
                },
                VerticalAlign = props.Int(0x35) switch { 1 => VerticalAlign.Middle, 2 => VerticalAlign.Bottom, _ => VerticalAlign.Top },
                Columns = (int)Math.Max(1, sp.P(0x8C) ?? 1),
                ColumnGap = sp.P(0x8D) ?? 0,
            };
            int index = props.Int(0x28) ?? 0;
            // The whole story goes into the first frame of its chain; the layout flows it onward.
            if (index == 0 && _stories.TryGetValue(textId, out var story)) f.Paragraphs = Paragraphs(story.Start, story.Length);
            else if (!_stories.ContainsKey(textId)) Warn("Some text frames refer to text that isn't in the file; they are empty.");
            if (!_chains.TryGetValue(textId, out var chain)) _chains[textId] = chain = [];
            chain.Add((index, f));
            yield return f;
        }

        /// <summary>Frames that show one story are linked in their chain order.</summary>
        private void LinkChains()
        {
            foreach (var chain in _chains.Values.Where(c => c.Count > 1))
            {
                var ordered = chain.OrderBy(c => c.Index).Select(c => c.Frame).ToList();
                for (int i = 0; i + 1 < ordered.Count; i++) ordered[i].NextFrameId = ordered[i + 1].Id;
            }
        }

        private ImageElement? Picture(int seq, Sp sp)
        {
            if (sp.P(0x104) is not { } px || px == 0) return null;
            if (ResourceFor((int)px) is not { } rid)
            {
                Warn("Some pictures couldn't be read and were skipped.");
                return null;
            }
            double Frac(int id) => sp.P(id) is { } v ? (int)v / 65536.0 : 0;
            var crop = new Crop(Frac(0x102), Frac(0x100), Frac(0x103), Frac(0x101));
            return new ImageElement
            {
                Id = $"s{seq}", Bounds = sp.Rect, ResourceId = rid, Stroke = LineOf(sp),
                // A vertical flip is a horizontal one turned half round.
                FlipHorizontal = sp.FlipH ^ sp.FlipV, Rotation = sp.FlipV ? (sp.Rotation + 180) % 360 : sp.Rotation,
                Crop = crop.IsEmpty ? null : crop,
            };
        }

        /// <summary>The resource for blip <paramref name="index"/> (1-based), added to the document on first use.</summary>
        private string? ResourceFor(int index)
        {
            if (index < 1 || index > _pictures.Count || _pictures[index - 1] is not { } pic) return null;
            var id = $"img{index}";
            if (!_doc.Resources.ContainsKey(id))
                _doc.Resources[id] = new Resource { Id = id, MimeType = pic.MimeType, DataBase64 = Convert.ToBase64String(pic.Bytes) };
            return id;
        }

        private ShapeElement Shape(int seq, Sp sp)
        {
            var path = Outline(sp);
            if (sp.FlipH || sp.FlipV)
            {
                long cx2 = 2 * sp.Rect.X + sp.Rect.Width, cy2 = 2 * sp.Rect.Y + sp.Rect.Height;
                foreach (var c in path)
                {
                    if (sp.FlipH) { c.X = cx2 - c.X; c.X1 = cx2 - c.X1; c.X2 = cx2 - c.X2; }
                    if (sp.FlipV) { c.Y = cy2 - c.Y; c.Y1 = cy2 - c.Y1; c.Y2 = cy2 - c.Y2; }
                }
            }
            return new ShapeElement
            {
                Id = $"s{seq}", Bounds = sp.Rect, Rotation = sp.Rotation, Path = path,
                Fill = FillOf(sp) ?? new Fill { Kind = FillKind.None }, Stroke = LineOf(sp),
            };
        }

        /// <summary>The outline: the preset of its shape type, else the shape's own vertices.</summary>
        private List<PathCommand> Outline(Sp sp)
        {
            int Adj(int i, int def) => sp.P(0x147 + i) is { } v ? (int)v : def;
            if (sp.Spt != 0 && PresetShapes.Build(sp.Spt, sp.Rect, Adj, out _) is { } preset) return preset;
            if (sp.Complex(0x145) is { } verts && Custom(sp, verts) is { Count: > 0 } custom) return custom;
            Warn($"Shape type {sp.Spt} isn't known; a rectangle stands in for it.");
            return PresetShapes.Build(1, sp.Rect, Adj, out _)!;
        }

        /// <summary>
        /// A custom outline: vertices (u16 count, u16, u16 entry size, then x/y pairs in the shape's
        /// geometry box) walked by segment codes (type in the top 3 bits: 0 line, 1 curve, 2 move,
        /// 3 close, 4 end, 5 escape; count in the low 13 bits). Null when a vertex refers to a guide
        /// formula (0x8000 + index in 16-bit entries, 0x80000000 + index in 32-bit ones).
        /// </summary>
        private static List<PathCommand>? Custom(Sp sp, byte[] v)
        {
            if (v.Length < 6) return null;
            int n = BinaryPrimitives.ReadUInt16LittleEndian(v), size = BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(4));
            if (size == 0xFFF0) size = 4;
            if (size is not (2 or 4 or 8)) return null;
            var pts = new List<(long X, long Y)>();
            double left = (int)(sp.P(0x140) ?? 0), top = (int)(sp.P(0x141) ?? 0);
            double right = (int)(sp.P(0x142) ?? 21600), bottom = (int)(sp.P(0x143) ?? 21600);
            double kx = sp.Rect.Width / Math.Max(1, right - left), ky = sp.Rect.Height / Math.Max(1, bottom - top);
            for (int i = 0, o = 6; i < n && o + size <= v.Length; i++, o += size)
            {
                long x = size switch { 2 => v[o], 4 => BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(o)), _ => (uint)I32(v, o) };
                long y = size switch { 2 => v[o + 1], 4 => BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(o + 2)), _ => (uint)I32(v, o + 4) };
                long guide = size == 4 ? 0x8000 : 0x80000000;
                if (size > 2 && (x >= guide && x < guide + 0x10000 || y >= guide && y < guide + 0x10000)) return null;
                if (size == 8) { x = (int)x; y = (int)y; }
                pts.Add((sp.Rect.X + (long)Math.Round((x - left) * kx), sp.Rect.Y + (long)Math.Round((y - top) * ky)));
            }
            if (pts.Count == 0) return null;
            var path = new List<PathCommand>();
            var segs = new List<int>();
            if (sp.Complex(0x146) is { Length: >= 6 } s)
            {
                int ns = BinaryPrimitives.ReadUInt16LittleEndian(s);
                for (int i = 0, o = 6; i < ns && o + 2 <= s.Length; i++, o += 2) segs.Add(BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(o)));
            }
            if (segs.Count == 0)
            {
                // Without segments the vertices make one closed polygon.
                path.Add(PathCommand.Move(pts[0].X, pts[0].Y));
                path.AddRange(pts.Skip(1).Select(p => PathCommand.Line(p.X, p.Y)));
                path.Add(PathCommand.Close());
                return path;
            }
            int k = 0;
            (long X, long Y) Next() => k < pts.Count ? pts[k++] : pts[^1];
            foreach (var seg in segs)
            {
                int type = seg >> 13, count = Math.Max(1, seg & 0x1FFF);
                switch (type)
                {
                    case 0:
                        for (int i = 0; i < count; i++) { var p = Next(); path.Add(PathCommand.Line(p.X, p.Y)); }
                        break;
                    case 1:
                        for (int i = 0; i < count; i++)
                        {
                            var (a, b, e) = (Next(), Next(), Next());
                            path.Add(new PathCommand { Op = PathOp.CubicTo, X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, X = e.X, Y = e.Y });
                        }
                        break;
                    case 2: { var p = Next(); path.Add(PathCommand.Move(p.X, p.Y)); break; }
                    case 3: path.Add(PathCommand.Close()); break;
                    case 5: k += seg & 0xFF; break;   // escapes consume their own vertices
                }
            }
            return path.Count > 0 && path[0].Op == PathOp.MoveTo ? path : null;
        }

        // ---- fill, line, shadow -----------------------------------------------------------------

        private static double Fraction(uint? v) => v is { } x ? Math.Clamp(x / 65536.0, 0, 1) : 1;

        /// <summary>
        /// The fill (type 0x180: 0 solid, 1 pattern, 2 texture, 3 picture, 4–8 shades); null when the
        /// shape is not filled (fill style bits 0x1BF) or has no fill colour.
        /// </summary>
        private Fill? FillOf(Sp sp)
        {
            if (sp.P(0x1BF) is { } fs && (fs & 0x100000) != 0 && (fs & 0x10) == 0) return null;
            var type = sp.P(0x180) ?? 0;
            var back = sp.P(0x183) is { } bc && bc != 0xFFFFFFFF ? Colour(bc, Color.White) : Color.White;
            switch (type)
            {
                case 2 or 3:
                    if (sp.P(0x186) is { } px && ResourceFor((int)px) is { } rid)
                        return new Fill { Kind = FillKind.Image, ImageResourceId = rid, ImageTile = type == 2 };
                    Warn("Some picture fills couldn't be read and were skipped.");
                    return null;
                case 1 when sp.P(0x181) is { } pc:
                    return new Fill { Kind = FillKind.Pattern, Color = Colour(pc, Color.Black), Color2 = back };
                case >= 4 and <= 8:
                    var fill = new Fill
                    {
                        Kind = type is 5 or 6 ? FillKind.RadialGradient : FillKind.LinearGradient,
                        Color = sp.P(0x181) is { } gc ? Colour(gc, Color.White) : Color.White, Color2 = back,
                        Opacity = Fraction(sp.P(0x182)),
                        GradientAngle = sp.P(0x18B) is { } ang ? (int)ang >> 16 : 0,
                        GradientFocus = sp.P(0x18C) is { } focus ? (int)focus : 0,
                    };
                    // Shade stops: u16 count, 4 bytes, then (colour, 16.16 position) pairs.
                    if (sp.Complex(0x197) is { Length: > 6 } st)
                    {
                        int n = BinaryPrimitives.ReadUInt16LittleEndian(st);
                        fill.Stops = Enumerable.Range(0, n).Where(i => 6 + i * 8 + 8 <= st.Length)
                            .Select(i => new ColorStop(Math.Clamp(I32(st, 10 + i * 8) / 65536.0, 0, 1), Colour((uint)I32(st, 6 + i * 8), Color.White)))
                            .ToList();
                    }
                    return fill;
                case 0 when sp.P(0x181) is { } c && c != 0xFFFFFFFF:
                    return new Fill { Kind = FillKind.Solid, Color = Colour(c, Color.White), Opacity = Fraction(sp.P(0x182)) };
                case 0 or 1 or 9:
                    return null;
                default:
                    Warn($"Fill type {type} isn't supported; those shapes are left unfilled.");
                    return null;
            }
        }

        /// <summary>
        /// The line: drawn when the line style bits (0x1FF) say so and a colour is given. Dash styles
        /// and arrowheads keep the drawing format's numbering.
        /// </summary>
        private Stroke? LineOf(Sp sp)
        {
            if (sp.P(0x1FF) is not { } flags || ((flags & 0x80000) != 0 && (flags & 0x8) == 0)) return null;
            // The geometry may switch the line off too (0x17F: use bit 0x1000, line bit 0x10000000).
            if (sp.P(0x17F) is { } geo && (geo & 0x1000) != 0 && (geo & 0x10000000) == 0) return null;
            if (sp.P(0x1C0) is not { } c || c == 0xFFFFFFFF) return null;
            return new Stroke
            {
                Color = Colour(c, Color.Black),
                Width = sp.P(0x1CB) ?? 9525,
                Opacity = Fraction(sp.P(0x1C1)),
                Dash = (sp.P(0x1CE) ?? 0) switch
                {
                    1 or 6 => DashStyle.Dash, 2 or 5 => DashStyle.Dot, 3 or 8 => DashStyle.DashDot, 7 => DashStyle.LongDash,
                    9 => DashStyle.LongDashDot, 4 or 10 => DashStyle.LongDashDotDot, _ => DashStyle.Solid,
                },
                StartArrow = Arrow(sp.P(0x1D0)), EndArrow = Arrow(sp.P(0x1D1)),
            };
        }

        private static ArrowHead Arrow(uint? v) => v is >= 1 and <= 5 ? (ArrowHead)v.Value : ArrowHead.None;

        /// <summary>A shadow when both shadow bits (0x23F) are on: colour 0x201, offsets 0x205/0x206 (EMU), opacity 0x204.</summary>
        private Shadow? ShadowOf(Sp sp)
        {
            if (sp.P(0x23F) is not { } f || (f & 0x20000) == 0 || (f & 0x2) == 0) return null;
            return new Shadow
            {
                Color = Colour(sp.P(0x201) ?? 0x808080, new Color(0x80, 0x80, 0x80)),
                OffsetX = sp.P(0x205) is { } x ? (int)x : 25400, OffsetY = sp.P(0x206) is { } y ? (int)y : 25400,
                Opacity = Fraction(sp.P(0x204)),
            };
        }

        // ---- tables -----------------------------------------------------------------------------

        /// <summary>
        /// A table: rows (0x66), columns (0x67), the column widths then row heights (0x6D), the cells
        /// object (0x6B) with each cell's first/last row and column, and the story (0x27) whose text the
        /// cells share, cut at the story's cell ends.
        /// </summary>
        private TableElement? Table(int seq, PropList props, Sp sp)
        {
            int rows = props.Int(0x66) ?? 0, cols = props.Int(0x67) ?? 0;
            var sizes = props.List(0x6d).Select(e => e.Children is { } ch ? (long)(new PropList(ch).UInt(2) ?? 0) : 0).ToList();
            if (rows <= 0 || cols <= 0 || sizes.Count < rows + cols)
            {
                Warn("A table without a readable grid was skipped.");
                return null;
            }
            var t = new TableElement { Id = $"s{seq}", Bounds = sp.Rect, Rotation = sp.Rotation, ColumnWidths = sizes.Take(cols).ToList() };
            for (int r = 0; r < rows; r++)
                t.Rows.Add(new TableRow { Height = sizes[cols + r], Cells = Enumerable.Range(0, cols).Select(_ => new TableCell { Covered = true }).ToList() });
            var defs = _cs.Get(props.Int(0x6b) ?? -1).List(2).Select(e => e.Children is { } ch ? new PropList(ch) : PropList.Empty).ToList();
            (int Start, int Length, int Story) story = default;
            bool hasText = props.Int(0x27) is { } tid && _stories.TryGetValue(tid, out story);
            var ends = hasText ? _cellEnds.GetValueOrDefault(story.Story) ?? [] : [];
            int from = 0;
            for (int i = 0; i < defs.Count; i++)
            {
                var def = defs[i];
                int r0 = def.Int(1) ?? 0, r1 = def.Int(2) ?? r0, c0 = def.Int(3) ?? 0, c1 = def.Int(4) ?? c0;
                if (r0 < 0 || c0 < 0 || r0 >= rows || c0 >= cols) continue;
                var cell = t.Rows[r0].Cells[c0];
                cell.Covered = false;
                cell.RowSpan = Math.Clamp(r1 - r0 + 1, 1, rows - r0);
                cell.ColumnSpan = Math.Clamp(c1 - c0 + 1, 1, cols - c0);
                if (i < ends.Count)
                {
                    int to = Math.Clamp(ends[i], from, story.Length);
                    cell.Paragraphs = Paragraphs(story.Start + from, to - from);
                    from = Math.Min(story.Length, to + 1);
                }
            }
            foreach (var cell in t.Rows.SelectMany(r => r.Cells).Where(c => !c.Covered && c.Paragraphs.Count == 0))
                cell.Paragraphs.Add(new Paragraph());
            if (defs.Count == 0) Warn("A table's cell layout is missing; its cells are empty.");
            Warn("Table borders and cell fills aren't read.");
            return t;
        }
    }
}
