// A stand-in for the BrileTec simulation engine's input commands, written from the callers in this repository.
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using CombatCore.Damage;

namespace BrileTec.Simulation.Input;

/// <summary>An input the simulation applies on its tick.</summary>
public interface ICommand
{
}

/// <summary>The scheduling and effect every command carries inside the simulation.</summary>
internal interface ISimulationCommand : ICommand
{
    int Tick { get; }

    void Apply(SimulationContext world);
}

/// <summary>An input a seated player orders for its own entity (entity id = player id).</summary>
public abstract class PlayerOrderedInputCommand : ISimulationCommand
{
    private protected PlayerOrderedInputCommand(int tick, int playerId, int commandId)
    {
        Tick = tick;
        PlayerId = playerId;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    private protected abstract void Apply(SimulationContext world);

    void ISimulationCommand.Apply(SimulationContext world) => Apply(world);
}

/// <summary>One tick of movement along (DeltaX, DeltaY) on the ground plane.</summary>
public sealed class MoveCommand : PlayerOrderedInputCommand
{
    public MoveCommand(int tick, int playerId, float deltaX, float deltaY, int commandId)
        : this(tick, playerId, deltaX, deltaY, commandId, false, false, false)
    {
    }

    public MoveCommand(int tick, int playerId, float deltaX, float deltaY, int commandId, bool runHeld, bool jumpPressed, bool crouchHeld)
        : base(tick, playerId, commandId)
    {
        DeltaX = deltaX;
        DeltaY = deltaY;
        RunHeld = runHeld;
        JumpPressed = jumpPressed;
        CrouchHeld = crouchHeld;
    }

    public float DeltaX { get; }
    public float DeltaY { get; }
    public bool RunHeld { get; }
    public bool JumpPressed { get; }
    public bool CrouchHeld { get; }

    private protected override void Apply(SimulationContext world) => world.MovePlayer(this);
}

/// <summary>A melee swing toward (DirectionX, DirectionZ), or at the target point when HasTarget.</summary>
public sealed class MeleeAttackCommand : PlayerOrderedInputCommand
{
    public MeleeAttackCommand(int tick, int playerId, float directionX, float directionZ, int commandId)
        : this(tick, playerId, directionX, directionZ, commandId, default, false, 0f, 0f)
    {
    }

    public MeleeAttackCommand(int tick, int playerId, float directionX, float directionZ, int commandId, AttackStyleId styleId, bool hasTarget, float targetX, float targetZ)
        : base(tick, playerId, commandId)
    {
        DirectionX = directionX;
        DirectionZ = directionZ;
        StyleId = styleId;
        HasTarget = hasTarget;
        TargetX = targetX;
        TargetZ = targetZ;
    }

    public float DirectionX { get; }
    public float DirectionZ { get; }
    public AttackStyleId StyleId { get; }
    public bool HasTarget { get; }
    public float TargetX { get; }
    public float TargetZ { get; }

    private protected override void Apply(SimulationContext world) => world.StartPlayerAttack(this);
}

/// <summary>Casts the skill in a hotbar slot at a ground point (TargetX, TargetY).</summary>
public sealed class CastSkillInputCommand : PlayerOrderedInputCommand
{
    public CastSkillInputCommand(int tick, int playerId, int hotbarSlot, float targetX, float targetY, int commandId)
        : base(tick, playerId, commandId)
    {
        HotbarSlot = hotbarSlot;
        TargetX = targetX;
        TargetY = targetY;
    }

    public int HotbarSlot { get; }
    public float TargetX { get; }
    public float TargetY { get; }

    private protected override void Apply(SimulationContext world) => world.CastSkill(this);
}

public sealed class SelectClassInputCommand(int tick, int playerId, string classId, int commandId) : ISimulationCommand
{
    int ISimulationCommand.Tick => tick;
    internal int PlayerId { get; } = playerId;
    internal string ClassId { get; } = classId;
    internal int CommandId { get; } = commandId;

    void ISimulationCommand.Apply(SimulationContext world) => world.SelectClass(PlayerId, ClassId);
}

/// <summary>The host seats a player in an arena at a seat ordinal.</summary>
public sealed class HostSeatPlayerCommand(int tick, int playerId, string username, int arenaIndex, int seatOrdinal, int commandId) : ISimulationCommand
{
    int ISimulationCommand.Tick => tick;
    internal int CommandId { get; } = commandId;

    void ISimulationCommand.Apply(SimulationContext world) => world.SeatPlayer(playerId, username, arenaIndex, seatOrdinal);
}

/// <summary>Starts the next wave in the ordering player's arena.</summary>
public sealed class StartWaveCommand(int tick, int playerId, int commandId) : ISimulationCommand
{
    int ISimulationCommand.Tick => tick;
    internal int CommandId { get; } = commandId;

    void ISimulationCommand.Apply(SimulationContext world) => world.StartWave(playerId);
}

/// <summary>Spawns a creature template as an agent of a team at (X, Z) in an arena.</summary>
public sealed record SpawnCreatureCommand(int Tick, int ArenaIndex, int CreatureTemplateId, int TeamId, float X, float Z, int DirectionDegrees, int CommandId) : ISimulationCommand
{
    public int Level { get; init; } = 1;
    public int SourceEntityId { get; init; }

    void ISimulationCommand.Apply(SimulationContext world) => world.SpawnCreature(this);
}

/// <summary>Host-applied harm (terrain, traps); the amount is floored at 0.1.</summary>
public sealed class HostDamageCommand : ISimulationCommand
{
    public HostDamageCommand(int tick, int targetEntityId, int attackerEntityId, float damage, DamageType damageType, int commandId)
    {
        Tick = tick;
        TargetEntityId = targetEntityId;
        SourceEntityId = attackerEntityId;
        Damage = MathF.Max(0.1f, damage);
        DamageType = damageType;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int TargetEntityId { get; }
    public int SourceEntityId { get; }
    public float Damage { get; }
    public DamageType DamageType { get; }
    public int CommandId { get; }

    void ISimulationCommand.Apply(SimulationContext world) => world.ApplyDamage(TargetEntityId, SourceEntityId, Damage, false);
}

/// <summary>Puts a host's control override on an agent (Automatic clears it).</summary>
public sealed class AgentControlCommand(int tick, int agentEntityId, AgentControlOverride control, int commandId) : ISimulationCommand
{
    int ISimulationCommand.Tick => tick;
    internal int CommandId { get; } = commandId;

    void ISimulationCommand.Apply(SimulationContext world) => world.SetAgentControl(agentEntityId, control);
}

/// <summary>
/// Morale from the social worker: aggression in Q8 fixed point (256 = 1.0) and a preferred target
/// (0 = none), in force until the expiry tick.
/// </summary>
public sealed class SetAgentMoraleCommand(int tick, int agentEntityId, ushort aggressionQ8, int preferredTargetId, int expiresAtTick, int commandId) : ISimulationCommand
{
    int ISimulationCommand.Tick => tick;
    internal int AgentEntityId { get; } = agentEntityId;
    internal ushort AggressionQ8 { get; } = aggressionQ8;
    internal int PreferredTargetId { get; } = preferredTargetId;
    internal int ExpiresAtTick { get; } = expiresAtTick;
    internal int CommandId { get; } = commandId;

    void ISimulationCommand.Apply(SimulationContext world) =>
        world.SetAgentMorale(AgentEntityId, AggressionQ8 / 256f, PreferredTargetId, ExpiresAtTick);
}
