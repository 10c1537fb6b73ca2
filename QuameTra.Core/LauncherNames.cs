namespace QuameTra.Core;

/// <summary>
/// The fixed names of the launcher: its display name, install folder and executables.
/// </summary>
public static class LauncherNames {
    /// <summary>
    /// Used both as display text and in page titles. Changing it changes what users see.
    /// </summary>
    public const string DisplayName = "Seltavik Games Launcher";
    /// <summary>
    /// This is a folder name, so renaming it would point at a different location from existing
    /// installs.
    /// </summary>
    public const string Folder = "SeltavikGamesLauncher";
    public const string RootExe = "SeltavikGamesLauncher.exe";
    public const string AppExe = "SeltavikGamesLauncher.App.exe";
}
