using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Drasalix.App;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Tests.App;
using Xunit;

namespace Drasalix.Tests.AppChecker;

public class CheckerTests
{
    /// <summary>Clicks the button showing <paramref name="text"/> (as its content or in it) under <paramref name="root"/>.</summary>
    internal static void Click(ILogical root, string text)
    {
        // Matches a string content exactly, or a TextBlock anywhere in a content tree; Prepend
        // also tests the content itself. First throws when no button matches.
        var button = root.GetLogicalDescendants().OfType<Button>().First(b => b.Content is string s ? s == text
            : b.Content is ILogical c && c.GetLogicalDescendants().Prepend(c).OfType<TextBlock>().Any(t => t.Text == text));
        // Raising ClickEvent runs the handlers without pointer input; Settle then runs the work
        // they dispatch.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Headless.Settle();
    }

    /// <summary>The dialog the window has open, once it is shown.</summary>
    internal static Window Dialog(MainWindow w)
    {
        Headless.Settle();
        // Settle first so a dialog opened by the last step is in OwnedWindows; the newest one is
        // last.
        return w.OwnedWindows.Last();
    }

    static void Close(MainWindow w) { w.CloseWithoutAsking = true; w.Close(); }

    [Fact]
    public void PaneListsAnOffPageShapeAndItsFixMovesItOntoThePage() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        // The shape runs from x 7,500,000 to 9,328,800 EMU, so only its left part can lie on the
        // page.
        var off = Operations.InsertShape(m.Doc, m.Page, ShapeKind.Rectangle, new RectEmu(7_500_000, 914_400, 1_828_800, 914_400));
        w.ShowDesignChecker(true);
        Headless.Settle();
        var issue = Assert.Single(w.CheckerIssues, i => i.ElementId == off);
        Assert.Equal(CheckKind.ObjectPartiallyOffPage, issue.Kind);
        Click(w, issue.FixLabel!);
        Assert.True(m.Doc.Find(off)!.Bounds.Right <= m.Page.Width);
        Assert.DoesNotContain(w.CheckerIssues, i => i.ElementId == off);
        Close(w);
    });

    [Fact]
    public void StatusCountRisesAfterAnEditAndFallsAfterUndo() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        // The count is read 1.3 s after the change, then settled, so a deferred recount has had
        // time to land.
        async Task Later() { await Task.Delay(1_300); Headless.Settle(); }
        var before = w.DesignProblemCount;
        // An empty text box is one more problem.
        Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(914_400, 914_400, 2_000_000, 600_000), "");
        await Later();
        Assert.Equal(before + 1, w.DesignProblemCount);
        // The label drops the plural "s" only when the new count is 1, which is when before is 0.
        Assert.Contains(w.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == $"⚠ {before + 1} design problem" + (before == 0 ? "" : "s"));
        m.Doc.Undo();
        await Later();
        Assert.Equal(before, w.DesignProblemCount);
        Close(w);
    });

    [Fact]
    public void MisspeltWordIsMarkedAndItsSuggestionReplacesIt() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        var id = Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(914_400, 914_400, 3_000_000, 600_000), "Welcom to the meeting");
        Headless.Settle();
        // A right click on the word finds its squiggle; the menu's first suggestion replaces it.
        var at = Headless.At(w, 90, 86);
        w.MouseDown(at, MouseButton.Right);
        w.MouseUp(at, MouseButton.Right);
        Headless.Settle();
        Assert.Equal("Welcom", w.Surface.SpellHit?.Word.Word);
        // ContextMenuFor is non-public, so reflection builds the menu a right click on the surface
        // would show.
        var menu = (ContextMenu)typeof(MainWindow).GetMethod("ContextMenuFor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(w, [w.Surface])!;
        var fix = menu.ItemsSource!.OfType<MenuItem>().First();
        Assert.Equal("Welcome", fix.Header);
        fix.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Headless.Settle();
        Assert.Equal("Welcome to the meeting", ((TextFrameElement)m.Doc.Find(id)!).Paragraphs[0].Text);
        Close(w);
    });

    [Fact]
    public void ReplacingAFontChangesEveryRunThatUsedIt() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        var a = Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(914_400, 914_400, 3_000_000, 600_000), "One");
        var b = Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(914_400, 2_000_000, 3_000_000, 600_000), "Two");
        // A lambda, so each call rereads both elements after the replacement.
        var runs = () => new[] { a, b }.SelectMany(id => ((TextFrameElement)m.Doc.Find(id)!).Paragraphs.SelectMany(p => p.Runs)).ToList();
        var from = runs()[0].Style.FontFamily;
        Assert.All(runs(), r => Assert.Equal(from, r.Style.FontFamily));
        w.RibbonControl.SelectByName("Edit");
        Headless.Settle();
        Click(w, "Fonts");
        var dlg = Dialog(w);
        Click(dlg, from);
        var with = dlg.GetLogicalDescendants().OfType<ComboBox>().Single();
        // Any font other than the current one, so the change can be seen in every run.
        var to = with.ItemsSource!.OfType<string>().First(f => f != from);
        with.SelectedItem = to;
        Click(dlg, "Use this font instead");
        Assert.All(runs(), r => Assert.Equal(to, r.Style.FontFamily));
        dlg.Close();
        Close(w);
    });

    [Fact]
    public void SpotColourAddedInTheDialogIsStoredInTheDocument() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        w.RibbonControl.SelectByName("Page");
        Headless.Settle();
        Click(w, "Spot Colours");
        var dlg = Dialog(w);
        Click(dlg, "Add Spot Colour");
        Click(dlg, "OK");
        var ink = Assert.Single(m.Doc.Doc.SpotColors);
        Assert.Equal("Spot 1", ink.Name);
        // The added colour counts as unsaved work.
        Assert.True(m.Doc.Dirty);
        Close(w);
    });
}
