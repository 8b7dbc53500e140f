/*
 * Plain records for proxied documentation calls and engine lifecycle snapshots; a lifecycle change
 * asks to pause or resume at a revision, optionally naming an expected source revision.
 */
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

internal sealed record DocumentationProxyRequest(
    string Method,
    string Path,
    string? Body = null);

internal sealed record DocumentationProxyResponse(
    int StatusCode,
    string? Body,
    string? Error);

public sealed record DocumentationLifecycleChange(
    string Action,
    long Revision,
    long? ExpectedSourceRevision = null)
{
    /// <summary>
    /// Redeclaring the positional property lets JsonRequired apply, so System.Text.Json
    /// deserialization fails when the JSON omits Revision instead of silently using zero.
    /// </summary>
    [JsonRequired]
    public long Revision { get; init; } = Revision;

    /// <summary>
    /// Matching is exact and case-sensitive: "pause" with Revision 3 and no expected revision is
    /// valid, while "Pause", Revision -1, or an expected revision of -1 is invalid.
    /// </summary>
    public bool IsValid => (Action is "pause" or "resume")
        && Revision >= 0
        && (!ExpectedSourceRevision.HasValue
            || ExpectedSourceRevision.Value >= 0);
}

public sealed record DocumentationEngineLifecycle(
    string State,
    long Revision,
    int ActiveRequests,
    int QueuedAndRunning,
    DateTimeOffset LastActivityUtc,
    bool RecoveryComplete,
    bool OperatorPaused = false,
    string AdmissionReason = "none",
    bool ControlStateValid = false,
    int? UnfinishedRuns = null,
    int? ActiveWorkLeases = null,
    bool CapacityAdmitted = true,
    int? PendingAnswerReviews = null);
