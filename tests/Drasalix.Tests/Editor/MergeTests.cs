/*
 * Tests mail merge: reading CSV and XLSX lists, filling «field» markers for each record, mapping
 * fields by synonym, address blocks, catalogue grids and picture fields. Letter builds a document
 * with two paragraphs; the second holds a field that no list supplies. Csv and Xlsx write list
 * files into fresh temporary directories.
 */
using System.IO.Compression;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Xunit;
using static Drasalix.Tests.Editor.DocumentTests;

namespace Drasalix.Tests.Editor;

public class MergeTests
{
    static EditorDocument Letter(out string box)
    {
        var d = EditorDocument.New();
        box = Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 3, 1), "Dear «First» «Surname»,\n«Unknown»");
        return d;
    }

    static string Csv(string text) { var p = Temp("list.csv"); File.WriteAllText(p, text); return p; }

    /// <summary>
    /// Writes a minimal workbook with one sheet named People. Every value of the comma-split rows
    /// becomes a shared string. A final row holds one number styled with the second format,
    /// built-in format 14, so it reads back as a date.
    /// </summary>
    internal static string Xlsx(params string[] rows)
    {
        var path = Temp("list.xlsx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Part(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        Part("xl/workbook.xml", $"<workbook {ns} xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"People\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        Part("xl/styles.xml", $"<styleSheet {ns}><cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/></cellXfs></styleSheet>");
        // Shared strings are listed in the same row-and-cell order the sheet walks, so the counter
        // i gives each cell its own string index.
        Part("xl/sharedStrings.xml", $"<sst {ns}>{string.Concat(rows.SelectMany(r => r.Split(',')).Select(s => $"<si><t>{s}</t></si>"))}</sst>");
        int i = 0;
        Part("xl/worksheets/sheet1.xml", $"<worksheet {ns}><sheetData>{string.Concat(rows.Select(r => "<row>" + string.Concat(r.Split(',').Select(_ => $"<c t=\"s\"><v>{i++}</v></c>")) + "</row>"))}<row><c s=\"1\"><v>45658</v></c></row></sheetData></worksheet>");
        return path;
    }

    [Fact]
    public void Csv_MergedCopyAndPublication_FillTheFieldsPerRecord()
    {
        var d = Letter(out var box);
        // The list has a byte-order mark, a semicolon separator, a quoted value containing the
        // separator and CRLF line ends; the header row gives the fields.
        var src = MergeSource.Load(Csv("\uFEFFFirst;Surname\r\nAda;\"Love;lace\"\r\nAlan;Turing\r\n"));
        Assert.Equal(["First", "Surname"], src.Fields);
        // Fields are listed in the order they appear, including Unknown.
        Assert.Equal(["First", "Surname", "Unknown"], MailMerge.FieldsUsed(d.Doc));
        var one = MailMerge.MergedCopy(d, src, 0);   // an unknown field is blanked and its empty paragraph dropped
        Assert.Equal(["Dear Ada Love;lace,"], one.Pages[0].Elements.OfType<TextFrameElement>().Single().Paragraphs.Select(p => p.Text));
        // Excluding record 0 leaves a single page, for Alan.
        src.Included[0] = false;
        var all = MailMerge.MergedPublication(d, src);
        Assert.Equal("Dear Alan Turing,", all.Pages.Single().Elements.OfType<TextFrameElement>().Single().Paragraphs[0].Text);
        Assert.Contains("«First»", ((TextFrameElement)d.Find(box)).Paragraphs[0].Text);   // the publication itself keeps its fields
        // A value holding guillemets is text, not another field to blank.
        var quoted = MailMerge.MergedCopy(d, MergeSource.Load(Csv("First;Surname\nLe «Grand»;Meaulnes\n")), 0);
        Assert.Equal("Dear Le «Grand» Meaulnes,", quoted.Pages[0].Elements.OfType<TextFrameElement>().Single().Paragraphs[0].Text);
    }

    [Fact]
    public void Xlsx_ReadsSharedStringsAndDates_AndFieldsMapBySynonym()
    {
        var path = Xlsx("Given Name,Family,Town", "Grace,Hopper,Arlington");
        Assert.Equal(["People"], MergeSource.Sheets(path));
        var src = MergeSource.Load(path);
        Assert.Equal("Hopper", src.Value(0, "Family"));
        // Record 1 is the date row, read as a date formatted with the current culture's short
        // pattern.
        Assert.Equal(new DateTime(2025, 1, 1).ToString("d"), src.Records[1][0]);
        var d = Letter(out _);
        // First maps to Given Name and Surname maps to Family; Unknown has no match and is left
        // out.
        Assert.Equal([("First", "Given Name"), ("Surname", "Family")], MailMerge.MapFields(d.Doc, src));
        // Renaming returns the number of fields changed, after which the letter fills from the
        // workbook.
        Assert.Equal(2, MailMerge.RenameFields(d, MailMerge.MapFields(d.Doc, src)));
        Assert.Equal("Dear Grace Hopper,", MailMerge.MergedCopy(d, src, 0).Pages[0].Elements.OfType<TextFrameElement>().Single().Paragraphs[0].Text);
        // A CSV made only of blank lines has no header and is refused.
        Assert.Throws<InvalidDataException>(() => MergeSource.Load(Csv("\n\n")));
    }

    [Fact]
    public void AddressBlock_BuildsTheConventionalLines()
    {
        var src = MergeSource.Load(Csv("First Name,Last Name,Company,Street,City,State,ZIP\n"));
        // The address block joins the name line, company and street with newlines, ending with a
        // "City, State ZIP" line.
        Assert.Equal("«First Name» «Last Name»\n«Company»\n«Street»\n«City», «State» «ZIP»", MailMerge.AddressBlock(src));
    }

    [Fact]
    public void Catalogue_FlowsRecordsIntoTheGridCells()
    {
        var d = EditorDocument.New();
        var page = d.Doc.Pages[0];
        // A 4 × 2 inch area at (1,1), two cells across and one down, so each cell is 2 × 2 inches.
        var area = new CatalogueArea(page.Id, In(1, 1, 4, 2), 2, 1, 0, 0);
        // Cell 1 is the second cell, at x = 1 + 2 = 3 inches.
        Assert.Equal(In(3, 1, 2, 2), area.Cell(1));
        Assert.False((area with { Across = 100 }).IsValid);
        Assert.Throws<ArgumentException>(() => Catalogue.Set(d, area with { Across = 100 }));
        Catalogue.Set(d, area);
        Assert.Equal(area, Catalogue.Of(d.Doc));
        // This box lies inside the first cell and is repeated for each record. The Price list box
        // lies outside the area and appears on every page.
        Operations.InsertTextBox(d, page, In(1.1, 1.1, 1, 0.5), "«Item»");
        Operations.InsertTextBox(d, page, In(1, 5, 2, 0.5), "Price list");
        var src = MergeSource.Load(Csv("Item\nA\nB\nC\n"));
        var merged = MailMerge.MergedPublication(d, src);
        // Three records at two cells per page put A and B on page 1 and C on page 2.
        Assert.Equal(2, merged.Pages.Count);
        var first = merged.Pages[0].Elements.OfType<TextFrameElement>().ToList();
        Assert.Equal(["Price list", "A", "B"], first.Select(t => t.Paragraphs[0].Text));
        // B's copy is shifted by one cell width: 1.1 + 2 = 3.1 inches.
        Assert.Equal(In(3.1, 1.1, 1, 0.5).X, first[2].Bounds.X);
        Assert.Equal(["Price list", "C"], merged.Pages[1].Elements.OfType<TextFrameElement>().Select(t => t.Paragraphs[0].Text));
        Catalogue.Set(d, null);
        Assert.Null(Catalogue.Of(d.Doc));
    }

    [Fact]
    public void PictureField_TakesThePictureNamedInTheList_AndNotesMissingOnes()
    {
        var d = EditorDocument.New();
        var slot = Operations.InsertPictureField(d, d.Doc.Pages[0], "Photo", In(1, 1, 2, 2));
        Assert.Equal(["Photo"], MailMerge.PictureFieldsUsed(d.Doc));
        var csv = Csv("Name,Photo\nA,me.png\nB,gone.png\nC,\n");
        // Only me.png is written beside the list, so gone.png is missing.
        Png(8, 8, Path.Combine(Path.GetDirectoryName(csv)!, "me.png"));
        var src = MergeSource.Load(csv);
        var missing = new List<string>();
        var pages = MailMerge.MergedPages(d, src, missing);
        ImageElement Img(PageRef p) => p.Page.Elements.OfType<ImageElement>().Single();
        Assert.Equal(3, pages.Count);
        // A picture that is found replaces the slot's resource. A missing one keeps the slot's own
        // picture and is noted by name.
        Assert.NotEqual(((ImageElement)d.Find(slot)).ResourceId, Img(pages[0]).ResourceId);
        Assert.Equal(["gone.png"], missing);
        Assert.Equal(((ImageElement)d.Find(slot)).ResourceId, Img(pages[1]).ResourceId);
        Assert.True(Img(pages[2]).Hidden);                                   // a blank value shows no picture
    }
}
