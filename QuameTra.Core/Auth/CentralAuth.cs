using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace QuameTra.Core.Auth;

/// <summary>Central sign-in for native launchers: PKCE over the system browser, refresh token in the OS
/// keychain, and one guarded refresh per use however many places ask at once.</summary>
public sealed class CentralAuth
{
    /// <summary>The first-party client id. Public: a native app has no secret to keep.</summary>
    public const string ClientId = "quametra";

    public static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(5);

    public const string SecretName = "QuameTra/central-refresh";

    /// <summary>Refresh tokens whose revocation failed, oldest first. Single-use rotation means a refresh
    /// that was never revoked isn't burned, and a later sign-out has to send that one too.</summary>
    public const string PendingRevokeName = "QuameTra/central-revoke-pending";
    private const int MaxPendingRevokes = 8;
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);

    // Nothing this client asks for is bigger than a few hundred bytes; cap the read.
    private const long MaxResponseBytes = 64 * 1024;

    private readonly HttpClient _http;
    private readonly Uri _central;
    private readonly IPlatform _platform;
    private readonly ISecretStore _secrets;
    private readonly Func<DateTimeOffset> _clock;
    private readonly string _lockFile;
    private readonly ILauncherLog _log;
    private readonly AuthTimings _timings;
    private readonly SettingsStore _settings;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TokenSet? _current;

    /// <summary>A rotated refresh that could not be saved. It still revokes on sign-out; without this a
    /// retry would present the one Central already rotated away.</summary>
    private string? _unsavedRefresh;

    /// <summary>What the last token response listed under "pending".</summary>
    public IReadOnlyList<string> Pending { get; private set; } = Array.Empty<string>();

    /// <summary>The settings write that follows signing in. Nobody waits on it; a caller that wants to watch
    /// Central's record catch up can.</summary>
    public Task PendingLanguageReport { get; private set; } = Task.CompletedTask;

    /// <summary><paramref name="central"/> carries its path: a host that points at somebody else's apex is
    /// a parameter here, not a constant in the assembly.</summary>
    public CentralAuth(HttpClient http, Uri central, IPlatform platform, ISecretStore secrets,
                       Func<DateTimeOffset> clock, LauncherPaths paths, ILauncherLog? log = null,
                       AuthTimings? timings = null)
    {
        _timings = timings ?? AuthTimings.Default;
        // Requiring a trailing slash matters because new Uri(base, "oauth/token") replaces the
        // last path segment of a base without one.
        if (central.Scheme != Uri.UriSchemeHttps || !central.AbsoluteUri.EndsWith('/'))
        {
            // Every request path below is relative to this root and refresh tokens travel on it: a
            // plaintext root, or one whose path keeps rewriting host/api, is a config error, not input.
            throw new ArgumentException($"central {central} must be an https root ending in /");
        }
        _http = http;
        _central = central;
        _platform = platform;
        _secrets = secrets;
        _clock = clock;
        // The lock file sits under the shared state directory, so every launcher process using the
        // same paths contends for the same file.
        _lockFile = Path.Combine(paths.State, "locks", "central-auth.lock");
        _settings = new SettingsStore(paths, platform);
        _log = log ?? DebugLog.Instance;
    }

    /// <summary>The most recent outcome. <see cref="AuthProblem.None"/> after success.</summary>
    public AuthProblem LastProblem { get; private set; }

    /// <summary>The host every outcome below comes from or depended on. For a status line, so a stale
    /// message is recognisable as one and not news about a sign-in that just failed.</summary>
    public Uri Central => _central;

    /// <summary>Seconds Central asked to wait, from the last rate-limited response; 0 otherwise.</summary>
    public int RetryAfterSeconds { get; private set; }

    /// <summary>Central's own answer, when it gave one — named rate limits arrive as plain prose.</summary>
    public string? LastMessage { get; private set; }

    /// <summary>Whether signing out can end a session this machine has saved.</summary>
    public bool HasStoredSession => StoredRefresh() != null;

    /// <summary>Drop the held access token without revoking anything. For tests simulating a restart,
    /// where a process kept alive by a test framework isn't allowed to carry state between launches.</summary>
    public void ForgetAccess() => _current = null;

    /// <summary>Every secret this object currently holds. A caller that sends an exception anywhere scrubs
    /// these out first: a fault through the launch endpoint would otherwise have the minted code in it.</summary>
    public IEnumerable<string> KnownSecrets()
    {
        if (_current?.AccessToken is { } t) yield return t;
        if (_unsavedRefresh is { } u) yield return u;
        string? saved = null;
        try { saved = _secrets.Read(SecretName); }
        catch (Exception e) when (e is not OperationCanceledException) { _log.Warn("auth.secret.read.failed", e); }
        if (saved != null) yield return saved;
    }

    /// <summary>
    /// Opens the browser, waits for Central to redirect back, and trades the code for tokens. Null with
    /// <see cref="LastProblem"/> explaining: <see cref="AuthProblem.Cancelled"/> means the window closed or
    /// the wait ran out, which is not a Central refusal.
    /// </summary>
    public async Task<TokenSet?> SignInAsync(CancellationToken ct)
    {
        (string verifier, string challenge) = Pkce.Create();
        string state = Pkce.State();
        using LoopbackListener loopback = LoopbackListener.Start();
        string redirect = loopback.RedirectUri.ToString();

        var authorize = new Uri(_central, "oauth/authorize?" + Query(new()
        {
            ["response_type"] = "code",
            ["client_id"] = ClientId,
            ["redirect_uri"] = redirect,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
            ["state"] = state
        }));
        _platform.OpenUri(authorize.AbsoluteUri);

        string? code;
        try
        {
            // A caller's own token still propagates: cancelled is not a timeout.
            (code, string? error) = await loopback.WaitAsync(state, LoginTimeout, ct);
            // Central's error redirect and a missing code are both reported as a refusal. A
            // timeout is reported as cancellation, and the caller's own cancellation escapes as an
            // exception.
            if (error != null || code is null) return Fail(AuthProblem.Refused);
        }
        catch (TimeoutException)
        {
            return Fail(AuthProblem.Cancelled);
        }

        TokenSet? tokens = await Serialized(ct, async () =>
        {
            // This is read inside the lock, before the exchange rotates anything. Afterwards it is
            // compared with StoredRefresh, so the old session is only revoked when the new token
            // actually replaced it. If the save failed, StoredRefresh returns the unsaved new
            // token, which still differs from the old one.
            string? previous = StoredRefresh();
            TokenSet? fresh = await Token(new()
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirect,
                ["client_id"] = ClientId,
                ["code_verifier"] = verifier
            }, usedRefresh: null);
            // A reauthorization replaces the session it came from. Revoking the old one leaves its redirect
            // unanswered but stops the two pairs — each matching whatever this process last minted — from
            // both working.
            if (fresh != null && previous != null && previous != StoredRefresh()) await RevokeAsync(previous);
            return fresh;
        });
        if (tokens != null) ReportLanguageInBackground();
        return tokens;
    }

    /// <summary>Native password sign-in — the OAuth <c>password</c> grant at the same token endpoint as the
    /// browser flow's code exchange. The same "unknown login, wrong password" answer stays for both
    /// (Central refuses to say which it was).</summary>
    public async Task<TokenSet?> SignInWithPasswordAsync(string login, string password, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password))
        {
            return Fail(AuthProblem.WrongCredentials);
        }
        TokenSet? tokens = await Serialized(ct, async () =>
        {
            // As in the browser flow, this is captured under the lock before the grant, so the
            // comparison after the grant sees whether the stored session changed.
            string? previous = StoredRefresh();
            TokenSet? fresh = await Token(new()
            {
                ["grant_type"] = "password",
                ["client_id"] = ClientId,
                ["username"] = login.Trim(),
                ["password"] = password
            }, usedRefresh: null, passwordGrant: true);
            // The old session is revoked once the new one is in hand: a launcher account that races its own
            // sign-in would otherwise strand a live refresh token that nothing uses.
            if (fresh != null && previous != null && previous != StoredRefresh()) await RevokeAsync(previous);
            return fresh;
        });
        if (tokens != null) ReportLanguageInBackground();
        return tokens;
    }

    /// <summary>Creates a launcher account (native, browserless — the edge enforces and meters it).
    /// CAPTCHA never blocks this path; a launcher that somehow trips it reports it as such.</summary>
    public async Task<RegisterOutcome> RegisterAsync(string username, string email, string password,
        CancellationToken ct)
    {
        LastMessage = null;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_central, "central/register"));
        request.Content = JsonContent(new JsonObject
        {
            ["username"] = username.Trim(),
            ["email"] = email.Trim(),
            ["password"] = password,
            // One language choice for the whole launcher, account included: the verification mail this
            // registration sends goes out in it.
            ["language"] = _settings.Load().Language
        });
        (HttpStatusCode status, JsonObject? body) = await SendAsync(request, ct);
        string? error = body?["error"] is JsonValue e && e.TryGetValue(out string? e2) ? e2 : null;
        LastMessage = body?["message"] is JsonValue m && m.TryGetValue(out string? m2) ? m2 : null;
        switch (status)
        {
            case HttpStatusCode.OK:
                // The endpoint also signs in and mints a session; a launcher signs in through its own
                // flow instead (which persists the session via the same path), so that one is retired
                // at once rather than left dangling.
                if (body?["token"] is JsonValue t && t.TryGetValue(out string? token) && !string.IsNullOrEmpty(token))
                {
                    // The token from the registration response is only used to log out that
                    // session. The result of the logout is ignored, so a failed logout does not
                    // stop the sign-in that follows.
                    using var logout = new HttpRequestMessage(HttpMethod.Post, new Uri(_central, "central/logout"));
                    logout.Headers.Authorization = new("Bearer", token);
                    await SendAsync(logout, ct);
                }

                // Signing in uses the email, not the username. The trimmed value is the same one
                // that registration just accepted.
                return await SignInWithPasswordAsync(email, password, ct) is null
                    ? RegisterOutcome.CreatedSignInFailed
                    : RegisterOutcome.Created;
            case HttpStatusCode.Conflict when error == "emailTaken":
                return RegisterOutcome.EmailTaken;
            case HttpStatusCode.Conflict when error == "usernameTaken":
                return RegisterOutcome.UsernameTaken;
            case HttpStatusCode.TooManyRequests:
                return RegisterOutcome.RateLimited;
            case HttpStatusCode.BadRequest when error == "captchaRequired":
                return RegisterOutcome.WebOnly;
            // Status 0 comes from SendOnceAsync when Central could not be reached, which is not an
            // HTTP status.
            case 0:
                return RegisterOutcome.Unreachable;
            default: return RegisterOutcome.Invalid;
        }
    }

    /// <summary>Next launch ticket, bound to <paramref name="aud"/>; issued with a fresh access token.</summary>
    public async Task<string?> LaunchCodeAsync(string aud, CancellationToken ct)
    {
        TokenSet? tokens = await CurrentAsync(ct);
        if (tokens == null) return null;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_central, "central/launch-code"));
        request.Content = JsonContent(new JsonObject { ["aud"] = aud });
        request.Headers.Authorization = new("Bearer", tokens.AccessToken);
        (HttpStatusCode status, JsonObject? body) = await SendAsync(request, ct);
        if (status != HttpStatusCode.OK)
        {
            return Fail<string>(status == HttpStatusCode.TooManyRequests ? AuthProblem.RateLimited
                : status == HttpStatusCode.Forbidden ? AuthProblem.Refused
                : AuthProblem.Unreachable);
        }
        return body?["code"] is JsonValue c && c.TryGetValue(out string? code) && !string.IsNullOrEmpty(code)
            ? code : null;
    }

    /// <summary>
    /// Central's account view for the signed-in player, or null when there is no usable session.
    /// The caller projects; this stays transport-shaped.
    /// </summary>
    public async Task<JsonObject?> MeAsync(CancellationToken ct)
    {
        TokenSet? tokens = await CurrentAsync(ct);
        if (tokens == null) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_central, "central/me"));
        request.Headers.Authorization = new("Bearer", tokens.AccessToken);
        (HttpStatusCode status, JsonObject? body) = await SendAsync(request, ct);
        return status == HttpStatusCode.OK ? body : null;
    }

    /// <summary>
    /// One authenticated call against Central's own API (GET/POST under its root, bearer from
    /// <see cref="CurrentAsync"/>). Returns the raw status and body so callers own their status/error
    /// mapping; this only owns auth and transport. Null body when the response wasn't JSON; status -1 when
    /// the session wasn't usable, 0 when Central could not be reached.
    /// </summary>
    public async Task<(int Status, JsonObject? Body)> CallAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        TokenSet? tokens = await CurrentAsync(ct);
        // -1 is kept apart from 0 so callers can tell a signed-out session from a network failure.
        if (tokens == null) return (-1, null); // signed out: not transport (0 means unreachable below)
        using var request = new HttpRequestMessage(method, new Uri(_central, path));
        if (body != null) request.Content = JsonContent(body);
        request.Headers.Authorization = new("Bearer", tokens.AccessToken);
        (HttpStatusCode status, JsonObject? json) = await SendAsync(request, ct);
        return ((int)status, json);
    }

    /// <summary>
    /// One authenticated streaming GET against Central's API — the live event feed, whose response headers
    /// must arrive on their own schedule rather than behind the body the way <see cref="CallAsync"/> waits.
    /// Same session and request deadline; the caller owns reading and disposing the result.
    /// </summary>
    public async Task<HttpResponseMessage?> OpenEventsAsync(string path, string? lastEventId, CancellationToken ct)
    {
        TokenSet? tokens = await CurrentAsync(ct);
        if (tokens == null) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_central, path));
        request.Headers.Authorization = new("Bearer", tokens.AccessToken);
        request.Headers.Accept.ParseAdd("text/event-stream");
        if (lastEventId != null) request.Headers.TryAddWithoutValidation("Last-Event-ID", lastEventId);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline only covers getting the headers. Once the response is returned, reading the
        // stream is bounded by the caller's token alone.
        deadline.CancelAfter(_timings.Request);
        HttpResponseMessage? response = null;
        try
        {
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (response.IsSuccessStatusCode) return response;
            // After a 401 the held access token is dropped, so the next CurrentAsync call
            // refreshes instead of reusing it.
            if (response.StatusCode == HttpStatusCode.Unauthorized) ForgetAccess();
            _log.Warn($"auth.events.refused {(int)response.StatusCode}");
        }
        catch (Exception e) when (e is HttpRequestException || (e is OperationCanceledException && !ct.IsCancellationRequested))
        {
            _log.Warn("auth.events.failed", e);
        }
        // Every path that does not hand the response to the caller ends here, so a refused stream
        // is disposed. A successful response is returned undisposed.
        response?.Dispose();
        return null;
    }

    /// <summary>
    /// Ask Central to mail the verification link. True when sent.
    /// </summary>
    public async Task<bool> SendVerificationAsync(CancellationToken ct)
    {
        TokenSet? tokens = await CurrentAsync(ct);
        if (tokens == null) return false;
        using var request = new HttpRequestMessage(HttpMethod.Post,
            new Uri(_central, "central/account/verify-email/send"));
        request.Headers.Authorization = new("Bearer", tokens.AccessToken);
        (HttpStatusCode status, _) = await SendAsync(request, ct);
        return status == HttpStatusCode.OK;
    }

    /// <summary>Record the launcher's language on the Central account, so Central's own transactional mail
    /// goes out in it from then on. True when saved.</summary>
    public async Task<bool> SetLanguageAsync(string language, CancellationToken ct)
    {
        // This check needs no network and skips the request when there is no session at all,
        // before CurrentAsync can record SignedOut.
        if (!Languages.IsSupported(language) || (_current == null && !HasStoredSession)) return false;
        TokenSet? tokens = await CurrentAsync(ct);
        if (tokens == null) return false;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_central, "central/account/language"));
        request.Content = JsonContent(new JsonObject { ["language"] = language });
        request.Headers.Authorization = new("Bearer", tokens.AccessToken);
        HttpStatusCode status = (await SendAsync(request, ct)).Status;
        if (status != HttpStatusCode.OK) _log.Warn($"auth.language.failed {(int)status}");
        return status == HttpStatusCode.OK;
    }

    private void ReportLanguageInBackground()
    {
        // Nobody watches the outcome beyond the log line SetLanguageAsync keeps. The language is read here,
        // at sign-in, not when the background work gets to run.
        string language = _settings.Load().Language;
        PendingLanguageReport = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None is used because nothing waits on this task; only the
                // request deadline bounds it.
                await SetLanguageAsync(language, CancellationToken.None);
            }
            catch (Exception e)
            {
                _log.Warn("auth.language.failed", e);
            }
        });
    }

    private static StringContent JsonContent(JsonObject o) =>
        new StringContent(o.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

    /// <summary>An access token with time to spare — refreshing under the caller if the held one is stale.</summary>
    public async Task<TokenSet?> CurrentAsync(CancellationToken ct)
    {
        TokenSet? held = Fresh();
        if (held != null) return held;
        return await Serialized(ct, async () =>
        {
            // The caller waited for the lock; the one ahead of it may have just refreshed.
            TokenSet? now = Fresh();
            if (now != null) return now;
            string? refresh = StoredRefresh();
            if (refresh == null) return Fail(AuthProblem.SignedOut);
            return await Token(new()
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refresh,
                ["client_id"] = ClientId
            }, refresh);
        });
    }

    /// <summary>Revoke the refresh token and forget it. False only when the lock could not be taken —
    /// forgetting locally happens regardless of the revocation, because a sign-out still signs out.</summary>
    public async Task<bool> SignOutAsync(CancellationToken ct)
    {
        // Whatever happens with the keychain, the held access token stops being offered — a cancelled
        // sign-out must not leave this process authenticating after the caller asked for the opposite.
        _current = null;
        bool done = false;
        await Serialized(ct, async () =>
        {
            // This is cleared again inside the lock, because a refresh that held the lock before
            // this one could have set it after the clear outside.
            _current = null;
            string? refresh = StoredRefresh();
            // The keychain entry is deleted before the revoke is attempted. If the delete throws,
            // done stays false and the refresh token is kept, so sign-out reports a failure
            // instead of claiming it succeeded.
            _secrets.Delete(SecretName);
            _unsavedRefresh = null;
            // Forget first: once the keychain write succeeds this machine is signed out, and must say so.
            done = true;
            LastProblem = AuthProblem.SignedOut;
            // A machine with no stored token has nothing to revoke and counts as revoked. A failed
            // revoke still leaves the machine signed out; it only changes the reported problem to
            // RevokePending.
            bool revoked = refresh == null || await RevokeAsync(refresh);
            if (!revoked) LastProblem = AuthProblem.RevokePending;
            return null;
        }, AuthProblem.SignOutFailed);
        return done;
    }

    /// <summary>Retry any revocations <see cref="SignOutAsync"/> left pending. Rotation is single-use, so a
    /// refresh Central never heard about is not burned and can still end its session.</summary>
    public async Task RetryPendingRevokesAsync(CancellationToken ct)
    {
        await Serialized(ct, async () =>
        {
            List<string> pending = PendingRevokes();
            if (pending.Count == 0) return null;
            // Forgotten before they are retried: one that fails again records itself anew, and one that
            // landed must not be re-sent on every sign-in.
            _secrets.Delete(PendingRevokeName);
            foreach (string refresh in pending)
            {
                await RevokeAsync(refresh);
            }
            return null;
        });
    }

    private async Task<bool> RevokeAsync(string refresh)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_central, "oauth/revoke"))
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["token"] = refresh,
                ["client_id"] = ClientId
            })
        };
        // Revocation ignores the caller's cancellation token. It runs during sign-out cleanup, and
        // a cancelled caller must not stop the session from ending.
        HttpStatusCode status = (await SendAsync(request, CancellationToken.None)).Status;
        if (status == HttpStatusCode.OK) return true;
        // A refresh that was never revoked is not burned until Central sees it: keep it, to try again
        // before signing in afresh.
        _log.Warn($"auth.revoke.failed {(int)status}");
        List<string> pending = PendingRevokes();
        // Duplicates are skipped, so retrying the same token repeatedly cannot fill the capped
        // list.
        if (!pending.Contains(refresh)) pending.Add(refresh);
        try
        {
            // Only the newest MaxPendingRevokes entries are kept. With 8 stored and a 9th failing,
            // the oldest is dropped from the list.
            _secrets.Write(PendingRevokeName, string.Join('\n', pending.TakeLast(MaxPendingRevokes)));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Same for every store failure on this path: it runs beneath the signed-out cleanup, and a
            // throw here would turn "signed out" into a crash.
            _log.Warn("auth.revoke.record.failed", e);
        }
        return false;
    }

    private List<string> PendingRevokes()
    {
        try
        {
            // The list is stored as one secret with newline-separated tokens. RemoveEmptyEntries
            // turns a missing or empty value into an empty list.
            return (_secrets.Read(PendingRevokeName) ?? "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A store that refuses to answer looks empty rather than unavailable: this runs beneath the
            // signed-out cleanup where a throw would be a crash.
            _log.Warn("auth.revoke.read.failed", e);
            return new();
        }
    }

    /// <summary>The refresh token this object holds: one that could not be saved, or the stored one. Callers
    /// take it under the lock, so it cannot be another process's between reading and using it.</summary>
    private string? StoredRefresh()
    {
        if (_unsavedRefresh is { } unsaved) return unsaved;
        try
        {
            return _secrets.Read(SecretName);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A keychain that refuses to read looks like no session rather than an error, which is what
            // every caller already handles. Anything else propagates.
            _log.Warn("auth.secret.read.failed", e);
            return null;
        }
    }

    /// <summary>False when the keychain refused. Callers that have already spent the value use it anyway
    /// and lose the session at the next launch, which is the right trade against signing in twice.</summary>
    private bool Save(string refresh)
    {
        try
        {
            _secrets.Write(SecretName, refresh);
            _unsavedRefresh = null;
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The token has already been rotated. Keep it for this object's lifetime: the next refresh, or
            // a sign-out, still needs the one that is current, otherwise a keychain outage would leave a
            // revocable-by-nobody session behind with nothing on this machine able to find it again.
            _unsavedRefresh = refresh;
            _log.Warn("auth.secret.write.failed", e);
            return false;
        }
    }

    /// <summary>A download link's "root" for the given game and channel. Null when not signed in or the
    /// request failed.</summary>
    public async Task<string?> DownloadRootAsync(string game, string channel, CancellationToken ct)
    {
        // At most one retry, with a fresh access token after a 401.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            TokenSet? tokens = await CurrentAsync(ct);
            if (tokens == null) return null;

            using var request = new HttpRequestMessage(HttpMethod.Get,
                new Uri(_central, "central/download-link?game=" + Uri.EscapeDataString(game)
                                   + "&channel=" + Uri.EscapeDataString(channel)));
            request.Headers.Authorization = new("Bearer", tokens.AccessToken);
            (HttpStatusCode status, JsonObject? body) = await SendAsync(request, ct);
            // Clearing the held token makes the second pass refresh. A second 401 falls through to
            // the failure mapping below, so there are at most two requests.
            if (status == HttpStatusCode.Unauthorized && attempt == 0) { _current = null; continue; }
            if (status != HttpStatusCode.OK)
            {
                return Fail<string>(status == HttpStatusCode.Forbidden ? AuthProblem.Refused : AuthProblem.Unreachable);
            }
            return body?["root"] is JsonValue r && r.TryGetValue(out string? root) ? root : null;
        }
        return null;
    }

    /// <summary>
    /// The token counts as fresh only with more than RefreshMargin left. For example, a token
    /// expiring at 10:05 read at 10:03:30 has 90 seconds left, which is under 2 minutes, so it
    /// returns null and a refresh follows.
    /// </summary>
    private TokenSet? Fresh() => _current is { } t && t.AccessExpires - _clock() > RefreshMargin ? t : null;

    /// <summary>
    /// Runs under the per-launcher lock, cancelled by the caller, or fails the same way every other path in
    /// this class does. The waiting is bounded on purpose: the other holder is the other launcher, and
    /// parking behind it for the life of the process is an even worse answer than making the caller
    /// decide.
    /// </summary>
    private async Task<TokenSet?> Serialized(CancellationToken ct, Func<Task<TokenSet?>> work,
        AuthProblem onLockTimeout = AuthProblem.Unreachable)
    {
        // The in-process gate comes first, so calls in this process queue here and never compete
        // for the file lock. The file lock then serialises this process against other launchers
        // sharing the same state directory. Both are held for the whole of the work, so reading
        // the stored refresh token and rotating it happen as one step.
        await _gate.WaitAsync(ct);
        try
        {
            using FileLock? held = await FileLock.AcquireAsync(_lockFile, _timings.LockWait, ct);
            // A lock wait that runs out returns null without running the work. Callers choose the
            // problem reported here: sign-out passes SignOutFailed, and every other path reports
            // Unreachable.
            if (held == null) return Fail(onLockTimeout);
            // A rotation that could not be saved earlier sits here rather than in the keychain. The
            // current one is the only useful one to find, so the next save does it before this runs.
            if (_unsavedRefresh is { } unsaved && !Save(unsaved))
            {
                LastProblem = AuthProblem.StoreFailed;
            }
            return await work();
        }
        finally
        {
            // Only the gate is released here. The file lock is released when its using declaration
            // disposes it, which happens before this finally runs.
            _gate.Release();
        }
    }

    /// <summary>One call to the token endpoint; stores the rotated refresh token and holds the access token.</summary>
    private async Task<TokenSet?> Token(Dictionary<string, string> form, string? usedRefresh, bool passwordGrant = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_central, "oauth/token"))
        {
            Content = new FormUrlEncodedContent(form)
        };
        (HttpStatusCode status, JsonObject? body) = await SendAsync(request, CancellationToken.None);
        string? error = body?["error"] is JsonValue ev && ev.TryGetValue(out string? e) ? e : null;
        // This is reset on every token response, so a value left over from an earlier rate limit
        // never survives a later answer.
        RetryAfterSeconds = body?["retry_after"] is JsonValue rv && rv.TryGetValue(out int r) ? r : 0;

        // The password grant's invalid_grant is not a spent session: the wrong password, or an account
        // that is not in use — Central answers both alike.
        if (passwordGrant && status == HttpStatusCode.BadRequest && error == "invalid_grant")
        {
            return Fail(AuthProblem.WrongCredentials);
        }
        if (status == HttpStatusCode.BadRequest && error == "invalid_grant")
        {
            // Revalidates once more at the point of concession: if a rotation another process did earlier
            // has already been stored here, that is not a verdict to wipe it over.
            if (usedRefresh != null && StoredRefresh() == usedRefresh)
            {
                // This clears the in-memory copy too. Otherwise StoredRefresh would keep offering
                // the refused token before it ever reads the keychain.
                _unsavedRefresh = null; // never going to spend this one either
                _secrets.Delete(SecretName);
            }
            _current = null;
            return Fail(AuthProblem.SignedOut);
        }
        if (status == HttpStatusCode.TooManyRequests) return Fail(AuthProblem.RateLimited);
        if (status == HttpStatusCode.Locked) return Fail(AuthProblem.Locked);
        if (status != HttpStatusCode.OK || body == null) return Fail(status == 0 ? AuthProblem.Unreachable : AuthProblem.Refused);

        string? access = body["access_token"] is JsonValue a && a.TryGetValue(out string? av) ? av : null;
        string? refresh = body["refresh_token"] is JsonValue r2 && r2.TryGetValue(out string? rv2) ? rv2 : null;
        long? seconds = body["expires_in"] is JsonValue ex && ex.TryGetValue(out long s) ? s : null;
        // An access token, a refresh token and a positive lifetime must all be present before
        // anything is saved or held. A partial answer leaves the stored session untouched.
        if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh) || seconds is not > 0) return Fail(AuthProblem.Refused);

        // Saving happens before the pending list and the held access token are set. A failed save
        // still returns the tokens, with StoreFailed recorded.
        LastProblem = Save(refresh) ? AuthProblem.None : AuthProblem.StoreFailed;
        // Entries that are not strings are dropped, not turned into nulls. Without a pending
        // array, the list is reset to empty rather than kept from an earlier response.
        Pending = body["pending"] is JsonArray pending
            ? new List<string>(pending.Select(n => n is JsonValue v && v.TryGetValue(out string? id) ? id : null)
                .OfType<string>())
            : Array.Empty<string>();
        // The expiry is taken from the local clock at receipt, not from the server. With
        // expires_in 3600 read at 10:00, AccessExpires is 11:00, and Fresh stops returning the
        // token at 10:58.
        return _current = new TokenSet(access, _clock().AddSeconds(seconds.Value));
    }

    /// <summary>
    /// The one place this class turns an HTTP exchange into a status and a JSON body. Status 0 means
    /// Central could not be reached.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonObject? Body)> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        (HttpStatusCode status, JsonObject? body, bool transport) = await SendOnceAsync(request, ct);

        // Logged once per host that answers, so the log says whose answers these were.
        if (status != 0 && _central.Host != _answered)
        {
            _answered = _central.Host;
            _log.Warn("auth.central.host " + _answered);
        }

        return (status, body);
    }

    private string _answered = "";

    private async Task<(HttpStatusCode Status, JsonObject? Body, bool Transport)> SendOnceAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_timings.Request); // SendAsync returns at the headers, so it covers the whole reply
        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, deadline.Token);

            // A declared length over the cap skips the body but keeps the status. A response with
            // no declared length is still bounded by ReadCappedAsync.
            if (response.Content.Headers.ContentLength > MaxResponseBytes)
            {
                return (response.StatusCode, null, false);
            }

            Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            await using (stream.ConfigureAwait(false))
            {
                byte[]? buffer = await HttpDocuments.ReadCappedAsync(stream, MaxResponseBytes, deadline.Token);
                JsonObject? body = null;
                // A body that is not valid JSON, or whose top level is not an object, becomes
                // null. Callers then go by the status alone.
                try { body = buffer is { Length: > 0 } ? JsonNode.Parse(buffer) as JsonObject : null; }
                catch (JsonException) { /* status code carries it */ }
                return (response.StatusCode, body, Transport: false);
            }
        }
        catch (Exception e) when (e is HttpRequestException
            || (e is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // The caller's ct still propagates — cancelled is not a timeout.
            _log.Warn("auth.request.failed " + request.RequestUri?.Host + request.RequestUri?.AbsolutePath, e);
            // A timeout from the linked deadline lands here as status 0. Cancellation from the
            // caller's own token is not caught and propagates.
            return (0, null, e is HttpRequestException);
        }
    }

    private TokenSet? Fail(AuthProblem problem) => Fail<TokenSet>(problem);

    private T? Fail<T>(AuthProblem problem) where T : class
    {
        LastProblem = problem;
        return null;
    }

    private static string Query(Dictionary<string, string> q) =>
        string.Join('&', q.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
}
