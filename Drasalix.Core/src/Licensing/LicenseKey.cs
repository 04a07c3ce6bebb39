using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Drasalix.Core.Licensing;

/// <summary>
/// Signed tokens: licence keys, and the signature checks the trial anchor and update notices use.
/// A key is `DRASALIX-LICENSE-` + base64url(JSON payload) + "." + base64url(signature), the
/// signature being ECDSA (P1363, SHA-256) over "DRASALIX-LICENSE" followed by the payload.
/// </summary>
public static class LicenseKey
{
    public const string Product = "drasalix";
    public const string Prefix = "DRASALIX-LICENSE-";

    static readonly byte[] Domain = Encoding.UTF8.GetBytes("DRASALIX-LICENSE");

    /// <summary>
    /// The public keys (base64 SubjectPublicKeyInfo) that signatures are checked against, current
    /// key first. The maker's keys are not part of this source and none is made for them, so the
    /// list is empty and no signature verifies.
    /// </summary>
    public static IReadOnlyList<string> TrustedPublicKeys { get; } = [];

    /// <summary>Base64url decoding (no padding needed).</summary>
    public static byte[] A(string s) => B64URLDec(s);

    public static byte[] B64URLDec(string s)
    {
        var b = s.Trim().Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }

    /// <summary>A key's id: the first 16 hex digits of the SHA-256 of its SubjectPublicKeyInfo.</summary>
    static string KeyId(string publicKeyBase64) =>
        Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64)))[..16].ToLowerInvariant();

    /// <summary>
    /// True when one trusted key verifies <paramref name="sig"/> over <paramref name="signed"/>.
    /// A named key id limits the check to that key.
    /// </summary>
    public static bool A(byte[] signed, byte[] sig, string? keyId)
    {
        foreach (var key in TrustedPublicKeys)
        {
            try
            {
                if (keyId != null && KeyId(key) != keyId) continue;
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                if (ecdsa.VerifyData(signed, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (Exception)
            {
                // A key that cannot be read is skipped.
            }
        }
        return false;
    }

    /// <summary>A signature check for a token that names its purpose; a token without one is refused.</summary>
    public static bool VerifyTyped(byte[] signed, byte[] sig, string? purpose) =>
        !string.IsNullOrEmpty(purpose) && A(signed, sig, null);

    /// <summary>The machine code as keys carry it: letters and digits only, upper case.</summary>
    public static string Normalize(string machine) =>
        new string(machine.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Checks a licence key against this machine at <paramref name="now"/>.</summary>
    public static LicenseCheck Verify(string? key, string machine, DateTime now)
    {
        key = key?.Trim() ?? "";
        if (key.Length == 0)
            return new LicenseCheck(LicenseStatus.Missing, null, "No licence key is stored on this computer.");
        LicenseClaims claims;
        try
        {
            if (!key.StartsWith(Prefix, StringComparison.Ordinal)) throw new FormatException();
            var parts = key[Prefix.Length..].Split('.');
            if (parts.Length != 2) throw new FormatException();
            var payload = B64URLDec(parts[0]);
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            var kid = Str(root, "kid");
            if (!A([.. Domain, .. payload], B64URLDec(parts[1]), kid))
                return new LicenseCheck(LicenseStatus.BadSignature, null, "This licence key is not genuine.");
            claims = new LicenseClaims(Str(root, "product") ?? "", Str(root, "machine") ?? "", Str(root, "name"),
                Date(root, "nbf"), Date(root, "exp"), Str(root, "lease"));
        }
        catch (Exception)
        {
            return new LicenseCheck(LicenseStatus.Malformed, null, "This is not a DrasaLix licence key.");
        }
        if (claims.Product != Product)
            return new LicenseCheck(LicenseStatus.Malformed, null, "This is not a DrasaLix licence key.");
        if (claims.Machine != Normalize(machine))
            return new LicenseCheck(LicenseStatus.WrongMachine, claims, "This licence key is for another computer.");
        if (claims.NotBefore is { } nbf && now < nbf)
            return new LicenseCheck(LicenseStatus.NotYetValid, claims, "This licence key is not valid yet.");
        if (claims.Expires is { } exp && now >= exp)
            return new LicenseCheck(LicenseStatus.Expired, claims, $"This licence ended on {exp:d MMMM yyyy}.");
        if (claims.Lease != null && DateTime.TryParse(claims.Lease, CultureInfo.InvariantCulture, DateTimeStyles.None, out var lease)
            && now.Date > lease.Date)
            return new LicenseCheck(LicenseStatus.LeaseExpired, claims,
                "This computer has not confirmed its licence with the licence server for too long. Connect to the internet and start DrasaLix again.");
        return new LicenseCheck(LicenseStatus.Valid, claims, claims.Name is { Length: > 0 } n ? $"Licensed to {n}." : "Licensed.");
    }

    static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    static DateTime? Date(JsonElement root, string name) =>
        Str(root, name) is { } s ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime() : null;
}
