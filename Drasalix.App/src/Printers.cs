using System.Diagnostics;
using Drasalix.Editor;

namespace Drasalix.App;

/// <summary>The printers of this computer. Windows prints through <see cref="WindowsPrinting"/> to its default
/// printer; elsewhere the print-ready PDF goes to the system's print spooler with its own commands (lpstat, lp).</summary>
public static class Printers
{
    /// <summary>Whether this computer can print from DrasaLix directly.</summary>
    public static bool Supported => OperatingSystem.IsWindows() || Find("lp") != null;

    /// <summary>The printers to choose from, the default one first.</summary>
    public static List<string> List()
    {
        if (OperatingSystem.IsWindows())
            return WindowsPrinting.DefaultPrinter() is { } only ? [only] : [];
        if (Find("lpstat") == null) return [];
        var names = Lines(Run("lpstat", "-e").Output).ToList();
        // "system default destination: NAME" puts that printer first.
        var deflt = Run("lpstat", "-d").Output.Split(':', 2) is [_, var name] ? name.Trim() : null;
        if (deflt != null && names.Remove(deflt)) names.Insert(0, deflt);
        return names;
    }

    /// <summary>The spooler's paper name for a sheet of w × h points, either way round; any other size as a custom one.</summary>
    public static string Media(float w, float h)
    {
        var (a, b) = (Math.Min(w, h), Math.Max(w, h));
        foreach (var (name, pw, ph) in new[] { ("Letter", 612f, 792f), ("Legal", 612f, 1008f), ("Tabloid", 792f, 1224f),
                     ("A4", 595.3f, 841.9f), ("A3", 841.9f, 1190.6f), ("A5", 419.5f, 595.3f) })
            if (Math.Abs(a - pw) < 2 && Math.Abs(b - ph) < 2) return name;
        return $"Custom.{Math.Round(w)}x{Math.Round(h)}";
    }

    /// <summary>Sends a PDF to a printer; returns why it failed, or null when the spooler took it.</summary>
    public static string? Print(string pdf, string printer, int copies, PrintSides sides, string media)
    {
        var side = sides switch
        {
            PrintSides.BothSidesLongEdge => "two-sided-long-edge",
            PrintSides.BothSidesShortEdge => "two-sided-short-edge",
            _ => "one-sided",
        };
        var (code, output, error) = Run("lp", "-d", printer, "-n", Math.Clamp(copies, 1, 999).ToString(),
            "-o", "media=" + media, "-o", "sides=" + side, "-t", Path.GetFileNameWithoutExtension(pdf), "--", pdf);
        return code == 0 ? null : (error.Trim() is { Length: > 0 } e ? e : output.Trim() is { Length: > 0 } o ? o : $"lp ended with code {code}.");
    }

    static IEnumerable<string> Lines(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The full path of a command on the PATH, or null.</summary>
    static string? Find(string command) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d, command)).FirstOrDefault(File.Exists);

    static (int Code, string Output, string Error) Run(string exe, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            // Both streams are read before waiting, or a full pipe hangs the wait.
            var error = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, error.Result);
        }
        catch (Exception ex) { return (-1, "", ex.Message); }
    }
}
