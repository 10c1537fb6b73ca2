using System.Globalization;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>A launcher build that failed its health check and is not to be offered again.</summary>
public sealed record RejectedBuild(string Version, long Build);

/// <summary>The launcher's own build records beside its app folders.</summary>
public static class SelfUpdater
{
    /// <summary>The build a finished app folder was stamped with, null when absent or unreadable.</summary>
    public static long? ReadBuild(string appDir)
    {
        try
        {
            var file = Path.Combine(appDir, "build.txt");
            return File.Exists(file) && long.TryParse(File.ReadAllText(file).Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var build) ? build : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static string RejectedPath(string root) => Path.Combine(root, "state", "rejected-build.json");

    public static void WriteRejected(string root, RejectedBuild rejected) =>
        AtomicFile.WriteAllBytes(RejectedPath(root), HJson.Serialize(rejected));
}
