/*
 * Request records for changing or claiming a feedback item, each carrying an operation identifier
 * and a version number.
 */
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Feedback;

/// <summary>
/// Deserialization with System.Text.Json throws on JSON properties matching no parameter; only the
/// first three values are required, the rest default to null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FeedbackMutation(
    Guid OperationId,
    long Version,
    string Action,
    string? AssigneeUserId = null,
    string? Detail = null,
    Guid? AttemptId = null,
    string? WorkReference = null,
    Guid? DuplicateOf = null);

/// <summary>
/// Also rejects unknown JSON properties; all four values are required.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FeedbackClaim(Guid OperationId, long Version, Guid InstanceId, Guid AttemptId);
