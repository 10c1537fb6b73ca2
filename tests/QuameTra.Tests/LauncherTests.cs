/*
 * Tests the launcher's logic against temporary folders, the World fixture and a TestPlatform:
 * store cards, links and arguments, setup and boot of pending builds, legacy-folder moves,
 * background runs, Steam libraries, VDF parsing, setup texts, catalog links and library roots. The
 * nested Starter replaces process launch for the boot test. It records each app folder it is asked
 * to start and reports health with the nonce from the environment whenever its predicate accepts
 * the folder. The Zip helpers build in-memory archives for SetupRunner.Install. Each test builds
 * its own fixture or temp directory.
 */
using System.IO.Compression;
using System.Text;
using QuameTra.Core;
using QuameTra.Core.Steam;
using QuameTra.Core.Windows;
using QuameTra.Manifest;

namespace QuameTra.Tests;

public class LauncherTests
{
    /// <summary>
    /// Catalog ids that LauncherUri checks against. HashSet's default comparer is ordinal and
    /// case-sensitive, so "--game Festa" is expected to fail below even though the scheme and verb
    /// match in any case.
    /// </summary>
    static readonly IReadOnlySet<string> Ids = new HashSet<string> { "festa-arranjo" };

    [Fact]
    public void CardsFollowTheCopiesThePlayerHas()
    {
        var game = World.Game;
        // The copy is installed from the "stable" release channel, yet the card is expected to
        // label it "site", so the card reports where the copy came from rather than its release
        // channel.
        var site = new InstalledGame(game.Id, "stable", "1.0.0", 1, "/g", "", [], null, null);
        var card = CardBuilder.Build(game, site, null, updateAvailable: true, hasEntitlement: false);
        Assert.Equal([CardButton.Update, CardButton.Repair], card.Buttons);
        Assert.Equal(("site", "1.0.0", true), (card.Copies[0].Channel, card.Copies[0].Version, card.Copies[0].UpdateAvailable));
        Assert.Equal(("steam://store/480", "https://welrenix.dev/shop"), (card.SteamStoreUri, card.ShopUrl));

        // The last SteamInstall value is Steam's StateFlags. 6 is 4|2, fully installed plus update
        // required, so the card shows SteamUpdating. With 4 alone it shows SteamOpen, and the
        // copy's version is the build id 77.
        var steam = CardBuilder.Build(game, null, new SteamInstall(480, "/l", "/l/x", 77, 6), false, false);
        Assert.Equal([CardButton.SteamUpdating], steam.Buttons);
        Assert.Equal("77", steam.Copies.Single().Version);
        Assert.Equal([CardButton.SteamOpen], CardBuilder.Build(game, null, new SteamInstall(480, "/l", "/l/x", 77, 4), false, false).Buttons);

        // An "entitlement" install turns the card into Buy until hasEntitlement is true. A Steam
        // copy with flags 1, which lacks the fully-installed bit, still offers SteamBuy, and a
        // game without Steam data gets SteamSoon.
        var paid = game with { Install = "entitlement" };
        Assert.Equal([CardButton.Buy, CardButton.SteamBuy], CardBuilder.Build(paid, null, new SteamInstall(480, "/l", "/l/x", 1, 1), false, false).Buttons);
        Assert.Equal([CardButton.Install, CardButton.SteamBuy], CardBuilder.Build(paid, null, null, false, true).Buttons);
        Assert.Equal([CardButton.Install, CardButton.SteamSoon], CardBuilder.Build(game with { Steam = null! }, null, null, false, false).Buttons);
    }

    [Fact]
    public void LinksAndArgumentsBecomeCommandsOnlyForCatalogGames()
    {
        // One trailing slash is accepted, and the third argument marks the command as coming from
        // the protocol.
        Assert.Equal(new LauncherCommand(LauncherVerb.Play, "festa-arranjo", true), LauncherUri.Parse("quametra://play/festa-arranjo/", Ids));
        Assert.Equal(LauncherVerb.Install, LauncherUri.Parse("QUAMETRA://Install/festa-arranjo", Ids)!.Verb);
        // Each case must parse to null: no input, an id outside Ids, an extra path segment, an
        // unknown verb, another scheme, a double trailing slash and an overlong id.
        foreach (var bad in new[] { null, "quametra://play/other-game", "quametra://play/festa-arranjo/x", "quametra://delete/festa-arranjo",
                     "steam://play/festa-arranjo", "quametra://play/festa-arranjo//", "quametra://play/" + new string('a', 60) })
            Assert.Null(LauncherUri.Parse(bad, Ids));
        // Commands built from arguments keep FromProtocol false, unless the argument is an
        // explicit --uri. Any extra argument voids the whole command.
        Assert.Equal(new LauncherCommand(LauncherVerb.Play, "festa-arranjo"), LauncherUri.FromArgs(["--game", "festa-arranjo"], Ids));
        Assert.True(LauncherUri.FromArgs(["--uri", "quametra://update/festa-arranjo"], Ids)!.FromProtocol);
        Assert.Null(LauncherUri.FromArgs(["--game", "festa-arranjo", "x"], Ids));
        Assert.Null(LauncherUri.FromArgs(["--game", "Festa"], Ids));
        Assert.True(new LauncherCommand(LauncherVerb.Play, "x").MayStartWithoutAClick);
        // Only bare links are forwarded; a query string makes the link unforwardable.
        Assert.True(SetupRunner.IsForwardableUri("quametra://play/festa-arranjo"));
        Assert.False(SetupRunner.IsForwardableUri("quametra://play/festa-arranjo?x=1"));
    }

    /// <summary>
    /// Only folders accepted by the healthy predicate ever report healthy, which lets one test make
    /// some builds succeed and others never do.
    /// </summary>
    sealed class Starter(Func<string, bool> healthy) : IAppStarter
    {
        public List<string> Started { get; } = [];

        /// <summary>
        /// Only the folder name is recorded, such as "app-2.0.0", so assertions do not depend on
        /// the temp root.
        /// </summary>
        public IAppProcess Start(string appDir, IReadOnlyList<string> args, IReadOnlyDictionary<string, string> env)
        {
            Started.Add(Path.GetFileName(appDir));
            // Health is reported only when boot passed a nonce in the environment and the
            // predicate accepts the folder.
            if (env.TryGetValue(Health.NonceVariable, out var nonce) && healthy(appDir)) Health.ReportHealthy(appDir, nonce);
            // The process never exits by itself; only Kill sets HasExited.
            return new Running();
        }

        /// <summary>
        /// A no-op, so any waiting done through the starter costs the test no time.
        /// </summary>
        public void Sleep(TimeSpan t) { }

        sealed class Running : IAppProcess
        {
            public bool HasExited { get; private set; }
            public int ExitCode => 0;
            public void Kill() => HasExited = true;
            public void Dispose() { }
        }
    }

    /// <summary>
    /// The entry texts embed the version, so reading the root exe afterwards shows which build put
    /// it there.
    /// </summary>
    static Stream Zip(string version) => Zip(("SeltavikGamesLauncher.exe", "root " + version), ("SeltavikGamesLauncher.App.exe", "app " + version));

    static Stream Zip(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        // Disposing the archive writes its central directory. leaveOpen keeps the MemoryStream
        // usable after that.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        // Rewinds so the reader starts at the archive's beginning rather than its end.
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task SetupInstallsTheLauncherAndBootPromotesOrRejectsPendingBuilds()
    {
        await using var w = await World.StartAsync();
        var root = Path.Combine(w.Root, "portable");
        var exe = SetupRunner.Install(Zip("1.0.0"), root, "1.0.0", 1);
        Assert.Equal("root 1.0.0", File.ReadAllText(exe));
        Assert.Throws<ArgumentException>(() => SetupRunner.Install(Zip(("../evil.exe", "x")), root, "9.0.0", 9));
        Assert.False(Directory.Exists(Path.Combine(root, "app-9.0.0")));

        // The launcher is published through the same planner as a game, with its own id and site
        // channel.
        var launcher = World.Game with { Id = "seltavik-launcher", Site = new SiteChannel("https://dl.welrenix.dev/launcher/") };
        w.Site.Publisher.Version("launcher/", launcher.Id, "stable", "2.0.0", 2, World.Files(
            ("SeltavikGamesLauncher.exe", "root 2.0.0"), ("SeltavikGamesLauncher.App.exe", "app 2.0.0")));
        var plan = await new UpdatePlanner(w.Http, w.Trust, () => DateTimeOffset.UtcNow)
            .PlanAsync(launcher, "stable", null, new PublicReleaseSource(), CancellationToken.None);
        await SetupRunner.InstallReleaseAsync(w.Http, plan.Release!, root, null, null, CancellationToken.None);
        // Positions are current, previous, pending and pending attempts. Installing 2.0.0 over
        // 1.0.0 makes 2.0.0 current and keeps 1.0.0 as the fallback.
        Assert.Equal(new CurrentPointer("2.0.0", "1.0.0", null, 0), Pointer.Read(root));
        // From an app-x.y.z folder, even one with a trailing separator, the root is that folder's
        // parent. Any other folder resolves to the default paths root.
        Assert.Equal(root, LauncherPaths.ForApp(Path.Combine(root, "app-2.0.0") + "/", w.Platform).Root);
        Assert.Equal(w.Paths.Root, LauncherPaths.ForApp(Path.Combine(w.Root, "bin"), w.Platform).Root);

        // A staged root exe of the current build is swapped in at boot.
        File.WriteAllText(exe, "stale");
        File.WriteAllText(exe + ".new", "root 2.0.0");
        // Only builds ending in 3.0.0 report healthy, so 4.0.0 never does.
        var starter = new Starter(dir => dir.EndsWith("3.0.0"));
        // elapsed returns the deadline at once, so a build that has not reported healthy counts as
        // failed without waiting.
        var boot = new RootBoot(root, starter, DebugLog.Instance, elapsed: () => Health.Deadline);
        Assert.Equal(0, boot.Run([]));
        Assert.Equal(["app-2.0.0"], starter.Started);
        Assert.Equal("root 2.0.0", File.ReadAllText(exe));
        Assert.False(File.Exists(exe + ".new"));

        // A pending build that reports healthy becomes current; builds nobody needs go.
        SetupRunner.Install(Zip("3.0.0"), root, "3.0.0", 3);
        // Pending 3.0.0 with zero attempts, so boot tries 3.0.0 first.
        Pointer.Write(root, new CurrentPointer("2.0.0", "1.0.0", "3.0.0", 0));
        Assert.Equal(0, boot.Run([]));
        // Promotion moves 3.0.0 to current and 2.0.0 to previous. This leaves 1.0.0 referenced by
        // nothing, so its folder is deleted.
        Assert.Equal(new CurrentPointer("3.0.0", "2.0.0", null, 0), Pointer.Read(root));
        Assert.False(Directory.Exists(Path.Combine(root, "app-1.0.0")));

        // One that never does is tried twice, then rejected and removed.
        SetupRunner.Install(Zip("4.0.0"), root, "4.0.0", 4);
        Pointer.Write(root, new CurrentPointer("3.0.0", "2.0.0", "4.0.0", 0));
        Assert.Equal(0, boot.Run([]));
        // The first failed try keeps 4.0.0 pending, and boot falls back to 3.0.0.
        Assert.Equal("4.0.0", Pointer.Read(root)!.Pending);
        Assert.Equal(0, boot.Run([]));
        // The second failed try uses up the two-try budget, so pending is cleared, the folder
        // removed and the rejection recorded with its build number.
        Assert.Equal(new CurrentPointer("3.0.0", "2.0.0", null, 0), Pointer.Read(root));
        Assert.False(Directory.Exists(Path.Combine(root, "app-4.0.0")));
        Assert.Equal(new RejectedBuild("4.0.0", 4), HJson.Deserialize<RejectedBuild>(File.ReadAllBytes(SelfUpdater.RejectedPath(root))));
        // Trace of the boots: 2.0.0; then 3.0.0, which becomes healthy; then 4.0.0 followed by
        // 3.0.0, twice.
        Assert.Equal(["app-2.0.0", "app-3.0.0", "app-4.0.0", "app-3.0.0", "app-4.0.0", "app-3.0.0"], starter.Started);
    }

    [Fact]
    public void BootDecisionFallsBackAndBudgetsPendingTries()
    {
        Func<string, bool> all = _ => true;
        // With no pointer there is nothing to start, so boot repairs.
        Assert.Equal(BootStep.Repair, BootDecision.Decide(null, all).Step);
        var p = new CurrentPointer("2.0.0", "1.0.0", "3.0.0", 1);
        // If the current folder is missing, the previous version becomes current and the pending
        // build is dropped.
        Assert.Equal((BootStep.StartCurrent, new CurrentPointer("1.0.0", null, null, 0)), BootDecision.Decide(p, v => v != "2.0.0"));
        Assert.Equal(BootStep.Repair, BootDecision.Decide(p, _ => false).Step);
        // A pending try counts the attempt before starting, so 1 becomes 2.
        Assert.Equal((BootStep.TryPending, p with { PendingAttempts = 2 }), BootDecision.Decide(p, all));
        // At two attempts the pending build is abandoned rather than tried a third time.
        Assert.Equal((BootStep.StartCurrent, p with { Pending = null, PendingAttempts = 0 }), BootDecision.Decide(p with { PendingAttempts = 2 }, all));
        Assert.Equal(BootStep.StartCurrent, BootDecision.Decide(p, v => v != "3.0.0").Step);
        // Failed leaves the pointer unchanged below the budget and clears pending once it is
        // reached.
        Assert.Equal(p, BootDecision.Failed(p));
        Assert.Null(BootDecision.Failed(p with { PendingAttempts = 2 }).Pending);
        Assert.Equal(new CurrentPointer("3.0.0", "2.0.0", null, 0), BootDecision.Promote(p));
        // Stale returns only versions named nowhere in the pointer; 1.0.0, 2.0.0 and 3.0.0 are
        // previous, current and pending.
        Assert.Equal(["0.9.0"], BootDecision.Stale(p, ["0.9.0", "1.0.0", "2.0.0", "3.0.0"]));
    }

    [Fact]
    public void LegacyRootIsMovedWithExplorerWindowsLetGoAndItsRecordsRewritten()
    {
        var platform = new TestPlatform(Directory.CreateTempSubdirectory().FullName);
        var legacy = LegacyInstall.RootFor(platform);
        var app = Directory.CreateDirectory(Path.Combine(legacy, "app-1.0.0")).FullName;
        File.WriteAllText(Path.Combine(app, "SeltavikGamesLauncher.exe"), "launcher");
        File.WriteAllText(Path.Combine(legacy, LegacyInstall.RootExe), "old");
        Pointer.Write(legacy, new CurrentPointer("1.0.0", null, null, 0));
        var games = Directory.CreateDirectory(Path.Combine(legacy, "state", "games")).FullName;
        // The record stores an absolute installDir under the legacy root, which must be rewritten
        // once the folder moves.
        File.WriteAllText(Path.Combine(games, "festa-arranjo.json"), $$"""{"installDir":"{{legacy}}/games/festa-arranjo","n":1}""");
        // This file name is not a valid game id, so RecordedGames must ignore it.
        File.WriteAllText(Path.Combine(games, "Not A Game.json"), "{}");

        var paths = LauncherPaths.Default(platform);
        LegacyInstall.MoveForSetup(platform, paths.Root, DebugLog.Instance, new ExplorerWindows(DebugLog.Instance));
        Assert.False(Directory.Exists(legacy));
        // The new root exe holds the app build's launcher text, not the old root exe's "old".
        Assert.Equal("launcher", File.ReadAllText(paths.RootExe));
        // The moved root keeps a note of where it came from.
        Assert.Equal(legacy, LegacyInstall.ReadNote(paths.Root));
        Assert.Equal(["festa-arranjo"], LegacyInstall.RecordedGames(paths));
        // FinishFiles rewrites records that point into the legacy folder and removes the old-named
        // root exe.
        LegacyInstall.FinishFiles(paths, legacy, DebugLog.Instance);
        Assert.Contains($"{paths.Root}/games/festa-arranjo", File.ReadAllText(Path.Combine(paths.State, "games", "festa-arranjo.json")));
        Assert.False(File.Exists(Path.Combine(paths.Root, LegacyInstall.RootExe)));

        // A second move finds no legacy folder. Once both folders exist, it reports a conflict
        // instead of merging them.
        Assert.Equal(LegacyInstall.Outcome.NothingToMove, LegacyInstall.Move(legacy, paths.Root, DebugLog.Instance));
        Directory.CreateDirectory(legacy);
        Assert.Equal(LegacyInstall.Outcome.Conflict, LegacyInstall.Move(legacy, paths.Root, DebugLog.Instance));
        // The old exe path is mapped to the new exe under the new root, and its arguments are
        // kept.
        Assert.Equal(Path.Combine(paths.Root, "SeltavikGamesLauncher.exe") + " --x",
            LegacyInstall.Rewrite(Path.Combine(legacy, "QuameTra.exe") + " --x", legacy, paths.Root));
        // A path that merely starts with the legacy text, such as legacy+"2", is not inside it and
        // stays untouched.
        Assert.Equal(legacy + "2/a", LegacyInstall.Rewrite(legacy + "2/a", legacy, paths.Root));
        Assert.Equal((legacy, true, true), LegacyInstall.Entry(Path.Combine(legacy, "app-1.0.0", LegacyInstall.AppExe), Path.Combine(legacy, "app-1.0.0"), platform));
    }

    [Fact]
    public async Task BackgroundRunsStartRecordAndStopAtTheUsersLaunch()
    {
        await using var w = await World.StartAsync();
        var game = World.Game.Id;
        // The script has three modes. "quick" writes 3 minutes and exits 0. "text" writes minutes
        // as a string and exits 5. No argument waits for the stop file, then writes 7 and exits 3.
        var record = await w.InstallAsync("1.0.0", 1, ("Festa.exe", "echo"), ("tools/night.sh", """
            if [ "$1" = quick ]; then echo '{"gameMinutes": 3}' > "$QUAMETRA_RESULT_FILE"; exit 0; fi
            if [ "$1" = text ]; then echo '{"gameMinutes": "4"}' > "$QUAMETRA_RESULT_FILE"; exit 5; fi
            while [ ! -f "$QUAMETRA_STOP_FILE" ]; do sleep 0.05; done
            echo '{"gameMinutes": 7}' > "$QUAMETRA_RESULT_FILE"; exit 3
            """));
        var planPath = BackgroundRuns.PlanPath(w.Paths, game);
        Directory.CreateDirectory(Path.GetDirectoryName(planPath)!);
        // The plan also tries to set the stop-file variable in lower case.
        void Plan(string args) => File.WriteAllText(planPath, $$$"""
            {"exe": "{{{w.InstalledPath("tools/night.sh")}}}", "args": [{{{args}}}], "environment": {"LANG": "C", "quametra_stop_file": "/x"}}
            """);
        var runs = new BackgroundRuns(w.Paths, w.Platform);
        Plan("\"quick\"");
        var plan = BackgroundRuns.Read(planPath, record)!;
        // Only LANG survives, so a plan cannot set the launcher's own stop-file variable.
        Assert.Equal(["LANG"], plan.Environment.Keys);
        Assert.True(runs.Supported(game));

        async Task<BackgroundRecord> Ended(int code)
        {
            // Polls every 50 ms for up to 200 rounds, about ten seconds, until the latest record
            // has the expected exit code.
            for (var i = 0; i < 200 && runs.Last(game)?.ExitCode != code; i++) await Task.Delay(50);
            return runs.Last(game)!;
        }
        var window = DateTimeOffset.UtcNow.Date;
        Assert.True(runs.Start(game, plan, window));
        var quick = await Ended(0);
        // A run that finished on its own has Asked false and reports the 3 minutes the script
        // wrote.
        Assert.Equal((window, false, 3L), (quick.Window, quick.Asked, quick.GameMinutes));
        // A completed run spends only its own window. Played clears that, so a launch by the user
        // frees the window again.
        Assert.True(runs.Spent(game, window));
        Assert.False(runs.Spent(game, window.AddDays(1)));
        runs.Played(game);
        Assert.False(runs.Spent(game, window));

        Plan("");
        Assert.True(runs.Start(game, BackgroundRuns.Read(planPath, record)!, window));
        Assert.True(runs.Owns(game));
        // Stopping makes the script see its stop file, write 7 and exit 3. The record then shows
        // Asked true.
        Assert.True(await runs.StopAndWaitAsync(game, TimeSpan.FromSeconds(10), CancellationToken.None));
        var stopped = await Ended(3);
        Assert.Equal((true, 7L), (stopped.Asked, stopped.GameMinutes));
        // A run that had to be stopped does not spend the window.
        Assert.False(runs.Spent(game, window));
        Plan("\"text\"");
        Assert.True(runs.Start(game, BackgroundRuns.Read(planPath, record)!, window));
        // The script writes minutes as the string "4", which is not read as a number, so
        // GameMinutes stays null.
        Assert.Null((await Ended(5)).GameMinutes);

        File.WriteAllText(planPath, """{"exe": "/bin/sh"}""");
        // A plan with only an exe is refused.
        Assert.Null(BackgroundRuns.Read(planPath, record));
        Assert.True(BackgroundRuns.ShouldRun(true, true, false, false));
        Assert.False(BackgroundRuns.ShouldRun(true, true, true, false));
    }

    [Fact]
    public void SteamCopiesAreFoundInEveryLibrary()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Parent of "steamapps" is the library root that libraryfolders.vdf lists.
        var steam = Directory.CreateDirectory(Path.Combine(root, "steam", "steamapps")).Parent!.FullName;
        var second = Directory.CreateDirectory(Path.Combine(root, "lib2", "steamapps")).Parent!.FullName;
        // The file includes a comment and a relative library path. The relative entry is expected
        // to be dropped from LibraryPaths.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders"
            {
                // the default library and one more
                "0" { "path" "{{steam}}" }
                "1" { "path" "{{second}}" }
                "2" { "path" "relative/lib" }
            }
            """);
        File.WriteAllText(Path.Combine(second, "steamapps", "appmanifest_480.acf"),
            "\"AppState\" { \"appid\" \"480\" \"installdir\" \"Festa Arranjo\" \"buildid\" \"77\" \"StateFlags\" \"6\" }");
        // This manifest has no appid and an installdir that climbs out of "common", so Find(481)
        // is expected to be null.
        File.WriteAllText(Path.Combine(steam, "steamapps", "appmanifest_481.acf"), "\"AppState\" { \"installdir\" \"../x\" }");

        Assert.Equal(steam, SteamLibrary.FindRoot(k => k == SteamLibrary.SteamPathValue ? steam : null));
        // A relative path from the lookup is not accepted as the Steam root.
        Assert.Null(SteamLibrary.FindRoot(_ => "steam"));
        var library = new SteamLibrary(steam);
        Assert.Equal([steam, second], library.LibraryPaths());
        var found = library.Find(480)!;
        // Flags 6 give FullyInstalled and NeedsUpdate together, and the install dir is built from
        // the library that holds the manifest.
        Assert.Equal((second, Path.Combine(second, "steamapps", "common", "Festa Arranjo"), 77L, true, true),
            (found.LibraryPath, found.InstallDir, found.BuildId, found.FullyInstalled, found.NeedsUpdate));
        Assert.Null(library.Find(481));
        Assert.Null(library.Find(0));
    }

    [Fact]
    public void VdfReaderRefusesMalformedInput()
    {
        // Escapes inside quoted values are decoded; "\t" becomes a tab.
        Assert.Equal("a\tb", VdfReader.Parse("\"k\" { \"v\" \"a\\tb\" }")["k"]!["v"]!.Value);
        // Each case must throw: an unclosed block, a stray brace, an unterminated string, an
        // unquoted key, a stray character and nesting two levels past MaxDepth.
        foreach (var bad in new[] { "\"k\" { \"v\" \"x\"", "}", "\"k\" \"unterminated", "k \"v\"", "\"k\" / \"v\"",
                     string.Concat(Enumerable.Repeat("\"k\" {", VdfReader.MaxDepth + 2)) })
            Assert.Throws<FormatException>(() => VdfReader.Parse(bad));
    }

    [Fact]
    public void SetupTextsFollowTheSavedLanguage()
    {
        // With no saved settings, the UI language "tr" picks the Turkish texts.
        var platform = new TestPlatform(Directory.CreateTempSubdirectory().FullName) { UiLanguage = "tr" };
        var paths = LauncherPaths.Default(platform);
        Assert.Equal("Kapat", SetupText.For(paths, platform).Close);
        // A saved language overrides the UI language.
        new SettingsStore(paths, platform).Save(new LauncherSettings("de"));
        var german = SetupText.For(paths, platform);
        Assert.Equal(("de", "Schließen"), (german.Language, german.Close));
        // German reorders the time remaining and writes 2.5 as "2,5".
        Assert.Equal("Download: 1 / 2 MB · 2,5 MB/s · 3 s left".Replace("3 s left", "noch 3 s"), german.Downloading(1, 2, 2.5, 3));
        Assert.Equal("Festa", german.Name(new LocalizedText("Festa TR", "Festa", "")));
        platform.UiLanguage = "fr";
        // With the settings gone and an unsupported UI language, setup falls back to English, as
        // it does for an unknown code.
        File.Delete(new SettingsStore(paths, platform).FilePath);
        Assert.Equal("Close", SetupText.For(paths, platform).Close);
        Assert.Equal("en", new SetupText("xx").Language);
    }

    [Fact]
    public void CatalogLinksOpenOnlyAllowedPages()
    {
        var platform = new TestPlatform(Directory.CreateTempSubdirectory().FullName);
        var policy = CatalogPolicy.Default;
        // OpenPage accepts only allowed https pages, and OpenSteam accepts only steam links.
        // Opened lists just the two calls that succeeded, in order.
        Assert.True(CatalogLinks.OpenPage(platform, policy, "https://welrenix.dev/festa"));
        Assert.False(CatalogLinks.OpenPage(platform, policy, "https://evil.example/festa"));
        Assert.False(CatalogLinks.OpenPage(platform, policy, "steam://store/480"));
        Assert.False(CatalogLinks.OpenPage(platform, policy, null));
        Assert.True(CatalogLinks.OpenSteam(platform, policy, "steam://store/480"));
        Assert.False(CatalogLinks.OpenSteam(platform, policy, "https://welrenix.dev/festa"));
        Assert.Equal(["https://welrenix.dev/festa", "steam://store/480"], platform.Opened);
    }

    [Fact]
    public void LibraryRootsStayOutOfProtectedAndLauncherFolders()
    {
        var platform = new TestPlatform(Directory.CreateTempSubdirectory().FullName);
        var paths = LauncherPaths.Default(platform);
        // Marks /usr as protected for this platform.
        platform.Protected.Add("/usr");
        Assert.Null(LibraryRoots.Problem("/srv/games", platform, paths));
        Assert.Equal("empty", LibraryRoots.Problem(" ", platform));
        Assert.Equal("not an absolute local path", LibraryRoots.Problem("games", platform));
        Assert.Equal("inside or above /usr", LibraryRoots.Problem("/usr/games", platform));
        // "/" is refused because /usr lies under it, so a root above a protected folder counts
        // too.
        Assert.Equal("inside or above /usr", LibraryRoots.Problem("/", platform));
        // The state folder is inside the launcher's folder and is refused, while the launcher's
        // own Games folder is allowed.
        Assert.Equal("inside the launcher's own folder", LibraryRoots.Problem(paths.State, platform, paths));
        Assert.Null(LibraryRoots.Problem(paths.Games, platform, paths));
        // Comparison is by path segment, so "/srv/games2" is not under "/srv/games".
        Assert.False(LibraryRoots.IsSameOrUnder("/srv/games2", "/srv/games"));
    }
}
