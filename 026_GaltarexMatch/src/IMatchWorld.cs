using System.Collections.Generic;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Systems;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// The narrow view of the world that the match director needs.
///
/// The director is the reference-RTS core: units, the Master's authored trigger system, owner sub-states,
/// per-round resources. Everything here is that, and nothing else — no encounter boss phases, no boss-skill
/// VFX, no console kit, no Smoke system's gas-effect integration, no gameplay data library. Those are the
/// old battle's; <c>GolgedarWorld</c> satisfies this interface by delegating to <c>ArenaServerEncounter</c>
/// and its neighbours.
/// </summary>
public interface IMatchWorld
{
    /// <summary>Simulation rate in ticks per second. The Challengers' combat ticks at exactly this rate.</summary>
    int TickRate { get; }

    /// <summary>The tick the world has most recently reached.</summary>
    int CurrentTick { get; }

    /// <summary>
    /// The arena's playable bounds and spawn pads. The tactical commands validate their target points
    /// against <c>Contains</c>; trigger placement and the Challenger beam do the same. One authored
    /// source of truth; the client clamps against the same data.
    /// </summary>
    ArenaGeometry Arena { get; }

    /// <summary>Spawns one creature at a world position. A no-op for an unknown template id.</summary>
    void SpawnCreature(int creatureTemplateId, float x, float z, int teamId, int tick);

    /// <summary>Live units on the Master side — the trigger system's gauge.</summary>
    int CountLiveMasterUnits();

    /// <summary>Living Challenger units.</summary>
    int CountLiveChallengers();

    /// <summary>
    /// The seat ids of the <b>living</b> Challenger entities, in seat order. The Master HUD opens one gauge
    /// row per id, and row labels are bound by seat id (not by row position), so each Challenger keeps a
    /// stable lane for as long as they live.
    /// </summary>
    IReadOnlyList<int> LiveChallengerSeatIds();

    /// <summary>Living Challengers within <paramref name="radiusMeters"/> of a point (horizontal plane).</summary>
    int CountChallengersWithin(float x, float z, float radiusMeters);

    /// <summary>
    /// Deals direct, non-DoT damage to every living Challenger within <paramref name="radiusMeters"/> of a
    /// point. Returns the number of Challengers actually damaged.
    /// </summary>
    int DamageChallengersWithin(float x, float z, float radiusMeters, float damage);

    /// <summary>Whether a boss of the given creature id is currently alive in the world.</summary>
    bool IsBossAlive(int creatureTemplateId);

    /// <summary>
    /// Applies a player's agent-control directive to a unit. The caller has already established that the
    /// unit belongs to the player and is not being piloted; the directive's own target rules are enforced
    /// inside the simulation's <c>AgentControlStore</c>. When <paramref name="ownerSessionId"/> is empty the
    /// call clears the directive.
    /// </summary>
    void SetAgentControl(
        int agentEntityId,
        string ownerSessionId,
        AgentControlMode mode,
        float destX,
        float destZ,
        int targetEntityId,
        int expiresAtTick,
        int tick);

    /// <summary>
    /// Places a short-lived broadcast banner for the match HUD — the director's authored reaction lines
    /// ("Boss engaging."), or the boss-encounter lane's, which rides the same HUD slot instead of opening
    /// its own line. The director neither knows nor cares which.
    /// </summary>
    void ShowBanner(string message);

    /// <summary>
    /// The Master budget cost the catalog prices a unit of the given kind at — what a trigger placement
    /// consults, so the spend and the reported figure agree. 0 for an unknown kind.
    /// </summary>
    int GetUnitCost(int creatureTemplateId);

    /// <summary>
    /// Whether the entity carries a Master team identity. The director uses this to scope pilot and
    /// agent commands to units that answer to the player.
    /// </summary>
    bool IsMasterUnit(int entityId);

    /// <summary>
    /// Settled, per-claim Challenger scores for the end-of-match totals panel — one row per Challenger.
    /// </summary>
    IReadOnlyList<ChallengerResult> BuildChallengerResults();
}

/// <summary>Team ids of the two match sides.</summary>
public static class MatchTeams
{
    /// <summary>
    /// Challengers is 0 and Master is 1; these are the teamId values passed to SpawnCreature, so
    /// changing either value moves spawned units to the other side.
    /// </summary>
    public const int Challengers = 0;
    public const int Master = 1;
}

/// <summary>Why a possession request was refused. None ⇒ it was granted.</summary>
public enum PossessionRejection
{
    /// <summary>
    /// None must stay 0 so that a default-initialised rejection reads as granted; every refusal
    /// reason is a nonzero value.
    /// </summary>
    None = 0,
    /// <summary>
    /// Checked against the requesting player, not the unit, so a second possession is refused even
    /// when the target unit is free.
    /// </summary>
    AlreadyPossessing = 1, // the player already has a Unit (GDD §4.5 / §5.6 — one per player at a time)
    CoolingDown = 2,       // within the post-release cooldown
    /// <summary>
    /// Only the allotted pilot may possess during a boss wave; every other player gets this value
    /// even when the unit exists and is free.
    /// </summary>
    BossWaveLocked = 3,    // the current wave is a boss wave and the player is not the allotted pilot
    /// <summary>
    /// Also covers Challenger units and ids that are no longer alive, not only ids that were never
    /// issued.
    /// </summary>
    NoSuchUnit = 4,        // the id does not name a possessable Master unit
}

/// <summary>Outcome of a trigger placement request.</summary>
public enum TriggerRejection
{
    /// <summary>
    /// None = 0 means the placement went ahead; any other value means it was refused.
    /// </summary>
    None = 0,
    NoSuchTrigger = 1,        // fewer palette entries than the requested id
    /// <summary>
    /// The live budget is a count of living Master units, the gauge read by CountLiveMasterUnits,
    /// and the cost compared against it comes from GetUnitCost.
    /// </summary>
    LiveBudgetExhausted = 2,  // not enough live Master-side units to fund it
    /// <summary>
    /// The limit is a per-player slot count, so one player hitting it does not block Trap
    /// placements by another player.
    /// </summary>
    TrapLimitReached = 3,     // a Trap already occupies one of the player's placement slots
    MatchFinished = 4,
    NoSuchPaletteEntry = 5,
    /// <summary>
    /// Bounds are checked against Arena.Contains before any cost is taken, so a refused point
    /// leaves the budget unchanged.
    /// </summary>
    PlacementOutOfBounds = 6, // the requested point is outside the arena — nothing is spent
    /// <summary>
    /// Refused only when the entry's authored mode differs from the current phase; entries whose
    /// mode matches can still be placed.
    /// </summary>
    PhaseLocked = 7,          // the authored entry's `mode` does not match the current Master phase
}
