/*
 * Tests for block-level patching: the signature sidecar format, the range planner, the block
 * matcher, the resume journal and PatchEngine run over HTTP against a StandIn site. Lay builds the
 * usual scenario, an old file on disk and a published new file that differs from it in chosen
 * blocks, and returns a PatchRequest that names both paths. HTTP failures are produced by a Tap
 * between the client and the site, which cuts, corrupts or strips requests, and each test checks
 * what was downloaded, whether it resumed and that the output equals the new file byte for byte.
 */
using System.Security.Cryptography;
using QuameTra.Patch;
using QuameTra.Stubs;

namespace QuameTra.Tests;

public class PatchTests
{
    /// <summary>
    /// The smallest block size the format accepts, so multi-block test files stay small.
    /// </summary>
    const int Block = SignatureFormat.MinBlockSize;

    /// <summary>
    /// A fixed seed gives the same random content on every run, and different seeds give files that
    /// do not share blocks.
    /// </summary>
    static byte[] Bytes(int length, int seed)
    {
        var b = new byte[length];
        new Random(seed).NextBytes(b);
        return b;
    }

    /// <summary>An old file on disk and its new version on the site, differing in the given blocks.</summary>
    static (PatchRequest Request, byte[] Fresh) Lay(StandIn site, params int[] changed)
    {
        // Ten full blocks plus a 100-byte tail, so the file has eleven blocks and exercises a
        // short last block.
        var old = Bytes(10 * Block + 100, 1);
        var fresh = (byte[])old.Clone();
        // Flipping one byte inside block b, here at b*Block+7, changes exactly that block's
        // hashes.
        foreach (var b in changed) fresh[b * Block + 7] ^= 0x5A;
        site.Publisher.Write("p/game.pck", fresh);
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(dir, "old.pck"), old);
        // The request carries the new file's URL, its block signature and SHA-256, the partial
        // output path and the old file to reuse blocks from.
        return (new PatchRequest(new Uri("https://dl.welrenix.dev/p/game.pck"),
            SignatureFormat.Compute(new MemoryStream(fresh), Block), SHA256.HashData(fresh),
            Path.Combine(dir, "new.pck.partial"), Path.Combine(dir, "old.pck")), fresh);
    }

    [Fact]
    public void SignatureIsWrittenAndReadBackAndBadSidecarsAreRefused()
    {
        // Three full blocks and one extra byte give a block count of four.
        var data = Bytes(3 * Block + 1, 2);
        var signature = SignatureFormat.Compute(new MemoryStream(data), Block);
        var sidecar = new MemoryStream();
        SignatureFormat.Write(signature, sidecar);
        var read = SignatureFormat.Read(new MemoryStream(sidecar.ToArray()));
        // Round-tripping must keep block size, length, count and every weak and strong hash.
        Assert.Equal((Block, data.LongLength, 4), (read.BlockSize, read.Length, read.BlockCount));
        Assert.Equal(signature.Blocks.Select(b => (b.Weak, Convert.ToHexString(b.Strong))),
            read.Blocks.Select(b => (b.Weak, Convert.ToHexString(b.Strong))));

        byte[] Edited(Action<byte[]> edit) { var b = sidecar.ToArray(); edit(b); return b; }
        foreach (var bad in new[]
                 {
                     Edited(b => b[0] = (byte)'X'),                 // magic
                     Edited(b => b[4] = 2),                         // version
                     Edited(b => b[6] = 0x11),                      // block size not a power of two
                     Edited(b => b[17] = 5),                        // block count against length
                     sidecar.ToArray()[..^1],                       // truncated
                     [.. sidecar.ToArray(), 0],                     // trailing byte
                 })
            Assert.Throws<InvalidDataException>(() => SignatureFormat.Read(new MemoryStream(bad)));
    }

    [Fact]
    public async Task PatchFetchesOnlyTheChangedBlock()
    {
        await using var site = await StandIn.StartAsync();
        var (request, fresh) = Lay(site, 3);
        using var http = site.Client();
        var result = await new PatchEngine(http).BuildAsync(request);
        // Only block 3 differs, so exactly one block is downloaded and the second value is the
        // rest of the file's length, with no whole-file fallback.
        Assert.Equal(new PatchResult(Block, fresh.Length - Block, UsedWholeFile: false, Resumed: false), result);
        Assert.Equal(fresh, File.ReadAllBytes(request.TempPath));
    }

    [Fact]
    public async Task InterruptedPatchResumesFromItsJournal()
    {
        await using var site = await StandIn.StartAsync();
        var (request, fresh) = Lay(site, 2, 6);
        // One request at a time makes the order of requests, and so the place of the cut,
        // predictable.
        var options = new PatchOptions(MaxParallel: 1);
        // Declared first as null so the handler's delegate can read its own request count.
        Tap failing = null!;
        // The count is raised before the delegate runs, so the second request throws; blocks 2 and
        // 6 are not adjacent and form two ranges, so the first range lands before the cut.
        failing = new Tap((_, send) => failing.Requests == 2 ? throw new HttpRequestException("cut") : send());
        using (var cut = failing.Over(site))
            await Assert.ThrowsAsync<HttpRequestException>(() => new PatchEngine(cut, options).BuildAsync(request));
        // The failed run leaves its journal beside the partial file.
        Assert.True(File.Exists(PatchJournal.PathFor(request.TempPath)));

        using var http = site.Client();
        var result = await new PatchEngine(http, options).BuildAsync(request);
        Assert.True(result.Resumed);
        // The second run picks up the journal and fetches only the range that was cut, one block.
        Assert.Equal(Block, result.BytesDownloaded);
        Assert.Equal(fresh, File.ReadAllBytes(request.TempPath));
        // A finished build removes its journal.
        Assert.False(File.Exists(PatchJournal.PathFor(request.TempPath)));
    }

    [Fact]
    public async Task CorruptedRangeIsFetchedAgain()
    {
        await using var site = await StandIn.StartAsync();
        var (request, fresh) = Lay(site, 5);
        var corrupted = false;
        // Only the first response is altered: its body gets one bit flipped while the content
        // headers, such as the content range, are copied over.
        var tap = new Tap(async (_, send) =>
        {
            var response = await send();
            if (corrupted) return response;
            corrupted = true;
            var body = await response.Content.ReadAsByteArrayAsync();
            body[0] ^= 1;
            var content = new ByteArrayContent(body);
            foreach (var h in response.Content.Headers) content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            response.Content = content;
            return response;
        });
        using var http = tap.Over(site);
        await new PatchEngine(http).BuildAsync(request);
        // Two requests show the corrupted range was detected and fetched once more, not accepted.
        Assert.Equal(2, tap.Requests);
        Assert.Equal(fresh, File.ReadAllBytes(request.TempPath));
    }

    [Fact]
    public async Task HostIgnoringRangesGetsAWholeDownload()
    {
        await using var site = await StandIn.StartAsync();
        var (request, fresh) = Lay(site, 1);
        // Removing the Range header makes the site answer with the whole file, which the engine
        // must notice and fall back to a whole download.
        using var http = new Tap((req, send) => { req.Headers.Range = null; return send(); }).Over(site);
        var result = await new PatchEngine(http).BuildAsync(request);
        Assert.True(result.UsedWholeFile);
        Assert.Equal(fresh, File.ReadAllBytes(request.TempPath));
    }

    [Fact]
    public async Task WholeDownloadResumesAPartialTempFileAndChecksTheHash()
    {
        await using var site = await StandIn.StartAsync();
        var (request, fresh) = Lay(site);
        // A 5000-byte prefix in the partial file stands in for an interrupted earlier download.
        File.WriteAllBytes(request.TempPath, fresh[..5000]);
        using var http = site.Client();
        var engine = new PatchEngine(http);
        var result = await engine.DownloadWholeAsync(request.Source, fresh.Length, request.ExpectedSha256, request.TempPath);
        // Only the remaining bytes are fetched, nothing is reused from an old file, and the result
        // is marked as whole and resumed.
        Assert.Equal(new PatchResult(fresh.Length - 5000, 0, UsedWholeFile: true, Resumed: true), result);
        Assert.Equal(fresh, File.ReadAllBytes(request.TempPath));

        File.WriteAllBytes(request.TempPath, fresh[..5000]);
        // A wrong expected hash must raise PatchVerificationException, and the partial file is
        // deleted so a bad download is not resumed later.
        await Assert.ThrowsAsync<PatchVerificationException>(() =>
            engine.DownloadWholeAsync(request.Source, fresh.Length, new byte[32], request.TempPath));
        Assert.False(File.Exists(request.TempPath));
    }

    [Fact]
    public void RangePlannerJoinsRunsUpToTheCap()
    {
        // Ten blocks where the last holds only ten bytes; the hash values are irrelevant to
        // planning.
        var target = new FileSignature(Block, 9L * Block + 10, [.. Enumerable.Repeat(new BlockHash(0, []), 10)]);
        // Missing blocks are sorted, and 3 and 4 join up to the two-block cap, so 5 starts a new
        // range and 9, not adjacent, stands alone.
        Assert.Equal([(3, 2), (5, 1), (9, 1)],
            RangePlanner.Plan(target, [9, 5, 3, 4], 2 * Block).Select(r => (r.FirstBlock, r.BlockCount)));
        // With a cap of eight blocks, 8 and 9 form one range starting at 8*Block whose length
        // counts the short last block, Block+10.
        var last = RangePlanner.Plan(target, [8, 9], 8 * Block).Single();
        Assert.Equal((8L * Block, Block + 10L), (last.Start, last.Length));
        // A cap smaller than one block still yields one range per block rather than none.
        Assert.Equal(2, RangePlanner.Plan(target, [1, 2], 100).Count);
    }

    [Fact]
    public void BlockMatcherFindsShiftedBlocksAndTheTailOnlyAtTheEnd()
    {
        // Three full blocks and a 50-byte tail give four blocks.
        var target = Bytes(3 * Block + 50, 3);
        var signature = SignatureFormat.Compute(new MemoryStream(target), Block);
        var shifted = BlockMatcher.Match(signature, new MemoryStream([.. Bytes(100, 4), .. target]));
        // With 100 bytes prepended, every block including the tail is found at its offset shifted
        // by 100.
        Assert.Equal([100L, 100 + Block, 100 + 2L * Block, 100 + 3L * Block], shifted.OldOffsets);
        // With ten bytes after the tail, the tail no longer ends the file, so block 3 is reported
        // missing, costing its 50 bytes.
        var tailInside = BlockMatcher.Match(signature, new MemoryStream([.. target, .. Bytes(10, 5)]));
        Assert.Equal([3], tailInside.Missing);
        Assert.Equal(50, tailInside.MissingBytes(signature));
        // 3072 blocks of 1 MiB make 3 GiB, past the range of a 32-bit int, so the byte total must
        // be summed in 64 bits.
        var large = new FileSignature(1 << 20, 3L << 30, [.. Enumerable.Repeat(new BlockHash(0, []), 3 << 10)]);
        Assert.Equal(3L << 30, new MatchResult(new long[large.BlockCount]).ReusedBytes(large));
    }

    [Fact]
    public void JournalIsAdoptedOnlyForTheSameTarget()
    {
        var temp = Path.Combine(Directory.CreateTempSubdirectory().FullName, "f.partial");
        var sha = SHA256.HashData([1]);
        // A journal records the target's SHA-256 and block count; marking block 9 and saving
        // writes it beside the partial file.
        var journal = PatchJournal.OpenOrCreate(temp, sha, 10);
        journal.MarkDone(9, 1);
        journal.Save();
        var again = PatchJournal.OpenOrCreate(temp, sha, 10);
        Assert.True(again.Resumed && again.IsDone(9) && !again.IsDone(8));
        // A different hash or block count means another target, so the saved journal is not
        // adopted.
        Assert.False(PatchJournal.OpenOrCreate(temp, SHA256.HashData([2]), 10).Resumed);
        Assert.False(PatchJournal.OpenOrCreate(temp, sha, 11).Resumed);
        again.Delete();
        Assert.False(PatchJournal.OpenOrCreate(temp, sha, 10).Resumed);
    }
}
