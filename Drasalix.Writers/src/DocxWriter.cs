/*
 * Converts a PubDocument into a .docx package by building WordprocessingML as strings and loading
 * the finished body into the main document part in one parse. Write first applies story flow. It
 * then turns each page into one paragraph holding every element as a page-anchored drawing, plus a
 * section break that carries that page's size. EmitBlock dispatches each element to the
 * text-frame, shape, image, placeholder or table builder, most of which share Wsp for the shape
 * wrapper. Paragraph and run markup is shared by text frames and table cells. One RenderContext
 * per Write carries drawing ids, z-order and cached image and hyperlink relationship ids across
 * all pages.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Localization;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;
using Drasalix.Writers.Rendering;
using static DrawingMarkup.DrawingFormatter;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Drasalix.Writers;

/// <summary>
/// Faithful Word (DOCX) writer. Supports the cross-format canonical features: positioned text frames
/// ("textboxes"), CROP-clipped images ("image fits inside shape"), shaped objects with fills/strokes
/// (preset geometries and freeform paths), native TABLE objects (merges/borders/fills, no
/// duplication), rich text and multi-column layouts.
/// </summary>
public sealed class DocxWriter : IPubWriter
{
    public OutputFormat Format => OutputFormat.Docx;
    /// <summary>
    /// Reports the writer as usable unconditionally; there is no runtime dependency check.
    /// </summary>
    public bool IsAvailable => true;

    // Word's hard maximum page dimension is 22" (31680 twips = 20,116,800 EMU); larger is silently
    // invalid.
    private const long MaxDocxPageDim = 22 * Units.EmuPerInch;

    /// <summary>
    /// Declared once on the root element so that every prefixed fragment built below (w, r, wp, a,
    /// pic, wps) parses when the whole body string is loaded.
    /// </summary>
    private const string Xmlns = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" xmlns:wps=\"http://schemas.microsoft.com/office/word/2010/wordprocessingShape\"";
    private const string WpsNamespace = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";

    /// <summary>
    /// Produces exactly one file, the base path plus ".docx", and returns that single path.
    /// </summary>
    public IReadOnlyList<string> Write(PubDocument doc, string outputBasePath, WriterOptions options)
    {
        AccessGate.Require();
        // Runs before any markup is built, so rendering reads the document as this call leaves it.
        StoryFlow.Apply(doc);
        var path = outputBasePath + ".docx";
        // The package is disposed when the method exits, after the main part has been saved.
        using var wordDoc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = wordDoc.AddMainDocumentPart();
        var ctx = new RenderContext(main, doc);

        var body = new StringBuilder();
        // With three pages, pages 0 and 1 get their section break between the opening strings,
        // ahead of their anchors. Page 2 gets it after its closing string, as the body's final
        // section.
        for (int i = 0; i < doc.Pages.Count; i++)
        {
            var page = doc.Pages[i];
            bool last = i == doc.Pages.Count - 1;
            body.Append(StringTable.GetString27());
            if (!last)
                body.Append(Sect(page, doc));                       // section boundary at end of page
            body.Append(StringTable.GetString28());
            foreach (var el in page.Elements)
                body.Append(EmitBlock(el, ctx));
            body.Append(StringTable.GetString29());
            if (last)
                body.Append(Sect(page, doc));
        }
        // A document with no pages still gets one empty paragraph, so the body is never empty; it
        // has no section properties.
        if (doc.Pages.Count == 0)
            body.Append("<w:p/>");

        // Every piece of user text reaching this string goes through EscapeXmlText, since a stray
        // '<' or '&' would make this single parse fail.
        main.Document = new W.Document(
            $@"<w:document {Xmlns}><w:body>{body}</w:body></w:document>");

        SetProps(main, doc);
        // Falls back to the source file name without its extension when identity.title is absent;
        // Creator may be null when no author is present.
        wordDoc.PackageProperties.Title = doc.Metadata.GetValueOrDefault("identity.title")
                                          ?? Path.GetFileNameWithoutExtension(doc.Source.FileName);
        wordDoc.PackageProperties.Creator = doc.Metadata.GetValueOrDefault("identity.author");
        wordDoc.PackageProperties.Description = $"Converted from {doc.Source.FileName} ({doc.Source.Reader}) by Drasalix.";
        // Only the main part needs an explicit save here; the styles and settings parts were given
        // their content in SetProps.
        main.Document.Save();
        return [path];
    }

    /// Section break at end of `page` carrying its page size (paragraph boundary → one page).
    private static string Sect(Page page, PubDocument doc)
    {
        // Sizes are in EMU. A 30in by 8.5in page becomes 22in by 8.5in, and one warning is added
        // per oversized page.
        var (w, h) = (page.Width, page.Height);
        if (w > MaxDocxPageDim || h > MaxDocxPageDim)
        {   // Word rejects > 22 in; clamp each side and note the loss.
            doc.Warnings.Add($"Page size clamped to Word's 22in maximum (page {page.Id}).");
            w = Math.Min(w, MaxDocxPageDim); h = Math.Min(h, MaxDocxPageDim);
        }
        // Orientation markup is added only when width is strictly greater than height, so square
        // pages get none.
        string orient = w > h ? StringTable.GetString42() : "";
        return $"{StringTable.GetString43()}{FormatInt32(Units.EmuToTwips(w))}{StringTable.GetString44()}{FormatInt32(Units.EmuToTwips(h))}{StringTable.GetString45()}{orient}{StringTable.GetString46()}"
               + StringTable.GetString47();
    }

    // ---- content ----------------------------------------------------------

    private static string EmitBlock(Element el, RenderContext ctx)
    {
        // Groups are flattened recursively; a group itself gets no anchor and consumes no drawing
        // id.
        if (el is GroupElement g)
            return string.Concat(g.Children.Select(c => EmitBlock(c, ctx)));

        var r = el.Bounds;
        // The id is taken before knowing whether the element renders, so unsupported elements
        // leave gaps in the ids without breaking uniqueness.
        uint did = ctx.DrawingId++;
        string? inner = el switch
        {
            TextFrameElement t => TextFrame(t, ctx),
            ShapeElement s => Rect(s, ctx),
            ImageElement im => ctx.GetImageRelationshipId(im.ResourceId) is { } rid
                ? Pic(im, rid, did) : MediaPlaceholder(im),
            TableElement ta => Table(ta, ctx),
            _ => null,
        };
        // Unsupported element types produce no output and do not advance the z-order.
        if (inner is null)
            return "";
        // Each rendered element raises relativeHeight by 2, so later elements stack above earlier
        // ones on the page.
        ctx.ZOrder += 2;

        // The anchor is positioned from the page origin by the element's EMU bounds. The extent is
        // forced to at least 1 EMU so zero-sized elements still get a positive size. wrapNone and
        // allowOverlap keep anchors from displacing each other.
        return StringTable.GetString48() + $@"<wp:anchor distT=""0"" distB=""0"" distL=""0"" distR=""0"" simplePos=""0"" relativeHeight=""{ctx.ZOrder}"" behindDoc=""0"" locked=""0"" layoutInCell=""1"" allowOverlap=""1"">
<wp:simplePos x=""0"" y=""0""/><wp:positionH relativeFrom=""page""><wp:posOffset>{FormatInt64(r.X)}</wp:posOffset></wp:positionH><wp:positionV relativeFrom=""page""><wp:posOffset>{FormatInt64(r.Y)}</wp:posOffset></wp:positionV>
<wp:extent cx=""{FormatInt64(Math.Max(1L, r.Width))}"" cy=""{FormatInt64(Math.Max(1L, r.Height))}""/><wp:effectExtent l=""0"" t=""0"" r=""0"" b=""0""/><wp:wrapNone/>
<wp:docPr id=""{did}"" name=""{EscapeXmlText(el.Id)}""/><wp:cNvGraphicFramePr/>{inner}" + StringTable.GetString61();
    }

    /// Wraps shape properties, optional textbox content and body properties into a wps:wsp graphic.
    private static string Wsp(string spPr, string? txbx, string bodyPr, bool cNvFlag)
    {
        // cNvFlag adds txBox="1". When txbx is null, no textbox wrapper is written, but bodyPr is
        // still appended.
        return $@"<a:graphic xmlns:a=""{StringTable.GetString63()}""><a:graphicData uri=""{StringTable.GetString65()}""><wps:wsp><wps:cNvSpPr{(cNvFlag ? @" txBox=""1""" : "")}/><wps:spPr>{spPr}</wps:spPr>"
               + (txbx == null ? "" : StringTable.GetString71() + txbx + StringTable.GetString72())
               + bodyPr + StringTable.GetString73();
    }

    private static string TextFrame(TextFrameElement d, RenderContext ctx)
    {
        var bounds = d.Bounds;
        // The transform is local (offset 0,0) with the frame's rotation. The frame uses its own
        // fill and shadow, and the null stroke gives it no frame-specific outline.
        string spPr = TransformXml(0, 0, bounds.Width, bounds.Height, d.Rotation, StringTable.GetString74(), false)
                      + StringTable.GetString75() + FillXml(d.Fill, null) + StrokeXml(null) + ShadowXml(d.Shadow);
        // A frame without paragraphs still gets one empty paragraph, so the textbox content is
        // never empty.
        string txbx = d.Paragraphs.Count == 0 ? "<w:p/>" : string.Concat(d.Paragraphs.Select(p => Para(p, ctx)));
        // Middle maps to "ctr" and Bottom to "b"; Top and any other value fall back to "t".
        string vert = d.VerticalAlign switch { VerticalAlign.Middle => "ctr", VerticalAlign.Bottom => "b", _ => "t" };
        // Column markup appears only for two or more columns; the gap is written in EMU as stored.
        string cols = d.Columns > 1
            ? $"{StringTable.GetString79()}{d.Columns}{StringTable.GetString80()}{FormatInt64(d.ColumnGap)}{StringTable.GetString45()}"
            : "";
        // Padding insets are written in EMU unchanged, together with the vertical anchor and
        // optional columns.
        string pad = $"{StringTable.GetString81()}{FormatInt64(d.Padding.Left)}{StringTable.GetString82()}{FormatInt64(d.Padding.Top)}{StringTable.GetString83()}{FormatInt64(d.Padding.Right)}{StringTable.GetString84()}{FormatInt64(d.Padding.Bottom)}{StringTable.GetString85()}{vert}{StringTable.GetString86()}{cols}{StringTable.GetString87()}";
        return Wsp(spPr, txbx, pad, true);
    }

    /// IR shape → DrawingML shape with its geometry, fill, stroke and shadow.
    private static string Rect(ShapeElement d, RenderContext ctx)
    {
        // The fill receives the context's image lookup so image fills can embed their resources;
        // the path geometry is placed relative to the shape's bounds.
        return Wsp(TransformXml(0, 0, d.Bounds.Width, d.Bounds.Height, d.Rotation, StringTable.GetString74(), false)
                   + PathGeometryXml(d.Path, d.Bounds)
                   + FillXml(d.Fill, ctx.GetImageRelationshipId)
                   + StrokeXml(d.Stroke)
                   + ShadowXml(d.Shadow),
            null, StringTable.GetString88(), false);
    }

    /// Grey placeholder shape for an image whose resource cannot be embedded.
    private static string MediaPlaceholder(ImageElement d)
    {
        // The placeholder is opaque light grey (221,221,221) but keeps the image's own stroke and
        // rotation.
        return Wsp(TransformXml(0, 0, d.Bounds.Width, d.Bounds.Height, d.Rotation, StringTable.GetString74(), false)
                   + StringTable.GetString75()
                   + FillXml(new Fill { Color = new Color(221, 221, 221, 255) }, null)
                   + StrokeXml(d.Stroke),
            null, StringTable.GetString88(), false);
    }

    private static string Pic(ImageElement d, string rid, uint docPrId)
    {
        // A non-empty clip path becomes custom geometry relative to the image bounds, which crops
        // the picture to that outline. Otherwise the same default geometry string used by frames
        // and placeholders applies.
        string clip = d.Clip is { Count: > 0 } ? PathGeometryXml(d.Clip, d.Bounds) : StringTable.GetString75();

        // The drawing id is reused as the picture's own non-visual id. Images are the only
        // elements that pass their horizontal flip to the transform.
        return $@"<a:graphic xmlns:a=""{StringTable.GetString63()}""><a:graphicData uri=""{StringTable.GetString89()}"
               + StringTable.GetString90()
               + $@"{StringTable.GetString91()}{docPrId}"" name=""{EscapeXmlText(d.Id)}{StringTable.GetString92()}"
               + $"{StringTable.GetString93()}{rid}{StringTable.GetString94()}{ImageEffectsXml(d)}{StringTable.GetString95()}{CropRectangleXml(d.Crop)}{StringTable.GetString96()}"
               + StringTable.GetString97()
               + TransformXml(0, 0, d.Bounds.Width, d.Bounds.Height, d.Rotation, StringTable.GetString74(), d.FlipHorizontal)
               + clip + StrokeXml(d.Stroke) + ShadowXml(d.Shadow)
               + StringTable.GetString98()
               + StringTable.GetString99();
    }

    private static string Table(TableElement ta, RenderContext ctx)
    {
        // The table is hosted inside a textbox shape with no fill and no element stroke; the Tbl
        // markup forms that textbox's content.
        string spPr = TransformXml(0, 0, ta.Bounds.Width, ta.Bounds.Height, ta.Rotation, StringTable.GetString74(), false)
                      + StringTable.GetString75() + FillXml(null, null) + StrokeXml(null);
        string bodyPr = StringTable.GetString100();
        return Wsp(spPr, Tbl(ta, ctx) + StringTable.GetString101(), bodyPr, true);
    }

    /// Native Word table: cells, rows, grid columns, merges, cell fills, and borders. Word derives
    /// merge anchors from gridSpan/vMerge (merges never render as duplicated content).
    private static string Tbl(TableElement ta, RenderContext ctx)
    {
        // The grid width is the larger of the declared width count and the widest row, counting
        // each uncovered cell plus its extra spanned columns. For example, uncovered cells
        // spanning 2 and 1 give 2 + 1 = 3 columns.
        int cols = Math.Max(ta.ColumnWidths.Count,
            ta.Rows.Count == 0 ? 0 : ta.Rows.Max(r => r.Cells.Count(c => !c.Covered) + r.Cells.Where(c => !c.Covered).Sum(c2 => c2.ColumnSpan - 1)));
        // Declared widths are used only when their count equals the grid exactly. Otherwise the
        // bounds width is split evenly by integer division, for example 3,000,000 EMU over 3
        // columns gives 1,000,000 each. Zero columns yield an empty list.
        var widths = ta.ColumnWidths.Count == cols && cols > 0
            ? ta.ColumnWidths
            : Enumerable.Repeat<long>(ta.Bounds.Width / Math.Max(1, cols), cols).ToList();

        var b = new StringBuilder(StringTable.GetString102());
        // The table width is the sum of the grid widths converted to twips.
        b.Append($@"<w:tblW w:w=""{FormatInt32(Units.EmuToTwips(widths.Sum()))}"" w:type=""dxa""/>");
        b.Append(StringTable.GetString105());
        // All six table-level edges, inside lines included, use the same border template.
        foreach (string e in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
            b.Append($"{StringTable.GetString112()}{e}{StringTable.GetString113()}");
        b.Append(StringTable.GetString114());
        b.Append(StringTable.GetString115());
        // One grid column is written per entry, and every cell width below is summed from these
        // same values.
        foreach (long w in widths)
            b.Append($@"<w:gridCol w:w=""{FormatInt32(Units.EmuToTwips(w))}""/>");
        b.Append(StringTable.GetString117());

        // Counts the continuation rows still owed to a vertical merge anchored in each grid
        // column.
        var vMerge = new int[cols];
        // Grid columns covered by each vertical merge started in that column.
        var vSpan = new int[cols];

        foreach (var r in ta.Rows)
        {
            b.Append(@"<w:tr>");
            // Row height is a minimum, not an exact value, and is capped at 31680 twips (22in).
            if (r.Height > 0) b.Append($@"<w:trPr><w:trHeight w:val=""{Math.Min(31680L, Units.EmuToTwips(r.Height))}"" w:hRule=""atLeast""/></w:trPr>");
            // c is the current grid column; it advances by spans, not by cell count.
            int c = 0;
            foreach (var cell in r.Cells)
            {
                // Cells beyond the grid width are dropped.
                if (c >= cols) break;
                // A covered cell produces output only where a vertical merge is pending in its
                // column. Otherwise it is skipped without advancing c, because the horizontal span
                // that covered it already moved c past it.
                if (cell.Covered)
                {   // under a vertical merge: emit the continuation cell Word expects and advance;
                    if (vMerge[c] > 0)
                    {   // otherwise the column was already consumed by a horizontal span.
                        vMerge[c]--;
                        // An anchor at column 1 with span 2 and RowSpan 3 sets vMerge[1]=2 and
                        // vSpan[1]=2. Each of the next two rows then emits one 2-column
                        // continuation cell, and c jumps by 2.
                        int vs = Math.Clamp(vSpan[c], 1, cols - c);
                        if (vs > 1)
                            b.Append($@"<w:tc><w:tcPr><w:tcW w:w=""{FormatInt32(Units.EmuToTwips(widths.Skip(c).Take(vs).Sum()))}"" w:type=""dxa""/><w:gridSpan w:val=""{vs}""/><w:vMerge/></w:tcPr><w:p/></w:tc>");
                        else
                            b.Append($@"<w:tc><w:tcPr><w:tcW w:w=""{FormatInt32(Units.EmuToTwips(widths[c]))}{StringTable.GetString122()}");
                        c += vs;
                    }
                    continue;
                }
                // The span is clamped to between 1 and the columns remaining, so a cell never runs
                // past the grid.
                int span = Math.Clamp(cell.ColumnSpan, 1, cols - c);
                long w = widths.Skip(c).Take(span).Sum();
                b.Append($@"<w:tc><w:tcPr><w:tcW w:w=""{FormatInt32(Units.EmuToTwips(w))}"" w:type=""dxa""/>");
                if (span > 1) b.Append($@"<w:gridSpan w:val=""{span}""/>");   // horizontal
                // The anchor records the remaining rows and its column span, so the continuation
                // cells in later rows match its width.
                if (cell.RowSpan > 1)
                {   // anchor
                    b.Append(@"<w:vMerge w:val=""restart""/>");
                    vMerge[c] = cell.RowSpan - 1;
                    vSpan[c] = span;
                }
                // If any per-edge border is set, only per-edge values are used and unset edges get
                // the same template as the table borders. Otherwise the uniform Border applies to
                // all four edges.
                bool hasEdges = cell.BorderTop is not null || cell.BorderBottom is not null
                                || cell.BorderLeft is not null || cell.BorderRight is not null;
                if (hasEdges || cell.Border is not null)
                {
                    b.Append(@"<w:tcBorders>");
                    foreach (var (e, st) in new[] { ("top", hasEdges ? cell.BorderTop : cell.Border),
                                                    ("left", hasEdges ? cell.BorderLeft : cell.Border),
                                                    ("bottom", hasEdges ? cell.BorderBottom : cell.Border),
                                                    ("right", hasEdges ? cell.BorderRight : cell.Border) })
                    {
                        if (st is null) { b.Append($"{StringTable.GetString112()}{e}{StringTable.GetString113()}"); continue; }
                        // Width is converted to eighths of a point and clamped to 2–96. A 1pt line
                        // gives 8, and 0.1pt rounds to 1, which is raised to 2.
                        string sz = FormatInt64(Math.Clamp((long)Math.Round(Units.EmuToPt(st.Width) * 8), 2L, 96L));   // 1/8 pt, ≥2
                        b.Append($"{StringTable.GetString112()}{e}{StringTable.GetString126()}{sz}{StringTable.GetString127()}{st.Color.ToHex()}\"/>");
                    }
                    b.Append(@"</w:tcBorders>");
                }
                // A cell fill becomes solid shading in the fill colour.
                if (cell.Fill is { } f)
                    b.Append($@"<w:shd w:val=""clear"" w:color=""auto"" w:fill=""{f.Color.ToHex()}""/>");
                // A cell with no paragraphs gets an empty one, so the cell still ends in a
                // paragraph.
                b.Append($@"<w:hideMark/></w:tcPr>{(cell.Paragraphs.Count == 0 ? "<w:p/>" : string.Concat(cell.Paragraphs.Select(p => Para(p, ctx))))}</w:tc>");
                c += span;
            }
            // Rows that run short are padded with empty cells of their column widths, so every row
            // spans the full grid.
            for (; c < cols; c++)
                b.Append($@"<w:tc><w:tcPr><w:tcW w:w=""{FormatInt32(Units.EmuToTwips(widths[c]))}"" w:type=""dxa""/></w:tcPr><w:p/></w:tc>");
            b.Append("</w:tr>");
        }
        b.Append("</w:tbl>");
        return b.ToString();
    }

    // ---- runs & props -----------------------------------------------------

    private static string Para(Paragraph d, RenderContext ctx)
    {
        // An exact line height is written in twips. Otherwise spacing is a multiple of 240, so 1.5
        // gives 360 and a null spacing gives 240.
        var b = new StringBuilder(StringTable.GetString135());
        string sp = d.LineHeightExact is { } lh
            ? StringTable.GetString136() + FormatInt32(Units.EmuToTwips(lh)) + StringTable.GetString138()
            : StringTable.GetString136() + FormatInt64((long)Math.Round(240d * (d.LineSpacing ?? 1d))) + StringTable.GetString137();
        b.Append($"{StringTable.GetString139()}{FormatInt32(Units.EmuToTwips(d.SpaceBefore))}{StringTable.GetString140()}{FormatInt32(Units.EmuToTwips(d.SpaceAfter))}{StringTable.GetString45()}{sp}{StringTable.GetString46()}");
        // Indentation is written only when some value is nonzero. A negative first-line indent is
        // written under the alternate attribute with its absolute value.
        if (d.IndentLeft != 0 || d.IndentRight != 0 || d.IndentFirstLine != 0)
        {
            string first = d.IndentFirstLine >= 0
                ? StringTable.GetString142() + FormatInt32(Units.EmuToTwips(d.IndentFirstLine)) + StringTable.GetString45()
                : StringTable.GetString141() + FormatInt32(Units.EmuToTwips(-d.IndentFirstLine)) + StringTable.GetString45();
            b.Append($"{StringTable.GetString143()}{FormatInt32(Units.EmuToTwips(d.IndentLeft))}{StringTable.GetString144()}{FormatInt32(Units.EmuToTwips(d.IndentRight))}{StringTable.GetString45()}{first}{StringTable.GetString46()}");
        }
        // Any alignment other than Center, Right or Justify falls back to left.
        string align = d.Align switch
        {
            TextAlign.Center => StringTable.GetString146(),
            TextAlign.Right => "right",
            TextAlign.Justify => StringTable.GetString147(),
            _ => "left",
        };
        b.Append($"{StringTable.GetString145()}{align}\"/>");
        // The paragraph mark takes the first run's style; a paragraph with no runs gets no mark
        // formatting.
        if (d.Runs.Count > 0) b.Append(RunX(d.Runs[0].Style));
        b.Append(StringTable.GetString28());
        // The bullet becomes its own leading run, followed by a tab, in the first run's style. A
        // bulleted paragraph with no runs shows no bullet.
        if (d.ListBullet is { } bullet && d.Runs.Count > 0)
            b.Append(RunX(new Run { Text = bullet + "\t", Style = d.Runs[0].Style }));
        // Hyperlinked runs are wrapped with a relationship id that the context creates once per
        // distinct URL.
        foreach (var rIR in d.Runs)
            if (rIR.Hyperlink is not null)
                b.Append($"{StringTable.GetString149()}{ctx.GetHyperlinkRelationshipId(rIR.Hyperlink)}{StringTable.GetString94()}{RunX(rIR)}{StringTable.GetString150()}");
            else
                b.Append(RunX(rIR));
        b.Append(StringTable.GetString29());
        return b.ToString();
    }

    private static string RunX(RunStyle s)
    {
        var b = new StringBuilder(StringTable.GetString151());
        // One escaped font name fills all four script slots, so every script uses the same face.
        string font = EscapeXmlText(s.FontFamily);
        b.Append($@"{StringTable.GetString152()}{font}"" w:hAnsi=""{font}"" w:cs=""{font}"" w:eastAsia=""{font}""/>");
        if (s.Bold) b.Append("<w:b/><w:bCs/>");
        if (s.Italic) b.Append("<w:i/><w:iCs/>");
        if (s.SmallCaps) b.Append("<w:caps/><w:smallCaps/>");
        if (s.Strikethrough) b.Append("<w:strike/><w:dstrike/>");
        b.Append($@"<w:color w:val=""{s.Color.ToHex()}""/>");
        // Font size is written in half-points with a minimum of 2. A 10.5pt font gives 21, and
        // 0.5pt gives 1, which is raised to 2.
        string sz = FormatInt64((long)Math.Max(2.0, Math.Round(s.FontSizePt * 2)));
        b.Append($@"<w:sz w:val=""{sz}""/><w:szCs w:val=""{sz}""/>");
        if (s.Underline) b.Append("<w:u w:val=\"single\" w:color=\"auto\"/>");
        if (s.Highlight is { } hl)
            b.Append($@"<w:shd w:val=""clear"" w:color=""auto"" w:fill=""{hl.ToHex()}""/>");
        // When both flags are set, superscript wins.
        if (s.Superscript) b.Append("<w:baseline w:val=\"superscript\"/>");
        else if (s.Subscript) b.Append("<w:baseline w:val=\"subscript\"/>");
        b.Append(StringTable.GetString166());
        return b.ToString();
    }

    private static string RunX(Run d)
    {
        var output = new StringBuilder(StringTable.GetString167());
        output.Append(RunX(d.Style));
        var text = new StringBuilder();
        // Text is split into text chunks around tabs and line breaks (\n, \v, U+2028), each of
        // which emits its own markup. For example, "a\tb" gives text "a", a tab, then text "b".
        foreach (char ch in d.Text)
        {
            if (ch == '\t')
            {
                Flush();
                output.Append(StringTable.GetString168());
            }
            else if (ch is '\n' or '\v' or '\u2028')
            {
                Flush();
                output.Append(StringTable.GetString169());
            }
            else
            {
                text.Append(ch);
            }
        }
        Flush();
        output.Append(StringTable.GetString170());
        return output.ToString();

        // An empty buffer emits nothing, so adjacent tabs or breaks produce no empty text
        // elements.
        void Flush()
        {
            if (text.Length > 0)
            {
                output.Append($"{StringTable.GetString173()}{EscapeXmlText(text.ToString())}{StringTable.GetString174()}");
                text.Clear();
            }
        }
    }

    private static void SetProps(MainDocumentPart main, PubDocument doc)
    {
        // Each call adds fresh styles and settings parts from fixed markup, so it must run only
        // once per package.
        main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(StringTable.GetString171());
        main.AddNewPart<DocumentSettingsPart>().Settings = new W.Settings(StringTable.GetString172());
    }

    /// <summary>
    /// One instance lives for a single Write. The drawing id starts at 1 and rises per rendered
    /// element, and the z-order starts at 251658240.
    /// </summary>
    private sealed class RenderContext
    {
        public MainDocumentPart MainPart;        public PubDocument Document;
        public uint DrawingId = 1;    public int ZOrder = 251658240;
        public Dictionary<string, string> ImageRelationIds = new();
        public Dictionary<string, string> HyperlinkRelationIds = new();

        public RenderContext(MainDocumentPart d, PubDocument e) { MainPart = d; Document = e; }

        public string? GetImageRelationshipId(string id)
        {
            // Results are cached per resource id, so each image is embedded once no matter how
            // many elements use it.
            if (ImageRelationIds.TryGetValue(id, out var x)) return x;
            // Missing resources and MIME types outside Normalizer.EmbeddableImageTypes return null
            // without caching, so callers fall back to a placeholder.
            if (!Document.Resources.TryGetValue(id, out var r) || !Normalizer.EmbeddableImageTypes.Contains(r.MimeType)) return null;
            var imgPart = MainPart.AddImagePart(NormalizeKeyword(r.MimeType), null);
            // The stream wraps the resource bytes only for FeedData and is disposed right after.
            using var stream = new MemoryStream(r.Bytes);
            imgPart.FeedData(stream);
            x = MainPart.GetIdOfPart(imgPart);
            ImageRelationIds[id] = x;
            return x;
        }

        public string GetHyperlinkRelationshipId(string url)
        {
            // Cached per exact URL string; each distinct string gets its own relationship.
            if (HyperlinkRelationIds.TryGetValue(url, out var x)) return x;
            // A URL that cannot be parsed is replaced by a fixed fallback URI. The relationship is
            // marked external only when the URI is absolute.
            var uri = Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var u) ? u : new Uri(StringTable.GetString519());
            x = MainPart.AddHyperlinkRelationship(uri, uri.IsAbsoluteUri).Id;
            HyperlinkRelationIds[url] = x;
            return x;
        }
    }
}
