/*
 * Implements IPlatform for the example: both app-data folders point at the one given directory,
 * and every game start runs the executable as a script through sh. The game's standard output is
 * redirected, and the Process is kept in Started so the caller can read the output and wait for
 * the game. Most other checks return fixed answers.
 */
using System.Diagnostics;
using QuameTra.Core;

namespace QuameTra.Example;

/// <summary>
/// The example's IPlatform for this machine, which the launcher's app hands in. Games are
/// started with sh.
/// </summary>
public sealed class ExamplePlatform(string appData) : IPlatform
{
    /// <summary>The game the last StartProcess started.</summary>
    public Process? Started { get; private set; }

    public string LocalAppData => appData;
    public string RoamingAppData => appData;
    public long FreeBytes(string path) => new DriveInfo(path).AvailableFreeSpace;
    public bool IsProcessRunningFrom(string directory) => false;

    public int? StartProcess(string exe, IReadOnlyList<string> args, IReadOnlyDictionary<string, string>? env = null)
    {
        // The exe path is handed to sh as a script to run. Standard output is redirected, so the
        // caller must drain it or a game that prints a lot can block.
        var start = new ProcessStartInfo("sh") { RedirectStandardOutput = true };
        start.ArgumentList.Add(exe);
        foreach (var a in args) start.ArgumentList.Add(a);
        // With a null env nothing is added, and the child inherits this process's environment
        // unchanged.
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) start.Environment[k] = v;
        Started = Process.Start(start);
        return Started?.Id;
    }

    /// <summary>
    /// The log path and the exit callback are ignored, so a hidden start behaves exactly like
    /// StartProcess and also sets Started.
    /// </summary>
    public int? StartHidden(string exe, IReadOnlyList<string> args, IReadOnlyDictionary<string, string>? env,
        string? logPath, Action<int>? exited) => StartProcess(exe, args, env);

    public void OpenUri(string uri) => Console.WriteLine("open " + uri);
    public bool IsOnLocalFixedDrive(string path) => true;
    public IReadOnlyList<string> ProtectedDirectories => [];
    public IReadOnlyList<string> ShellFolders => [];
    public string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string UiLanguage => "en";

    /// <summary>
    /// Grants owner-only read, write and execute, so OthersCanWrite's group-or-other write test is
    /// false for a directory made here.
    /// </summary>
    public void CreatePrivateDirectory(string directory) =>
        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

    public bool OthersCanWrite(string directory) =>
        (File.GetUnixFileMode(directory) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) != 0;

    public bool UserBusy() => false;
}
