using System.Collections.Concurrent;

namespace QuameTra.Core;

/// <summary>
/// Per-game exclusion lock — only one managed install *and* one launch at a time per build.
///
/// Two layers: the <see cref="SemaphoreSlim"/> per lock path makes exclusion hold within
/// this process, and the lock file opened with <see cref="FileShare.None"/> extends it to
/// other processes.
/// </summary>
public sealed class GameLock : IDisposable
{
    /// <summary>
    /// Gates are never removed, so the dictionary holds one semaphore per lock path ever requested
    /// during the process's lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);

    private readonly SemaphoreSlim _gate;
    private readonly FileStream _file;
    private bool _released;

    private GameLock(SemaphoreSlim gate, FileStream file) { _gate = gate; _file = file; }

    /// <summary>
    /// The gate is taken first, so a refused gate never opens the file; a refused file
    /// releases the gate again.
    /// </summary>
    public static GameLock? TryAcquire(LauncherPaths p, string game)
    {
        // Only the file name of the game state path is used, so the lock file always lands
        // directly in the locks folder.
        var path = Path.Combine(p.State, "locks", Path.GetFileName(p.GameState(game)) + ".lock");
        // Case-sensitive key: lock paths that differ only in case get separate gates.
        var gate = Gates.GetOrAdd(path, static _ => new(1, 1));
        // Wait(0) never blocks, so a busy game returns null at once instead of queueing.
        if (!gate.Wait(0)) return null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The OS lock lives exactly as long as the stream; disposing it releases the lock.
            var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return new GameLock(gate, file);
        }
        // An I/O refusal means another holder has the lock.
        catch (IOException)
        {
            gate.Release();
            return null;
        }
    }

    public void Dispose()
    {
        // Dispose can be called more than once; the flag stops a second Release from exceeding the
        // semaphore's count of 1.
        if (_released) return;
        _released = true;
        _file.Dispose();   // releases the file lock
        _gate.Release();
    }
}
