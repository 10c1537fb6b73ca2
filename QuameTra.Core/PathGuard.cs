using System.IO;
using QuameTra.Manifest;

namespace QuameTra.Core;

public static class PathGuard
{
    public static bool IsReparsePoint(string path)
    {
        try
        {
            // A path that cannot be read is reported as a reparse point, so callers refuse it
            // rather than follow it.
            return (File.Exists(path) || Directory.Exists(path))
                && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    public static bool HasReparseBelow(string root, string full)
    {
        // Walk the components from the top so a reparse point anywhere on the way is caught.
        var dir = Path.GetFullPath(root);
        var relative = Path.GetRelativePath(dir, Path.GetFullPath(full));
        if (relative == ".") return false;
        // A target outside the root, or on another drive where the relative path stays rooted, is
        // refused as if it crossed a link.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) return true;
        foreach (var part in relative.Split(Path.DirectorySeparatorChar))
        {
            dir = Path.Combine(dir, part);
            if (IsReparsePoint(dir)) return true;
        }
        return false;
    }

    /// <summary>A path from the catalog, under <paramref name="root"/>, refusing reparse points on the way.</summary>
    public static string Guarded(string root, string relative)
    {
        var full = SafePath.ToOsPath(root, relative);
        if (HasReparseBelow(root, full)) throw new SwapConflictException(relative + " under " + root + " passes a reparse point");
        return full;
    }

    public static void DeleteTree(string root, ILauncherLog log)
    {
        // A reparse point under the root is removed, never followed: recursing into one
        // would delete whatever it points at.
        try
        {
            if (!Directory.Exists(root) && !File.Exists(root)) return;
            // A root that is itself a link is removed as a link, leaving its target alone.
            if (IsReparsePoint(root)) { RemoveLink(root); return; }
            foreach (var entry in Directory.EnumerateFileSystemEntries(root))
            {
                if (IsReparsePoint(entry)) RemoveLink(entry);
                else if (Directory.Exists(entry)) DeleteTree(entry, log);
                else File.Delete(entry);
            }
            Directory.Delete(root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure anywhere stops this level and is only logged, so parts of the tree can
            // remain.
            log.Warn("tree.delete.failed " + root, ex);
        }
    }

    /// <summary>Removes the link at <paramref name="path"/> without following it.</summary>
    private static void RemoveLink(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, false);
        else File.Delete(path);
    }

    /// <summary>
    /// Recursive enumeration that skips reparse points, so a junction under the root
    /// is never traversed.
    /// </summary>
    public static readonly EnumerationOptions NoReparse = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true,
        ReturnSpecialDirectories = false,
    };
}
