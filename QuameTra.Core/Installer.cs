using System.IO.Compression;
using System.Net.Http.Json;
using QuameTra.Manifest;
using QuameTra.Patch;

namespace QuameTra.Core;

/// <summary>
/// Everything that changes what is on a player's disk: install, update,
/// repair, adoption of an existing folder and removal. Files that already
/// match the release are kept in place; the others are rebuilt in a staging
/// folder and switched in through the swap journal, which can resume or roll
/// back an interrupted switch.
/// </summary>
public sealed class Installer
{
    private readonly HttpClient http;
    private readonly LauncherPaths paths;
    private readonly InstallStore store;
    private readonly IPlatform platform;
    private readonly PatchOptions? options;
    private readonly ILauncherLog _log;

    public Installer(HttpClient http, LauncherPaths paths, InstallStore store,
        IPlatform platform, PatchOptions? options = null, ILauncherLog? log = null)
    {
        this.http = http;
        this.paths = paths;
        this.store = store;
        this.platform = platform;
        this.options = options;
        _log = log ?? DebugLog.Instance;
    }

    /// <summary>
    /// Resumes or rolls back every swap a previous session left unfinished.
    /// Returns the games whose swap is still pending.
    /// </summary>
    public IReadOnlyList<string> ResumePendingSwaps() =>
        SwapJournal.ResumeAll(paths, store, _log);

    public Task<InstallOutcome> ApplyAsync(
        CatalogGame game, ReleaseInfo release, string libraryRoot,
        IProgress<InstallProgress>? progress, CancellationToken ct) =>
        ApplyCoreAsync(game, release, libraryRoot, progress, keepPrevious: true, ct);

    private async Task<InstallOutcome> ApplyCoreAsync(
        CatalogGame game, ReleaseInfo release, string libraryRoot,
        IProgress<InstallProgress>? progress, bool keepPrevious, CancellationToken ct)
    {
        if (release.Manifest.Game != game.Id)
            throw new ArgumentException(
                $"release of {release.Manifest.Game} applied to {game.Id}");

        // An unfinished swap of THIS game is resolved first; while it is still
        // pending nothing else may touch the game's folder.
        if (SwapJournal.HasPending(paths, game.Id) &&
            ResumePendingSwaps().Contains(game.Id))
            return InstallOutcome.SwapPending;

        using var held = GameLock.TryAcquire(paths, game.Id);
        if (held == null) return InstallOutcome.Busy;

        // The launcher's own marker file is never part of a release:
        // a manifest carrying it could never be installed.
        if (release.Manifest.Files.Any(f =>
            f.Path.Equals(InstallMarker.FileName, StringComparison.OrdinalIgnoreCase)))
            return InstallOutcome.VerificationFailed;

        var installed = store.Get(game.Id);
        // Going to an older build is refused, while the same build passes, which lets a repair
        // reuse this path.
        if (installed != null && release.Manifest.Build < installed.Build)
            return InstallOutcome.OlderBuild;

        // Where a fresh install will go: under the library the player chose,
        // which is checked first. A record keeps its own folder.
        if (installed == null)
        {
            var libraryProblem = LibraryRoots.Problem(libraryRoot, platform, paths);
            if (libraryProblem != null)
                throw new ArgumentException($"library folder {libraryRoot}: {libraryProblem}");
        }
        // An existing install keeps its recorded folder whatever libraryRoot is passed, and only a
        // fresh install lands in libraryRoot/<game id>.
        string installDir = Path.GetFullPath(installed?.InstallDir ??
            Path.Combine(libraryRoot, game.Id));

        if (Directory.Exists(installDir) && platform.IsProcessRunningFrom(installDir))
            return InstallOutcome.GameRunning;

        string parent = Path.GetDirectoryName(installDir)!;
        string gameStaging = paths.Staging(parent, game.Id);

        var changed = new List<ManifestFile>();
        var kept = new List<SwapJournal.KeptFile>();
        try
        {
            long totalBytes = release.Manifest.Files.Sum(f => f.Size);
            long examined = 0;
            foreach (var f in release.Manifest.Files)
            {
                progress?.Report(new InstallProgress(f.Path, examined, totalBytes, InstallPhase.Checking));
                var current = InPlace(installDir, f, ct);
                if (current != null) kept.Add(current);
                else changed.Add(f);
                examined += f.Size;
            }
        }
        catch (OperationCanceledException) { return InstallOutcome.Cancelled; }

        long needed = changed.Sum(f => f.Size);
        // Only the bytes of changed files need room, because kept files stay in place. For
        // example, 3 GB of 40 GB changed needs about 3 GB, as judged by DiskSpace.Enough.
        if (!DiskSpace.Enough(platform, parent, needed, out long _))
            return InstallOutcome.NoDiskSpace;

        string staging = Path.Combine(
            gameStaging, release.Manifest.Version);
        try
        {
            PrivateFolders.Ensure(platform, staging);
            if (Directory.Exists(installDir))
                PrivateFolders.Ensure(platform, installDir);
        }
        catch (UnauthorizedAccessException e)
        {
            _log.Warn($"install.folder.not-private {game.Id}", e);
            return InstallOutcome.FolderNotPrivate;
        }

        var engine = new PatchEngine(http, options);
        long done = 0;
        try
        {
            foreach (var f in changed)
            {
                ct.ThrowIfCancellationRequested();
                string temp = SafePath.ToOsPath(staging, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
                var expected = Convert.FromHexString(f.Sha256);

                // A staged file is reused only when no patch journal sits beside it, so a
                // half-built file whose journal is still there is rebuilt instead of trusted. Its
                // length and hash must both match the manifest.
                if (File.Exists(temp) &&
                    !File.Exists(PatchJournal.PathFor(temp)) &&
                    new FileInfo(temp).Length == f.Size &&
                    PatchEngine.Sha256Of(temp).AsSpan().SequenceEqual(expected))
                {
                    done += f.Size;
                    continue;
                }

                string? oldPath = SafePath.ToOsPath(installDir, f.Path);
                if (!File.Exists(oldPath)) oldPath = null;
                long before = done;
                var fileProgress = new Relay<PatchProgress>(p =>
                    progress?.Report(new InstallProgress(
                        f.Path, before + p.BytesDone, needed, InstallPhase.Downloading)));

                var source = new Uri(release.VersionRoot, "files/" + Escape(f.Path));
                // A zero-length file has no block signature to fetch. It is written empty and
                // still checked against the manifest hash.
                if (f.Size == 0)
                {
                    // No bytes to rebuild.
                    await File.WriteAllBytesAsync(temp, Array.Empty<byte>(), ct);
                    if (!PatchEngine.Sha256Of(temp).AsSpan().SequenceEqual(expected))
                        throw new PatchVerificationException($"{f.Path}: empty file does not match the manifest");
                }
                else
                {
                    var signatureFile = await ReadSignatureAsync(release, f, ct);
                    await engine.BuildAsync(
                        new PatchRequest(source, signatureFile, expected, temp, oldPath),
                        fileProgress, ct);
                }
                done += f.Size;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return InstallOutcome.Cancelled;
        }
        catch (PatchVerificationException e)
        {
            _log.Warn($"install.verify.failed {game.Id}", e);
            return InstallOutcome.VerificationFailed;
        }
        catch (Exception e) when (e is HttpRequestException or IOException
            or TaskCanceledException or TimeoutException)
        {
            _log.Warn($"install.download.failed {game.Id}", e);
            return InstallOutcome.DownloadFailed;
        }

        // The running check is repeated after the download, since the game may have been started
        // while the files were being rebuilt, and the swap must not replace files a running game
        // holds.
        if (Directory.Exists(installDir) && platform.IsProcessRunningFrom(installDir))
            return InstallOutcome.GameRunning;

        // Apply via the swap journal: dropped and changed files are listed as
        // steps, files kept in place are recorded with their facts.
        string? retainPrevious = keepPrevious && installed != null ? installed.Version : null;

        var newPaths = new HashSet<string>(
            release.Manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // When there is no record, the null-conditional chain yields null and the fallback lists
        // only Replace steps. With a record, files that the new manifest no longer lists are
        // dropped first, compared without regard to case.
        var steps = installed?.Files
            .Where(f => !newPaths.Contains(f.Path))
            .Select(f => new SwapJournal.Step(SwapJournal.StepKind.Drop, f.Path, f.Size, f.Sha256, false))
            .Concat(changed.Select(f => new SwapJournal.Step(
                SwapJournal.StepKind.Replace, f.Path, f.Size, f.Sha256, false)))
            .ToList()
            ?? changed.Select(f => new SwapJournal.Step(
                SwapJournal.StepKind.Replace, f.Path, f.Size, f.Sha256, false)).ToList();

        // A normal update keeps the outgoing version under previous/<version>. A repair passes
        // keepPrevious false and carries over whatever previous folder the record already names.
        string? previousDir = retainPrevious != null
            ? Path.Combine(gameStaging, "previous", retainPrevious)
            : installed?.PreviousDir;

        var newGame = new InstalledGame(
            game.Id, release.Manifest.Channel, release.Manifest.Version,
            release.Manifest.Build, installDir, release.ManifestEnvelope,
            release.Manifest.Files.Select(f => new InstalledFile(
                f.Path, f.Size, 0, f.Sha256)).ToList(),
            DateTimeOffset.UtcNow, previousDir, installed?.Adopted ?? false);

        var document = new SwapJournal.Document(
            1, game.Id, newGame,
            retainPrevious, steps, kept, false, 0);

        // The backup folder is re-used by every swap, so what an earlier swap
        // left in it must go first or the new backups collide.
        SwapResult result;
        try
        {
            PrivateFolders.Ensure(platform, installDir);
            // The marker is written before the journal begins, so any folder the swap touches
            // already says which game it belongs to.
            InstallMarker.Write(installDir, game.Id);
            var roots = SwapJournal.RootsOf(paths, document);
            // The backup root is cleared before Begin, so a crash after this line and before Begin
            // still leaves no journal that points at stale backups.
            TryDelete(roots.Backup);
            SwapJournal.Begin(paths, document);
            result = SwapJournal.Run(paths, store, document, _log);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"install.swap.pending {game.Id}", e);
            // If the swap fails after Begin, the journal still exists and a later resume settles
            // it. If it fails before Begin, nothing was switched, so the failure is reported as
            // DownloadFailed.
            return SwapJournal.HasPending(paths, game.Id)
                ? InstallOutcome.SwapPending
                : InstallOutcome.DownloadFailed;
        }

        switch (result)
        {
            case SwapResult.RolledBack:
                return InstallOutcome.RolledBack;
            case SwapResult.Completed:
                TryDelete(staging);
                // When nothing was retained, the replaced copies of this version serve no rollback
                // and are removed. When a previous version is kept, they are left in place.
                if (retainPrevious == null)
                    TryDelete(Path.Combine(gameStaging, "replaced", release.Manifest.Version));
                return InstallOutcome.Done;
            default:
                return InstallOutcome.SwapPending;
        }
    }

    /// <summary>A file kept without downloading: its size and hash say it is THIS file of THIS version.</summary>
    private static SwapJournal.KeptFile? InPlace(string installDir, ManifestFile f, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var facts = new FileInfo(SafePath.ToOsPath(installDir, f.Path));
        if (!facts.Exists) return null;
        long length = facts.Length;
        long ticks = facts.LastWriteTimeUtc.Ticks;
        if (!IntegrityChecker.Matches(installDir, f.Path, f.Size, f.Sha256, out bool _))
            return null;

        // Re-read the facts: hashing the file can take long enough for the game
        // to start writing it, and the promise below must still be true.
        facts.Refresh();
        if (!facts.Exists ||
            facts.Length != length ||
            facts.LastWriteTimeUtc.Ticks != ticks)
            return null;
        return new SwapJournal.KeptFile(f.Path, length, ticks);
    }

    private async Task<FileSignature> ReadSignatureAsync(
        ReleaseInfo release, ManifestFile f, CancellationToken ct)
    {
        var document = await HttpDocuments.GetCappedAsync(
            http, new Uri(release.VersionRoot, Escape(f.Signature)),
            ct, 16 << 20) ??
                throw new HttpRequestException($"{f.Signature}: not available");
        if (ManifestVerifier.Sha256Hex(document) != f.SignatureSha256)
            throw new PatchVerificationException($"{f.Signature}: signature file hash mismatch");
        try
        {
            var signature = SignatureFormat.Read(new MemoryStream(document));
            // The signature must describe exactly this file, with the same length and the
            // release's block size, or the patch would rebuild against the wrong layout.
            if (signature.Length != f.Size || signature.BlockSize != release.Manifest.BlockSize)
                throw new PatchVerificationException($"{f.Signature}: does not describe {f.Path}");
            return signature;
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
        {
            throw new PatchVerificationException($"{f.Signature}: {e.Message}");
        }
    }

    /// <summary>
    /// Each path segment is escaped on its own so the '/' separators survive. For example, "data/a
    /// b.pck" becomes "data/a%20b.pck".
    /// </summary>
    internal static string Escape(string manifestPath) =>
        string.Join('/', manifestPath.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// Removes a folder tree through PathGuard, which logs what it could not remove.
    /// </summary>
    private void TryDelete(string dir)
    {
        PathGuard.DeleteTree(dir, _log);
    }

    /// <summary>Re-applies the installed release, rebuilding only the files that no longer match.</summary>
    public async Task<InstallOutcome> RepairAsync(
        CatalogGame game, ReleaseInfo release,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var installed = store.Get(game.Id) ?? throw
            new InvalidOperationException($"{game.Id} is not installed");
        var m = release.Manifest;
        if (m.Channel != installed.Channel || m.Version != installed.Version ||
            m.Build != installed.Build)
            return InstallOutcome.ReleaseMismatch;
        if (platform.IsProcessRunningFrom(installed.InstallDir))
            return InstallOutcome.GameRunning;
        return await ApplyCoreAsync(game, release,
            Path.GetDirectoryName(installed.InstallDir)!, progress, keepPrevious: false, ct);
    }

    public void RecordFullCheck(InstalledGame g, DateTimeOffset now) =>
        store.Put(g with { LastFullCheck = now });

    /// <summary>
    /// Takes over a folder the player already has without downloading: every
    /// file is hashed against the release. The folder is refused when one of
    /// the game's main files is damaged or nothing matches; otherwise it is
    /// recorded, and files that are damaged or missing are left out of the
    /// record for a later update or repair to bring back.
    /// </summary>
    public IntegrityReport Adopt(
        CatalogGame game, ReleaseInfo release, string existingDir, CancellationToken ct)
    {
        if (release.Manifest.Game != game.Id)
            throw new ArgumentException(
                $"release of {release.Manifest.Game} adopted as {game.Id}");
        using var held = GameLock.TryAcquire(paths, game.Id)
            ?? throw new AdoptionRefusedException(AdoptionRefusal.Busy, $"{game.Id} is busy");
        // The trailing separator is trimmed so the folder compares the same when given as
        // "C:\Games\X\" or "C:\Games\X".
        string dir = Path.GetFullPath(existingDir).TrimEnd(Path.DirectorySeparatorChar);
        var (refusal, problem) = AdoptionProblem(game, dir);
        if (problem != null)
            throw new AdoptionRefusedException(refusal, $"{dir}: {problem}");

        var files = release.Manifest.Files
            .Select(f => new InstalledFile(f.Path, f.Size, 0, f.Sha256))
            .ToList();
        var record = new InstalledGame(
            game.Id, release.Manifest.Channel, release.Manifest.Version,
            release.Manifest.Build, dir, release.ManifestEnvelope, files,
            null, null, true);

        var report = IntegrityChecker.Full(record, ct, null);
        var bad = report.Damaged.Concat(report.Missing).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A game's main files: the executables and data packs at the top of
        // the folder. Without any, every file of the release counts.
        var main = files
            .Where(f => !f.Path.Contains('/') &&
                (f.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                 f.Path.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var damaged = report.Damaged.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var serious = main.Count > 0 ? main : files;
        // A damaged main file refuses the folder. A missing main file alone does not, unless every
        // main file is bad. When the release has no top-level .exe or .pck, the folder is refused
        // only when all of its files are bad.
        if (main.Any(f => damaged.Contains(f.Path)) || serious.All(f => bad.Contains(f.Path)))
            throw new AdoptionRefusedException(AdoptionRefusal.NotThisGame,
                $"{dir}: the game's main files do not match {game.Id} {release.Manifest.Version}");

        // Matching files are recorded with the player's facts; damaged and
        // missing files are left out of the record.
        var recorded = files.Where(f => !bad.Contains(f.Path)).Select(f => f with
        {
            MtimeUtcTicks = new FileInfo(SafePath.ToOsPath(dir, f.Path)).LastWriteTimeUtc.Ticks,
        }).ToList();
        // The marker first: a crash between the two writes must not leave a record
        // with no marker.
        InstallMarker.Write(dir, game.Id);
        store.Put(record with { Files = recorded, LastFullCheck = DateTimeOffset.UtcNow });
        return report;
    }

    /// <summary>
    /// A folder may be taken over only where an update could never later move,
    /// rename or delete it by accident: not a drive root, not a link, not under
    /// the player's personal folders, not in the launcher's own tree, not in a
    /// disallowed library, not running, without a pending update, and not
    /// inside or around another install or marked as another game's folder.
    /// </summary>
    private (AdoptionRefusal, string?) AdoptionProblem(CatalogGame game, string dir)
    {
        if (!Directory.Exists(dir)) return (AdoptionRefusal.NoFolder, "no such folder");
        if (File.Exists(paths.GameState(game.Id)))
            return (AdoptionRefusal.AlreadyInstalled, "the game already has an install record");
        if (SwapJournal.HasPending(paths, game.Id))
            return (AdoptionRefusal.UpdatePending, "an update of the game is pending");
        if (platform.IsProcessRunningFrom(dir))
            return (AdoptionRefusal.InUse, "a program is running from it");
        string? parent = Path.GetDirectoryName(dir);
        if (parent == null) return (AdoptionRefusal.DriveRoot, "a drive root");
        if (PathGuard.IsReparsePoint(dir) || PathGuard.IsReparsePoint(parent))
            return (AdoptionRefusal.Link, "reached through a link");
        if (platform.ShellFolders.Any(s => LibraryRoots.IsSameOrUnder(s, dir)))
            return (AdoptionRefusal.PersonalFolder,
                "a personal folder (profile, Documents, Desktop, Downloads)");
        if (LibraryRoots.IsSameOrUnder(paths.Root, dir) ||
            LibraryRoots.IsSameOrUnder(paths.Games, dir))
            return (AdoptionRefusal.LauncherFolder, "the launcher's own folder or library");
        string? libraryProblem = LibraryRoots.Problem(parent, platform, paths);
        if (libraryProblem != null)
            return (AdoptionRefusal.LibraryNotAllowed, libraryProblem);
        foreach (var other in store.All())
            if (LibraryRoots.IsSameOrUnder(other.InstallDir, dir) ||
                LibraryRoots.IsSameOrUnder(dir, other.InstallDir))
                return (AdoptionRefusal.OtherInstall, $"inside or around {other.Game}'s install");
        if (File.Exists(Path.Combine(dir, InstallMarker.FileName)) &&
            !InstallMarker.Matches(dir, game.Id))
            return (AdoptionRefusal.OtherGame, "marked as another game's folder");
        // The refusal value is ignored when the problem is null, and Busy is only a placeholder
        // here.
        return (AdoptionRefusal.Busy, null);
    }

    /// <summary>
    /// Removes the files the install state knows about plus the game's staging
    /// area. Player data is removed only for an explicit remove.
    ///
    /// <para>The install state is read under the game lock, and a pending swap
    /// is resolved first so removal acts on the state that then stands.</para>
    ///
    /// <para>A recorded file reached through a link is not followed; it is
    /// reported among the files left behind.</para>
    /// </summary>
    public UninstallResult Uninstall(
        CatalogGame game, bool deletePlayerData, IProgress<double>? progress = null)
    {
        using var held = GameLock.TryAcquire(paths, game.Id);
        if (held == null)
            return new UninstallResult(UninstallOutcome.Busy, Array.Empty<string>(), false);

        // A pending update is resumed (or rolled back) before anything at all is
        // removed. The lock is released first - the resume re-takes it.
        if (SwapJournal.HasPending(paths, game.Id))
        {
            // The lock is released before resuming, because the resume takes the same game lock.
            // The recursive call then takes it again and sees the resolved state. It recurses at
            // most once per resolved journal, because the next pass finds no pending swap.
            held.Dispose();
            if (ResumePendingSwaps().Contains(game.Id))
                return new UninstallResult(UninstallOutcome.SwapPending, Array.Empty<string>(), false);
            return Uninstall(game, deletePlayerData, progress);
        }

        var installed = store.Get(game.Id);
        // A state file the store does not accept is left alone.
        if (installed == null && File.Exists(paths.GameState(game.Id)))
            return new UninstallResult(
                UninstallOutcome.NotTrusted, Array.Empty<string>(), false);

        IReadOnlyList<string> left = Array.Empty<string>();
        if (installed != null)
        {
            if (platform.IsProcessRunningFrom(installed.InstallDir))
                return new UninstallResult(
                    UninstallOutcome.GameRunning, Array.Empty<string>(), false);
            string owner = Path.GetDirectoryName(installed.InstallDir)!;
            try
            {
                left = RemoveInstalledFiles(installed, progress);
            }
            finally
            {
                // Cleanup is best-effort, but the record always goes, together
                // with the staging area and any swap journal of the game.
                TryDelete(paths.Staging(owner, game.Id));
                // The shared .quametra-staging folder is removed only when no other game still
                // stages there.
                RemoveIfEmpty(owner, Path.Combine(owner, ".quametra-staging"));
                if (File.Exists(SwapJournal.PathFor(paths, game.Id)))
                    File.Delete(SwapJournal.PathFor(paths, game.Id));
                store.Remove(game.Id);
            }
        }

        bool dataRemoved = false;
        if (deletePlayerData)
        {
            string? playerData = PlayerData.Resolve(game, platform);
            if (playerData != null && Directory.Exists(playerData))
            {
                TryDelete(playerData);
                dataRemoved = !Directory.Exists(playerData);
            }
        }

        return new UninstallResult(
            installed != null ? UninstallOutcome.Removed : UninstallOutcome.NotInstalled,
            left, dataRemoved);
    }

    /// <summary>
    /// Deletes the recorded files, skipping any reached through a link, then
    /// the folders left empty. Returns what is left behind.
    /// </summary>
    private List<string> RemoveInstalledFiles(InstalledGame installed, IProgress<double>? progress)
    {
        string installDir = installed.InstallDir;
        var left = new List<string>();
        long total = installed.Files.Count;
        // The divisor is at least 1, so a record with no files reports no progress instead of
        // dividing by zero.
        long currentTotal = Math.Max(1, total);
        int seen = 0;
        foreach (var file in installed.Files)
        {
            string path = SafePath.ToOsPath(installDir, file.Path);
            // A path that passes through a link below the install folder is not deleted, because
            // deleting it would act on whatever the link points to.
            if (PathGuard.HasReparseBelow(installDir, path))
                left.Add(file.Path);
            else
                TryDeleteFile(path);
            progress?.Report((double)++seen / currentTotal);
        }
        TryDeleteFile(Path.Combine(installDir, InstallMarker.FileName));
        if (!Directory.Exists(installDir)) return left;

        // Only EMPTY directories are removed: the player may have put a
        // screenshot or mod file in any of them. Deepest first, so a folder
        // emptied of its subfolders is removed too.
        foreach (var dir in Directory.EnumerateDirectories(installDir, "*", PathGuard.NoReparse)
                     .OrderByDescending(d => d.Length))
            RemoveIfEmpty(installDir, dir);
        // The install folder itself goes only when empty, and the link check is made from its
        // parent.
        RemoveIfEmpty(Path.GetDirectoryName(installDir)!, installDir);
        if (!Directory.Exists(installDir)) return left;
        return Remaining(installDir, installDir)
            .Concat(left.Select(p => p.Replace('/', Path.DirectorySeparatorChar)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IEnumerable<string> Remaining(string root, string dir)
    {
        IEnumerable<string> entries;
        try { entries = Directory.EnumerateFileSystemEntries(dir).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { entries = Array.Empty<string>(); }
        foreach (var entry in entries)
        {
            // Links are reported as entries and never descended into, so a link to elsewhere is
            // never listed through.
            if (PathGuard.IsReparsePoint(entry) || File.Exists(entry))
                yield return Path.GetRelativePath(root, entry);
            else
                foreach (var child in Remaining(root, entry))
                    yield return child;
        }
    }

    private void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"uninstall.delete.failed {path}", e);
        }
    }

    private void RemoveIfEmpty(string root, string dir)
    {
        try
        {
            if (Directory.Exists(dir) &&
                !PathGuard.HasReparseBelow(root, dir) &&
                !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"uninstall.rmdir.failed {dir}", e);
        }
    }

    /// <summary>
    /// Adapts IProgress to the engine's progress type without the extra
    /// SynchronizationContext hop Progress{T} would add per byte range.
    /// </summary>
    private sealed class Relay<T> : IProgress<T>
    {
        private readonly Action<T> act;

        public Relay(Action<T> act) => this.act = act;

        public void Report(T value) => act(value);
    }
}
