// A stand-in for the BrileTec simulation engine's agent types, written from the callers in this repository.
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Snapshot;
using CombatCore.Animation;
using CombatCore.Attacks;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.AI;

public enum AgentControlMode
{
    Automatic,
    Move,
    ManualSteer,
    ManualAttack,
}

public enum SpecialAbilityId
{
    None,
    SeismicPlunge,
}

/// <summary>A host's hold on an agent: move to a point or attack a target until the expiry tick.</summary>
public sealed class AgentControlOverride
{
    public AgentControlOverride(string ownerSessionId, AgentControlMode mode, float destX, float destZ, int targetEntityId, int expiresAtTick)
    {
        OwnerSessionId = ownerSessionId;
        Mode = mode;
        DestX = destX;
        DestZ = destZ;
        TargetEntityId = targetEntityId;
        ExpiresAtTick = expiresAtTick;
    }

    internal string OwnerSessionId { get; }
    internal AgentControlMode Mode { get; }
    internal float DestX { get; }
    internal float DestZ { get; }
    internal int TargetEntityId { get; }
    internal int ExpiresAtTick { get; }
}

/// <summary>An agent as the simulation reads it between ticks.</summary>
public readonly struct AIAgentSnapshot
{
    public int EntityId { get; internal init; }
    public int CreatureTemplateId { get; internal init; }
    public string DisplayName { get; internal init; }
    public int TeamId { get; internal init; }
    public float X { get; internal init; }
    public float Z { get; internal init; }
    public Vector3 FacingDirection { get; internal init; }
    public float Health { get; internal init; }
    public float MaxHealth { get; internal init; }
    public bool IsAlive { get; internal init; }
    public AIState CurrentState { get; internal init; }
    public int TargetEntityId { get; internal init; }
    public WeaponType EquippedWeaponType { get; internal init; }
    public CombatAnimationPreset ActiveAttackPreset { get; internal init; }
    public AttackPhase CurrentAttackPhase { get; internal init; }
    public int AttackPhaseStartTick { get; internal init; }
    public int AttackWindupTicks { get; internal init; }
    public int AttackStrikeTicks { get; internal init; }
    public int AttackRecoveryTicks { get; internal init; }
    public float AttackDirX { get; internal init; }
    public float AttackDirZ { get; internal init; }
    public BowFrame BowFrame { get; internal init; }
}

/// <summary>An agent's combat reach.</summary>
public sealed class AgentStats
{
    public float AttackRange { get; internal set; }
}

public sealed class AgentVitals
{
    internal float Health { get; set; }
    public float MaxHealth { get; internal set; }
}

/// <summary>Where an agent's current attack stands and whom it is locked on.</summary>
public sealed class AttackPhaseState
{
    public AttackPhase CurrentPhase { get; internal set; }
    public int LockedTargetId { get; internal set; }
    public int PhaseStartTick { get; internal set; }
    public int WindupTicks { get; internal set; }
    internal int StrikeTicks { get; set; }
    internal int RecoveryTicks { get; set; }
    internal Vector2 Direction { get; set; }
}

public sealed class EnemySkillTuning
{
    public float Radius { get; internal set; }
}

/// <summary>A skill an agent has announced and not yet released.</summary>
public sealed class PendingEnemySkill
{
    public SkillEffectType EffectType { get; internal set; }
    public bool Executed { get; internal set; }
    public Vector2 Origin { get; internal set; }
    public Vector2 Direction { get; internal set; }
    public Vector2 Target { get; internal set; }
    public float TravelDistance { get; internal set; }
    public EnemySkillTuning Tuning { get; internal set; } = new();
}

public sealed class EnemySkillState
{
    public PendingEnemySkill? Pending { get; internal set; }
}

/// <summary>A live agent: a spawned creature with a team, a position, health and an attack cycle.</summary>
public sealed class AIAgentState
{
    public int EntityId { get; internal init; }
    internal int CreatureTemplateId { get; init; }
    internal string DisplayName { get; init; } = string.Empty;
    public int TeamId { get; internal set; }
    public int ArenaIndex { get; internal set; }
    internal float X { get; set; }
    internal float Z { get; set; }
    internal Vector2 Facing { get; set; } = Vector2.UnitX;
    internal float MoveSpeed { get; init; }
    internal float AttackDamage { get; init; }
    internal int AttackCooldownTicks { get; init; }
    internal int ReadyAtTick { get; set; }
    internal int DiedAtTick { get; set; }
    internal AIState State { get; set; }
    internal int TargetEntityId { get; set; }
    internal AgentControlOverride? Control { get; set; }
    internal float MoraleAggression { get; set; } = 1f;
    internal int MoralePreferredTargetId { get; set; }
    internal int MoraleExpiresAtTick { get; set; }
    public bool IsAlive { get; internal set; } = true;
    public bool IsSpawned { get; internal set; } = true;
    public float Courage { get; internal set; } = 1f;
    public int CourageCyclesCompleted { get; internal set; }
    public WeaponType EquippedWeaponType { get; internal init; }
    public SpecialAbilityId PendingAbility { get; internal set; }
    public AgentStats Agent { get; } = new();
    public AgentVitals Vitals { get; } = new();
    public AttackPhaseState AttackPhase { get; } = new();
    public EnemySkillState EnemySkills { get; } = new();
}
