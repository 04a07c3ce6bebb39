using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Drasalix.App;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using SkiaSharp;
using Xunit;

namespace Drasalix.Tests.App;

public class WindowTests
{
    [Fact]
    public void OpensWithItsRibbonTabsAndThePage() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        // Each tab is selected and then read back, so a name that SelectByName ignores fails here
        // rather than passing silently.
        foreach (var tab in new[] { "Home", "Edit", "Insert", "Page", "Mail Merge", "View" })
        {
            w.RibbonControl.SelectByName(tab);
            Assert.Equal(tab, w.RibbonControl.Selected?.Name);
        }
        // The contextual tabs wait for a selection.
        w.RibbonControl.SelectByName("Format");
        // Selecting the hidden Format tab changes nothing, so View, the last tab chosen, is still
        // the selected one.
        Assert.Equal("View", w.RibbonControl.Selected?.Name);
        // The page is drawn white on the grey workspace.
        using var frame = SKBitmap.Decode(Headless.Capture(w, "window"));
        // 306, 396 is half of 612 by 792, the middle of a letter page in points; the pixel is read
        // from the capture at the point At returns.
        var mid = Headless.At(w, 306, 396);
        Assert.Equal(SKColors.White, frame.GetPixel((int)mid.X, (int)mid.Y));
        w.Close();
    });

    [Fact]
    public void TextBoxIsDrawnTypedFormattedAndUndone() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        Headless.Press(w, Key.T, RawInputModifiers.Control);
        Headless.Drag(w, Headless.At(w, 72, 72), Headless.At(w, 300, 160));
        Assert.NotNull(m.Editing);
        // Expected text: "Helo", Left, "l" gives "Hello"; End, "!", Back removes the "!"; Enter
        // and "World" add a line; Up, Home, Delete remove the "H", leaving "ello" and "World".
        Headless.Type(w, "Helo");
        Headless.Press(w, Key.Left);
        Headless.Type(w, "l");
        Headless.Press(w, Key.End);
        Headless.Type(w, "!");
        Headless.Press(w, Key.Back);
        Headless.Press(w, Key.Enter);
        Headless.Type(w, "World");
        Headless.Press(w, Key.Up);
        Headless.Press(w, Key.Home);
        Headless.Press(w, Key.Delete);
        var box = (TextFrameElement)m.SelectedElements.Single();
        // A local function, so each call reads the document as it is after the latest edits.
        string[] Text() => m.Doc.Text.HeadOf(box).Paragraphs.Select(p => p.Text).ToArray();
        Assert.Equal(["ello", "World"], Text());

        Headless.Press(w, Key.A, RawInputModifiers.Control);
        Headless.Press(w, Key.B, RawInputModifiers.Control);
        bool Bold() => ((TextFrameElement)m.Doc.Find(box.Id)!).Paragraphs.SelectMany(p => p.Runs).All(r => r.Style.Bold);
        Assert.True(Bold());
        // One undo takes back only the bold, leaving the typing before it in place.
        Headless.Press(w, Key.Z, RawInputModifiers.Control);
        Assert.False(Bold());
        Assert.Equal(["ello", "World"], Text());

        // Esc stops typing and keeps the box selected; Enter types into it again.
        Headless.Press(w, Key.Escape);
        Assert.Null(m.Editing);
        Assert.Equal(box.Id, m.Selection.Single());
        Headless.Press(w, Key.Enter);
        Assert.NotNull(m.Editing);

        // Ctrl on the only selected box takes it out of the selection; dragging on moves nothing.
        Headless.Press(w, Key.Escape);
        var before = m.Doc.Find(box.Id)!.Bounds;
        var errors = new List<Exception>();
        AppLog.ErrorShown += errors.Add;
        w.MouseDown(Headless.At(w, 150, 100), MouseButton.Left, RawInputModifiers.Control);
        w.MouseMove(Headless.At(w, 200, 140), RawInputModifiers.Control);
        w.MouseUp(Headless.At(w, 200, 140), MouseButton.Left, RawInputModifiers.Control);
        Assert.Empty(m.Selection);
        // Settle runs queued work before unsubscribing, so an error raised late by the drag is
        // still collected.
        Headless.Settle();
        AppLog.ErrorShown -= errors.Add;
        Assert.Empty(errors);
        Assert.Equal(before, m.Doc.Find(box.Id)!.Bounds);
        // The typed text leaves unsaved work, so the close prompt is skipped.
        w.CloseWithoutAsking = true;
        w.Close();
    });

    [Fact]
    public void ZoomAndWholePageChangeTheZoom() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        var start = m.Zoom;
        Headless.Press(w, Key.OemPlus, RawInputModifiers.Control);
        // One Ctrl+plus step multiplies the zoom by 1.25; compared to 6 decimal places to allow
        // for floating point.
        Assert.Equal(start * 1.25, m.Zoom, 6);
        Headless.Press(w, Key.L, RawInputModifiers.Control | RawInputModifiers.Shift);
        // Whole page: the page's height just fits the view.
        var view = w.Surface.FindAncestorOfType<ScrollViewer>()!.Viewport;
        var top = w.Surface.ToDip(0, 0).Y;
        // Page.Height is in EMU; 12,700 EMU make a point, so 10,058,400 EMU gives 792 pt.
        var bottom = w.Surface.ToDip(0, m.Page.Height / 12700f).Y;
        // The 0.8 lower bound leaves room for a margin around the fitted page.
        Assert.InRange(bottom - top, view.Height * 0.8, view.Height);
        w.Close();
    });

    [Fact]
    public void PageUpAndPageDownChangeThePage() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        // Settle lets the window see the added page before the keys are pressed.
        Operations.AddPage(m.Doc, 0);
        Headless.Settle();
        Headless.Press(w, Key.PageDown);
        Assert.Equal(1, m.PageIndex);
        Headless.Press(w, Key.PageDown);
        // PageDown on the last page stays at index 1 rather than wrapping.
        Assert.Equal(1, m.PageIndex);
        Headless.Press(w, Key.PageUp);
        Assert.Equal(0, m.PageIndex);
        w.CloseWithoutAsking = true;
        w.Close();
    });
}
