using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using QuameTra.Manifest;
using QuameTra.Patch;

namespace QuameTra.Core;

/// <summary>
/// Installs the manager itself, next to the games it manages. The payload is either a
/// deployment zip or the release's file list. Either way the files are staged and verified
/// before the tree becomes the current version, and the pointer moves only after the tree
/// is in place.
/// </summary>
public static class SetupRunner
{
    /// <summary>Ceiling on declared unpacked bytes: no checked-in file is remotely this large.</summary>
    public const long MaxUnpackedBytes = 2_147_483_648;

    /// <summary>Ceiling on entries, so a hostile archive cannot make us churn forever.</summary>
    public const int MaxEntries = 10_000;

    /// <summary>
    /// Unpacks a zip payload into the .partial sibling of app-&lt;version&gt; and then promotes it.
    /// The whole zip is planned and checked before anything is written, so a bad entry name fails
    /// with nothing created.
    /// </summary>
    public static string Install(Stream payloadZip, string root, string version, long build,
        ILauncherLog? log = null)
    {
        log ??= DebugLog.Instance;
        if (!Ids.IsVersion(version)) throw new ArgumentException("bad version " + version);
        if (build < 1) throw new ArgumentException("bad build " + build);
        string target = Path.Combine(root, "app-" + version);
        string staging = target + ".partial";
        // A leftover staging tree from an interrupted run is cleared first, because CreateNew
        // below would fail on any file it still holds.
        PathGuard.DeleteTree(staging, log);

        using (var zip = new ZipArchive(payloadZip, ZipArchiveMode.Read))
        {
            // Plan checks only the sizes the entries declare. The running total below counts the
            // bytes actually inflated, so an entry whose real size exceeds its declared size still
            // stops at the cap.
            var plan = Plan(zip);
            Directory.CreateDirectory(staging);
            long unpacked = 0;
            foreach (var (entry, relative) in plan)
            {
                string dest = SafePath.ToOsPath(staging, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                using Stream src = entry.Open();
                // CreateNew fails if the file already exists, so a name the plan failed to catch
                // as a duplicate cannot overwrite an earlier entry.
                using var fs = new FileStream(dest, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None);
                byte[] buffer = new byte[81920];
                int read;
                while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The count runs across all entries rather than per file, so many entries that
                    // are each under the cap still stop once their sum passes 2 GiB.
                    unpacked += read;
                    if (unpacked > MaxUnpackedBytes)
                    {
                        throw new InvalidDataException("the payload unpacks to more than the size cap");
                    }
                    fs.Write(buffer, 0, read);
                }
            }
        }
        return Finish(staging, target, root, version, build, log);
    }

    /// <summary>
    /// Installs by fetching each file the manifest names from the release's files/ folder,
    /// checking every one against the manifest's sha-256 before it counts. Files already in
    /// staging that match the manifest are kept instead of being downloaded again.
    /// </summary>
    public static async Task<string> InstallReleaseAsync(HttpClient http, ReleaseInfo release,
        string root, IProgress<(long done, long total)>? progress, ILauncherLog? log,
        CancellationToken ct)
    {
        log ??= DebugLog.Instance;
        string version = release.Manifest.Version;
        if (!Ids.IsVersion(version)) throw new ArgumentException("bad version " + version);
        if (release.Manifest.Build < 1) throw new ArgumentException("bad build " + release.Manifest.Build);
        // Sizes come from the manifest, so this cap is checked before any download starts.
        long total = release.Manifest.Files.Sum(f => f.Size);
        if (total > MaxUnpackedBytes || release.Manifest.Files.Count > MaxEntries)
        {
            // same cap the zip install applies to the payload it receives
            throw new InvalidDataException("the release is larger than a launcher build can be");
        }
        string target = Path.Combine(root, "app-" + version);
        string staging = target + ".partial";
        // Unlike the zip install, staging is kept here, so files from an earlier attempt can be
        // reused when they still match.
        Directory.CreateDirectory(staging);

        var patcher = new PatchEngine(http);
        long done = 0;
        foreach (var file in release.Manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // build.txt is rejected because Finish writes it, and a manifest copy would be
            // overwritten or would fail the cleanup below.
            if (!SafePath.IsSafeRelative(file.Path) ||
                file.Path.Equals("build.txt", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("unsafe release file " + file.Path);
            }
            string dest = SafePath.ToOsPath(staging, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Only a missing or mismatched file is fetched. A file that matches still counts
            // toward done, so the progress total stays consistent.
            if (!IntegrityChecker.Matches(staging, file.Path, file.Size, file.Sha256, out bool exists))
            {
                // fileBase is captured by value because the callback can run after done has moved
                // on to later files.
                long fileBase = done;
                var p = progress is null
                    ? null
                    : new Progress<PatchProgress>(x => progress.Report((fileBase + x.BytesDone, total)));
                await patcher.DownloadWholeAsync(new Uri(release.VersionRoot,
                        "files/" + Installer.Escape(file.Path)),
                    file.Size, Convert.FromHexString(file.Sha256), dest, p, ct);
            }
            done += file.Size;
            progress?.Report((done, total));
        }
        // After a shrinking release an old file may still be in staging: nothing unaccounted
        // for survives into the release the pointer will name.
        var wanted = new HashSet<string>(release.Manifest.Files
            .Select(f => Path.GetFullPath(SafePath.ToOsPath(staging, f.Path))),
            StringComparer.OrdinalIgnoreCase);
        // NoReparse keeps the walk out of linked directories, so nothing outside staging is
        // deleted.
        foreach (string path in Directory.EnumerateFiles(staging, "*", PathGuard.NoReparse))
        {
            if (!wanted.Contains(Path.GetFullPath(path))) File.Delete(path);
        }
        return Finish(staging, target, root, version, release.Manifest.Build, log);
    }

    /// <summary>
    /// Stamps the build, renames staging to its version directory, moves the pointer and
    /// refreshes the launcher exe in the install root from the new tree.
    /// </summary>
    private static string Finish(string staging, string appDir, string root,
        string version, long build, ILauncherLog log)
    {
        // build.txt is written last into staging, so a tree without it was never finished.
        AtomicFile.WriteAllText(
            Path.Combine(staging, "build.txt"),
            build.ToString(CultureInfo.InvariantCulture));

        // Same filesystem (sibling under the root), so this is a rename, not a copy.
        if (Directory.Exists(appDir))
        {
            // The old tree for this same version is replaced. If anything survives the delete, a
            // file is held open, and the move would fail partway.
            PathGuard.DeleteTree(appDir, log);
            if (Directory.Exists(appDir))
            {
                throw new IOException(appDir + " is in use; close Seltavik Games Launcher and run Setup again");
            }
        }
        Directory.Move(staging, appDir);

        string rootExe = Path.Combine(root, LauncherNames.RootExe);
        string appExe = Path.Combine(appDir, LauncherNames.RootExe);

        // The pointer is the switch; the root exe is refreshed afterwards
        var old = Pointer.Read(root);
        // Previous becomes the version that was current before, unless that is this same version
        // being reinstalled. In that case the older previous is kept, so a reinstall never makes
        // previous point at itself.
        Pointer.Write(root, new CurrentPointer(version, old?.Current is { } c && c != version
            ? c : old?.Previous, null, 0));
        if (File.Exists(appExe))
        {
            try
            {
                CopyOverPlainFile(appExe, rootExe);
            }
            catch (IOException ex)
            {
                // the root exe is locked; the new copy is left beside it
                log.Warn("setup.root.locked", ex);
                // The launcher is already switched by the pointer. Only the root exe copy waits,
                // and a failure here still throws after the pointer has moved.
                CopyOverPlainFile(appExe, rootExe + ".new");
            }
        }

        return rootExe;
    }

    /// <summary>
    /// Overwrites the target as a plain file even when the target was a link.
    /// </summary>
    private static void CopyOverPlainFile(string from, string to)
    {
        // never write through a link into whatever it points at
        if (PathGuard.IsReparsePoint(to)) File.Delete(to);
        File.Copy(from, to, overwrite: true);
    }

    private static List<(ZipArchiveEntry entry, string path)> Plan(ZipArchive zip)
    {
        if (zip.Entries.Count > MaxEntries) throw new InvalidDataException("too many entries");
        var planned = new List<(ZipArchiveEntry, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long declared = 0;
        foreach (var entry in zip.Entries)
        {
            // Directory entries are skipped only as empty placeholders with no claimed size
            if (entry.FullName.EndsWith('/') && entry.Length == 0) continue;
            string rel = entry.FullName.Replace('\\', '/');
            // Names are compared case-insensitively, so two entries that differ only in case count
            // as duplicates on Windows paths.
            if (!SafePath.IsSafeRelative(rel) || !seen.Add(rel))
            {
                throw new ArgumentException("unsafe payload entry " + entry.FullName);
            }
            if (rel.Equals("build.txt", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("the payload may not carry build.txt");
            }
            declared += entry.Length;
            // A negative length is rejected so it cannot lower the running total and open space
            // under the cap.
            if (entry.Length < 0 || declared > MaxUnpackedBytes)
            {
                throw new InvalidDataException("the payload declares more than the size cap");
            }
            planned.Add((entry, rel));
        }
        return planned;
    }

    /// <summary>
    /// True for quametra:// links the launcher is willing to forward: an install, play or
    /// update action with one value component, and nothing else.
    /// </summary>
    public static bool IsForwardableUri(string uri) => uri is { Length: <= 64 } &&
        Regex.IsMatch(uri, @"\Aquametra://(install|play|update)/[a-z][a-z0-9-]{1,31}/?\z",
            RegexOptions.IgnoreCase);
}
