using System.Text.Json.Nodes;
namespace QuameTra.Core;

/// Vybraný avatar a rámeček hráče: jejich ID i adresy obrázků.
public sealed record LookCard(string AvatarId, string AvatarUrl, string FrameId, string FrameUrl)
{
    /// <summary>
    /// Every field is null, so callers must handle null IDs and URLs before building image paths.
    /// </summary>
    public static readonly LookCard None = new(null, null, null, null);

    public static LookCard Of(JsonObject? o) =>
        o is null ? None : new LookCard(FriendsList.Str(o, "avatarId"), FriendsList.Str(o, "avatarUrl"), FriendsList.Str(o, "frameId"), FriendsList.Str(o, "frameUrl"));
}

/// Položka katalogu avatarů a rámečků.
public sealed record Look(string Id, string Kind, string Unlock, string Small);

/// Vzhled hráče spolu s ID avatarů a rámečků, které si může obléknout.
public sealed record ProfileState(LookCard Card, IReadOnlySet<string> Wearable)
{
    /// <summary>
    /// The wearable set is empty, so nothing counts as wearable when the profile answer is missing.
    /// </summary>
    public static readonly ProfileState None = new(LookCard.None, new HashSet<string>());
}
