/*
 * Drives the installer, update planner, catalog client, launcher, swap journal and integrity
 * checks against files published into the test world. Most tests start a World, publish a version
 * from a list of path and content pairs, and plan against the published channel. They then
 * install, repair, adopt, uninstall or launch, and check both the returned outcome and the files
 * and install record left on disk. Clients that fail every request, and a tap that counts
 * requests, show what happens without the network and how often it is used.
 */
using System.Text;
using QuameTra.Core;
using QuameTra.Core.Steam;
using QuameTra.Manifest;
using QuameTra.Stubs;

namespace QuameTra.Tests;

public class InstallTests
{
    /// <summary>
    /// V2 keeps Festa.exe unchanged, changes a.pck, adds b.pck and drops old.txt, so an update from
    /// V1 meets each kind of change.
    /// </summary>
    static readonly (string, string)[] V1 = [("Festa.exe", "echo one"), ("data/a.pck", "level a"), ("data/old.txt", "gone in 2")];
    static readonly (string, string)[] V2 = [("Festa.exe", "echo one"), ("data/a.pck", "level a, patched"), ("data/b.pck", "new")];

    /// <summary>
    /// A client whose every request throws, as if the network were down.
    /// </summary>
    static HttpClient Offline(StandIn site) => new Tap((_, _) => throw new HttpRequestException("offline")).Over(site);

    [Fact]
    public async Task CatalogRefreshFetchesTheTrustFileAndFallsBackToTheCache()
    {
        await using var w = await World.StartAsync();
        // The documents are dated a minute back, so their time is not later than the client's
        // clock.
        var now = DateTimeOffset.UtcNow.AddMinutes(-1);
        w.Site.Publisher.Catalog(new CatalogDocument(1, now, [World.Game]));
        w.Site.Publisher.Announcements(new AnnouncementsDocument(1, now, []));
        var initial = EmbeddedKeys.InitialTrust(w.Site.Publisher.Roots);
        var client = new CatalogClient(w.Http, w.Paths, CatalogUrls.Production, () => DateTimeOffset.UtcNow, initial);

        // A key list no root signed brings no release key: nothing verifies and nothing is written.
        w.Site.Publisher.Write("trust.json", Publisher.Seal(w.Site.Publisher.Release, DocType.Keys, 1));
        Assert.Null(await client.RefreshAsync(CancellationToken.None));
        Assert.False(File.Exists(w.Paths.TrustFile));
        Assert.False(File.Exists(Path.Combine(w.Paths.CatalogCache, "catalog.json")));

        // The root-signed one is kept, and the catalog verifies against it.
        w.Site.Publisher.TrustFile();
        // Once the root-signed list is served, refresh fetches fresh and stores the trust file,
        // which the client below needs to verify the cache.
        var fresh = await client.RefreshAsync(CancellationToken.None);
        Assert.False(fresh!.FromCache);
        Assert.Equal(World.Game.Id, fresh.Catalog.Games.Single().Id);
        Assert.True(File.Exists(w.Paths.TrustFile));

        using var offline = Offline(w.Site);
        // A second client on the same paths, with every request failing, still returns the
        // catalog, marked as coming from the cache.
        var cached = await new CatalogClient(offline, w.Paths, CatalogUrls.Production, () => DateTimeOffset.UtcNow, initial)
            .RefreshAsync(CancellationToken.None);
        Assert.True(cached!.FromCache);

        // Without the trust file no release key is trusted, so not even the cache verifies, until
        // the next refresh fetches the key list again.
        client.ResetTrust();
        Assert.False(File.Exists(w.Paths.TrustFile));
        Assert.Null(client.Cached());
        // Refresh goes to the network again and writes the trust file back.
        Assert.False((await client.RefreshAsync(CancellationToken.None))!.FromCache);
        Assert.True(File.Exists(w.Paths.TrustFile));

        // A trust file the initial root did not sign is refused and reported.
        File.WriteAllBytes(w.Paths.TrustFile, Publisher.Seal(w.Site.Publisher.Release, DocType.Keys, 1));
        // The check runs while the client is built, so TrustProblem is set before any refresh.
        Assert.NotNull(new CatalogClient(w.Http, w.Paths, CatalogUrls.Production, () => DateTimeOffset.UtcNow, initial).TrustProblem);
    }

    [Fact]
    public async Task PlanNamesEachUpdateAction()
    {
        await using var w = await World.StartAsync();
        // The planner names each state: nothing published, Install with no record, None for a
        // record at the published build, Update for an older one, and Unreachable when every
        // request fails.
        Assert.Equal(UpdateAction.NotPublished, (await w.PlanAsync()).Action);
        var manifest = w.Publish("1.0.0", 1, V1);
        var install = await w.PlanAsync();
        Assert.Equal((UpdateAction.Install, "1.0.0"), (install.Action, install.Release!.Manifest.Version));
        // The record matches version 1.0.0 build 1, the one published.
        var record = new InstalledGame(World.Game.Id, "stable", "1.0.0", 1, w.Library, "", [], null, null);
        Assert.Equal(UpdateAction.None, (await w.PlanAsync(record)).Action);
        Assert.Equal(UpdateAction.Update, (await w.PlanAsync(record with { Build = 0, Version = "0.9.0" })).Action);
        using var offline = Offline(w.Site);
        Assert.Equal(UpdateAction.Unreachable, (await w.PlanAsync(http: offline)).Action);

        // Flipping the lowest bit of the middle byte of the channel's latest pointer makes it fail
        // to verify, so the plan is refused with a reason.
        var pointer = w.Site.Publisher.PathOf("festa-arranjo/stable/latest.json");
        var bytes = File.ReadAllBytes(pointer);
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(pointer, bytes);
        var refused = await w.PlanAsync();
        Assert.Equal(UpdateAction.Refused, refused.Action);
        Assert.NotNull(refused.Refusal);
    }

    [Fact]
    public async Task InstallThenUpdateKeepsUnchangedFilesInPlace()
    {
        await using var w = await World.StartAsync();
        // V1 has three files, and all of them are in the record.
        var first = await w.InstallAsync("1.0.0", 1, V1);
        Assert.Equal(3, first.Files.Count);
        Assert.Equal("echo one", File.ReadAllText(w.InstalledPath("Festa.exe")));
        // The write time of the unchanged executable is kept to show that the update left that
        // file alone.
        var exeTicks = File.GetLastWriteTimeUtc(w.InstalledPath("Festa.exe"));

        var second = await w.InstallAsync("2.0.0", 2, V2);
        Assert.Equal(("2.0.0", 2L), (second.Version, second.Build));
        Assert.Equal(exeTicks, File.GetLastWriteTimeUtc(w.InstalledPath("Festa.exe")));
        Assert.Equal("level a, patched", File.ReadAllText(w.InstalledPath("data/a.pck")));
        Assert.False(File.Exists(w.InstalledPath("data/old.txt")));
        // The dropped file is gone from the install but kept in the previous folder until
        // ConfirmHealthy removes that folder and clears PreviousDir in the record.
        Assert.True(File.Exists(Path.Combine(second.PreviousDir!, "data", "old.txt")));
        Assert.True(IntegrityChecker.Full(second, CancellationToken.None).Clean);
        new GameLauncher(w.Paths, w.Store, w.Platform).ConfirmHealthy(World.Game.Id);
        Assert.False(Directory.Exists(second.PreviousDir));
        Assert.Null(w.Store.Get(World.Game.Id)!.PreviousDir);

        // An older build is refused; a library folder inside the launcher's own tree too.
        var older = (await w.PlanAsync(second with { Build = 0 })).Release!;
        // Planning from a record with build 0 gives the published build 2 release. Relabelling its
        // manifest as build 1, below the installed build 2, is refused as OlderBuild.
        Assert.Equal(InstallOutcome.OlderBuild, await w.Installer.ApplyAsync(World.Game,
            older with { Manifest = older.Manifest with { Build = 1 } }, w.Library, null, CancellationToken.None));
    }

    [Fact]
    public async Task NoRoomOrARunningGameLeavesTheInstallAlone()
    {
        await using var w = await World.StartAsync();
        w.Publish("1.0.0", 1, V1);
        var release = (await w.PlanAsync()).Release!;
        // With no free space the install is refused, and a library inside the launcher's state
        // folder throws ArgumentException. Afterwards 1 << 40 bytes, 1 TiB, gives room.
        w.Platform.Free = 0;
        Assert.Equal(InstallOutcome.NoDiskSpace, await w.Installer.ApplyAsync(World.Game, release, w.Library, null, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() =>
            w.Installer.ApplyAsync(World.Game, release, w.Paths.State, null, CancellationToken.None));
        w.Platform.Free = 1L << 40;
        await w.InstallAsync("1.0.0", 1, V1);
        // Marking the install folder as running makes repair refuse with GameRunning.
        w.Platform.Running.Add(Path.Combine(w.Library, World.Game.Id));
        Assert.Equal(InstallOutcome.GameRunning, await w.Installer.RepairAsync(World.Game, release, null, CancellationToken.None));
    }

    [Fact]
    public async Task RepairRebuildsADamagedFile()
    {
        await using var w = await World.StartAsync();
        await w.InstallAsync("1.0.0", 1, V1);
        // Same length with one letter changed, so only the content differs; repair must put the
        // published bytes back.
        File.WriteAllText(w.InstalledPath("data/a.pck"), "level A");
        var release = (await w.PlanAsync()).Release!;
        Assert.Equal(InstallOutcome.Done, await w.Installer.RepairAsync(World.Game, release, null, CancellationToken.None));
        Assert.Equal("level a", File.ReadAllText(w.InstalledPath("data/a.pck")));
        w.Publish("2.0.0", 2, V2);
        // Planned against the installed 1.0.0 record, the plan now offers 2.0.0, which does not
        // match what is installed, so repair refuses it.
        var other = (await w.PlanAsync(w.Store.Get(World.Game.Id))).Release!;
        Assert.Equal(InstallOutcome.ReleaseMismatch, await w.Installer.RepairAsync(World.Game, other, null, CancellationToken.None));
    }

    [Fact]
    public async Task AdoptionTakesAMatchingFolderAndRefusesOthers()
    {
        await using var w = await World.StartAsync();
        w.Publish("1.0.0", 1, V1);
        var release = (await w.PlanAsync()).Release!;
        var dir = Path.Combine(w.Library, "Festa");
        // Builds a folder holding every V1 file but old.txt, with SafePath turning the manifest
        // paths into OS paths.
        foreach (var (path, text) in V1.Where(f => f.Item1 != "data/old.txt"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SafePath.ToOsPath(dir, path))!);
            File.WriteAllText(SafePath.ToOsPath(dir, path), text);
        }
        // Adopt throws AdoptionRefusedException on refusal, and the helper returns the reason it
        // carries.
        AdoptionRefusal Refusal(string folder) =>
            Assert.Throws<AdoptionRefusedException>(() => w.Installer.Adopt(World.Game, release, folder, CancellationToken.None)).Reason;

        Assert.Equal(AdoptionRefusal.NoFolder, Refusal(Path.Combine(w.Library, "missing")));
        Assert.Equal(AdoptionRefusal.PersonalFolder, Refusal(Directory.CreateDirectory(w.Platform.UserProfile).FullName));
        Directory.CreateDirectory(Path.Combine(w.Library, "Wrong"));
        File.WriteAllText(Path.Combine(w.Library, "Wrong", "Festa.exe"), "echo other");
        // A folder whose executable differs from the manifest is refused as not this game.
        Assert.Equal(AdoptionRefusal.NotThisGame, Refusal(Path.Combine(w.Library, "Wrong")));

        // Adopting the matching folder reports the missing file, records only the two files
        // present and marks the record adopted; adopting it again is refused.
        var report = w.Installer.Adopt(World.Game, release, dir, CancellationToken.None);
        Assert.Equal(["data/old.txt"], report.Missing);
        var record = w.Store.Get(World.Game.Id)!;
        Assert.True(record.Adopted);
        Assert.Equal(2, record.Files.Count);
        Assert.Equal(AdoptionRefusal.AlreadyInstalled, Refusal(dir));
    }

    [Fact]
    public async Task UninstallRemovesTheFilesAndOnRequestThePlayerData()
    {
        await using var w = await World.StartAsync();
        await w.InstallAsync("1.0.0", 1, V1);
        // Player data for this game resolves under roaming app data, in the studio folder and then
        // the game id.
        var data = PlayerData.Resolve(World.Game, w.Platform)!;
        Assert.Equal(Path.Combine(w.Platform.RoamingAppData, "Studio", "festa-arranjo"), data);
        Directory.CreateDirectory(data);
        // A file the player added inside the install is listed as left behind, its path relative
        // to the install and written with OS separators.
        File.WriteAllText(Path.Combine(w.InstalledPath("data"), "screenshot.png"), "mine");

        var result = w.Installer.Uninstall(World.Game, deletePlayerData: true);
        Assert.Equal(UninstallOutcome.Removed, result.Outcome);
        Assert.Equal([Path.Combine("data", "screenshot.png")], result.LeftBehind);
        Assert.True(result.PlayerDataDeleted);
        Assert.False(Directory.Exists(data));
        Assert.False(File.Exists(w.InstalledPath("Festa.exe")));
        Assert.Null(w.Store.Get(World.Game.Id));
        // A second uninstall finds no record.
        Assert.Equal(UninstallOutcome.NotInstalled, w.Installer.Uninstall(World.Game, false).Outcome);
    }

    [Fact]
    public async Task SwapInterruptedAtAStepIsFinishedAtTheNextStart()
    {
        await using var w = await World.StartAsync();
        await w.InstallAsync("1.0.0", 1, V1);
        w.Publish("2.0.0", 2, V2);
        var release = (await w.PlanAsync(w.Store.Get(World.Game.Id))).Release!;
        // Throwing after step 1 leaves the swap half done, as a killed process would. The finally
        // clears the hook so later code does not inherit the throw.
        SwapJournal.AfterStep.Value = step => { if (step == 1) throw new InvalidOperationException("killed"); };
        try
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                w.Installer.ApplyAsync(World.Game, release, w.Library, null, CancellationToken.None));
        }
        finally { SwapJournal.AfterStep.Value = null!; }
        // The journal remains and the record still names the old version. ResumePendingSwaps
        // finishes the swap from the journal, returning nothing here, and the record then names
        // 2.0.0 with files that pass the fast check.
        Assert.True(SwapJournal.HasPending(w.Paths, World.Game.Id));
        Assert.Equal("1.0.0", w.Store.Get(World.Game.Id)!.Version);
        Assert.Empty(w.Installer.ResumePendingSwaps());
        Assert.False(SwapJournal.HasPending(w.Paths, World.Game.Id));
        var record = w.Store.Get(World.Game.Id)!;
        Assert.Equal("2.0.0", record.Version);
        Assert.True(IntegrityChecker.Fast(record).Clean);
    }

    [Fact]
    public async Task SwapJournalWithABadPlanIsNotRun()
    {
        await using var w = await World.StartAsync();
        var record = await w.InstallAsync("1.0.0", 1, V1);
        var file = record.Files[0];
        // Doc wraps steps in a journal for the installed record; Replace builds a step for a path
        // with the first file's recorded size and hash.
        SwapJournal.Document Doc(params SwapJournal.Step[] steps) => new(1, World.Game.Id, record, null, steps, []);
        SwapJournal.Step Replace(string path) => new(SwapJournal.StepKind.Replace, path, file.Size, file.Sha256, false);
        Assert.Null(SwapJournal.Problem(w.Store, Doc(Replace(file.Path)), World.Game.Id));
        // A game id other than the journal's reads as incomplete, and a path climbing out of the
        // folder, or two paths differing only in case, as a bad step. A replace of a file the
        // record lacks, or a drop of one it holds, is named by path, a drop after a replace is out
        // of order, and a record whose version holds a path climb is untrusted.
        Assert.Equal("incomplete journal", SwapJournal.Problem(w.Store, Doc(), "other-game"));
        Assert.Equal("bad step", SwapJournal.Problem(w.Store, Doc(Replace("../x")), World.Game.Id));
        Assert.Equal("bad step", SwapJournal.Problem(w.Store, Doc(Replace(file.Path), Replace(file.Path.ToUpperInvariant())), World.Game.Id));
        Assert.Equal("step data/new.pck is not in the record", SwapJournal.Problem(w.Store, Doc(Replace("data/new.pck")), World.Game.Id));
        Assert.Equal($"dropped {file.Path} is in the record", SwapJournal.Problem(w.Store,
            Doc(Replace(file.Path) with { Kind = SwapJournal.StepKind.Drop }), World.Game.Id));
        Assert.Equal("steps out of order", SwapJournal.Problem(w.Store,
            Doc(Replace(file.Path), new(SwapJournal.StepKind.Drop, "gone", 1, file.Sha256, false)), World.Game.Id));
        Assert.Equal("the record is not a trusted install", SwapJournal.Problem(w.Store,
            Doc() with { Record = record with { Version = "../1" } }, World.Game.Id));
    }

    [Fact]
    public async Task PlayStartsOnlyAVerifiedInstall()
    {
        await using var w = await World.StartAsync();
        await w.InstallAsync("1.0.0", 1, V1);
        var launcher = new GameLauncher(w.Paths, w.Store, w.Platform);
        // A started game gets its id in the environment under EnvGame.
        Assert.Equal(LaunchResult.Started, launcher.PlaySite(World.Game));
        var (exe, env) = w.Platform.Started.Single();
        Assert.Equal(w.InstalledPath("Festa.exe"), exe);
        Assert.Equal(World.Game.Id, env![GameLauncher.EnvGame]);

        // A touched but unchanged file passes the full check and is re-stamped.
        File.SetLastWriteTimeUtc(w.InstalledPath("data/a.pck"), DateTime.UtcNow.AddDays(-3));
        // The fast check passing afterwards shows the record now holds the file's new write time.
        Assert.Equal(LaunchResult.Started, launcher.PlaySite(World.Game));
        Assert.True(IntegrityChecker.Fast(w.Store.Get(World.Game.Id)!).Clean);
        // Changed content and a missing file both need repair. a.pck is still damaged when
        // AlreadyRunning is returned, so the running check comes first, and an unknown game is not
        // installed.
        File.WriteAllText(w.InstalledPath("data/a.pck"), "level b");
        Assert.Equal(LaunchResult.NeedsRepair, launcher.PlaySite(World.Game));
        File.Delete(w.InstalledPath("data/old.txt"));
        Assert.Equal(LaunchResult.NeedsRepair, launcher.PlaySite(World.Game));
        w.Platform.Running.Add(Path.Combine(w.Library, World.Game.Id));
        Assert.Equal(LaunchResult.AlreadyRunning, launcher.PlaySite(World.Game));
        Assert.Equal(LaunchResult.NotInstalled, launcher.PlaySite(World.Game with { Id = "other-game" }));

        // The two Steam installs differ only in the last value: 4 starts and 6 reports an update
        // in progress, yet both open the run URI, as the two entries in Opened show.
        Assert.Equal(LaunchResult.Started, launcher.PlaySteam(new SteamInstall(480, "/lib", "/lib/x", 7, 4)));
        Assert.Equal(LaunchResult.SteamUpdating, launcher.PlaySteam(new SteamInstall(480, "/lib", "/lib/x", 7, 6)));
        Assert.Equal(["steam://run/480", "steam://run/480"], w.Platform.Opened);
    }

    [Fact]
    public async Task IntegrityChecksTellDamagedFromMissingAndFullChecksComeWeekly()
    {
        await using var w = await World.StartAsync();
        var record = await w.InstallAsync("1.0.0", 1, V1);
        Assert.True(IntegrityChecker.Fast(record).Clean);
        // The executable's write time moved but its bytes did not, so the fast check counts it
        // damaged while the full check does not.
        File.SetLastWriteTimeUtc(w.InstalledPath("Festa.exe"), DateTime.UtcNow.AddDays(-1));
        File.WriteAllText(w.InstalledPath("data/a.pck"), "level b");
        File.Delete(w.InstalledPath("data/old.txt"));
        var fast = IntegrityChecker.Fast(record);
        Assert.Equal(["Festa.exe", "data/a.pck"], fast.Damaged);
        Assert.Equal(["data/old.txt"], fast.Missing);
        var full = IntegrityChecker.Full(record, CancellationToken.None);
        Assert.Equal(["data/a.pck"], full.Damaged);
        Assert.Equal(["data/old.txt"], full.Missing);
        // a.pck is still damaged here, so the empty result shows the list limits the full check to
        // the files it names.
        Assert.Empty(IntegrityChecker.Full(record, CancellationToken.None, ["Festa.exe"]).Damaged);

        // Seven days after install a full check is due, and a record never fully checked is due at
        // once. After RecordFullCheck stores the time, six days later it is not yet due.
        var now = DateTimeOffset.UtcNow.AddDays(7);
        Assert.True(IntegrityChecker.FullCheckDue(record, now));
        Assert.True(IntegrityChecker.FullCheckDue(record with { LastFullCheck = null }, now.AddDays(-7)));
        w.Installer.RecordFullCheck(record, now);
        Assert.False(IntegrityChecker.FullCheckDue(w.Store.Get(World.Game.Id)!, now.AddDays(6)));
    }

    [Fact]
    public async Task InstallStoreTrustsOnlyRecordsThatHoldTogether()
    {
        await using var w = await World.StartAsync();
        var record = await w.InstallAsync("1.0.0", 1, V1);
        var id = World.Game.Id;
        Assert.True(w.Store.IsTrusted(record, id));
        Assert.False(w.Store.IsTrusted(record, "other-game"));
        // Trust needs the exact channel case and an absolute install folder that is not the
        // library itself. It also needs paths that stay distinct regardless of case, well-formed
        // hashes, and a previous folder that is not the world's root.
        Assert.False(w.Store.IsTrusted(record with { Channel = "Stable" }, id));
        Assert.False(w.Store.IsTrusted(record with { InstallDir = "library/festa-arranjo" }, id));
        Assert.False(w.Store.IsTrusted(record with { InstallDir = w.Library }, id));
        Assert.False(w.Store.IsTrusted(record with { Files = [.. record.Files, record.Files[0] with { Path = "FESTA.exe" }] }, id));
        Assert.False(w.Store.IsTrusted(record with { Files = [record.Files[0] with { Sha256 = "x" }] }, id));
        Assert.False(w.Store.IsTrusted(record with { PreviousDir = w.Root }, id));
        // The marker in the install folder names another game, so Get hides the record and
        // uninstall refuses it as not trusted.
        File.WriteAllText(Path.Combine(record.InstallDir, InstallMarker.FileName), "other-game");
        Assert.Null(w.Store.Get(id));
        Assert.Equal(UninstallOutcome.NotTrusted, w.Installer.Uninstall(World.Game, false).Outcome);
    }

    [Fact]
    public async Task IconsAreDownloadedCachedRevalidatedAndFailuresRemembered()
    {
        await using var w = await World.StartAsync();
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        w.Site.Publisher.Write("icons/festa.png", png);
        // The tap passes each request on and counts it.
        var tap = new Tap((_, send) => send());
        using var http = tap.Over(w.Site);
        var icons = new GameIcons(http, w.Paths, CatalogPolicy.Default, DebugLog.Instance);
        Assert.Equal(png, await icons.GetAsync(World.Game.Icon!, CancellationToken.None));
        Assert.True(File.Exists(icons.CachePath(World.Game.Icon!)));
        // A second instance finds the cached file, returns it, then revalidates; awaiting
        // Revalidated shows that this made the second request.
        var fresh = new GameIcons(http, w.Paths, CatalogPolicy.Default, DebugLog.Instance);
        Assert.Equal(png, await fresh.GetAsync(World.Game.Icon!, CancellationToken.None));
        await fresh.Revalidated;
        Assert.Equal(2, tap.Requests);

        // Another host and plain HTTP give null without any request.
        Assert.Null(await icons.GetAsync("https://elsewhere.example/festa.png", CancellationToken.None));
        Assert.Null(await icons.GetAsync("http://welrenix.dev/icons/festa.png", CancellationToken.None));
        Assert.Equal(2, tap.Requests);
        // A missing icon costs one request. Once it is published, the remembered failure still
        // gives null without asking again, so the count stays at three.
        Assert.Null(await icons.GetAsync("https://welrenix.dev/icons/late.png", CancellationToken.None));
        w.Site.Publisher.Write("icons/late.png", png);
        Assert.Null(await icons.GetAsync("https://welrenix.dev/icons/late.png", CancellationToken.None));
        Assert.Equal(3, tap.Requests);
    }
}
