using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Drasalix.Core.Licensing;

/// <summary>Whether the application code is the code that was shipped.</summary>
/// <param name="Ok">True when every tracked file hashes to the signed manifest and
/// the manifest signature verifies against one of the trusted public keys.</param>
/// <param name="Message">Empty when ok; otherwise why it failed.</param>
public sealed record IntegrityResult(bool Ok, string Message);

/// <summary>
/// Integrity manifest over the install's application files: every file's
/// SHA-256, the whole set signed with an ECDSA key. A changed, missing, or
/// added file invalidates the build.
/// </summary>
public static class Integrity
{
    /// <summary>The manifest file name, shared by the release pipeline and the binaries.</summary>
    public const string ManifestName = "drasalix.manifest";

    /// <summary>
    /// Domain prefix put in front of the manifest JSON before signing. It keeps a signature made
    /// for some other purpose with the same key from being accepted as a manifest signature. Sign
    /// and Verify must use the same prefix byte for byte.
    /// </summary>
    const string ManifestDomain = "drasalix-integrity\n";

    const string FailedMessage = "The application files have been modified. Please reinstall the application.";

    static IntegrityResult? cached;

    /// <summary>Integrity is always required.</summary>
    public static bool Required => true;

    /// <summary>The result for the shipped files, computed once and then reused.</summary>
    public static IntegrityResult Check() => cached ??= Verify(AppContext.BaseDirectory,
        LicenseKey.TrustedPublicKeys);

    /// <summary>
    /// Signs every file in <paramref name="dir"/> into a manifest and
    /// writes it beside the files. The release pipeline calls this last, after
    /// every file is final, so the manifest describes the shipped bytes.
    /// </summary>
    public static void Sign(string dir, string privateKeyBase64)
    {
        // Only the top-level files of dir are covered; subdirectories are not. Sorting ordinally
        // makes the order fixed from one run to the next.
        var files = new List<string>(Directory.GetFiles(dir, "*"));
        files.Sort(StringComparer.Ordinal);

        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var path in files)
        {
            // The manifest cannot contain its own hash. Verify skips the same name when it looks
            // for added files.
            if (Path.GetFileName(path) == ManifestName) continue;
            entries[Path.GetFileName(path)] = Sha256(path);
        }

        var json = JsonSerializer.SerializeToUtf8Bytes(entries);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        // The fixed-width IEEE P1363 signature format must match Verify. A signature in DER form
        // would fail to verify.
        var signature = ecdsa.SignData(Signed(json), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        // The on-disk format is base64(json).base64(signature). Base64 never contains '.', so
        // Verify's split always yields exactly two parts for a well-formed file.
        var manifest = Convert.ToBase64String(json) + "." + Convert.ToBase64String(signature);
        File.WriteAllText(Path.Combine(dir, ManifestName), manifest);
    }

    /// <summary>
    /// Verifies <paramref name="dir"/> against the manifest signed with the
    /// public key taken from <paramref name="publicKeyBase64"/>.
    /// Pure for tests. Anything that does not check out is a failure.
    /// </summary>
    public static IntegrityResult Verify(string dir, string publicKeyBase64)
        => Verify(dir, new[] { publicKeyBase64 });

    /// <summary>
    /// Verifies <paramref name="dir"/> against a manifest signed with one of
    /// the given trusted public keys (current key first, then predecessors).
    /// Pure for tests. Anything that does not check out is a failure.
    /// </summary>
    public static IntegrityResult Verify(string dir, IReadOnlyList<string> publicKeysBase64)
    {
        try
        {
            var manifestPath = Path.Combine(dir, ManifestName);
            if (!File.Exists(manifestPath)) return new IntegrityResult(false, FailedMessage);

            var parts = File.ReadAllText(manifestPath).Trim().Split('.');
            if (parts.Length != 2) return new IntegrityResult(false, FailedMessage);

            var json = Convert.FromBase64String(parts[0]);
            var signature = Convert.FromBase64String(parts[1]);

            var signedOk = false;
            // The first key that imports and verifies wins. A key that cannot be parsed is skipped
            // rather than failing, so a single bad entry doesn't block the check by the others.
            foreach (var publicKeyBase64 in publicKeysBase64)
            {
                using var ecdsa = ECDsa.Create();
                try
                {
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
                }
                catch (Exception)
                {
                    continue;
                }

                if (!ecdsa.VerifyData(Signed(json), signature, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    continue;

                signedOk = true;
                break;
            }

            // The signature is checked before the JSON is parsed, so unsigned content is never
            // deserialized or used to pick files.
            if (!signedOk) return new IntegrityResult(false, FailedMessage);

            var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // An empty manifest would pass the loop below without checking anything, so it counts
            // as a failure.
            if (entries == null || entries.Count == 0) return new IntegrityResult(false, FailedMessage);

            foreach (var (name, expected) in entries)
            {
                var path = Path.Combine(dir, name);
                if (!File.Exists(path) || !string.Equals(Sha256(path), expected, StringComparison.Ordinal))
                    return new IntegrityResult(false, FailedMessage);
            }

            // A file dropped in afterwards is tampering too.
            foreach (var path in Directory.GetFiles(dir, "*"))
                if (Path.GetFileName(path) != ManifestName && !entries.ContainsKey(Path.GetFileName(path)))
                    return new IntegrityResult(false, FailedMessage);

            return new IntegrityResult(true, "");
        }
        catch (Exception)
        {
            // Every exception (bad base64, bad JSON, I/O errors) is reported as tampering, with
            // the same message.
            return new IntegrityResult(false, FailedMessage);
        }
    }

    /// <summary>
    /// Returns the domain prefix followed by the JSON bytes, which is the exact byte string that is
    /// signed and verified.
    /// </summary>
    static byte[] Signed(byte[] json)
    {
        var prefix = System.Text.Encoding.UTF8.GetBytes(ManifestDomain);
        var domain = json;
        var signedBytes = new byte[prefix.Length + domain.Length];
        var offset = 0;
        global::System.ReadOnlySpan<byte> a = new global::System.ReadOnlySpan<byte>(prefix);
        a.CopyTo(new global::System.Span<byte>(signedBytes).Slice(offset, a.Length));
        offset += a.Length;
        global::System.ReadOnlySpan<byte> b = new global::System.ReadOnlySpan<byte>(domain);
        b.CopyTo(new global::System.Span<byte>(signedBytes).Slice(offset, b.Length));
        offset += b.Length;
        return signedBytes;
    }

    static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex, compared ordinally in Verify. Sign and Verify must use the same case.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
