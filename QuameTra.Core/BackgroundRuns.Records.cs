using QuameTra.Manifest;

namespace QuameTra.Core;

public sealed partial class BackgroundRuns
{
    /// <summary>Asks the run to stop through its stop file, and remembers that it asked.</summary>
    private void Stop(string game)
    {
        try { AtomicFile.WriteAllText(StopPath(game), "stop"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("background.stop.failed " + game, ex);
        }
        lock (_running) _asked.Add(game);
    }

    /// <summary>The run's exit: its pid is forgotten and its record written for <see cref="Last"/>.</summary>
    private void Ended(string game, DateTimeOffset window, DateTimeOffset started, int exitCode)
    {
        bool asked;
        lock (_running)
        {
            _running.Remove(game);
            asked = _asked.Contains(game);
        }
        var record = new BackgroundRecord(window, started, DateTimeOffset.UtcNow, exitCode, asked, GameMinutes(ResultPath(game)));
        try { AtomicFile.WriteAllBytes(RecordPath(game), HJson.Serialize(record)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("background.record.failed " + game, ex);
        }
    }
}
