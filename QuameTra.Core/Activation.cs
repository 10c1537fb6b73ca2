/*
 * Keeps the durable version pointer in current.json and decides each boot from it. BootDecision
 * maps a read pointer and an existence check to a step and a new pointer, without any disk access.
 * Callers write that pointer, run the step, then record the outcome with Promote or Failed. Health
 * proves a trial start through a fresh nonce that must be echoed into a marker file.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>`current.json`: the single durable pointer updates move.</summary>
public sealed record CurrentPointer(string Current, string? Previous, string? Pending, int PendingAttempts);

public static class Pointer
{
    public static string PathFor(string root) => Path.Combine(root, "current.json");

    public static CurrentPointer? Read(string root)
    {
        var path = PathFor(root);
        try
        {
            if (!File.Exists(path)) return null;
            var p = HJson.Deserialize<CurrentPointer>(File.ReadAllBytes(path));
            // Any bad field rejects the whole file, so callers see the same null as for a missing
            // file rather than a partial pointer.
            return Ids.IsVersion(p.Current) && (p.Previous is null || Ids.IsVersion(p.Previous))
                   && (p.Pending is null || Ids.IsVersion(p.Pending)) && p.PendingAttempts >= 0
                ? p : null;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Write(string root, CurrentPointer p) =>
        AtomicFile.WriteAllBytes(PathFor(root), HJson.Serialize(p));
}

public static class Health
{
    public const string MarkerName = ".healthy";
    public const string NonceVariable = "QUAMETRA_HEALTH_NONCE";
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(60);

    public static string MarkerPath(string appDir) => Path.Combine(appDir, MarkerName);

    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Empty nonce is the direct-run sentinel: nothing to prove, nothing to write.</summary>
    public static void ReportHealthy(string appDir, string nonce)
    {
        if (string.IsNullOrEmpty(nonce)) return;
        AtomicFile.WriteAllText(MarkerPath(appDir), nonce);
    }

    public static bool IsHealthy(string appDir, string nonce)
    {
        // Trim tolerates whitespace or a newline around the nonce. Any other text reads as
        // unhealthy, including a marker left by an earlier trial with a different nonce.
        try { return File.Exists(MarkerPath(appDir)) && File.ReadAllText(MarkerPath(appDir)).Trim() == nonce; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}

public enum BootStep
{
    StartCurrent,
    TryPending,
    /// <summary>Nothing usable to start.</summary>
    Repair
}

/// <summary>The whole update state machine, with no I/O.</summary>
public static class BootDecision
{
    public const int MaxPendingAttempts = 2;

    public static (BootStep Step, CurrentPointer Pointer) Decide(CurrentPointer? p, Func<string, bool> appExists)
    {
        // When current is gone, previous becomes current and pending is dropped. With no usable
        // previous the step is Repair, carrying a new pointer whose Current is "0" when none was
        // read.
        if (p is null || !appExists(p.Current))
        {
            var fallback = p?.Previous;
            if (fallback is not null && appExists(fallback))
                return (BootStep.StartCurrent, p! with { Current = fallback, Previous = null, Pending = null, PendingAttempts = 0 });
            return (BootStep.Repair, p ?? new CurrentPointer("0", null, null, 0));
        }
        var pending = p.Pending;
        // Example with the budget of 2: attempts 0 gives TryPending with 1, and Failed keeps it.
        // The next boot gives TryPending with 2, after which Failed clears it. A pointer left at 2
        // falls through to StartCurrent, which drops pending.
        if (pending is not null && pending != p.Current && appExists(pending) && p.PendingAttempts < MaxPendingAttempts)
            return (BootStep.TryPending, p with { PendingAttempts = p.PendingAttempts + 1 });
        return (BootStep.StartCurrent, p with { Pending = null, PendingAttempts = 0 });
    }

    /// <summary>
    /// Pending must be set. The old current becomes previous, so it stays a fallback and Stale
    /// spares it.
    /// </summary>
    public static CurrentPointer Promote(CurrentPointer p) => new(p.Pending!, p.Current, null, 0);

    /// <summary>A failed pending only stops being tried once its budget is spent, so one blip never loses it.</summary>
    public static CurrentPointer Failed(CurrentPointer p) =>
        p.PendingAttempts >= MaxPendingAttempts ? p with { Pending = null, PendingAttempts = 0 } : p;

    /// <summary>Never `current`, `previous`, or `pending`.</summary>
    public static IEnumerable<string> Stale(CurrentPointer p, IEnumerable<string> installed) =>
        installed.Where(v => v != p.Current && v != p.Previous && v != p.Pending);
}
