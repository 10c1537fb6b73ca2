using System;
using System.Collections.Generic;

namespace QuameTra.Core;

/// <summary>The installed state of one (game, channel): what the launcher believes is on disk, derived from the <b>signed</b> manifest and re-verified against the bytes regardless.</summary>
public sealed record InstalledGame(
    string Game,
    string Channel,
    string Version,
    long Build,
    string InstallDir,
    string ManifestEnvelope,
    IReadOnlyList<InstalledFile> Files,
    DateTimeOffset? LastFullCheck,
    string? PreviousDir,
    bool Adopted = false);
