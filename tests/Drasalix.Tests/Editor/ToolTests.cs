/*
 * Tests the document tools. Search finds and replaces across page frames, master text and table
 * cells. SpellChecker keeps a user dictionary in a file. DesignChecker reports layout problems and
 * fixes them, and FontReport lists fonts and swaps a family throughout the document.
 */
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Xunit;
using static Drasalix.Tests.Editor.DocumentTests;

namespace Drasalix.Tests.Editor;

public class ToolTests
{
    [Fact]
    public void FindReplace_CoversPagesMastersAndCells_AsOneUndoStep()
    {
        var d = EditorDocument.New();
        Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 3, 1), "Cat and cat, concatenate");
        MasterOperations.AddText(d, d.Doc.Pages[0], In(1, 9, 3, 1), "cat footer", TextAlign.Left, "Footer");
        var table = MoreOperations.InsertTable(d, d.Doc.Pages[0], In(1, 3, 2, 1), 1, 1);
        new TextSession(d, new CellTarget(table, 0, 0)).Type("a cat");
        // Case-insensitive matching with parts of words finds Cat, cat and the cat inside
        // concatenate in the frame, plus one match each on the master and in the cell: 5 in all.
        Assert.Equal(5, Search.FindAll(d, "cat", matchCase: false).Count);
        var whole = Search.FindAll(d, "cat", matchCase: true, wholeWord: true);
        // Whole-word, case-sensitive matching keeps the frame's lowercase cat, the cell's and the
        // master's. The master match is listed last.
        Assert.Equal([false, false, true], whole.Select(m => m.OnMaster));
        // From is a paragraph and a character offset: "cat" starts at offset 8 of "Cat and cat".
        Assert.Equal(new TextPos(0, 8), whole[0].From);
        // An empty query finds nothing.
        Assert.Empty(Search.FindAll(d, "", false));
        // Whole-word, case-insensitive replacement changes four words and leaves concatenate
        // alone.
        Assert.Equal(4, Search.ReplaceAll(d, "cat", "dog", matchCase: false, wholeWord: true));
        Assert.Equal("dog and dog, concatenate", d.Doc.Pages[0].Elements.OfType<TextFrameElement>().Single().Paragraphs[0].Text);
        d.Undo();
        // One undo reverts every replacement.
        Assert.Equal(5, Search.FindAll(d, "cat", false).Count);
    }

    [Fact]
    public void Spelling_FlagsAMisspeltWord_AndSuggestsTheCorrection()
    {
        var dict = Temp("words.txt");
        var s = new SpellChecker(dict);
        var p = new Paragraph { Runs = { new Run { Text = "The recieve colour isn't Drasalix, see www.example.com «Feld»." } } };
        // In this sentence only "recieve" is flagged, at offset 4 with length 7.
        Assert.Equal([new Misspelling(4, 7, "recieve")], s.Check(p));
        Assert.Contains("receive", s.Suggest("recieve"));
        Assert.True(s.IsCorrect("mother-in-law"));
        s.AddToDictionary("recieve");
        Assert.Empty(s.Check(p));
        // Added words are written to the dictionary file, so a new checker on the same file
        // accepts them.
        Assert.True(new SpellChecker(dict).IsCorrect("recieve"));       // kept in the user dictionary
        Assert.False(new SpellChecker().IsCorrect("zqxw"));
    }

    [Fact]
    public void DesignChecker_FindsAnOffPageObject_AndFixMovesItInside()
    {
        var d = EditorDocument.New();
        var p = d.Doc.Pages[0];
        var shape = Operations.InsertShape(d, p, ShapeKind.Rectangle, In(-0.5, 1, 1, 1));
        Operations.InsertTextBox(d, p, In(2, 2, 1, 1));
        var issues = DesignChecker.Run(d, new DesignChecker.Options());
        // Issues come in order: the partly off-page rectangle, then the empty text box.
        Assert.Equal([CheckKind.ObjectPartiallyOffPage, CheckKind.EmptyTextBox], issues.Select(i => i.Kind).Take(2));
        var off = issues[0];
        Assert.True(off.CanFix);
        Assert.True(DesignChecker.Fix(d, off));
        // Fixing moves the shape to x 228600 EMU, on the page.
        Assert.Equal(228600, d.Find(shape).Bounds.X);
        Assert.False(DesignChecker.Fix(d, off));                       // already inside: nothing to do
        var print = new DesignChecker.Options { CommercialPrinting = true };
        Operations.SetBounds(d, shape, In(0, 0, 1, 1));
        var edge = DesignChecker.Run(d, print).Single(i => i.ElementId == shape);
        // With commercial printing, a shape that ends exactly at the page edge is reported.
        Assert.Equal(CheckKind.ObjectStopsAtEdge, edge.Kind);
        Assert.True(DesignChecker.Fix(d, edge));
        // That fix pushes the shape 114300 EMU past the edge.
        Assert.Equal(-114300, d.Find(shape).Bounds.X);
        // Wholly off the page, it is kept in the scratch column, and found and fixed there too.
        Operations.SetBounds(d, shape, In(-3, 1, 1, 1));
        // The shape is now wholly off the page, so it is moved to the document's scratch area.
        Assert.Contains(shape, d.Doc.Scratch!.Elements.Select(e => e.Id));
        var parked = DesignChecker.Run(d, new DesignChecker.Options()).Single(i => i.ElementId == shape);
        Assert.Equal(CheckKind.ObjectOffPage, parked.Kind);
        Assert.True(DesignChecker.Fix(d, parked));
        // The fix puts the shape back among the page's elements.
        Assert.Contains(shape, p.Elements.Select(e => e.Id));
        Assert.DoesNotContain(DesignChecker.Run(d, new DesignChecker.Options()), i => i.ElementId == shape);   // inside the margins
    }

    [Fact]
    public void FontReport_ListsFontsWithTheirStandIns_AndReplaceSweepsThem()
    {
        var d = EditorDocument.New();
        var s = new TextSession(d, (TextFrameElement)d.Find(Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 3, 1), "Hello")));
        s.SelectAll();
        s.Format("Font", r => r with { FontFamily = "No Such Face" });
        Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 3, 3, 1), "World");
        var fonts = FontReport.Fonts(d);
        var missing = fonts.Single(f => f.Family == "No Such Face");
        Assert.False(missing.Installed);
        // A font that is not installed is shown with another face, and the report gives its name.
        Assert.NotEqual("No Such Face", missing.ShownAs);
        Assert.Contains(DesignChecker.Run(d, new DesignChecker.Options()), i => i.Kind == CheckKind.FontNotInstalled);
        // Replace matches the family name without regard to case and returns how many runs
        // changed.
        Assert.Equal(1, FontReport.Replace(d, "no such face", "DejaVu Sans"));
        Assert.True(FontReport.Fonts(d).Single(f => f.Family == "DejaVu Sans").Installed);
    }
}
