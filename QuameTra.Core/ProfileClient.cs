/*
 * Wraps signed-in central calls for cosmetics and notices, each going through
 * CentralAuth.CallAsync. The read calls turn any non-200 status into null or an empty list, while
 * the write calls return the raw status and body.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using QuameTra.Core.Auth;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>
/// Cosmetics + notices for the signed-in player.
/// </summary>
public sealed class ProfileClient(CentralAuth auth)
{
    public async Task<(ProfileState? Profile, bool? Toasts)> ProfileAndNotifyAsync(CancellationToken ct)
    {
        var (status, body) = await auth.CallAsync(HttpMethod.Get, "central/me/profile", null, ct);
        if (status != 200) return (null, null); // unreachable, or signed out
        // Toasts is also null when the profile has no notify.toast value or that value is not a
        // boolean.
        return (Looks.Profile(body), ToastsOf(body));
    }

    public async Task<IReadOnlyList<Look>> CatalogAsync(CancellationToken ct)
    {
        var (status, body) = await auth.CallAsync(HttpMethod.Get, "central/cosmetics/catalog", null, ct);
        return status == 200 ? Looks.Catalog(body) : [];
    }

    // A null id takes it off.
    public Task<(int Status, JsonObject? Body)> WearAsync(string kind, string? id, CancellationToken ct) =>
        auth.CallAsync(HttpMethod.Put, "central/me/" + kind,
            new JsonObject { [kind + "Id"] = kind == "frame" ? id ?? "" : id }, ct);

    /// <summary>Null when signed out or unreachable.</summary>
    public async Task<IReadOnlyList<Notice>?> NoticesAsync(string? after, CancellationToken ct)
    {
        // The after cursor is added, URL-escaped, only when it is non-empty, so null and "" both
        // fetch without it.
        var (status, body) = await auth.CallAsync(HttpMethod.Get,
            "central/notices" + (after is { Length: > 0 } ? "?after=" + Uri.EscapeDataString(after) : ""), null, ct);
        return status == 200 ? NoticeInbox.Parse(body) : null;
    }

    /// <summary>
    /// When read is true this uses the read endpoint, otherwise the seen endpoint; the ids go in
    /// the body as a JSON string array.
    /// </summary>
    public Task<(int Status, JsonObject? Body)> MarkAsync(IReadOnlyCollection<string> ids, bool read, CancellationToken ct) =>
        auth.CallAsync(new HttpMethod("PATCH"), read ? "central/notices/read" : "central/notices/seen",
            new JsonObject { ["ids"] = new JsonArray([.. ids.Select(i => (JsonNode)i)]) }, ct);

    /// <summary>`null` when the profile holds no toast setting.</summary>
    public static bool? ToastsOf(JsonObject? profile) => profile?["notify"]?["toast"] is JsonValue v && v.TryGetValue(out bool b) ? b : null;
}
