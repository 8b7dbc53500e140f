/*
 * Identifies a control center by instance key and vault. IsComplete needs both to be non-blank,
 * and BranchKey then joins their trimmed values with "|", so " a " and "v1" give "a|v1"; otherwise
 * BranchKey is null. CasebookVersion takes no part in either.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomControlCenterIdentity
{
    public string? InstanceKey { get; init; }

    public string? VaultId { get; init; }

    public string? CasebookVersion { get; init; }

    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(InstanceKey) &&
        !string.IsNullOrWhiteSpace(VaultId);

    public string? BranchKey =>
        IsComplete
            ? InstanceKey!.Trim() + "|" + VaultId!.Trim()
            : null;
}
