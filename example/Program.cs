// The libraries' one short example: the stand-in hosts publish one game, and the launcher's
// steps run against them through the real classes, printing what each returned.
using System.Diagnostics;
using System.Text;
using QuameTra.Core;
using QuameTra.Example;
using QuameTra.Manifest;
using QuameTra.Stubs;

await using var standIn = await StandIn.StartAsync();
var game = new CatalogGame("festa-arranjo", new LocalizedText("Festa Arranjo", "Festa Arranjo"),
    new SiteChannel("https://dl.welrenix.dev/festa-arranjo/"), null!, "open",
    new StoreLinks("https://welrenix.dev/festa-arranjo", null, null),
    "https://welrenix.dev/festa-arranjo/news.json", "https://welrenix.dev/festa-arranjo/notes.json");
var now = DateTimeOffset.UtcNow;
standIn.Publisher.Catalog(new CatalogDocument(1, now.AddMinutes(-1), [game]));
standIn.Publisher.Announcements(new AnnouncementsDocument(1, now.AddMinutes(-1), []));
standIn.Publisher.TrustFile();
// Festa.exe is really a shell script, because ExamplePlatform runs games with sh. It echoes
// whatever QUAMETRA_GAME holds in the environment it was started with.
standIn.Publisher.Version("festa-arranjo/", game.Id, "stable", "1.0.0", 1, new Dictionary<string, byte[]>
{
    ["Festa.exe"] = Encoding.UTF8.GetBytes("echo \"Festa Arranjo 1.0.0 is running ($QUAMETRA_GAME)\"\n"),
    ["data/level1.txt"] = Encoding.UTF8.GetBytes("the first level\n"),
});

// A fresh temp folder serves as both local and roaming app data, so each run starts with no cached
// catalog or installs.
var platform = new ExamplePlatform(Directory.CreateTempSubdirectory("quametra-example-").FullName);
var paths = LauncherPaths.Default(platform);
using var http = standIn.Client();

// The client is seeded only with the publisher's root key. The root-signed trust.json then vouches
// for the release key used on the catalog, pointers and manifests.
var catalog = new CatalogClient(http, paths, CatalogUrls.Production, () => DateTimeOffset.UtcNow,
    EmbeddedKeys.InitialTrust(standIn.Publisher.Roots));
var snapshot = await catalog.RefreshAsync(CancellationToken.None);
Console.WriteLine($"Catalog: {string.Join(", ", snapshot!.Catalog.Games.Select(g => g.Id))} (from cache: {snapshot.FromCache})");

var planner = new UpdatePlanner(http, catalog.Trust, () => DateTimeOffset.UtcNow);
var plan = await planner.PlanAsync(game, "stable", null, new PublicReleaseSource(), CancellationToken.None);
Console.WriteLine($"Plan: {plan.Action} {plan.Release?.Manifest.Version}");

var store = new InstallStore(paths, platform);
var installer = new Installer(http, paths, store, platform);
// Games are installed into a separate temp library, apart from the launcher's app data.
var library = Directory.CreateTempSubdirectory("quametra-library-").FullName;
Console.WriteLine($"Install: {await installer.ApplyAsync(game, plan.Release!, library, null, CancellationToken.None)}");

var launched = new GameLauncher(paths, store, platform).PlaySite(game);
Console.WriteLine($"Play: {launched}");
// Started is set only when the launch went through ExamplePlatform.StartProcess. The redirected
// output is read to the end before waiting, so the pipe is drained and the script can exit.
if (platform.Started is { } started)
{
    Console.Write("  the game printed: " + await started.StandardOutput.ReadToEndAsync());
    await started.WaitForExitAsync();
}

// The card reflects what the install store recorded for the game after ApplyAsync, with no update
// flagged and no entitlement.
var card = CardBuilder.Build(game, store.Get(game.Id), null, updateAvailable: false, hasEntitlement: false);
Console.WriteLine($"Card: {card.GameId} {card.Name.En}, copies [{string.Join(", ", card.Copies.Select(c => c.Channel + " " + c.Version))}], " +
    $"buttons [{string.Join(", ", card.Buttons)}]");
