/*
 * Drives TextSession, which edits one story through a caret and selection for a text frame, a
 * chain of linked frames or a table cell. The tests cover typing, splitting, deleting, undo
 * grouping, character and paragraph formatting, hyperlinks and text flowing into cells and linked
 * frames.
 */
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Writers.Rendering;
using Xunit;
using static Drasalix.Tests.Editor.DocumentTests;

namespace Drasalix.Tests.Editor;

public class TextTests
{
    static (EditorDocument, TextSession) Frame(string text = "")
    {
        var d = EditorDocument.New();
        var id = Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 3, 2), text);
        return (d, new TextSession(d, (TextFrameElement)d.Find(id)));
    }

    /// <summary>
    /// Joins the paragraphs with "|", so paragraph breaks are visible in the assertions.
    /// </summary>
    static string Text(TextSession s) => string.Join("|", s.Story.Select(p => p.Text));

    [Fact]
    public void TypingSplittingAndDeleting_EditTheStory_TypingIsOneUndoStep()
    {
        var (d, s) = Frame();
        s.Type("Hello"); s.Type(" world");
        s.Move(CaretMove.WordLeft, false);
        s.Enter();
        // WordLeft puts the caret before "world", and Enter splits the paragraph there.
        Assert.Equal("Hello |world", Text(s));
        s.Backspace();                                 // joins the paragraphs again
        s.Move(CaretMove.StoryEnd, false);
        // A word backspace at the end removes "world" and keeps the space.
        s.Backspace(word: true);
        Assert.Equal("Hello ", Text(s));
        s.Move(CaretMove.StoryStart, false);
        s.DeleteForward();
        Assert.Equal("ello ", Text(s));
        // Four undos reverse the delete, the word backspace, the join and the split.
        for (var i = 0; i < 4; i++) d.Undo();
        Assert.Equal("Hello world", Text(s));
        d.Undo();                                      // both typed chunks were one step
        Assert.Equal("", Text(s));
    }

    [Fact]
    public void Format_AppliesToTheSelection_OrToWhatIsTypedNext()
    {
        var (_, s) = Frame("plain bold");
        // Setting the caret at 6 and extending it to 10 selects "bold".
        s.SetCaret(new TextPos(0, 6)); s.SetCaret(new TextPos(0, 10), extend: true);
        Assert.Equal("bold", s.SelectedText);
        s.Format("Bold", r => r with { Bold = true });
        // Formatting part of a run splits it, so only "bold" gets the new style.
        Assert.Equal(["plain ", "bold"], s.Story[0].Runs.Select(r => r.Text));
        Assert.True(s.Story[0].Runs[1].Style.Bold);
        s.SetCaret(new TextPos(0, 0));
        s.Format("Italic", r => r with { Italic = true });
        s.Type("X");
        // With no selection the format applies only to the next typed text. "X" is italic and the
        // existing run is not.
        Assert.True(s.Story[0].Runs[0].Style.Italic);
        Assert.False(s.Story[0].Runs[1].Style.Italic);
        s.SelectAll();
        s.SetHyperlink("https://example.org");
        Assert.Equal("https://example.org", s.CurrentLink?.Address);
        s.FormatParagraphs("Centre", p => p.Align = TextAlign.Center);
        // Paragraph formatting applies to each paragraph touched by the selection.
        Assert.Equal(TextAlign.Center, s.Story[0].Align);
    }

    [Fact]
    public void CellSession_TypesIntoTheCell_AndTheRowGrows()
    {
        var d = EditorDocument.New();
        var id = MoreOperations.InsertTable(d, d.Doc.Pages[0], In(1, 1, 2, 0.5), 2, 2);
        var row0 = ((TableElement)d.Find(id)).Rows[0].Height;
        var s = new TextSession(d, new CellTarget(id, 0, 1));
        s.Type(string.Join("\n", Enumerable.Repeat("line", 8)));
        var t = (TableElement)d.Find(id);
        // Each "\n" starts a new paragraph in the cell, so the eighth "line" is paragraph 7.
        Assert.Equal("line", t.Rows[0].Cells[1].Paragraphs[7].Text);
        Assert.True(t.Rows[0].Height > row0);
        // Typing into row 0 leaves the cell below it empty.
        Assert.Equal("", t.Rows[1].Cells[1].Paragraphs[0].Text);
        // CellAt takes points. One 9525 EMU step past the first column line, on the top row, lands
        // in cell (0, 1).
        Assert.Equal((0, 1), CellTarget.CellAt(t, SkiaPageRenderer.Pt(t.Bounds.X + t.ColumnWidths[0] + 9525), SkiaPageRenderer.Pt(t.Bounds.Y + 9525)));
    }

    [Fact]
    public void LinkedFrames_TypingInTheHeadFlowsIntoTheNextFrame()
    {
        var d = EditorDocument.New();
        var a = Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 1.5, 0.4));
        var b = Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 3, 3, 3));
        Operations.Link(d, a, b);
        var s = new TextSession(d, (TextFrameElement)d.Find(b));    // any frame of the chain edits the story
        // The session always edits from the head of the chain, even when opened on a later frame.
        Assert.Equal(a, s.HeadId);
        s.Type(string.Join("\n", Enumerable.Range(1, 6).Select(i => "para " + i)));
        var tail = d.Text.ParagraphsFor((TextFrameElement)d.Find(b));
        Assert.Equal("para 6", tail[^1].Text);
        Assert.True(d.Text.ParagraphsFor((TextFrameElement)d.Find(a)).Count < 6);
        // The head keeps only what fits, the rest flows on, so the head does not overflow.
        Assert.False(d.Text.Overflows((TextFrameElement)d.Find(a)));
    }
}
