using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>
/// Cached game-provider icons. The catalog hands out URLs; the bytes live in
/// <c>State/icons</c>, one file per URL. A cache hit is served from disk, and a conditional
/// revalidation runs in the background; a changed answer rewrites the file for the next open.
/// </summary>
/// <remarks>
/// A failed download is remembered, so a broken icon URL is not probed again in this run.
/// Revalidation failures are only warned about.
/// </remarks>
public sealed class GameIcons
{
    /// <summary>Largest accepted icon, in bytes.</summary>
    public const int MaxIconBytes = 512 * 1024;

    private readonly HttpClient _http;
    private readonly LauncherPaths _paths;
    private readonly CatalogPolicy _policy;
    private readonly ILauncherLog _log;
    private readonly TimeSpan? _deadline;
    private readonly HashSet<string> _failed;
    private readonly HashSet<string> _fresh;

    public GameIcons(HttpClient http, LauncherPaths paths, CatalogPolicy policy, ILauncherLog log, TimeSpan? deadline = null)
    {
        _http = http;
        _paths = paths;
        _policy = policy;
        _log = log;
        _deadline = deadline;
        _failed = new HashSet<string>(StringComparer.Ordinal);
        _fresh = new HashSet<string>(StringComparer.Ordinal);
        Revalidated = Task.CompletedTask;
    }

    /// <summary>
    /// The latest background revalidation started by <see cref="GetAsync"/>; complete when none
    /// was started.
    /// </summary>
    public Task Revalidated { get; private set; }

    /// <summary>The cache directory.</summary>
    public string CacheDir => Path.Combine(_paths.State, "icons");

    /// <summary>The cache file an icon at <paramref name="url"/> is (or would be) stored under,
    /// named by the hash of the URL.</summary>
    public string CachePath(string url) => Path.Combine(CacheDir, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url))) + ".png");

    /// <summary>PNG by its signature.</summary>
    public static bool IsPng(ReadOnlySpan<byte> bytes) => bytes.StartsWith(PngSignature);

    /// <summary>PNG or JPEG by their signatures.</summary>
    public static bool IsImage(ReadOnlySpan<byte> bytes) => IsPng(bytes) || bytes.StartsWith(JpegSignature);

    /// <summary>
    /// The icon's bytes, or <c>null</c> when <paramref name="url"/> isn't covered or has nothing usable
    /// cached. A cache hit returns without waiting for the network — the revalidation starts in
    /// the background and lands on <see cref="Revalidated"/>; a miss downloads. Failures are
    /// remembered, so a broken icon URL is probed once per run.
    /// </summary>
    public async Task<byte[]?> GetAsync(string url, CancellationToken ct)
    {
        // URLs the catalog policy doesn't cover are never fetched or cached, and they aren't
        // recorded as failures either.
        if (!CatalogClient.Covered(url, _policy))
            return null;
        string path = CachePath(url);
        lock (_failed)
        {
            // A URL that failed earlier this run is refused even when a good copy sits on disk.
            if (_failed.Contains(url))
                return null;
        }
        byte[]? cached = ReadCached(path);
        bool download;
        lock (_fresh)
            download = cached is null || _fresh.Add(path);
        if (cached is not null && !download)
            return cached;
        if (cached is not null)
        {
            // Only the latest revalidation is kept on Revalidated; an earlier one still running is
            // no longer observable through it.
            Revalidated = RevalidateAsync(url, path);
            return cached;
        }
        // The download and its writes run detached from the caller's token, under the deadline
        // alone.
        try
        {
            // Task.Run with CancellationToken.None plus a separate timeout means a caller who
            // cancels still lets the download finish and fill the cache for the next open.
            byte[] body = await Task.Run(
                async () =>
                {
                    using var timeout = new CancellationTokenSource(_deadline ?? HttpDocuments.Deadline);
                    var downloaded = await HttpDocuments.GetCappedAsync(_http, new Uri(url), timeout.Token, MaxIconBytes);
                    // A fresh download must be a PNG or JPEG, as revalidation and cached reads accept.
                    if (!IsImage(downloaded))
                        throw new HttpRequestException(url + ": not an image");
                    Store(path, downloaded, null);
                    return downloaded;
                }, CancellationToken.None);
            // A null from the capped download is recorded as a failure with no exception attached.
            return body ?? Fail(url, "icon.download.failed", null!);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException or OperationCanceledException or UnauthorizedAccessException)
        {
            return Fail(url, "icon.download.failed", e);
        }
    }

    /// <summary>
    /// The conditional request for a cached icon, detached from the caller's token and run under
    /// the icon deadline. A 304 or a failed status leaves the file alone; a 200 within the cap is
    /// checked to be an image and stored with the provider's Last-Modified. Every failure is a
    /// Warn.
    /// </summary>
    private async Task RevalidateAsync(string url, string cached)
    {
        try
        {
            using var timeout = new CancellationTokenSource(_deadline ?? HttpDocuments.Deadline);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The cached file's write time stands in for the provider's Last-Modified, since Store
            // copies that header onto the file.
            request.Headers.IfModifiedSince = File.GetLastWriteTimeUtc(cached);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (response.StatusCode == HttpStatusCode.NotModified || !response.IsSuccessStatusCode)
                return;
            // A declared length over the cap is rejected before reading; an undeclared one is
            // still bounded by the capped read below.
            if (response.Content.Headers.ContentLength is > MaxIconBytes)
                return;
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            var body = await HttpDocuments.ReadCappedAsync(stream, MaxIconBytes, timeout.Token);
            // A body that is neither PNG nor JPEG leaves the old file in place rather than being
            // cached.
            if (body is not null && IsImage(body))
                Store(cached, body, response.Content.Headers.LastModified);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException or OperationCanceledException or UnauthorizedAccessException)
        {
            _log.Warn("icon.revalidate.failed", e);
        }
    }

    private void Store(string cached, byte[] body, DateTimeOffset? lastModified)
    {
        try
        {
            // The bytes are replaced as a whole, so a reader never sees a half-written icon.
            AtomicFile.WriteAllBytes(cached, body);
            // Without the header the write time stays at now, and the next If-Modified-Since uses
            // the local write time.
            if (lastModified is { } stamp)
                File.SetLastWriteTimeUtc(cached, stamp.UtcDateTime);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A cache that won't take the file is a miss next time, not a hard failure.
            _log.Warn("icon.cache.write.failed", e);
        }
    }

    /// <summary>A cached icon's bytes, but only when they are still an image — anything else is
    /// treated as a miss.</summary>
    private byte[]? ReadCached(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var stream = File.OpenRead(path);
            // An oversized file is treated as a miss and re-downloaded, but it isn't deleted.
            if (stream.Length > MaxIconBytes)
                return null;
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            // The file name always ends in .png, yet a JPEG body saved by revalidation is still
            // served from it.
            return IsImage(bytes) ? bytes : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("icon.cache.unreadable", e);
            return null;
        }
    }

    private byte[]? Fail(string url, string evt, Exception e)
    {
        // Failures are never cleared, so a URL is skipped for the rest of the run even if the
        // provider recovers.
        lock (_failed)
            _failed.Add(url);
        _log.Warn(evt, e);
        return null;
    }

    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    private static readonly byte[] JpegSignature = { 0xFF, 0xD8, 0xFF };
}
