namespace QuameTra.Patch;

/// <summary>Where every block of the target can be found in the old file.</summary>
/// <param name="OldOffsets">Byte offset into the old file per target block index, or &lt; 0 if not found.</param>
public sealed record MatchResult(long[] OldOffsets)
{
    /// <summary>Gets target indices whose bytes must come from the server.</summary>
    public IEnumerable<int> Missing => Enumerable.Range(0, OldOffsets.Length).Where(i => OldOffsets[i] < 0);

    /// <summary>Bytes of <paramref name="target"/> covered by matched blocks.</summary>
    public long ReusedBytes(FileSignature target) =>
        Enumerable.Range(0, OldOffsets.Length).Where(i => OldOffsets[i] >= 0).Sum(i => (long)target.LengthOf(i));

    /// <summary>Bytes of <paramref name="target"/> that must be downloaded.</summary>
    public long MissingBytes(FileSignature target) => target.Length - ReusedBytes(target);
}
