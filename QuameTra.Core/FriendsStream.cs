using System.Net.Http;
using System.Text;
using QuameTra.Core.Auth;

namespace QuameTra.Core;

/// <summary>
/// Keeps one Server-Sent-Events connection to the Central Service open for as long as the
/// launcher runs, reports what arrives, and re-opens with backoff when it drops. The service's
/// <c>retry</c> hint is ignored.
/// </summary>
public sealed class FriendsStream
{
    public const string Path = "central/events";

    public static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(1);

    /// <summary>How long the wire may stay silent before it counts as dead.</summary>
    public static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(75);

    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly CentralAuth _auth;

    public FriendsStream(CentralAuth auth, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _auth = auth;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Double the wait, topping out at <see cref="MaxBackoff"/>.</summary>
    public static TimeSpan NextBackoff(TimeSpan current) =>
        current >= MaxBackoff / 2 ? MaxBackoff : current * 2;

    /// <summary>
    /// Connects and feeds every event to <paramref name="onEvent"/> until the fetch dies or the
    /// wire goes silent, reports the drop to <paramref name="onConnected"/>; then waits out the
    /// backoff and connects again. Only <paramref name="ct"/> ends this.
    /// </summary>
    public async Task RunAsync(
        Action<bool> onConnected, Action<SseEvent> onEvent, CancellationToken ct)
    {
        var backoff = FirstBackoff;
        while (!ct.IsCancellationRequested)
        {
            var fed = false;
            // A null response is taken as a failed connect and falls through to the same drop
            // report and backoff as a dropped stream.
            using var response = await _auth.OpenEventsAsync(Path, null, ct);
            if (response is not null)
            {
                try
                {
                    fed = await ReadAsync(response, new SseParser(), onEvent, ct);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // the wire went silent — reconnect
                }
            }
            // The drop is reported on every pass, including after a failed connect, and before the
            // cancellation check, so the caller is told once more on shutdown.
            onConnected(false);
            if (ct.IsCancellationRequested)
                return;
            // A connection that delivered at least one line restarts from the short wait, and the
            // backoff doubles from there, so repeated drops after data keep waiting one second.
            await _delay(fed ? FirstBackoff : backoff, ct);
            backoff = NextBackoff(fed ? FirstBackoff : backoff);
        }
    }

    /// <summary>
    /// Feeds one open connection into the parser. Returns <c>true</c> once at least one line has
    /// arrived before the socket closed.
    /// </summary>
    private static async Task<bool> ReadAsync(
        HttpResponseMessage response, SseParser parser, Action<SseEvent> onEvent, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var connected = false;
        while (true)
        {
            // A fresh linked source per line makes the idle limit apply to the gap between lines,
            // not to the whole connection.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(IdleLimit);
            string? line = await reader.ReadLineAsync(idle.Token);
            if (line is null)
                return connected;                               // the socket closed — reconnect
            // Any line, even a comment or a blank keep-alive, counts as proof the connection
            // worked.
            connected = true;
            if (parser.Feed(line) is { } ev)
                onEvent(ev);
        }
    }
}
