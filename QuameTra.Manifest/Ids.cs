/*
 * Holds the compiled patterns and the allowed channel names; a version string must satisfy both
 * its pattern and SafePath.IsSafeRelative.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QuameTra.Manifest
{
    // Grammar and safety checks shared by the signed manifests, so the publish tool
    // and every client apply identical rules to the same strings.
    public static partial class Ids
    {
        public static readonly Regex Game = GameRx();
        /// <summary>
        /// Key ids reuse the game-name grammar through the same Regex instance.
        /// </summary>
        public static readonly Regex Kid = Game;
        public static readonly Regex Version = VersionRx();
        public static readonly Regex Commit = CommitRx();
        public static readonly Regex Sha256Hex = Sha256HexRx();
        public static readonly IReadOnlySet<string> Channels =
            new HashSet<string>(["stable", "beta"], StringComparer.Ordinal);

        public static bool IsVersion(string? v) =>
            v is not null && Version.IsMatch(v) && SafePath.IsSafeRelative(v);

        /// <summary>
        /// Game names are 2 to 32 characters and start with a lowercase letter.
        /// </summary>
        [GeneratedRegex(@"\A[a-z][a-z0-9-]{1,31}\z")] private static partial Regex GameRx();
        /// <summary>
        /// Versions are 1 to 64 characters, with an alphanumeric first and no trailing dot:
        /// "1.0-beta+3" matches, "1.0." does not.
        /// </summary>
        [GeneratedRegex(@"\A[0-9A-Za-z](?:[0-9A-Za-z.+-]{0,62}[0-9A-Za-z+-])?\z")]
        private static partial Regex VersionRx();
        [GeneratedRegex(@"\A[0-9a-f]{7,64}\z")] private static partial Regex CommitRx();
        [GeneratedRegex(@"\A[0-9a-f]{64}\z")] private static partial Regex Sha256HexRx();
    }
}
