/*
 * Records for a resolved release and the update plan built around it.
 */
using QuameTra.Manifest;

namespace QuameTra.Core;

public sealed record ReleaseInfo(Uri VersionRoot, GameManifest Manifest, string ManifestEnvelope);

public sealed record UpdatePlan(UpdateAction Action, ReleaseInfo? Release, ManifestVerdict? Refusal);
