using System.Text;

namespace QuameTra.Core;

public static class AtomicFile
{
    static readonly TimeSpan MoveBackoff = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Five tries with waits of 100, 200, 300 and 400 ms between them; the fifth failure is
    /// rethrown.
    /// </summary>
    const int MoveAttempts = 5;       // 0.1s + 0.2s + 0.3s + 0.4s, then give up and rethrow

    /// <summary>
    /// Writes via a temp file beside <paramref name="path"/> + replace, so a crash mid-write
    /// never leaves a truncated record, which would otherwise look like "nothing installed"
    /// or a corrupted pinned key.
    ///
    /// The replace is retried briefly when the target is held open by another process,
    /// rather than failed on the first <see cref="IOException"/>. The temp file is cleaned
    /// up on every path.
    /// </summary>
    public static void WriteAllText(string path, string text) =>
        WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));

    public static void WriteAllBytes(string path, ReadOnlySpan<byte> bytes)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // A fresh GUID per write, so two writers of the same record never share a temp file.
        var tmp = $"{full}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew fails instead of reusing an existing temp file; flushing to disk before
            // the replace keeps the record from being swapped in before its bytes are stored.
            using (var io = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                io.Write(bytes);
                io.Flush(true);
            }
            for (int attempt = 1; ; attempt++)
            {
                try { File.Move(tmp, full, overwrite: true); return; }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < MoveAttempts)
                {
                    Thread.Sleep(MoveBackoff * attempt);
                }
            }
        }
        finally
        {
            // Reached after a successful move too, when the temp file is already gone; a failed
            // attempt leaves it to be removed here.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }
}
