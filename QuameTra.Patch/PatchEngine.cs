using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace QuameTra.Patch;

/// <summary>
/// Takes a file at version N to what version N+1 demands: ranges from the new version
/// where none of the old was reusable, bytes already on disk where there was.
///
/// Nothing the server says is taken on its word. A range only counts as a block once
/// its SHA-256 is that of the block; the assembled file, too, is checked end to end
/// against the manifest before the launcher may rename it over what the player plays.
/// A mirror that answers with a block that is not the block may make the patch fail; it
/// may not hand the game a tampered file.
/// </summary>
public sealed class PatchEngine
{
    /// <summary>Buffer size for reading files and response bodies.</summary>
    private const int CopyChunk = 64 * 1024;

    /// <summary>Invoked once the old file has been scanned for reusable blocks.</summary>
    internal Action? AfterScan { get; set; }

    private readonly HttpClient _http;
    private readonly PatchOptions _options;

    public PatchEngine(HttpClient http, PatchOptions? options = null)
    {
        _http = http;
        _options = options ?? new PatchOptions();
    }

    /// <summary>
    /// Assembles the target at <paramref name="r"/><c>.TempPath</c>. If a journal from an
    /// interrupted attempt still belongs to the same target, every block it recorded is
    /// <b>read back and its hash checked again</b> before it is trusted: the files have
    /// moved, the player may have been at it. Whatever does not hash out is downloaded
    /// once more.
    /// </summary>
    public async Task<PatchResult> BuildAsync(PatchRequest r, IProgress<PatchProgress>? progress = null, CancellationToken ct = default)
    {
        var unchanged = TryCopyUnchanged(r);
        if (unchanged != null) return unchanged;

        var journal = PatchJournal.OpenOrCreate(r.TempPath, r.ExpectedSha256, r.Target.BlockCount);
        // A journal only counts as resumed when the temp file is still there at exactly the target
        // length; anything else leaves offsets that no longer line up, so both are wiped and a
        // fresh journal is started.
        var resumed = journal.Resumed && File.Exists(r.TempPath) && new FileInfo(r.TempPath).Length == r.Target.Length;
        if (!resumed) journal = PatchJournal.OpenOrCreate(Fresh(r.TempPath), r.ExpectedSha256, r.Target.BlockCount);

        // Buffer size 0 leaves the stream unbuffered, so reads and writes through RandomAccess on
        // its handle see the same bytes as the stream itself.
        using var temp = new FileStream(r.TempPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 0, FileOptions.Asynchronous);
        // The file is sized to the full target up front so blocks can be written at their own
        // offsets in any order, from several ranges at once.
        temp.SetLength(r.Target.Length);

        // Rechecking comes before reuse, so that a block unmarked here can still be filled from
        // the old file instead of the mirror.
        if (resumed) Recheck(temp, r.Target, journal);

        // Before a single byte is taken from the mirror: whatever the old file already brings
        // is not won again. Safe even while resuming, because the file that the blocks were
        // taken from is still the old one.
        var reused = CopyReusable(temp, r, journal, ct);
        // Saved before any download starts, so an interruption during the fetches does not lose
        // the blocks copied from the old file.
        journal.Save();

        var missing = Enumerable.Range(0, r.Target.BlockCount).Where(b => !journal.IsDone(b));
        var ranges = RangePlanner.Plan(r.Target, missing, _options.MaxRangeBytes);

        var downloaded = 0L;
        // Progress starts from everything not planned for download, i.e. reused blocks and blocks
        // kept from a resumed attempt.
        var done = r.Target.Length - ranges.Sum(x => x.Length);
        var throttle = new Throttle(_options.BytesPerSecond);
        using var gate = new SemaphoreSlim(_options.MaxParallel);

        // One refused range is enough: the rest are cancelled and the whole file is downloaded
        // one more time.
        using var siblings = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var all = Task.WhenAll(ranges.Select(async range =>
        {
            await gate.WaitAsync(siblings.Token);
            try
            {
                await FetchRangeAsync(temp, r, range, throttle, siblings.Token);
                // A range is marked done only after FetchRangeAsync has hashed every block and
                // flushed them to disk, so the journal never claims bytes that are not there.
                journal.MarkDone(range.FirstBlock, range.BlockCount);
                journal.Save();
                var got = Interlocked.Add(ref downloaded, range.Length);
                var grand = Interlocked.Add(ref done, range.Length);
                progress?.Report(new PatchProgress(grand, r.Target.Length, got));
            }
            catch (RangeNotSupportedException)
            {
                // Cancelling the linked source stops ranges still waiting at the gate or in
                // flight; the caller's own token is left untouched.
                await siblings.CancelAsync();
                throw;
            }
            finally { gate.Release(); }
        }).ToList());

        try { await all; }
        catch (Exception) when (!ct.IsCancellationRequested && RangesRefused(all))
        {
            // The temp stream opens with FileShare.None, so it has to be closed before the whole
            // download can delete and recreate the same path.
            temp.Dispose();
            journal.Delete();
            var whole = await DownloadWholeAsync(r.Source, r.Target.Length, r.ExpectedSha256,
                Fresh(r.TempPath), progress, ct);
            // Bytes already spent on ranges before the refusal are added so the result reports the
            // real traffic.
            return whole with { BytesDownloaded = whole.BytesDownloaded + downloaded };
        }

        // Flushed to the device before the final hash, so what is verified is what survives a
        // crash.
        temp.Flush(true);
        Verify(temp, r.ExpectedSha256, r.TempPath, journal);
        journal.Delete();

        return new PatchResult(downloaded, reused, UsedWholeFile: false, resumed);
    }

    /// <summary>The path that answers everywhere: one GET of the complete file, hashed as it arrives.</summary>
    public async Task<PatchResult> DownloadWholeAsync(Uri source, long length, byte[] expectedSha256,
        string tempPath, IProgress<PatchProgress>? progress = null, CancellationToken ct = default)
    {
        // Resume what an earlier attempt left: a temp that already holds the whole target is kept
        // when its hash is right; one of that size or larger that is not the target is deleted.
        var have = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0L;
        // A temp shorter than the target is treated as a prefix to continue from; one equal or
        // longer is either the finished file or garbage.
        if (File.Exists(tempPath) && have >= length)
        {
            if (have == length && Sha256Of(tempPath).AsSpan().SequenceEqual(expectedSha256))
                return new PatchResult(0, 0, UsedWholeFile: true, Resumed: true);
            File.Delete(tempPath); // bytes from the wrong version, or more bytes than the target holds — start over
            have = 0;
        }

        // One attempt resuming, and if the mirror refuses the resume, one more from byte 0.
        var first = await DownloadFromAsync(source, length, expectedSha256, tempPath, have, progress, ct);
        // A null result means the resume was refused; the retry from byte 0 cannot return null for
        // that reason, since a partial answer to a full request throws.
        if (first != null) return first;

        File.Delete(tempPath);
        return await DownloadFromAsync(source, length, expectedSha256, tempPath, 0, progress, ct)
            ?? throw new PatchVerificationException($"{source} refused a download from byte 0");
    }

    private async Task<PatchResult?> DownloadFromAsync(Uri source, long length, byte[] expectedSha256,
        string tempPath, long have, IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, source);
        // An open-ended range asks for everything from the first missing byte, e.g. have = 700
        // asks for bytes 700 onward.
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);

        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A resume point the mirror cannot satisfy counts as a refusal of the resume.
        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
            return null;
        resp.EnsureSuccessStatusCode();

        var partial = resp.StatusCode == HttpStatusCode.PartialContent;
        var range = resp.Content.Headers.ContentRange;
        // Continuing requires 206 with a Content-Range starting exactly at the resume point and,
        // when a total is given, the same total as the manifest; otherwise appended bytes would
        // land at the wrong offsets.
        bool continuing = have > 0 && partial && range is not null
            && range.From == have && (range.Length is null || range.Length == length);

        if (partial && !continuing)
        {
            // A partial answer that does not continue where we stopped: an error for a request
            // of the whole file, a refusal for a resume.
            if (have <= 0) throw new PatchVerificationException($"{source} answered a whole-file request with range {range}");
            return null;
        }

        // A body other than the one asked for would shift the bytes already on disk: from byte 0.
        if (!continuing) have = 0;
        var remaining = length - have;
        var announced = resp.Content.Headers.ContentLength;
        // A declared length that differs from what is missing is rejected before any byte is
        // written, e.g. length 1000, have 700 expects exactly 300.
        if (announced is { } announcedBytes && announcedBytes != remaining)
            throw new PatchVerificationException($"{source} announces {announcedBytes} bytes, the manifest expects {remaining}");

        var throttle = new Throttle(_options.BytesPerSecond);
        long read = 0;
        var tooLong = false;

        await using var sink = new FileStream(tempPath, continuing ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        {
            var buffer = new byte[CopyChunk];
            for (; ; )
            {
                var n = await stream.ReadAsync(buffer, ct);
                if (n == 0) break;
                // A body longer than the segment means a range the server invented, not one we asked for.
                if (read + n > remaining) { tooLong = true; break; }

                await throttle.WaitAsync(n, ct);
                await sink.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                progress?.Report(new PatchProgress(have + read, length, read));
            }
            sink.Flush(true);
        }

        // Both are disposed explicitly here because the file is hashed and possibly deleted below,
        // which needs the write handle closed.
        await stream.DisposeAsync();
        await sink.DisposeAsync();

        // Length and whole-file hash are checked even when continuing, because the prefix on disk
        // came from an earlier response.
        if (tooLong || new FileInfo(tempPath).Length != length || !Sha256Of(tempPath).AsSpan().SequenceEqual(expectedSha256))
        {
            File.Delete(tempPath);
            throw new PatchVerificationException($"whole download of {source} does not match the manifest{(tooLong ? " (body longer than the file)" : "")}");
        }
        return new PatchResult(read, 0, UsedWholeFile: true, Resumed: continuing);
    }

    /// <summary>Whether one of the ranges was not answered as a range.</summary>
    private static bool RangesRefused(Task all) =>
        all.Exception?.InnerExceptions.Any(e => e is RangeNotSupportedException) == true;

    /// <summary>When the old file is exactly the new one: nothing to download, only to copy.</summary>
    private static PatchResult? TryCopyUnchanged(PatchRequest r)
    {
        if (r.OldPath == null || !File.Exists(r.OldPath) || new FileInfo(r.OldPath).Length != r.Target.Length)
            return null;
        if (!Sha256Of(r.OldPath).AsSpan().SequenceEqual(r.ExpectedSha256))
            return null;

        // Clears a leftover temp and its journal first; File.Copy without overwrite fails if the
        // target exists.
        Fresh(r.TempPath);

        File.Copy(r.OldPath, r.TempPath);
        // The copy is hashed again, since the old file may have changed between the check and the
        // copy.
        if (Sha256Of(r.TempPath).AsSpan().SequenceEqual(r.ExpectedSha256))
            return new PatchResult(0, r.Target.Length, UsedWholeFile: false, Resumed: false);

        Fresh(r.TempPath);
        return null;
    }

    public static byte[] Sha256Of(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: CopyChunk,
            FileOptions.SequentialScan);
        return SHA256.HashData(fs);
    }

    private static string Fresh(string tempPath)
    {
        File.Delete(tempPath);
        // Deleting a file that does not exist is not an error for File.Delete, so this is harmless
        // when nothing is left over.
        File.Delete(PatchJournal.PathFor(tempPath)); // a journal that remains tells the next build lies
        return tempPath;
    }

    /// <summary>
    /// Checks once again every block the journal believes in, against the disk where it
    /// now is. Blocks that do not hash out are unmarked and come down once more.
    /// </summary>
    private static void Recheck(FileStream stream, FileSignature target, PatchJournal journal)
    {
        var h = stream.SafeFileHandle;
        var buf = new byte[target.BlockSize];

        for (var b = 0; b < target.BlockCount; b++)
        {
            if (!journal.IsDone(b)) continue;

            var len = target.LengthOf(b);
            // A short read means the file ends before the block; that block is unmarked like a
            // hash mismatch.
            if (RandomAccess.Read(h, buf.AsSpan(0, len), target.OffsetOf(b)) != len ||
                !SHA256.HashData(buf.AsSpan(0, len)).AsSpan().SequenceEqual(target.Blocks[b].Strong))
            {
                journal.Unmark(b);
            }
        }
    }

    /// <summary>
    /// Copies every block the old file already holds into the target, each read back and
    /// checked against its SHA-256 first. Returns the number of bytes copied.
    /// </summary>
    private long CopyReusable(FileStream stream, PatchRequest r, PatchJournal journal, CancellationToken ct)
    {
        var h = stream.SafeFileHandle;
        if (r.OldPath == null || !File.Exists(r.OldPath)) return 0;

        MatchResult match;
        using (var old = new FileStream(r.OldPath, FileMode.Open, FileAccess.Read, FileShare.Read, CopyChunk, FileOptions.SequentialScan))
        {
            match = BlockMatcher.Match(r.Target, old, ct);
        }
        // Called between the scan and the copy, while the old file is not held open.
        AfterScan?.Invoke();

        using var oldHandle = File.OpenHandle(r.OldPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buf = new byte[r.Target.BlockSize];
        var copied = 0L;

        for (var b = 0; b < r.Target.BlockCount; b++)
        {
            // Blocks already confirmed by Recheck are skipped so a resumed build does not rewrite
            // them.
            if (match.OldOffsets[b] < 0 || journal.IsDone(b)) continue;

            var len = r.Target.LengthOf(b);
            var block = buf.AsSpan(0, len);
            // The matcher's offset is only a candidate; the bytes are read again and must match
            // the strong hash before they are written.
            if (RandomAccess.Read(oldHandle, block, match.OldOffsets[b]) != len ||
                !SHA256.HashData(block).AsSpan().SequenceEqual(r.Target.Blocks[b].Strong))
                continue;

            RandomAccess.Write(h, block, r.Target.OffsetOf(b));
            journal.MarkDone(b, 1);
            copied += len;
        }

        stream.Flush(true);
        return copied;
    }

    /// <summary>
    /// Downloads one range and writes it only once every block in it hashes out;
    /// a corrupted range is fetched again up to the configured number of retries.
    /// </summary>
    private async Task FetchRangeAsync(FileStream stream, PatchRequest r, ByteRange range,
        Throttle throttle, CancellationToken ct)
    {
        var temp = stream.SafeFileHandle;
        for (var attempt = 0; ; attempt++)
        {
            var data = await GetRangeAsync(r.Source, range, throttle, ct);
            var bad = FirstBadBlock(r.Target, range, data);
            if (bad < 0)
            {
                await RandomAccess.WriteAsync(temp, data, range.Start, ct);
                // Ranges run in parallel on the same stream; the lock keeps the flushes from
                // running concurrently on it.
                lock (stream)
                {
                    stream.Flush(true);
                }
                return;
            }

            // RangeRetries counts retries after the first attempt, so RangeRetries = 2 allows
            // three downloads of the range.
            if (attempt >= _options.RangeRetries)
                throw new PatchVerificationException($"block {bad} of {r.Source} keeps arriving corrupted");
        }
    }

    /// <summary>One GET for exactly the bytes of <paramref name="range"/>; anything else than that range is a refusal.</summary>
    private async Task<byte[]> GetRangeAsync(Uri source, ByteRange range, Throttle throttle, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, source);
        // The HTTP range end is inclusive: start 4096, length 1024 asks for bytes 4096-5119.
        request.Headers.Range = new RangeHeaderValue(range.Start, range.Start + range.Length - 1);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var got = response.Content.Headers.ContentRange;
        // A 200 with the whole file, or a 206 with a different span, cannot be placed at this
        // offset and is treated as refused, which triggers the whole-file path.
        if (response.StatusCode != HttpStatusCode.PartialContent
            || got?.From != range.Start
            || got.To != range.Start + range.Length - 1)
            throw new RangeNotSupportedException($"{source} answered {(int)response.StatusCode} with range {got}");

        var data = new byte[range.Length];
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        var filled = 0;
        // The buffer is exactly the range length and no more is read, so a longer body is not
        // consumed past it.
        while (filled < data.Length)
        {
            var n = await body.ReadAsync(data.AsMemory(filled, Math.Min(CopyChunk, data.Length - filled)), ct);
            if (n == 0)
                throw new IOException($"{source} closed the range early at {filled}/{data.Length}");
            await throttle.WaitAsync(n, ct);
            filled += n;
        }
        return data;
    }

    /// <summary>The first block of the range whose SHA-256 is not the manifest's, or -1.</summary>
    static int FirstBadBlock(FileSignature target, ByteRange range, byte[] data)
    {
        for (var b = 0; b < range.BlockCount; b++)
        {
            var block = range.FirstBlock + b;
            // Offsets are relative to the range start, e.g. block at 8192 in a range from 4096
            // starts at index 4096 of data.
            var chunk = data.AsSpan((int)(target.OffsetOf(block) - range.Start), target.LengthOf(block));
            if (!SHA256.HashData(chunk).AsSpan().SequenceEqual(target.Blocks[block].Strong))
                return block;
        }
        return -1;
    }

    /// <summary>
    /// SHA-256 of the whole assembled file against the manifest; on a mismatch the temp
    /// file and its journal are deleted.
    /// </summary>
    static void Verify(FileStream stream, byte[] expected, string tempPath, PatchJournal journal)
    {
        var h = stream.SafeFileHandle;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1024 * 1024];
        // Read through the handle at explicit offsets, independent of the stream's position, up to
        // the end of the file.
        for (long at = 0; ; )
        {
            var n = RandomAccess.Read(h, buf, at);
            if (n <= 0) break;
            sha.AppendData(buf, 0, n);
            at += n;
        }
        if (sha.GetHashAndReset().AsSpan().SequenceEqual(expected)) return;

        // Closing the stream first lets the temp file be deleted; the caller's using then disposes
        // it a second time, which is allowed.
        stream.Dispose();
        File.Delete(tempPath);
        journal.Delete();
        throw new PatchVerificationException($"{tempPath}: assembled file does not match the manifest SHA-256");
    }
}

/// <summary>The temporary file did not verify against the manifest.</summary>
public sealed class PatchVerificationException : Exception
{
    public PatchVerificationException(string message) : base(message) { }
}

/// <summary>The mirror did not answer a Range request with the range asked for.</summary>
public sealed class RangeNotSupportedException : Exception
{
    public RangeNotSupportedException(string message) : base(message) { }
}
