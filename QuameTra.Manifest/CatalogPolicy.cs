using System.Text.RegularExpressions;

namespace QuameTra.Manifest;

/// <summary>
/// Which hosts a document may point at, per kind of link: downloads, pages, Steam and further
/// documents.
/// </summary>
public sealed record CatalogPolicy(
    IReadOnlySet<string> DownloadHosts, IReadOnlySet<string> PageHosts,
    IReadOnlySet<string> SteamHosts, IReadOnlySet<string> DocumentHosts) {

    /// <summary>
    /// Page and document hosts list each domain twice: the bare name matches that host exactly, the
    /// dotted one matches any subdomain of it.
    /// </summary>
    public static readonly CatalogPolicy Default = new(
        Hosts("dl.welrenix.dev"),
        Hosts("welrenix.dev", ".welrenix.dev", "seltavikgames.com", ".seltavikgames.com"),
        Hosts("store.steampowered.com"),
        Hosts("welrenix.dev", ".welrenix.dev", "seltavikgames.com", ".seltavikgames.com"));

    /// <summary>
    /// Host comparison ignores case, so a set built here matches "DL.Welrenix.dev" as well as
    /// "dl.welrenix.dev".
    /// </summary>
    public static IReadOnlySet<string> Hosts(params string[] hosts) =>
        new HashSet<string>(hosts, StringComparer.OrdinalIgnoreCase);

    /// <summary>https only, no userinfo, default port, and the host is this one or a subdomain of
    /// it; a suffix appears in the set the way a host does, a leading dot separating the
    /// registrable name from its subdomains.</summary>
    public static bool IsAllowedHttps(string url, IReadOnlySet<string> hosts) {
        // Whitespace and control characters are refused before parsing, because Uri.TryCreate
        // would trim or tolerate them and the accepted string would differ from the parsed one.
        if (HasWhitespaceOrControl(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return false;
        if (u.UserInfo.Length > 0 || !u.IsDefaultPort) return false;
        // IdnHost is the punycode form, so a Unicode look-alike host never equals an ASCII entry
        // in the set.
        var host = u.IdnHost;
        // A dotted suffix matches only on a label boundary: ".welrenix.dev" accepts
        // "a.welrenix.dev" but not "evilwelrenix.dev", and an undotted entry matches only that
        // exact host.
        return hosts.Contains(host) || hosts.Any(h => h.StartsWith('.') && host.EndsWith(h, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsAllowedSteam(string url, IReadOnlySet<string> steamHosts) =>
        !HasWhitespaceOrControl(url) && (SteamUrl.IsMatch(url) || IsAllowedHttps(url, steamHosts));

    /// <summary>A Steam client URL: one of the actions the client serves, followed by an app id of
    /// one to ten digits.</summary>
    private static readonly Regex SteamUrl = new(@"\Asteam://(store|run|install|rungameid)/[0-9]{1,10}/?\z");

    private static bool HasWhitespaceOrControl(string url) =>
        url.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
}
