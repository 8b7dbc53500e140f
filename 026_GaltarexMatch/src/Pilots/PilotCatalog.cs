namespace Galtarex.Match.Pilots;

/// <summary>
/// The pilot's authored skill roles and target modes (GDD §5.7). Ids are wire format; stable forever
/// once clients ship.
/// </summary>
public enum PilotSkillRole
{
    /// <summary>
    /// Keeping 0 as Unused means an unset or default role on the wire is never read as Damage.
    /// </summary>
    Unused = 0,

    /// <summary>Damage in an area, no window. The bread and butter of the kit.</summary>
    Damage = 1,

    /// <summary>
    /// Draws every Challenger within the ability's radius into the Pilot, for its window (§4.5 Taunt).
    /// The director's taunt window is the balance lever — authored per id, not special-cased.
    /// </summary>
    Taunt = 2,

    /// <summary>Buffs the Pilot itself for its window (§4.5 Combat Form's Berserk), then returns.</summary>
    SelfBuff = 3,

    /// <summary>Swaps which weapon entry in the set is equipped (§4.5 Combat Form's Magic Mode).</summary>
    WeaponSwap = 4,
}

/// <summary>Where an ability applies (client mirrors this with its own enum).</summary>
public enum PilotTargetMode
{
    /// <summary>Applies to the Pilot's own surroundings — no target.</summary>
    Self = 0,

    /// <summary>A point authored at authoring time.</summary>
    Point = 1,

    /// <summary>
    /// Player-aimed within a bounded radius. Stage 1 has no client aim UI — authored ids stay on
    /// their authored shape; the looseness is paid for in the authoring, not with in-match aiming.
    /// </summary>
    Direction = 2,
}
