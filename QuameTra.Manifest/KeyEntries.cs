/*
 * Immutable records for a sequenced, time-bounded list of keys, each flagged revoked or not.
 */
namespace QuameTra.Manifest;

public sealed record KeyEntry(string Kid, string PublicKey, bool Revoked);

public sealed record KeyList(
    int Schema,
    long Sequence,
    DateTimeOffset Issued,
    DateTimeOffset Expires,
    IReadOnlyList<KeyEntry> Keys);
