using BrileTec.Shared.UI;

namespace Talnodor.TopDown.Aldeto.Pilots;

/// <summary>
/// Position is on the X/Z plane; health is raw, not a fraction.
/// </summary>
public readonly record struct PilotUnit(
    int Id,
    float X,
    float Z,
    float Health,
    float MaxHealth)
{
    /// <summary>
    /// A non-positive MaxHealth reads as full health instead of dividing by zero; Health 30 of 120
    /// gives 0.25.
    /// </summary>
    public float HealthFraction => this.MaxHealth > 0
            ? this.Health / this.MaxHealth
            : 1f;
}

/// <summary>
/// Per-tick snapshot handed to a pilot; every member is init-only.
/// </summary>
public sealed record PilotView
{
    public (float X, float Z)? EscapeDestination { get; init; }
    /// <summary>The authoritative Energy/Resource meter, 0..100 (null before the
    /// profile broadcasts).</summary>
    public float? Energy { get; init; }
    public PilotKit? CurrentKit { get; init; }
    /// <summary>The current action row: off-cooldown actions the pilot may cast.
    /// Null = no live menu.</summary>
    public IReadOnlyList<SkillActionReadout>? Actions { get; init; }
    /// <summary>True while the current action is already working a channel,
    /// cast, or winding swing.</summary>
    public bool ActionInProgress { get; init; }
    public bool PlungeWeaponEligible { get; init; }
    public bool PlungeArmed { get; init; }
    /// <summary>We're leaping: ActionInProgress is then measuring the arc, not a
    /// status window to wait out.</summary>
    public bool IsAirborne { get; init; }
    /// <summary>Sim tick of this world.</summary>
    public int Tick { get; init; }
    public PilotUnit Self { get; init; }
    /// <summary>Mirror of EquipmentSystem.RangedStanceActive for the self pilot.</summary>
    public bool RangedStance { get; init; }
    /// <summary>Mirror of AldetoCombatSystem.IsAttacking for the self pilot.</summary>
    public bool IsAttacking { get; init; }
    /// <summary>
    /// Enemies and Allies start empty rather than null when not set.
    /// </summary>
    public IReadOnlyList<PilotUnit> Enemies { get; init; } = [];
    /// <summary>Ids the shared server-bridge LOS probe marks occluded.</summary>
    public IReadOnlySet<int> OccludedEnemies { get; init; } = new HashSet<int>();
    public IReadOnlyList<PilotUnit> Allies { get; init; } = [];
    /// <summary>The current focus fire target id (0 = none).</summary>
    public int FocusTargetId { get; init; }
    public float RallyX { get; init; }
    public float RallyZ { get; init; }
    public bool Breather { get; init; }
    /// <summary>The arena's center and half extents; float max disables the cap.</summary>
    public float ArenaCenterX { get; init; }
    public float ArenaCenterZ { get; init; }
    /// <summary>
    /// Left at float.MaxValue, the half extents place no bound on movement.
    /// </summary>
    public float ArenaHalfExtentX { get; init; } = float.MaxValue;
    public float ArenaHalfExtentZ { get; init; } = float.MaxValue;
}
