namespace QuameTra.Patch;

/// <summary>Size and mode of a finished patch update.</summary>
/// <param name="BytesDownloaded">Bytes fetched over the network in this run.</param>
/// <param name="BytesReused">Bytes taken from the old file instead of downloaded.</param>
/// <param name="UsedWholeFile">True when the whole-file download was used.</param>
/// <param name="Resumed">True when an interrupted attempt was continued.</param>
public sealed record PatchResult(
    long BytesDownloaded,
    long BytesReused,
    bool UsedWholeFile,
    bool Resumed);

/// <summary>Periodic progress of the patcher.</summary>
public sealed record PatchProgress(long BytesDone, long BytesTotal, long BytesDownloaded);
