/*
 * Defines the request for rehydrating decided items into a binding's branch, plus the outcome
 * strings an item can carry. Each item and request must be built with every required member set.
 * Outcome is a plain string, and the three known values are collected in
 * ProjectRoomRehydrateOutcomes.All.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public static class ProjectRoomRehydrateOutcomes
{
    public const string Applied = "applied";
    public const string Dismissed = "dismissed";
    public const string KeepInInbox = "keep-in-inbox";

    /// <summary>
    /// Read-only wrapper over a fixed array in the order Applied, Dismissed, KeepInInbox; callers
    /// cannot add or replace entries through it.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        Array.AsReadOnly(new[] { Applied, Dismissed, KeepInInbox });
}

public sealed record ProjectRoomRehydrateItem
{
    public required long RowId { get; init; }

    public int SourceVersion { get; init; } = 0;

    public required string SourceContentHash { get; init; }

    public required string Text { get; init; }

    public string? ProjectSlug { get; init; }

    public required string Outcome { get; init; }

    public required string SiteDecisionId { get; init; }

    public DateTime ObservedAtUtc { get; init; }

    public DateTime DecidedAtUtc { get; init; }
}

public sealed record ProjectRoomRehydrateRequest
{
    public required string BindingId { get; init; }

    public required string BranchKey { get; init; }

    public long Cursor { get; init; } = 0L;

    public required IReadOnlyList<ProjectRoomRehydrateItem> Items { get; init; }
}
