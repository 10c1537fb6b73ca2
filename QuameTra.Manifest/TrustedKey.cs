namespace QuameTra.Manifest;

/// <summary>
/// A raw 32-byte Ed25519 public key under its kid.
/// </summary>
public sealed record TrustedKey(string Kid, byte[] PublicKey);
