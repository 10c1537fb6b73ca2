using System.Net.Http;
using System.Text.Json.Nodes;
using QuameTra.Core.Auth;

namespace QuameTra.Core;

/// <summary>
/// The Central Service account's friends: the list, the requests and the actions on one friend.
/// A refusal arrives as a status and a body, never a thrown error.
/// </summary>
/// <remarks>
/// All three calls run through <see cref="CentralAuth.CallAsync"/>.
/// </remarks>
public sealed class FriendsClient
{
    private readonly CentralAuth _auth;

    /// <summary>
    /// The client holds no state of its own; every call, and whatever identifies the caller, goes
    /// through the shared auth instance.
    /// </summary>
    public FriendsClient(CentralAuth auth) => _auth = auth;

    /// <summary>The caller's accepted friends; <c>null</c> when the call doesn't answer.</summary>
    public async Task<FriendsList?> ListAsync(CancellationToken ct)
    {
        // No body is sent on this GET; the list comes back in the answer.
        var (status, body) = await _auth.CallAsync(HttpMethod.Get, "central/friends", null, ct);
        // Only a 200 with a body is parsed; any other status, or an empty answer, collapses to
        // null, so a caller can't tell a refusal from a dropped call here.
        return status == 200 && body is not null ? FriendsList.Parse(body) : null;
    }

    /// <summary>
    /// Sends a friend request to the account with this username. The status reports what
    /// happened, and the body carries the service's answer.
    /// </summary>
    public Task<(int Status, JsonObject? Body)> RequestAsync(string username, CancellationToken ct) =>
        _auth.CallAsync(HttpMethod.Post, "central/friends/requests",
            new JsonObject { ["username"] = username.Trim() }, ct);

    /// <summary>Applies <paramref name="action"/> to the account with this id.</summary>
    public Task<(int Status, JsonObject? Body)> ActAsync(
        FriendAction action, string accountId, CancellationToken ct) =>
        _auth.CallAsync(HttpMethod.Post, Path(action), new JsonObject { ["accountId"] = accountId }, ct);

    /// <summary>The route for an action; the account goes in the body.</summary>
    public static string Path(FriendAction action) => action switch
    {
        FriendAction.Accept => "central/friends/accept",
        FriendAction.Decline => "central/friends/decline",
        FriendAction.Remove => "central/friends/remove",
        FriendAction.Block => "central/blocks",
        _ => "central/blocks/remove",
    };
}
