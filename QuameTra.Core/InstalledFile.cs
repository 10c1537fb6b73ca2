namespace QuameTra.Core;

/// <summary>One file as it was actually installed — path is game-root-relative with forward slashes, <see cref="MtimeUtcTicks"/> is <c>DateTime.Ticks</c> (UTC diagnostic tick).</summary>
public sealed record InstalledFile(string Path, long Size, long MtimeUtcTicks, string Sha256);
