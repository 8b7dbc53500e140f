// A stand-in for the BrileTec simulation engine's world snapshot, written from the callers in this repository.
using BrileTec.Shared.Combat;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;
using CombatCore.Animation;
using CombatCore.Attacks;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Snapshot;

/// <summary>Where a drawn bow points; IsValid only while a bow is drawn or an arrow flies.</summary>
public readonly struct BowFrame
{
    public bool IsValid { get; internal init; }
    public Vector3 Center { get; internal init; }
    public Vector3 Direction { get; internal init; }
}

/// <summary>A seated player as the snapshot reports it; X and Y are the ground-plane coordinates.</summary>
public readonly struct PlayerSnapshot
{
    public int PlayerId { get; internal init; }
    public string Username { get; internal init; }
    public int TeamId { get; internal init; }
    public float X { get; internal init; }
    public float Y { get; internal init; }
    public float VelocityX { get; internal init; }
    public float VelocityY { get; internal init; }
    public float Health { get; internal init; }
    public float MaxHealth { get; internal init; }
    public bool IsAlive { get; internal init; }
    public bool IsRunning { get; internal init; }
    public bool IsAirborne { get; internal init; }
    public float JumpHeight { get; internal init; }
    public WeaponStance WeaponStance { get; internal init; }
    public int EquippedWeaponTemplateId { get; internal init; }
    public int EquippedOffhandTemplateId { get; internal init; }
    public int EquippedArmorTemplateId { get; internal init; }
    public int EquippedHelmetTemplateId { get; internal init; }
    public CombatAnimationPreset ActiveAttackPreset { get; internal init; }
    public AttackPhase CurrentAttackPhase { get; internal init; }
    public int AttackPhaseStartTick { get; internal init; }
    public int AttackWindupTicks { get; internal init; }
    public int AttackStrikeTicks { get; internal init; }
    public int AttackRecoveryTicks { get; internal init; }
    public float AttackDirX { get; internal init; }
    public float AttackDirY { get; internal init; }
    public float AttackPhaseDirX { get; internal init; }
    public float AttackPhaseDirZ { get; internal init; }
    public BowFrame BowFrame { get; internal init; }
}

/// <summary>A projectile in flight.</summary>
public readonly struct ProjectileSnapshot
{
    public int ProjectileId { get; internal init; }
    public DamageSourceKind SourceKind { get; internal init; }
    public int SourceEntityId { get; internal init; }
    public int SourceSkillId { get; internal init; }
    public int TeamId { get; internal init; }
    public int ReleaseTick { get; internal init; }
    public Vector3 Position { get; internal init; }
    public Vector3 Velocity { get; internal init; }
    public BowFrame BowFrame { get; internal init; }
}

/// <summary>Where and when a projectile struck; target 0 when it hit nothing.</summary>
public readonly struct ProjectileImpactSnapshot
{
    public int ProjectileId { get; internal init; }
    public int Tick { get; internal init; }
    public int TargetEntityId { get; internal init; }
    public Vector3 HitPosition { get; internal init; }
    public Vector3 Direction { get; internal init; }
    public bool Sticks { get; internal init; }
}

/// <summary>
/// The world on one tick. Sections the stand-in does not simulate (towers, NPCs, pickups, market
/// and the like) are carried through unchanged and are empty in the snapshots it builds.
/// </summary>
public sealed class WorldStateSnapshot
{
    internal WorldStateSnapshot()
    {
    }

    public int Tick { get; internal init; }
    public IReadOnlyList<PlayerSnapshot> Players { get; internal init; } = [];
    public IReadOnlyList<AIAgentSnapshot> Agents { get; internal init; } = [];
    public IReadOnlyList<ProjectileSnapshot> Projectiles { get; internal init; } = [];
    public IReadOnlyList<ProjectileImpactSnapshot> ProjectileImpacts { get; internal init; } = [];
    public SkillCastStateSnapshot SkillCastState { get; internal init; } = SkillCastStateSnapshot.Empty;
    public MeteorRainStateSnapshot MeteorRainState { get; internal init; } = MeteorRainStateSnapshot.Empty;
    public ArenaLayout? ArenaLayout { get; internal init; }
    public MultiArenaLayout? MultiArena { get; internal init; }
    public byte[]? GridSnapshot { get; internal init; }
    public PlayerUiStateSnapshot? PlayerUiState { get; internal init; }
    public IReadOnlyList<object> Towers { get; internal init; } = [];
    public IReadOnlyList<object> AgentPaths { get; internal init; } = [];
    public IReadOnlyList<object> TowerDebris { get; internal init; } = [];
    public IReadOnlyList<object> Npcs { get; internal init; } = [];
    public IReadOnlyList<object> WorldPickups { get; internal init; } = [];
    public IReadOnlyList<object> GoldDrops { get; internal init; } = [];
    public IReadOnlyList<object> LootContainers { get; internal init; } = [];
    public IReadOnlyList<object> WorldObjectRemovals { get; internal init; } = [];
    public IReadOnlyList<object> ArenaGridSnapshots { get; internal init; } = [];
    public object? BuildEnvironment { get; internal init; }
    public bool HasBuildEnvironmentPayload { get; internal init; }
    public object? StormLinkState { get; internal init; }
    public object? MarketState { get; internal init; }
    public object? QuestState { get; internal init; }
    public object? ShopState { get; internal init; }
    public object? CraftingState { get; internal init; }

    /// <summary>A copy with the cached world sections and the player UI replaced.</summary>
    public WorldStateSnapshot WithCachedWorldData(
        ArenaLayout? arenaLayout,
        byte[]? gridSnapshot,
        MultiArenaLayout? multiArena,
        IReadOnlyList<object> arenaGridSnapshots,
        object? buildEnvironment,
        bool hasBuildEnvironmentPayload,
        PlayerUiStateSnapshot? playerUiState,
        object? marketState,
        object? questState,
        object? shopState,
        object? craftingState) =>
        new()
        {
            Tick = Tick,
            Players = Players,
            Agents = Agents,
            Projectiles = Projectiles,
            ProjectileImpacts = ProjectileImpacts,
            SkillCastState = SkillCastState,
            MeteorRainState = MeteorRainState,
            Towers = Towers,
            AgentPaths = AgentPaths,
            TowerDebris = TowerDebris,
            Npcs = Npcs,
            WorldPickups = WorldPickups,
            GoldDrops = GoldDrops,
            LootContainers = LootContainers,
            WorldObjectRemovals = WorldObjectRemovals,
            StormLinkState = StormLinkState,
            ArenaLayout = arenaLayout,
            GridSnapshot = gridSnapshot,
            MultiArena = multiArena,
            ArenaGridSnapshots = arenaGridSnapshots,
            BuildEnvironment = buildEnvironment,
            HasBuildEnvironmentPayload = hasBuildEnvironmentPayload,
            PlayerUiState = playerUiState,
            MarketState = marketState,
            QuestState = questState,
            ShopState = shopState,
            CraftingState = craftingState,
        };

    /// <summary>A copy with the per-viewer sections replaced (what one client may see).</summary>
    public WorldStateSnapshot WithVisibilityFilter(
        IReadOnlyList<PlayerSnapshot> players,
        IReadOnlyList<object> towers,
        IReadOnlyList<AIAgentSnapshot> agents,
        IReadOnlyList<ProjectileSnapshot> projectiles,
        IReadOnlyList<object> agentPaths,
        IReadOnlyList<object> towerDebris,
        IReadOnlyList<object> npcs,
        IReadOnlyList<object> worldPickups,
        IReadOnlyList<object> goldDrops,
        IReadOnlyList<object> lootContainers,
        object? buildEnvironment,
        SkillCastStateSnapshot skillCastState,
        IReadOnlyList<ProjectileImpactSnapshot> projectileImpacts,
        IReadOnlyList<object> worldObjectRemovals,
        object? stormLinkState) =>
        new()
        {
            Tick = Tick,
            Players = players,
            Towers = towers,
            Agents = agents,
            Projectiles = projectiles,
            AgentPaths = agentPaths,
            TowerDebris = towerDebris,
            Npcs = npcs,
            WorldPickups = worldPickups,
            GoldDrops = goldDrops,
            LootContainers = lootContainers,
            BuildEnvironment = buildEnvironment,
            SkillCastState = skillCastState,
            ProjectileImpacts = projectileImpacts,
            WorldObjectRemovals = worldObjectRemovals,
            StormLinkState = stormLinkState,
            MeteorRainState = MeteorRainState,
            ArenaLayout = ArenaLayout,
            GridSnapshot = GridSnapshot,
            MultiArena = MultiArena,
            ArenaGridSnapshots = ArenaGridSnapshots,
            HasBuildEnvironmentPayload = HasBuildEnvironmentPayload,
            PlayerUiState = PlayerUiState,
            MarketState = MarketState,
            QuestState = QuestState,
            ShopState = ShopState,
            CraftingState = CraftingState,
        };
}
