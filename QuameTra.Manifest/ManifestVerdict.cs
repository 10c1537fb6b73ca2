namespace QuameTra.Manifest;

/// <summary>
/// Outcome of manifest verification; only Valid means it may be used.
/// </summary>
public enum ManifestVerdict
{
    Valid,
    Malformed,
    UnknownKey,
    BadSignature,
    Expired,
    WrongTarget,
    OlderBuild,
    UnsafePath,
    /// <summary>The pointer does not name this manifest by hash.</summary>
    PointerMismatch,
    /// <summary>The manifest's game, channel, version or build is not its pointer's.</summary>
    VersionMismatch,
}
