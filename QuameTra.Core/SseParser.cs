using System.Text;

namespace QuameTra.Core;

/// <summary>
/// One event off the server-sent-events stream — enough of the format for a service that only
/// reports changes: the name the server announced, the data lines, and the replay id.
/// </summary>
public sealed record SseEvent(string Name, string Data, string? Id);

/// <summary>
/// The incremental wire parser, fed one line at a time without the line ending the way
/// <c>StreamReader.ReadLineAsync</c> hands them over. An empty line ends an event; a line starting
/// with a colon is a comment and carries nothing; a line with no colon names a field with an
/// empty value.
/// </summary>
/// <remarks>
/// A multi-line data section is rejoined with newlines, the last id is remembered across
/// dispatches, an <c>id</c> value holding a NUL is ignored (with the previous id remembered), and
/// <c>retry</c> is ignored.
/// </remarks>
public sealed class SseParser
{
    private string _name = "";
    private readonly StringBuilder _data = new();
    private bool _hasData;

    /// <summary>The most recent id the server named.</summary>
    public string? LastId { get; private set; }

    /// <summary>Takes one line (without its ending); <c>null</c> while an event is still open.</summary>
    public SseEvent? Feed(string line)
    {
        if (line.Length == 0)
        {
            // A blank line that closes a section with no data line drops any pending event name
            // too, so a stray name never leaks into the next event.
            if (!_hasData) { _name = ""; return null; }        // an empty section dispatches nothing
            // An event with no event field is dispatched under the default name "message"; the id
            // attached is the last one remembered, even from an earlier event.
            var ev = new SseEvent(_name.Length > 0 ? _name : "message", _data.ToString(), LastId);
            _name = ""; _data.Clear(); _hasData = false;
            return ev;
        }
        if (line[0] == ':') return null;                       // a comment — no payload
        // Only the first colon splits the line, so "data: a:b" yields the value "a:b".
        var colon = line.IndexOf(':');                         // the position of the first ":" in the line
        var field = colon < 0 ? line : line[..colon];          // split the field name from the value
        var value = colon < 0 ? "" : line[(colon + 1)..];
        // Exactly one leading space is dropped: "data:  x" keeps " x".
        if(value.StartsWith(' ')) value = value[1..];

        switch (field)
        {
            case "event": _name = value; break;
            // Each further data line is joined with a newline, so the lines "a" then "b" dispatch
            // as "a\nb" with no trailing newline.
            case "data": if (_hasData) _data.Append('\n'); _data.Append(value); _hasData = true; break;
            // An id holding a NUL leaves the previous id in place; an empty id clears it to the
            // empty string, not to null.
            case "id": if (!value.Contains('\0')) LastId = value; break;
            default: break;                                    // retry: and field names it doesn't know
        }
        return null;
    }
}
