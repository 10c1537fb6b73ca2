using System.Text.Json.Nodes;
namespace QuameTra.Core;

/// The avatar and frame catalog and the player's look, read from the server's answers.
public static class Looks
{
    /// <summary>
    /// Catalog keeps only items whose kind is exactly one of these two strings.
    /// </summary>
    public const string Avatar = "avatar", Frame = "frame";

    /// Avatars and frames from the catalog answer, without retired items.
    public static IReadOnlyList<Look> Catalog(JsonObject? answer) =>
        answer?["items"] is not JsonArray items ? [] : [.. items.OfType<JsonObject>()
            .Where(o => (o["retired"] as JsonValue)?.TryGetValue<bool>(out var r) != true || !r)
            .Where(o => FriendsList.Str(o, "id") is { Length: > 0 }
                && FriendsList.Str(o, "kind") is Avatar or Frame)
            .Select(o => new Look(FriendsList.Str(o, "id")!, FriendsList.Str(o, "kind")!,
                FriendsList.Str(o, "unlock") ?? "", FriendsList.Str(o["image"] as JsonObject, "s128") ?? ""))];

    /// The chosen look and the IDs of the wearable avatars and frames.
    public static ProfileState Profile(JsonObject? answer)
    {
        // A missing answer gives the shared empty state rather than a fresh object.
        if (answer is null) return ProfileState.None;
        // Avatar and frame IDs share one set, so an ID present in both lists is stored once.
        var wearable = new HashSet<string>(StringComparer.Ordinal);
        foreach (string kind in new[] { "avatars", "frames" })
            if (answer["wearable"]?[kind] is JsonArray ids)
                foreach (var v in ids.OfType<JsonValue>())
                    if (v.TryGetValue<string>(out var id) && id is not null) wearable.Add(id);
        // The card is read from the top level of the answer, beside the wearable lists.
        return new ProfileState(LookCard.Of(answer), wearable);
    }

    /// What an item is locked behind, as a text key and its argument.
    public static (string Key, string? Argument) Lock(string unlock) => unlock switch
    {
        var u when u.StartsWith("level:", StringComparison.Ordinal) =>
            ("profile.lock.level", u[6..]),
        "coin" => ("profile.lock.coin", null),
        "sub:all" => ("profile.lock.sub", null),
        "sub:plus" => ("profile.lock.subPlus", null),
        var u when u.StartsWith("purchase:", StringComparison.Ordinal) =>
            ("profile.lock.purchase", null),
        _ => ("profile.lock.other", null),
    };
}
