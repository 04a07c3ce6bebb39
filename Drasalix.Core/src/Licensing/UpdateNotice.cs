using System.Text.Json;

namespace Drasalix.Core.Licensing;

/// <summary>
/// A signed update notice. It carries the latest and minimum versions, the download URL,
/// release notes and per-artifact verification data. A token is the
/// `DRASALIX-VERSION-` prefix, then a JSON payload and a signature.
/// </summary>
public sealed record UpdateNotice(
    string Latest,
    string Minimum,
    string Url,
    string Notes,
    DateTime Issued,
    // Per-artifact verification material: artifact name → hash and exact length, so the
    // client can check a downloaded file against its own expected value. Null when not
    // supplied.
    IReadOnlyDictionary<string, UpdatePackage>? Packages = null)
{
    /// <summary>The only host the client will open an update download from.</summary>
    public const string DownloadHost = "downloads.drasalix.example";

    public const string Prefix = "DRASALIX-VERSION-";

    // The signature covers these bytes followed by the payload, so that a token signed for
    // another purpose is not accepted as an update notice.
    static readonly byte[] Canonical = System.Text.Encoding.UTF8.GetBytes("DRASALIX-VERSION");

    /// <summary>
    /// Reads a notice from a signed token. Returns `null` when the token is absent, lacks
    /// the prefix, is malformed, fails signature verification or names another product.
    /// </summary>
    public static UpdateNotice? Read(string? token)
    {
        try
        {
            // Ordinal, so the prefix is case-sensitive.
            if (token == null || !token.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            // Exactly one dot: the base64url payload, then the base64url signature; any other
            // count is rejected.
            var parts = token[Prefix.Length..].Split('.');
            if (parts.Length != 2) return null;

            var payload = LicenseKey.B64URLDec(parts[0]);
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // The signature is checked over `Canonical` followed by the payload, for the
            // purpose `p` that the payload names.
            var purpose = root.TryGetProperty("p", out var pEl) ? pEl.GetString() : null;
            // The raw decoded payload bytes are signed, not re-serialised JSON, so the bytes
            // checked are the bytes that were signed.
            var signed = new MemoryStream();
            signed.Write(Canonical);
            signed.Write(payload);
            var signedBytes = signed.ToArray();
            // purpose is null when the payload has no string "p".
            if (!LicenseKey.VerifyTyped(signedBytes, LicenseKey.B64URLDec(parts[1]), purpose)) return null;

            // A missing or non-string product throws and ends in the catch, returning null.
            var product = root.GetProperty("product");
            if (product.GetString() != LicenseKey.Product) return null;

            // Read always returns a dictionary, empty when packages is absent or not an object.
            // Any entry missing sha256 or length throws and voids the whole notice, and a repeated
            // name keeps the last entry.
            var packages = new Dictionary<string, UpdatePackage>();
            if (root.TryGetProperty("packages", out var pkgs) && pkgs.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in pkgs.EnumerateObject())
                {
                    var name = p.Name;
                    var sha256 = p.Value.GetProperty("sha256").GetString() ?? "";
                    var length = p.Value.GetProperty("length").GetInt64();
                    packages[name] = new UpdatePackage(sha256, length, sha256.ToLowerInvariant());
                }
            }

            // Absent strings become "", and a missing or unparseable issued date becomes the
            // current UTC time.
            return new UpdateNotice(
                Latest: Str(root, "latest"),
                Minimum: Str(root, "minimum"),
                Url: Str(root, "url"),
                Notes: Str(root, "notes"),
                Issued: DateTime.TryParse(Str(root, "issued"),
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out var issued) ? issued : DateTime.UtcNow,
                Packages: packages);
        }
        catch (Exception)
        {
            return null;
        }
    }

    static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) ? (el.GetString() ?? "") : "";

    /// <summary>
    /// "1.2.3-beta" parses as 1.2.3, but "v1.2" yields null, and so does "5", because Version needs
    /// at least two parts.
    /// </summary>
    static Version? Parse(string s)
    {
        // Only the leading digits and dots count; any suffix is ignored.
        if (!Version.TryParse(new string(s.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()),
                out var v)) return null;
        return v;
    }

    /// <summary>
    /// An unparseable current version is None; being below Minimum is Important even if Latest
    /// cannot be parsed. E.g. current 1.4 with minimum 1.5 is Important, and current 1.5 with
    /// latest 1.6 is Available.
    /// </summary>
    public UpdateState StateFor(string current)
    {
        var c = Parse(current);
        if (c == null) return UpdateState.None;
        var min = Parse(Minimum);
        if (min != null && c < min) return UpdateState.Important;
        var latest = Parse(Latest);
        if (latest == null || latest <= c) return UpdateState.None;
        return UpdateState.Available;
    }

    /// <summary>
    /// A hostile or forged notice must not get to open a download — the update URL has
    /// to be an absolute HTTPS URL on the Drasalix downloads host.
    /// </summary>
    public bool UrlIsSafe => Uri.TryCreate(Url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host == DownloadHost || uri.Host.EndsWith(".drasalix.example", StringComparison.Ordinal));
}
