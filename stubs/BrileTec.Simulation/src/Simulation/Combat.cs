// A stand-in for the BrileTec simulation engine's combat types, written from the callers in this repository.
using BrileTec.Shared.Events;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Combat;

/// <summary>Where a melee attack stands: Windup, then the Hit tick (Strike/Active while it lands), then Recovery.</summary>
public enum AttackPhase
{
    Idle,
    Windup,
    Strike,
    Hit,
    Active,
    Recovery,
}

public enum AttackStyleId
{
    Default,
}

/// <summary>Applies damage and raises the damage, death and combat-notice events.</summary>
public sealed class DamageSystem
{
    public event Action<int, int, float, bool>? DamageDealt;

    public event Action<int, int>? EntityDied;

    public event Action<SimulationEventPayload>? SimulationEventGenerated;

    internal void RaiseDamage(int tick, int targetId, int sourceId, float amount, bool critical)
    {
        DamageDealt?.Invoke(targetId, sourceId, amount, critical);
        SimulationEventGenerated?.Invoke(new SimulationEventPayload(tick, critical ? "critical" : "damage", sourceId, targetId));
    }

    internal void RaiseDeath(int tick, int deadId, int killerId)
    {
        EntityDied?.Invoke(deadId, killerId);
        SimulationEventGenerated?.Invoke(new SimulationEventPayload(tick, "death", killerId, deadId));
    }
}

public static class MeleeGeometry
{
    /// <summary>
    /// The distance from an agent's centre at which its melee strike lands on a target: its attack
    /// range (or the weapon's own reach when the range is unset) plus the target's radius.
    /// </summary>
    public static float ResolveAIMeleeReach(WeaponType weapon, float attackRange, float targetRadius)
    {
        float weaponReach = weapon switch
        {
            WeaponType.Spear => 2.5f,
            WeaponType.Sword or WeaponType.Axe => 1.8f,
            WeaponType.Bow => 12f,
            _ => 1.2f,
        };
        return (attackRange > 0f ? attackRange : weaponReach) + Math.Max(0f, targetRadius);
    }
}
