/*
 * Verifies signed release documents in stages. Open parses the envelope, checks that the trust
 * store knows the key id for the document's type, checks the signature and deserializes the
 * payload. VerifyPointer adds shape checks and Check. VerifyRelease runs the pointer first and
 * accepts a manifest only when the manifest bytes hash to the SHA-256 that the pointer records.
 * VerifyDocument applies the catalog and announcement rules and reports only success or failure.
 * Each stage returns at its first refusal.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace QuameTra.Manifest;

/// <summary>
/// Opens signed documents against a trust store and checks what they say against what the caller
/// expects. Every refusal is a named verdict; only Valid may be used.
/// </summary>
public static class ManifestVerifier
{
    /// <summary>Longest span a root-signed key list may be valid for.</summary>
    public static readonly TimeSpan MaxKeyListLifetime = TimeSpan.FromDays(400);

    /// <summary>How far a document's issue time may run ahead of the local clock.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>Issued before expires, no longer than <paramref name="maxLifetime"/>, and now inside.</summary>
    public static bool IsInWindow(DateTimeOffset issued, DateTimeOffset expires, TimeSpan maxLifetime, DateTimeOffset now) =>
        issued < expires && expires - issued <= maxLifetime && issued <= now && now <= expires;

    /// <summary>
    /// Lets the issue time run up to ClockSkew ahead of now: at 12:00, an issue time of 12:04
    /// passes and one of 12:06 fails.
    /// </summary>
    public static bool IsNotFromTheFuture(DateTimeOffset issued, DateTimeOffset now) => issued <= now + ClockSkew;

    /// <summary>
    /// Lowercase hex, so the equality test in VerifyRelease passes only when the pointer records
    /// its hash in lowercase too.
    /// </summary>
    public static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>A catalog or announcements document: signed by a release key for its own type,
    /// well-formed, and within the document rules of <paramref name="policy"/>.</summary>
    public static (bool Ok, T? Document) VerifyDocument<T>(byte[] bytes, TrustStore trust, CatalogPolicy policy) where T : class
    {
        // The type picks the DocType, so a key trusted for one document type cannot open the
        // other. Any other T throws instead of returning false.
        var type = typeof(T) == typeof(CatalogDocument) ? DocType.Catalog
            : typeof(T) == typeof(AnnouncementsDocument) ? DocType.Announcements
            : throw new ArgumentException("not a catalog document type: " + typeof(T).Name);
        if (Open<T>(bytes, trust, type, out var doc) != ManifestVerdict.Valid) return (false, null);
        // A document that matches neither arm is refused through the last arm.
        var problem = doc switch
        {
            CatalogDocument c => DocumentRules.Problem(c, policy),
            AnnouncementsDocument a => DocumentRules.Problem(a),
            _ => "type",
        };
        return problem is null ? (true, doc) : (false, null);
    }

    /// <summary>
    /// The pointer comes back only with Valid or with a verdict from Check; Malformed and the
    /// failures inside Open return null.
    /// </summary>
    public static (ManifestVerdict Verdict, ChannelPointer Pointer) VerifyPointer(
        byte[] bytes, TrustStore trust, ManifestExpectation expect, DateTimeOffset now)
    {
        var verdict = Open<ChannelPointer>(bytes, trust, DocType.Pointer, out var p);
        if (verdict != ManifestVerdict.Valid) return (verdict, null!);
        // Only schema 1 is accepted, and the recorded manifest hash must match the hex pattern.
        if (p!.Schema != 1 || p.Game is null || p.Channel is null || !Ids.IsVersion(p.Version)
            || p.ManifestSha256 is null || !Ids.Sha256Hex.IsMatch(p.ManifestSha256))
            return (ManifestVerdict.Malformed, null!);
        return (Check(p.Issued, p.Expires, p.Game, p.Channel, p.Build, expect, now), p);
    }

    public static (ManifestVerdict Verdict, ChannelPointer Pointer, GameManifest Manifest) VerifyRelease(
        byte[] pointerBytes, byte[] manifestBytes, TrustStore trust, ManifestExpectation expect, DateTimeOffset now)
    {
        var (verdict, p) = VerifyPointer(pointerBytes, trust, expect, now);
        if (verdict != ManifestVerdict.Valid) return (verdict, p, null!);
        // The hash is taken over the raw bytes before any parsing, so the signed pointer pins the
        // exact manifest bytes.
        if (Sha256Hex(manifestBytes) != p.ManifestSha256) return (ManifestVerdict.PointerMismatch, p, null!);
        verdict = Open<GameManifest>(manifestBytes, trust, DocType.Manifest, out var m);
        if (verdict != ManifestVerdict.Valid) return (verdict, p, null!);
        // Every file entry needs a path, a signature path, a size of zero or more and two hex
        // hashes. A null entry makes the whole manifest Malformed.
        if (m!.Schema != 1 || m.Game is null || m.Channel is null || !Ids.IsVersion(m.Version) || m.Files is null
            || m.Files.Any(f => f?.Path is null || f.Signature is null || f.Size < 0
                             || f.Sha256 is null || !Ids.Sha256Hex.IsMatch(f.Sha256)
                             || f.SignatureSha256 is null || !Ids.Sha256Hex.IsMatch(f.SignatureSha256)))
            return (ManifestVerdict.Malformed, p, null!);
        verdict = Check(m.Issued, m.Expires, m.Game, m.Channel, m.Build, expect, now);
        if (verdict != ManifestVerdict.Valid) return (verdict, p, null!);
        // Both documents have already passed Check on their own, and here they must also name the
        // same game, channel, version and build.
        if (m.Game != p.Game || m.Channel != p.Channel || m.Version != p.Version || m.Build != p.Build)
            return (ManifestVerdict.VersionMismatch, p, null!);
        // Paths compare without case, as on the player's disk.
        if (m.Files.Any(f => !SafePath.IsSafeRelative(f.Path) || !SafePath.IsSafeRelative(f.Signature))
            || m.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != m.Files.Count)
            return (ManifestVerdict.UnsafePath, p, null!);
        return (ManifestVerdict.Valid, p, m);
    }

    private static ManifestVerdict Check(DateTimeOffset issued, DateTimeOffset expires, string game, string channel,
        long build, ManifestExpectation expect, DateTimeOffset now)
    {
        // Both bounds are inclusive. Check does not apply MaxKeyListLifetime. The order is expiry,
        // then target, then build: with InstalledBuild 120, build 120 passes and build 119 gives
        // OlderBuild.
        if (now < issued || now > expires) return ManifestVerdict.Expired;
        if (game != expect.Game || channel != expect.Channel) return ManifestVerdict.WrongTarget;
        if (build < expect.InstalledBuild) return ManifestVerdict.OlderBuild;
        return ManifestVerdict.Valid;
    }

    private static ManifestVerdict Open<T>(byte[] bytes, TrustStore trust, DocType type, out T? document) where T : class
    {
        document = null;
        var envelope = Envelopes.Parse(bytes);
        if (envelope is null) return ManifestVerdict.Malformed;
        // Asking Knows before TryOpen separates UnknownKey from BadSignature.
        if (!trust.Knows(envelope.Kid, type)) return ManifestVerdict.UnknownKey;
        if (!trust.TryOpen(envelope, type, out var payload)) return ManifestVerdict.BadSignature;
        // Only a JsonException becomes Malformed; any other exception from this call reaches the
        // caller.
        try { document = HJson.Deserialize<T>(payload); }
        catch (JsonException) { return ManifestVerdict.Malformed; }
        return ManifestVerdict.Valid;
    }
}
