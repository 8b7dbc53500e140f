using BrileTec.Simulation.AI;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>Stable entity teams shared by both match worlds.</summary>
public static class MatchTeams
{
    /// <summary>
    /// The pilot binding compares snapshot TeamId against these values. Changing them changes which
    /// agents count as foes or allies.
    /// </summary>
    public const int Challengers = 0;
    public const int Master = 1;
}

/// <summary>
/// The match-facing view of the ruleset world — implemented by both the deterministic
/// golden-path Simulation world and the authoritative server's MatchWorld, so the
/// MatchOrchestrator contains every golden-path rule exactly once.
///
/// The contract methods return contracts-owned data only.
/// </summary>
public interface IMatchWorld
{
    int TickRate { get; }

    int CurrentTick { get; }

    ArenaGeometry Arena { get; }

    /// <summary>Spawns a creature of a match template (Team.Master) at the given spot.</summary>
    void SpawnCreature(int creatureTemplateId, float x, float z, int teamId, int tick);

    /// <summary>Live master-team boss and monster units.</summary>
    int CountLiveMasterUnits();

    /// <summary>Live challenger units.</summary>
    int CountLiveChallengers();

    /// <summary>Stable WorldSeat ids of every live challenger unit.</summary>
    IReadOnlyList<int> LiveChallengerSeatIds();

    /// <summary>Live challenger units within a horizontal radius of a point (fat trigger).</summary>
    int CountChallengersWithin(float x, float z, float radiusMeters);

    /// <summary>Damages every live challenger unit within a horizontal radius (gas placeable).</summary>
    int DamageChallengersWithin(float x, float z, float radiusMeters, float damage);

    bool IsBossAlive(int creatureTemplateId);

    /// <summary>
    /// Command lane 2: directs a spawned master agent by its world entity id.
    /// </summary>
    void SetAgentControl(int agentEntityId, string ownerSessionId, AgentControlMode mode, float destX, float destZ, int targetEntityId, int expiresAtTick, int tick);

    void ShowBanner(string message);

    /// <summary>Master-bar cost of one unit of a creature template.</summary>
    int GetUnitCost(int creatureTemplateId);

    /// <summary>True while <paramref name="entityId"/> names a live master-driven creature agent.</summary>
    bool IsMasterUnit(int entityId);

    /// <summary>The world's own accounting for the result screen.</summary>
    IReadOnlyList<ChallengerResult> BuildChallengerResults();
}

/// <summary>Stable rejection reasons for a raw-control visitor report.</summary>
public enum TriggerRejection
{
    /// <summary>
    /// Explicit values keep each reason's number stable. None is 0, the enum default, so an unset
    /// field reads as no rejection.
    /// </summary>
    None = 0,
    NoSuchTrigger = 1,
    LiveBudgetExhausted = 2,
    TrapLimitReached = 3,
    MatchFinished = 4,

    /// <summary>The visitor's client could not resolve the sent palette entry id.</summary>
    NoSuchPaletteEntry = 5,

    /// <summary>The target square lies outside the host arena's fight area.</summary>
    PlacementOutOfBounds = 6,

    PhaseLocked = 7,
}

/// <summary>Stable rejection reasons for a possession request.</summary>
public enum PossessionRejection
{
    /// <summary>
    /// The same rule applies here: the numbers are explicit and None is the zero default.
    /// </summary>
    None = 0,
    AlreadyPossessing = 1,
    CoolingDown = 2,
    BossWaveLocked = 3,
    NoSuchUnit = 4,
}
