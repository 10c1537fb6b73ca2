using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>
/// Which kind of update this is.
/// </summary>
public enum UpdateAction
{
    /// <summary>Already on the newest build.</summary>
    None,
    /// <summary>Not installed; no signed release object has been applied yet.</summary>
    Install,
    /// <summary>Installed but behind the newest build.</summary>
    Update,
    /// <summary>The signed manifest for this build has not been published.</summary>
    NotPublished,
    /// <summary>The release source could not be reached.</summary>
    Unreachable,
    /// <summary>The signed pointer or manifest failed verification.</summary>
    Refused,
}

/// <summary>
/// Changes-only update planning: compares the installed channel, build and version with
/// the signed pointer and fetches no manifest once they are identical.
/// </summary>
public sealed class UpdatePlanner
{
    private readonly HttpClient _http;
    private readonly TrustStore _trust;
    private readonly Func<DateTimeOffset> _clock;

    public UpdatePlanner(HttpClient http, TrustStore trust, Func<DateTimeOffset> clock)
    {
        _http = http;
        _trust = trust;
        _clock = clock;
    }

    /// <summary>
    /// A network failure is delivered as a plan awaited by the caller — not thrown
    /// into the event loop as an exception the shell can't see.
    /// <para>
    /// Only <see cref="HttpRequestException"/> and <see cref="TimeoutException"/> are
    /// translated: they mean "can't reach the network". A cancellation means the
    /// caller withdrew the request, which must propagate rather than being reported
    /// as an outage.
    /// </para>
    /// </summary>
    public async Task<UpdatePlan> PlanAsync(
        CatalogGame game, string channel, InstalledGame? installed, IReleaseSource source, CancellationToken ct)
    {
        try
        {
            return await FetchAsync(game, channel, installed, source, ct);
        }
        catch (Exception e)
            when (e is HttpRequestException or TimeoutException
               || (e is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return new UpdatePlan(UpdateAction.Unreachable, null, null);
        }
    }

    /// <summary>
    /// The pointer is verified and compared with the installed state before the
    /// release manifest is fetched.
    /// </summary>
    private async Task<UpdatePlan> FetchAsync(
        CatalogGame game, string channel, InstalledGame? installed, IReleaseSource source, CancellationToken ct)
    {
        // installed?.Build is passed as the expected build, so a fresh install verifies with no
        // build to compare against.
        var expect = new ManifestExpectation(game.Id, channel, installed?.Build);
        var channelRoot = await source.ChannelRootAsync(game, channel, ct);

        var pointerBytes = await HttpDocuments.GetCappedAsync(_http, new(channelRoot, "latest.json"), ct);
        // A missing pointer means nothing is published on this channel yet, so it is not treated
        // as a refusal.
        if (pointerBytes is null) return new(UpdateAction.NotPublished, null, null);
        var (verdict, pointer) = ManifestVerifier.VerifyPointer(pointerBytes, _trust, expect, _clock());
        if (verdict is not ManifestVerdict.Valid) return Refused(verdict);

        // All three of channel, build and version must match; a channel switch to the same build
        // still fetches and verifies the other channel's manifest.
        if (installed is not null
            && installed.Channel == channel
            && installed.Build == pointer.Build
            && installed.Version == pointer.Version)
            return new(UpdateAction.None, null, null);

        // The version is escaped as one path segment, and the trailing slash makes later relative
        // URIs resolve inside that folder rather than replacing it.
        var versionRoot = new Uri(channelRoot, Uri.EscapeDataString(pointer.Version) + "/");
        var bytes = await HttpDocuments.GetCappedAsync(_http, new(versionRoot, "manifest.json"), ct);
        if (bytes is null)
            // Only reachable inconsistently: the pointer arrived signed and named
            // this version, so its manifest is missing and the release is broken —
            // which is not the same thing as "not published".
            return Refused(ManifestVerdict.VersionMismatch);
        // The verified pointer bytes are passed again so the release is checked against the same
        // pointer that chose this version.
        var (manifestVerdict, _, parsed) = ManifestVerifier.VerifyRelease(pointerBytes, bytes, _trust, expect, _clock());
        if (manifestVerdict is not ManifestVerdict.Valid) return Refused(manifestVerdict);

        // Raw bytes kept so later steps see exactly what was verified — round-tripping
        // through the model would not be byte-identical.
        var release = new ReleaseInfo(versionRoot, parsed, System.Text.Encoding.UTF8.GetString(bytes));
        // Install versus Update depends only on whether an installed record exists, not on how far
        // behind it is.
        return new(installed is null ? UpdateAction.Install : UpdateAction.Update, release, null);
    }

    private static UpdatePlan Refused(ManifestVerdict verdict)
        => new(UpdateAction.Refused, null, verdict);
}
