namespace QuameTra.Core.Auth;

/// <summary>The service origins and their interactive routes.</summary>
public static class CentralUrls
{
    /// <summary>Accounts, sessions, reset and registration.</summary>
    public static readonly Uri Production = new("https://account.studio.example/");

    /// <summary>The account origin, without a trailing slash.</summary>
    public const string AccountSite = "https://account.studio.example";

    /// <summary>Public studio HTML: links and the support page live here, not under
    /// <see cref="AccountSite"/>.</summary>
    public const string StudioSite = "https://studio.example/";
    /// <summary>
    /// No trailing slash, unlike StudioSite, so appending a path must supply its own leading slash.
    /// </summary>
    public const string LegalSite = "https://studio.example";

    /// <summary>The account page.</summary>
    public const string AccountPage = "https://account.studio.example/account";

    /// <summary>Password reset landing.</summary>
    public const string ResetPage = "https://account.studio.example/reset-password";

    /// <summary>Registration.</summary>
    public const string RegisterPage = "https://account.studio.example/register";

    /// <summary>Terms are a <i>public</i> page on the studio site, not on the account origin.</summary>
    public const string TermsPage = "https://studio.example/legal/terms.tr.html";

    // Only en and de have their own support mailbox and page; every other language
    // falls back to the Turkish ones.

    public static string SupportMail(string language) =>
        language is "en" or "de" ? "support@studio.example" : "destek@studio.example";

    public static string SupportPage(string language) =>
        StudioSite + (language is "en" or "de" ? language : "tr") + "/#support";
}

/// <summary>Access-token material for authenticating account requests.</summary>
public sealed record TokenSet(
    string AccessToken,
    DateTimeOffset AccessExpires
);
