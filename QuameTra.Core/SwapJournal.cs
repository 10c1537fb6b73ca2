using System.Text.Json;
using QuameTra.Manifest;
using QuameTra.Patch;

namespace QuameTra.Core;

/// <summary>
/// The crash-safe swap. Every move runs through a journal written before
/// anything is touched; <see cref="ResumeAll"/> at launcher start finishes a
/// journal whose process died, under the game lock, after verifying
/// everything. A failure rolls back to the still-intact previous version; only
/// a failed rollback leaves the install broken, and it is marked loudly then.
/// </summary>
public static class SwapJournal
{
    /// <summary>Failed attempts before the forward move is abandoned.</summary>
    public const int MaxAttempts = 3;

    /// <summary>Tries per move before a failure to move is let through.</summary>
    private const int MoveRetries = 3;

    /// <summary>
    /// Each failed move waits this times its attempt number, so with three tries the pauses are 150
    /// ms, then 300 ms, before the third failure is let through.
    /// </summary>
    private static readonly TimeSpan MoveBackoff = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Tells a test, from the one real finishing loop, which step it is
    /// finishing — so a kill can be simulated at an EXACT step of the test's
    /// choosing. Null outside a test.
    /// </summary>
    internal static readonly AsyncLocal<Action<int>> AfterStep = new();

    /// <summary>Where an interrupted swap's record is.</summary>
    public static string PathFor(LauncherPaths p, string game) =>
        Path.Combine(p.State, "swaps", Path.GetFileName(p.GameState(game)));

    public static bool HasPending(LauncherPaths p, string game) =>
        File.Exists(PathFor(p, game));

    /// <summary>
    /// Journals the whole plan, BEFORE the first step. Safe at any moment: the
    /// journal names only final files (rename targets, backup paths), the
    /// staging directory and the backup folders, which nothing had before the
    /// swap started. A crash between two steps is resumed from the record.
    /// </summary>
    public static void Begin(LauncherPaths p, Document d)
    {
        AtomicFile.WriteAllBytes(
            PathFor(p, d.Game),
            HJson.Serialize(d));
    }

    /// <summary>
    /// The three roots a journal's relative paths are joined onto, derived
    /// from its record alone.
    /// </summary>
    public static Roots RootsOf(LauncherPaths p, Document d)
    {
        string root = Path.GetFullPath(d.Record.InstallDir);
        // The staging root sits beside the install directory, in its parent, so staging and
        // backups live under the same parent as the install.
        string staging = p.Staging(Path.GetDirectoryName(root)!, d.Game);
        // With a previous version the old files are kept under previous/<that version>; without
        // one they go under replaced/<target version>.
        string back = d.PreviousVersion is { } old
            ? Path.Combine(staging, "previous", old)
            : Path.Combine(staging, "replaced", d.Record.Version);
        return new Roots(root, Path.Combine(staging, d.Record.Version), back);
    }

    /// <summary>
    /// Why no journal under this game's name describes a real swap, or null if
    /// it does. A journal is only ever written by <see cref="Run"/>, against a
    /// record already checked to be a trusted install of that same game — so
    /// every field must still hold, or the name and its content do not belong
    /// together.
    /// </summary>
    public static string? Problem(InstallStore store, Document? d, string game)
    {
        if (d is null || d.Schema != 1 || d.Game != game || !Ids.Game.IsMatch(game)
            || d.Record is null || d.Steps is null || d.Kept is null)
        {
            return "incomplete journal";
        }
        if (!store.IsTrusted(d.Record, game)) return "the record is not a trusted install";
        if (d.PreviousVersion is string v && !Ids.IsVersion(v)) return "bad previous version";
        // ToDictionary throws on two record entries whose paths differ only in case, since the
        // comparer treats them as one key.
        var files = d.Record.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // Two names for one file would make every "does it match, is it gone"
        // answer below mean both paths at once.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in d.Steps)
        {
            if (s is null || s.Path is null || s.Sha256 is null
                || !SafePath.IsSafeRelative(s.Path) || !Ids.Sha256Hex.IsMatch(s.Sha256)
                || s.Size < 0 || !claimed.Add(s.Path))
            {
                return "bad step";
            }
            bool thisIsTheRecord = files.TryGetValue(s.Path, out var f);
            // A step is what lands: the record's entry for that path must say
            // the same, byte for byte. A step for a file the record does not
            // protect could change what the next launch treats as complete,
            // so there is none.
            if (s.Kind == StepKind.Replace &&
                (!thisIsTheRecord || f!.Size != s.Size || f.Sha256 != s.Sha256))
            {
                return $"step {s.Path} is not in the record";
            }
            // A dropped path that the record still lists would be moved away and then found
            // missing by the next verified launch.
            if (s.Kind == StepKind.Drop && thisIsTheRecord)
                return $"dropped {s.Path} is in the record";
        }
        if (d.Kept.Any(k => k is null || k.Path is null || !files.ContainsKey(k.Path)))
            return "bad kept file";
        // All drops come before all replaces; a drop after a replace means
        // the plan was not built here.
        if (d.Steps.SkipWhile(s => s.Kind == StepKind.Drop).Any(s => s.Kind == StepKind.Drop))
            return "steps out of order";
        return null;
    }

    /// <summary>
    /// Completes an interrupted swap and deletes its journal — or rolls it
    /// back. The caller holds the game lock. It can be called again after ITS
    /// OWN crash.
    /// </summary>
    public static SwapResult Run(LauncherPaths p, InstallStore store, Document d, ILauncherLog log)
    {
        // A rollback that was started is never turned back into a forward
        // move; every later launch keeps rolling back.
        if (d.RollingBack) return Rollback(p, d, log);
        try
        {
            Forward(p, store, d);
            File.Delete(PathFor(p, d.Game));
            return SwapResult.Completed;
        }
        catch (Exception ex) when (ex is SwapConflictException or UnauthorizedAccessException)
        {
            // The OS — or the player through it — changed something in the
            // install folder the plan stands on. Retrying the same plan
            // cannot succeed; go back to what was known good.
            log.Warn($"swap.conflict {d.Game}", ex);
            // The rollback is given the journal as it stands now, so it sees the steps the forward
            // move had already recorded as done.
            return Rollback(p, Current(p, d), log);
        }
        catch (IOException ex)
        {
            var cur = Current(p, d);
            log.Warn($"swap.retry {d.Game} attempt {cur.Attempts + 1}", ex);
            // Attempts is read from the journal on disk, not the caller's copy, so a count
            // recorded before a crash still counts. With MaxAttempts 3, the third IOException
            // rolls back instead of writing Attempts 3.
            if (cur.Attempts + 1 >= MaxAttempts) return Rollback(p, cur, log);
            // The new count is written over the journal, which keeps every step already marked
            // Done by the failed attempt.
            Begin(p, cur with { Attempts = cur.Attempts + 1 });
            return SwapResult.Pending;
        }
    }

    /// <summary>
    /// Resumes every interrupted swap. A journal that will not load or verify
    /// is reported by name, as is every swap still pending. One PLAY must not
    /// fail two games — a swap that cannot start is left for its game's own
    /// attempt, not the whole launch.
    /// </summary>
    public static IReadOnlyList<string> ResumeAll(
        LauncherPaths p, InstallStore store, ILauncherLog log)
    {
        var dir = Path.Combine(p.State, "swaps");
        if (!Directory.Exists(dir)) return [];
        var blocked = new List<string>();
        foreach (var path in Directory.GetFiles(dir, "*.json"))
        {
            var game = Path.GetFileNameWithoutExtension(path);
            try
            {
                // The name picks a journal folder, a lock and three roots
                // derived from a record — every one of those must be what
                // Begin created, or one state file reaches outside the state
                // directory.
                if (!Ids.Game.IsMatch(game))
                    throw new SwapConflictException($"journal name {game}");
                // A game that is busy raises IOException, which the catch below turns into a
                // blocked entry; that game's swap stays pending and the other games go on.
                using var wlock = GameLock.TryAcquire(p, game)
                                  ?? throw new IOException($"{game} is busy");
                var d = Envelopes.ReadCapped(path) is byte[] raw
                    ? HJson.Deserialize<Document>(raw) : null;
                if (Problem(store, d, game) is { } bad)
                {
                    // A plan that fails its own checks is never run: moving on
                    // the strength of it could move a file no file hash
                    // describes.
                    throw new SwapConflictException(bad);
                }
                // Run returns Pending both for a retried forward move and for a failed rollback;
                // both leave the journal and report the game.
                if (Run(p, store, d!, log) == SwapResult.Pending) blocked.Add(game);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.Warn($"swap.resume.failed {game}", ex);
                blocked.Add(game);
            }
        }
        return blocked;
    }

    /// <summary>What the journal says now — it may be newer than the caller's
    /// copy if an attempt crashed after recording its own progress.</summary>
    private static Document Current(LauncherPaths p, Document d)
    {
        try
        {
            return Envelopes.ReadCapped(PathFor(p, d.Game)) is byte[] raw
                ? HJson.Deserialize<Document>(raw) : d;
        }
        catch (Exception ex) when (ex is JsonException or IOException) { return d; }
    }

    /// <summary>
    /// The plan, applied in order. Every step is recorded as done right after
    /// it is done, so a crash between the two repeats a step that is
    /// idempotent (a staged file already moved, a backed-up file already gone).
    /// </summary>
    private static void Forward(LauncherPaths p, InstallStore store, Document d)
    {
        var roots = RootsOf(p, d);
        var steps = d.Steps.ToList();
        for (int i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            if (step.Kind == StepKind.Replace &&
                (i == 0 || steps[i - 1].Kind != StepKind.Replace))
            {
                // Before the first replace: folders the drops emptied go
                // first, so a file can take the place of one.
                RemoveEmptyParents(roots.Install,
                    steps.Where(s => s.Kind == StepKind.Drop).Select(s => s.Path));
            }
            // The empty-folder cleanup above still runs for a resumed journal whose drops are all
            // Done, because a crash may have come before it finished.
            if (step.Done) continue;
            if (step.Kind == StepKind.Drop) DropForward(roots, step);
            else ReplaceForward(roots, step);
            // Done is recorded after the move; a crash between the two repeats a move whose
            // early-return checks make it harmless.
            steps[i] = step with { Done = true };
            // Begin is passed the full Steps list each time, so the journal always holds every
            // step with the Done marks so far.
            Begin(p, d with { Steps = steps });
            // Called after the progress is written, so a simulated kill here resumes from a
            // journal that already counts step i as done.
            AfterStep.Value?.Invoke(i);
        }
        RemoveEmptyParents(roots.Install,
            steps.Where(s => s.Kind == StepKind.Drop).Select(s => s.Path));
        foreach (var k in d.Kept)
        {
            var f = new FileInfo(SafePath.ToOsPath(roots.Install, k.Path));
            // The fingerprint means "the player has not touched it since the
            // isolation"; a size alone cannot stand in for that.
            if (!f.Exists || f.Length != k.Size || f.LastWriteTimeUtc.Ticks != k.MtimeUtcTicks)
                throw new SwapConflictException($"{k.Path} changed during the update");
        }
        // Every entry is re-stamped with the mtime of what now sits on disk,
        // after its size is checked — a stale one would fail the next verified
        // launch.
        store.Put(d.Record with
        {
            InstallDir = roots.Install,
            Files = d.Record.Files.Select(f => Stamp(roots.Install, f)).ToList(),
        });
    }

    /// <summary>
    /// Moves one dropped file aside into the backup tree, for rollback. It is
    /// MOVED, not copied, so the name is never present twice. A crash after
    /// the move and before <c>Done</c> is resumed by the installed file being
    /// gone.
    /// </summary>
    private static void DropForward(Roots r, Step s)
    {
        string installed = Guarded(r.Install, s.Path);
        string keep = Guarded(r.Backup, s.Path);
        // A missing installed file is taken as already moved; this also holds when it was never
        // present, and the step is then just marked done.
        if (!File.Exists(installed)) return; // resumed after the move already landed
        Move(r.Backup, installed, keep);
    }

    /// <summary>
    /// Puts one replaced file in place, keeping the old one for rollback.
    /// </summary>
    /// <exception cref="SwapConflictException">the staged file is gone and the installed one
    /// is not the new version either — nothing to resume from.</exception>
    private static void ReplaceForward(Roots r, Step s)
    {
        string staged = Guarded(r.Staging, s.Path);
        string installed = Guarded(r.Install, s.Path);
        string keep = Guarded(r.Backup, s.Path);
        if (!File.Exists(staged))
        {
            // The staged file is already gone and the installed one is the new version, which is
            // how a crash after this step's move but before Done shows up.
            if (File.Exists(installed) && Matches(installed, s)) return; // already in place
            throw new SwapConflictException($"{s.Path}: the staged file is gone and the installed one is not the new version");
        }
        if (!Matches(staged, s))
        {
            // Tampering between verification and the swap.
            throw new SwapConflictException($"{s.Path}: the staged file changed after verification");
        }
        if (Directory.Exists(installed))
        {
            // Only an empty folder is removed to make room; one with contents is a conflict and
            // leads to a rollback, never a deletion.
            if (Directory.EnumerateFileSystemEntries(installed).Any())
                throw new SwapConflictException($"{s.Path}: a folder with files is where the file goes");
            Directory.Delete(installed); // an empty folder where the file goes
        }
        // Set the old one aside, then the new one in.
        if (File.Exists(installed)) Move(r.Backup, installed, keep);
        Move(r.Install, staged, installed);
    }

    private static SwapResult Rollback(LauncherPaths p, Document d, ILauncherLog log)
    {
        try
        {
            // The marker is written before any file is moved back, so a crash during the rollback
            // resumes as a rollback, never as a forward move.
            Begin(p, d with { RollingBack = true });
            Rollback(p, d);
            File.Delete(PathFor(p, d.Game));
            log.Warn($"swap.rolled-back {d.Game}", null);
            return SwapResult.RolledBack;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SwapConflictException)
        {
            // The fallback failed too. The install may hold some new files and
            // some old ones; the journal stays (keeping the marker and the
            // evidence) and the game is reported, loudly.
            log.Warn($"swap.rollback.pending {d.Game}", ex);
            return SwapResult.Pending;
        }
    }

    private static void Rollback(LauncherPaths p, Document d)
    {
        var r = RootsOf(p, d);
        // Reverse order: the last move undoes first.
        foreach (var s in d.Steps.Reverse())
        {
            if (s.Kind == StepKind.Replace)
            {
                string staged = Guarded(r.Staging, s.Path);
                string installed = Guarded(r.Install, s.Path);
                string backed = Guarded(r.Backup, s.Path);
                // Go-home touches only what the new version can own: a present
                // file whose hash is not the step's belongs to nobody here.
                // Only a present one that matches goes home — an absent staged
                // file that is also absent from the install is a crash EARLIER
                // in the plan, and the backup still restores the old file.
                if (!File.Exists(staged) && File.Exists(installed) && Matches(installed, s))
                    Move(r.Staging, installed, staged);
                // A backup is restored only into an empty place, so running the rollback again
                // after a crash never moves a file twice.
                if (File.Exists(backed) && !File.Exists(installed))
                    Move(r.Install, backed, installed);
            }
            else
            {
                string installed = Guarded(r.Install, s.Path);
                string backed = Guarded(r.Backup, s.Path);
                if (File.Exists(backed) && !File.Exists(installed))
                    Move(r.Install, backed, installed);
            }
        }
        // Replaces could have created folders in the install that the old version lacked; once
        // their files are gone those folders are removed.
        RemoveEmptyParents(r.Install,
            d.Steps.Where(s => s.Kind == StepKind.Replace).Select(s => s.Path));
    }

    private static bool Matches(string path, Step s)
    {
        var f = new FileInfo(path);
        return f.Exists && f.Length == s.Size &&
            PatchEngine.Sha256Of(path).AsSpan().SequenceEqual(Convert.FromHexString(s.Sha256));
    }

    /// <summary>The final path of a relative one under the given root.</summary>
    private static string Guarded(string root, string relative) =>
        PathGuard.Guarded(root, relative);

    /// <summary>
    /// Moves a file over its destination, creating the destination's folder.
    /// A file standing where a folder must go is a conflict; a failed move is
    /// retried a few times with a growing pause.
    /// </summary>
    private static void Move(string root, string from, string to)
    {
        var fullRoot = Path.GetFullPath(root);
        // The walk stops at the first folder that already exists or at the root, so only folders
        // this move would create are checked for a file in their place.
        for (var parent = Path.GetDirectoryName(to);
             parent is not null && parent.Length > fullRoot.Length &&
             !Directory.Exists(parent);
             parent = Path.GetDirectoryName(parent))
        {
            if (File.Exists(parent))
                throw new SwapConflictException(parent + " is a file where a folder must go");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(from, to, overwrite: true);
                return;
            }
            // A moment for a reader to finish with the file.
            catch (IOException) when (attempt < MoveRetries)
            {
                // A wait is taken only between tries; the last try's IOException is not caught
                // here and reaches the caller, where Run counts it against MaxAttempts.
                Thread.Sleep(MoveBackoff * attempt);
            }
        }
    }

    /// <summary>
    /// Removes every directory under the root that the applied steps made
    /// empty — never a directory that still holds a file, and never anything
    /// above the root itself.
    /// </summary>
    private static void RemoveEmptyParents(string root, IEnumerable<string> relatives)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var dir in relatives
                     .SelectMany(rel =>
                     {
                         var found = new List<string>();
                         for (var dir = Path.GetDirectoryName(SafePath.ToOsPath(root, rel));
                              dir is not null && dir.Length > rootFull.Length;
                              dir = Path.GetDirectoryName(dir))
                         {
                             found.Add(dir);
                         }
                         return found;
                     })
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     // Leaves before their parents: the first one that is
                     // still empty takes its parent with it.
                     .OrderByDescending(d => d.Length))
        {
            // Link-hosted trees are left alone — see PathGuard.HasReparseBelow.
            if (Directory.Exists(dir) && !PathGuard.HasReparseBelow(rootFull, dir) &&
                !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
    }

    private static InstalledFile Stamp(string root, InstalledFile f)
    {
        var osPath = SafePath.ToOsPath(root, f.Path);
        var info = new FileInfo(osPath);
        if (!info.Exists || info.Length != f.Size)
        {
            throw new SwapConflictException(
                $"{f.Path}: on disk {(info.Exists ? info.Length : -1)} bytes, the release says {f.Size}");
        }
        // Only the mtime is refreshed; the size was checked above, and a mismatch fails the swap
        // instead of stamping a wrong file.
        return f with { MtimeUtcTicks = info.LastWriteTimeUtc.Ticks };
    }

    // ----- journal model -------

    /// <summary>What happens to one relative path during the swap.</summary>
    public enum StepKind { Drop, Replace }

    /// <summary>One relative path's fate.</summary>
    public sealed record Step(StepKind Kind, string Path, long Size, string Sha256, bool Done);

    /// <summary>A preserved file: user-owned, untouched by the swap. It is
    /// never re-hashed, only checked for the same length and mtime.</summary>
    /// <param name="MtimeUtcTicks">when it was isolated; a player edit since
    /// that time is told apart from a crash's own file</param>
    public sealed record KeptFile(string Path, long Size, long MtimeUtcTicks);

    /// <summary>The plan: which target record it brings under which paths,
    /// what to remove, what to keep, and how far it has gone.</summary>
    public sealed record Document(
        int Schema,
        string Game,
        /// <summary>the target version's LOCAL record — the exact file tree
        /// this plan makes the truth for, in its entirety</summary>
        InstalledGame Record,
        /// <summary>null, or the version the record named before the plan</summary>
        string? PreviousVersion,
        IReadOnlyList<Step> Steps,
        IReadOnlyList<KeptFile> Kept,
        /// <summary>flipped when a rollback starts, and never back: a failed
        /// rollback must never be retried as if it were still going
        /// forward</summary>
        bool RollingBack = false,
        int Attempts = 0);

    /// <summary>Which directory each journal path is joined onto: the installed
    /// files, the verified staging tree, and their backups.</summary>
    public sealed record Roots(string Install, string Staging, string Backup);
}
