using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Drasalix.Core.Licensing;

/// <summary>
/// This computer's code: a fingerprint of the operating system's machine identifier, shown as
/// four groups of five letters and digits (ABCDE-FGHJK-LMNPQ-RSTUV). It says nothing about the
/// person.
/// </summary>
public static class MachineId
{
    // No 0/O or 1/I, so the code can be read out without confusion.
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string Code()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("drasalix-machine\n" + Source()));
        var sb = new StringBuilder();
        for (var i = 0; i < 20; i++)
        {
            if (i > 0 && i % 5 == 0) sb.Append('-');
            sb.Append(Alphabet[hash[i] % Alphabet.Length]);
        }
        return sb.ToString();
    }

    /// <summary>The platform's own stable identifier; the machine's name when none can be read.</summary>
    static string Source()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0) return guid;
            }
            else if (OperatingSystem.IsMacOS())
            {
                using var p = Process.Start(new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
                    { RedirectStandardOutput = true, UseShellExecute = false })!;
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                var line = output.Split('\n').FirstOrDefault(l => l.Contains("IOPlatformUUID"));
                if (line != null) return line.Split('"')[^2];
            }
            else
            {
                foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (File.Exists(f) && File.ReadAllText(f).Trim() is { Length: > 0 } id) return id;
            }
        }
        catch (Exception)
        {
            // Falls back to the name below.
        }
        return Environment.MachineName;
    }
}
