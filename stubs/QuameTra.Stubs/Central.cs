// Stand-in for the studio's Central Service: the sign-in and social routes the Core calls, with
// in-memory accounts and state. Entitlements answer unpaid until a caller's own Entitle call.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace QuameTra.Stubs;

public sealed class Central
{
    public sealed class Account(string id, string username, string email, string password, string language)
    {
        public string Id { get; } = id;
        public string Username { get; } = username;
        public string Email { get; } = email;
        public string Password { get; } = password;
        public string Language { get; set; } = language;
        public int VerificationMails { get; set; }
        public bool AppearOffline { get; set; }
        public string? AvatarId { get; set; }
        public string? FrameId { get; set; }
        internal HashSet<string> Sources { get; } = [];
        internal HashSet<string> Friends { get; } = [];
        internal HashSet<string> Incoming { get; } = [];
        internal HashSet<string> Blocked { get; } = [];
        internal Dictionary<string, string> Entitled { get; } = [];
        internal List<JsonObject> Notices { get; } = [];
        internal List<Channel<string>> Streams { get; } = [];
        internal bool Online => Sources.Count > 0 && !AppearOffline;
    }

    private sealed record Message(long Id, string From, string To, string Body, DateTimeOffset Sent);

    private sealed record Grant(Account Account, string Challenge, string Redirect);

    /// <summary>The cosmetics on offer: id, kind, unlock rule, retired.</summary>
    private static readonly (string Id, string Kind, string Unlock, bool Retired)[] Cosmetics =
    [
        ("fox", "avatar", "level:1", false), ("owl", "avatar", "coin", false),
        ("gold", "frame", "level:1", false), ("old", "frame", "level:1", true),
    ];

    private readonly Lock _gate = new();
    private readonly List<Account> _accounts = [];
    private readonly Dictionary<string, Account> _access = [];
    private readonly Dictionary<string, Account> _refresh = [];
    private readonly Dictionary<string, Grant> _codes = [];
    private readonly List<Message> _messages = [];
    private readonly Dictionary<(string Reader, string Other), long> _readUpTo = [];
    private long _sequence;
    private Account? _browser;

    /// <summary>Every report received, as sent.</summary>
    public List<JsonObject> Reports { get; } = [];

    /// <summary>When set, the night window is open from then.</summary>
    public DateTimeOffset? NightFrom { get; set; }

    public Account? Find(string login)
    {
        lock (_gate) return _accounts.FirstOrDefault(a =>
            a.Email.Equals(login, StringComparison.OrdinalIgnoreCase) || a.Username.Equals(login, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>How many live event streams the account has open.</summary>
    public int Listeners(string login)
    {
        lock (_gate) return Find(login)?.Streams.Count ?? 0;
    }

    /// <summary>The account the "browser" is signed in to, which oauth/authorize answers for.</summary>
    public void SignInBrowser(string login) => _browser = Find(login) ?? throw new ArgumentException(login);

    /// <summary>Entitles an account to a game, whose channels live under <paramref name="downloadRoot"/>.</summary>
    public void Entitle(string login, string game, string downloadRoot)
    {
        lock (_gate) (Find(login) ?? throw new ArgumentException(login)).Entitled[game] = downloadRoot;
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/oauth/authorize", (HttpContext c) =>
        {
            var q = c.Request.Query;
            string redirect = q["redirect_uri"]!;
            var to = new UriBuilder(redirect);
            lock (_gate)
            {
                if (_browser is null || q["code_challenge_method"] != "S256") to.Query = "error=access_denied&state=" + Uri.EscapeDataString(q["state"]!);
                else
                {
                    var code = NewToken();
                    _codes[code] = new Grant(_browser, q["code_challenge"]!, redirect);
                    to.Query = "code=" + code + "&state=" + Uri.EscapeDataString(q["state"]!);
                }
            }
            return Results.Redirect(to.Uri.AbsoluteUri);
        });
        app.MapPost("/oauth/token", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            lock (_gate)
            {
                Account? account = null;
                switch ((string?)form["grant_type"])
                {
                    case "authorization_code":
                        if (_codes.Remove((string?)form["code"] ?? "", out var grant) && grant.Redirect == form["redirect_uri"]
                            && Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes((string?)form["code_verifier"] ?? ""))) == grant.Challenge)
                            account = grant.Account;
                        break;
                    case "password":
                        account = Find((string?)form["username"] ?? "") is { } a && a.Password == form["password"] ? a : null;
                        break;
                    case "refresh_token":
                        _refresh.Remove((string?)form["refresh_token"] ?? "", out account);
                        break;
                }
                if (account is null) return Json(new JsonObject { ["error"] = "invalid_grant" }, 400);
                var access = NewToken();
                var refresh = NewToken();
                _access[access] = account;
                _refresh[refresh] = account;
                return Json(new JsonObject
                {
                    ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600, ["token_type"] = "Bearer",
                });
            }
        });
        app.MapPost("/oauth/revoke", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            lock (_gate) _refresh.Remove((string?)form["token"] ?? "");
            return Json(new JsonObject());
        });
        app.MapPost("/central/register", async (HttpContext c) =>
        {
            var body = await JsonNode.ParseAsync(c.Request.Body) as JsonObject;
            string username = Str(body, "username"), email = Str(body, "email"), password = Str(body, "password");
            lock (_gate)
            {
                if (username.Length == 0 || !email.Contains('@') || password.Length < 8)
                    return Json(new JsonObject { ["error"] = "invalid" }, 400);
                if (_accounts.Any(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return Json(new JsonObject { ["error"] = "emailTaken" }, 409);
                if (_accounts.Any(a => a.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
                    return Json(new JsonObject { ["error"] = "usernameTaken" }, 409);
                var account = new Account("acc-" + ++_sequence, username, email, password, Str(body, "language"));
                _accounts.Add(account);
                var token = NewToken();
                _access[token] = account;
                return Json(new JsonObject { ["accountId"] = account.Id, ["token"] = token });
            }
        });
        Route(app, "POST", "/central/logout", (c, me, _) =>
        {
            _access.Remove(Bearer(c)!);
            return Json(new JsonObject());
        });
        Route(app, "GET", "/central/me", (_, me, _) => Json(new JsonObject
        {
            ["accountId"] = me.Id, ["username"] = me.Username, ["email"] = me.Email, ["language"] = me.Language,
        }));
        Route(app, "POST", "/central/launch-code", (_, me, body) =>
            Json(new JsonObject { ["code"] = NewToken(), ["aud"] = Str(body, "aud") }));
        Route(app, "POST", "/central/account/verify-email/send", (_, me, _) =>
        {
            me.VerificationMails++;
            return Json(new JsonObject { ["sent"] = true });
        });
        Route(app, "POST", "/central/account/language", (_, me, body) =>
        {
            if (Str(body, "language") is not ("tr" or "en" or "de")) return Json(new JsonObject { ["error"] = "invalid" }, 400);
            me.Language = Str(body, "language");
            return Json(new JsonObject { ["language"] = me.Language });
        });
        Route(app, "GET", "/central/download-link", (c, me, _) =>
            me.Entitled.TryGetValue(c.Request.Query["game"].ToString(), out var root)
                ? Json(new JsonObject { ["root"] = root + c.Request.Query["channel"] + "/" })
                : Json(new JsonObject { ["error"] = "notEntitled" }, 403));
        Route(app, "POST", "/central/presence", (_, me, body) =>
        {
            var was = me.Online;
            me.Sources.Add(Str(body, "source"));
            if (was != me.Online) PresenceChanged(me);
            return Json(new JsonObject { ["online"] = me.Online });
        });
        Route(app, "DELETE", "/central/presence", (c, me, _) =>
        {
            var was = me.Online;
            me.Sources.Remove(c.Request.Query["source"].ToString());
            if (was != me.Online) PresenceChanged(me);
            return Json(new JsonObject { ["online"] = me.Online });
        });
        Route(app, "GET", "/central/presence", (_, me, _) =>
            Json(new JsonObject { ["online"] = me.Online, ["appearOffline"] = me.AppearOffline }));
        Route(app, "POST", "/central/account/visibility", (_, me, body) =>
        {
            var was = me.Online;
            me.AppearOffline = body?["appearOffline"]?.GetValue<bool>() == true;
            if (was != me.Online) PresenceChanged(me);
            return Json(new JsonObject { ["appearOffline"] = me.AppearOffline });
        });
        Route(app, "GET", "/central/chats", (_, me, _) => Json(new JsonObject
        {
            ["chats"] = new JsonArray([.. _messages.Where(m => m.From == me.Id || m.To == me.Id)
                .GroupBy(m => m.From == me.Id ? m.To : m.From)
                .Select(g => (JsonNode)new JsonObject
                {
                    ["accountId"] = g.Key,
                    ["unread"] = g.Count(m => m.To == me.Id && m.Id > _readUpTo.GetValueOrDefault((me.Id, g.Key))),
                    ["last"] = new JsonObject { ["id"] = g.Max(m => m.Id) },
                })]),
        }));
        Route(app, "GET", "/central/chats/{id}/messages", (c, me, _) =>
        {
            var other = (string)c.GetRouteValue("id")!;
            var after = long.TryParse(c.Request.Query["after"], out var a) ? a : 0;
            return Json(new JsonObject
            {
                ["messages"] = new JsonArray([.. _messages
                    .Where(m => m.Id > after && ((m.From == me.Id && m.To == other) || (m.From == other && m.To == me.Id)))
                    .Select(m => (JsonNode)new JsonObject
                    {
                        ["id"] = m.Id, ["from"] = m.From, ["body"] = m.Body, ["sent"] = m.Sent.ToString("O"),
                    })]),
            });
        });
        Route(app, "POST", "/central/chats/{id}/messages", (c, me, body) =>
        {
            var other = (string)c.GetRouteValue("id")!;
            if (!me.Friends.Contains(other)) return Json(new JsonObject { ["error"] = "notFriends" }, 403);
            var text = Str(body, "body");
            if (text.Length == 0) return Json(new JsonObject { ["error"] = "invalid:message" }, 400);
            var message = new Message(++_sequence, me.Id, other, text, DateTimeOffset.UtcNow);
            _messages.Add(message);
            Notify(ById(other)!, "chat.message", me, new JsonObject { ["id"] = message.Id, ["body"] = text });
            return Json(new JsonObject { ["id"] = message.Id });
        });
        Route(app, "POST", "/central/chats/{id}/read", (c, me, body) =>
        {
            var other = (string)c.GetRouteValue("id")!;
            var upTo = body?["upTo"]?.GetValue<long>() ?? 0;
            _readUpTo[(me.Id, other)] = Math.Max(upTo, _readUpTo.GetValueOrDefault((me.Id, other)));
            return Json(new JsonObject { ["upTo"] = _readUpTo[(me.Id, other)] });
        });
        Route(app, "GET", "/central/friends", (_, me, _) => Json(new JsonObject
        {
            ["friends"] = Rows(me.Friends),
            ["incoming"] = Rows(me.Incoming),
            ["outgoing"] = Rows(_accounts.Where(a => a.Incoming.Contains(me.Id)).Select(a => a.Id)),
            ["blocked"] = Rows(me.Blocked),
        }));
        Route(app, "POST", "/central/friends/requests", (_, me, body) =>
        {
            var them = Find(Str(body, "username"));
            if (Str(body, "username").Length == 0) return Json(new JsonObject { ["error"] = "usernameRequired" }, 400);
            if (them is null || them.Blocked.Contains(me.Id)) return Json(new JsonObject { ["error"] = "notFound" }, 404);
            if (them == me) return Json(new JsonObject { ["error"] = "friendSelf" }, 400);
            if (me.Blocked.Contains(them.Id)) return Json(new JsonObject { ["error"] = "blockedByYou" }, 409);
            if (me.Incoming.Remove(them.Id)) return Befriend(me, them);
            if (!me.Friends.Contains(them.Id) && them.Incoming.Add(me.Id))
                Notify(them, "friend.request", me, new JsonObject());
            return Json(new JsonObject { ["state"] = me.Friends.Contains(them.Id) ? "friends" : "sent" });
        });
        Route(app, "POST", "/central/friends/accept", (_, me, body) =>
            ById(Str(body, "accountId")) is { } them && me.Incoming.Remove(them.Id)
                ? Befriend(me, them) : Json(new JsonObject { ["error"] = "notFound" }, 404));
        Route(app, "POST", "/central/friends/decline", (_, me, body) =>
            me.Incoming.Remove(Str(body, "accountId")) ? Json(new JsonObject { ["state"] = "declined" })
                : Json(new JsonObject { ["error"] = "notFound" }, 404));
        Route(app, "POST", "/central/friends/remove", (_, me, body) =>
            Unfriend(me, Str(body, "accountId")) ? Json(new JsonObject { ["state"] = "removed" })
                : Json(new JsonObject { ["error"] = "notFriends" }, 404));
        Route(app, "POST", "/central/blocks", (_, me, body) =>
        {
            if (ById(Str(body, "accountId")) is not { } them || them == me) return Json(new JsonObject { ["error"] = "notFound" }, 404);
            Unfriend(me, them.Id);
            me.Incoming.Remove(them.Id);
            them.Incoming.Remove(me.Id);
            me.Blocked.Add(them.Id);
            return Json(new JsonObject { ["state"] = "blocked" });
        });
        Route(app, "POST", "/central/blocks/remove", (_, me, body) =>
            me.Blocked.Remove(Str(body, "accountId")) ? Json(new JsonObject { ["state"] = "unblocked" })
                : Json(new JsonObject { ["error"] = "notFound" }, 404));
        Route(app, "GET", "/central/me/profile", (_, me, _) =>
        {
            var profile = Card(me);
            profile["wearable"] = new JsonObject
            {
                ["avatars"] = new JsonArray([.. Wearable("avatar").Select(id => (JsonNode)id)]),
                ["frames"] = new JsonArray([.. Wearable("frame").Select(id => (JsonNode)id)]),
            };
            profile["notify"] = new JsonObject { ["toast"] = true };
            return Json(profile);
        });
        Route(app, "GET", "/central/cosmetics/catalog", (_, _, _) => Json(new JsonObject
        {
            ["items"] = new JsonArray([.. Cosmetics.Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c.Id, ["kind"] = c.Kind, ["unlock"] = c.Unlock, ["retired"] = c.Retired,
                ["image"] = new JsonObject { ["s128"] = ImageUrl(c.Id) },
            })]),
        }));
        foreach (var kind in new[] { "avatar", "frame" })
        {
            Route(app, "PUT", "/central/me/" + kind, (_, me, body) =>
            {
                var id = body?[kind + "Id"]?.GetValue<string>();
                if (string.IsNullOrEmpty(id)) id = null;
                else if (!Wearable(kind).Contains(id)) return Json(new JsonObject { ["error"] = "notWearable" }, 403);
                if (kind == "avatar") me.AvatarId = id; else me.FrameId = id;
                return Json(Card(me));
            });
        }
        Route(app, "GET", "/central/notices", (c, me, _) =>
        {
            var after = c.Request.Query["after"].ToString();
            var from = me.Notices.FindIndex(n => (string?)n["id"] == after) + 1;
            return Json(new JsonObject { ["notices"] = new JsonArray([.. me.Notices.Skip(from).Select(n => n.DeepClone())]) });
        });
        foreach (var mark in new[] { "read", "seen" })
        {
            Route(app, "PATCH", "/central/notices/" + mark, (_, me, body) =>
            {
                var ids = (body?["ids"] as JsonArray ?? []).Select(n => n?.GetValue<string>()).ToHashSet();
                foreach (var n in me.Notices.Where(n => ids.Contains((string?)n["id"])))
                {
                    n["seen"] = true;
                    if (mark == "read") n["read"] = true;
                }
                return Json(new JsonObject { ["marked"] = ids.Count });
            });
        }
        app.MapGet("/central/events", async (HttpContext c) =>
        {
            var me = Caller(c);
            if (me is null) { c.Response.StatusCode = 401; return; }
            var events = Channel.CreateUnbounded<string>();
            lock (_gate) me.Streams.Add(events);
            try
            {
                c.Response.ContentType = "text/event-stream";
                await c.Response.WriteAsync(": connected\n\n", c.RequestAborted);
                await c.Response.Body.FlushAsync(c.RequestAborted);
                await foreach (var frame in events.Reader.ReadAllAsync(c.RequestAborted))
                {
                    await c.Response.WriteAsync(frame, c.RequestAborted);
                    await c.Response.Body.FlushAsync(c.RequestAborted);
                }
            }
            catch (OperationCanceledException) { }
            finally { lock (_gate) me.Streams.Remove(events); }
        });
        Route(app, "POST", "/central/reports", (_, me, body) =>
        {
            Reports.Add(body ?? []);
            return Json(new JsonObject { ["received"] = true });
        });
        app.MapGet("/central/night", () =>
            Json(new JsonObject { ["open"] = NightFrom <= DateTimeOffset.UtcNow, ["from"] = NightFrom?.ToString("O") }));
    }

    /// <summary>An authenticated route: the caller's account and JSON body, under the state lock.</summary>
    private void Route(IEndpointRouteBuilder app, string method, string pattern,
        Func<HttpContext, Account, JsonObject?, IResult> handle)
    {
        app.MapMethods(pattern, [method], async (HttpContext c) =>
        {
            JsonObject? body = null;
            if (c.Request.HasJsonContentType()) body = await JsonNode.ParseAsync(c.Request.Body) as JsonObject;
            lock (_gate) return Caller(c) is { } me ? handle(c, me, body) : Json(new JsonObject { ["error"] = "unauthorized" }, 401);
        });
    }

    private static string? Bearer(HttpContext c) =>
        c.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;

    private Account? Caller(HttpContext c)
    {
        lock (_gate) return Bearer(c) is { } token && _access.TryGetValue(token, out var a) ? a : null;
    }

    private Account? ById(string id) => _accounts.FirstOrDefault(a => a.Id == id);

    private IResult Befriend(Account me, Account them)
    {
        them.Incoming.Remove(me.Id);
        me.Friends.Add(them.Id);
        them.Friends.Add(me.Id);
        return Json(new JsonObject { ["state"] = "friends" });
    }

    private bool Unfriend(Account me, string other) =>
        me.Friends.Remove(other) | (ById(other)?.Friends.Remove(me.Id) ?? false);

    private JsonArray Rows(IEnumerable<string> ids) => new([.. ids.Select(ById).OfType<Account>().Select(a =>
    {
        var row = Card(a);
        row["accountId"] = a.Id;
        row["username"] = a.Username;
        row["presence"] = new JsonObject { ["online"] = a.Online };
        return (JsonNode)row;
    })]);

    private static JsonObject Card(Account a) => new()
    {
        ["avatarId"] = a.AvatarId, ["avatarUrl"] = a.AvatarId is null ? null : ImageUrl(a.AvatarId),
        ["frameId"] = a.FrameId, ["frameUrl"] = a.FrameId is null ? null : ImageUrl(a.FrameId),
    };

    private static IEnumerable<string> Wearable(string kind) =>
        Cosmetics.Where(c => c.Kind == kind && !c.Retired && c.Unlock == "level:1").Select(c => c.Id);

    private static string ImageUrl(string id) => "https://welrenix.dev/cosmetics/" + id + ".png";

    private void Notify(Account to, string type, Account from, JsonObject data)
    {
        var notice = new JsonObject
        {
            ["id"] = "n" + (++_sequence).ToString("D8"), ["type"] = type, ["from"] = from.Id, ["fromUsername"] = from.Username,
            ["at"] = DateTimeOffset.UtcNow.ToString("O"), ["data"] = data, ["seen"] = false, ["read"] = false,
        };
        to.Notices.Add(notice);
        Send(to, "notice", notice);
    }

    private void PresenceChanged(Account who)
    {
        var frame = Card(who);
        frame["accountId"] = who.Id;
        frame["username"] = who.Username;
        frame["presence"] = new JsonObject { ["online"] = who.Online };
        foreach (var friend in who.Friends.Select(ById).OfType<Account>()) Send(friend, "presence", frame);
    }

    private void Send(Account to, string name, JsonObject data)
    {
        var frame = $"id: {++_sequence}\nevent: {name}\ndata: {data.ToJsonString()}\n\n";
        foreach (var stream in to.Streams) stream.Writer.TryWrite(frame);
    }

    private static string Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    private static IResult Json(JsonNode body, int status = 200) =>
        Results.Text(body.ToJsonString(), "application/json", Encoding.UTF8, status);
}
