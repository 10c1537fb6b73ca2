/*
 * Shared fixtures for the launcher tests: a recording IPlatform over a temporary directory, an
 * HTTP handler that lets tests interfere with requests, and a World that wires a launcher to a
 * StandIn site with one published game. World builds its parts in dependency order, platform, then
 * paths, then install store, then installer, all sharing the one HttpClient from the site. Tests
 * publish versions through World.Publish, plan against the real clock with PlanAsync, and install
 * through InstallAsync, which asserts the install completed before returning the stored record.
 */
using System.Diagnostics;
using System.Text;
using QuameTra.Core;
using QuameTra.Manifest;
using QuameTra.Stubs;

namespace QuameTra.Tests;

/// <summary>The IPlatform the launcher's app would hand in, on this machine, recording what it is asked.</summary>
public sealed class TestPlatform(string root) : IPlatform
{
    /// <summary>
    /// All platform folders live under the test root, so nothing touches the real user profile.
    /// </summary>
    public string LocalAppData => Path.Combine(root, "local");
    public string RoamingAppData => Path.Combine(root, "roaming");
    /// <summary>
    /// Reported free space defaults to 1 TiB; tests can lower it to hit low-space paths.
    /// </summary>
    public long Free { get; set; } = 1L << 40;
    public long FreeBytes(string path) => Free;
    public HashSet<string> Running { get; } = [];
    /// <summary>
    /// A directory counts as running only when a test has added it to Running.
    /// </summary>
    public bool IsProcessRunningFrom(string directory) => Running.Contains(directory);
    public List<(string Exe, IReadOnlyDictionary<string, string>? Env)> Started { get; } = [];

    /// <summary>
    /// Records the executable and environment without starting anything and always answers with the
    /// same process id.
    /// </summary>
    public int? StartProcess(string exe, IReadOnlyList<string> args, IReadOnlyDictionary<string, string>? env = null)
    {
        Started.Add((exe, env));
        return 4242;
    }

    /// <summary>Really starts the file with sh, calling <paramref name="exited"/> with its exit code.</summary>
    public int? StartHidden(string exe, IReadOnlyList<string> args, IReadOnlyDictionary<string, string>? env,
        string? logPath, Action<int>? exited)
    {
        // The file is run as a shell script through sh, so this path needs a Unix-like machine.
        var start = new ProcessStartInfo("sh") { ArgumentList = { exe } };
        foreach (var a in args) start.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) start.Environment[k] = v;
        // EnableRaisingEvents must be set before Start, or Exited never fires and the callback
        // never gets the exit code.
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.Exited += (_, _) => exited?.Invoke(process.ExitCode);
        // Null when Start reports no process was started.
        return process.Start() ? process.Id : null;
    }

    public List<string> Opened { get; } = [];
    /// <summary>Plays the browser for an opened URI, when set.</summary>
    public Action<string>? Browser { get; set; }

    public void OpenUri(string uri)
    {
        // Every opened URI is recorded even when no Browser delegate is set.
        Opened.Add(uri);
        Browser?.Invoke(uri);
    }

    /// <summary>
    /// Every path is treated as a local fixed drive.
    /// </summary>
    public bool IsOnLocalFixedDrive(string path) => true;
    public List<string> Protected { get; } = [];
    public IReadOnlyList<string> ProtectedDirectories => Protected;
    /// <summary>
    /// The home folder under the test root is the only shell folder.
    /// </summary>
    public IReadOnlyList<string> ShellFolders => [UserProfile];
    public string UserProfile => Path.Combine(root, "home");
    public string UiLanguage { get; set; } = "en";

    /// <summary>
    /// Creates the directory readable, writable and searchable by the owner only, using Unix file
    /// modes.
    /// </summary>
    public void CreatePrivateDirectory(string directory) =>
        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

    /// <summary>
    /// True when the group or others have write permission on the directory.
    /// </summary>
    public bool OthersCanWrite(string directory) =>
        (File.GetUnixFileMode(directory) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) != 0;

    public bool UserBusy() => false;
}

/// <summary>A handler between the client and the stand-in, for hosts that misbehave.</summary>
public sealed class Tap(Func<HttpRequestMessage, Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>> through)
    : DelegatingHandler
{
    /// <summary>
    /// A public field so Interlocked can increment it while tests read the count afterwards.
    /// </summary>
    public int Requests;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Counted before the delegate runs, so a delegate can decide from the count which request
        // it is handling.
        Interlocked.Increment(ref Requests);
        // The delegate receives the request and a function that sends it on; it may alter the
        // request, throw, or replace the response.
        return through(request, () => base.SendAsync(request, ct));
    }

    public HttpClient Over(StandIn site)
    {
        // A DelegatingHandler's inner handler cannot be changed once it has sent a request, so
        // Over is meant to be called once per Tap.
        InnerHandler = site.Handler();
        return new HttpClient(this);
    }
}

/// <summary>One launcher on this machine beside the stand-in hosts, with one published game.</summary>
public sealed class World : IAsyncDisposable
{
    public StandIn Site { get; }
    /// <summary>
    /// A new temporary directory per World, so parallel tests do not share installs or records.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("quametra-test-").FullName;
    public TestPlatform Platform { get; }
    public LauncherPaths Paths { get; }
    public InstallStore Store { get; }
    public HttpClient Http { get; }
    public Installer Installer { get; }
    public string Library => Path.Combine(Root, "library");

    /// <summary>
    /// The published game, with a site channel under the download host and a player data directory
    /// that matches the vendor-then-game-id rule.
    /// </summary>
    public static readonly CatalogGame Game = new("festa-arranjo", new LocalizedText("Festa", "Festa"),
        new SiteChannel("https://dl.welrenix.dev/festa-arranjo/"), new SteamChannel(480), "open",
        new StoreLinks("https://welrenix.dev/festa-arranjo", "https://welrenix.dev/shop", "steam://store/480"),
        "https://welrenix.dev/festa-arranjo/news.json", "https://welrenix.dev/festa-arranjo/notes.json",
        PlayerDataDir: "%APPDATA%\\Studio\\festa-arranjo", Icon: "https://welrenix.dev/icons/festa.png");

    /// <summary>
    /// Root is set by its initializer before this body runs, so the platform and everything built
    /// on it sit inside it.
    /// </summary>
    private World(StandIn site)
    {
        Site = site;
        Http = site.Client();
        Platform = new TestPlatform(Root);
        Paths = LauncherPaths.Default(Platform);
        Store = new InstallStore(Paths, Platform);
        Installer = new Installer(Http, Paths, Store, Platform);
    }

    public static async Task<World> StartAsync() => new(await StandIn.StartAsync());

    /// <summary>
    /// Trusts the site publisher's roots and its release key at sequence 1, built anew on each
    /// access.
    /// </summary>
    public TrustStore Trust => new(Site.Publisher.Roots,
        new TrustState(1, [new TrustedKey(Site.Publisher.Release.Kid, Site.Publisher.Release.PublicKey)], []));

    public static Dictionary<string, byte[]> Files(params (string Path, string Text)[] files) =>
        files.ToDictionary(f => f.Path, f => Encoding.UTF8.GetBytes(f.Text));

    /// <summary>
    /// Publishes under the folder named in the game's site channel URL, so the planner finds it.
    /// </summary>
    public GameManifest Publish(string version, long build, params (string Path, string Text)[] files) =>
        Site.Publisher.Version("festa-arranjo/", Game.Id, "stable", version, build, Files(files));

    /// <summary>
    /// Plans with the real clock, since the site publishes with its own timestamps rather than a
    /// fixed test time.
    /// </summary>
    public Task<UpdatePlan> PlanAsync(InstalledGame? installed = null, HttpClient? http = null, string channel = "stable") =>
        new UpdatePlanner(http ?? Http, Trust, () => DateTimeOffset.UtcNow)
            .PlanAsync(Game, channel, installed, new PublicReleaseSource(), CancellationToken.None);

    /// <summary>Publishes a version and applies it; the record that results.</summary>
    public async Task<InstalledGame> InstallAsync(string version, long build, params (string Path, string Text)[] files)
    {
        Publish(version, build, files);
        // Plans against the current install record, so a second call plans an update from the
        // first.
        var plan = await PlanAsync(Store.Get(Game.Id));
        Assert.Equal(InstallOutcome.Done, await Installer.ApplyAsync(Game, plan.Release!, Library, null, CancellationToken.None));
        return Store.Get(Game.Id)!;
    }

    /// <summary>
    /// Maps a forward-slash relative path into the game's folder in the library, refusing paths
    /// that leave it.
    /// </summary>
    public string InstalledPath(string relative) => SafePath.ToOsPath(Path.Combine(Library, Game.Id), relative);

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the site it talks to.
        Http.Dispose();
        await Site.DisposeAsync();
    }
}
