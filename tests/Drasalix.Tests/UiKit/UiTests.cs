/*
 * Drives the app's dialogs and windows in a headless Avalonia session. Each test runs inside
 * Headless.Run, opens a window, triggers a dialog and inspects the owned windows and their
 * controls. Buttons are found by walking the logical tree and clicked by raising Click directly,
 * and Headless.Settle is called after actions that open flyouts or windows, before their content
 * is looked up.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Drasalix.App;
using Drasalix.Core.Ir;
using Drasalix.Tests.App;
using Xunit;

namespace Drasalix.Tests.UiKit;

public class UiTests
{
    /// <summary>
    /// Buttons come back in logical-tree order, which the tests index by position.
    /// </summary>
    static List<Button> ButtonsOf(Window dlg) => dlg.GetLogicalDescendants().OfType<Button>().ToList();

    /// <summary>
    /// Raising ClickEvent directly runs the click handlers without any pointer input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public void AskAnswersByItsButtonsAndEscIsCancel() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        // Two answers and no Cancel button (the uninstall's second question): Esc must not pick one.
        var keep = Ui.Ask(w, "Uninstall DrasaLix", "Also delete?", "Delete them", "Keep them", dangerous: true);
        // The dialog just opened is the window's most recently owned window.
        var dlg = w.OwnedWindows.Last();
        Assert.Equal(["Delete them", "Keep them"], ButtonsOf(dlg).Select(b => (string)b.Content!));
        // On a dangerous question the first answer is not the default button, so Enter does not
        // pick it.
        Assert.False(ButtonsOf(dlg)[0].IsDefault);
        dlg.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        // Escape ends the question with Cancel even though no Cancel button is shown.
        Assert.Equal(Ui.Answer.Cancel, await keep);

        var save = Ui.Ask(w, "DrasaLix", "Save changes?", "Save", "Don't Save", allowCancel: true);
        dlg = w.OwnedWindows.Last();
        // allowCancel adds a third button beside the two answers; the second one answers No.
        Assert.Equal(3, ButtonsOf(dlg).Count);
        Click(ButtonsOf(dlg)[1]);
        Assert.Equal(Ui.Answer.No, await save);

        // A lone Yes still comes with a way out.
        var replace = Ui.Ask(w, "Save as Template", "Replace it?", "Replace");
        dlg = w.OwnedWindows.Last();
        Assert.Equal(["Replace", "Cancel"], ButtonsOf(dlg).Select(b => (string)b.Content!));
        Click(ButtonsOf(dlg)[0]);
        Assert.Equal(Ui.Answer.Yes, await replace);
        w.Close();
    });

    [Fact]
    public void ColourPaletteOffersThePublicationsSpotInks() => Headless.Run(async () =>
    {
        var w = Headless.Open();
        // The colour (0, 0x5E, 0xB8) should show in the tip as #005EB8.
        w.Model.Doc.Doc.SpotColors.Add(new SpotColor { Name = "PANTONE 300 C", Color = new Color(0, 0x5E, 0xB8) });
        // Only a visible colour button is used, since hidden ones also sit in the visual tree.
        var button = w.GetVisualDescendants().OfType<ColorButton>().First(b => b.IsEffectivelyVisible);
        button.Flyout!.ShowAt(button);
        Headless.Settle();
        // Tooltips are collected from every control in the flyout, and controls without a string
        // tip are dropped.
        var tips = ((Flyout)button.Flyout).Content is Control panel
            ? panel.GetLogicalDescendants().OfType<Control>().Select(c => ToolTip.GetTip(c) as string).OfType<string>().ToList()
            : [];
        // The tip reads the ink's name, the spot-ink label, two spaces, then the hex in brackets.
        Assert.Contains("PANTONE 300 C (spot ink)  (#005EB8)", tips);
        w.Close();
    });

    [Fact]
    public void LockedWindowOffersTheGuideAndSaysWhenThereIsNoInstaller() => Headless.Run(async () =>
    {
        var locked = new DamagedInstallWindow("The application files have been modified.");
        locked.Show();
        Headless.Settle();
        Click(ButtonsOf(locked).First(b => (string)b.Content! == "Help"));
        // Help opens a HelpWindow owned by the locked window.
        Assert.Contains(locked.OwnedWindows, o => o is HelpWindow);
        Click(ButtonsOf(locked).First(b => (string)b.Content! == "Uninstall DrasaLix…"));
        Headless.Settle();
        // With no installer present, the uninstall button opens a note instead, found as the last
        // owned window.
        var note = locked.OwnedWindows.Last();
        Assert.Equal("Uninstall DrasaLix", note.Title);
        Assert.Contains("nothing to uninstall", note.GetLogicalDescendants().OfType<SelectableTextBlock>().Single().Text);
        locked.Close();
    });
}
