using System.IO;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>
/// All mutable state and all launcher versions live under <c>%LocalAppData%\UniversoftGamesLauncher</c>:
/// one per-user folder the launcher owns outright, with each launcher version in its own
/// <c>app-x.y.z</c> folder beside the records.
/// </summary>
public sealed record LauncherPaths(string Root)
{
    public string State        => Path.Combine(Root, "state");
    public string Games        => Path.Combine(Root, "games");
    public string Logs         => Path.Combine(Root, "logs");
    public string CatalogCache => Path.Combine(State, "catalog");
    public string TrustFile    => Path.Combine(State, "trust.json");

    /// <summary>The launcher under its own name, at the top of the root.</summary>
    public string RootExe => Path.Combine(Root, LauncherNames.RootExe);
    public string AppDir(string version) => Path.Combine(Root, "app-" + version);

    public string GameState(string game)
    {
        // The id is checked before it becomes a file name, so a bad id cannot point outside the
        // games records folder.
        if (!Ids.Game.IsMatch(game)) throw new ArgumentException("bad game id " + game);
        return Path.Combine(State, "games", game + ".json");
    }

    public string Staging(string libraryRoot, string game) =>
        Path.Combine(libraryRoot, ".quametra-staging", game);

    public static LauncherPaths Default(IPlatform p) =>
        new(Path.Combine(p.LocalAppData, LauncherNames.Folder));

    /// <summary>
    /// The running copy's root: the parent of an <c>app-&lt;ver&gt;</c> folder that has a
    /// pointer file beside it. Anything else, such as a build output, keeps the per-user
    /// default root.
    /// </summary>
    public static LauncherPaths ForApp(string appDir, IPlatform p)
    {
        var trimmed = appDir.TrimEnd('\\', '/');
        var parent  = Path.GetDirectoryName(trimmed);
        var name    = Path.GetFileName(trimmed);
        // All of these must hold: an "app-" prefix, a valid version after it, and a pointer file
        // in the parent. Otherwise the per-user default root is used.
        if (!(name is not null && name.StartsWith("app-", StringComparison.Ordinal)
              && Ids.IsVersion(name[4..])
              && parent is not null && File.Exists(Pointer.PathFor(parent))))
            return Default(p);
        return new LauncherPaths(parent);
    }
}
