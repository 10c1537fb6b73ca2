namespace QuameTra.Patch;

/// <summary>
/// Coalesces scattered missing blocks into as few byte-range requests as
/// possible. A launcher update typically edits many small spread-out
/// regions; shipping each as its own request would be thousands of HTTP
/// round trips, so adjacent missing blocks are merged into ranges up to
/// a size cap (large ranges stream well; the cap bounds per-request
/// memory and lets the histogram observe several ranges per update).
/// </summary>
public sealed record ByteRange(long Start, long Length, int FirstBlock, int BlockCount);

/// <summary>
/// Plans the ranged fetches needed to complete a part file.
/// </summary>
public static class RangePlanner
{
    /// <param name="target">The desired image's block signature (sizes).</param>
    /// <param name="missingBlocks">Block indices not covered by usable base data.</param>
    /// <param name="maxRangeBytes">Cap per request; must be at least one block.</param>
    public static IReadOnlyList<ByteRange> Plan(
        FileSignature target, IEnumerable<int> missingBlocks, long maxRangeBytes)
    {
        // Integer division rounds down; a cap below one block still allows a single block per
        // range.
        var maxBlocks = (int)Math.Max(1, maxRangeBytes / target.BlockSize);
        var ranges = new List<ByteRange>();

        int? runStart = null;
        var runLen = 0;
        // Sorting is what lets adjacent indices chain; duplicates break the run and become their
        // own one-block range.
        foreach (var block in missingBlocks.Order())
        {
            // The run grows only while the next block follows on directly and the block cap is not
            // reached; blocks 3,4,5,9 with a cap of 2 give [3–4], [5], [9].
            if (runStart is { } start && block == start + runLen && runLen < maxBlocks)
            {
                runLen++;
                continue;
            }

            // The finished run is emitted before a new one starts at this block.
            if (runStart is { } s)
                ranges.Add(Make(target, s, runLen));

            runStart = block;
            runLen = 1;
        }

        // The last run has no block after it to close it, so it is emitted here.
        if (runStart is { } last)
            ranges.Add(Make(target, last, runLen));

        return ranges;
    }

    private static ByteRange Make(FileSignature target, int first, int count)
    {
        var offset = target.OffsetOf(first);
        // The end comes from the last block's own length, so a shorter final block of the image is
        // sized correctly.
        var end = target.OffsetOf(first + count - 1) + target.LengthOf(first + count - 1);
        return new ByteRange(offset, end - offset, first, count);
    }
}
