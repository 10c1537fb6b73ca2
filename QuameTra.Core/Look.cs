using System.Text.Json.Nodes;
namespace QuameTra.Core;

/// The player's chosen avatar and frame: their IDs and image addresses.
public sealed record LookCard(string AvatarId, string AvatarUrl, string FrameId, string FrameUrl)
{
    /// <summary>
    /// Every field is null, so callers must handle null IDs and URLs before building image paths.
    /// </summary>
    public static readonly LookCard None = new(null, null, null, null);

    public static LookCard Of(JsonObject? o) =>
        o is null ? None : new LookCard(FriendsList.Str(o, "avatarId"), FriendsList.Str(o, "avatarUrl"), FriendsList.Str(o, "frameId"), FriendsList.Str(o, "frameUrl"));
}

/// An item of the avatar and frame catalog.
public sealed record Look(string Id, string Kind, string Unlock, string Small);

/// The player's look, with the IDs of the avatars and frames they may wear.
public sealed record ProfileState(LookCard Card, IReadOnlySet<string> Wearable)
{
    /// <summary>
    /// The wearable set is empty, so nothing counts as wearable when the profile answer is missing.
    /// </summary>
    public static readonly ProfileState None = new(LookCard.None, new HashSet<string>());
}
