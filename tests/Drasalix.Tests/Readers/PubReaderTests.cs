/*
 * Checks the .pub reader against an independent text dump kept beside each sample, then
 * spot-checks alignment, metadata, merged cells, pictures, refusal messages and a full conversion
 * to PDF. Raw parses the dump into page sizes, per-frame texts and styled spans. Items walks the
 * reader's document to yield matching per-frame paragraph lists. The theory compares both sides
 * element by element, so both must produce items and spans in the same order.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;
using Drasalix.Readers.Pub;
using Drasalix.Writers;
using Xunit;

namespace Drasalix.Tests.Readers;

public class PubReaderTests
{
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>
    /// One styled run in the shape both sides are reduced to; record equality compares every field,
    /// so size is rounded and colour is upper-case hex on both sides before comparing.
    /// </summary>
    record Span(string Text, double SizePt, bool Bold, bool Italic, bool Underline, string Color, string Font);

    /// <summary>What libmspub's pub2raw printed: page sizes in inches, each text object's or table cell's text, every span.</summary>
    static (List<(double W, double H)> Pages, List<string> Texts, List<Span> Spans) Raw(string file)
    {
        var pages = new List<(double, double)>();
        var texts = new List<List<string>>();
        var spans = new List<Span>();
        Span? span = null;
        // Pulls the number that follows a key and precedes "in", so "svg:width: 8.5in" gives 8.5;
        // parsing is invariant so a comma-decimal culture reads it the same way.
        double In(string line, string key) => double.Parse(Regex.Match(line, key + @": ([\d.]+)in").Groups[1].Value, CultureInfo.InvariantCulture);
        foreach (var l in File.ReadLines(Data(file + ".raw")).Select(l => l.Trim()))
        {
            // Line kinds are told apart by prefix; a text object or table cell starts a new
            // paragraph list, and a paragraph or list element starts an empty string in the latest
            // list, so the dump must open both before any text arrives.
            if (l.StartsWith("startPage")) pages.Add((In(l, "svg:width"), In(l, "svg:height")));
            else if (l.StartsWith("startTextObject") || l.StartsWith("openTableCell")) texts.Add([]);
            else if (l.StartsWith("openParagraph") || l.StartsWith("openListElement")) texts[^1].Add("");
            else if (l.StartsWith("openSpan")) span = new Span("", Math.Round(In(l, "fo:font-size") * 72, 1), l.Contains("font-weight: bold"),
                l.Contains("font-style: italic"), l.Contains("underline-type"), Regex.Match(l, "fo:color: #(\\w{6})").Groups[1].Value.ToUpperInvariant(),
                Regex.Match(l, "font-name: ([^,)]+)").Groups[1].Value);
            else if (l is "insertSpace" or "insertTab" || l.StartsWith("insertText ("))
            {
                // An insertText line carries its text between "insertText (" (12 characters) and
                // the closing bracket, so "insertText (Hello)" yields "Hello"; spaces and tabs
                // come as commands of their own.
                var t = l == "insertSpace" ? " " : l == "insertTab" ? "\t" : l[12..^1];
                // Each piece of text goes both into the current paragraph and into the open span,
                // so the same characters feed both the text and the span comparisons.
                texts[^1][^1] += t;
                // Span is a record, so with makes a grown copy; it reaches the list only at
                // closeSpan, and empty spans are dropped just as the reader side filters out empty
                // runs.
                span = span! with { Text = span.Text + t };
            }
            else if (l == "closeSpan" && span!.Text.Length > 0) spans.Add(span);
        }
        // A frame's paragraphs are joined with newlines, the same way the theory joins the
        // reader's paragraphs.
        return (pages, texts.Select(p => string.Join("\n", p)).ToList(), spans);
    }

    /// <summary>
    /// Yields one paragraph list per text frame and per uncovered table cell, in page and element
    /// order after Normalizer.Flatten; covered cells are skipped because the merged cell over them
    /// holds their text, and every other element yields nothing.
    /// </summary>
    static IEnumerable<List<Paragraph>> Items(PubDocument doc) =>
        doc.Pages.SelectMany(p => Normalizer.Flatten(p.Elements)).SelectMany(e => e switch
        {
            TextFrameElement f => [f.Paragraphs],
            TableElement t => t.Rows.SelectMany(r => r.Cells).Where(c => !c.Covered).Select(c => c.Paragraphs),
            _ => Enumerable.Empty<List<Paragraph>>(),
        });

    [Theory]
    [InlineData("10.0-tables.pub")]
    [InlineData("11.0-table-merged.pub")]
    [InlineData("12.0-REG-TXT1-pub97-to-pub2007-with-pub2007.pub")]
    [InlineData("14.0-REG-TXT1-pub2010.pub")]
    public void PagesTextAndRunsMatchTheIndependentReading(string file)
    {
        var doc = PubReader.Read(Data(file));
        var raw = Raw(file);
        // Page sizes are held in EMU, 914400 to the inch, so a page 9144000 wide compares as 10.0
        // against the dump's inches.
        Assert.Equal(raw.Pages, doc.Pages.Select(p => (p.Width / 914400.0, p.Height / 914400.0)));
        var items = Items(doc).ToList();
        Assert.Equal(raw.Texts, items.Select(ps => string.Join("\n", ps.Select(p => p.Text))));
        // Empty runs are dropped to mirror the dump; size is rounded to one decimal like the
        // dump's inch-to-point product, e.g. 0.1667in × 72 = 12.0024 becomes 12.0.
        var runs = items.SelectMany(ps => ps).SelectMany(p => p.Runs).Where(r => r.Text.Length > 0)
            .Select(r => new Span(r.Text, Math.Round(r.Style.FontSizePt, 1), r.Style.Bold, r.Style.Italic, r.Style.Underline, r.Style.Color.ToHex(), r.Style.FontFamily));
        Assert.Equal(raw.Spans, runs);
    }

    [Fact]
    public void ParagraphAlignmentAndMetadataAreRead()
    {
        var doc = PubReader.Read(Data("14.0-REG-TXT1-pub2010.pub"));
        // Elements are not flattened here, so the first page must hold exactly one top-level text
        // frame.
        var paras = doc.Pages[0].Elements.OfType<TextFrameElement>().Single().Paragraphs;
        Assert.Equal(TextAlign.Center, paras.Single(p => p.Text.StartsWith("Nam tincidunt")).Align);
        Assert.Equal(TextAlign.Right, paras.Single(p => p.Text.StartsWith("Donec ut libero")).Align);
        Assert.Equal("Melissa", doc.Metadata["author"]);
        Assert.StartsWith("2015-06-26", doc.Metadata["modified"]);
        // The document's only master page must be the one the first page points at.
        Assert.Equal(doc.MasterPages.Single().Id, doc.Pages[0].MasterPageId);
    }

    [Fact]
    public void MergedTableCellsKeepTheirSpansAndText()
    {
        // Exactly one top-level table is expected on the first page.
        var table = PubReader.Read(Data("11.0-table-merged.pub")).Pages[0].Elements.OfType<TableElement>().Single();
        Assert.Equal(6, table.ColumnWidths.Count);
        Assert.Equal(4, table.Rows.Count);
        var first = table.Rows[0].Cells[0];
        // A merged cell reports its spans and holds the joined text of the cells it absorbs; here
        // row 0's first cell spans one row and three columns.
        Assert.Equal((1, 3, "a b c"), (first.RowSpan, first.ColumnSpan, first.Paragraphs[0].Text));
        var big = table.Rows[0].Cells[4];
        // Row 0's cell 4 spans 3 rows and 2 columns, so its text gathers the six letters of that
        // block in row order.
        Assert.Equal((3, 2, "e f k l q r"), (big.RowSpan, big.ColumnSpan, big.Paragraphs[0].Text));
        // Row 1's cell 5 lies inside that block (rows 0–2, columns 4–5) and stays in the row
        // marked as covered.
        Assert.True(table.Rows[1].Cells[5].Covered);
    }

    [Fact]
    public void PicturesBecomeDocumentResourcesAndFramesLink()
    {
        var doc = PubReader.Read(Data("14.0-REG-TST2-pub2010.pub"));
        Assert.Equal(4, doc.Pages.Count);
        // Images are gathered from top-level elements only, and each one must name a resource held
        // on the document.
        var images = doc.Pages.SelectMany(p => p.Elements).OfType<ImageElement>().ToList();
        Assert.Equal(18, images.Count);
        Assert.All(images, i => Assert.True(doc.Resources.ContainsKey(i.ResourceId)));
        var png = doc.Resources.Values.First(r => r.MimeType == "image/png").Bytes;
        // Latin-1 maps each byte to one character, so the first four bytes compare as a string
        // against the PNG signature.
        Assert.Equal("\u0089PNG", System.Text.Encoding.Latin1.GetString(png, 0, 4));
        Assert.Contains(doc.Resources.Values, r => r.MimeType == "image/wmf");
        var frames = doc.Pages[0].Elements.OfType<TextFrameElement>().ToList();
        var head = frames.Single(f => f.Paragraphs.Any(p => p.Text == "Sample test here"));
        // The frame holding the sample text links on through NextFrameId to an empty frame on the
        // same page.
        Assert.Empty(frames.Single(f => f.Id == head.NextFrameId).Paragraphs);
        Assert.Contains(doc.Pages[3].Elements.OfType<ShapeElement>(), s => s.Stroke is { StartArrow: not ArrowHead.None });
    }

    [Fact]
    public void OlderAndDamagedFilesAreRefusedWithAMessage()
    {
        // An unsupported older file raises InvalidDataException whose message names the version
        // range.
        var old = Assert.Throws<InvalidDataException>(() => PubReader.Read(Data("9.0-text-format.pub")));
        Assert.Contains("97–2000", old.Message);
        var damaged = Path.Combine(Directory.CreateTempSubdirectory("drasalix-reader").FullName, "cut.pub");
        // Keeping only the first 3000 bytes of a valid file gives the damaged input.
        File.WriteAllBytes(damaged, File.ReadAllBytes(Data("10.0-tables.pub"))[..3000]);
        Assert.Contains("damaged", Assert.Throws<InvalidDataException>(() => PubReader.Read(damaged)).Message);
    }

    [Fact]
    public async Task ConversionEngineConvertsASampleToPdf()
    {
        // Switched off before the engine is built, as the writer tests do in their constructor.
        AccessGate.EnforceOverride = false;
        var engine = new ConversionEngine([new PubReader()], [new PdfWriter()]);
        var dir = Directory.CreateTempSubdirectory("drasalix-reader").FullName;
        var result = await engine.ConvertAsync(new ConversionRequest(Data("14.0-REG-TXT1-pub2010.pub"), dir, [OutputFormat.Pdf]));
        // ErrorMessage is the assertion's failure text, so a failed conversion shows why.
        Assert.True(result.Error == ErrorCode.None, result.ErrorMessage);
        Assert.Equal(1, result.PageCount);
        var pdf = File.ReadAllBytes(Directory.GetFiles(dir, "*.pdf").Single());
        Assert.StartsWith("%PDF", System.Text.Encoding.Latin1.GetString(pdf, 0, 4));
    }
}
