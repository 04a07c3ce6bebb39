/*
 * Covers editor features built on EditorDocument: starter designs and mail-merge starters, text
 * fitting, continued notices resolved in a print copy, HTML paste and list toggling. Positions
 * come from DocumentTests.In, which takes inches.
 */
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Xunit;
using static Drasalix.Tests.Editor.DocumentTests;

namespace Drasalix.Tests.Editor;

public class DesignTests
{
    [Fact]
    public void StarterDesignsAndMergeStarters_BuildPagesWithContent()
    {
        foreach (var design in StarterDesigns.All)
            Assert.All(design.Build().Doc.Pages, p => Assert.NotEmpty(p.Elements));
        foreach (var starter in Templates.All)
        {
            var d = starter.Build();
            Assert.Equal((starter.WidthEmu, starter.HeightEmu), (d.Doc.Pages[0].Width, d.Doc.Pages[0].Height));
            // Every field that a merge starter's text uses must appear in its Columns list, split
            // on comma and space.
            Assert.Subset(starter.Columns.Split(", ").ToHashSet(), MailMerge.FieldsUsed(d.Doc).ToHashSet());
        }
    }

    [Fact]
    public void TextFit_ShrinksOverflowingText_AndBestFitGrowsShortText()
    {
        var d = EditorDocument.New();
        var big = Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 2, 0.5), string.Join(" ", Enumerable.Repeat("word", 80)));
        // Eighty words cannot fit a 2 × 0.5 inch box, so shrinking changes the text and reports
        // true.
        Assert.True(TextFit.ShrinkOnOverflow(d, big));
        Assert.False(d.Text.Overflows((TextFrameElement)d.Find(big)));
        Assert.False(TextFit.ShrinkOnOverflow(d, big));                 // fits now: nothing to do
        var small = Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 3, 4, 2), "Hi");
        // BestFit raises the font size of a short text above 12 pt.
        Assert.True(TextFit.BestFit(d, small));
        Assert.True(((TextFrameElement)d.Find(small)).Paragraphs[0].Runs[0].Style.FontSizePt > 12);
    }

    [Fact]
    public void ContinuedNotices_NameThePartnerPage_WhenPrinted()
    {
        var d = EditorDocument.New();
        var a = Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 2, 0.5), string.Join(" ", Enumerable.Repeat("story", 80)));
        var p2 = Operations.AddPage(d, 0);
        var b = Operations.InsertTextBox(d, p2, In(1, 1, 3, 5));
        Operations.Link(d, a, b);
        // Set returns true only when it changes something, so the second identical call on b
        // returns false.
        Assert.True(ContinuedNotices.Set(d, a, from: false, on: true));
        Assert.True(ContinuedNotices.Set(d, b, from: true, on: true));
        Assert.False(ContinuedNotices.Set(d, b, from: true, on: true));
        // Notices are resolved in the print copy: a on page 1 names page 2, where b sits, and b
        // names page 1.
        var print = PrintPlanner.PrintCopy(d);
        string Notice(int page) => print.Pages[page].Elements.OfType<TextFrameElement>().Single(t => t.NoticeFor != null).Paragraphs[0].Text;
        Assert.Equal(ContinuedNotices.OnText + "2", Notice(0));
        Assert.Equal(ContinuedNotices.FromText + "1", Notice(1));
        Assert.True(ContinuedNotices.Set(d, a, from: false, on: false));
        Assert.False(ContinuedNotices.Has(d, a, from: false));
    }

    [Fact]
    public void HtmlPaste_KeepsBoldLinksAndParagraphs()
    {
        var basis = TextModel.DefaultStyle;
        // Paragraphs come from the <p> elements, and the bold text, the link target and the inline
        // colour become run styles.
        var paras = HtmlText.Parse("<html><body><!--StartFragment--><p>Plain <b>bold</b></p><p><a href=\"https://x.org\">link</a> <span style=\"color:#ff0000\">red</span></p><!--EndFragment--></body></html>", basis);
        Assert.Equal(["Plain bold", "link red"], paras.Select(p => p.Text));
        Assert.True(paras[0].Runs.Single(r => r.Text == "bold").Style.Bold);
        Assert.Equal("https://x.org", paras[1].Runs[0].Hyperlink);
        Assert.Equal(new Color(255, 0, 0), paras[1].Runs[^1].Style.Color);
        Assert.True(HtmlText.HasFormatting(paras, basis));
        // Plain text, compared with the same basis style, has no formatting.
        Assert.False(HtmlText.HasFormatting(HtmlText.Parse("just text", basis), basis));
    }

    [Fact]
    public void NumberingAndBullets_ToggleWithAHangingIndent()
    {
        var d = EditorDocument.New();
        var s = new TextSession(d, (TextFrameElement)d.Find(Operations.InsertTextBox(d, d.Doc.Pages[0], In(1, 1, 3, 2), "a\nb\nc")));
        s.SelectAll();
        s.ToggleNumbering();
        // Numbering labels each selected paragraph; toggling it again clears the label and sets
        // both indents to zero.
        Assert.Equal(["1.", "2.", "3."], s.Story.Select(p => p.ListBullet));
        s.ToggleNumbering();
        Assert.All(s.Story, p => Assert.Equal((null, 0L, 0L), (p.ListBullet, p.IndentLeft, p.IndentFirstLine)));
        // Bullets apply only to the paragraphs passed in, here the first two.
        MoreOperations.ToggleBullets(s.Story.Take(2));
        Assert.Equal(["•", "•", null], s.Story.Select(p => p.ListBullet));
    }
}
