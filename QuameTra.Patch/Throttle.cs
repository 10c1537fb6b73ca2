namespace QuameTra.Patch;

using System.Diagnostics;
using System.Threading;

/// <summary>
/// A simple byte-rate limiter so the background updater stays non-aggressive:
/// a long download never saturates the user's own connection. Cancellation, resume and the end-to-end hash
/// gate are unaffected — only the rate at which bytes arrive changes.
/// </summary>
public sealed class Throttle(long? bytesPerSecond)
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _bytes;

    /// <summary>
    /// Blocks just long enough that the cumulative byte count stays at or
    /// under the configured rate. No-op when <paramref name="bytesPerSecond"/>
    /// is null or zero (the interactive default: full speed).
    /// </summary>
    public async ValueTask WaitAsync(int bytes, CancellationToken ct)
    {
        // Null, zero and negative rates all mean no limit.
        if (bytesPerSecond is not > 0)
            return;

        // The total is shared across threads, so concurrent downloads count against one combined
        // rate.
        var total = Interlocked.Add(ref _bytes, bytes);
        // Sleep until the time the total permits: 3 MB at 1 MB/s is due at 3 s, so at 2 s elapsed
        // this waits 1 s.
        var due = TimeSpan.FromSeconds(total / (double)bytesPerSecond);
        var wait = due - _clock.Elapsed;
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, ct);
    }
}
