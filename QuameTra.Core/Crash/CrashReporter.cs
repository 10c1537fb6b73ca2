using System.Text.RegularExpressions;

namespace QuameTra.Core.Crash;

/// <summary>
/// Sends one exception to central and says whether it arrived. Nothing is retried;
/// a lost report leaves the caller holding the saved text.
/// </summary>
public sealed partial class CrashReporter(
    HttpClient http,
    Func<Uri> central,
    Func<Task<string?>> accessToken,
    Func<bool> enabled,
    ILauncherLog? log = null,
    Func<IEnumerable<string>>? secrets = null,
    IReadOnlyList<string>? names = null)
{
    private readonly HttpClient _http = http;
    private readonly Func<Uri> _central = central;
    private readonly Func<Task<string?>> _accessToken = accessToken;
    private readonly Func<bool> _enabled = enabled;
    private readonly ILauncherLog? _log = log;
    private readonly Func<IEnumerable<string>>? _secrets = secrets;
    private readonly IReadOnlyList<string>? _names = names;

    public const int MaxTextChars = 4000;

    /// <summary>Bounds the send so a slow network cannot hold up the caller.</summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    /// <summary>True when central accepted the report.</summary>
    public async Task<bool> SendAsync(Exception e, string clientVersion)
    {
        try
        {
            // Every failure, including the enabled check and the token fetch, ends in the catch
            // and returns false, so the caller never sees an exception.
            if (!_enabled()) return false;
            var token = await _accessToken().ConfigureAwait(false);
            if (token is null) return false;

            // The access token is scrubbed along with the known secrets; the pattern
            // rules in Scrub are the backstop for the rest.
            var secrets = new List<string>();
            secrets.AddRange(_secrets?.Invoke() ?? []);
            // The token is added after the caller's secrets so it is scrubbed even if the caller
            // omitted it.
            secrets.Add(token);
            var scrubbed = Scrub(e.ToString(), secrets, _names ?? [Environment.UserName]);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_central(), "central/reports"));
            request.Content = System.Net.Http.Json.JsonContent.Create(
                new { kind = "crash", text = scrubbed[..Math.Min(MaxTextChars, scrubbed.Length)], client = "quametra " + clientVersion });
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // The deadline covers only the HTTP send, not the token fetch before it.
            using var cts = new CancellationTokenSource(Deadline);
            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception failure)
        {
            _log?.Warn("crash.report.failed", failure);
            return false;
        }
    }

    /// <summary>
    /// Removes what this process can name before <see cref="CrashReporter"/> sends anything.
    /// <paramref name="secrets"/> and <paramref name="names"/> are the exact values given in
    /// memory; the remaining rules cover ordinary home paths, e-mail addresses and common
    /// token shapes that the caller could not have enumerated.
    /// </summary>
    public static string Scrub(string text) => Scrub(text, [], [Environment.UserName]);

    /// <summary>Secrets of at least 8 characters are replaced first, then the pattern rules
    /// run, then names longer than one character are replaced wherever they occur.</summary>
    public static string Scrub(string text, IEnumerable<string> secrets, IEnumerable<string> names)
    {
        // Secrets shorter than 8 characters are skipped, so short values are left to the pattern
        // rules.
        foreach (var secret in secrets.Where(s => s.Length >= 8))
            text = text.Replace(secret, "<secret>", StringComparison.Ordinal);
        // Home directories under either separator.
        text = UsersPath().Replace(text, "$1Users$1<user>");
        text = Email().Replace(text, "<email>");
        // Only the value is replaced, so "password: hunter2" becomes "password=<secret>" and loses
        // its original separator.
        text = Credential().Replace(text, "$1=<secret>");
        // This runs after the e-mail and credential rules, so their placeholders are already in
        // place; any unbroken run of 32 or more such characters is replaced, including long
        // hashes.
        text = LongToken().Replace(text, "<token>");
        foreach (var name in names.Where(n => n.Length > 1))
            text = text.Replace(name, "<user>", StringComparison.OrdinalIgnoreCase);
        return text;
    }

    [GeneratedRegex(@"([\\/])Users[\\/][^\\/\r\n""']+", RegexOptions.IgnoreCase)]
    private static partial Regex UsersPath();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    [GeneratedRegex(@"(?i)(bearer|token|refresh_token|access_token|password)[=: ]+\S+")]
    private static partial Regex Credential();

    [GeneratedRegex(@"[A-Za-z0-9+/_=-]{32,}")]
    private static partial Regex LongToken();
}
