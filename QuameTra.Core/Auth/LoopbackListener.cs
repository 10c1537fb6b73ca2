using System.Net;
using System.Net.Sockets;
using System.Web;

namespace QuameTra.Core.Auth;

/// <summary>One-shot receiver for the sign-in redirect (RFC 8252): loopback only.</summary>
public sealed class LoopbackListener : IDisposable {
    const int MaxRequestBytes = 8 * 1024;

    /// <summary>Bounds how long one browser request may take, not how long the sign-in may take;
    /// a silent connection gives up on its own.</summary>
    static readonly TimeSpan PerRequest = TimeSpan.FromSeconds(10);

    const string Page =
        "<!doctype html><html lang=tr><meta charset=utf-8><title>Seltavik Games Launcher</title>"
        + "<p>Giriş tamam, bu sekmeyi kapatabilirsin.</p><p lang=en>Signed in, you can close this tab.</p></html>";
    const string FailPage =
        "<!doctype html><html lang=tr><meta charset=utf-8><title>Seltavik Games Launcher</title>"
        + "<p>Giriş tamamlanmadı, Seltavik Games Başlatıcı'ya dönüp yeniden dene.</p>"
        + "<p lang=en>Sign-in did not complete; go back to Seltavik Games Launcher and try again.</p></html>";

    readonly TcpListener _tcp;

    /// <summary>Browser requests served at once. A few more cannot lock the listener out of its own wait.</summary>
    public const int MaxConcurrent = 4;

    LoopbackListener(TcpListener tcp) {
        _tcp = tcp;
        RedirectUri = new Uri($"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/callback");
    }

    /// <summary>http://127.0.0.1:&lt;port&gt;/callback.</summary>
    public Uri RedirectUri { get; }

    public static LoopbackListener Start() {
        // Port 0 lets the OS pick a free port. Binding to loopback keeps other machines from
        // reaching the redirect.
        var tcp = new TcpListener(IPAddress.Loopback, 0) { ExclusiveAddressUse = true };
        // The backlog of 8 only queues pending connects. Accepting stays unbounded because
        // rejected clients are disposed at once.
        tcp.Start(8);
        return new LoopbackListener(tcp);
    }

    /// <summary>Resolves with code on the redirect; times out; never loops on junk requests.</summary>
    public async Task<(string? Code, string? Error)> WaitAsync(string state, TimeSpan timeout, CancellationToken ct) {
        // A browser keeps connections open ahead and opens extras of its own; a stray socket
        // must not hold up the accept loop.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        overall.CancelAfter(timeout);
        var done = new TaskCompletionSource<(string? Code, string? Error)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A sign-in needs one connection, and a browser usually brings a few of its own.
        using var slots = new SemaphoreSlim(MaxConcurrent);
        var serving = new List<Task>();
        // Cancellation or timeout completes done, which wakes the WhenAny below even while an
        // accept is pending.
        using var registration = overall.Token.Register(() => done.TrySetCanceled());
        try {
            while (!done.Task.IsCompleted) {
                var accept = _tcp.AcceptTcpClientAsync(overall.Token).AsTask();
                var first = await Task.WhenAny(accept, done.Task);
                if (first != accept) break;
                TcpClient client;
                try { client = await accept; }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
                // Taking the connection is never bounded. Holding one, while the user signs in, is.
                if (!slots.Wait(0)) { client.Dispose(); continue; }
                serving.Add(Task.Run(async () => {
                    try { await Serve(client, state, done, overall.Token); }
                    finally { client.Dispose(); slots.Release(); }
                }));
            }
            return await done.Task;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            throw new TimeoutException("the browser did not return to the launcher in time");
        }
        finally {
            // Cancelling the linked token first makes in-flight Serve tasks end quickly, so
            // WhenAll cannot outlast the sign-in.
            await overall.CancelAsync();
            await Task.WhenAll(serving);
        }
    }

    static async Task Serve(TcpClient client, string state, TaskCompletionSource<(string? Code, string? Error)> done, CancellationToken overall) {
        using var one = CancellationTokenSource.CreateLinkedTokenSource(overall);
        // Each connection gets at most 10 seconds on top of the overall limit, so a silent socket
        // releases its slot.
        one.CancelAfter(PerRequest);
        try {
            await using var stream = client.GetStream();
            var target = await ReadTarget(stream, one.Token);
            if (target is null || !target.StartsWith("/callback?", StringComparison.Ordinal)) {
                await Respond(stream, "404 Not Found", "", one.Token);
                return;
            }
            // Slicing off "/callback" keeps the leading "?", which ParseQueryString skips.
            var q = HttpUtility.ParseQueryString(target["/callback".Length..]);
            // Only the first redirect with the matching state completes done. Later ones get
            // FailPage and a 400.
            if (!SameState(q["state"], state) || done.Task.IsCompleted) {
                // A forged, stale or duplicated redirect must not stop the legitimate one.
                await Respond(stream, "400 Bad Request", FailPage, one.Token);
                return;
            }
            var code = q["code"];
            var error = q["error"];
            // An error parameter, or a missing code, still completes the wait with the pair as
            // received. The caller decides what it means.
            await Respond(stream, "200 OK", code is not null && error is null ? Page : FailPage, one.Token);
            done.TrySetResult((code, error));
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// FixedTimeEquals returns false for different lengths, so a state of another length is
    /// rejected.
    /// </summary>
    static bool SameState(string? got, string expected) => got is not null
        && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(got), System.Text.Encoding.UTF8.GetBytes(expected));

    /// <summary>
    /// Returns the request target only for a well-formed "GET &lt;target&gt; HTTP/1.x" request
    /// line. It returns null on early close, on headers longer than 8 KiB, or on any other method.
    /// </summary>
    static async Task<string?> ReadTarget(NetworkStream stream, CancellationToken ct) {
        var buf = new byte[MaxRequestBytes];
        var filled = 0;
        while (filled < buf.Length) {
            var read = await stream.ReadAsync(buf.AsMemory(filled), ct);
            if (read == 0) return null;
            filled += read;
            // The whole buffer is re-decoded after each read. That is cheap because it is capped
            // at 8 KiB.
            var text = System.Text.Encoding.ASCII.GetString(buf, 0, filled);
            if (!text.Contains("\r\n\r\n", StringComparison.Ordinal)) continue;
            var parts = text[..text.IndexOf("\r\n", StringComparison.Ordinal)].Split(' ');
            return parts.Length == 3 && parts[0] == "GET" && parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal) ? parts[1] : null;
        }
        return null;
    }

    static async Task Respond(NetworkStream s, string status, string body, CancellationToken ct) {
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        // With Connection: close and an exact Content-Length, the browser knows the page is
        // complete when the socket closes.
        var head = $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n"
            + "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'\r\nX-Frame-Options: DENY\r\n\r\n";
        await s.WriteAsync(System.Text.Encoding.ASCII.GetBytes(head), ct);
        await s.WriteAsync(bytes, ct);
    }

    public void Dispose() => _tcp.Stop();
}
