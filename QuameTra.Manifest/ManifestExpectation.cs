namespace QuameTra.Manifest
{
    // What the caller expects before trust is granted: which game and channel, and —
    // from InstalledBuild on — that versions only ever move forward.
    public sealed record ManifestExpectation(string Game, string Channel, long? InstalledBuild);
}
