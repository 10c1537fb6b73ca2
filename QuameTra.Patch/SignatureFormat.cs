/*
 * Reads a stream in fixed-size blocks and records each block's weak rolling checksum and SHA-256
 * hash as a FileSignature. The signature is stored as a binary sidecar: a 21-byte little-endian
 * header (magic, version, block size, length, block count) followed by one 36-byte entry per
 * block. Read turns stream truncation into InvalidDataException and checks that the header fields
 * agree with each other and with the remaining bytes before it reads any entries. Compute and
 * ReadCore use the same block-size check.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace QuameTra.Patch;

/// <summary>Builds and (de)serializes <c>.sig</c> sidecars.</summary>
public static class SignatureFormat
{
    /// <summary>Block size used when none is given.</summary>
    public const int DefaultBlockSize = 64 * 1024;

    /// <summary>Smallest block size a reader honors.</summary>
    public const int MinBlockSize = 4 * 1024;

    /// <summary>Largest block size a reader honors.</summary>
    public const int MaxBlockSize = 16 * 1024 * 1024;

    /// <summary>Largest file length a reader accepts (1 TiB).</summary>
    public const long MaxLength = 1L << 40;

    private const byte FormatVersion = 1;
    /// <summary>
    /// Magic 4 + version 1 + block size 4 + length 8 + count 4 = 21 bytes; the header slice offsets
    /// 5, 9 and 17 follow this layout.
    /// </summary>
    private const int HeaderBytes = 4 + 1 + 4 + 8 + 4;
    /// <summary>
    /// 4-byte weak sum followed by the 32-byte SHA-256.
    /// </summary>
    private const int EntryBytes = 4 + SHA256.HashSizeInBytes;
    /// <summary>
    /// A header count only pre-sizes the list up to 4096 entries; beyond that, the list grows as
    /// entries are actually read.
    /// </summary>
    private const int InitialCapacity = 4096;

    private static ReadOnlySpan<byte> Magic => "HSIG"u8;

    /// <summary>Reads a file stream and produces its block signature.</summary>
    public static FileSignature Compute(Stream input, int blockSize = DefaultBlockSize)
    {
        ValidateBlockSize(blockSize);
        var blocks = new List<BlockHash>();
        var buf = new byte[blockSize];
        long length = 0;
        int n;
        do
        {
            // The read fills the whole buffer unless the stream ends, so only the last block can
            // be short. At 65,536 bytes per block, 150,000 bytes gives blocks of 65,536, 65,536
            // and 18,928.
            n = input.ReadAtLeast(buf, blockSize, throwOnEndOfStream: false);
            if (n == 0)
            {
                // On an exact multiple, such as 131,072 bytes, the third read returns 0 and no
                // empty block is added, which matches CountFor.
                break;
            }

            var block = buf.AsSpan(0, n);
            blocks.Add(new BlockHash(RollingChecksum.Compute(block), SHA256.HashData(block)));
            length += n;
        }
        while (n >= blockSize);

        return new FileSignature(blockSize, length, blocks);
    }

    /// <summary>Serializes a signature; the exact inverse of <see cref="Read"/>.</summary>
    public static void Write(FileSignature s, Stream output)
    {
        Span<byte> header = stackalloc byte[HeaderBytes];
        Magic.CopyTo(header);
        header[4] = FormatVersion;
        BinaryPrimitives.WriteUInt32LittleEndian(header[5..], (uint)s.BlockSize);
        BinaryPrimitives.WriteInt64LittleEndian(header[9..], s.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(header[17..], (uint)s.BlockCount);
        output.Write(header);

        Span<byte> entry = stackalloc byte[EntryBytes];
        foreach (var block in s.Blocks)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(entry, block.Weak);
            block.Strong.CopyTo(entry[4..]);
            output.Write(entry);
        }
    }

    /// <summary>Deserializes a signature, validating magic, version, bounds and exact entry framing.</summary>
    public static FileSignature Read(Stream input)
    {
        try
        {
            return ReadCore(input);
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("signature: truncated", ex);
        }
    }

    private static FileSignature ReadCore(Stream input)
    {
        Span<byte> header = stackalloc byte[HeaderBytes];
        input.ReadExactly(header);
        if (!header[..4].SequenceEqual(Magic) || header[4] != FormatVersion)
        {
            throw new InvalidDataException("signature: bad magic or version");
        }

        // A stored value above int.MaxValue becomes negative here, and ValidateBlockSize then
        // rejects it.
        var blockSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[5..]);
        var length = BinaryPrimitives.ReadInt64LittleEndian(header[9..]);
        var count = BinaryPrimitives.ReadUInt32LittleEndian(header[17..]);
        ValidateBlockSize(blockSize);
        if (length is < 0 or > MaxLength)
        {
            throw new InvalidDataException("signature: length out of range");
        }

        // The count must equal the length divided by the block size, rounded up, so 0 is the only
        // valid count for an empty file.
        if (count != FileSignature.CountFor(length, blockSize))
        {
            throw new InvalidDataException("signature: block count does not match length");
        }

        // The product is computed as a long so that a count near uint.MaxValue times 36 cannot
        // overflow.
        if (input.CanSeek && input.Length - input.Position != (long)count * EntryBytes)
        {
            throw new InvalidDataException("signature: entry bytes do not match the block count");
        }

        var blocks = new List<BlockHash>((int)Math.Min(count, InitialCapacity));
        var entry = new byte[EntryBytes];
        for (long i = 0; i < count; i++)
        {
            input.ReadExactly(entry);
            blocks.Add(new BlockHash(BinaryPrimitives.ReadUInt32LittleEndian(entry), entry.AsSpan(4, SHA256.HashSizeInBytes).ToArray()));
        }

        // Catches extra data on streams that cannot seek, which skip the length check above.
        if (input.ReadByte() != -1)
        {
            throw new InvalidDataException("signature: trailing bytes");
        }

        return new FileSignature(blockSize, length, blocks);
    }

    private static void ValidateBlockSize(int blockSize)
    {
        // Clearing the lowest set bit leaves 0 only for powers of two: 65,536 & 65,535 = 0, but
        // 49,152 & 49,151 = 32,768.
        if (blockSize < MinBlockSize || blockSize > MaxBlockSize || (blockSize & (blockSize - 1)) != 0)
        {
            throw new InvalidDataException(
                $"signature: block size {blockSize} is not a power of two in [{MinBlockSize}, {MaxBlockSize}]"
            );
        }
    }
}
