/*
 * Declares the interfaces through which core code reaches the outside world: starting and watching
 * an app process, moving folders aside and back, logging warnings, operating-system queries and
 * process launching, locating a release channel, and storing named secrets. No implementation is
 * given here, so callers supply one for each interface.
 */
using QuameTra.Manifest;

namespace QuameTra.Core;

public interface IAppProcess : IDisposable {
    bool HasExited { get; }
    int ExitCode { get; }
    void Kill();
}

public interface IAppStarter {
    /// <summary>
    /// Returns a handle the caller must dispose; HasExited, ExitCode and Kill all act on that one
    /// started process.
    /// </summary>
    IAppProcess Start(string appDir, IReadOnlyList<string> args, IReadOnlyDictionary<string, string> env);
    void Sleep(TimeSpan t);
}

public interface IFolderWindows {
    /// <summary>
    /// Return takes the same list type that Leave produces, so callers can pass Leave's result
    /// straight back.
    /// </summary>
    IReadOnlyList<string> Leave(string root);
    void Return(IReadOnlyList<string> folders);
}

public interface ILauncherLog {
    void Warn(string evt, Exception? error = null);
}

public interface IPlatform {
    string LocalAppData { get; }
    string RoamingAppData { get; }
    long FreeBytes(string path);
    bool IsProcessRunningFrom(string directory);
    int? StartProcess(string exe, IReadOnlyList<string> args, IReadOnlyDictionary<string, string>? env = null);
    /// <summary>
    /// Unlike StartProcess, this variant also takes a log path and a callback that receives an int
    /// when the process exits.
    /// </summary>
    int? StartHidden(string exe, IReadOnlyList<string> args, IReadOnlyDictionary<string, string>? env, string? logPath, Action<int>? exited);
    void OpenUri(string uri);
    bool IsOnLocalFixedDrive(string path);
    IReadOnlyList<string> ProtectedDirectories { get; }
    IReadOnlyList<string> ShellFolders { get; }
    string UserProfile { get; }
    string UiLanguage { get; }
    void CreatePrivateDirectory(string directory);
    bool OthersCanWrite(string directory);
    bool UserBusy();
}

public interface IReleaseSource {
    /// <summary>
    /// Resolves the root location for one game and channel asynchronously and honours cancellation
    /// through the token.
    /// </summary>
    Task<Uri> ChannelRootAsync(CatalogGame game, string channel, CancellationToken ct);
}

public interface ISecretStore {
    string? Read(string name);
    void Write(string name, string secret);
    void Delete(string name);
}
