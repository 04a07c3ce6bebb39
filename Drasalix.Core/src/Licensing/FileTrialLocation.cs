namespace Drasalix.Core.Licensing;

/// <summary>
/// Trial state kept in a file. Some locations need rights the user may lack (a system folder),
/// so a copy that cannot be read or written is simply absent.
/// </summary>
public sealed class FileTrialLocation : ITrialLocation
{
    private readonly string path;

    public FileTrialLocation(string path) => this.path = path;

    public string? Read()
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception) { return null; }
    }

    public void Write(string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            LicenseStore.A(path);
        }
        catch (Exception)
        {
            // Not writable here; the other locations still hold the state.
        }
    }
}
