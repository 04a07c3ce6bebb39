using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Drasalix.Core.Licensing;

/// <summary>
/// The signed first-start anchor. After a trial registration succeeds, the
/// token is saved in the store root.
///
/// The token is a signed JSON payload that carries the machine code, a kind and
/// the first start the server recorded. The first start is trusted only when
/// the signature checks, the kind matches and the token is bound to this
/// machine code. Otherwise the anchor is treated as absent.
/// </summary>
public sealed class TrialAnchor
{
    public const string Prefix = "DRASALIX-TRIAL-";

    // Prepended to the token bytes before the signature is checked.
    private static readonly byte[] Domain = Encoding.UTF8.GetBytes(du.en.Bf());

    /// <summary>
    /// The anchor file is always directly in root, never in a subfolder.
    /// </summary>
    private readonly string root;   // store root; the anchor file lives directly in it
    private string FilePath() => Path.Combine(this.root, du.en.Bc());

    public TrialAnchor(string root) => this.root = root;

    // The saved token, trimmed, or null when it is absent or unreadable.
    public string? Token()
    {
        try
        {
            return File.Exists(this.FilePath())
                ? File.ReadAllText(this.FilePath()).Trim()
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Save(string token)
    {
        // Save throws on I/O failure, unlike the readers, so a failed registration save is not
        // hidden.
        Directory.CreateDirectory(this.root);
        File.WriteAllText(this.FilePath(), token.Trim());
        // Runs after the write so it acts on the file that now exists.
        LicenseStore.A(this.FilePath());
    }

    // The first start instant from the signed local anchor, or null. It never
    // throws: an absent, bad or foreign anchor is null.
    public DateTime? FirstStart(string machineCode)
    {
        try
        {
            string path = this.FilePath();

            // File.Exists covers the first-run case; an exception while reading is caught below.
            return File.Exists(path)
                ? TrialAnchor.Read(File.ReadAllText(path), machineCode)
                : null;
        }
        catch (Exception)
        {
            return null;   // an unreadable folder is "no first-start known" -- never a crash
        }
    }

    // The bare validation against a machine code -- split out so a test can hand it a
    // synthesized token without touching the real store.
    public static DateTime? Read(string token, string machineCode)
    {
        // Any parse, decode or JSON error inside Parse becomes null, so a damaged token reads as
        // absent.
        try { return TrialAnchor.Parse(token, machineCode); }
        catch (Exception) { return null; }
    }

    private static DateTime? Parse(string token, string machineCode)
    {
        token = token.Trim();

        if (!token.StartsWith(du.en.BD(), StringComparison.Ordinal))
            return null;

        // Exactly two dot-separated parts after the prefix: encoded payload, then signature.
        string[] f = token.Substring(du.en.BD().Length).Split('.');
        if (f.Length != 2) return null;
        byte[] tokenBytes = LicenseKey.A(f[0]);

        using JsonDocument document = JsonDocument.Parse(tokenBytes);
        JsonElement root = document.RootElement;

        // The payload names its signing key; a missing key is passed on as null to the signature
        // check.
        string? signingKey = root.TryGetProperty(du.en.Bd(), out JsonElement keyProp) ? keyProp.GetString() : null;
        // The signature covers the domain bytes followed by the payload, so a signature made for
        // another purpose over the same payload does not verify here.
        byte[] signed = [.. TrialAnchor.Domain, .. tokenBytes];
        if (!LicenseKey.A(signed, LicenseKey.A(f[1]), signingKey))
            return null;   // a forged anchor is no answer

        // Kind and machine are checked only after the signature, so these fields are never trusted
        // unsigned.
        if (root.GetProperty(du.en.BE()).GetString() != du.en.Be()) return null;
        // The stored machine code is compared with the normalized local one, so formatting
        // differences in the caller's code do not reject a valid anchor.
        if (!string.Equals(root.GetProperty(du.en.av()).GetString(), LicenseKey.Normalize(machineCode), StringComparison.Ordinal)) return null;

        // A timestamp without a zone is taken as UTC and the result is always in UTC.
        return DateTime.Parse(root.GetProperty(du.en.BF()).GetString()!, CultureInfo.InvariantCulture,
                              DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }
}
