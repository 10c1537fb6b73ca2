using System.IO;
using QuameTra.Manifest;

namespace QuameTra.Core;

public static class PrivateFolders
{
    /// <summary>
    /// Inside the signed-in user's own profile, under <paramref name="p"/>.UserProfile.
    /// The profile is private to its owner, so it needs no explicit protection and the
    /// normal inherited ACLs are the right thing.
    /// </summary>
    public static bool IsInProfile(IPlatform p, string path)
        => !string.IsNullOrEmpty(p.UserProfile) && LibraryRoots.IsSameOrUnder(path, p.UserProfile);

    /// <summary>
    /// The policy every library writer checks before it writes: a folder under the
    /// user's profile is created normally; an existing folder elsewhere is refused when
    /// other accounts can write to it; a missing one is created private, one folder at a time.
    /// </summary>
    public static void Ensure(IPlatform p, string dir)
    {
        // Resolved once so every check and creation below works on the same string.
        var full = Path.GetFullPath(dir); // one — every check, creation and writer gets the same string
        if (IsInProfile(p, full))
        {
            Directory.CreateDirectory(full);
            return;
        }
        if (Directory.Exists(full))
        {
            // An existing folder outside the profile is kept only when no other account can write
            // to it; nothing is created or changed.
            if (p.OthersCanWrite(full)) throw new UnauthorizedAccessException(full + " is not private to this user");
            return;
        }

        // CreateDirectory would seed each missing ancestor with its parent's ACL, so the
        // chain is made one private folder at a time.
        var missing = new Stack<string>();
        // Ancestors are collected up to the first existing one and created top-down, each with
        // private access.
        for (var d = full; d is not null && !Directory.Exists(d); d = Path.GetDirectoryName(d)) missing.Push(d);
        while (missing.TryPop(out var next))
        {
            p.CreatePrivateDirectory(next);
        }
    }

    /// <summary>
    /// The distinct folders an installation wrote into: the folder of every recorded file,
    /// and the install folder itself.
    /// </summary>
    public static IEnumerable<string> FoldersOf(InstalledGame g) =>
        g.Files.Select(f => Path.GetDirectoryName(SafePath.ToOsPath(g.InstallDir, f.Path)))
            .Append(Path.GetFullPath(g.InstallDir)).Distinct(StringComparer.OrdinalIgnoreCase)!;
}
