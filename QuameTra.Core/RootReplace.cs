using QuameTra.Patch;

namespace QuameTra.Core;

/// <summary>
/// Swaps a staged `root/SeltavikGamesLauncher.exe.new` into place, moving the old exe aside first.
/// </summary>
public static class RootReplace
{
    /// <summary>Reaps a leftover aside file, and completes a swap staged while this build was still running.</summary>
    public static void TryFinish(string root, ILauncherLog log)
    {
        var exe = Path.Combine(root, LauncherNames.RootExe);
        var candidate = exe + ".new";
        var old = exe + ".old";

        try
        {
            // A swap can stop between the two moves below; the aside file then still holds the old exe
            // and has to be put back, not kept as a recovery copy.
            if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe);
            if (File.Exists(old)) File.Delete(old);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warn("root.replace.cleanup.failed", e);
        }

        if (!File.Exists(candidate)) return;

        var pointer = Pointer.Read(root);
        // A candidate is swapped in only when it is byte-identical to current's exe. When it
        // matches pending instead, it is kept for after promotion.
        if (!Matches(root, pointer?.Current, candidate))
        {
            if (!Matches(root, pointer?.Pending, candidate))
            {
                // No live build is linked to this file, so leaving it would pin it forever.
                // Only ever deletes bits that are already unreferenced.
                log.Warn("root.replace.unverified");
                TryDelete(candidate, log);
            }
            return;
        }

        // Gives up silently after 3 failed tries; the candidate stays and the next TryFinish tries
        // again.
        for (var attempt = 0; attempt < ReplaceRetries; attempt++)
        {
            try
            {
                // Overwrite handles an .old left behind by a failed cleanup above.
                File.Move(exe, old, overwrite: true);
                try { File.Move(candidate, exe); }
                catch (IOException)
                {
                    // Puts the old exe back so the root is never left without one between retries.
                    if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe);
                    throw;
                }
            }
            catch (IOException e)
            {
                log.Warn($"root.replace.retry {attempt + 1}", e);
                Thread.Sleep(200);
                continue;
            }
            break;
        }
    }

    private const int ReplaceRetries = 3;

    private static bool Matches(string root, string? version, string candidate)
    {
        if (version is null) return false;
        var referenced = Path.Combine(root, "app-" + version, LauncherNames.RootExe);
        try
        {
            // An unreadable file counts as no match, so the candidate is then deleted or left
            // unapplied.
            return File.Exists(referenced) &&
                   PatchEngine.Sha256Of(referenced).AsSpan().SequenceEqual(PatchEngine.Sha256Of(candidate));
        }
        catch (IOException) { return false; }
    }

    private static void TryDelete(string path, ILauncherLog log)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warn("root.replace.delete.failed", e);
        }
    }
}
