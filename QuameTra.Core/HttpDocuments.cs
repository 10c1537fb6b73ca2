namespace QuameTra.Core;

/// <summary>
/// Shared bounded read with a per-fetch deadline for GETs of small remote
/// documents. A body beyond the cap is refused, and a fetch that outlives its
/// deadline throws a TimeoutException.
/// </summary>
public static class HttpDocuments {
    /// <summary>Default per-GET deadline for a document.</summary>
    public static readonly TimeSpan Deadline =
        TimeSpan.FromSeconds(30);

    /// <summary>Size of the read buffer: 64 KiB.</summary>
    private const int Chunk = 64 * 1024;

    /// <summary>
    /// GETs <paramref name="uri"/>, refuses non-success and any body beyond
    /// <paramref name="cap"/>; both come back as null.
    /// The deadline is <paramref name="deadline"/> ?? <see cref="Deadline"/>;
    /// when it fires (not caller cancellation) a TimeoutException is thrown.
    /// </summary>
    public static async Task<byte[]?> GetCappedAsync(HttpClient http, Uri uri,
                                                              CancellationToken ct,
                                                              long cap = 16L << 20,
                                                              TimeSpan? deadline = null) {
        // Linked so caller cancellation still aborts.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline covers headers, body and the whole capped read, not just the connect.
        timeout.CancelAfter(deadline ?? Deadline);
        try {
            // Headers are read first so the declared length can be checked before any body is
            // pulled.
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode) {
                return null;
            }
            // Without a Content-Length header the cap is enforced during the read instead.
            if (response.Content.Headers.ContentLength is { } declared && declared > cap) {
                return null; // never read a byte we refuse
            }
            await using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
            return await ReadCappedAsync(body, cap, timeout.Token);
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            // Our deadline fired (not the caller's token): report it as a
            // timeout naming the URI.
            throw new TimeoutException($"{uri} did not deliver within {(deadline ?? Deadline).TotalSeconds:0} s");
        }
    }

    /// <summary>
    /// Reads <paramref name="source"/> to its end; null once the body grows
    /// beyond <paramref name="cap"/>.
    /// </summary>
    public static async Task<byte[]?> ReadCappedAsync(Stream source, long cap, CancellationToken ct) {
        // Holds at most cap bytes, since a chunk that would overflow is refused before it is
        // written.
        using var buffer = new MemoryStream();
        // One buffer reused for every read.
        var chunk = new byte[Chunk];
        int n;
        while ((n = await source.ReadAsync(chunk, ct)) > 0) {
            // Example: with cap 100 and 90 bytes buffered, a 20-byte read gives 110, which is over
            // the cap, so the result is null; a body of exactly cap bytes is accepted.
            if (buffer.Length + n > cap) {
                return null; // refuse past the cap, still only buffering up to it
            }
            buffer.Write(chunk, 0, n);
        }
        return buffer.ToArray();
    }
}
