/*
 * Exercises the document model: JSON round trips of each element kind, the normalizer's flattening
 * of pages, continued-notice page numbers, text-wrap areas and arc-to-cubic conversion. Each test
 * builds a small PubDocument or element in memory, mostly with the Frame helper, and asserts on
 * the result of one engine call.
 */
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Xunit;

namespace Drasalix.Tests.Core;

public class IrTests
{
    /// <summary>
    /// Builds a text frame holding one paragraph with one run, 1000 EMU tall at y 0.
    /// </summary>
    static TextFrameElement Frame(string id, string text, long x = 0, long w = 1000) => new()
    {
        Id = id, Bounds = new RectEmu(x, 0, w, 1000),
        Paragraphs = { new Paragraph { Runs = { new Run { Text = text } } } },
    };

    [Fact]
    public void JsonRoundTripKeepsElementKindsAndIsDeterministic()
    {
        var doc = new PubDocument { Pages = { new Page { Id = "p", Width = 10, Height = 20, Elements =
        {
            Frame("t", "Hello"),
            new ShapeElement { Id = "s", Fill = new Fill { Color = new Color(1, 2, 3) },
                Stroke = new Stroke { Dashed = true }, Path = { PathCommand.Move(0, 0), PathCommand.Line(5, 5), PathCommand.Close() } },
            new GroupElement { Id = "g", Children = { new ImageElement { Id = "i", ResourceId = "r" } } },
        } } } };
        var json = PubIrJson.Serialize(doc);
        var back = PubIrJson.Deserialize(json);
        // Serialising the read-back document must give the same string, which shows the output is
        // deterministic and that the round trip loses nothing.
        Assert.Equal(json, PubIrJson.Serialize(back));
        var els = back.Pages[0].Elements;
        Assert.Equal("Hello", Assert.IsType<TextFrameElement>(els[0]).Paragraphs[0].Text);
        var shape = Assert.IsType<ShapeElement>(els[1]);
        Assert.Equal(new Color(1, 2, 3), shape.Fill.Color);
        // Dashed = true is read back through EffectiveDash as DashStyle.Dash.
        Assert.Equal(DashStyle.Dash, shape.Stroke.EffectiveDash);
        Assert.IsType<ImageElement>(Assert.IsType<GroupElement>(els[2]).Children[0]);
    }

    [Fact]
    public void NormalizerPromotesMastersBakesNumbersStampsIdsAndMergesRuns()
    {
        // The master's frame carries the page-number token, which the normalizer bakes separately
        // for each page, giving "Page 1" and "Page 2".
        var master = new Page { Id = "m", Elements = { Frame("mf", "Page " + PageNumbers.Token) } };
        var body = Frame("a", "x");
        body.Paragraphs[0].Runs.Add(new Run { Text = "y" });
        // The three runs "x", "y" and "" should merge into a single "xy" run.
        body.Paragraphs[0].Runs.Add(new Run { Text = "" });
        body.NextFrameId = "b";
        var hidden = Frame("h", "gone");
        hidden.Hidden = true;
        var doc = new PubDocument
        {
            MasterPages = { master },
            Pages = { new Page { MasterPageId = "m", Elements = { body, hidden } },
                      new Page { MasterPageId = "m", Elements = { Frame("b", "z") } } },
        };
        Normalizer.Normalize(doc);
        // Masters are removed once their elements are copied onto each page ahead of the page's
        // own elements. The hidden frame is dropped, leaving two frames on page 1.
        Assert.Empty(doc.MasterPages);
        var p1 = doc.Pages[0].Elements.Cast<TextFrameElement>().ToList();
        Assert.Equal(["Page 1", "xy"], p1.Select(f => f.Paragraphs[0].Text));
        Assert.Single(p1[1].Paragraphs[0].Runs);
        Assert.Equal("Page 2", ((TextFrameElement)doc.Pages[1].Elements[0]).Paragraphs[0].Text);
        // Ids are stamped as p{page}-e{position}, both counted from 1. The body frame is second on
        // page 1. Frame b is second on page 2, after the master's copy, so it becomes p2-e2 and
        // the link is rewritten to match.
        Assert.Equal("p1-e2", p1[1].Id);
        Assert.Equal("p2-e2", p1[1].NextFrameId);
    }

    [Fact]
    public void NoticeWithAnUnresolvedJumpLosesItsText()
    {
        var a = Frame("a", "start");
        var notice = Frame("n", "Continued on page " + PageNumbers.NextToken);
        notice.NoticeFor = "a";
        var doc = new PubDocument { Pages = { new Page { Elements = { a, notice } } } };
        // While a has no link, the next-page token cannot resolve and the notice text becomes
        // empty.
        Assert.Equal("", PageNumbers.SubstituteNotice(notice.Paragraphs, doc, "a")[0].Text);
        a.NextFrameId = "b";
        doc.Pages.Add(new Page { Elements = { Frame("b", "more") } });
        // Once a links to b on the second page, the token resolves to 2.
        Assert.Equal("Continued on page 2", PageNumbers.SubstituteNotice(notice.Paragraphs, doc, "a")[0].Text);
    }

    [Fact]
    public void WrapAreasFollowTheMarginTopBottomAndOverlapRules()
    {
        var frame = Frame("f", "text", 0, 1_000_000);
        frame.Bounds = new RectEmu(0, 0, 1_000_000, 1_000_000);
        var pic = new ImageElement { Bounds = new RectEmu(800_000, 100_000, 100_000, 100_000), Wrap = WrapMode.Around };
        // With Around, the area is the picture's bounds grown by DefaultMargin on every side.
        Assert.Equal(new RectEmu(800_000 - TextWrap.DefaultMargin, 100_000 - TextWrap.DefaultMargin,
            100_000 + 2 * TextWrap.DefaultMargin, 100_000 + 2 * TextWrap.DefaultMargin), TextWrap.AreaFor(pic, frame));
        pic.Wrap = WrapMode.TopBottom;
        // TopBottom keeps the picture's vertical band but spans the frame's whole width.
        Assert.Equal(0, TextWrap.AreaFor(pic, frame)!.Value.X);
        Assert.Equal(1_000_000, TextWrap.AreaFor(pic, frame)!.Value.Width);
        pic.Bounds = new RectEmu(0, 0, 900_000, 900_000);
        // A picture covering 900,000 of the frame's 1,000,000 EMU in each direction yields no
        // area.
        Assert.Null(TextWrap.AreaFor(pic, frame));
        pic.Bounds = new RectEmu(0, 0, 1000, 1000);
        var page = new Page { Elements = { frame, pic } };
        // With the picture after the frame in Elements, the frame gets one derived area. Reversed,
        // so the picture comes first, the frame gets none.
        TextWrap.Apply(page);
        Assert.Single(frame.WrapDerived!);
        page.Elements.Reverse();
        TextWrap.Apply(page);
        Assert.Null(frame.WrapDerived);
    }

    [Fact]
    public void ArcsBecomeCubicsEndingOnTheArcsEndpoint()
    {
        var arc = new PathCommand { Op = PathOp.ArcTo, X = 200, Y = 0, Rx = 100, Ry = 100, Sweep = true };
        var cubics = ArcConverter.ToCubics(0, 0, arc);
        // A half circle from (0,0) to (200,0) with radius 100 is split into two cubic segments.
        Assert.Equal(2, cubics.Count);
        Assert.All(cubics, c => Assert.Equal(PathOp.CubicTo, c.Op));
        Assert.Equal((200L, 0L), (cubics[^1].X, cubics[^1].Y));
        // Zero radii turn the arc into a straight line.
        Assert.Equal(PathOp.LineTo, ArcConverter.ToCubics(0, 0, new PathCommand { Op = PathOp.ArcTo, X = 5, Y = 5 })[0].Op);
        var path = ArcConverter.WithoutArcs([PathCommand.Move(0, 0), arc]);
        Assert.DoesNotContain(path, c => c.Op == PathOp.ArcTo);
    }
}
