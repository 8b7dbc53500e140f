namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// The Codex App's claimed branch, shared with Train over the fleet binding.
/// <c>Complete</c> means BOTH components name a project.
/// </summary>
public sealed record ProjectRoomControlCenterIdentity
{
    public string? InstanceKey { get; init; }
    public string? VaultId { get; init; }
    public string? CasebookVersion { get; init; }

    /// <summary>
    /// Whitespace-only parts count as missing; CasebookVersion plays no part in completeness.
    /// </summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(InstanceKey) && !string.IsNullOrWhiteSpace(VaultId);

    /// Canonical key of a complete branch (null-safe <c>BranchKey</c>).
    public string? BranchKey =>
        IsComplete ? InstanceKey!.Trim() + "|" + VaultId!.Trim() : null;
}

/// <summary>
/// The trail state a Codex App site decision lands as. <c>applied</c> and
/// <c>dismissed</c> are terminal; <c>keep-in-inbox</c> re-enters the cycle.
/// </summary>
public static class ProjectRoomRehydrateOutcomes
{
    public const string Applied = "applied";
    public const string Dismissed = "dismissed";
    public const string KeepInInbox = "keep-in-inbox";
    /// <summary>
    /// Lists the only three outcome strings defined here; comparisons against them are exact and
    /// case-sensitive.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        new[] { Applied, Dismissed, KeepInInbox }.AsReadOnly();
}

/// <summary>
/// One decided row, enveloped by its site decision. <c>Text</c> is
/// widened durable evidence — the applier appends exactly these
/// bytes, never regenerates them. <c>ProjectSlug</c> is the D3 ingest-time
/// project signal (the keying site's slug).
/// </summary>
public sealed record ProjectRoomRehydrateItem
{
    public required long RowId { get; init; }
    public int SourceVersion { get; init; }
    public required string SourceContentHash { get; init; }
    /// <summary>
    /// Appended as given, so normalizing or re-encoding it changes the stored evidence.
    /// </summary>
    public required string Text { get; init; }
    public string? ProjectSlug { get; init; }
    public required string Outcome { get; init; }
    public required string SiteDecisionId { get; init; }
    public DateTime ObservedAtUtc { get; init; }
    public DateTime DecidedAtUtc { get; init; }
}

/// <summary>
/// The site-mediated rehydrate request Train's
/// <c>IProjectRoomRehydrateSource</c> ships to the binding. Train
/// builds it through <c>ProjectRoomRehydrateLink</c>; this is the room-side
/// upper bound on the composite payload.
/// </summary>
public sealed record ProjectRoomRehydrateRequest
{
    public required string BindingId { get; init; }
    public required string BranchKey { get; init; }
    /// <summary>
    /// Defaults to zero when unset.
    /// </summary>
    public long Cursor { get; init; }
    public required IReadOnlyList<ProjectRoomRehydrateItem> Items { get; init; }
}

/// <summary>
/// The per-item verdict plus the next resume cursor and the v1 refusal
/// vocabulary (<c>identity-mismatch</c>, <c>unknown-site-account</c>,
/// <c>project-ambiguous</c>, <c>binding-missing</c>,
/// <c>binding-revoked</c>, <c>site-unavailable</c>).
/// </summary>
public sealed record ProjectRoomRehydrateResult
{
    public int Applied { get; init; }
    public int AlreadyPresent { get; init; }
    /// <summary>
    /// Defaults to an empty array, never null, when unset.
    /// </summary>
    public IReadOnlyList<long> FailedRowIds { get; init; } = Array.Empty<long>();
    public long NextCursor { get; init; }
    /// <summary>
    /// Null means no refusal; otherwise one of the codes listed above.
    /// </summary>
    public string? RefusedCode { get; init; }
}
