namespace Drasalix.Core.Licensing;

/// <summary>One downloadable artifact of an update notice.</summary>
/// <param name="Sha256">The announced SHA-256 of the file, in hex.</param>
/// <param name="Size">The file's exact length in bytes.</param>
/// <param name="File">The name the update server knows the file by (the lower-case hash).</param>
public sealed record UpdatePackage(string Sha256, long Size, string File);
