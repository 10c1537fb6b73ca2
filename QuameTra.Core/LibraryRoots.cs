using System.IO;

namespace QuameTra.Core;

public static class LibraryRoots
{
    /// <summary>
    /// Why a candidate is not somewhere the library may live, or <c>null</c> if it is.
    ///
    /// Decided before anything big is written, so a wrong pick is refused up front
    /// instead of being found after a download.
    /// </summary>
    public static string? Problem(string path, IPlatform platform, LauncherPaths? launcher = null)
    {
        // Checked in order from cheapest to costliest; the first failure is the reason returned.
        if (string.IsNullOrWhiteSpace(path)) return "empty";
        // UNC and relative paths fail outright; the platform decides what is a local fixed drive.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal)) return "not an absolute local path";
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "invalid path";
        }
        if (!platform.IsOnLocalFixedDrive(full)) return "not on a local fixed drive";
        foreach (var dir in platform.ProtectedDirectories.Where(d => !string.IsNullOrEmpty(d)))
        {
            // Checked both ways: a library inside a protected folder, or one that contains it, are
            // both refused.
            if (IsSameOrUnder(full, dir) || IsSameOrUnder(dir, full)) return "inside or above " + dir;
        }
        // Inside the launcher's own tree only its games folder may hold a library.
        if (launcher is not null &&
            IsSameOrUnder(full, launcher.Root) && !IsSameOrUnder(full, launcher.Games))
            return "inside the launcher's own folder";
        return null;
    }

    public static bool IsAcceptable(string path, IPlatform platform, LauncherPaths? launcher = null)
        => Problem(path, platform, launcher) is null;

    /// <summary>
    /// True when <paramref name="path"/> is <paramref name="root"/> or below it. Both sides
    /// are resolved before they are compared, so a relative path cannot walk out of a
    /// containment check with <c>..</c>.
    /// </summary>
    public static bool IsSameOrUnder(string path, string root)
    {
        var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A separator is added to both sides so "C:\Games2" is not counted as under "C:\Games".
        return p.Equals(r, StringComparison.OrdinalIgnoreCase)
            || (p + Path.DirectorySeparatorChar).StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
