/*
 * Starts the app-<version> build chosen by BootDecision, writing the pointer before acting so that
 * a crashed trial still uses up an attempt. A pending build gets a health trial. Success promotes
 * it, finishes a staged root exe swap and deletes stale builds. A spent budget rejects and removes
 * it, and current is then started.
 */
using System.Diagnostics;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>
/// Boots `app-&lt;version&gt;`, owning `current.json`.
/// </summary>
public sealed partial class RootBoot(
    string root, IAppStarter starter, ILauncherLog log,
    Func<TimeSpan>? elapsed = null, Func<string, bool>? isRunningFrom = null, string appExe = RootBoot.AppExe)
{
    public const string AppExe = LauncherNames.AppExe;

    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);

    public string AppDir(string version) => Path.Combine(root, "app-" + version);

    public int Run(IReadOnlyList<string> args)
    {
        // Runs before the pointer is read, so a swap staged earlier is finished or its file
        // discarded first.
        RootReplace.TryFinish(root, log);
        var (step, pointer) = BootDecision.Decide(Pointer.Read(root), IsComplete);

        // Repair returns 1 without writing the pointer or starting anything.
        if (step == BootStep.Repair) return 1;

        // Already running from the current version: start it without touching the pointer.
        if (step == BootStep.TryPending && isRunningFrom?.Invoke(AppDir(pointer.Current)) == true)
        {
            using var app = starter.Start(AppDir(pointer.Current), args, new Dictionary<string, string>());
            return app is null ? 1 : 0;
        }

        Pointer.Write(root, pointer);
        if (step == BootStep.TryPending)
        {
            if (TryPending(pointer, args)) return 0;
            var after = BootDecision.Failed(pointer);
            // The original pointer still names the version here, because after has already cleared
            // Pending.
            if (after.Pending is null) Reject(pointer.Pending!);
            pointer = after;
            Pointer.Write(root, pointer);
        }

        using var current = starter.Start(AppDir(pointer.Current), args, new Dictionary<string, string>());
        if (current is null)
        {
            log.Warn("boot.start.failed " + pointer.Current);
            return 1;
        }
        return 0;
    }

    private bool TryPending(CurrentPointer next, IReadOnlyList<string> args)
    {
        var dir = AppDir(next.Pending!);
        var nonce = Health.NewNonce();
        // A new nonce plus deleting the old marker stops a marker from an earlier trial from
        // passing this one.
        File.Delete(Health.MarkerPath(dir));

        using var app = starter.Start(dir, args, new Dictionary<string, string> { [Health.NonceVariable] = nonce });
        if (app is null)
        {
            log.Warn("boot.pending.start.failed " + next.Pending);
            return false;
        }

        var clock = elapsed ?? StopwatchClock();
        // Polls every 250 ms and stops at the 60 s deadline, a matching marker, or the app
        // exiting. The clock starts after the app does.
        while (clock() < Health.Deadline && !Health.IsHealthy(dir, nonce) && !app.HasExited)
            starter.Sleep(Poll);

        // Checked again because the loop also ends on exit or timeout, and a marker written just
        // before either still counts.
        if (Health.IsHealthy(dir, nonce))
        {
            var promoted = BootDecision.Promote(next);
            Pointer.Write(root, promoted);
            // Run again after promotion, because a staged root exe is only swapped in when it
            // matches the exe of the pointer's current build.
            RootReplace.TryFinish(root, log);
            Cleanup(promoted);
            return true;
        }

        log.Warn($"boot.pending.unhealthy {next.Pending} attempt {next.PendingAttempts}");
        if (!app.HasExited) app.Kill();
        return false;
    }

    /// <summary>
    /// Stops a rejected build from coming straight back: without this memory it would sit one
    /// version above current forever and every later launch would retry it. The marker is read
    /// from the directory being removed, so it has to run first.
    /// </summary>
    private void Reject(string version)
    {
        var build = SelfUpdater.ReadBuild(AppDir(version)) ?? 0;
        log.Warn($"boot.pending.rejected {version} build {build}");
        SelfUpdater.WriteRejected(root, new RejectedBuild(version, build));
        PathGuard.DeleteTree(AppDir(version), log);
    }

    private static Func<TimeSpan> StopwatchClock()
    {
        var sw = Stopwatch.StartNew();
        return () => sw.Elapsed;
    }

    private void Cleanup(CurrentPointer p)
    {
        // Strips the app- prefix from each directory name and keeps only names that Ids.IsVersion
        // accepts, so unrelated folders are left alone.
        var installed = Directory.GetDirectories(root, "app-*").Select(d => Path.GetFileName(d)![4..])
            .Where(Ids.IsVersion);
        foreach (var v in BootDecision.Stale(p, installed))
            PathGuard.DeleteTree(AppDir(v), log);
    }
}
