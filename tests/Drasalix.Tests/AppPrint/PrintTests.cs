using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Drasalix.App;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Tests.App;
using Drasalix.Tests.AppChecker;
using Xunit;

namespace Drasalix.Tests.AppPrint;

public class PrintTests
{
    /// <summary>
    /// Looks only among non-public methods, choosing by name and argument count because names can
    /// be overloaded.
    /// </summary>
    static object? Call(MainWindow w, string name, params object?[] args) =>
        typeof(MainWindow).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(w, args);

    /// <summary>
    /// Latin1 maps each byte to one character, so binary streams read without loss; \b stops "/Type
    /// /Pages" from counting.
    /// </summary>
    static int PdfPages(string pdf) => Regex.Matches(File.ReadAllText(pdf, Encoding.Latin1), @"/Type /Page\b").Count;

    static bool Shows(ILogical root, string text) => root.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    static void Close(MainWindow w) { w.CloseWithoutAsking = true; w.Close(); }

    [Fact]
    public void BookletOfEightPagesGoesOnTwoSheetsInSaddleStitchOrder() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        // Seven pages, each after the last one, make eight in all.
        for (int i = 1; i < 8; i++) Operations.AddPage(m.Doc, i - 1);
        Headless.Press(w, Key.P, RawInputModifiers.Control);
        RadioButton Radio(string text) => w.GetLogicalDescendants().OfType<RadioButton>().First(r => r.Content as string == text);
        Radio("Booklet, side-fold").IsChecked = true;
        Radio("Both sides — flip on short edge").IsChecked = true;
        Headless.Settle();
        // Four pages fit on a sheet, two a side, so 8 pages take 2 sheets and 4 sides.
        Assert.True(Shows(w, "8 page(s) on 2 sheet(s) of paper"));
        Assert.True(Shows(w, "Side 1 of 4 (front)"));

        var doc = PrintPlanner.PrintCopy(m.Doc);
        var sheets = PrintPlanner.Plan(doc.Pages.Select(p => new PageRef(doc, p)).ToList(),
            new PrintSettings { Layout = PrintLayout.Booklet, Sides = PrintSides.BothSidesShortEdge });
        // Saddle-stitch order: each side pairs pages adding up to 9, the outer sheet holding 8, 1
        // and 2, 7.
        Assert.Equal([[8, 1], [2, 7], [6, 3], [4, 5]], sheets.Select(s => s.Slots.Select(x => doc.Pages.IndexOf(x.Page!.Page) + 1).ToArray()).ToArray());
        // Sides alternate front and back.
        Assert.Equal([false, true, false, true], sheets.Select(s => s.IsBack));
        var pdf = Path.Combine(Directory.CreateTempSubdirectory().FullName, "booklet.pdf");
        PrintPlanner.WritePdf(sheets, pdf, PrintSides.BothSidesShortEdge);
        // One PDF page for each printed side.
        Assert.Equal(4, PdfPages(pdf));
        Close(w);
    });

    [Fact]
    public void LabelsLayRecordsOutOnTheSheetFromTheChosenLabel()
    {
        var csv = Path.Combine(Directory.CreateTempSubdirectory().FullName, "list.csv");
        File.WriteAllText(csv, "Name\nAda\nBob\nCy\n");
        var l = LabelSheet.All[0];
        // The page is one label in size: label inches times 914,400 EMU per inch.
        var d = EditorDocument.New((long)(l.LabelW * 914_400), (long)(l.LabelH * 914_400));
        Operations.InsertTextBox(d, d.Doc.Pages[0], new RectEmu(0, 0, 914_400, 300_000), "«Name»");
        // FirstLabel is 1-based; 2 leaves the first label of the sheet unused.
        var sheets = PrintPlanner.Plan(MailMerge.MergedPages(d, MergeSource.Load(csv)), new PrintSettings { Layout = PrintLayout.Labels, Labels = l, FirstLabel = 2 });
        // Slot positions are in points; dividing by 72 gives inches, rounded to 4 places to
        // compare with the sheet's measures.
        var slots = Assert.Single(sheets).Slots;
        // Labels 2, 3 and 4 of three columns: the end of the first row, then the start of the second.
        Assert.Equal([(l.Left + l.PitchX, l.Top), (l.Left + 2 * l.PitchX, l.Top), (l.Left, l.Top + l.PitchY)],
            slots.Select(s => (Math.Round(s.X / 72.0, 4), Math.Round(s.Y / 72.0, 4))).ToArray());
    }

    [Fact]
    public void ChoosingTheLabelsLayoutUsesTheLabelSheetItShows() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        for (int i = 0; i < 2; i++) Operations.AddPage(w.Model.Doc, i);
        Headless.Press(w, Key.P, RawInputModifiers.Control);
        w.GetLogicalDescendants().OfType<RadioButton>().First(r => r.Content as string == "Labels").IsChecked = true;
        Headless.Settle();
        // All three pages fit on one label sheet.
        Assert.True(Shows(w, "3 page(s) on 1 sheet(s) of paper"));
        Close(w);
    });

    [Fact]
    public void SheetPreviewShowsOneImageASheet() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var csv = Path.Combine(Directory.CreateTempSubdirectory().FullName, "list.csv");
        // 35 records filling two sheets means one sheet holds between 18 and 34 labels.
        File.WriteAllText(csv, "Name\n" + string.Concat(Enumerable.Range(1, 35).Select(i => $"Person {i}\n")));
        Operations.InsertTextBox(w.Model.Doc, w.Model.Page, new RectEmu(91_440, 91_440, 2_000_000, 400_000), "«Name»");
        await (Task)Call(w, "LoadRecipients", csv, null, true)!;
        Call(w, "UseLabels", LabelSheet.All[0]);
        var preview = (Task)Call(w, "PreviewSheetAsync")!;
        // The preview finishes only when its dialog closes, so it is left running while the dialog
        // opens.
        await Task.Delay(300);
        var dlg = CheckerTests.Dialog(w);
        Assert.True(Shows(dlg, "Sheet 1 of 2"));
        Assert.NotNull(dlg.GetLogicalDescendants().OfType<Image>().Single().Source);
        CheckerTests.Click(dlg, "Next ▶");
        Assert.True(Shows(dlg, "Sheet 2 of 2"));
        CheckerTests.Click(dlg, "Close");
        await preview;
        Close(w);
    });

    [Fact]
    public void PrintPageSendsThePublicationToTheSpoolersPdfPrinter() => Headless.Run(async () =>
    {
        // Needs a printer named PDF whose output lands in the PDF folder of the user's home.
        Assert.Contains("PDF", Printers.List());
        var outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        // Files already there are ignored so older output is not taken for this print.
        var before = Directory.Exists(outDir) ? Directory.GetFiles(outDir).ToHashSet() : [];
        var w = Headless.Open();
        Operations.InsertTextBox(w.Model.Doc, w.Model.Page, new RectEmu(914_400, 914_400, 3_000_000, 600_000), "Printed");
        Headless.Press(w, Key.P, RawInputModifiers.Control);
        w.GetLogicalDescendants().OfType<ComboBox>().First(c => c.ItemsSource is List<string> l && l.Contains("PDF")).SelectedItem = "PDF";
        w.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("rb") && b.Content is StackPanel p && Shows(p, "Print"))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        string? printed = null;
        // Polls for up to 120 × 250 ms = 30 s.
        for (int i = 0; i < 120 && printed == null; i++)
        {
            await Task.Delay(250);
            Headless.Settle();
            // Length over 4 skips a file the printer has only just created.
            printed = Directory.Exists(outDir) ? Directory.GetFiles(outDir, "*.pdf").FirstOrDefault(f => !before.Contains(f) && new FileInfo(f).Length > 4) : null;
        }
        Assert.NotNull(printed);
        Assert.True(Shows(w, "Sent to PDF: 1 sheet(s)."));
        // Bytes 1 to 3 of a PDF header "%PDF" read "PDF".
        Assert.Equal("PDF", Encoding.Latin1.GetString(File.ReadAllBytes(printed!)[1..4]));
        Close(w);
    });

    [Fact]
    public void SpoolerRefusalIsReportedAndPaperIsNamedEitherWayRound()
    {
        // The size is named whichever side is given first: 792 by 612 is still Letter; unknown
        // sizes become Custom.WxH.
        Assert.Equal("Letter", Printers.Media(792, 612));
        Assert.Equal("A4", Printers.Media(595, 842));
        Assert.Equal("Custom.200x100", Printers.Media(200, 100));
        var pdf = Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        // An unknown printer returns an error message rather than throwing.
        Assert.NotNull(Printers.Print(pdf, "NoSuchPrinter", 1, PrintSides.OneSided, "Letter"));
    }

    [Fact]
    public void PrintShopPackageZipsTheCmykPdfWithItsMarksAndBleed()
    {
        Drasalix.Core.Licensing.AccessGate.EnforceOverride = false;
        var d = EditorDocument.New();
        // The rectangle starts at −228,600 EMU, −18 pt, so it reaches into the bleed.
        Operations.InsertShape(d, d.Doc.Pages[0], ShapeKind.Rectangle, new RectEmu(-228_600, -228_600, 3_000_000, 2_000_000));
        var dir = Directory.CreateTempSubdirectory().FullName;
        var r = PrintShopPackage.Write(d, dir, PrintShopPackage.Quality.All[0], true, true, null,
            new PrintShopPackage.Marks(18, true), new CmykPdf.Options { Separations = true });
        using var zip = ZipFile.OpenRead(r.Zip!);
        Assert.Equal(["Publication - separations.pdf", "Publication.lish", "Publication.pdf", "READ ME.txt"], zip.Entries.Select(e => e.Name).Order());
        using var ms = new MemoryStream();
        zip.GetEntry("Publication.pdf")!.Open().CopyTo(ms);
        // 612 + 2 × 48 = 708 and 792 + 2 × 48 = 888, with 48 = 18 bleed + 30 slug; the bleed box
        // starts at 48 − 18 = 30.
        var pdf = Encoding.Latin1.GetString(ms.ToArray());
        // A letter page with 18 pt of bleed and 30 pt of slug for the marks on every side.
        Assert.Contains("/MediaBox [0 0 708 888] /TrimBox [48 48 660 840] /BleedBox [30 30 678 858]", pdf);
        // Latin1 keeps string indexes equal to byte offsets, so each stream's bytes are sliced
        // from ms; streams that are not zlib data throw InvalidDataException and count as empty.
        var content = Regex.Matches(pdf, @"/Length (\d+)>>\s*stream\r?\n").Select(m =>
        {
            try { using var z = new ZLibStream(new MemoryStream(ms.ToArray(), m.Index + m.Length, int.Parse(m.Groups[1].Value)), CompressionMode.Decompress);
                  using var o = new StreamReader(z, Encoding.Latin1); return o.ReadToEnd(); }
            catch (InvalidDataException) { return ""; }
        }).ToList();
        // The shape's fill and the marks are CMYK ink; the marks print on every plate.
        Assert.Contains(content, c => c.Contains("1 1 1 1 K"));
        // No RGB colour operator appears in any content stream.
        Assert.DoesNotContain(content, c => Regex.IsMatch(c, @" (rg|RG)\b"));
    }
}
