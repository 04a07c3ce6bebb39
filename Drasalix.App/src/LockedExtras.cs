using Avalonia.Controls;

namespace Drasalix.App;

/// <summary>The buttons the locked windows (licence, damaged install) offer beside Quit: the guide,
/// and uninstalling, which needs no main window.</summary>
public static class LockedExtras
{
    public static Control HelpButton(Window owner) =>
        Ui.Btn("Help", () => new HelpWindow().Show(owner), "Open the DrasaLix user guide");

    public static Control UninstallButton(Window owner) =>
        Ui.Btn("Uninstall DrasaLix…", () => _ = UninstallAsync(owner), "Remove DrasaLix from this computer");

    /// <summary>The main window's uninstall questions, with no publication open to save first.</summary>
    private static async Task UninstallAsync(Window owner)
    {
        if (Uninstaller.Target() == null)
        {
            await Ui.Info(owner, "Uninstall DrasaLix",
                "This copy of DrasaLix was not installed with the installer, so there is nothing to uninstall.");
            return;
        }
        if (await Ui.Ask(owner, "Uninstall DrasaLix",
                "Remove DrasaLix from this computer? Your documents and original Publisher files are not touched.",
                "Uninstall", null, dangerous: true) != Ui.Answer.Yes) return;
        var keep = await Ui.Ask(owner, "Uninstall DrasaLix",
            "Also delete the autosave recovery copies, recent files and settings?",
            "Delete them", "Keep them", dangerous: true);
        if (keep == Ui.Answer.Cancel) return;
        var startError = Uninstaller.Start(keep == Ui.Answer.Yes);
        if (startError != null)
        {
            await Ui.Info(owner, "Uninstall DrasaLix", startError);
            return;
        }
        Environment.Exit(0);
    }
}
