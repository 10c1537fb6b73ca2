namespace QuameTra.Manifest;

/// <summary>
/// The rules a catalog or announcements document must satisfy. Each check returns null or the
/// reason.
/// </summary>
public static class DocumentRules {
    public static string? Problem(CatalogDocument c) => Problem(c, CatalogPolicy.Default);

    public static string? Problem(CatalogDocument c, CatalogPolicy policy) {
        if (c.Schema != 1) return "schema";
        // Null checks come first, so the loop below can use Id, Install and Links without checking
        // them again.
        if (c.Games is null || c.Games.Any(g => g?.Id is null || g.Name is null || g.Install is null ||
                                                g.Links is null || (g.Site is not null && g.Site.DownloadRoot is null))) return "missing field";
        // Ids are compared ordinally here but matched by pattern below; "A" and "a" count as
        // distinct at this step.
        if (c.Games.Select(g => g.Id).Distinct(StringComparer.Ordinal).Count() != c.Games.Count) return "duplicate game id";
        foreach (var g in c.Games) {
            if (!Ids.Game.IsMatch(g.Id)) return "game id " + g.Id;
            // Install must be one of these two values exactly; any other value, including a
            // differently cased one, fails.
            if (g.Install is not ("open" or "entitlement")) return g.Id + ": install";
            // A game needs at least one way to be obtained, the site download or Steam.
            if (g.Site is null && g.Steam is null) return g.Id + ": no channel";
            if (g.Site is not null && !CatalogPolicy.IsAllowedHttps(g.Site.DownloadRoot, policy.DownloadHosts)) return g.Id + ": download root";
            if (g.Links.Site is not null && !CatalogPolicy.IsAllowedHttps(g.Links.Site, policy.PageHosts)) return g.Id + ": site link";
            if (g.Links.Shop is not null && !CatalogPolicy.IsAllowedHttps(g.Links.Shop, policy.PageHosts)) return g.Id + ": shop link";
            if (g.Icon is not null && !CatalogPolicy.IsAllowedHttps(g.Icon, policy.PageHosts)) return g.Id + ": icon";
            if (g.Hero is not null && !CatalogPolicy.IsAllowedHttps(g.Hero, policy.PageHosts)) return g.Id + ": hero";
            if (g.Handoff is not (null or "launch-code")) return g.Id + ": handoff";
            if (g.Links.Steam is not null && !CatalogPolicy.IsAllowedSteam(g.Links.Steam, policy.SteamHosts)) return g.Id + ": steam link";
            if (g.AnnouncementsUrl is not null && !CatalogPolicy.IsAllowedHttps(g.AnnouncementsUrl, policy.DocumentHosts)) return g.Id + ": announcements url";
            if (g.NotesUrl is not null && !CatalogPolicy.IsAllowedHttps(g.NotesUrl, policy.DocumentHosts)) return g.Id + ": notes url";
            // The data folder, as a string and before it is used for anything: one game must not
            // be able to name another's state.
            if (g.PlayerDataDir is not null && !IsGameDataDir(g.PlayerDataDir, g)) return g.Id + ": player data dir";
        }
        // Checks stop at the first failure, so a document with several problems reports only the
        // earliest.
        return null;
    }

    /// <summary>The two roots a data folder is written under.</summary>
    public static readonly IReadOnlyList<string> PlayerDataRoots = ["%APPDATA%\\", "%LOCALAPPDATA%\\"];

    /// <summary>Folders shared by every game of an engine; a data folder below one needs one more
    /// segment.</summary>
    private static readonly IReadOnlyList<string[]> SharedParents = [["Godot", "app_userdata"]];

    /// <summary>Top folders another application owns: a data dir whose first segment is one of
    /// these is refused.</summary>
    private static readonly HashSet<string> ForeignRoots = new(StringComparer.OrdinalIgnoreCase) {
        "QuameTra",                               // this box's own state folder
        "SeltavikGamesLauncher",
        "Microsoft", "Google", "Mozilla", "Apple", "Apple Computer", "Adobe",
        "Packages", "Programs", "Temp",
        "Steam", "Valve", "NVIDIA", "NVIDIA Corporation", "Intel", "AMD", "CrashDumps", "D3DSCache",
        "ConnectedDevicesPlatform",
    };

    /// <summary>A data folder is this game's own exactly when, under one of the roots, it is a
    /// safe relative path with at least two segments (three below a shared parent), not under a
    /// foreign root, and its last segment is the game's id or its English or Turkish name. Raw %
    /// stays out, so nothing is left for a second expansion.</summary>
    public static bool IsGameDataDir(string data, CatalogGame game) {
        // Roots are matched case-sensitively and must include the trailing backslash, so
        // "%APPDATA%Foo" and "%appdata%\\Foo" are both refused.
        var root = PlayerDataRoots.FirstOrDefault(r => data.StartsWith(r, StringComparison.Ordinal));
        if (root is null) return false;
        var rest = data[root.Length..];
        // This runs before backslashes become slashes, so a forward slash in the input can't slip
        // in as an extra separator, and a left-over % can't be expanded a second time.
        if (rest.Contains('/') || rest.Contains('%')) return false; // no forward slash, no left-over variable
        var path = rest.Replace('\\', '/');
        string[] segments = path.Split('/');
        // A shared parent is matched segment by segment from the start:
        // "Godot\\app_userdata\\MyGame" is shared and needs three segments, while "Godot\\MyGame"
        // needs only two.
        bool shared = SharedParents.Any(p => segments.Length >= p.Length &&
            p.Select((x, i) => x.Equals(segments[i], StringComparison.OrdinalIgnoreCase)).All(b => b));
        // Minimum depth keeps a game from claiming a whole vendor folder, and the foreign list is
        // checked against the first segment only.
        if (segments.Length < (shared ? 3 : 2) || !SafePath.IsSafeRelative(path) ||
                ForeignRoots.Contains(segments[0])) return false;
        // Only the last segment has to name the game, so "Studio\\mygame" passes for a game whose
        // id is "mygame".
        var last = segments[^1];
        return last.Equals(game.Id, StringComparison.OrdinalIgnoreCase)
            || (game.Name is { } nm && (last.Equals(nm.En, StringComparison.OrdinalIgnoreCase)
                                     || last.Equals(nm.Tr, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The kinds this client version acts on.</summary>
    public static readonly IReadOnlyList<string> Kinds = ["maintenance", "news", "update", "event", "store", "pinned"];

    /// <summary>The kinds launchers up to 0.2.14 act on; they refuse the whole file when any one
    /// item carries another kind.</summary>
    public static readonly IReadOnlyList<string> FirstKinds = ["maintenance", "news"];

    /// <summary>Returns the reason the producer must stop for, or null: what <see cref="Problem(AnnouncementsDocument)"/>
    /// rejects, a kind outside <see cref="Kinds"/>, and, unless <paramref name="newKinds"/> is set,
    /// a kind outside <see cref="FirstKinds"/>.</summary>
    public static string? PublishProblem(AnnouncementsDocument a, bool newKinds = false) {
        if (Problem(a) is { } problem) return problem;
        // An unknown kind is refused even with newKinds set; the flag only widens FirstKinds to
        // Kinds.
        if (a.Items.FirstOrDefault(i => !Kinds.Contains(i.Kind)) is { } unknown) return unknown.Id + ": kind";
        if (!newKinds && a.Items.FirstOrDefault(i => !FirstKinds.Contains(i.Kind)) is { } later)
            return later.Id + ": kind " + later.Kind + " needs --new-kinds (launchers up to 0.2.14 refuse the whole file)";
        return null;
    }

    /// <summary>Rejects: an unknown schema, a missing field, a malformed kind, and until not after from.</summary>
    public static string? Problem(AnnouncementsDocument a) {
        if (a.Schema != 1) return "schema";
        if (a.Items is null || a.Items.Any(i => i is null || i.Id is null || i.Kind is null || i.Title is null || i.Body is null))
            return "missing field";
        foreach (var i in a.Items) {
            // A kind is 1 to 32 lowercase ASCII letters, so digits, hyphens and capitals are all
            // rejected here before the kind list is consulted.
            if (i.Kind.Length == 0 || i.Kind.Length > 32 || !i.Kind.All(ch => ch is >= 'a' and <= 'z'))
                return i.Id + ": kind";
            // An until equal to from also counts as before, so every window is non-empty.
            if (i.Until is { } u && u <= i.From) return i.Id + ": until before from";
        }
        return null;
    }
}
