/*
 * Version-1 wire contract for room agent tasks: protocol constants, a check on action names, and a
 * request record whose defaults fill in the schema version, app origin and a "status" action.
 */
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public static class ProjectRoomAgentTaskProtocol
{
    public const int Version = 1;
    public const string SchemaId = "talnodor.room-agent-tasks.v1";
    public const string OwnerPath = "/api/talnodor/session/agent-tasks";
    public const string AppOrigin = "talnodorcom";

    /// <summary>
    /// Matches exact, case-sensitive strings only, so "Status" or null returns false.
    /// </summary>
    public static bool IsAction(string action)
        => action is "status" or "request" or "stop" or "navigate" or "inspect";
}

/// <summary>
/// System.Text.Json throws on any JSON property that has no matching member, rather than ignoring
/// it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ProjectRoomAgentTaskRequest
{
    public int SchemaVersion { get; init; } = ProjectRoomAgentTaskProtocol.Version;
    public string AppOrigin { get; init; } = ProjectRoomAgentTaskProtocol.AppOrigin;
    public int RoomId { get; init; }
    public string Action { get; init; } = "status";
    public string? BranchKey { get; init; }
    public string? ExpectedBindingId { get; init; }
    public string? ClientRequestId { get; init; }
    public string? JobId { get; init; }
    public string? Task { get; init; }
    public long? ExpectedTaskRevision { get; init; }
    public string? BatchDigest { get; init; }
}

/// <summary>
/// Pairs a step id with its state as plain strings.
/// </summary>
public sealed record ProjectRoomAgentTaskStep(string Id, string State);
