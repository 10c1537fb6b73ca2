/*
 * An immutable record of one file's path, size, SHA-256 and signature fields.
 */
namespace QuameTra.Manifest;

public sealed record ManifestFile(string Path, long Size, string Sha256, string Signature, string SignatureSha256);
