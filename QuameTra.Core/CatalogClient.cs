using System.IO;
using System.Net.Http;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>Both documents of one refresh, signature-verified before first use, in files
/// rather than the request/response cache store (the pinned-public-key check is against
/// the in-memory bytes).</summary>
public sealed record CatalogSnapshot(
    CatalogDocument Catalog,
    AnnouncementsDocument? Announcements,
    // True when this came off disk because the network did not: the offline
    // view still has something to show.
    bool FromCache,
    DateTimeOffset FetchedAt);


/// <summary>The launcher's catalog: what games exist, which copies it makes for whom, and
/// where the news page is. Nothing reaches disk before it verifies.</summary>
public sealed class CatalogClient
{
    private readonly HttpClient _http;
    private readonly LauncherPaths _paths;
    private readonly Uri _root;
    private readonly Func<DateTimeOffset> _clock;
    private readonly TrustStore _initial;
    private readonly CatalogPolicy _policy;
    private readonly ILauncherLog _log;
    private readonly TimeSpan? _deadline;

    public CatalogClient(
        HttpClient http, LauncherPaths paths, Uri root,
        Func<DateTimeOffset> clock, TrustStore? initialTrust = null,
        CatalogPolicy? policy = null, ILauncherLog? log = null, TimeSpan? deadline = null)
    {
        // A release key must not enter through the initial trust: it arrives only inside a
        // root-signed trust file.
        if (initialTrust is not null && initialTrust.ReleaseKids is { Count: > 0 })
            throw new ArgumentException("initial trust carries root keys only");

        _http = http;
        _paths = paths;
        _root = root;
        _clock = clock;
        // Without explicit trust the embedded roots are the anchor; trust is loaded here so the
        // first refresh already verifies against the persisted rotation.
        _initial = initialTrust ?? EmbeddedKeys.InitialTrust();
        _policy = policy ?? CatalogPolicy.Default;
        _log = log ?? DebugLog.Instance;
        _deadline = deadline;
        Trust = LoadTrust();
    }

    public TrustStore Trust { get; private set; }

    public CatalogPolicy Policy => _policy;

    /// <summary>Whether <paramref name="url"/> is an https page the policy lets the catalog point at,
    /// the hosts its icons are checked against.</summary>
    public static bool Covered(string url, CatalogPolicy policy) => CatalogPolicy.IsAllowedHttps(url, policy.PageHosts);

    /// <summary>Why the persisted trust file was refused, for the UI to say so once. Null
    /// when it loaded or none existed.</summary>
    public string? TrustProblem { get; private set; }

    private TrustStore LoadTrust()
    {
        // A file this process did not write is not trust: it must be signed by an initial
        // ROOT key (never by a key it carries). Anything else keeps the initial anchor.
        byte[]? bytes;
        try
        {
            // An oversized trust file is turned into an IOException so it fails closed like an
            // unreadable one.
            bytes = File.Exists(_paths.TrustFile)
                ? Envelopes.ReadCapped(_paths.TrustFile)
                    ?? throw new IOException("trust.json is over the size cap")
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return FailClosed("trust.json unreadable: " + ex.Message, ex); }

        if (bytes is null) return _initial;

        var e = Envelopes.Parse(bytes);
        // The trust file must open with an initial root key; a key carried inside it cannot vouch
        // for itself.
        if (e is null || !_initial.TryOpen(e, DocType.Keys, out _))
            return FailClosed("trust.json is not signed by a root key", null);

        // A rotation that is refused falls back to the initial anchor rather than failing.
        return _initial.Rotate(bytes, _clock()) ?? _initial;
    }

    // The choice is never silent: the UI shows the problem, and the initial root is what
    // is trusted.
    private TrustStore FailClosed(string problem, Exception? ex)
    { TrustProblem = problem; _log.Warn("trust.load.failed " + problem, ex); return _initial; }

    /// <summary>Admin's weapon after a quarantined rotation: discard the pin, fall back to
    /// the initial roots, and fetch again.</summary>
    public void ResetTrust()
    { if (File.Exists(_paths.TrustFile)) File.Delete(_paths.TrustFile);
      // Clears the problem so the UI stops reporting a trust file that no longer exists.
      TrustProblem = null; Trust = _initial; }

    private string CatalogPath => Path.Combine(_paths.CatalogCache, "catalog.json");
    private string NewsPath    => Path.Combine(_paths.CatalogCache, "announcements.json");

    /// <summary>One document over the wire, size-capped: a fetched document can never grow
    /// past the cap.</summary>
    private async Task<byte[]> Get(string relative, CancellationToken ct)
        => await HttpDocuments.GetCappedAsync(_http, new Uri(_root, relative), ct,
                                              Envelopes.MaxBytes, _deadline);

    private T? Verified<T>(byte[] bytes) where T : class
    {
        // Verifies against the current Trust, so a ResetTrust takes effect on the next call.
        var (okVerified, doc) = ManifestVerifier.VerifyDocument<T>(bytes, Trust, _policy);
        if (!okVerified) return null;           // signature, type, heap, or epoch
        // A document issued after the local clock is dropped like a bad signature; any other type
        // is checked with a default time.
        if (!ManifestVerifier.IsNotFromTheFuture(
                doc is CatalogDocument c ? c.Issued
                : doc is AnnouncementsDocument n ? n.Issued : default, _clock())) return null;
        return doc;
    }

    private T? ReadVerified<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bytes = Envelopes.ReadCapped(path);
            return bytes is null ? null : Verified<T>(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _log.Warn("catalog.cache.unreadable " + Path.GetFileName(path), ex); return null; }
    }

    /// <summary>Network first, bytes before files: nothing reaches disk before its own
    /// verification. A catalog that verifies while its news page is broken keeps the OLD
    /// news file and the previous snapshot returns. Never throws for an absent or
    /// unreadable peer: network malfunction degrades to the cache.</summary>
    public async Task<CatalogSnapshot?> RefreshAsync(CancellationToken ct)
    {
        try
        {
            // The root-signed key list comes first, so the catalog verifies against the rotation
            // it brings; one that Rotate refuses, or none at all (404), changes nothing.
            var keysBytes = await Get("trust.json", ct);
            if (Trust.Rotate(keysBytes, _clock()) is { } rotated)
            { AtomicFile.WriteAllBytes(_paths.TrustFile, keysBytes); Trust = rotated; }

            // Both documents are downloaded before either is verified or written, so a failure in
            // the second leaves both cache files untouched.
            var catalogBytes = await Get("catalog.json", ct);
            var newsBytes = await Get("announcements.json", ct);
            var catalog = Verified<CatalogDocument>(catalogBytes);
            var news = Verified<AnnouncementsDocument>(newsBytes);
            // Either document failing verification returns the cache and writes nothing.
            if (catalog is null || news is null) return Cached();   // bytes never written

            // Both succeeded: the files mean exactly these bytes now, so neither believes
            // the other's previous snapshot.
            AtomicFile.WriteAllBytes(CatalogPath, catalogBytes);
            // Catalog is already written here; if news fails, the cache pairs the new catalog with
            // the old news, which Cached re-verifies on its own.
            try { AtomicFile.WriteAllBytes(NewsPath, newsBytes); }
            catch (IOException ex)
            { _log.Warn("catalog.cache.not.persisted", ex); return Cached(); }

            return new CatalogSnapshot(catalog, news, false, _clock());
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException
                                     or TimeoutException
                                     or OperationCanceledException
                                     or System.Text.Json.JsonException)
        {
            // 404: the document is not published yet. Degrade, stay quiet about it.
            _log.Warn("catalog.fetch.failed", ex);
            // Cancellation also lands here, so a cancelled refresh still returns the cache rather
            // than throwing.
            return Cached();
        }
    }

    /// <summary>The snapshot on disk, re-verified: the offline view must show even with
    /// the network gone, and what it shows is checked the same way as what came off the
    /// wire.</summary>
    public CatalogSnapshot? Cached()
    {
        // Cache files are re-verified against current trust on every read, so a revoked key also
        // disables the offline copy.
        var c = ReadVerified<CatalogDocument>(CatalogPath);
        if (c is null) return null;
        // news is optional: a missing or stale page degrades to no page, not to an empty
        // catalog - the card list does not depend on it.
        var n = ReadVerified<AnnouncementsDocument>(NewsPath);
        try
        {
            // FetchedAt is the catalog file's write time as UTC; if it cannot be read the snapshot
            // still returns with a default time.
            return new CatalogSnapshot(c, n, true,
                new DateTimeOffset(File.GetLastWriteTimeUtc(CatalogPath), TimeSpan.Zero));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new CatalogSnapshot(c, n, true, default); }
    }
}
