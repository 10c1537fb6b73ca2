namespace QuameTra.Core;

/// <summary>
/// A log that discards every event, for code that has no log of its own to write to.
/// </summary>
public sealed class DebugLog : ILauncherLog
{
    /// <summary>
    /// Has no state, so one shared instance serves everyone.
    /// </summary>
    public static readonly DebugLog Instance = new();
    public void Warn(string evt, Exception? error = null) { }
}
