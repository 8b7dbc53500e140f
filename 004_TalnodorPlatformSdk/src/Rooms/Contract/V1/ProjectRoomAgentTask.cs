/*
 * An immutable record describes one agent task in a project room: its identifiers, state,
 * revision, steps, step and check tallies, batch digests, guide counts, the observed provider and
 * model, and flags for what a client may do. It can be built in two ways. The parameterless
 * constructor suits object initializers, which must set the required members. The JSON constructor
 * fills those members itself.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomAgentTask
{
    public ProjectRoomAgentTask()
    {
    }

    /// <summary>
    /// System.Text.Json calls this constructor when it deserializes. Any remaining properties are
    /// then assigned through their init setters. SetsRequiredMembers lets code call it without an
    /// object initializer.
    /// </summary>
    [JsonConstructor]
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public ProjectRoomAgentTask(
        string id,
        string requestId,
        string state,
        IReadOnlyList<ProjectRoomAgentTaskStep>? steps = null,
        string taskCoverage = "unobserved",
        string guideCoverage = "unobserved")
    {
        Id = id;
        RequestId = requestId;
        State = state;
        // A missing or null steps argument becomes an empty list rather than null.
        Steps = steps ?? [];
        TaskCoverage = taskCoverage;
        GuideCoverage = guideCoverage;
    }

    /// <summary>
    /// When Id, RequestId or State is absent from the JSON, deserialization throws a JsonException.
    /// </summary>
    [JsonRequired]
    public required string Id { get; init; }
    [JsonRequired]
    public required string RequestId { get; init; }
    public string? ClientRequestId { get; init; }
    public string? StableTaskId { get; init; }
    [JsonRequired]
    public required string State { get; init; }
    public long Revision { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public IReadOnlyList<ProjectRoomAgentTaskStep> Steps { get; init; } = [];
    /// <summary>
    /// This default matches the constructor's default, so both ways of building the record start as
    /// "unobserved".
    /// </summary>
    public string TaskCoverage { get; init; } = "unobserved";
    /// <summary>
    /// Because these counts are nullable, "not reported" (null) stays distinct from an actual zero.
    /// </summary>
    public int? TotalSteps { get; init; }
    public int? PendingSteps { get; init; }
    public int? InProgressSteps { get; init; }
    public int? BlockedSteps { get; init; }
    public int? ReportedCompleteSteps { get; init; }
    public int? SkippedSteps { get; init; }
    public string? CheckCoverage { get; init; }
    public int? TotalChecks { get; init; }
    public int? PendingChecks { get; init; }
    public int? InProgressChecks { get; init; }
    public int? BlockedChecks { get; init; }
    public int? ReportedCompleteChecks { get; init; }
    public int? SkippedChecks { get; init; }
    public int BatchCount { get; init; }
    public string? LatestBatchDigest { get; init; }
    public string? PendingBatchDigest { get; init; }
    public int? DiscoveredGuideCount { get; init; }
    public int? ReadGuideCount { get; init; }
    public string GuideCoverage { get; init; } = "unobserved";
    public string? ObservedProvider { get; init; }
    public string? ObservedModel { get; init; }
    public bool NeedsReconciliation { get; init; }
    public bool CanStop { get; init; }
    public bool CanNavigate { get; init; }
    public bool? CanInspect { get; init; }
}
