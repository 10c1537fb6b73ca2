/*
 * Turns JSON from the friends endpoints into immutable records and translation keys.
 * FriendsAnswer.Key maps a status and response body to a message key, while FriendsList.Parse
 * builds its four lists of FriendEntry rows, and static helpers read message pages and chat
 * summaries, each dropping rows that lack required fields. WithPresence returns a new list with
 * one friend's row rebuilt from a presence frame, and Matching filters friends by name.
 * MembershipTier reads a row's tier, falling back to a boolean vip flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace QuameTra.Core;

/// <summary>
/// Outcome of a friends-endpoint call as a message key, so the front maps it to a translated message.
/// </summary>
public static class FriendsAnswer
{
    /// <summary>
    /// Only these error strings get their own key; any other error, or none, ends as
    /// friends.err.failed.
    /// </summary>
    private static readonly HashSet<string> Known =
    [
        "notFriends", "blocked", "invalid:message", "messageBanned",
        "messageLink", "messageDuplicate", "messageTooFast",
        "notFound", "friendSelf", "usernameRequired",
        "blockedByYou", "friendLimit", "friendLimitTheirs",
        "friendRequestLimit", "blockLimit",
    ];

    public static string Key(int status, JsonObject? body)
    {
        // An absent or non-string error reads as null.
        var error = body?["error"] is JsonValue err && err.TryGetValue<string>(out var e) ? e : null;
        // On 200 only a state of exactly "friends" gives friends.done.friends; a missing or
        // different state gives friends.done.sent, and any error field is ignored.
        if (status == 200)
            return body?["state"] is JsonValue st && st.TryGetValue<string>(out var s) && s == "friends"
                ? "friends.done.friends" : "friends.done.sent";
        // The colon is swapped for a dot, so "invalid:message" becomes
        // "friends.err.invalid.message" and "blocked" becomes "friends.err.blocked".
        return error is not null && Known.Contains(error)
            ? "friends.err." + error.Replace("invalid:", "invalid.", StringComparison.Ordinal)
            : "friends.err.failed";
    }
}

/// <summary>One row: a friend, an incoming request, an outgoing one, or a block.</summary>
public sealed record FriendEntry(
    string AccountId,
    string Username,
    bool Online = false,
    string? Game = null,
    string? Title = null,
    string? Tier = null)
{
    /// The look card, when the row carries one.
    public LookCard Card { get; init; } = LookCard.None;
}

/// The four lists the <c>friends</c> endpoint returns.
public sealed record FriendsList(
    IReadOnlyList<FriendEntry> Friends,
    IReadOnlyList<FriendEntry> Incoming,
    IReadOnlyList<FriendEntry> Outgoing,
    IReadOnlyList<FriendEntry> Blocked)
{
    public static readonly FriendsList Empty = new([], [], [], []);

    public static FriendsList Parse(JsonObject body) => new(
        Rows(body, "friends"),
        Rows(body, "incoming"),
        Rows(body, "outgoing"),
        Rows(body, "blocked"));

    private static List<FriendEntry> Rows(JsonObject body, string key)
    {
        // A missing key or a non-array value gives an empty list; non-object elements and rows
        // with a missing or empty accountId are dropped.
        if (body[key] is not JsonArray arr) return [];
        return arr.OfType<JsonObject>()
            .Where(o => (Str(o, "accountId") ?? "").Length > 0)
            .Select(o => new FriendEntry(
                Str(o, "accountId")!,
                Str(o, "username")!,
                Online: o["presence"] is JsonObject p && p["online"] is JsonValue ov
                        && ov.TryGetValue<bool>(out var on) && on,
                Game: Str(o["presence"] as JsonObject, "game"),
                Title: Str(o["presence"] as JsonObject, "title"),
                Tier: MembershipTier.Of(o)) { Card = LookCard.Of(o) })
            .ToList();
    }

    /// <summary>
    /// Gives null for a null object, a missing key or a non-string value such as a number.
    /// </summary>
    public static string? Str(JsonObject? o, string key)
        => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>A page of messages; rows that don't parse are skipped.</summary>
    public static IReadOnlyList<ChatMessage> Messages(JsonObject? page)
    {
        if (page?["messages"] is not JsonArray arr) return [];
        // Rows for which Message returns null are filtered out by the second OfType.
        return [.. arr.OfType<JsonObject>().Select(Message).OfType<ChatMessage>()];
    }

    /// <summary>
    /// Needs an integer id, string from and body, and a parsable sent time; a missing sent makes
    /// TryParse fail, and a time without an offset is read as UTC.
    /// </summary>
    public static ChatMessage? Message(JsonObject o)
        => o["id"] is JsonValue idv && idv.TryGetValue<long>(out var id)
           && Str(o, "from") is { } from
           && Str(o, "body") is { } body
           && DateTimeOffset.TryParse(Str(o, "sent"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var sent)
            ? new ChatMessage(id, from, body, sent)
            : null;

    /// The chat summaries that carry an account id.
    public static IReadOnlyList<ChatSummary> Chats(JsonObject? body)
    {
        if (body?["chats"] is not JsonArray arr) return [];
        return [.. arr.OfType<JsonObject>()
            .Where(o => (Str(o, "accountId") ?? "").Length > 0)
            .Select(o => new ChatSummary(Str(o, "accountId")!,
                Unread: o["unread"] is JsonValue v && v.TryGetValue<int>(out var u) ? Math.Max(0, u) : 0,
                LastId: o["last"]?["id"] is JsonValue id && id.TryGetValue<long>(out var lid) ? lid : 0))];
    }

    /// <summary>A `presence` frame applied to this list: one friend's row updated, nothing reordered.</summary>
    public FriendsList WithPresence(JsonObject data)
    {
        var id = Str(data, "accountId");
        // Frames with a missing, empty or unknown id return this same instance unchanged.
        if (id is null || id.Length == 0 || Friends.All(f => f.AccountId != id)) return this;
        var p = data["presence"] as JsonObject;
        var online = p?["online"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        var name = Str(data, "username");
        // Order is kept; offline clears game and title, a missing username keeps the old one, but
        // tier and card are always replaced, so a frame without tier sets Tier to null.
        return this with
        {
            Friends = [.. Friends.Select(f => f.AccountId != id ? f : f with
            {
                Online = online,
                Game = online ? Str(p, "game") : null,
                Title = online ? Str(p, "title") : null,
                Username = name ?? f.Username,
                Tier = MembershipTier.Of(data),
                Card = LookCard.Of(data),
            })],
        };
    }

    /// Name substring match; everything when <paramref name="query"/> is blank.
    public IReadOnlyList<FriendEntry> Matching(string? query)
    {
        // Returns the Friends list itself rather than a copy.
        if (string.IsNullOrWhiteSpace(query)) return Friends;
        // The query is trimmed before a case-insensitive match; the null check covers rows parsed
        // without a username.
        return [.. Friends.Where(f => f.Username?.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) == true)];
    }
}

/// <summary>One chat message.</summary>
public sealed record ChatMessage(long Id, string From, string Body, DateTimeOffset Sent);

/// <summary>One chat: how many unread, and its newest message id.</summary>
public sealed record ChatSummary(string AccountId, int Unread, long LastId);

/// <summary>The membership tier a row carries, null when it carries none.</summary>
public static class MembershipTier
{
    public const string Vip = "vip";
    public const string VipPlus = "vipplus";

    /// <summary>
    /// A string tier wins even when vip is true, and it is not checked against the constants below.
    /// </summary>
    public static string? Of(JsonObject? o)
        => o?["tier"] is JsonValue t && t.TryGetValue<string>(out var s) ? s
         : o?["vip"] is JsonValue v && v.TryGetValue<bool>(out var b) && b ? Vip
         : null;

    /// <summary>
    /// Any other tier, including null, has no label.
    /// </summary>
    public static string? Label(string? tier) => tier switch { Vip => "VIP", VipPlus => "VIP+", _ => null };
}
