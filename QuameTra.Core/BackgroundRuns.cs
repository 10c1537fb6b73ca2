using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuameTra.Core;

public sealed record BackgroundPlan(
    string Exe,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Environment);

public sealed record BackgroundRecord(
    DateTimeOffset Window,
    DateTimeOffset Started,
    DateTimeOffset Ended,
    int ExitCode,
    bool Asked,
    long? GameMinutes);

public sealed partial class BackgroundRuns
{
    public const string EnvPlan = "QUAMETRA_BACKGROUND_PLAN";
    public const string EnvParent = "QUAMETRA_PARENT";
    public const string EnvStop = "QUAMETRA_STOP_FILE";
    public const string EnvResult = "QUAMETRA_RESULT_FILE";

    public const int MaxPlanBytes = 64 * 1024;
    public const int MaxPlanEntries = 64;

    private readonly LauncherPaths _paths;
    private readonly IPlatform _platform;
    private readonly ILauncherLog _log;

    /// <summary>
    /// This lock also guards _asked and _played, so all three maps change under one monitor.
    /// </summary>
    private readonly Dictionary<string, int> _running = new(StringComparer.Ordinal);
    /// <summary>A night whose result was read once - so an unreadable file does not loop forever.</summary>
    private readonly HashSet<string> _asked = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _played = new(StringComparer.Ordinal);

    public BackgroundRuns(LauncherPaths paths, IPlatform platform, ILauncherLog? log = null)
    {
        _paths = paths;
        _platform = platform;
        _log = log ?? DebugLog.Instance;
    }

    /// <summary>
    /// The game name is joined into the path as given. Plan, stop, result and record files all
    /// share the "background" folder under State.
    /// </summary>
    public static string PlanPath(LauncherPaths paths, string game) =>
        Path.Combine(paths.State, "background", game + ".json");

    private string StopPath(string game) => Path.Combine(_paths.State, "background", game + ".stop");
    private string ResultPath(string game) => Path.Combine(_paths.State, "background", game + ".result.json");
    private string RecordPath(string game) => Path.Combine(_paths.State, "background", game + ".last.json");

    public string LogPath => Path.Combine(_paths.Logs, "night-run.log");

    public bool Supported(string game) => File.Exists(PlanPath(_paths, game));

    public BackgroundRecord? Last(string game)
    {
        try
        {
            return File.Exists(RecordPath(game))
                ? Manifest.HJson.Deserialize<BackgroundRecord>(File.ReadAllBytes(RecordPath(game)))
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>This reading is finished, so a later run in the same night may start.</summary>
    public void Played(string game)
    {
        lock (_running) _played[game] = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// A record from THIS window, never asked about, that still counts: not played since it ended. The
    /// window is part of the spend - last night's record must never end tonight before it starts.
    /// </summary>
    public bool Spent(string game, DateTimeOffset window)
    {
        var last = Last(game);
        // A missing record, one from another window, or one already asked about never spends the
        // window.
        if (last is null || last.Window != window || last.Asked) return false;
        // With no Played mark, or one older than the run's end, the record still counts. A reading
        // finished after the run ended frees the night for another run.
        lock (_running) return !_played.TryGetValue(game, out var p) || p < last.Ended;
    }

    /// <summary>
    /// The one writer. It starts when night is open AND it is ours to start AND nothing owns the
    /// slot; a user launch stops a run it owns and waits, so the game never races a dump.
    /// </summary>
    public static bool ShouldRun(bool settingOn, bool nightOpen, bool gameOpen, bool userBusy) =>
        settingOn && nightOpen && !gameOpen && !userBusy;

    /// <summary>
    /// A plan names an executable the install manifest must mention, so hand-writing one cannot
    /// pick what gets executed.
    /// </summary>
    public static BackgroundPlan? Read(string path, InstalledGame g)
    {
        try
        {
            var info = new FileInfo(path);
            // The size is checked before reading, so a plan over 64 KiB is never loaded at all.
            if (!info.Exists || info.Length > MaxPlanBytes) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("exe", out var exeEl)
                || exeEl.ValueKind != JsonValueKind.String) return null;
            var exe = Installed(g, exeEl.GetString()!);
            if (exe is null) return null;

            var args = new List<string>();
            if (root.TryGetProperty("args", out var argsEl))
            {
                // Every element is validated before any is added, so a mixed array never yields a
                // partial argument list.
                if (argsEl.ValueKind != JsonValueKind.Array || argsEl.GetArrayLength() > MaxPlanEntries
                    || argsEl.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String)) return null;
                args.AddRange(argsEl.EnumerateArray().Select(x => x.GetString()!));
            }

            // Scrubbed: QUAMETRA_* would let a script hijack the launcher's own channels - point the
            // result file somewhere it can read, or lie about which run it belongs to.
            var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("environment", out var envEl))
            {
                if (envEl.ValueKind != JsonValueKind.Object || envEl.EnumerateObject().Count() > MaxPlanEntries) return null;
                foreach (var kv in envEl.EnumerateObject())
                {
                    // One bad entry rejects the whole plan, not just that variable. An empty name
                    // or one containing '=' cannot form a valid NAME=value pair.
                    if (kv.Value.ValueKind != JsonValueKind.String || kv.Name.Length == 0 || kv.Name.Contains('='))
                        return null;
                    // The prefix test ignores case, so "quametra_stop_file" is dropped the same
                    // as the upper-case form. Dropping is silent; the rest of the plan still
                    // loads.
                    if (kv.Name.StartsWith("QUAMETRA", StringComparison.OrdinalIgnoreCase)) continue;
                    env[kv.Name] = kv.Value.GetString()!;
                }
            }
            return new BackgroundPlan(exe, args, env);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// A declared executable must be a regular file inside the verified game tree. It must NOT be a
    /// reparse point: `File.Exists` and `ProcessStartInfo` follow one, so a junction would start a
    /// binary the install never recorded while the prepare pipeline refuses the same layout.
    /// </summary>
    private static string? Installed(InstalledGame g, string exe)
    {
        if (!Path.IsPathFullyQualified(exe)) return null;
        // Backslashes become forward slashes so the relative path can be compared with manifest
        // entries. For example, "bin\\tool.exe" under the install dir becomes "bin/tool.exe".
        var relative = Path.GetRelativePath(Path.GetFullPath(g.InstallDir), Path.GetFullPath(exe)).Replace('\\', '/');
        // A leading ".." means the target lies outside the install dir. A rooted result comes back
        // when the two paths share no root, such as different drives; neither can be a manifest
        // file.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) return null;
        // Matching ignores case, so "BIN/Tool.exe" in a plan selects the manifest entry
        // "bin/tool.exe". The native path is then rebuilt from the manifest's own spelling.
        var file = g.Files.FirstOrDefault(f => string.Equals(f.Path, relative, StringComparison.OrdinalIgnoreCase));
        if (file is null) return null;
        var native = Manifest.SafePath.ToOsPath(g.InstallDir, file.Path);
        // Both the install root itself and every component between it and the file are checked, so
        // a link at any level rejects the plan.
        return PathGuard.IsReparsePoint(g.InstallDir) || PathGuard.HasReparseBelow(g.InstallDir, native) ? null : native;
    }

    /// <summary>A run this process started and still sees alive.</summary>
    public bool Owns(string game)
    {
        lock (_running)
        {
            if (!_running.TryGetValue(game, out var pid)) return false;
            // A pid that no longer runs is dropped here, so Owns also cleans up runs whose exit
            // was never recorded.
            if (Alive(pid)) return true;
            _running.Remove(game);
            return false;
        }
    }

    public bool Start(string game, BackgroundPlan plan, DateTimeOffset window)
    {
        var stop = StopPath(game);
        var result = ResultPath(game);
        try
        {
            // The folder is created here because a plan may exist before any run has made the
            // state files.
            Directory.CreateDirectory(Path.GetDirectoryName(stop)!);
            // A stop request left by a run that died before consuming it must not cancel the next one.
            File.Delete(stop);
            File.Delete(result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("background.stopFile.failed " + game, ex);
            return false;
        }
        // The launcher's own keys are written after copying the plan's, so they would win on any
        // clash. The plan side has already had every QUAMETRA* name removed.
        var env = new Dictionary<string, string>(plan.Environment, StringComparer.OrdinalIgnoreCase)
        {
            [GameLauncher.EnvLauncher] = "1",
            [GameLauncher.EnvGame] = game,
            [EnvParent] = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [EnvStop] = stop,
            [EnvResult] = result,
        };
        var started = DateTimeOffset.UtcNow;
        // Cleared BEFORE the exit callback can run: a game that dies instantly must still ask.
        lock (_running) _asked.Remove(game);
        var pid = _platform.StartHidden(plan.Exe, plan.Args, env, LogPath, code => Ended(game, window, started, code));
        if (pid is null)
        {
            _log.Warn("background.start.failed " + game, null);
            return false;
        }
        // The pid is recorded only after the start returns. An exit callback that fires first can
        // run before Owns ever sees this game.
        lock (_running) _running[game] = pid.Value;
        return true;
    }

    private static long? GameMinutes(string path)
    {
        try
        {
            // The result file uses the same size cap as a plan, so an oversized file is never read
            // into memory.
            if (!File.Exists(path) || new FileInfo(path).Length > BackgroundRuns.MaxPlanBytes) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            // A missing, negative or non-integer "gameMinutes" gives null. For example, 12.5 or -3
            // both fail.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("gameMinutes", out var v) && v.ValueKind == JsonValueKind.Number &&
                v.TryGetInt64(out var m) && m >= 0
                    ? m : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Ask the run to stop and WAIT for it, because the next line in the caller is the user's launch -
    /// which must never race the dump. Always waits: the stop file is only consumed between files.
    /// </summary>
    public async Task<bool> StopAndWaitAsync(string game, TimeSpan limit, CancellationToken ct)
    {
        Stop(game);
        // The deadline is fixed once, and polling is every 500 ms. A false result means the run
        // may still be alive when the caller proceeds. Cancelling ct throws out of Task.Delay
        // rather than returning.
        var until = DateTime.UtcNow + limit;
        while (Owns(game))
        {
            if (DateTime.UtcNow >= until) return false;
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
        return true;
    }

    /// <summary>
    /// The start of the night window when the central server reports it open; otherwise null.
    /// </summary>
    public static async Task<DateTimeOffset?> NightOpenAsync(HttpClient http, Uri central, CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync(new Uri(central, "/central/night"), ct);
            if (!response.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct));
            var root = doc.RootElement;
            // "open" must be the JSON literal true, not a string or a number. "from" must parse as
            // a date-time; otherwise the window counts as closed.
            return root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("open", out var o) && o.ValueKind == JsonValueKind.True &&
                root.TryGetProperty("from", out var f) && f.ValueKind == JsonValueKind.String && f.TryGetDateTimeOffset(out var from)
                    ? from : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException ||
            (ex is TaskCanceledException && !ct.IsCancellationRequested)) { return null; }
    }

    private static bool Alive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
    }
}
