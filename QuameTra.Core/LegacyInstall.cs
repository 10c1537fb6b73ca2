using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>
/// Everything that knows the previous release put the launcher, its library and its per-user
/// records straight in <c>%LOCALAPPDATA%\QuameTra</c>. Kept apart so the updater
/// and setup agree on the spelling and so nothing else decides what counts as legacy.
/// </summary>
public static partial class LegacyInstall
{
    /// <summary>Folder name under <c>%LOCALAPPDATA%</c>.</summary>
    public const string Folder = "QuameTra";
    /// <summary>
    /// The old top-level launcher name, removed from the new root by FinishFiles and renamed by
    /// Rewrite.
    /// </summary>
    public const string RootExe = "QuameTra.exe";
    public const string AppExe = "QuameTra.App.exe";
    public const string NoteName = "legacy-move.txt";

    static readonly TimeSpan ReleaseWait = TimeSpan.FromSeconds(5);

    public enum Outcome
    {
        NothingToMove,
        Moved,
        /// <summary>The new folder is not ours to merge into or overwrite.</summary>
        Conflict,
    }

    public static string RootFor(IPlatform p) => Path.Combine(p.LocalAppData, Folder);

    public static bool IsLegacyRoot(string root, IPlatform p) => SamePath(root, RootFor(p));

    /// <summary>
    /// The install root, derived from the running copy's directory. A copy running as
    /// <c>QuameTra.App.exe</c> sits one folder further along, so its root is one level up.
    /// </summary>
    public static (string Root, bool App, bool Legacy) Entry(string processPath, string baseDir, IPlatform p)
    {
        // Trailing separators are trimmed so GetDirectoryName steps up one real folder rather than
        // stripping only the slash.
        var dir = baseDir.TrimEnd('\\', '/');
        var app  = Path.GetFileName(processPath)
            .Equals(AppExe, StringComparison.OrdinalIgnoreCase);
        var root = app ? Path.GetDirectoryName(dir) ?? dir : dir;
        return (root, app, IsLegacyRoot(root, p));
    }

    /// <summary>
    /// <paramref name="windows"/>, when given, lets go of the folders open under the old root
    /// before the move and hands them back afterwards, rewritten to the new root.
    /// </summary>
    public static Outcome Move(string legacyRoot, string newRoot, ILauncherLog log,
        IFolderWindows? windows = null)
    {
        // The order matters: a missing old root means nothing to do, a linked one is refused, and
        // only then is the destination examined.
        if (!Directory.Exists(legacyRoot)) return Outcome.NothingToMove;
        // A linked old root is refused rather than moved, so the folder it points at is never
        // carried along.
        if (PathGuard.IsReparsePoint(legacyRoot))
        {
            log.Warn("legacy.move.reparse");
            return Outcome.Conflict;
        }
        if (Directory.Exists(newRoot))
        {
            if (Directory.EnumerateFileSystemEntries(newRoot).Any())
            {
                // Both exist: refuse to merge by guesswork or to overwrite per-user records.
                // The old folder stays exactly as it is.
                log.Warn("legacy.move.conflict");
                return Outcome.Conflict;
            }
            // Only an empty destination is deleted; anything in it returned Conflict above.
            Directory.Delete(newRoot); // empty; Move wants its destination gone
        }
        // The note is written inside the old root before the rename, so it travels with the folder
        // and tells the new root where it came from.
        AtomicFile.WriteAllText(NotePath(legacyRoot), Path.GetFullPath(legacyRoot).TrimEnd('\\', '/'));
        // The launcher under its own name, at the top of the root, copied from the
        // version `current.json` names.
        var ptr = Pointer.Read(legacyRoot);
        if (ptr is not null)
        {
            var self = Path.Combine(legacyRoot, "app-" + ptr.Current, LauncherNames.RootExe);
            if (File.Exists(self))
                File.Copy(self, Path.Combine(legacyRoot, LauncherNames.RootExe), overwrite: true);
        }
        // With no window helper this is empty, and the rename is told no windows were released.
        var released = windows?.Leave(legacyRoot) ?? [];
        try { Rename(legacyRoot, newRoot, released.Count > 0); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing moved: bring back what was taken, as the windows were before this.
            windows?.Return(released);
            throw;
        }
        // Windows are returned only after a successful rename, with their paths moved to the new
        // root.
        windows?.Return([.. released.Select(f => Rewrite(f, legacyRoot, newRoot))]);
        return Outcome.Moved;
    }

    /// <summary>
    /// The move as setup runs it: a folder still in use is reported with the one recovery a
    /// user can actually perform, closing the launcher and its games and trying again.
    /// </summary>
    public static void MoveForSetup(IPlatform p, string newRoot, ILauncherLog log,
        IFolderWindows? windows = null)
    {
        var legacy = RootFor(p);
        // Only IO and access failures are rewrapped; a Conflict outcome returns normally and is
        // not reported here.
        try { Move(legacy, newRoot, log, windows); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException(
                legacy + " is in use; close Seltavik Games Launcher and its games, then try again", ex);
        }
    }

    public static string NotePath(string root) => Path.Combine(root, "state", NoteName);

    /// <summary>
    /// The old root the move left behind in its note, or <c>null</c> when there is no usable one.
    /// </summary>
    public static string? ReadNote(string root)
    {
        try
        {
            var note = NotePath(root);
            if (!File.Exists(note)) return null;
            var text = File.ReadAllText(note).Trim();
            // A note naming the root it sits in, or holding a relative path, is treated as no
            // note.
            return Path.IsPathFullyQualified(text) && !SamePath(text, root) ? text : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void DeleteNote(string root) => File.Delete(NotePath(root));

    /// <summary>
    /// Rewrites the per-user records that still name the old root and removes the
    /// launcher files left at the top of the new one.
    /// </summary>
    public static void FinishFiles(LauncherPaths paths, string legacyRoot, ILauncherLog log)
    {
        // Only the top-level records are rewritten via the reparse-skipping enumeration; the three
        // launcher names are then deleted whether or not they exist.
        if (Directory.Exists(paths.State))
            foreach (var file in Directory.EnumerateFiles(paths.State, "*.json",
                PathGuard.NoReparse))
                RewriteJsonFile(file, legacyRoot, paths.Root, log);
        foreach (var name in new[] { RootExe, "QuameTra.exe.new", "QuameTra.exe.old" })
            File.Delete(Path.Combine(paths.Root, name));
    }

    /// <summary>
    /// Every game the previous release recorded as installed: a state file whose name is a
    /// well-formed game id. It no longer needs to be in the catalog today.
    /// </summary>
    public static IReadOnlyList<string> RecordedGames(LauncherPaths paths)
    {
        var games = Path.Combine(paths.State, "games");
        if (!Directory.Exists(games)) return [];
        // Files whose names fail the id pattern are dropped; the catalogue is not consulted.
        return [.. Directory.GetFiles(games, "*.json")
            .Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .Where(id => Ids.Game.IsMatch(id))];
    }

    /// <summary>
    /// Anything which could have pointed at the old install: <c>QuameTra.exe</c> under the
    /// old root becomes <c>SeltavikGamesLauncher.exe</c> under the new one, and any other
    /// path under the old root moves to the new root.
    /// </summary>
    public static string Rewrite(string value, string legacyRoot, string newRoot)
    {
        var oldR = legacyRoot.TrimEnd('\\', '/');
        var newR = newRoot.TrimEnd('\\', '/');
        var oldExe = Path.Combine(oldR, RootExe);
        var newExe = Path.Combine(newR, LauncherNames.RootExe);
        // The exe is replaced first, so it becomes the new name before the root pass turns it into
        // a plain path under the new root. The lookahead stops "QuameTra.exe.old" matching.
        var replaced = Regex.Replace(value,
            Regex.Escape(oldExe) + @"(?![\w.-])", _ => newExe, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The root itself only where it ends, so a longer folder name starting with it is left alone.
        return Regex.Replace(replaced,
            Regex.Escape(oldR) + @"(?=$|[\\/""\s,;])", _ => newR,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    static void RewriteJsonFile(string file, string legacyRoot, string newRoot, ILauncherLog log)
    {
        JsonNode? document;
        try
        {
            document = JsonNode.Parse(File.ReadAllBytes(file),
                documentOptions: new() { AllowTrailingCommas = false });
        }
        catch (System.Text.Json.JsonException ex)
        {
            // An unreadable record is left as it is.
            log.Warn("legacy.json.skipped " + Path.GetFileName(file), ex);
            return;
        }
        // The file is rewritten only when some string changed, so untouched records keep their
        // bytes.
        if (!RewriteStrings(document!, s => Rewrite(s, legacyRoot, newRoot))) return;
        AtomicFile.WriteAllBytes(file, JsonSerializer.SerializeToUtf8Bytes(document));
    }

    /// <summary>True when anything changed. Only strings which name the old root are rewritten.</summary>
    static bool RewriteStrings(JsonNode node, Func<string, string> rewrite)
    {
        var changed = false;
        switch (node)
        {
            case JsonObject obj:
                // The list is copied first because setting obj[name] while enumerating the object
                // would break the enumeration.
                foreach (var (name, child) in obj.ToList())
                {
                    if (child is JsonValue v && v.TryGetValue<string>(out var s))
                    {
                        var next = rewrite(s);
                        if (next != s) { obj[name] = next; changed = true; }
                    }
                    else changed |= RewriteStrings(child!, rewrite);
                }
                break;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is JsonValue v && v.TryGetValue<string>(out var s))
                    {
                        var next = rewrite(s);
                        if (next != s) { arr[i] = next; changed = true; }
                    }
                    else changed |= RewriteStrings(arr[i]!, rewrite);
                }
                break;
        }
        return changed;
    }

    static bool SamePath(string a, string b) => Path.GetFullPath(a)
        .TrimEnd('\\', '/').Equals(Path.GetFullPath(b).TrimEnd('\\', '/'),
        StringComparison.OrdinalIgnoreCase);
}
