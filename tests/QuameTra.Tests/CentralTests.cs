/*
 * Exercises the account client against the Central Service served by the test world: registration,
 * token refresh and rotation, sign-out with revokes that are kept until Central hears them,
 * browser sign-in, entitled downloads, friends, presence and chat, cosmetics, notices, crash
 * reports and the night window. Most async tests start their own World, register accounts through
 * Registered, and read the server's stored state to check what reached it. The last tests feed
 * fixed input straight to the parsers, the scrubber, PKCE and the loopback listener.
 */
using System.Net;
using System.Text.Json.Nodes;
using QuameTra.Core;
using QuameTra.Core.Auth;
using QuameTra.Core.Crash;
using QuameTra.Stubs;

namespace QuameTra.Tests;

public class CentralTests
{
    /// <summary>
    /// Keeps secrets in a dictionary in place of a keychain, so a test can read what the client
    /// stored and make writes and deletes fail on demand.
    /// </summary>
    sealed class MemorySecrets : ISecretStore
    {
        public Dictionary<string, string> Values { get; } = [];
        /// <summary>When set, the keychain refuses every write and delete.</summary>
        public bool Refuses { get; set; }
        public string? Read(string name) => Values.GetValueOrDefault(name);
        /// <summary>
        /// The throw sits in the index expression, which runs before the assignment or removal, so
        /// a refused write or delete leaves Values as it was.
        /// </summary>
        public void Write(string name, string secret) => Values[Refuses ? throw new IOException("keychain") : name] = secret;
        public void Delete(string name) => Values.Remove(Refuses ? throw new IOException("keychain") : name);
    }

    /// <summary>
    /// Builds a client for Central's production address. The clock defaults to the real UTC time
    /// and the HTTP client to the World's. The secret store is the caller's, so a test gives two
    /// clients one session by passing them the same store.
    /// </summary>
    static CentralAuth Auth(World w, MemorySecrets secrets, Func<DateTimeOffset>? clock = null, HttpClient? http = null) =>
        new(http ?? w.Http, CentralUrls.Production, w.Platform, secrets, clock ?? (() => DateTimeOffset.UtcNow), w.Paths);

    /// <summary>
    /// Registers a fresh account whose e-mail and password derive from the name, then waits for the
    /// language report so the account's language has settled before the test goes on.
    /// </summary>
    static async Task<CentralAuth> Registered(World w, string name)
    {
        var auth = Auth(w, new MemorySecrets());
        Assert.Equal(RegisterOutcome.Created, await auth.RegisterAsync(name, name + "@example.com", "password-" + name, CancellationToken.None));
        await auth.PendingLanguageReport;
        return auth;
    }

    /// <summary>
    /// Looks the account's id up in the server's own records; the null-forgiving operator means an
    /// unregistered name fails with a NullReferenceException.
    /// </summary>
    static string Id(World w, string name) => w.Site.Central.Find(name)!.Id;

    [Fact]
    public async Task AccountSignsInRefreshesAndSignsOutWithPendingRevokes()
    {
        await using var w = await World.StartAsync();
        var ct = CancellationToken.None;
        var now = DateTimeOffset.UtcNow;
        var secrets = new MemorySecrets();
        // The clock lambda reads the local now, so moving now later in the test ages the access
        // token without any waiting.
        var auth = Auth(w, secrets, () => now);
        // The username is given with spaces around it, and Find with the bare name later succeeds,
        // so they are trimmed. The next two registrations are refused although their e-mail and
        // username differ only in case from this one.
        Assert.Equal(RegisterOutcome.Created, await auth.RegisterAsync(" ana ", "ana@example.com", "password-1", ct));
        Assert.Equal(RegisterOutcome.EmailTaken, await Auth(w, new()).RegisterAsync("other", "ANA@example.com", "password-1", ct));
        Assert.Equal(RegisterOutcome.UsernameTaken, await Auth(w, new()).RegisterAsync("Ana", "x@example.com", "password-1", ct));
        // The language report runs apart from RegisterAsync, so the stored language is checked
        // only after it finishes.
        await auth.PendingLanguageReport;
        var account = w.Site.Central.Find("ana")!;
        Assert.Equal("en", account.Language);
        Assert.Equal("ana", (string?)(await auth.MeAsync(ct))!["username"]);
        Assert.NotNull(await auth.LaunchCodeAsync("festa-arranjo", ct));
        Assert.True(await auth.SendVerificationAsync(ct));
        Assert.Equal(1, account.VerificationMails);
        Assert.True(await auth.SetLanguageAsync("de", ct));
        // This second language is refused, and the one set before stays in place.
        Assert.False(await auth.SetLanguageAsync("fr", ct));
        Assert.Equal("de", account.Language);

        // An aged access token is refreshed, and the refresh token rotates.
        var refresh = secrets.Read(CentralAuth.SecretName);
        now = now.AddHours(2);
        Assert.NotNull(await auth.MeAsync(ct));
        Assert.NotEqual(refresh, secrets.Read(CentralAuth.SecretName));

        // A wrong password gives null and leaves the reason in LastProblem. The next sign-in
        // passes the username where the first passed the e-mail, so both are accepted as the login
        // name.
        Assert.Null(await auth.SignInWithPasswordAsync("ana@example.com", "wrong", ct));
        Assert.Equal(AuthProblem.WrongCredentials, auth.LastProblem);
        Assert.NotNull(await auth.SignInWithPasswordAsync("ana", "password-1", ct));

        // A revoke Central never hears of is kept, and sent again later.
        var revokeFails = true;
        // The tap answers only the revoke path with 503 while revokeFails is true, and passes
        // every other request on. The lambda reads the local variable, so setting it false later
        // lets the retry through.
        using var flaky = new Tap((req, send) => revokeFails && req.RequestUri!.AbsolutePath == "/oauth/revoke"
            ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)) : send()).Over(w.Site);
        var session = Auth(w, secrets, () => now, flaky);
        // The refresh token stored at this point is the one sign-out must revoke; it is kept to
        // check that it lands in the pending-revoke slot and is dead afterwards.
        var spent = secrets.Read(CentralAuth.SecretName)!;
        Assert.True(await session.SignOutAsync(ct));
        Assert.Equal(AuthProblem.RevokePending, session.LastProblem);
        Assert.False(session.HasStoredSession);
        Assert.Equal(spent, secrets.Read(CentralAuth.PendingRevokeName));
        revokeFails = false;
        await session.RetryPendingRevokesAsync(ct);
        Assert.Null(secrets.Read(CentralAuth.PendingRevokeName));
        // Posts a refresh grant straight to the token endpoint; a 400 answer shows the server no
        // longer accepts that refresh token.
        async Task<HttpStatusCode> Reuse(string refresh) => (await w.Http.PostAsync(new Uri(CentralUrls.Production, "oauth/token"),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh }))).StatusCode;
        Assert.Equal(HttpStatusCode.BadRequest, await Reuse(spent));
        // With the stored session gone, MeAsync gives null and reports SignedOut.
        Assert.Null(await session.MeAsync(ct));
        Assert.Equal(AuthProblem.SignedOut, session.LastProblem);

        // A sign-out the keychain refuses keeps the unsaved refresh token, so a later one still ends it.
        var keychain = new MemorySecrets { Refuses = true };
        // The keychain refuses from the start, yet the sign-in below succeeds, with a refresh
        // token held only in memory. KnownSecrets still lists that token, and the test takes its
        // last entry as it.
        var held = Auth(w, keychain, () => now);
        Assert.NotNull(await held.SignInWithPasswordAsync("ana", "password-1", ct));
        var unsaved = held.KnownSecrets().Last();
        // The sign-out fails at the keychain and rethrows its IOException, yet the session still
        // counts as stored. So the second attempt, after the keychain recovers, can revoke the
        // token, which the 400 on reuse then proves.
        await Assert.ThrowsAsync<IOException>(() => held.SignOutAsync(ct));
        Assert.True(held.HasStoredSession);
        keychain.Refuses = false;
        Assert.True(await held.SignOutAsync(ct));
        Assert.Equal(AuthProblem.SignedOut, held.LastProblem);
        Assert.Equal(HttpStatusCode.BadRequest, await Reuse(unsaved));
    }

    [Fact]
    public async Task BrowserSignInReturnsThroughTheLoopbackListener()
    {
        await using var w = await World.StartAsync();
        await Registered(w, "ana");
        w.Site.Central.SignInBrowser("ana");
        using var browser = new HttpClient();
        // The fake browser runs in the background, so SignInAsync is left waiting on its listener.
        // It fetches the authorize address through the World's client, then follows the Location
        // of that answer with a plain client, which hands the code back to the loopback listener.
        w.Platform.Browser = uri => _ = Task.Run(async () =>
        {
            using var authorize = await w.Http.GetAsync(uri);
            await browser.GetAsync(authorize.Headers.Location);
        });
        var auth = Auth(w, new MemorySecrets());
        Assert.NotNull(await auth.SignInAsync(CancellationToken.None));
        // The single address opened must carry the S256 challenge method.
        Assert.Contains("code_challenge_method=S256", w.Platform.Opened.Single());
        Assert.Equal("ana", (string?)(await auth.MeAsync(CancellationToken.None))!["username"]);
    }

    [Fact]
    public async Task DownloadLinksAnswerOnlyEntitledAccounts()
    {
        await using var w = await World.StartAsync();
        var auth = await Registered(w, "ana");
        var ct = CancellationToken.None;
        // Before any entitlement the download root is refused, so the client answers null with
        // Refused.
        Assert.Null(await auth.DownloadRootAsync(World.Game.Id, "stable", ct));
        Assert.Equal(AuthProblem.Refused, auth.LastProblem);

        // The entitlement names a private download root, and the version is published under that
        // same path, so the files are reached only through the entitled link.
        w.Site.Central.Entitle("ana", World.Game.Id, "https://dl.welrenix.dev/private/festa-arranjo/");
        w.Site.Publisher.Version("private/festa-arranjo/", World.Game.Id, "stable", "1.0.0", 1, World.Files(("Festa.exe", "echo")));
        // The release source asks Central for the root on each call and turns a refused answer
        // into an HttpRequestException.
        var source = new EntitledReleaseSource(async (g, channel, token) =>
            await auth.DownloadRootAsync(g.Id, channel, token) ?? throw new HttpRequestException("no download link"));
        // The planner gets the game with Install set to entitlement and the source above. The
        // version root it reports is the entitled root followed by channel and version, as the
        // expected address shows.
        var plan = await new UpdatePlanner(w.Http, w.Trust, () => DateTimeOffset.UtcNow)
            .PlanAsync(World.Game with { Install = "entitlement" }, "stable", null, source, ct);
        Assert.Equal(UpdateAction.Install, plan.Action);
        Assert.Equal("https://dl.welrenix.dev/private/festa-arranjo/stable/1.0.0/", plan.Release!.VersionRoot.AbsoluteUri);
    }

    [Fact]
    public async Task FriendsRequestAcceptRemoveAndBlock()
    {
        await using var w = await World.StartAsync();
        var ana = new FriendsClient(await Registered(w, "ana"));
        var bo = new FriendsClient(await Registered(w, "bo"));
        var ct = CancellationToken.None;
        // Reduces a status and body pair to a text key, the form the assertions compare.
        string Key((int Status, JsonObject? Body) answer) => FriendsAnswer.Key(answer.Status, answer.Body);

        // The name with spaces still finds the account, and the request shows as incoming on one
        // side and outgoing on the other.
        Assert.Equal("friends.done.sent", Key(await ana.RequestAsync(" bo ", ct)));
        Assert.Equal("ana", (await bo.ListAsync(ct))!.Incoming.Single().Username);
        Assert.Equal("bo", (await ana.ListAsync(ct))!.Outgoing.Single().Username);
        // Accepting takes the requester's account id, not its name, and puts each account in the
        // other's friends list.
        Assert.Equal("friends.done.friends", Key(await bo.ActAsync(FriendAction.Accept, Id(w, "ana"), ct)));
        Assert.Equal("bo", (await ana.ListAsync(ct))!.Friends.Single().Username);
        Assert.Equal("ana", (await bo.ListAsync(ct))!.Friends.Single().Username);

        // Removing a friend answers with the same sent key as a request; a second removal finds no
        // friendship.
        Assert.Equal("friends.done.sent", Key(await ana.ActAsync(FriendAction.Remove, Id(w, "bo"), ct)));
        Assert.Empty((await bo.ListAsync(ct))!.Friends);
        Assert.Equal("friends.err.notFriends", Key(await ana.ActAsync(FriendAction.Remove, Id(w, "bo"), ct)));
        // After the block, a request from the blocked account reads as not found, the blocker's
        // own request gets blockedByYou, and a request to oneself gets friendSelf.
        await ana.ActAsync(FriendAction.Block, Id(w, "bo"), ct);
        Assert.Equal("bo", (await ana.ListAsync(ct))!.Blocked.Single().Username);
        Assert.Equal("friends.err.notFound", Key(await bo.RequestAsync("ana", ct)));
        Assert.Equal("friends.err.blockedByYou", Key(await ana.RequestAsync("bo", ct)));
        Assert.Equal("friends.err.friendSelf", Key(await ana.RequestAsync("ana", ct)));
        await ana.ActAsync(FriendAction.Unblock, Id(w, "bo"), ct);
        Assert.Empty((await ana.ListAsync(ct))!.Blocked);
        // Without a body a 500 maps to the generic failed key; a 400 whose error is
        // invalid:message maps to invalid.message, the colon turned into a dot.
        Assert.Equal("friends.err.failed", FriendsAnswer.Key(500, null));
        Assert.Equal("friends.err.invalid.message", FriendsAnswer.Key(400, new JsonObject { ["error"] = "invalid:message" }));
    }

    [Fact]
    public async Task StreamDeliversAFriendRequestAsItHappens()
    {
        await using var w = await World.StartAsync();
        var ana = await Registered(w, "ana");
        var bo = await Registered(w, "bo");
        // Twenty seconds bound both the wait for the listener and the wait for the event, so a
        // lost event fails the test instead of hanging it.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var received = new TaskCompletionSource<SseEvent>();
        // The stream runs in the background. The poll loop after it waits until the server counts
        // a listener for the receiving account, so the request goes out only once the stream is
        // connected.
        var running = new FriendsStream(bo).RunAsync(_ => { }, e => received.TrySetResult(e), stop.Token);
        while (w.Site.Central.Listeners("bo") == 0) await Task.Delay(20, stop.Token);
        await new FriendsClient(ana).RequestAsync("bo", CancellationToken.None);
        var ev = await received.Task.WaitAsync(stop.Token);
        Assert.Equal("notice", ev.Name);
        // The event data is JSON that Notice.Of reads into a typed notice.
        Assert.Equal(Notice.FriendRequest, Notice.Of((JsonObject)JsonNode.Parse(ev.Data)!)!.Type);
        // Cancelling must end RunAsync with an OperationCanceledException or a subclass of it.
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
    }

    [Fact]
    public async Task PresenceAndChat()
    {
        await using var w = await World.StartAsync();
        var ct = CancellationToken.None;
        var anaAuth = await Registered(w, "ana");
        var boAuth = await Registered(w, "bo");
        // Each side requests the other, which the rest of the test treats as a friendship, since
        // AnaOnline reads the single friend entry.
        await new FriendsClient(anaAuth).RequestAsync("bo", ct);
        await new FriendsClient(boAuth).RequestAsync("ana", ct);
        var ana = new SocialClient(anaAuth);
        var bo = new SocialClient(boAuth);
        // Reads the first account's presence as the second one sees it, through its friends list.
        async Task<bool> AnaOnline() => (await new FriendsClient(boAuth).ListAsync(ct))!.Friends.Single().Online;

        // A heartbeat shows the account online. Appearing offline hides that while the setting
        // holds, and OffAsync takes it offline once the setting is cleared.
        Assert.Equal(200, (await ana.BeatAsync(ct)).Status);
        Assert.True(await AnaOnline());
        Assert.True(await ana.SetAppearOfflineAsync(true, ct));
        Assert.True(await ana.AppearOfflineAsync(ct));
        Assert.False(await AnaOnline());
        await ana.SetAppearOfflineAsync(false, ct);
        await ana.OffAsync(ct);
        Assert.False(await AnaOnline());

        // The id of the first message is kept. MessagesAsync with it returns only the later
        // message, and ReadAsync with an id far past it still clears both unread ones.
        var sent = await ana.SendAsync(Id(w, "bo"), "hi", ct);
        var id = (long)sent.Body!["id"]!;
        await ana.SendAsync(Id(w, "bo"), "there", ct);
        Assert.Equal(["hi", "there"], (await bo.MessagesAsync(Id(w, "ana"), null, ct))!.Select(m => m.Body));
        Assert.Equal("there", (await bo.MessagesAsync(Id(w, "ana"), id, ct))!.Single().Body);
        Assert.Equal(2, (await bo.ChatsAsync(ct))!.Single().Unread);
        await bo.ReadAsync(Id(w, "ana"), id + 1000, ct);
        Assert.Equal(0, (await bo.ChatsAsync(ct))!.Single().Unread);
        // The sender's own messages do not count as unread on its side.
        Assert.Equal(0, (await ana.ChatsAsync(ct))!.Single().Unread);
    }

    [Fact]
    public async Task CosmeticsAndNotices()
    {
        await using var w = await World.StartAsync();
        var ct = CancellationToken.None;
        var ana = await Registered(w, "ana");
        var profile = new ProfileClient(await Registered(w, "bo"));
        // The catalog must list the items in this order, and wearing an item the account may not
        // wear is refused with 403.
        Assert.Equal(["fox", "owl", "gold"], (await profile.CatalogAsync(ct)).Select(l => l.Id));
        Assert.Equal(200, (await profile.WearAsync(Looks.Avatar, "fox", ct)).Status);
        Assert.Equal(403, (await profile.WearAsync(Looks.Avatar, "owl", ct)).Status);
        Assert.Equal(200, (await profile.WearAsync(Looks.Frame, "gold", ct)).Status);
        // The profile call also reports whether there are notices to toast, true here. Passing
        // null as the frame later removes it.
        var (state, toasts) = await profile.ProfileAndNotifyAsync(ct);
        Assert.Equal(("fox", "gold", true), (state!.Card.AvatarId, state.Card.FrameId, toasts));
        Assert.Contains("fox", state.Wearable);
        await profile.WearAsync(Looks.Frame, null, ct);
        Assert.Null((await profile.ProfileAndNotifyAsync(ct)).Profile!.Card.FrameId);

        await new FriendsClient(ana).RequestAsync("bo", ct);
        // The inbox keeps the notices it has taken. ToToast hands a new notice out once and not
        // again, and LastId lets a later fetch ask only for newer ones.
        var inbox = new NoticeInbox();
        inbox.Take((await profile.NoticesAsync(null, ct))!);
        var notice = inbox.Newest.Single();
        Assert.Equal((Notice.FriendRequest, "ana", "notice.friend_request"), (notice.Type, notice.FromUsername, notice.TextKey));
        Assert.Equal([notice], inbox.ToToast(null));
        Assert.Empty(inbox.ToToast(null));
        // Marking with read false sets Seen; marking with read true then sets Read.
        await profile.MarkAsync([notice.Id], read: false, ct);
        Assert.True((await profile.NoticesAsync(null, ct))!.Single().Seen);
        await profile.MarkAsync([notice.Id], read: true, ct);
        Assert.True((await profile.NoticesAsync(null, ct))!.Single().Read);
        Assert.Empty((await profile.NoticesAsync(inbox.LastId, ct))!);
    }

    [Fact]
    public async Task CrashReportsAreScrubbedAndSentOnlyWhenAllowed()
    {
        await using var w = await World.StartAsync();
        var auth = await Registered(w, "ana");
        var token = (await auth.CurrentAsync(CancellationToken.None))!.AccessToken;
        var enabled = true;
        // The reporter reads the address, token, opt-in and known secrets through delegates at
        // send time, so flipping enabled or signing out changes what the next send does.
        var reporter = new CrashReporter(w.Http, () => CentralUrls.Production,
            async () => (await auth.CurrentAsync(CancellationToken.None))?.AccessToken, () => enabled,
            secrets: auth.KnownSecrets, names: ["ana"]);
        // The message holds an e-mail, a home path with the username and the live access token,
        // none of which the stored report may carry.
        var crash = new InvalidOperationException($"failed for ana@example.com at /home/Users/ana/x with {token}");
        Assert.True(await reporter.SendAsync(crash, "1.2.3"));
        var report = w.Site.Central.Reports.Single();
        var text = (string)report["text"]!;
        // The server stores the kind and a client string that carries the version passed in.
        Assert.Equal(("crash", "quametra 1.2.3"), ((string?)report["kind"], (string?)report["client"]));
        Assert.Contains("<email>", text);
        Assert.DoesNotContain(token, text);
        Assert.DoesNotContain("ana", text);

        // A send with reporting off and one after sign-out both return false, and the server keeps
        // only the single earlier report.
        enabled = false;
        Assert.False(await reporter.SendAsync(crash, "1.2.3"));
        enabled = true;
        await auth.SignOutAsync(CancellationToken.None);
        Assert.False(await reporter.SendAsync(crash, "1.2.3"));
        Assert.Single(w.Site.Central.Reports);
    }

    [Fact]
    public async Task NightWindowOpensWhenCentralSaysSo()
    {
        await using var w = await World.StartAsync();
        // Until the server is given a start time, NightOpenAsync gives null; after that it must
        // return exactly that time.
        Assert.Null(await BackgroundRuns.NightOpenAsync(w.Http, CentralUrls.Production, CancellationToken.None));
        var from = new DateTimeOffset(2026, 12, 13, 1, 0, 0, TimeSpan.Zero);
        w.Site.Central.NightFrom = from;
        Assert.Equal(from, await BackgroundRuns.NightOpenAsync(w.Http, CentralUrls.Production, CancellationToken.None));
    }

    [Fact]
    public void SseParserJoinsDataAndKeepsTheLastId()
    {
        var parser = new SseParser();
        // Feed takes one line at a time and gives an event only on the blank line that ends one,
        // so the helper returns the result of the last line.
        SseEvent? Feed(params string[] lines) => lines.Select(parser.Feed).ToList()[^1];
        // The id is stored, the comment and retry lines are skipped, and the two data lines join
        // with a newline. Only the one space after the colon is cut, so the second line keeps its
        // own leading space.
        Assert.Equal(new SseEvent("notice", "a\n b:c", "7"), Feed("id: 7", ": comment", "event: notice", "data: a", "data:  b:c", "retry: 5", ""));
        // A bare data field adds an empty data line. An id holding a NUL is ignored, so the last
        // id 7 carries over, and the name defaults to message.
        Assert.Equal(new SseEvent("message", "", "7"), Feed("data", "id: x\0y", ""));
        // An event with no data gives nothing.
        Assert.Null(Feed("event: lost", ""));
        // A bare id field resets the last id to empty, and data with no space after the colon is
        // taken whole.
        Assert.Equal(new SseEvent("message", "z", ""), Feed("id", "data:z", ""));
    }

    [Fact]
    public void FriendsListParsesRowsAndAppliesPresence()
    {
        var body = (JsonObject)JsonNode.Parse("""
            {"friends": [{"accountId": "a1", "username": "ana", "presence": {"online": true, "game": "festa", "title": "T"}, "vip": true,
                          "avatarId": "fox"},
                         {"accountId": "", "username": "nobody"}, 5],
             "incoming": [{"accountId": "b2", "username": "bo", "tier": "vipplus"}], "blocked": "x"}
            """)!;
        // Parse skips the row with an empty account id and the bare number, and treats a field
        // that is not an array, such as blocked, as empty. vip true reads as the Vip tier, and the
        // vipplus tier labels as VIP+.
        var list = FriendsList.Parse(body);
        var ana = list.Friends.Single();
        Assert.Equal((true, "festa", MembershipTier.Vip, "fox"), (ana.Online, ana.Game, ana.Tier, ana.Card.AvatarId));
        Assert.Equal("VIP+", MembershipTier.Label(list.Incoming.Single().Tier));
        Assert.Empty(list.Outgoing);
        Assert.Empty(list.Blocked);
        // A presence update for a friend replaces online and game, game becoming null when
        // offline, and keeps the username. An update for an account that is not a friend, with no
        // presence, returns the very same list.
        var offline = list.WithPresence((JsonObject)JsonNode.Parse("""{"accountId": "a1", "presence": {"online": false, "game": "g"}}""")!);
        Assert.Equal((false, null, "ana", null), (offline.Friends[0].Online, offline.Friends[0].Game, offline.Friends[0].Username, offline.Friends[0].Tier));
        Assert.Same(list, list.WithPresence(new JsonObject { ["accountId"] = "b2" }));
        // Matching trims the query and ignores case.
        Assert.Equal([ana], list.Matching(" AN "));
    }

    [Fact]
    public void LooksKeepLiveCatalogItemsAndNameTheirLocks()
    {
        var answer = (JsonObject)JsonNode.Parse("""
            {"items": [{"id": "fox", "kind": "avatar", "unlock": "level:5", "image": {"s128": "u"}},
                       {"id": "old", "kind": "frame", "retired": true}, {"id": "hat", "kind": "hat"}, {"kind": "frame"}]}
            """)!;
        // Only the first item survives: the retired one, the unknown hat kind and the item with no
        // id are dropped, and the s128 image becomes the look's image.
        Assert.Equal([new Look("fox", "avatar", "level:5", "u")], Looks.Catalog(answer));
        // Lock splits a level rule into a text key and its number. Subscription and purchase rules
        // get keys with no argument, and anything else falls to other.
        Assert.Equal(("profile.lock.level", "5"), Looks.Lock("level:5"));
        Assert.Equal(("profile.lock.subPlus", (string?)null), Looks.Lock("sub:plus"));
        Assert.Equal(("profile.lock.purchase", (string?)null), Looks.Lock("purchase:x"));
        Assert.Equal(("profile.lock.other", (string?)null), Looks.Lock("Coin"));
    }

    [Fact]
    public void ScrubRemovesSecretsPathsMailsCredentialsAndNames()
    {
        // The longer listed secret becomes <secret>, and the user folder and the trailing
        // whole-word name become <user> despite the different case. The mail becomes <email>, the
        // password pair keeps its word and masks the value, and the forty-letter run becomes
        // <token>. The six-character listed secret stays, and the one-letter name changes none of
        // the words containing that letter.
        var text = CrashReporter.Scrub(
            "secret12 at C:\\Users\\Ana\\x mail ana@x.dev password: hunter2 " + new string('a', 40) + " short1 ana",
            ["secret12", "short1"], ["ana", "a"]);
        Assert.Equal("<secret> at C:\\Users\\<user>\\x mail <email> password=<secret> <token> short1 <user>", text);
    }

    [Fact]
    public void PkceVerifierAndChallengeAreUrlSafe()
    {
        // 43 characters is unpadded Base64url of 32 bytes, the size of a SHA-256 hash, and 22 is
        // that of 16 bytes. The challenge must equal the Base64url SHA-256 of the verifier's ASCII
        // bytes.
        var (verifier, challenge) = Pkce.Create();
        Assert.Equal((43, 43, 22), (verifier.Length, challenge.Length, Pkce.State().Length));
        Assert.Matches("^[A-Za-z0-9_-]+$", verifier + challenge);
        Assert.Equal(System.Buffers.Text.Base64Url.EncodeToString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.ASCII.GetBytes(verifier))), challenge);
        // These three bytes give +//8 in standard Base64; the result must use - and _ in place of
        // + and /, and needs no padding since three bytes fill four characters exactly.
        Assert.Equal("-__8", Pkce.Base64Url([0xFB, 0xFF, 0xFC]));
    }

    [Fact]
    public async Task LoopbackListenerRefusesAWrongState()
    {
        // The listener answers the browser itself. A wrong state gets 400 without ending the wait,
        // another path gets 404, and the right state gets 200 and completes the wait with its code
        // and null as the second value.
        using var listener = LoopbackListener.Start();
        var wait = listener.WaitAsync("right", TimeSpan.FromSeconds(10), CancellationToken.None);
        using var browser = new HttpClient();
        var wrong = await browser.GetAsync(listener.RedirectUri + "?code=c1&state=wrong");
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync(new Uri(listener.RedirectUri, "/other?state=right"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync(listener.RedirectUri + "?code=c2&state=right")).StatusCode);
        Assert.Equal(("c2", (string?)null), await wait);
    }
}
