namespace QuameTra.Core;

public static partial class LegacyInstall
{
    /// <summary>
    /// Moves the old root to the new one. Explorer lets go of a folder late, so right after its
    /// windows were released the move is retried within <see cref="ReleaseWait"/>.
    /// </summary>
    static void Rename(string from, string to, bool windowsReleased)
    {
        var until = DateTime.UtcNow + ReleaseWait;
        while (true)
        {
            try { Directory.Move(from, to); return; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException)
                                       && windowsReleased && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
            }
        }
    }
}
