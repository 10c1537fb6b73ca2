using System.Net.Http;
using System.Text.Json.Nodes;
using QuameTra.Core.Auth;

namespace QuameTra.Core;

/// <summary>
/// Presence and direct messages at the Central Service: the presence beacon that keeps the
/// caller online while the launcher runs, and the friend-to-friend direct message with its read
/// receipts. A refusal is a status and a body, never a thrown error.
/// </summary>
/// <remarks>
/// Every call runs through <see cref="CentralAuth.CallAsync"/>.
/// </remarks>
public sealed class SocialClient
{
    /// <summary>How often the beacon is sent.</summary>
    public static readonly TimeSpan BeatEvery = TimeSpan.FromSeconds(30);

    /// <summary>The source the desktop app announces itself as.</summary>
    public const string Source = "quametra";

    private readonly CentralAuth _auth;

    /// <summary>
    /// This client is stateless beyond the shared auth instance, so one instance may serve the
    /// beacon loop and the chat views at once.
    /// </summary>
    public SocialClient(CentralAuth auth) => _auth = auth;

    /// <summary>
    /// Announces the caller's presence and hands back the status and body the service answered.
    /// </summary>
    public Task<(int Status, JsonObject? Body)> BeatAsync(CancellationToken ct) =>
        _auth.CallAsync(HttpMethod.Post, "central/presence",
            new JsonObject { ["source"] = Source }, ct);

    /// <summary>
    /// Withdraws the presence announced under <see cref="Source"/>.
    /// </summary>
    public Task<(int Status, JsonObject? Body)> OffAsync(CancellationToken ct) =>
        _auth.CallAsync(HttpMethod.Delete, "central/presence?source=" + Source, null, ct);

    /// <summary>
    /// Whether the caller shows offline despite a running launcher. <c>null</c> when the status
    /// or the answer doesn't come back.
    /// </summary>
    public async Task<bool?> AppearOfflineAsync(CancellationToken ct)
    {
        var (status, body) = await _auth.CallAsync(HttpMethod.Get, "central/presence", null, ct);
        // A 200 alone isn't enough: the field must be present and hold a JSON boolean, otherwise
        // the answer is treated as unknown (null) rather than as false.
        return status == 200 && body?["appearOffline"] is JsonValue v && v.TryGetValue<bool>(out var offline)
            ? offline
            : null;
    }

    /// <summary>Sets whether the caller appears offline; <c>true</c> when the service answered 200.</summary>
    public async Task<bool> SetAppearOfflineAsync(bool hidden, CancellationToken ct)
    {
        // The answer body is discarded; only the status decides success, so a 204 or any other 2xx
        // counts as a failure here.
        var (status, _) = await _auth.CallAsync(
            HttpMethod.Post, "central/account/visibility",
            new JsonObject { ["appearOffline"] = hidden }, ct);
        return status == 200;
    }

    /// <summary>
    /// The caller's conversations; <c>null</c> when the call doesn't answer.
    /// </summary>
    public async Task<IReadOnlyList<ChatSummary>?> ChatsAsync(CancellationToken ct)
    {
        var (status, body) = await _auth.CallAsync(HttpMethod.Get, "central/chats", null, ct);
        // Unlike the friends list, a 200 with a null body is still handed to the parser rather
        // than turned into null here.
        return status == 200 ? FriendsList.Chats(body) : null;
    }

    /// <summary>
    /// The messages between the caller and <paramref name="other"/>. With
    /// <paramref name="after"/>, only those after that sequence number. <c>null</c> when the
    /// call doesn't answer.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>?> MessagesAsync(
        string other, long? after, CancellationToken ct)
    {
        // The other party's id is escaped so a value holding a slash or a question mark can't
        // change the route; with after = 41 the query becomes "?after=41", and without it no query
        // string is added.
        var (status, body) = await _auth.CallAsync(HttpMethod.Get,
            "central/chats/" + Uri.EscapeDataString(other) + "/messages"
            + (after is { } seq ? "?after=" + seq : ""), null, ct);
        // A non-200 yields null, so null means the call didn't answer, distinct from an empty
        // conversation.
        return status == 200 ? FriendsList.Messages(body) : null;
    }

    /// <summary>
    /// Sends <paramref name="body"/> to <paramref name="other"/>; the status and the body report
    /// what the service answered.
    /// </summary>
    public Task<(int Status, JsonObject? Body)> SendAsync(string other, string body, CancellationToken ct) =>
        _auth.CallAsync(HttpMethod.Post,
            "central/chats/" + Uri.EscapeDataString(other) + "/messages",
            new JsonObject { ["body"] = body }, ct);

    /// <summary>
    /// Marks that <paramref name="other"/>'s messages up to <paramref name="upTo"/> were read.
    /// </summary>
    public Task<(int Status, JsonObject? Body)> ReadAsync(string other, long upTo, CancellationToken ct) =>
        _auth.CallAsync(HttpMethod.Post,
            "central/chats/" + Uri.EscapeDataString(other) + "/read",
            new JsonObject { ["upTo"] = upTo }, ct);
}
