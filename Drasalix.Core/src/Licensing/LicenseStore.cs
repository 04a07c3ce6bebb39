namespace Drasalix.Core.Licensing;

/// <summary>
/// The licence files under the store root: the signed key, the time it was last confirmed on
/// this machine, and a one-line notice for the user (for example after a deactivation).
/// </summary>
public sealed class LicenseStore
{
    private readonly string root;

    public LicenseStore(string root) => this.root = root;

    string KeyPath => Path.Combine(root, "license.key");
    string SeenPath => Path.Combine(root, "license.seen");
    string NoticePath => Path.Combine(root, "license.notice");

    /// <summary>The stored key, or "" when there is none or it cannot be read.</summary>
    public string ReadKey()
    {
        try { return File.Exists(KeyPath) ? File.ReadAllText(KeyPath).Trim() : ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>Stores a key in place of the previous one; an old notice no longer applies.</summary>
    public void SaveKey(string key)
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(KeyPath, key.Trim());
        A(KeyPath);
        if (File.Exists(NoticePath)) File.Delete(NoticePath);
    }

    /// <summary>Removes the key, leaving <paramref name="notice"/> to be shown in its place.</summary>
    public void Remove(string? notice)
    {
        if (File.Exists(KeyPath)) File.Delete(KeyPath);
        if (File.Exists(SeenPath)) File.Delete(SeenPath);
        if (notice is { Length: > 0 })
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(NoticePath, notice);
        }
    }

    /// <summary>Records that the licence was confirmed for this machine at <paramref name="now"/>.</summary>
    public void Touch(string machine, DateTime now)
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(SeenPath, LicenseKey.Normalize(machine) + "\n" + now.ToUniversalTime().ToString("O"));
        A(SeenPath);
    }

    /// <summary>Checks the stored key against <paramref name="machine"/> at <paramref name="now"/>.</summary>
    public LicenseCheck Check(string machine, DateTime now) => LicenseKey.Verify(ReadKey(), machine, now);

    /// <summary>The notice left for the user, or null.</summary>
    public string? Notice
    {
        get
        {
            try { return File.Exists(NoticePath) ? File.ReadAllText(NoticePath).Trim() : null; }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Keeps a licensing file private to the user who wrote it.</summary>
    public static void A(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
            else
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception)
        {
            // Permissions are a courtesy; the file itself is what counts.
        }
    }
}
