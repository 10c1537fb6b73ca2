using System.Security.Cryptography;

namespace QuameTra.Patch;

/// <summary>Finds where the blocks of a target signature occur in an old file.</summary>
public static class BlockMatcher
{
    // the buffer holds 16 blocks: 1 MiB at the default 64 KiB block size
    private const int BufferBlocks = 16;
    /// <summary>
    /// Checks for cancellation once every 65536 single-byte slides, so the per-byte loop does not
    /// poll the token on every step.
    /// </summary>
    private const long CancelCheckMask = 0xFFFF;

    /// <summary>Slides a rolling checksum over <paramref name="old"/> and records where each target
    /// block's bytes occur. Strong hashes (SHA-256) confirm every weak-sum hit; a confirmed match
    /// removes that block from the index. The final partial target block is not indexed and is
    /// checked against the end of the old file separately.</summary>
    public static MatchResult Match(FileSignature target, Stream old, CancellationToken ct = default)
    {
        // Every offset starts at -1, the "not found" marker that MatchResult.Missing reads.
        var offsets = new long[target.BlockCount];
        Array.Fill(offsets, -1);
        var index = BuildIndex(target);
        // A null old file leaves every block missing, so the whole target is downloaded.
        if (old is null)
        {
            return new MatchResult(offsets);
        }

        // An unseekable stream reports -1 here, and MatchTail then skips the tail check because it
        // cannot seek back to the end.
        var oldLength = old.CanSeek ? old.Length : -1L;
        if (index.Count == 0)
        {
            // no full-size target block: only the partial tail can still match
            MatchTail(target, old, oldLength, offsets);
            return new MatchResult(offsets);
        }

        var blockSize = target.BlockSize;
        // At the default 64 KiB block size this is 1 MiB; at the 16 MiB maximum it is 256 MiB.
        var buffer = new byte[blockSize * BufferBlocks];
        int start = 0,
            end = 0; // buffer[start..end] = unread lookahead, always >= blockSize except at EOF
        long pos = 0;
        var rolled = false;
        RollingChecksum roll = default;

        while (true)
        {
            // Refills as soon as the lookahead falls to one window, because a roll needs the byte
            // just past the window at start + blockSize.
            if (end - start <= blockSize)
            {
                // refill; a partial read just means fewer bytes until the next refill, so the
                // block of lookahead the non-EOF invariant needs may take several calls
                var tail = end - start;
                // Moves the unread bytes to the front so the window stays contiguous after the
                // refill.
                Buffer.BlockCopy(buffer, start, buffer, 0, tail);
                start = 0;
                end = tail + old.ReadAtLeast(buffer.AsSpan(tail), buffer.Length - tail, throwOnEndOfStream: false);
                if (end - start < blockSize)
                {
                    break; // fewer than one block left: no full window remains
                }

                ct.ThrowIfCancellationRequested();
            }

            if (!rolled)
            {
                roll = new RollingChecksum(buffer.AsSpan(start, blockSize));
                rolled = true;
            }

            // A hit jumps a whole block and restarts the checksum, so matched regions never
            // overlap in the old file.
            if (index.TryGetValue(roll.Value, out var candidates)
                && Claim(target, index, roll.Value, candidates, buffer.AsSpan(start, blockSize), pos, offsets))
            {
                start += blockSize;
                pos += blockSize;
                rolled = false;
            }
            else
            {
                if (end - start == blockSize)
                {
                    break; // lookahead holds just this window: no byte left to roll in
                }

                // The byte at start leaves the window and the byte at start + blockSize enters it;
                // the index is in range because more than one block of lookahead remains.
                roll.Roll(buffer[start], buffer[start + blockSize]);
                start++;
                pos++;
                if ((pos & CancelCheckMask) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
            }
        }

        MatchTail(target, old, oldLength, offsets);
        return new MatchResult(offsets);
    }

    private static void MatchTail(FileSignature target, Stream old, long oldLength, long[] offsets)
    {
        if (target.BlockCount == 0 || !old.CanSeek)
        {
            return;
        }

        var last = target.BlockCount - 1;
        var len = target.LengthOf(last);
        // Returns when the last block is full-size, because the main scan already indexed it, or
        // when it is already found, or when the old file is shorter than it.
        if (len == target.BlockSize || offsets[last] >= 0 || oldLength < len)
        {
            return;
        }

        // the final partial block is only looked for at the end of the old file
        var bytes = new byte[len];
        old.Seek(oldLength - len, SeekOrigin.Begin);
        if (old.ReadAtLeast(bytes, len, throwOnEndOfStream: false) != len)
        {
            return;
        }

        if (SHA256.HashData(bytes).AsSpan().SequenceEqual(target.Blocks[last].Strong))
        {
            offsets[last] = oldLength - len;
        }
    }

    private static bool Claim(
        FileSignature target,
        Dictionary<uint, List<int>> index,
        uint weak,
        List<int> candidates,
        ReadOnlySpan<byte> window,
        long pos,
        long[] offsets
    )
    {
        Span<byte> strong = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(window, strong);
        var hit = false;
        // Walks backwards so RemoveAt does not shift indices that are still to be visited; blocks
        // with identical content are all claimed at this one position.
        for (var i = candidates.Count - 1; i >= 0; i--)
        {
            var b = candidates[i];
            if (strong.SequenceEqual(target.Blocks[b].Strong))
            {
                offsets[b] = pos;
                candidates.RemoveAt(i); // each target block is claimed once
                hit = true;
            }
        }

        if (candidates.Count == 0)
        {
            index.Remove(weak); // drop exhausted weak sums so hits on emptied entries skip the hash
        }

        return hit;
    }

    private static Dictionary<uint, List<int>> BuildIndex(FileSignature target)
    {
        var index = new Dictionary<uint, List<int>>();
        for (var i = 0; i < target.BlockCount; i++)
        {
            // a partial final block is matched by the tail check instead
            if (target.LengthOf(i) == target.BlockSize)
            {
                var weak = target.Blocks[i].Weak;
                if (!index.TryGetValue(weak, out var list))
                {
                    index[weak] = list = [];
                }

                list.Add(i);
            }
        }

        return index;
    }
}
