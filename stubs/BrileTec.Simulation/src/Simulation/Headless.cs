// A stand-in for the BrileTec simulation engine's headless core, written from the callers in this repository.
using BrileTec.Shared.GameData;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Snapshot;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Headless;

public sealed class PlayerProgression
{
    public string ClassId { get; internal set; } = string.Empty;
    public int Level { get; internal set; } = 1;
    public int Experience { get; internal set; }
    public int SkillPoints { get; internal set; }
}

public sealed class PlayerResources
{
    public float Energy { get; internal set; }
    public float MaxEnergy { get; internal set; }
    public float Mana { get; internal set; }
    public float MaxMana { get; internal set; }
    public float Stamina { get; internal set; }
    public float MaxStamina { get; internal set; }
    internal float EnergyRegenPerSecond { get; set; }
}

/// <summary>A seismic plunge readied by its skill; it stays armed until the tick it lapses.</summary>
public sealed class SeismicChargeState
{
    internal int ArmedUntilTick { get; set; } = -1;

    public bool IsArmed(int tick) => tick < ArmedUntilTick;
}

public sealed class SkillSlotState
{
    public int Level { get; internal set; } = 1;
    public int CooldownUntilTick { get; internal set; }
}

/// <summary>The hotbar: skill ids by slot (0 = empty) and each skill's rank and cooldown.</summary>
public sealed class SkillLoadoutState
{
    public int[] Slots { get; internal set; } = [];
    public Dictionary<int, SkillSlotState> SkillStates { get; } = new();
}

/// <summary>A seated player: its entity id is its player id; X and Y are the ground-plane position.</summary>
public sealed class PlayerState
{
    internal PlayerState(int playerId, string username)
    {
        PlayerId = playerId;
        Username = username;
    }

    public int PlayerId { get; }
    internal string Username { get; set; }
    public int TeamId { get; internal set; }
    public int ArenaIndex { get; internal set; }
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Radius { get; } = 0.5f;
    public bool IsAlive { get; internal set; } = true;
    public bool IsSpawned { get; internal set; } = true;
    public bool IsAirborne => JumpStartTick >= 0;
    public bool AuraActive => CurrentTick < AuraUntilTick;
    public int ActiveAuraSkillId { get; internal set; }
    public IReadOnlyList<EquippedItem> Equipment { get; } = [];
    public PlayerProgression Progression { get; } = new();
    public PlayerResources Resources { get; } = new();
    public SeismicChargeState SeismicCharge { get; } = new();
    public SkillLoadoutState SkillLoadout { get; } = new();

    internal float Health { get; set; } = 100f;
    internal float MaxHealth { get; set; } = 100f;
    internal float AttackDamage { get; set; } = 15f;
    internal WeaponType Weapon { get; set; } = WeaponType.Sword;
    internal float VelocityX { get; set; }
    internal float VelocityY { get; set; }
    internal bool IsRunning { get; set; }
    internal int JumpStartTick { get; set; } = -1;
    internal int AuraUntilTick { get; set; }
    internal int CurrentTick { get; set; }
    internal AttackPhase Phase { get; set; }
    internal int PhaseStartTick { get; set; }
    internal float AttackDirX { get; set; } = 1f;
    internal float AttackDirY { get; set; }

    /// <summary>Copies the player's inventory into the UI cells; the stand-in's players carry no items, so every cell is empty.</summary>
    public void CopyInventoryToUiSlots(InventorySlot[] slots) => Array.Fill(slots, default);
}

public sealed class SimulationSystems
{
    internal SimulationSystems(HeadlessSimulationCore core)
    {
        Attack = new AttackSystem();
        Skill = new SkillSystem(core);
        Snapshot = new SnapshotSystem(core);
    }

    public AttackSystem Attack { get; }
    public DamageSystem Damage { get; } = new();
    public SkillSystem Skill { get; }
    public SnapshotSystem Snapshot { get; }
    public WaveSystem Wave { get; } = new();
}

public sealed class AttackSystem
{
    /// <summary>A plunge needs a heavy melee weapon: sword, axe or spear.</summary>
    public bool PlungeWeaponEligible(PlayerState player) =>
        player.Weapon is WeaponType.Sword or WeaponType.Axe or WeaponType.Spear;
}

public sealed class SkillSystem
{
    private readonly HeadlessSimulationCore _core;

    internal SkillSystem(HeadlessSimulationCore core) => _core = core;

    /// <summary>What the hotbar shows for one slot: range, cost, cooldown and whether it can fire now.</summary>
    public SkillActionReadout EvaluateCast(PlayerState player, int hotbarSlot, int tick)
    {
        var slots = player.SkillLoadout.Slots;
        int skillId = hotbarSlot >= 0 && hotbarSlot < slots.Length ? slots[hotbarSlot] : 0;
        if (skillId <= 0 || !_core.Context.GameData.TryGetSkill(skillId, out var skill))
        {
            return new SkillActionReadout { HotbarSlot = hotbarSlot, SkillId = skillId, Readiness = ActionReadiness.Empty };
        }

        int cooldownTicks = SimulationContext.CooldownTicks(skill, _core.TickRate);
        int? until = player.SkillLoadout.SkillStates.TryGetValue(skillId, out var state) && state.CooldownUntilTick > 0
            ? state.CooldownUntilTick
            : null;
        float cost = SimulationContext.ResourceCost(skill, player);
        var readiness = until > tick
            ? ActionReadiness.Cooldown
            : cost > (skill.ManaCost > 0f && skill.EnergyCost <= 0f ? player.Resources.Mana : player.Resources.Energy)
                ? ActionReadiness.Unaffordable
                : player.Phase != AttackPhase.Idle ? ActionReadiness.AutoAttacking : ActionReadiness.Ready;
        return new SkillActionReadout
        {
            HotbarSlot = hotbarSlot,
            SkillId = skillId,
            Readiness = readiness,
            Range = skill.Range,
            ResourceCost = cost,
            CooldownDurationTicks = cooldownTicks,
            CooldownUntilTick = until,
        };
    }
}

public sealed class SnapshotSystem
{
    private readonly HeadlessSimulationCore _core;

    internal SnapshotSystem(HeadlessSimulationCore core) => _core = core;

    public WorldStateSnapshot BuildSnapshot(bool includeArenaLayout, bool includeGridSnapshot) =>
        _core.Context.BuildSnapshot(includeArenaLayout, includeGridSnapshot);
}

/// <summary>A notice for one player (0 = everyone).</summary>
public sealed record WaveGameMessage(int TargetPlayerId, string Message);

/// <summary>The wave in play: StartWave sets it active and spawns it; it ends when its agents are gone.</summary>
public sealed class WaveSystem
{
    public bool IsActive { get; set; }

    public event Action<WaveGameMessage>? GameMessage;

    internal int WaveNumber { get; set; }
    internal int StartedBy { get; set; }
    internal List<int> WaveAgents { get; } = new();

    internal void Notify(int playerId, string message) => GameMessage?.Invoke(new WaveGameMessage(playerId, message));
}

/// <summary>
/// The authoritative simulation without rendering: commands and mutations are queued and applied
/// on their tick by <see cref="Step()"/>, which then advances agents, attacks, casts and
/// projectiles, hashes the state and raises a snapshot.
/// </summary>
public sealed class HeadlessSimulationCore : IDisposable
{
    private readonly object _queueLock = new();
    private readonly List<(ISimulationCommand Command, long Order)> _pending = new();
    private readonly List<Action> _mutations = new();
    private long _order;
    private bool _disposed;

    public HeadlessSimulationCore(ulong seed, int tickRate, bool armyCombat, SimulationRuntimeProfile? profile)
    {
        TickRate = Math.Max(1, tickRate);
        RuntimeProfile = profile ?? SimulationRuntimeProfile.Default;
        Systems = new SimulationSystems(this);
        Context = new SimulationContext(seed, TickRate, armyCombat, RuntimeProfile, GameDataCatalog.Shared, Systems);
    }

    public SimulationContext Context { get; }
    public SimulationSystems Systems { get; }
    public SimulationRuntimeProfile RuntimeProfile { get; }
    public int CurrentTick => Context.CurrentTick;
    public ulong LastStateHash { get; private set; }
    internal int TickRate { get; }

    public event Action<WorldStateSnapshot>? SnapshotGenerated;

    public event Action<int, ulong>? StateHashGenerated;

    /// <summary>Seats a player in arena 0 if the id has none yet; false when it already existed.</summary>
    public bool EnsurePlayer(int playerId, string username) => Context.EnsurePlayer(playerId, username);

    /// <summary>Queues a command for its tick; one dated at or before the current tick applies on the next step.</summary>
    public void EnqueueInput(ICommand command)
    {
        if (command is not ISimulationCommand simulationCommand)
        {
            throw new ArgumentException($"{command?.GetType().Name ?? "null"} is not a simulation command.", nameof(command));
        }

        lock (_queueLock)
        {
            _pending.Add((simulationCommand, _order++));
        }
    }

    /// <summary>Runs <paramref name="mutation"/> at the head of the next tick.</summary>
    public void EnqueueMutation(Action mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        lock (_queueLock)
        {
            _mutations.Add(mutation);
        }
    }

    public void Step(int ticks)
    {
        for (var i = 0; i < ticks; i++)
        {
            Step();
        }
    }

    public void Step()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Context.BeginTick();
        int tick = Context.CurrentTick;
        List<Action> mutations;
        List<ISimulationCommand> due;
        lock (_queueLock)
        {
            mutations = new List<Action>(_mutations);
            _mutations.Clear();
            due = _pending
                .Where(p => p.Command.Tick <= tick)
                .OrderBy(p => p.Command.Tick)
                .ThenBy(p => p.Order)
                .Select(p => p.Command)
                .ToList();
            _pending.RemoveAll(p => p.Command.Tick <= tick);
        }

        foreach (var mutation in mutations)
        {
            mutation();
        }

        foreach (var command in due)
        {
            command.Apply(Context);
        }

        Context.Advance();
        LastStateHash = Context.ComputeStateHash();
        StateHashGenerated?.Invoke(tick, LastStateHash);
        SnapshotGenerated?.Invoke(Context.BuildSnapshot(false, false));
    }

    public void Dispose()
    {
        _disposed = true;
        lock (_queueLock)
        {
            _pending.Clear();
            _mutations.Clear();
        }

        SnapshotGenerated = null;
        StateHashGenerated = null;
    }
}
