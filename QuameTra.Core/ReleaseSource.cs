/*
 * Resolves the base URI a release channel is fetched from, for both public and entitled releases,
 * and rejects any root that is not an allowed HTTPS download location.
 */
using QuameTra.Manifest;

namespace QuameTra.Core;

public static class ReleaseRoots
{
    public static bool IsAllowed(string root) => CatalogPolicy.IsAllowedHttps(root, CatalogPolicy.Default.DownloadHosts);

    /// <summary>
    /// The trailing slash is required because a relative URI resolved against a base without one
    /// replaces its last segment instead of appending to it.
    /// </summary>
    public static Uri Checked(string root, Func<string, bool> isAllowed) =>
        isAllowed(root) && root.EndsWith('/') ? new Uri(root)
            : throw new InvalidOperationException($"release root {root} is not an allowed download location");
}

public sealed class PublicReleaseSource(Func<string, bool>? isAllowed = null) : IReleaseSource
{
    public Task<Uri> ChannelRootAsync(CatalogGame game, string channel, CancellationToken ct)
    {
        if (!Ids.Channels.Contains(channel)) throw new ArgumentException("unknown channel " + channel);
        var download = game.Site?.DownloadRoot
                       ?? throw new InvalidOperationException($"{game.Id} has no site channel");
        return Task.FromResult(new Uri(ReleaseRoots.Checked(download, isAllowed ?? ReleaseRoots.IsAllowed), channel + "/"));
    }
}

/// <summary>The private release for this player. `signedRoot` resolves it and is re-checked here.</summary>
public sealed class EntitledReleaseSource(
    Func<CatalogGame, string, CancellationToken, Task<string>> signedRoot, Func<string, bool>? isAllowed = null)
    : IReleaseSource
{
    public async Task<Uri> ChannelRootAsync(CatalogGame game, string channel, CancellationToken ct)
    {
        // Unlike the public source, no channel segment is appended; the signed root is used as
        // returned once it passes the check.
        var root = await signedRoot(game, channel, ct);
        return ReleaseRoots.Checked(root, isAllowed ?? ReleaseRoots.IsAllowed);
    }
}
