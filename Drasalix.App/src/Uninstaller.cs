using System;
using System.Diagnostics;
using System.IO;

namespace Drasalix.App;

/// <summary>Removes the installed copy of DrasaLix, and can take the account's saved settings
/// and app data with it.</summary>
public static class Uninstaller
{
    /// <summary>What to uninstall: Windows' <c>Uninstall.exe</c> beside the program, or on macOS
    /// the installed copy's bundle; null when there is none.</summary>
    public static string? Target()
    {
        if (OperatingSystem.IsWindows())
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "Uninstall.exe");
            return File.Exists(exe) ? exe : null;
        }
        return OperatingSystem.IsMacOS() ? BundleOf(AppContext.BaseDirectory) : null;
    }

    /// <summary>The <c>.app</c> directory enclosing a path - <c>/Applications/DrasaLix.app/Contents/MacOS/</c>
    /// is the bundle <c>/Applications/DrasaLix.app</c>; null
    /// when the path is not inside one (a dev build running under <c>dotnet run</c>).</summary>
    public static string? BundleOf(string path)
    {
        // Trailing separators are trimmed so a directory path ending in a slash still reports its
        // own name rather than an empty one.
        var dir = new DirectoryInfo(path.TrimEnd('/', '\\'));
        // Walks up to the first ancestor whose name ends in ".app", in any case; reaching the root
        // gives null.
        while (dir is not null && !dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            dir = dir.Parent;
        return dir?.FullName;
    }

    /// <summary>Starts the uninstaller on Windows; elsewhere moves the installed copy to the Trash
    /// and takes it out of the Dock.</summary>
    /// <returns>An error to show, or null when nothing went wrong.</returns>
    public static string? Start(bool removeUserData)
    {
        var target = Target();
        // A null target stops here before anything is removed, including user data.
        if (target is null) return "This copy of DrasaLix was not installed with the installer, so there is nothing to uninstall.";
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            else
            {
                // The Trash, not rm: the removed copy stays recoverable.
                var trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Trash");
                Directory.CreateDirectory(trash);
                var name = Path.GetFileName(target);
                var into = Path.Combine(trash, name);
                // When the Trash already holds a bundle of that name, a time-of-day suffix keeps
                // the move from failing.
                if (Directory.Exists(into))
                    into = Path.Combine(trash, Path.GetFileNameWithoutExtension(name) + " " + DateTime.Now.ToString("HH.mm.ss") + ".app");
                // Directory.Move throws if the move cannot be made, and the outer catch turns that
                // into the message shown.
                Directory.Move(target, into);
                RemoveFromDock();
            }
            if (removeUserData)
            {
                // The preference files are not under the app data folder.
                if (OperatingSystem.IsMacOS())
                    RemovePreferenceFiles();
                // A failure here is logged only, so the uninstall still reports success once the
                // app itself is gone.
                try { if (Directory.Exists(AppData.Root)) Directory.Delete(AppData.Root, recursive: true); }
                catch (Exception ex) { AppLog.Write("Removing app data", ex); }   // the app is gone; a leftover folder is the user's to delete
            }
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Write("Uninstall", ex);
            return "DrasaLix could not be uninstalled: " + ex.Message;
        }
    }

    /// <summary>Takes the installed copy's entry out of the account's Dock, through an exported
    /// copy of the Dock's list that is edited and imported back.</summary>
    private static void RemoveFromDock()
    {
        try
        {
            var file = Path.Combine(Path.GetTempPath(), $"drasalix-dock-{Guid.NewGuid():N}.plist");
            // A non-zero exit leaves the Dock untouched.
            if (Run("/usr/bin/defaults", "export", "com.apple.dock", file) != 0) return;
            // The list is imported and the Dock restarted only when an entry was actually removed.
            if (RemoveDockEntries(file) && Run("/usr/bin/defaults", "import", "com.apple.dock", file) == 0)
                Run("/usr/bin/killall", "Dock");   // the Dock re-reads its list only when asked; without this the icon stays until the next login
            File.Delete(file);
        }
        catch (Exception ex) { AppLog.Write("Removing the Dock shortcut", ex); }
    }

    /// <summary>DrasaLix's bundle identifiers, the current one and an earlier one.</summary>
    private static readonly string[] BundleIds = ["com.calmenix.drasalix", "com.calmenix.pubmigx"];

    /// <summary>Removes DrasaLix's entries from a plist the Dock's own
    /// <c>defaults export</c> wrote, returning whether anything was removed. Entries without a
    /// bundle identifier, and those of other applications, stay untouched.</summary>
    public static bool RemoveDockEntries(string dockPlist)
    {
        var removed = false;
        foreach (var list in new[] { "persistent-apps", "persistent-others" })
        {
            // i advances only past entries that are kept; the loop ends when no entry exists at
            // index i.
            for (var i = 0; ; )
            {
                var id = Output("/usr/libexec/PlistBuddy",
                    "-c", $"Print :{list}:{i}:tile-data:bundle-identifier", dockPlist);
                if (id is null)
                {
                    if (Output("/usr/libexec/PlistBuddy", "-c", $"Print :{list}:{i}", dockPlist) is null) break;
                    i++;
                    continue;   // not an application entry (folders, separators); no identifier, keep it
                }
                // The output ends in a newline, hence the trim before comparing.
                if (Array.IndexOf(BundleIds, id.Trim()) >= 0)
                {
                    Run("/usr/libexec/PlistBuddy", "-c", $"Delete :{list}:{i}", dockPlist);   // later entries shift up; i stays valid
                    removed = true;
                }
                else i++;
            }
        }
        return removed;
    }

    /// <summary>Deletes the account's preference files for DrasaLix's bundle identifiers.</summary>
    private static void RemovePreferenceFiles()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Preferences");
        foreach (var id in BundleIds)
        {
            // Each file is tried on its own, so one failure doesn't stop the rest; a missing file
            // is no error for File.Delete.
            try { File.Delete(Path.Combine(dir, id + ".plist")); }
            catch (Exception ex) { AppLog.Write("Removing preferences", ex); }
        }
    }

    /// <summary>
    /// Exit code only; the output is read and discarded.
    /// </summary>
    private static int Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe, args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();   // before WaitForExit, or a full pipe hangs the wait
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>A command's standard output, or null when it did not run to success.</summary>
    private static string? Output(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe, args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // Read to the end before waiting, for the same reason as in Run.
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode == 0 ? text : null;
    }
}
