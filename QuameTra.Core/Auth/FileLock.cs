/*
 * Holds the lock only while the FileStream stays open with FileShare.None. Disposing the lock
 * closes that stream and releases it for the next acquirer.
 */
namespace QuameTra.Core.Auth;

/// <summary>A cross-process lock: an exclusively-opened file, retried briefly.</summary>
public sealed class FileLock : IDisposable {
    readonly FileStream _file;
    FileLock(FileStream file) => _file = file;

    /// <summary>
    /// Retries every 50 ms until the deadline and then returns null instead of throwing. With a
    /// zero timeout there is a single attempt. Cancelling the token makes Task.Delay throw.
    /// </summary>
    public static async Task<FileLock?> AcquireAsync(string path, TimeSpan timeout, CancellationToken ct) {
        // Creates the parent folder first so that a missing directory cannot make every open
        // attempt fail.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var until = DateTime.UtcNow + timeout;
        while (true) {
            try {
                var s = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return new FileLock(s);
            }
            catch (IOException) when (DateTime.UtcNow < until) { await Task.Delay(50, ct); }
            catch (IOException) { return null; }
        }
    }

    public void Dispose() => _file.Dispose();
}
