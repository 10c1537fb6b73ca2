namespace QuameTra.Patch;

/// <summary>Tunables for downloading a patch.</summary>
/// <param name="MaxParallel">Concurrent ranges in flight.</param>
/// <param name="MaxRangeBytes">Largest range one request may cover.</param>
/// <param name="BytesPerSecond">Total download cap in bytes/second; null disables throttling.</param>
/// <param name="RangeRetries">Retries per range.</param>
public sealed record PatchOptions(
    int MaxParallel = 4,
    long MaxRangeBytes = 8L * 1024 * 1024,
    long? BytesPerSecond = null,
    int RangeRetries = 2
);
