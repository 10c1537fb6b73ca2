using System.IO;

namespace QuameTra.Core;

/// <summary>
/// Names which catalog game a folder belongs to: a small file in the install
/// folder holding the game's id. The library root is shared between several
/// titles, so a folder name alone is not enough to say which one.
/// </summary>
public static class InstallMarker
{
    public const string FileName = ".quametra-game";

    public static void Write(string installDir, string game)
        => AtomicFile.WriteAllText(Path.Combine(installDir, FileName), game);

    public static bool Matches(string installDir, string game)
    {
        try
        {
            var marker = Path.Combine(installDir, FileName);
            // The id is a catalog id, which is short; the cap stops a damaged or
            // hostile folder costing more than that.
            return File.Exists(marker) && new FileInfo(marker).Length <= 64
                && File.ReadAllText(marker).Trim() == game;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
