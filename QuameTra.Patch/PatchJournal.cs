namespace QuameTra.Patch;

using System.Threading;

/// <summary>
/// A crash-safe record of which blocks of an in-flight update are already
/// in the part file, so an interrupted update resumes rather than restarting.
/// This is the partial-progress story for the delta path: a multi-GB
/// patch must survive a reboot mid-download, yet the gate refuses to ship an
/// image with holes — so the truth about "what is here" lives outside the
/// image, in this file.
/// </summary>
/// <remarks>
/// Format: "HJRN", the 32-byte SHA-256 of the target image it is for, a
/// little-endian block count, then a bitmap of done blocks (bit i &lt; block
/// count means block i is done). A journal whose target hash or block count
/// do not match the remote file is meaningless and is discarded.
///
/// ORDERING IS THE WHOLE JOB. A block is marked only after it has been
/// WRITTEN to the part file (possibly through a pwrite hole — written means
/// the patcher wrote it, not that it crossed the data fence; see the caller).
/// So a crash either leaves the block unmarked (re-fetched) or the journal
/// not yet flushed (re-fetched): NEVER marked-but-absent. (Marked + holes in
/// the file + the flusher's no-holes check = wrong image, mechanically
/// impossible. Invert the order and the gate is the only defence left.)
/// </remarks>
public sealed class PatchJournal
{
    // "HJRN"
    private static ReadOnlySpan<byte> Magic => [0x48, 0x4A, 0x52, 0x4E];

    private readonly Lock _gate = new();
    private readonly Lock _saveGate = new();
    private readonly string _path;
    private readonly byte[] _targetSha;
    private readonly byte[] _bits;
    private readonly int _blockCount;

    private PatchJournal(string path, byte[] targetSha, int blockCount, byte[] bits)
    {
        _path = path;
        _targetSha = targetSha;
        _blockCount = blockCount;
        _bits = bits;
    }

    /// <summary>True when an existing journal for THIS target was adopted.</summary>
    public bool Resumed { get; private init; }

    /// <summary>Where the journal for <paramref name="tempPath"/> lives.</summary>
    public static string PathFor(string tempPath) => tempPath + ".journal";

    /// <summary>
    /// Adopt the journal next to <paramref name="tempPath"/> if it matches the
    /// target image (sha + block count); otherwise start a new one.
    /// </summary>
    public static PatchJournal OpenOrCreate(string tempPath, byte[] targetSha, int blockCount)
    {
        var path = PathFor(tempPath);
        // Each bit is one block, rounded up to whole bytes: 10 blocks need (10 + 7) / 8 = 2 bytes.
        var all = (blockCount + 7) / 8;
        // Magic (4) + target SHA-256 (32) + block count (4) + bitmap; 10 blocks gives 42 bytes.
        var expected = 4 + 32 + 4 + all;

        // A size mismatch means a different block count or a torn file, so the journal is skipped
        // without being read.
        if (File.Exists(path) && new FileInfo(path).Length == expected)
        {
            byte[] raw;
            // A journal that cannot be read is treated like an empty one, so the update starts
            // fresh instead of failing.
            try { raw = File.ReadAllBytes(path); }
            catch (IOException) { raw = []; }

            // Length is checked again because the file can change between the size probe and the
            // read.
            if (raw.Length == expected &&
                Magic.SequenceEqual(raw.AsSpan(0, 4)) &&
                raw.AsSpan(4, 32).SequenceEqual(targetSha) &&
                BitConverter.ToInt32(raw, 36) == blockCount)
            {
                // Only an exact match on magic, target hash and block count is adopted; anything
                // else falls through to a new, all-clear bitmap.
                return new PatchJournal(path, targetSha, blockCount, raw[40..])
                {
                    Resumed = true,
                };
            }
        }

        return new PatchJournal(path, targetSha, blockCount, new byte[all]);
    }

    /// <summary>True when <paramref name="block"/> is already in the part file.</summary>
    public bool IsDone(int block)
    {
        using var _ = _gate.EnterScope();
        // Block i is bit (i & 7) of byte (i >> 3): block 10 is bit 2 of byte 1.
        return (_bits[block >> 3] & (1 << (block & 7))) != 0;
    }

    /// <summary>Mark a contiguous run as done (the blocks were written).</summary>
    public void MarkDone(int firstBlock, int count)
    {
        using var _ = _gate.EnterScope();
        // No bounds check on the run; a block past the bitmap throws, and blocks in the last byte
        // beyond the count would be set silently.
        for (var b = firstBlock; b < firstBlock + count; b++)
            _bits[b >> 3] |= (byte)(1 << (b & 7));
    }

    /// <summary>
    /// Forget a block — the materialiser found its bytes bad and re-fetched
    /// them, so the journal must not keep vouching for content that is gone.
    /// </summary>
    public void Unmark(int block)
    {
        using var _ = _gate.EnterScope();
        _bits[block >> 3] &= (byte)~(1 << (block & 7));
    }

    /// <summary>Flush atomically (temp + rename). Call at a cadence, not per block.</summary>
    public void Save()
    {
        // This lock keeps two flushes from sharing the same .tmp file; marking only waits for the
        // copy below, not for disk I/O.
        using var saving = _saveGate.EnterScope();
        byte[] snapshot;
        // The bitmap is copied under the mark lock so the file shows one consistent moment, even
        // while other threads keep marking.
        using (var _ = _gate.EnterScope())
        {
            var file = new List<byte>(40 + _bits.Length);
            foreach (var b in Magic) file.Add(b);
            file.AddRange(_targetSha);
            file.AddRange(BitConverter.GetBytes(_blockCount));
            file.AddRange(_bits);
            snapshot = [.. file];
        }

        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, snapshot);
        // The rename replaces the journal in one step, so a crash leaves either the old or the new
        // journal, never a half-written one.
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>The journal is consumed — after a verified commit, or in the resume handoff.</summary>
    public void Delete()
    {
        File.Delete(_path);
        // A .tmp left by a crashed Save is removed too, so it cannot outlive the journal.
        File.Delete(_path + ".tmp");
    }
}
