namespace QuameTra.Patch;

/// <summary>
/// The rsync-style weak rolling checksum: slides a fixed window one byte at
/// a time in O(1). It is weak (many collisions) so the matcher always backs
/// a weak hit with a strong hash before trusting it — speed at the cost of
/// collisions being verified, never of them being believed.
/// </summary>
public struct RollingChecksum
{
    private uint _a;
    private uint _b;
    private readonly uint _length;

    public RollingChecksum(ReadOnlySpan<byte> window)
    {
        _length = (uint)window.Length;
        for (var i = 0; i < window.Length; i++)
        {
            _a += window[i];
            // Weights run from the window length down to 1: for bytes 1, 2 in a 2-byte window, a =
            // 3 and b = 2·1 + 1·2 = 4.
            _b += (uint)(window.Length - i) * window[i];
        }
    }

    /// <summary>The 32-bit digest: a in the low half, b in the high half.</summary>
    public readonly uint Value => (_a & 0xFFFFu) | ((_b & 0xFFFFu) << 16);

    /// <summary>
    /// Slides the window one byte: drop <paramref name="outgoing"/> off the
    /// front, take <paramref name="incoming"/> onto the end.
    /// </summary>
    public void Roll(byte outgoing, byte incoming)
    {
        _a = _a - outgoing + incoming;
        // Each remaining byte's weight goes up by one, which adds the new a; the outgoing byte
        // loses its full weight, length × outgoing.
        _b = _b - _length * outgoing + _a;
    }

    /// <summary>Checksums a whole window without rolling.</summary>
    public static uint Compute(ReadOnlySpan<byte> window) => new RollingChecksum(window).Value;
}
