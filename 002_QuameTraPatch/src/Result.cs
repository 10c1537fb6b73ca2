namespace QuameTra.Patch;

/// <summary>Размер и режим завершившегося патч-обновления.</summary>
/// <param name="BytesDownloaded">Сетевые байты за этот прогон.</param>
/// <param name="BytesReused">Байты, переиспользованные через Range.</param>
/// <param name="UsedWholeFile">True — был триггер whole-download.</param>
/// <param name="Resumed">True — продолжили `.partial` или `staging/`.</param>
public sealed record PatchResult(
    long BytesDownloaded,
    long BytesReused,
    bool UsedWholeFile,
    bool Resumed);

/// <summary>Периодический прогресс патчера.</summary>
public sealed record PatchProgress(long BytesDone, long BytesTotal, long BytesDownloaded);
