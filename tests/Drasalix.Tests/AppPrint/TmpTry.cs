using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Drasalix.App;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Tests.App;
using Drasalix.Tests.AppChecker;
using Xunit;
namespace Drasalix.Tests.AppPrint;
public class TmpTry
{
    static object? Call(MainWindow w, string name, params object?[] args) =>
        typeof(MainWindow).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(w, args);
    static void Cap(Window w, string name) { Headless.Settle(); w.CaptureRenderedFrame()!.Save("/tmp/cp-try-" + name + ".png"); }
    [Fact]
    public void Try() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        var m = w.Model;
        Operations.InsertShape(m.Doc, m.Page, ShapeKind.Rectangle, new RectEmu(7_500_000, 914_400, 1_828_800, 914_400));
        Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(914_400, 914_400, 3_000_000, 600_000), "Welcom to the meeting");
        Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(914_400, 3_000_000, 3_000_000, 600_000), "");
        await Task.Delay(1300);
        Cap(w, "1-status-spelling");
        w.ShowDesignChecker(true);
        Cap(w, "2-checker");
        w.RibbonControl.SelectByName("Edit"); Headless.Settle();
        CheckerTests.Click(w, "Fonts");
        var dlg = CheckerTests.Dialog(w); Cap(dlg, "3-fonts"); dlg.Close(); Headless.Settle();
        w.RibbonControl.SelectByName("Page"); Headless.Settle();
        CheckerTests.Click(w, "Spot Colours");
        dlg = CheckerTests.Dialog(w); CheckerTests.Click(dlg, "Add Spot Colour"); Cap(dlg, "4-spot"); CheckerTests.Click(dlg, "OK");
        for (int i = 1; i < 8; i++) Operations.AddPage(m.Doc, i - 1);
        Headless.Press(w, Key.P, RawInputModifiers.Control);
        w.GetLogicalDescendants().OfType<RadioButton>().First(r => r.Content as string == "Booklet, side-fold").IsChecked = true;
        Cap(w, "5-print-booklet");
        Headless.Press(w, Key.Escape);
        var csv = "/tmp/cp-try-list.csv";
        File.WriteAllText(csv, "Name\n" + string.Concat(Enumerable.Range(1, 35).Select(i => $"Person {i}\n")));
        Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(91_440, 91_440, 2_000_000, 400_000), "«Name»");
        await (Task)Call(w, "LoadRecipients", csv, null, true)!;
        Call(w, "UseLabels", LabelSheet.All[0]);
        var preview = (Task)Call(w, "PreviewSheetAsync")!;
        await Task.Delay(300);
        dlg = CheckerTests.Dialog(w); Cap(dlg, "6-sheet-preview"); CheckerTests.Click(dlg, "Close"); await preview;
        var pack = (Task)Call(w, "SaveForCommercialPrinterAsync")!;
        await Task.Delay(300);
        dlg = CheckerTests.Dialog(w); Cap(dlg, "7-package"); CheckerTests.Click(dlg, "Choose Folder…");
        await Task.Delay(500); Headless.Settle();
        Cap(w, "8-after-package");
        w.CloseWithoutAsking = true; w.Close();
    });
}
