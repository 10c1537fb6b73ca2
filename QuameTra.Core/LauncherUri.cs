using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>
/// A command handed to the launcher when it starts: <c>quametra://play/festa-arranjo</c>,
/// or <c>--game</c> for running from a console and the old shortcuts. Only a few
/// fixed, well-formed commands; the rest of the URI must name a game that is in
/// the currently trusted catalogue already.
/// </summary>
public sealed record LauncherCommand(
    LauncherVerb Verb,
    string       Game,
    // True when the command came from an quametra:// link rather than from plain arguments.
    bool         FromProtocol = false)
    {
        // Play is the one command that may go ahead without a click on OK;
        // install and update keep asking.
        public bool MayStartWithoutAClick => Verb == LauncherVerb.Play;
    }

public static class LauncherUri
{
    const string Scheme = "quametra://";
    /// <summary>
    /// Checked before any parsing, so an over-long link is dropped without being split.
    /// </summary>
    const int MaxLength = 64; // nothing real is longer

    public static LauncherCommand? Parse(string? uri, IReadOnlySet<string> catalogIds)
    {
        if (uri is null || uri.Length > MaxLength || !uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            return null;
        var rest = uri[Scheme.Length..];
        // Only one trailing slash is removed; "play/x//" still splits into three parts and is
        // refused.
        if (rest.EndsWith('/')) rest = rest[..^1]; // browsers love a trailing slash
        var parts = rest.Split('/');
        // Exactly verb and game; extra segments or a missing game id give null.
        if (parts.Length != 2) return null;
        var verb = parts[0].ToLowerInvariant() switch
        {
            "install" => LauncherVerb.Install,
            "play"    => LauncherVerb.Play,
            "update"  => LauncherVerb.Update,
            _         => (LauncherVerb?)null,
        };
        // The game must match the id pattern and be in the catalogue; an unknown verb or game
        // gives null.
        if (verb is not { } v || !IsCatalogGame(parts[1], catalogIds)) return null;
        return new(v, parts[1], FromProtocol: true);
    }

    /// <summary>
    /// <c>QuameTra.exe --uri quametra://play/&lt;game&gt;</c> (how a protocol URI is handed
    /// to the app) or <c>QuameTra.exe --game &lt;game&gt;</c> (running from a
    /// console and the old Start Menu shortcuts).
    /// </summary>
    public static LauncherCommand? FromArgs(IReadOnlyList<string> args, IReadOnlySet<string> catalogIds)
    {
        if (args.Count != 2) return null;
        // A "--uri" value goes through the same checks as a link, so it is marked as from the
        // protocol.
        if (args[0] == "--uri") return Parse(args[1], catalogIds);
        if (args[0] == "--game" && IsCatalogGame(args[1], catalogIds))
            return new(LauncherVerb.Play, args[1]);
        return null;
    }

    // A game the trusted catalogue actually lists.
    static bool IsCatalogGame(string id, IReadOnlySet<string> catalogIds) =>
        Ids.Game.IsMatch(id) && catalogIds.Contains(id);
}
