/*
 * Immutable record pairing a sequence with trusted release keys and revoked entries; RevokedKeys
 * defaults to null.
 */
namespace QuameTra.Manifest;

public sealed record TrustState(
    long Sequence,
    IReadOnlyList<TrustedKey> Releases,
    IReadOnlyList<string> Revoked,
    IReadOnlyList<byte[]>? RevokedKeys = null);
