using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Net;

/// <summary>challenger.join</summary>
public sealed record JoinRequest
{
    /// <summary>
    /// A request that omits the role is treated as a challenger.
    /// </summary>
    public string Role { get; init; } = "challenger";
    public string DisplayName { get; init; } = string.Empty;
    public JoinCompat Compat { get; init; } = new();

    /// <summary>Loadout picked by the challenger, or null if host uses doctrine default.</summary>
    public ChallengerLoadout? Loadout { get; init; }

    public string? TalnodorUserId { get; init; }

    public string? IdentityKind { get; init; }

    /// <summary>
    /// Unknown JSON properties are kept here rather than dropped, and written back when the record
    /// is serialized; stays null when none arrive.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>Challenger productions selections (one template id per creator slot).</summary>
public sealed record ChallengerLoadout
{
    /// <summary>Template id chosen for the primary creator slot (slot 0).</summary>
    public string ClassId { get; init; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>match.joined</summary>
public sealed record JoinAccepted
{
    public int SeatId { get; init; }
    public string Role { get; init; } = string.Empty;
    public int TickRate { get; init; }
    /// <summary>
    /// Both stay 0 when the host omits them, so check for zero before dividing one by the other.
    /// </summary>
    public int SnapshotEveryTicks { get; init; }

    /// <summary>Host’s negotiated arena doctrine.</summary>
    public string ScenarioId { get; init; } = string.Empty;
    public int ScenarioRevision { get; init; }
    public string ScenarioName { get; init; } = string.Empty;

    /// <summary>Host GolgedarArenaRegistry index (doctrine default_arena).</summary>
    public int ArenaIndex { get; init; }

    public float ArenaCenterX { get; init; }
    public float ArenaCenterZ { get; init; }
    /// <summary>
    /// The arena spans center plus or minus half extent; center 10 with half extent 5 covers 5 to
    /// 15.
    /// </summary>
    public float ArenaHalfExtentX { get; init; }
    public float ArenaHalfExtentZ { get; init; }

    public float TrapGhostRadius { get; init; }

    /// <summary>Doctrine challenger creator rules.</summary>
    public IReadOnlyList<string> CreatorSlots { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Absent lists deserialize as empty, never null, so check lengths before indexing parallel
    /// cost or radius lists.
    /// </summary>
    public IReadOnlyList<string> SpawnPalette { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> TrapPalette { get; init; } = Array.Empty<string>();

    /// <summary>Same order as <see cref="SpawnPalette"/>; empty if host omits.</summary>
    public IReadOnlyList<int> SpawnPaletteCosts { get; init; } = Array.Empty<int>();

    /// <summary>Same order as <see cref="TrapPalette"/>; empty if host omits.</summary>
    public IReadOnlyList<int> TrapPaletteCosts { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Host ghost capsule radius per trap id (same order as <see cref="TrapPalette"/>).
    /// </summary>
    public IReadOnlyList<float> TrapPaletteRadii { get; init; } = Array.Empty<float>();

    /// <summary>Template ids allowed in Arena Laboratory inspection. Empty if host omits.</summary>
    public IReadOnlyList<string> AvailableClasses { get; init; } = Array.Empty<string>();

    public string ClassId { get; init; } = string.Empty;

    public string? TalnodorUserId { get; init; }

    public string? IdentityKind { get; init; }

    /// <summary>
    /// Defaults to false when the host omits it.
    /// </summary>
    public bool IdentityVerified { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
