using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using QuameTra.Manifest;
using QuameTra.Patch;

namespace QuameTra.Core;

/// <summary>The result of an integrity check — split by cause, damaged versus missing.</summary>
public sealed record IntegrityReport(IReadOnlyList<string> Damaged, IReadOnlyList<string> Missing, bool Full)
{
    /// <summary>
    /// Full is not part of Clean: a clean fast report only means sizes and dates matched.
    /// </summary>
    public bool Clean => Damaged.Count == 0 && Missing.Count == 0;
}

public static class IntegrityChecker
{
    /// <summary>
    /// Compared with a wall-clock difference, so moving the clock back delays the next full check.
    /// </summary>
    public static readonly TimeSpan FullCheckEvery = TimeSpan.FromDays(7);

    /// <summary>Full verification runs at least every seven days; in between, the health check is a cheap fast check.</summary>
    public static bool FullCheckDue(InstalledGame g, DateTimeOffset now)
        => g.LastFullCheck is not { } last || now - last >= FullCheckEvery;

    /// <summary>Fast check: size+mtime match is presumed intact. Cheap, so it runs on the health-check timer.</summary>
    public static IntegrityReport Fast(InstalledGame g)
    {
        var damaged = new List<string>();
        var missing = new List<string>();
        foreach (var f in g.Files)
        {
            var p = new FileInfo(SafePath.ToOsPath(g.InstallDir, f.Path));
            if (!p.Exists) { missing.Add(f.Path); continue; }
            // A write time that differs by a single tick counts as damage, even when the bytes are
            // unchanged.
            if (p.Length != f.Size || p.LastWriteTimeUtc.Ticks != f.MtimeUtcTicks) damaged.Add(f.Path);
        }
        return new IntegrityReport(damaged, missing, Full: false);
    }

    /// <summary>Full hash-verification: every listed file is checked for existence, size and hash; a file that exists but does not match is reported damaged, an absent one missing.</summary>
    /// <param name="only">When given, only these (game-root-relative) paths are re-hashed. Null checks everything (the full integrity check).</param>
    public static IntegrityReport Full(InstalledGame g, CancellationToken ct, IReadOnlyCollection<string>? only = null)
    {
        var damaged = new List<string>();
        var missing = new List<string>();
        // Case-insensitive to match the duplicate rule in IsTrusted; paths in only that are not
        // listed in the record are ignored, not reported missing.
        var set = only is null ? null : new HashSet<string>(only, StringComparer.OrdinalIgnoreCase);
        foreach (var f in g.Files.Where(f => set is null || set.Contains(f.Path)))
        {
            // Checked per file, so cancelling leaves no partial report; the exception propagates
            // instead.
            ct.ThrowIfCancellationRequested();
            if (Matches(g.InstallDir, f.Path, f.Size, f.Sha256, out var exists)) continue;
            (exists ? damaged : missing).Add(f.Path);
        }
        return new IntegrityReport(damaged, missing, Full: true);
    }

    /// <summary>The single definition of "is this file the bytes the signed manifest says it is right now". <paramref name="exists"/> tells a missing file apart from one that is present but wrong in size or hash; an unreadable file counts as not matching.</summary>
    public static bool Matches(string root, string relative, long size, string sha256, out bool exists)
    {
        var info = new FileInfo(SafePath.ToOsPath(root, relative));
        exists = info.Exists;
        // A size mismatch returns before hashing, so a wrong-size file is never read.
        if (!exists || info.Length != size) return false;
        // Convert.FromHexString accepts either case, so the stored hash compares correctly
        // whichever case it uses.
        try { return PatchEngine.Sha256Of(info.FullName).AsSpan().SequenceEqual(Convert.FromHexString(sha256)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
