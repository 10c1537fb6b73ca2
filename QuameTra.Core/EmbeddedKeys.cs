using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>Launcher-side view of the embedded keys. A build embeds root keys and the
/// release keys ARRIVE - inside a root-signed, rollback-gated envelope. Nothing here is
/// sign-only: the launcher never signs.</summary>
public static class EmbeddedKeys
{
    /// <summary>The embedded root public key, base64.</summary>
    public const string RootKey1 = "Ts5ukJcRwR5Q+HgGj62+9DIXP7IANEGmK9l1uPqeUgA=";

    /// <summary>First load with no persisted state: what THIS build was signed to trust,
    /// at its own minimum, nothing revoked. Everything beyond arrives signed.</summary>
    public static TrustStore InitialTrust(
        IReadOnlyList<TrustedKey>? roots = null, long minKeySequence = MinKeySequence,
        IReadOnlyList<string>? revokedKids = null)
        => new(roots ?? Roots, new TrustState(minKeySequence - 1, [], [.. revokedKids ?? RevokedKids]));

    /// <summary>The one root key. ZERO release keys - rotation ships through the trust
    /// file, never through a build recompile.</summary>
    public static IReadOnlyList<TrustedKey> Roots { get; } =
        [new TrustedKey("root-1",
            Convert.FromBase64String(RootKey1))];

    /// <summary>
    /// Empty in this build: revocations beyond it arrive through the signed trust file.
    /// </summary>
    public static IReadOnlyList<string> RevokedKids { get; } = [];

    /// <summary>Smallest acceptable key sequence at first contact: trust states start at
    /// zero.</summary>
    public const long MinKeySequence = 1;

}
