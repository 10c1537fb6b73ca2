namespace QuameTra.Manifest;

/// <summary>
/// Holds root keys, which sign key lists, and release keys, which sign every other document type;
/// revoked kids and key bytes only ever grow across rotations.
/// </summary>
public sealed class TrustStore
{
    private readonly Dictionary<string, byte[]> _roots;
    private readonly Dictionary<string, byte[]> _releases;
    private readonly HashSet<string> _revoked;
    // ORIGINAL key bytes of every key that is or was revoked.
    // Compared byte-wise against candidate keys.
    private readonly List<byte[]> _revokedKeys;
    private readonly long _sequence;

    public TrustStore(IEnumerable<TrustedKey> roots, TrustState state)
    {
        _roots = ToKeys(roots);
        _releases = ToKeys(state.Releases);
        _revoked = new HashSet<string>(state.Revoked ?? [], StringComparer.Ordinal);
        _revokedKeys = (state.RevokedKeys ?? []).Select(k => k.ToArray()).ToList();
        _sequence = state.Sequence;
        if (_roots.Count == 0)
            throw new ArgumentException("a trust store needs at least one root key");
        // A release kid may not shadow a root kid or reuse a revoked one, so each kid resolves to
        // one role.
        if (_releases.Keys.Any(k => _roots.ContainsKey(k) || _revoked.Contains(k)))
            throw new ArgumentException("a release kid collides with a root or revoked kid");
        // Comparison is on key bytes, so two kids over the same 32 bytes are rejected even when
        // the kids differ.
        if (HasDuplicateBytes(_roots.Values.Concat(_releases.Values)))
            throw new ArgumentException("one public key appears under two kids");
        // Same criterion as Rotate(): a release key carrying revoked
        // key bytes is rejected.
        if (_releases.Values.Any(r => Contains(_revokedKeys, r)))
            throw new ArgumentException("a release key carries revoked key bytes");
    }

    public IReadOnlyCollection<string> RootKids => _roots.Keys;
    public IReadOnlyCollection<string> ReleaseKids => _releases.Keys;

    public TrustState State =>
        new(_sequence, _releases.Select(p => new TrustedKey(p.Key, p.Value)).ToList(),
            _revoked.Order(StringComparer.Ordinal).ToList(),
            _revokedKeys.ToArray());

    /// <summary>
    /// Matches by bytes, not kid, so a key carrying a root or revoked key under a fresh kid is
    /// still caught.
    /// </summary>
    public bool IsRootOrRevoked(ReadOnlySpan<byte> publicKey)
    {
        foreach (var root in _roots.Values)
            if (root.AsSpan().SequenceEqual(publicKey)) return true;
        foreach (var key in _revokedKeys)
            if (key.AsSpan().SequenceEqual(publicKey)) return true;
        return false;
    }

    /// <summary>Public root key under a root kid, copied out.</summary>
    public byte[]? RootKey(string kid) =>
        _roots.TryGetValue(kid, out var key) ? key.ToArray() : null;

    /// <summary>Public key of a known release kid, copied out.</summary>
    public byte[]? ReleaseKey(string kid) =>
        _releases.TryGetValue(kid, out var key) ? key.ToArray() : null;

    public bool Knows(string kid, DocType type) => KeysFor(type).ContainsKey(kid);

    /// <summary>Decode and verify, nothing else. <c>false</c> means the
    /// envelope is unreadable, names an unknown kid for the document
    /// type, or fails verification.</summary>
    public bool TryOpen(SignedEnvelope e, DocType type, out byte[] payload)
    {
        payload = Array.Empty<byte>();
        // Keys documents resolve only against roots and all other types only against releases, so
        // a release key can never sign a key list.
        if (!KeysFor(type).TryGetValue(e.Kid, out var key)) return false;
        byte[] bytes, sig;
        try
        {
            bytes = Convert.FromBase64String(e.Payload);
            sig = Convert.FromBase64String(e.Sig);
        }
        catch (FormatException) { return false; }
        // The signed bytes include the document type, so a signature made for one type does not
        // verify as another.
        if (!Ed25519Verifier.Verify(key, Envelopes.SignedBytes(type, bytes), sig))
            return false;
        payload = bytes;
        return true;
    }

    /// <summary>Apply a new signed key list. All or nothing: any
    /// invalidity yields <c>null</c> and this store stays in effect.</summary>
    public TrustStore? Rotate(ReadOnlySpan<byte> keysEnvelope, DateTimeOffset now)
    {
        var env = Envelopes.Parse(keysEnvelope);
        if (env is null || !TryOpen(env, DocType.Keys, out var raw)) return null;
        KeyList list;
        try { list = HJson.Deserialize<KeyList>(raw); }
        catch (System.Text.Json.JsonException) { return null; }
        // The sequence must strictly increase; replaying the current list or an older one is
        // refused.
        if (list.Schema != 1 || list.Sequence <= _sequence || list.Keys is null ||
            list.Keys.Count == 0)
            return null;
        if (!ManifestVerifier.IsInWindow(list.Issued, list.Expires,
            ManifestVerifier.MaxKeyListLifetime, now))
            return null;
        // Duplicate kids are refused outright rather than letting the last entry win.
        if (list.Keys.Any(k => k is null || k.Kid is null || !Ids.Kid.IsMatch(k.Kid))) return null;
        if (list.Keys.Select(k => k.Kid).Distinct(StringComparer.Ordinal).Count() != list.Keys.Count)
            return null;

        var releases = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Start from the known set so earlier revocations are kept.
        var revoked = new HashSet<string>(_revoked, StringComparer.Ordinal);
        var revokedKeys = new List<byte[]>(_revokedKeys);
        // Revocations are collected first so a kid both revoked and listed as active in the same
        // list fails the next loop.
        foreach (var k in list.Keys.Where(k => k.Revoked))
        {
            // Root keys cannot be revoked through a key list, and a revoked entry's key must
            // decode like an active one's.
            if (_roots.ContainsKey(k.Kid) || Decode(k.PublicKey) is not { } gone) return null;
            revoked.Add(k.Kid);
            // Its bytes are recorded even for a kid this launcher never saw active.
            if (!Contains(revokedKeys, gone)) revokedKeys.Add(gone);
        }
        foreach (var k in list.Keys.Where(k => !k.Revoked))
        {
            if (_roots.ContainsKey(k.Kid) || revoked.Contains(k.Kid)) return null;
            if (Decode(k.PublicKey) is not { } pub) return null;
            // A known release kid must keep its key bytes; rebinding a kid to new bytes fails the
            // whole list.
            if (_releases.TryGetValue(k.Kid, out var known) &&
                !known.AsSpan().SequenceEqual(pub))
                return null;
            // Checked against the growing revokedKeys, so bytes revoked earlier or in this pass
            // cannot come back.
            if (_roots.Values.Any(r => r.AsSpan().SequenceEqual(pub)) ||
                Contains(revokedKeys, pub))
                return null;
            releases[k.Kid] = pub;
        }
        // Anything known before is either carried forward or revoked.
        foreach (var (kid, pub) in _releases)
        {
            if (releases.ContainsKey(kid)) continue;
            if (releases.Values.Any(r => r.AsSpan().SequenceEqual(pub)))
                return null; // key bytes reused under a new kid
            revoked.Add(kid);
            if (!Contains(revokedKeys, pub)) revokedKeys.Add(pub);
        }
        // A list that revokes everything and leaves no release key is refused, since nothing could
        // then sign manifests.
        if (releases.Count == 0 || HasDuplicateBytes(releases.Values)) return null;

        var roots = _roots.Select(p => new TrustedKey(p.Key, p.Value));
        // Rebuilding through the constructor reruns every collision check on the result.
        return new TrustStore(roots, new TrustState(list.Sequence,
            releases.Select(p => new TrustedKey(p.Key, p.Value)).ToList(),
            revoked.ToArray(),
            revokedKeys));
    }

    /// <summary>A key entry's public key: base64 of exactly 32 bytes, else null.</summary>
    private static byte[]? Decode(string? publicKey)
    {
        if (publicKey is null) return null;
        byte[] pub;
        try { pub = Convert.FromBase64String(publicKey); }
        catch (FormatException) { return null; }
        return pub.Length == 32 ? pub : null;
    }

    private static bool Contains(IEnumerable<byte[]> keys, byte[] key) =>
        keys.Any(k => k.AsSpan().SequenceEqual(key));

    /// <summary>
    /// Base64 text stands in for the bytes so grouping compares content rather than array
    /// references.
    /// </summary>
    private static bool HasDuplicateBytes(IEnumerable<byte[]> keys) =>
        keys.Select(Convert.ToBase64String).GroupBy(k => k, StringComparer.Ordinal).Any(g => g.Count() > 1);

    private Dictionary<string, byte[]> KeysFor(DocType type) =>
        type == DocType.Keys ? _roots : _releases;

    private static Dictionary<string, byte[]> ToKeys(IEnumerable<TrustedKey> keys)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var k in keys)
        {
            // Keys must be exactly 32 bytes; kids must match the kid pattern.
            if (k?.Kid is null || !Ids.Kid.IsMatch(k.Kid) || k.PublicKey is null ||
                k.PublicKey.Length != 32)
                throw new ArgumentException("bad trusted key " + k?.Kid);
            // Bytes are copied so later changes to the caller's arrays do not reach the store.
            if (!result.TryAdd(k.Kid, k.PublicKey.ToArray()))
                throw new ArgumentException("duplicate kid " + k.Kid);
        }
        return result;
    }
}
