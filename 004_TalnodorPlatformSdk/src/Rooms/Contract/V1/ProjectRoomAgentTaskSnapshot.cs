/*
 * Holds an immutable, init-only snapshot of a room's agent tasks. Its defaults describe the
 * unavailable case: room 0, Available false, Code "owner-unavailable", no requests allowed, and an
 * empty, non-truncated item list. A changed copy is made with a `with` expression rather than by
 * mutation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomAgentTaskSnapshot
{
    public int SchemaVersion { get; init; } = 1;

    public string SchemaId { get; init; } = "talnodor.room-agent-tasks.v1";

    public int RoomId { get; init; } = 0;

    public bool Available { get; init; } = false;

    public string Code { get; init; } = "owner-unavailable";

    public string? BindingId { get; init; }

    public long BindingRevision { get; init; } = 0L;

    public DateTimeOffset ObservedUtc { get; init; }

    public bool CanRequest { get; init; } = false;

    public bool Truncated { get; init; } = false;

    public IReadOnlyList<ProjectRoomAgentTask> Items { get; init; } = Array.Empty<ProjectRoomAgentTask>();

    public string? RequestedJobId { get; init; }

    public bool NavigationRequested { get; init; } = false;

    /// <summary>
    /// Nullable, so an unset value (null) stays distinct from an explicit false, unlike
    /// NavigationRequested.
    /// </summary>
    public bool? InspectionRequested { get; init; }
}
