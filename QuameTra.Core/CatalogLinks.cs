using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>URLs reach the browser only from the verified catalog and only to host
/// allow-lists, so the shell never concatenates one.</summary>
public static class CatalogLinks
{
    /// <summary>
    /// Returns false without touching the browser for a null URL or one outside the HTTPS page-host
    /// allow-list.
    /// </summary>
    public static bool OpenPage(IPlatform platform, CatalogPolicy policy, string? url)
    {
        if (url is null || !CatalogPolicy.IsAllowedHttps(url, policy.PageHosts)) return false;
        platform.OpenUri(url);
        return true;
    }

    /// <summary>
    /// Steam URIs are checked against their own host list, separate from page hosts, so a page URL
    /// cannot pass as a Steam one.
    /// </summary>
    public static bool OpenSteam(IPlatform platform, CatalogPolicy policy, string? uri)
    {
        if (uri is null || !CatalogPolicy.IsAllowedSteam(uri, policy.SteamHosts)) return false;
        platform.OpenUri(uri);
        return true;
    }
}
