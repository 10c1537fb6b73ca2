/*
 * Immutable progress report naming a file, its byte counts and a phase, which defaults to
 * Downloading.
 */
namespace QuameTra.Core;

public sealed record InstallProgress(
    string File, long BytesDone, long BytesTotal,
    InstallPhase Phase = InstallPhase.Downloading);
