/*
 * Tests for the manifest layer: Ed25519 key handling, signed envelopes opened through a
 * TrustStore, rotation of release keys by root-signed key lists, the content rules for catalogs
 * and announcements, and the verdicts of full release verification. Every test works from one
 * fixed clock and two generated keys, a root key that may only sign key lists and a release key
 * that signs everything else. The helpers Seal, Trust, Keys and Entry build those signed inputs so
 * each test can change one field and check that exactly that change is refused.
 */
using QuameTra.Manifest;
using QuameTra.Stubs;

namespace QuameTra.Tests;

public class ManifestTests
{
    /// <summary>
    /// A fixed clock, so key list windows (one day before to thirty days after) and the
    /// future-timestamp check give the same answer on every run.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    readonly Ed25519Signer _root = Ed25519Signer.Generate("root-1");
    readonly Ed25519Signer _release = Ed25519Signer.Generate("rel-1");

    /// <summary>
    /// Wraps Publisher.Seal so tests can sign any document as a given key and declared type,
    /// including deliberately wrong combinations.
    /// </summary>
    static byte[] Seal<T>(ISigner signer, DocType type, T document) => Publisher.Seal(signer, type, document);

    /// <summary>
    /// A fresh store on each call trusts the root key as the only root and the release key as the
    /// only active release key, at sequence 1 with nothing revoked, so a rotation in one test
    /// cannot leak into the next.
    /// </summary>
    TrustStore Trust() => new([new TrustedKey(_root.Kid, _root.PublicKey)],
        new TrustState(1, [new TrustedKey(_release.Kid, _release.PublicKey)], []));

    /// <summary>
    /// A schema 1 key list valid from one day before Now to thirty days after it; a sequence above
    /// the store's current 1 is needed for it to be taken.
    /// </summary>
    static KeyList Keys(long sequence, params KeyEntry[] keys) => new(1, sequence, Now.AddDays(-1), Now.AddDays(30), keys);

    /// <summary>
    /// Publishes the signer's real public key under its own kid unless another kid is given, which
    /// lets tests present the same key bytes under a different name.
    /// </summary>
    static KeyEntry Entry(ISigner s, bool revoked = false, string? kid = null) =>
        new(kid ?? s.Kid, Convert.ToBase64String(s.PublicKey), revoked);

    [Fact]
    public void SignerSavesLoadsAndSignsWhatTheVerifierAccepts()
    {
        // A fresh temporary directory, so the first save cannot find an existing file.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "key");
        _release.SavePrivate(path);
        // A second save to the same path must throw rather than overwrite the stored private key.
        Assert.Throws<IOException>(() => _release.SavePrivate(path));
        using var loaded = Ed25519Signer.Load(path, "rel-1");
        Assert.Equal(_release.PublicKey, loaded.PublicKey);
        var sig = loaded.Sign("data"u8);
        Assert.True(Ed25519Verifier.Verify(_release.PublicKey, "data"u8, sig));
        Assert.False(Ed25519Verifier.Verify(_release.PublicKey, "datA"u8, sig));
        Assert.False(Ed25519Verifier.Verify(_root.PublicKey, "data"u8, sig));
        // An Ed25519 signature is 64 bytes, so dropping the last byte must fail verification
        // rather than check a prefix.
        Assert.False(Ed25519Verifier.Verify(_release.PublicKey, "data"u8, sig[..63]));
    }

    [Fact]
    public void TrustStoreOpensOnlyTheTypeAndBytesThatWereSigned()
    {
        // A catalog with no games is enough here; only the envelope's type and bytes matter.
        var bytes = Seal(_release, DocType.Catalog, new CatalogDocument(1, Now, []));
        var envelope = Envelopes.Parse(bytes)!;
        Assert.True(Trust().TryOpen(envelope, DocType.Catalog, out var payload));
        Assert.Empty(HJson.Deserialize<CatalogDocument>(payload).Games);
        // The same valid envelope is refused when opened as any type other than the one it was
        // sealed with.
        Assert.False(Trust().TryOpen(envelope, DocType.Announcements, out _));
        Assert.False(Trust().TryOpen(envelope, DocType.Keys, out _));
        var raw = Convert.FromBase64String(envelope.Payload);
        // Flipping one bit near the end of the decoded payload changes the signed bytes while
        // keeping the envelope parseable, so only the signature check can reject it.
        raw[^2] ^= 1;
        Assert.False(Trust().TryOpen(envelope with { Payload = Convert.ToBase64String(raw) }, DocType.Catalog, out _));
        // An envelope with only a kid, or bytes that are not JSON, yield null rather than an
        // exception.
        Assert.Null(Envelopes.Parse("{\"kid\":\"rel-1\"}"u8));
        Assert.Null(Envelopes.Parse("not json"u8));
    }

    [Fact]
    public void RotationTakesANewerRootSignedListAndRefusesReplaysRevivalsAndStaleLists()
    {
        using var next = Ed25519Signer.Generate("rel-2");
        var trust = Trust();
        // Sequence 2 is above the store's 1 and the list is root-signed, so it is taken: rel-2
        // becomes the only release kid and rel-1, marked revoked, moves into the revoked set.
        var rotated = trust.Rotate(Seal(_root, DocType.Keys, Keys(2, Entry(next), Entry(_release, revoked: true))), Now)!;
        Assert.Equal(["rel-2"], rotated.ReleaseKids);
        Assert.Contains("rel-1", rotated.State.Revoked);

        // The same list again, a release-signed list, a list out of its window.
        Assert.Null(rotated.Rotate(Seal(_root, DocType.Keys, Keys(2, Entry(next))), Now));
        // Signed by the release key, which is not a root, so refused even though the sequence is
        // newer.
        Assert.Null(trust.Rotate(Seal(_release, DocType.Keys, Keys(2, Entry(next))), Now));
        // Thirty-one days on is past the list's thirty-day window.
        Assert.Null(trust.Rotate(Seal(_root, DocType.Keys, Keys(2, Entry(next))), Now.AddDays(31)));
        // A revoked key may not come back, under its kid or under a new one.
        Assert.Null(rotated.Rotate(Seal(_root, DocType.Keys, Keys(3, Entry(next), Entry(_release))), Now));
        // Same public key as the revoked rel-1 under a new kid; refusal shows revocation follows
        // the key bytes as well as the kid.
        Assert.Null(rotated.Rotate(Seal(_root, DocType.Keys, Keys(3, Entry(next), Entry(_release, kid: "rel-9"))), Now));

        // At first contact, bytes revoked under a kid never seen active are kept all the same.
        var first = new TrustStore([new TrustedKey(_root.Kid, _root.PublicKey)], new TrustState(0, [], []));
        // The list both revokes the release key's bytes and lists the same bytes as active under
        // rel-2, which is refused even though rel-1 was never active in this store.
        Assert.Null(first.Rotate(Seal(_root, DocType.Keys, Keys(1, Entry(_release, revoked: true), Entry(_release, kid: "rel-2"))), Now));
        var fresh = first.Rotate(Seal(_root, DocType.Keys, Keys(1, Entry(_release, revoked: true), Entry(next))), Now)!;
        // After the first list revoked those bytes, bringing them back later under rel-9 is
        // refused.
        Assert.Null(fresh.Rotate(Seal(_root, DocType.Keys, Keys(2, Entry(next), Entry(_release, kid: "rel-9"))), Now));
    }

    /// <summary>
    /// One game that passes every catalog rule; tests change a single field with a with-expression
    /// to hit one rule at a time.
    /// </summary>
    static CatalogGame Game(string id = "festa-arranjo") => new(id, new LocalizedText("Festa", "Festa"),
        new SiteChannel("https://dl.welrenix.dev/festa/"), new SteamChannel(480), "open",
        new StoreLinks("https://welrenix.dev/festa", null, "steam://store/480"),
        "https://welrenix.dev/a.json", "https://welrenix.dev/n.json");

    [Fact]
    public void CatalogRulesNameTheFirstProblem()
    {
        // Null means no problem found; each later assertion expects the text naming the first rule
        // broken.
        Assert.Null(DocumentRules.Problem(new CatalogDocument(1, Now, [Game()])));
        Assert.Equal("schema", DocumentRules.Problem(new CatalogDocument(2, Now, [Game()])));
        Assert.Equal("duplicate game id", DocumentRules.Problem(new CatalogDocument(1, Now, [Game(), Game()])));
        // Upper-case letters in an id are refused, and the message names the bad id.
        Assert.Equal("game id Festa", DocumentRules.Problem(new CatalogDocument(1, Now, [Game("Festa")])));
        // The install mode is compared case-sensitively, so Open is refused where open is
        // accepted.
        Assert.Equal("festa-arranjo: install", DocumentRules.Problem(new CatalogDocument(1, Now, [Game() with { Install = "Open" }])));
        // A host whose name merely ends in the allowed domain, with no dot before it, is not on
        // the download list.
        Assert.Equal("festa-arranjo: download root", DocumentRules.Problem(new CatalogDocument(1, Now,
            [Game() with { Site = new SiteChannel("https://evilwelrenix.dev/") }])));
        Assert.Equal("festa-arranjo: icon", DocumentRules.Problem(new CatalogDocument(1, Now,
            [Game() with { Icon = "http://welrenix.dev/i.png" }])));
        // A steam link is refused when its action is not one the policy allows, here uninstall.
        Assert.Equal("festa-arranjo: steam link", DocumentRules.Problem(new CatalogDocument(1, Now,
            [Game() with { Links = new StoreLinks(null, null, "steam://uninstall/480") }])));
        // A player data directory under the Steam folder is refused for the game.
        Assert.Equal("festa-arranjo: player data dir", DocumentRules.Problem(new CatalogDocument(1, Now,
            [Game() with { PlayerDataDir = "%APPDATA%\\Steam\\festa-arranjo" }])));
    }

    [Fact]
    public void PlayerDataDirsAndHostListsFollowTheirRules()
    {
        var g = Game();
        // Accepted shapes: %APPDATA% with a vendor folder then the game id, and Godot's
        // app_userdata folder under %LOCALAPPDATA% followed by the game's name.
        Assert.True(DocumentRules.IsGameDataDir("%APPDATA%\\Studio\\festa-arranjo", g));
        Assert.True(DocumentRules.IsGameDataDir("%LOCALAPPDATA%\\Godot\\app_userdata\\Festa", g));
        // Godot paths must go through app_userdata and end at the name, so an extra level or a
        // missing one is refused.
        Assert.False(DocumentRules.IsGameDataDir("%LOCALAPPDATA%\\Godot\\Festa\\x", g));
        Assert.False(DocumentRules.IsGameDataDir("%APPDATA%\\festa-arranjo", g));
        Assert.False(DocumentRules.IsGameDataDir("%APPDATA%\\Studio\\other", g));
        // The variable name is matched case-sensitively, only backslashes separate parts, and a ..
        // part is refused.
        Assert.False(DocumentRules.IsGameDataDir("%appdata%\\Studio\\festa-arranjo", g));
        Assert.False(DocumentRules.IsGameDataDir("%APPDATA%\\Studio/festa-arranjo", g));
        Assert.False(DocumentRules.IsGameDataDir("%APPDATA%\\..\\festa-arranjo", g));

        var pages = CatalogPolicy.Default.PageHosts;
        // Host comparison ignores case and admits subdomains of an allowed host.
        Assert.True(CatalogPolicy.IsAllowedHttps("https://A.Welrenix.dev/x", pages));
        Assert.False(CatalogPolicy.IsAllowedHttps("https://evilwelrenix.dev/x", pages));
        // A userinfo part, an explicit port or a leading space each make the URL refused rather
        // than trimmed or normalised.
        Assert.False(CatalogPolicy.IsAllowedHttps("https://user@welrenix.dev/x", pages));
        Assert.False(CatalogPolicy.IsAllowedHttps("https://welrenix.dev:8443/x", pages));
        Assert.False(CatalogPolicy.IsAllowedHttps(" https://welrenix.dev/x", pages));
        Assert.True(CatalogPolicy.IsAllowedSteam("steam://run/480", CatalogPolicy.Default.SteamHosts));
        // A run link with an extra path segment after the app id is refused.
        Assert.False(CatalogPolicy.IsAllowedSteam("steam://run/480/x", CatalogPolicy.Default.SteamHosts));

        // Versions take a pre-release and build suffix, but a trailing dot or a non-numeric word
        // is refused.
        Assert.True(Ids.IsVersion("1.2.0-beta+3"));
        Assert.False(Ids.IsVersion("1.2."));
        Assert.False(Ids.IsVersion("con"));
        Assert.DoesNotMatch(Ids.Game, "a");
        // Channel names are matched case-sensitively.
        Assert.False(Ids.Channels.Contains("Stable"));
    }

    [Fact]
    public void AnnouncementsArePublishedOnlyWithKnownKindsAndWindows()
    {
        Announcement Item(string kind, DateTimeOffset? until = null) =>
            new("n1", "festa-arranjo", kind, new LocalizedText("t", "t"), new LocalizedText("b", "b"), Now, until);
        // Publishing accepts known kinds such as news as they are.
        Assert.Null(DocumentRules.PublishProblem(new AnnouncementsDocument(1, Now, [Item("news")])));
        // PublishProblem is stricter than Problem: some kinds need the newKinds flag, and a kind
        // that is unknown even then is refused.
        Assert.StartsWith("n1: kind event needs --new-kinds", DocumentRules.PublishProblem(new AnnouncementsDocument(1, Now, [Item("event")])));
        Assert.Null(DocumentRules.PublishProblem(new AnnouncementsDocument(1, Now, [Item("event")]), newKinds: true));
        Assert.Equal("n1: kind", DocumentRules.PublishProblem(new AnnouncementsDocument(1, Now, [Item("party")]), newKinds: true));
        // Problem, the reading-side check, lets an unknown lower-case kind through but refuses one
        // with capitals.
        Assert.Null(DocumentRules.Problem(new AnnouncementsDocument(1, Now, [Item("party")])));
        Assert.Equal("n1: kind", DocumentRules.Problem(new AnnouncementsDocument(1, Now, [Item("News")])));
        // An end time equal to the start time counts as before it, so a window must be non-empty.
        Assert.Equal("n1: until before from", DocumentRules.Problem(new AnnouncementsDocument(1, Now, [Item("news", Now)])));
    }

    [Fact]
    public void VerifyDocumentChecksSignatureTypeAndRules()
    {
        var good = new CatalogDocument(1, Now, [Game()]);
        var (ok, doc) = ManifestVerifier.VerifyDocument<CatalogDocument>(Seal(_release, DocType.Catalog, good), Trust(), CatalogPolicy.Default);
        Assert.True(ok);
        Assert.Equal("festa-arranjo", doc!.Games[0].Id);
        // A catalog sealed as announcements, one signed by the root key instead of a release key,
        // and one with schema 2 each fail the combined check.
        Assert.False(ManifestVerifier.VerifyDocument<CatalogDocument>(Seal(_release, DocType.Announcements, good), Trust(), CatalogPolicy.Default).Ok);
        Assert.False(ManifestVerifier.VerifyDocument<CatalogDocument>(Seal(_root, DocType.Catalog, good), Trust(), CatalogPolicy.Default).Ok);
        Assert.False(ManifestVerifier.VerifyDocument<CatalogDocument>(Seal(_release, DocType.Catalog, good with { Schema = 2 }), Trust(), CatalogPolicy.Default).Ok);
        // A timestamp one minute ahead of the clock is tolerated, one an hour ahead is not.
        Assert.True(ManifestVerifier.IsNotFromTheFuture(Now.AddMinutes(1), Now));
        Assert.False(ManifestVerifier.IsNotFromTheFuture(Now.AddHours(1), Now));
    }

    /// <summary>
    /// The launcher expects this game on the stable channel with build 5 installed, so a published
    /// build 6 is newer.
    /// </summary>
    static readonly ManifestExpectation Expect = new("festa-arranjo", "stable", 5);

    /// <summary>
    /// Build 6 of version 1.1.0, valid from one day before Now to thirty days after; with no files
    /// given it ships a single executable.
    /// </summary>
    static GameManifest Release(params ManifestFile[] files) => new(1, "festa-arranjo", "stable", "1.1.0",
        "abcdef1", 6, Now.AddDays(-1), Now.AddDays(30), 65536, files.Length > 0 ? files : [File("Festa.exe")]);

    /// <summary>
    /// Each file gets fixed 64-character hex hashes and, unless given, a signature path of sigs/
    /// plus its own path.
    /// </summary>
    static ManifestFile File(string path, string? sig = null) =>
        new(path, 10, new string('a', 64), sig ?? "sigs/" + path + ".sig", new string('b', 64));

    (byte[] Pointer, byte[] Manifest) Publish(GameManifest m, Func<ChannelPointer, ChannelPointer>? edit = null, ISigner? signer = null)
    {
        // The manifest may be signed by another key to test unknown signers, while the pointer
        // below is always signed by the release key.
        var manifest = Seal(signer ?? _release, DocType.Manifest, m);
        // The pointer carries the SHA-256 hex of the sealed manifest bytes, which ties the pair
        // together; edit lets a test change the pointer before it is sealed.
        var pointer = new ChannelPointer(1, "festa-arranjo", "stable", "1.1.0", 6, ManifestVerifier.Sha256Hex(manifest),
            Now.AddDays(-1), Now.AddDays(30));
        return (Seal(_release, DocType.Pointer, (edit ?? (p => p))(pointer)), manifest);
    }

    [Fact]
    public void ReleaseVerificationNamesEachVerdict()
    {
        using var stranger = Ed25519Signer.Generate("rel-9");
        // Runs full release verification with a new trust store and the default expectation and
        // clock unless overridden, returning only the verdict.
        ManifestVerdict Verdict((byte[] P, byte[] M) r, ManifestExpectation? e = null, DateTimeOffset? now = null) =>
            ManifestVerifier.VerifyRelease(r.P, r.M, Trust(), e ?? Expect, now ?? Now).Verdict;

        var good = Publish(Release());
        Assert.Equal(ManifestVerdict.Valid, Verdict(good));
        Assert.Equal(ManifestVerdict.Valid, ManifestVerifier.VerifyPointer(good.Pointer, Trust(), Expect, Now).Verdict);
        // An empty JSON object as the pointer cannot be parsed as an envelope.
        Assert.Equal(ManifestVerdict.Malformed, Verdict(("{}"u8.ToArray(), good.Manifest)));
        // The pointer is release-signed but the manifest's kid is unknown to the store.
        Assert.Equal(ManifestVerdict.UnknownKey, Verdict(Publish(Release(), signer: stranger)));
        var tampered = (byte[])good.Manifest.Clone();
        // Changing one byte of the sealed manifest makes its hash differ from the one the pointer
        // names.
        tampered[20] ^= 1;
        Assert.Equal(ManifestVerdict.PointerMismatch, Verdict((good.Pointer, tampered)));
        // The pointer's own fields with the manifest's signature: a known kid but a signature that
        // does not cover these bytes.
        var forged = Envelopes.Parse(good.Pointer)! with { Sig = Envelopes.Parse(good.Manifest)!.Sig };
        Assert.Equal(ManifestVerdict.BadSignature, Verdict((HJson.Serialize(forged), good.Manifest)));
        Assert.Equal(ManifestVerdict.Expired, Verdict(good, now: Now.AddDays(31)));
        Assert.Equal(ManifestVerdict.WrongTarget, Verdict(good, Expect with { Channel = "beta" }));
        // An installed build 7 is newer than the published 6, so the release is an older build.
        Assert.Equal(ManifestVerdict.OlderBuild, Verdict(good, Expect with { InstalledBuild = 7 }));
        // The manifest says 1.2.0 while the pointer still says 1.1.0.
        Assert.Equal(ManifestVerdict.VersionMismatch, Verdict(Publish(Release() with { Version = "1.2.0" })));
        Assert.Equal(ManifestVerdict.UnsafePath, Verdict(Publish(Release(File("../Festa.exe")))));
        // The two paths differ only in case, so they are refused even with distinct signature
        // paths; the next case refuses a backslash in a signature path.
        Assert.Equal(ManifestVerdict.UnsafePath, Verdict(Publish(Release(File("a.pck"), File("A.pck", "sigs/b.sig")))));
        Assert.Equal(ManifestVerdict.UnsafePath, Verdict(Publish(Release(File("a.pck", "sigs\\a.sig")))));
    }

    [Fact]
    public void SafePathRefusesWhatCouldLeaveTheRootOrMeanSomethingOnWindows()
    {
        Assert.True(SafePath.IsSafeRelative("data/Game.pck"));
        // Empty paths, rooted, UNC and drive paths, empty or dot parts, backslashes, colons,
        // wildcards, control characters, trailing dots or spaces, and reserved device names, even
        // with an extension or deeper in the path, are all refused.
        foreach (var bad in new[] { "", "/etc", "//host/share", "C:/x", "a//b", "./a", "a/../b", "a\\b",
                     "a:b", "a?b", "a\u0001", "dir./a", "a ", "CON", "nul.txt", "x/COM1" })
            Assert.False(SafePath.IsSafeRelative(bad), bad);
        Assert.Equal(Path.Combine("/r", "data", "Game.pck"), SafePath.ToOsPath("/r", "data/Game.pck"));
        // ToOsPath refuses a relative path that leaves the root by throwing rather than returning
        // a path.
        Assert.Throws<ArgumentException>(() => SafePath.ToOsPath("/r", "../x"));
    }
}
