/*
 * Turns a catalog game's player-data folder, written as %APPDATA%\ or otherwise %LOCALAPPDATA%\
 * plus segments, into a full path under that user folder, or null when absent, rejected by
 * DocumentRules, or resolving outside it.
 */
using QuameTra.Manifest;

namespace QuameTra.Core;

public static class PlayerData
{
    public static string? Resolve(CatalogGame game, IPlatform p)
    {
        var dir = game.PlayerDataDir;
        if (dir is null || !DocumentRules.IsGameDataDir(dir, game)) return null;
        (string abbr, string parent) = dir.StartsWith(@"%APPDATA%\", StringComparison.Ordinal)
            ? (@"%APPDATA%\", p.RoamingAppData)
            : (@"%LOCALAPPDATA%\", p.LocalAppData);
        var segments = dir[abbr.Length..].Split('\\');
        var combined = Path.GetFullPath(Path.Combine([parent, .. segments]));
        var prefix = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // The trailing separator on prefix keeps a sibling folder such as Roaming2 from matching,
        // and the length test refuses the parent folder itself.
        if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            combined.Length == prefix.Length) return null;
        return combined;
    }
}
