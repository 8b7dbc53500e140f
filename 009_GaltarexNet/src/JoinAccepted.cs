using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Net;

/// <summary>
/// First authoritative message returned to a client after a successful join.
/// Seat and tick cadence are authoritative; future fields round-trip via <see cref="Extra"/>.
/// </summary>
public sealed record JoinAccepted
{
    /// <summary>
    /// Reads false when the host omits it.
    /// </summary>
    public bool IsLanOwner { get; init; }
    /// <summary>True when Begin match may be sent; false during setup; null on older hosts.</summary>
    public bool? CanStartMatch { get; init; }
    public int SeatId { get; init; }
    public string Role { get; init; } = string.Empty;
    /// <summary>
    /// Both read 0 when a host omits them, so guard any division. TickRate 30 with
    /// SnapshotEveryTicks 3 gives 10 snapshots per 30 ticks.
    /// </summary>
    public int TickRate { get; init; }
    public int SnapshotEveryTicks { get; init; }

    /// <summary>Stable scenario id (e.g. default.arena.v1). Older hosts omit.</summary>
    public string ScenarioId { get; init; } = string.Empty;

    /// <summary>Bumps when weather/theme likely changed.</summary>
    public int ScenarioRevision { get; init; }

    /// <summary>Display name from build-ready scenario template (or legacy listing).</summary>
    public string ScenarioName { get; init; } = string.Empty;

    /// <summary>0 = Fjord ... 3 = Castle (matches gba/BattleArena.ts arena ids).</summary>
    public int ArenaIndex { get; init; }

    /// <summary>
    /// Each axis spans center minus to center plus half extent; center 10 with half extent 25
    /// covers -15 to 35.
    /// </summary>
    public float ArenaCenterX { get; init; }
    public float ArenaCenterZ { get; init; }
    public float ArenaHalfExtentX { get; init; }
    public float ArenaHalfExtentZ { get; init; }

    /// <summary>Default ghost trap radius from build-ready config (wm-build-ready-scenarios-v1.md).</summary>
    public float TrapGhostRadius { get; init; }

    /// <summary>
    /// Each list defaults to an empty array, so an omitted field reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> CreatorSlots { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SpawnPalette { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TrapPalette { get; init; } = Array.Empty<string>();
    public IReadOnlyList<int> SpawnPaletteCosts { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> TrapPaletteCosts { get; init; } = Array.Empty<int>();
    public IReadOnlyList<float> TrapPaletteRadii { get; init; } = Array.Empty<float>();
    public IReadOnlyList<string> AvailableClasses { get; init; } = Array.Empty<string>();

    /// <summary>Static obstacle footprints for client grid/block mask (`scenarios/obstacle-footprints.ts`).</summary>
    public IReadOnlyList<Galtarex.Contracts.ArenaObstacle> Obstacles { get; init; } =
        Array.Empty<Galtarex.Contracts.ArenaObstacle>();

    public string ClassId { get; init; } = string.Empty;

    /// <summary>Talnodor cloud user id after verified signin (`vex_*`).</summary>
    public string? TalnodorUserId { get; init; }

    public string? IdentityKind { get; init; }

    /// <summary>
    /// Reads false when the host omits it.
    /// </summary>
    public bool IdentityVerified { get; init; }

    /// <summary>Server may add optional fields; unknown keys parsed here round-trip on serialize.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
