using Microsoft.Win32;

namespace Drasalix.Core.Licensing;

/// <summary>
/// Trial state kept in a registry value (Windows only), e.g. "HKCU\Software\Drasalix\TrialState".
/// Elsewhere, or when the registry refuses, the copy is absent.
/// </summary>
public sealed class RegistryTrialLocation : ITrialLocation
{
    private readonly string keyPath;
    private readonly string valueName;

    public RegistryTrialLocation(string keyPath, string valueName)
    {
        this.keyPath = keyPath;
        this.valueName = valueName;
    }

    // The hive is named by the path's first part; the rest is the subkey.
    (RegistryKey? hive, string sub) Split()
    {
        if (!OperatingSystem.IsWindows()) return (null, "");
        var i = keyPath.IndexOf('\\');
        var sub = i < 0 ? "" : keyPath[(i + 1)..];
        return (keyPath[..(i < 0 ? keyPath.Length : i)].ToUpperInvariant()) switch
        {
            "HKCU" or "HKEY_CURRENT_USER" => (Registry.CurrentUser, sub),
            "HKLM" or "HKEY_LOCAL_MACHINE" => (Registry.LocalMachine, sub),
            _ => (null, sub),
        };
    }

    public string? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var (hive, sub) = Split();
            using var key = hive?.OpenSubKey(sub);
            return key?.GetValue(valueName) as string;
        }
        catch (Exception) { return null; }
    }

    public void Write(string text)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var (hive, sub) = Split();
            using var key = hive?.CreateSubKey(sub);
            key?.SetValue(valueName, text);
        }
        catch (Exception)
        {
            // Not writable here; the other locations still hold the state.
        }
    }
}
