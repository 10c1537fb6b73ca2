using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>Per-game installed state — ONE record per game, replaced whole, never merged.</summary>
public sealed class InstallStore(LauncherPaths paths, IPlatform platform)
{
    /// <summary>Null when nothing is installed for the game. A record that fails the re-validation below is treated as absent rather than trusted.</summary>
    public InstalledGame? Get(string game)
    {
        // The file name comes from the game id alone; the record's own Game field is checked
        // against it in IsTrusted.
        var file = paths.GameState(game);
        try
        {
            if (!File.Exists(file)) return null;
            var g = HJson.Deserialize<InstalledGame>(File.ReadAllBytes(file));
            // A parsed record that fails validation is dropped exactly like a missing file, so
            // callers see one absent case.
            return IsTrusted(g, game) ? g : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // Corrupt, locked or unreadable records read as "not installed" rather than failing
            // the caller.
            return null;
        }
    }

    /// <summary>Re-validates a record's own fields before anything downstream trusts it. Says nothing about the bytes at that location; that is the caller's verification.
    /// Bars: <c>Game</c> matches; <c>Channel</c>/<c>Version</c> are accepted shapes, not just non-null; the install dir is a fully-qualified path whose parent is an acceptable library root and whose folder matches this game's identity marker; neither the install dir nor its parent is a reparse point; every file entry is complete, traversal-safe and carries a well-formed hash; no path is listed twice; and a previous dir, if any, sits under this game's staging area.</summary>
    public bool IsTrusted(InstalledGame? g, string game)
    {
        if (g is null || g.Game != game || g.Channel is null || g.Version is null || g.InstallDir is null || g.Files is null || g.ManifestEnvelope is null) return false;
        if (!Ids.Channels.Contains(g.Channel) || !Ids.IsVersion(g.Version)) return false;
        // A relative path would resolve against the current directory, so the parent-root check
        // below would mean nothing.
        if (!Path.IsPathFullyQualified(g.InstallDir)) return false;
        if (Path.GetDirectoryName(Path.GetFullPath(g.InstallDir)) is not { } parent
            || !LibraryRoots.IsAcceptable(parent, platform, paths) || !InstallMarker.Matches(g.InstallDir, game)) return false;
        // Both levels are checked because a link at either one could point the folder outside the
        // accepted library root.
        if (PathGuard.IsReparsePoint(g.InstallDir) || PathGuard.IsReparsePoint(parent)) return false;
        if (g.Files.Any(f => f is null || f.Path is null || f.Sha256 is null || f.Size < 0 || !SafePath.IsSafeRelative(f.Path) || !Ids.Sha256Hex.IsMatch(f.Sha256))) return false;
        // Two records for the same relative path (differing only in case) would index the same disk file twice.
        if (g.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != g.Files.Count) return false;
        // Checked against the staging area of the install dir's own parent, so a previous dir
        // cannot name another library.
        return g.PreviousDir is null || LibraryRoots.IsSameOrUnder(g.PreviousDir, paths.Staging(parent, game));
    }

    /// <summary>Every game with a parse-valid identity name (Ids.Game) whose record passes <see cref="Get"/>'s validation.</summary>
    public IReadOnlyList<InstalledGame> All()
    {
        var dir = Path.Combine(paths.State, "games");
        if (!Directory.Exists(dir)) return [];
        // Names that are not valid game ids are skipped, so stray json files never reach Get.
        return Directory.GetFiles(dir, "*.json").Select(Path.GetFileNameWithoutExtension)
            .Where(id => id is not null && Ids.Game.IsMatch(id))
            .Select(id => Get(id!)).OfType<InstalledGame>().ToList();
    }

    /// <summary>Every recorded install path, read without <see cref="IsTrusted"/> — straight off the bytes on disk. Unparseable records are skipped, not fatal; the install path is never used to read game files from here, only compared.</summary>
    public IReadOnlyList<string> RecordedInstallDirs()
    {
        var dir = Path.Combine(paths.State, "games");
        if (!Directory.Exists(dir)) return [];
        var dirs = new List<string>();
        foreach (var f in Directory.GetFiles(dir, "*.json"))
        {
            try
            {
                // No validation here on purpose: a record that fails IsTrusted still holds a
                // folder that must be counted as taken.
                if (Envelopes.ReadCapped(f) is { } b && HJson.Deserialize<InstalledGame>(b).InstallDir is { } d && Path.IsPathFullyQualified(d)) dirs.Add(d);
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        // May hold duplicates or paths to folders that no longer exist; callers only compare
        // against it.
        return dirs;
    }

    /// <summary>Replaces the installed state whole.</summary>
    public void Put(InstalledGame g) => AtomicFile.WriteAllBytes(paths.GameState(g.Game), HJson.Serialize(g));

    /// <summary>Removes the record after a full uninstall.</summary>
    public void Remove(string game) => File.Delete(paths.GameState(game));
}
