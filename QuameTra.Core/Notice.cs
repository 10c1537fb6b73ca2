using System.Globalization;
using System.Text.Json.Nodes;
namespace QuameTra.Core;

/// A notice as the server returns it. The data differ for every type, so they are kept
/// as a JSON node.
public sealed record Notice(string Id, string Type, string From, string FromUsername,
    DateTimeOffset At, JsonObject Data, bool Seen, bool Read)
{
    /// The notice types the client handles on their own.
    public const string FriendRequest = "friend.request", ChatMessage = "chat.message";

    public static Notice? Of(JsonObject o)
    {
        // Both fields must be non-empty; otherwise the whole notice is dropped.
        string? id = FriendsList.Str(o, "id"), type = FriendsList.Str(o, "type");
        // An unparsable time becomes DateTimeOffset.MinValue, and seen or read default to false
        // unless the value is a true boolean.
        return id is not { Length: > 0 } || type is not { Length: > 0 } ? null
            : new Notice(id, type, FriendsList.Str(o, "from"), FriendsList.Str(o, "fromUsername"),
                DateTimeOffset.TryParse(FriendsList.Str(o, "at"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var at) ? at : DateTimeOffset.MinValue,
                o["data"] as JsonObject ?? new(), (o["seen"] as JsonValue)?.TryGetValue<bool>(out var seen) == true && seen,
                (o["read"] as JsonValue)?.TryGetValue<bool>(out var read) == true && read);
    }

    /// The text key of the notice type, with dots replaced by underscores.
    public string TextKey => "notice." + Type.Replace('.', '_');
}

/// Notices in memory: received, marked as seen or read, and already shown
/// as a toast.
public sealed class NoticeInbox
{
    /// How many of the newest notices the memory holds.
    public const int Kept = 200;

    private readonly List<Notice> _notices = [];
    /// <summary>
    /// IDs already shown as a toast; unlike the list, this set is never trimmed.
    /// </summary>
    private readonly HashSet<string> _toasted = new(StringComparer.Ordinal);

    /// <summary>
    /// When false, ToToast returns nothing and records nothing as toasted.
    /// </summary>
    public bool Toasts { get; set; } = true;

    /// The ID of the last notice received; null without notices.
    public string? LastId => _notices.Count == 0 ? null : _notices[^1].Id;

    /// The received notices, newest first.
    public IReadOnlyList<Notice> Newest => [.. _notices.AsEnumerable().Reverse()];

    /// <summary>
    /// Counts over the kept list only, so at most Kept notices are unread.
    /// </summary>
    public int Unread => _notices.Count(n => !n.Read);

    /// The notices from the server's answer (the "notices" array).
    public static IReadOnlyList<Notice> Parse(JsonObject? answer)
    {
        if (answer?["notices"] is not JsonArray all)
        {
            return [];
        }
        // Notices that Notice.Of rejects are skipped without error.
        return [.. all.OfType<JsonObject>().Select(Notice.Of).OfType<Notice>()];
    }

    /// Adds notices at the end, or replaces the one with the same ID;
    /// above Kept it drops the oldest.
    public void Take(IEnumerable<Notice> notices)
    {
        foreach (Notice n in notices)
        {
            // A replacement keeps the old position, so a re-sent notice does not move to the
            // newest end.
            int i = _notices.FindIndex(x => x.Id == n.Id);
            if (i >= 0) _notices[i] = n; else _notices.Add(n);
        }
        if (_notices.Count > Kept)
        {
            // Trimming after the loop removes from the front, which holds the oldest arrivals;
            // with 205 kept it drops the first 5.
            _notices.RemoveRange(0, _notices.Count - Kept);
        }
    }

    /// Marks the notices with the given IDs as seen, and with read also as read.
    public void Mark(IEnumerable<string> ids, bool read)
    {
        // Unknown IDs are ignored; with read false, Read keeps its previous value.
        HashSet<string> set = ids.ToHashSet(StringComparer.Ordinal);
        for (int i = 0; i < _notices.Count; i++)
        {
            if (!set.Contains(_notices[i].Id)) continue;
            _notices[i] = read ? _notices[i] with { Seen = true, Read = true }
                               : _notices[i] with { Seen = true };
        }
    }

    /// Unseen notices not yet shown as a toast; messages from the person
    /// whose chat is open are left out.
    public IReadOnlyList<Notice> ToToast(string? openChat)
    {
        // Materialised before marking, so the returned notices are exactly those newly recorded
        // below.
        List<Notice> fresh = _notices.Where(n =>
            Toasts && !n.Seen && !_toasted.Contains(n.Id)
            && (n.Type != Notice.ChatMessage || openChat is null || n.From != openChat)).ToList();
        foreach (Notice n in fresh)
        {
            // Once recorded, a notice never toasts again, even after being replaced by a later
            // copy with the same ID.
            _toasted.Add(n.Id);
        }
        return fresh;
    }
}
