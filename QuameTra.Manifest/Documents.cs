/*
 * Define two immutable document records: a full game manifest carrying its file list, and a
 * smaller channel pointer that names one manifest by a hex digest string.
 */
using System;
using System.Collections.Generic;

namespace QuameTra.Manifest
{
    public sealed record GameManifest(
        int Schema,
        string Game,
        string Channel,
        string Version,
        string Commit,
        long Build,
        DateTimeOffset Issued,
        DateTimeOffset Expires,
        int BlockSize,
        IReadOnlyList<ManifestFile> Files,
        LocalizedText? Notes = null);

    /// <summary>
    /// It repeats the manifest's identity and validity-window fields, but not Files, BlockSize or
    /// Notes.
    /// </summary>
    public sealed record ChannelPointer(
        int Schema,
        string Game,
        string Channel,
        string Version,
        long Build,
        string ManifestSha256,
        DateTimeOffset Issued,
        DateTimeOffset Expires);
}
