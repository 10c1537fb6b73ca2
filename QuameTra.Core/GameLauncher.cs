using QuameTra.Core.Steam;
using QuameTra.Manifest;

namespace QuameTra.Core;

public sealed class GameLauncher {
    /// <summary>
    /// Set on every game process the launcher starts, so the game's plugins
    /// can tell that a launcher is driving the run.
    /// </summary>
    public const string EnvLauncher = "QUAMETRA";

    /// <summary>
    /// Set alongside EnvLauncher on every start; carries the catalog id of the game being run.
    /// </summary>
    public const string EnvGame = "QUAMETRA_GAME";
    readonly LauncherPaths paths;
    readonly InstallStore store;
    readonly IPlatform platform;
    readonly ILauncherLog _log;

    public GameLauncher(LauncherPaths paths, InstallStore store, IPlatform platform,
                        ILauncherLog? log = null) {
        this.paths = paths;
        this.store = store;
        this.platform = platform;
        _log = log ?? DebugLog.Instance;
    }

    /// <summary>
    /// Start the installed game after any pending swap has been resumed and
    /// the install has passed an integrity check.
    /// </summary>
    public LaunchResult PlaySite(CatalogGame game, IReadOnlyList<string>? args = null) {
        // Pending swaps are resumed first; a game the resume reports back is
        // not started.
        if (SwapJournal.HasPending(paths, game.Id)) {
            // ResumeAll may finish other games' swaps too; only this game's presence in its result
            // blocks the start.
            if (SwapJournal.ResumeAll(paths, store, _log).Contains(game.Id)) {
                return LaunchResult.SwapPending;
            }
        }
        var g = store.Get(game.Id);
        if (g is null) {
            return LaunchResult.NotInstalled;
        }
        // A copy still running from this directory is never started a second time.
        if (platform.IsProcessRunningFrom(g.InstallDir)) {
            return LaunchResult.AlreadyRunning;
        }
            // An install outside the user's profile whose folders others can
            // write gets the full check before every start.
        if (!PrivateFolders.IsInProfile(platform, g.InstallDir) &&
                PrivateFolders.FoldersOf(g).Where(Directory.Exists).Any(platform.OthersCanWrite)) {
            // Here the full check alone decides: no fast pass, and no file timestamps are
            // rewritten.
            return IntegrityChecker.Full(g, CancellationToken.None).Clean ? Start(g, game, args) : LaunchResult.NeedsRepair;
        }
        // The fast pass splits problems into missing files, which always need a repair, and
        // damaged ones, which a full check may still clear.
        var integrity = IntegrityChecker.Fast(g);
        if (integrity.Missing.Count > 0) {
            return LaunchResult.NeedsRepair;
        }
        if (integrity.Damaged.Count > 0) {
            // Only the files the fast pass flagged are rechecked in full; any that still fail send
            // the game to repair.
            if (!IntegrityChecker.Full(g, CancellationToken.None, integrity.Damaged).Clean) {
                    return LaunchResult.NeedsRepair;
                }
            // Paths compare case-insensitively, so a flagged path matches its recorded file
            // regardless of case.
            var moved = integrity.Damaged.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Files that passed the full check get their current write time recorded, so the next
            // fast pass treats them as unchanged instead of flagging them again.
            store.Put(g with {
                    Files = [.. g.Files.Select(f => moved.Contains(f.Path)
                            ? f with {
                                MtimeUtcTicks = new FileInfo(
                                    SafePath.ToOsPath(g.InstallDir, f.Path)).LastWriteTimeUtc.Ticks,
                            }
                            : f)],
                });
        }
        return Start(g, game, args);
    }

    LaunchResult Start(InstalledGame g, CatalogGame game,
                               IReadOnlyList<string>? args) {
        var exe = Executable(g);
        if (exe is null) {
            return LaunchResult.NoExecutable;
        }
        var env = new Dictionary<string, string> {
            [EnvLauncher] = "1",
            [EnvGame] = game.Id,
            [BackgroundRuns.EnvPlan] = BackgroundRuns.PlanPath(paths, game.Id),
        };
        // A start that yields no value counts as a failure; args default to none.
        return platform.StartProcess(exe, [.. args ?? []], env).HasValue
            ? LaunchResult.Started
            : LaunchResult.StartFailed;
    }

    /// <summary>
    /// Start the Steam copy through its run URI; reports SteamUpdating when
    /// that copy still needs an update.
    /// </summary>
    public LaunchResult PlaySteam(SteamInstall copy) {
        // An AppId of zero or below means there is no Steam copy to run.
        return copy.AppId <= 0L
            ? LaunchResult.NotInstalled
            : launch(SteamLibrary.RunUri(copy.AppId), copy.NeedsUpdate);

        LaunchResult launch(string uri, bool updating) {
            // The URI is opened even while an update is pending; Steam then updates before
            // running.
            platform.OpenUri(uri);
            return updating ? LaunchResult.SteamUpdating : LaunchResult.Started;
        }
    }

    /// <summary>
    /// Deletes the game's previous install directory and forgets it; if the
    /// directory survives the delete, it stays recorded.
    /// </summary>
    public void ConfirmHealthy(string game) {
        if (store.Get(game) is not { PreviousDir: { } prev } g) {
            return;
        }
        // PreviousDir is cleared only once the directory is really gone, so a failed delete is
        // retried on the next confirm.
        PathGuard.DeleteTree(prev, _log);
        if (Directory.Exists(prev)) {
            _log.Warn("previous.delete.failed " + game);
            return;
        }
        store.Put(g with { PreviousDir = null });
    }

    /// <summary>
    /// How to start the installed game: among the game's root-level *.exe
    /// files, the only one, or else the one named after the game.
    /// </summary>
    public static string? Executable(InstalledGame g) {
        var candidates = g.Files
            .Where(f => !f.Path.Contains('/') && f.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // With several root executables, only one named exactly after the game qualifies;
        // otherwise there is none.
        InstalledFile? chosen = candidates.Count == 1
            ? candidates[0]
            : candidates.FirstOrDefault(
                f => string.Equals(f.Path, g.Game + ".exe", StringComparison.OrdinalIgnoreCase));
        if (chosen is null) {
            return null;
        }
        var osPath = SafePath.ToOsPath(g.InstallDir, chosen.Path);
        // No launch through a junction or symlink at or below the install dir.
        return PathGuard.IsReparsePoint(g.InstallDir) || PathGuard.HasReparseBelow(g.InstallDir, osPath)
            ? null
            : osPath;
    }
}
