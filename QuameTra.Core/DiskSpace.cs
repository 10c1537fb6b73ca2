namespace QuameTra.Core;

/// <summary>Free space, checked before an install needs it.
/// A margin on top of the staged bytes: the commit does not need another full copy of
/// the game (same-volume moves), but everything around it writes too.</summary>
public static class DiskSpace
{
    /// <summary>
    /// 512 MiB, added to the requested bytes: 2 GiB needed means 2.5 GiB free required.
    /// </summary>
    public const long MarginBytes = 512L * 1024 * 1024;

    /// <summary>The nearest existing ancestor, because the library folder usually does
    /// not exist yet when the first install is about to create it.</summary>
    public static bool Enough(IPlatform p, string dir, long neededBytes, out long free)
    {
        var probe = dir;
        // Walks up until a directory exists; if even the root is missing, the loop stops and the
        // last path is probed as is.
        while (!Directory.Exists(probe))
        {
            var up = Path.GetDirectoryName(probe);
            if (string.IsNullOrEmpty(up)) break;
            probe = up;
        }
        free = p.FreeBytes(probe);
        return free >= neededBytes + MarginBytes;
    }
}
