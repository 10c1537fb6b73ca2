namespace QuameTra.Patch;

/// <summary>Weak and strong checksums of one fixed-size block.</summary>
public sealed record BlockHash(uint Weak, byte[] Strong);

/// <summary>Block signature of one file version.</summary>
/// <param name="BlockSize">Bytes per block.</param>
/// <param name="Length">Length of the file in bytes.</param>
/// <param name="Blocks">One hash per block, in order; the last block is usually partial.</param>
public sealed record FileSignature(int BlockSize, long Length, IReadOnlyList<BlockHash> Blocks)
{
    /// <summary>Number of blocks, including the final partial one; 0 for an empty file.</summary>
    public int BlockCount => Blocks.Count;

    /// <summary>File offset where block <paramref name="index"/> starts.</summary>
    public long OffsetOf(int index) => (long)index * BlockSize;

    /// <summary>Bytes that block <paramref name="index"/> covers: BlockSize except for a final partial block.</summary>
    public int LengthOf(int index) => (int)Math.Min(BlockSize, Length - OffsetOf(index));

    /// <summary>Blocks an N-byte file produces at a given block size (0 for an empty file).</summary>
    public static int CountFor(long length, int blockSize) => (int)((length + blockSize - 1) / blockSize);
}
