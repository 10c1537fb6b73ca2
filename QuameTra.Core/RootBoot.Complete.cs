namespace QuameTra.Core;

public sealed partial class RootBoot
{
    /// <summary>An app folder that setup finished (its build.txt) and that holds the app exe.</summary>
    private bool IsComplete(string version) =>
        SelfUpdater.ReadBuild(AppDir(version)) is not null && File.Exists(Path.Combine(AppDir(version), appExe));
}
