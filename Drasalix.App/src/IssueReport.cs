using System.Diagnostics;
using System.IO.Compression;

namespace Drasalix.App;

/// <summary>
/// Hands addresses, folders and files to the system's own opener, and builds the problem report:
/// one .zip with the description, a screenshot, the log and, when asked, the publication, sent by
/// the user's mail program or web mail. Nothing is uploaded.
/// </summary>
public static class IssueReport
{
    /// <summary>Where problem reports go.</summary>
    public static string Address => AboutInfo.SupportEmail;

    /// <summary>What the user chose to send.</summary>
    public sealed record Contents(string Text, string? Reply, byte[]? Screenshot, bool WithLog, string DocName,
        Action<string>? AddDoc, string? ImportedFrom);

    /// <summary>Opens a web address, a mailto: link, a file or a folder with the program the system uses for it.</summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { AppLog.Write("Open " + url, e); }
    }

    public static void OpenFolder(string folder) => OpenUrl(folder);

    /// <summary>Shows the folder holding a file, with the file selected where the system can.</summary>
    public static void Reveal(string file)
    {
        try
        {
            if (OperatingSystem.IsWindows()) Process.Start("explorer.exe", "/select,\"" + file + "\"");
            else if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { "-R", file });
            else OpenFolder(Path.GetDirectoryName(file)!);
        }
        catch (Exception e) { AppLog.Write("Reveal " + file, e); }
    }

    /// <summary>Writes the report into the app's Reports folder and returns the .zip's path.</summary>
    public static string MakeZip(Contents c)
    {
        string folder = Path.Combine(AppData.Root, "Reports");
        Directory.CreateDirectory(folder);
        string zip = Path.Combine(folder, $"DrasaLix report {DateTime.Now:yyyy-MM-dd HHmmss}.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(archive.CreateEntry("description.txt").Open()))
                w.Write(c.Text + "\n\nReply to: " + (string.IsNullOrWhiteSpace(c.Reply) ? "(not given)" : c.Reply)
                        + "\nPublication: " + c.DocName + "\n\n" + AboutInfo.Details() + "\n");
            if (c.Screenshot != null)
                using (var s = archive.CreateEntry("screenshot.png").Open()) s.Write(c.Screenshot);
            if (c.WithLog)
                foreach (var log in new[] { AppLog.File, AppLog.File + ".old" }.Where(File.Exists))
                    archive.CreateEntryFromFile(log, Path.GetFileName(log));
            if (c.AddDoc != null)
            {
                string temp = Path.Combine(Path.GetTempPath(), "drasalix-report-" + Guid.NewGuid().ToString("N") + ".lish");
                try
                {
                    c.AddDoc(temp);
                    archive.CreateEntryFromFile(temp, Path.GetFileNameWithoutExtension(c.DocName) + ".lish");
                }
                finally { try { File.Delete(temp); } catch (Exception) { } }
                // The Publisher file it came from shows what the import made of it.
                if (c.ImportedFrom != null && File.Exists(c.ImportedFrom))
                    archive.CreateEntryFromFile(c.ImportedFrom, Path.GetFileName(c.ImportedFrom));
            }
        }
        return zip;
    }

    public static string Subject(string text)
    {
        string first = text.Split('\n')[0].Trim();
        return "DrasaLix problem: " + (first.Length > 60 ? first[..60] + "…" : first);
    }

    public static string Body(string text, string zip) =>
        text + "\n\nThe report " + Path.GetFileName(zip) + " is attached.\n\n" + AboutInfo.Details();

    /// <summary>
    /// Starts an email to <see cref="Address"/>. Through the mail program the report is attached
    /// (Apple Mail, or xdg-email elsewhere); web mail and the plain mailto: link cannot carry it, so
    /// `false` tells the caller the user must attach it.
    /// </summary>
    public static bool Email(string zip, string subject, string body, bool viaApp)
    {
        if (viaApp)
        {
            try
            {
                Process? p = null;
                if (OperatingSystem.IsMacOS())
                {
                    static string Q(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                    p = Process.Start("osascript", new[] { "-e",
                        "tell application \"Mail\"\n"
                        + $"set m to make new outgoing message with properties {{subject:{Q(subject)}, content:{Q(body)}, visible:true}}\n"
                        + $"tell m to make new to recipient with properties {{address:{Q(Address)}}}\n"
                        + $"tell content of m to make new attachment with properties {{file name:(POSIX file {Q(zip)})}} at after last paragraph\n"
                        + "activate\nend tell" });
                }
                else if (!OperatingSystem.IsWindows())
                    p = Process.Start("xdg-email", new[] { "--subject", subject, "--body", body, "--attach", zip, Address });
                // A mail program may keep its starter running; one that quits at once must have succeeded.
                if (p != null && (!p.WaitForExit(5000) || p.ExitCode == 0)) return true;
            }
            catch (Exception e) { AppLog.Write("Email with the mail program", e); }
        }
        OpenUrl($"mailto:{Address}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");
        return false;
    }
}
