namespace QuameTra.Core;

/// <summary>Where the one pinned catalog.json and announcements.json live. Files, not API
/// routes: plain HTTPS static hosting has nothing else to serve.
/// There is deliberately NO env var and NO launch argument that redirects the launcher
/// elsewhere: a Windows process outside QuameTra.exe can spawn it with whatever environment
/// the spawner chose. A test points at a local origin through the constructor.</summary>
public static class CatalogUrls
{
    /// <summary>One pinned origin; a redirect to another host is refused anyway.</summary>
    public static readonly Uri Production = new("https://downloads.example/");
}
