// A stand-in for the BrileTec simulation engine's world state, written from the callers in this repository.
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using CombatCore.Animation;
using CombatCore.Attacks;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Core;

/// <summary>Which world the simulation builds: Default has one arena, Arena four side by side.</summary>
public sealed class SimulationRuntimeProfile
{
    private SimulationRuntimeProfile(string id, int arenaCount)
    {
        Id = id;
        ArenaCount = arenaCount;
    }

    public static SimulationRuntimeProfile Default { get; } = new("default", 1);

    public static SimulationRuntimeProfile Arena { get; } = new("arena", 4);

    public string Id { get; }

    internal int ArenaCount { get; }
}

/// <summary>
/// The world the core advances: seated players, agents spawned from creature templates, skill
/// casts and projectiles, all in entity-id order so that the same seed and commands give the same
/// state. Players are team 0 and their entity id is their player id; agents get ids from 1000 up.
/// </summary>
public sealed class SimulationContext
{
    internal const float ArenaSize = 40f;
    private const int FirstAgentId = 1000;
    private const int CorpseTicks = 100;
    private const float PlayerWalkSpeed = 5f;
    private const float PlayerRunSpeed = 8f;
    private const float PlayerMeleeReach = 2f;
    private const float AgentRadius = 0.5f;
    private const float ProjectileSpeed = 20f;
    private const float ProjectileHitRadius = 0.6f;
    private const float CriticalChance = 0.1f;

    private readonly int _tickRate;
    private readonly bool _armyCombat;
    private readonly SimulationSystems _systems;
    private readonly SortedDictionary<int, PlayerState> _players = new();
    private readonly SortedDictionary<int, AIAgentState> _agents = new();
    private readonly List<Projectile> _projectiles = new();
    private readonly List<ProjectileImpactSnapshot> _impacts = new();
    private readonly List<ActiveCast> _casts = new();
    private readonly Dictionary<int, NavigationGrid> _grids = new();
    private ArenaLayout? _layout;
    private ulong _rng;
    private int _nextAgentId = FirstAgentId;
    private int _nextProjectileId = 1;
    private int _nextCastId = 1;

    internal SimulationContext(ulong seed, int tickRate, bool armyCombat, SimulationRuntimeProfile profile, GameDataCatalog data, SimulationSystems systems)
    {
        _tickRate = tickRate;
        _armyCombat = armyCombat;
        _systems = systems;
        _rng = seed ^ 0x9E3779B97F4A7C15UL;
        GameData = data;
        MultiArena = new MultiArenaLayout(profile.ArenaCount, ArenaSize);
    }

    public int CurrentTick { get; private set; }

    public GameDataCatalog GameData { get; }

    public MultiArenaLayout? MultiArena { get; }

    public PlayerState? GetPlayerIfExists(int playerId) =>
        _players.TryGetValue(playerId, out var player) ? player : null;

    public AIAgentState? GetAgentIfExists(int entityId) =>
        _agents.TryGetValue(entityId, out var agent) ? agent : null;

    /// <summary>Fills <paramref name="buffer"/> with every agent, in entity-id order.</summary>
    public void ReadAgents(List<AIAgentState> buffer)
    {
        buffer.Clear();
        buffer.AddRange(_agents.Values);
    }

    public NavigationGrid? GetGridForArena(int arenaIndex)
    {
        if (MultiArena is null || arenaIndex < 0 || arenaIndex >= MultiArena.Arenas.Length)
        {
            return null;
        }

        if (!_grids.TryGetValue(arenaIndex, out var grid))
        {
            grid = new NavigationGrid(1f, MultiArena.Arenas[arenaIndex], AgentRadius, MultiArena.GetArenaCenter(arenaIndex));
            _grids[arenaIndex] = grid;
        }

        return grid;
    }

    internal static int CooldownTicks(SkillDefinition skill, int tickRate) =>
        Math.Max(1, (int)MathF.Round(skill.CooldownSeconds * tickRate));

    /// <summary>Energy cost is a percentage of the player's maximum energy; mana cost is absolute.</summary>
    internal static float ResourceCost(SkillDefinition skill, PlayerState player) =>
        skill.EnergyCost > 0f ? player.Resources.MaxEnergy * skill.EnergyCost / 100f : skill.ManaCost;

    internal void BeginTick()
    {
        CurrentTick++;
        _impacts.Clear();
        foreach (var player in _players.Values)
        {
            player.CurrentTick = CurrentTick;
            player.VelocityX = 0f;
            player.VelocityY = 0f;
            player.IsRunning = false;
        }
    }

    internal bool EnsurePlayer(int playerId, string username)
    {
        if (_players.ContainsKey(playerId))
        {
            return false;
        }

        SeatPlayer(playerId, username, 0, _players.Count);
        return true;
    }

    /// <summary>Places the player on the west side of the arena, seats 2.5 m apart, at full health.</summary>
    internal void SeatPlayer(int playerId, string username, int arenaIndex, int seatOrdinal)
    {
        if (!_players.TryGetValue(playerId, out var player))
        {
            player = new PlayerState(playerId, username) { CurrentTick = CurrentTick };
            _players[playerId] = player;
            ApplyClass(player, null);
        }

        player.Username = username;
        var arena = Arena(arenaIndex);
        player.ArenaIndex = ArenaIndexOf(arenaIndex);
        var center = MultiArena!.GetArenaCenter(player.ArenaIndex);
        (player.X, player.Y) = arena.Clamp(center.X - arena.MovementBounds.X * 0.6f, center.Z + (seatOrdinal - 1.5f) * 2.5f);
        player.IsAlive = true;
        player.IsSpawned = true;
        player.Health = player.MaxHealth;
    }

    internal void SelectClass(int playerId, string classId)
    {
        if (_players.TryGetValue(playerId, out var player) && player.IsAlive
            && GameData.Classes.TryGetValue(classId, out var definition))
        {
            ApplyClass(player, definition);
        }
    }

    private void ApplyClass(PlayerState player, ClassDefinition? definition)
    {
        float Stat(string name, float fallback) => definition?.BaseStats.GetValueOrDefault(name, fallback) ?? fallback;
        player.Progression.ClassId = definition?.Id ?? string.Empty;
        player.MaxHealth = Stat("MaxHealth", 100f);
        player.Health = player.MaxHealth;
        player.AttackDamage = Stat("AttackDamage", 15f);
        player.Weapon = definition?.Weapon ?? WeaponType.Sword;
        player.Resources.MaxEnergy = Stat("MaxEnergy", 100f);
        player.Resources.Energy = player.Resources.MaxEnergy;
        player.Resources.MaxMana = Stat("MaxMana", 0f);
        player.Resources.Mana = player.Resources.MaxMana;
        player.Resources.MaxStamina = Stat("MaxStamina", 100f);
        player.Resources.Stamina = player.Resources.MaxStamina;
        player.Resources.EnergyRegenPerSecond = definition?.ResourceRegen.GetValueOrDefault("EnergyRegen", 5f) ?? 5f;
        player.SkillLoadout.Slots = definition?.StartingSkills.Take(5).ToArray() ?? [];
        player.SkillLoadout.SkillStates.Clear();
        foreach (var skillId in player.SkillLoadout.Slots)
        {
            player.SkillLoadout.SkillStates[skillId] = new SkillSlotState();
        }
    }

    internal void MovePlayer(MoveCommand move)
    {
        if (!_players.TryGetValue(move.PlayerId, out var player) || !player.IsAlive)
        {
            return;
        }

        float length = MathF.Sqrt(move.DeltaX * move.DeltaX + move.DeltaY * move.DeltaY);
        if (length > 0f)
        {
            // A stick input longer than 1 moves at full speed, a shorter one proportionally.
            float scale = (move.RunHeld ? PlayerRunSpeed : PlayerWalkSpeed) * MathF.Min(1f, length) / length;
            player.VelocityX = move.DeltaX * scale;
            player.VelocityY = move.DeltaY * scale;
            player.IsRunning = move.RunHeld;
            var (x, y) = Step(player.ArenaIndex, player.X, player.Y, player.VelocityX / _tickRate, player.VelocityY / _tickRate);
            (player.X, player.Y) = (x, y);
            player.AttackDirX = move.DeltaX / length;
            player.AttackDirY = move.DeltaY / length;
        }

        if (move.JumpPressed && !player.IsAirborne)
        {
            player.JumpStartTick = CurrentTick;
        }
    }

    internal void StartPlayerAttack(MeleeAttackCommand attack)
    {
        if (!_players.TryGetValue(attack.PlayerId, out var player) || !player.IsAlive || player.Phase != AttackPhase.Idle)
        {
            return;
        }

        float dx = attack.HasTarget ? attack.TargetX - player.X : attack.DirectionX;
        float dz = attack.HasTarget ? attack.TargetZ - player.Y : attack.DirectionZ;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        if (length > 0.0001f)
        {
            player.AttackDirX = dx / length;
            player.AttackDirY = dz / length;
        }

        player.Phase = AttackPhase.Windup;
        player.PhaseStartTick = CurrentTick;
    }

    internal void CastSkill(CastSkillInputCommand cast)
    {
        if (!_players.TryGetValue(cast.PlayerId, out var player) || !player.IsAlive)
        {
            return;
        }

        var readout = _systems.Skill.EvaluateCast(player, cast.HotbarSlot, CurrentTick);
        if (readout.Readiness is not (ActionReadiness.Ready or ActionReadiness.AutoAttacking)
            || !GameData.TryGetSkill(readout.SkillId, out var skill) || skill.Kind != SkillKind.Active)
        {
            return;
        }

        if (skill.EnergyCost > 0f)
        {
            player.Resources.Energy -= readout.ResourceCost;
        }
        else
        {
            player.Resources.Mana -= readout.ResourceCost;
        }

        player.SkillLoadout.SkillStates[skill.Id].CooldownUntilTick = CurrentTick + readout.CooldownDurationTicks!.Value;

        // The aim point is pulled in to the skill's range.
        float dx = cast.TargetX - player.X;
        float dz = cast.TargetY - player.Y;
        float distance = MathF.Sqrt(dx * dx + dz * dz);
        float reach = skill.Range > 0f ? MathF.Min(distance, skill.Range) : 0f;
        float dirX = distance > 0.0001f ? dx / distance : player.AttackDirX;
        float dirZ = distance > 0.0001f ? dz / distance : player.AttackDirY;
        int hitTick = CurrentTick + Math.Max(1, (int)MathF.Round(skill.CastTimeSeconds * _tickRate));
        int endTick = hitTick + Math.Max(10, (int)MathF.Round(skill.DurationSeconds * _tickRate));
        var targetX = skill.TargetMode == SkillTargetMode.Self ? player.X : player.X + dirX * reach;
        var targetZ = skill.TargetMode == SkillTargetMode.Self ? player.Y : player.Y + dirZ * reach;
        _casts.Add(new ActiveCast(skill, player.PlayerId, new SkillCastStateEntrySnapshot
        {
            CastId = _nextCastId++,
            SkillId = skill.Id,
            Level = player.SkillLoadout.SkillStates[skill.Id].Level,
            CasterEntityId = player.PlayerId,
            CasterTeamId = player.TeamId,
            StartTick = CurrentTick,
            HitTick = hitTick,
            EndTick = endTick,
            State = SkillCastVisualState.Active,
            Flags = (byte)(skill.EffectType == SkillEffectType.Projectile ? SkillCastFlags.MovementFlag : SkillCastFlags.None),
            TargetMode = skill.TargetMode,
            DirectionX = dirX,
            DirectionZ = dirZ,
            TargetX = targetX,
            TargetZ = targetZ,
            Range = skill.Range,
            Radius = skill.Radius,
        }));
    }

    /// <summary>Spawns the creature template as an agent at full health, clamped into the arena.</summary>
    internal void SpawnCreature(SpawnCreatureCommand spawn)
    {
        if (!GameData.TryGetCreature(spawn.CreatureTemplateId, out var creature))
        {
            return;
        }

        SpawnAgent(creature, spawn.TeamId, spawn.ArenaIndex, spawn.X, spawn.Z, spawn.DirectionDegrees);
    }

    private AIAgentState SpawnAgent(CreatureDefinition creature, int teamId, int arenaIndex, float x, float z, float directionDegrees)
    {
        int arena = ArenaIndexOf(arenaIndex);
        var (cx, cz) = Arena(arena).Clamp(x, z);
        float radians = MathUtil.DegreesToRadians(directionDegrees);
        var agent = new AIAgentState
        {
            EntityId = _nextAgentId++,
            CreatureTemplateId = creature.Id,
            DisplayName = creature.Name,
            TeamId = teamId,
            ArenaIndex = arena,
            X = cx,
            Z = cz,
            Facing = new Vector2(MathF.Cos(radians), MathF.Sin(radians)),
            MoveSpeed = creature.MoveSpeed,
            AttackDamage = creature.AttackDamage,
            AttackCooldownTicks = Math.Max(1, (int)MathF.Round((creature.AttackCooldownSeconds > 0f ? creature.AttackCooldownSeconds : 1f) * _tickRate)),
            EquippedWeaponType = creature.Weapon,
        };
        agent.Agent.AttackRange = creature.AttackRange;
        agent.Vitals.MaxHealth = creature.MaxHealth;
        agent.Vitals.Health = creature.MaxHealth;
        _agents[agent.EntityId] = agent;
        return agent;
    }

    /// <summary>Lowers the target's health; at zero it dies. Damage to the dead or unknown is ignored.</summary>
    internal void ApplyDamage(int targetId, int sourceId, float amount, bool critical)
    {
        if (!float.IsFinite(amount) || amount <= 0f)
        {
            return;
        }

        if (_players.TryGetValue(targetId, out var player))
        {
            if (!player.IsAlive)
            {
                return;
            }

            player.Health = MathF.Max(0f, player.Health - amount);
            _systems.Damage.RaiseDamage(CurrentTick, targetId, sourceId, amount, critical);
            if (player.Health <= 0f)
            {
                player.IsAlive = false;
                player.Phase = AttackPhase.Idle;
                _systems.Damage.RaiseDeath(CurrentTick, targetId, sourceId);
            }
        }
        else if (_agents.TryGetValue(targetId, out var agent) && agent.IsAlive)
        {
            agent.Vitals.Health = MathF.Max(0f, agent.Vitals.Health - amount);
            _systems.Damage.RaiseDamage(CurrentTick, targetId, sourceId, amount, critical);
            if (agent.Vitals.Health <= 0f)
            {
                agent.IsAlive = false;
                agent.DiedAtTick = CurrentTick;
                agent.AttackPhase.CurrentPhase = AttackPhase.Idle;
                agent.State = AIState.Idle;
                _systems.Damage.RaiseDeath(CurrentTick, targetId, sourceId);
            }
        }
    }

    internal void SetAgentControl(int agentId, AgentControlOverride control)
    {
        if (_agents.TryGetValue(agentId, out var agent) && agent.IsAlive)
        {
            agent.Control = control.Mode == AgentControlMode.Automatic ? null : control;
        }
    }

    internal void SetAgentMorale(int agentId, float aggression, int preferredTargetId, int expiresAtTick)
    {
        if (_agents.TryGetValue(agentId, out var agent) && agent.IsAlive)
        {
            agent.MoraleAggression = aggression;
            agent.Courage = aggression;
            agent.MoralePreferredTargetId = preferredTargetId;
            agent.MoraleExpiresAtTick = expiresAtTick;
        }
    }

    /// <summary>Opens the next wave in the player's arena: 2 + wave number agents of the lowest creature id, team 1, on the east side.</summary>
    internal void StartWave(int playerId)
    {
        var wave = _systems.Wave;
        if (!GameData.TryGetCreature(LowestCreatureId(), out var creature))
        {
            return;
        }

        int arenaIndex = _players.TryGetValue(playerId, out var player) ? player.ArenaIndex : 0;
        var arena = Arena(arenaIndex);
        var center = MultiArena!.GetArenaCenter(arenaIndex);
        wave.WaveNumber++;
        wave.StartedBy = playerId;
        wave.IsActive = true;
        wave.WaveAgents.Clear();
        int count = 2 + wave.WaveNumber;
        for (var i = 0; i < count; i++)
        {
            float x = center.X + arena.MovementBounds.X * 0.6f + NextFloat() * 2f;
            float z = center.Z + (i - (count - 1) * 0.5f) * 2.5f;
            wave.WaveAgents.Add(SpawnAgent(creature, 1, arenaIndex, x, z, 180f).EntityId);
        }

        wave.Notify(playerId, $"Wave {wave.WaveNumber} begins: {count} × {creature.Name}.");
    }

    private int LowestCreatureId() => GameData.CreatureIds.DefaultIfEmpty(0).Min();

    /// <summary>One tick after the commands: resources, attacks, agents, casts, projectiles, the wave.</summary>
    internal void Advance()
    {
        foreach (var player in _players.Values)
        {
            AdvancePlayer(player);
        }

        var removed = new List<int>();
        foreach (var agent in _agents.Values)
        {
            if (!agent.IsAlive)
            {
                if (CurrentTick - agent.DiedAtTick >= CorpseTicks)
                {
                    removed.Add(agent.EntityId);
                }

                continue;
            }

            AdvanceAgent(agent);
        }

        foreach (var id in removed)
        {
            _agents[id].IsSpawned = false;
            _agents.Remove(id);
        }

        AdvanceCasts();
        AdvanceProjectiles();
        AdvanceWave();
    }

    private void AdvancePlayer(PlayerState player)
    {
        if (!player.IsAlive)
        {
            return;
        }

        var resources = player.Resources;
        resources.Energy = MathF.Min(resources.MaxEnergy, resources.Energy + resources.EnergyRegenPerSecond / _tickRate);
        if (player.IsAirborne && CurrentTick - player.JumpStartTick >= JumpTicks)
        {
            player.JumpStartTick = -1;
        }

        var (windup, strike, recovery) = PlayerAttackTicks;
        int elapsed = CurrentTick - player.PhaseStartTick;
        switch (player.Phase)
        {
            case AttackPhase.Windup when elapsed >= windup:
                player.Phase = AttackPhase.Hit;
                StrikeAround(player.PlayerId, player.TeamId, player.ArenaIndex, player.X, player.Y, player.AttackDirX, player.AttackDirY,
                    PlayerMeleeReach, player.AttackDamage * (player.AuraActive ? 1.25f : 1f), player.Weapon == WeaponType.Bow);
                break;
            case AttackPhase.Hit when elapsed >= windup + strike:
                player.Phase = AttackPhase.Recovery;
                break;
            case AttackPhase.Recovery when elapsed >= windup + strike + recovery:
                player.Phase = AttackPhase.Idle;
                break;
        }
    }

    private (int Windup, int Strike, int Recovery) PlayerAttackTicks =>
        (Math.Max(1, _tickRate * 3 / 25), Math.Max(1, _tickRate / 25), Math.Max(1, _tickRate * 4 / 25));

    private int JumpTicks => Math.Max(1, _tickRate * 2 / 5);

    /// <summary>
    /// A player's swing: it hits every enemy agent within reach in front of the player (a bow
    /// looses an arrow along the direction instead).
    /// </summary>
    private void StrikeAround(int sourceId, int teamId, int arenaIndex, float x, float z, float dirX, float dirZ, float reach, float damage, bool ranged)
    {
        if (ranged)
        {
            Launch(DamageSourceKind.Player, sourceId, teamId, arenaIndex, 0, x, z, dirX, dirZ, damage, 15f);
            return;
        }

        foreach (var agent in _agents.Values)
        {
            if (!agent.IsAlive || agent.TeamId == teamId || agent.ArenaIndex != arenaIndex)
            {
                continue;
            }

            float dx = agent.X - x;
            float dz = agent.Z - z;
            float distance = MathF.Sqrt(dx * dx + dz * dz);
            bool inFront = distance < 0.0001f || (dx * dirX + dz * dirZ) / distance >= 0.3f;
            if (distance <= reach + AgentRadius && inFront)
            {
                ApplyDamage(agent.EntityId, sourceId, damage, false);
            }
        }
    }

    private void AdvanceAgent(AIAgentState agent)
    {
        if (agent.Control is { } control && CurrentTick >= control.ExpiresAtTick)
        {
            agent.Control = null;
        }

        if (agent.MoraleExpiresAtTick > 0 && CurrentTick >= agent.MoraleExpiresAtTick)
        {
            agent.MoraleAggression = 1f;
            agent.Courage = 1f;
            agent.MoralePreferredTargetId = 0;
            agent.MoraleExpiresAtTick = 0;
        }

        var attack = agent.AttackPhase;
        if (attack.CurrentPhase != AttackPhase.Idle)
        {
            AdvanceAgentAttack(agent);
            return;
        }

        if (agent.Control is { Mode: AgentControlMode.Move or AgentControlMode.ManualSteer } steer)
        {
            agent.State = AIState.Returning;
            agent.TargetEntityId = 0;
            // A manual steer holds a direction (zero stands still); a move holds a destination.
            if (steer.Mode == AgentControlMode.ManualSteer)
                MoveAgentToward(agent, agent.X + steer.DestX, agent.Z + steer.DestZ, 0f);
            else
                MoveAgentToward(agent, steer.DestX, steer.DestZ, 0.3f);
            return;
        }

        int targetId = agent.Control is { Mode: AgentControlMode.ManualAttack } manual && IsLiveEnemy(agent, manual.TargetEntityId)
            ? manual.TargetEntityId
            : agent.MoralePreferredTargetId != 0 && IsLiveEnemy(agent, agent.MoralePreferredTargetId)
                ? agent.MoralePreferredTargetId
                : NearestEnemy(agent);
        agent.TargetEntityId = targetId;
        if (targetId == 0 || !TryPosition(targetId, out float tx, out float tz, out float targetRadius))
        {
            agent.State = AIState.Idle;
            return;
        }

        // A frightened agent (courage under 0.75) breaks off below a quarter of its health.
        if (agent.Courage < 0.75f && agent.Vitals.Health < agent.Vitals.MaxHealth * 0.25f)
        {
            agent.State = AIState.Fleeing;
            MoveAgentToward(agent, agent.X * 2f - tx, agent.Z * 2f - tz, 0f);
            return;
        }

        float dx = tx - agent.X;
        float dz = tz - agent.Z;
        float distance = MathF.Sqrt(dx * dx + dz * dz);
        float reach = MeleeGeometry.ResolveAIMeleeReach(agent.EquippedWeaponType, agent.Agent.AttackRange, targetRadius);
        if (distance > reach)
        {
            agent.State = AIState.Chasing;
            MoveAgentToward(agent, tx, tz, reach * 0.9f);
            return;
        }

        agent.State = AIState.Combat;
        if (distance > 0.0001f)
        {
            agent.Facing = new Vector2(dx / distance, dz / distance);
        }

        if (CurrentTick >= agent.ReadyAtTick)
        {
            attack.CurrentPhase = AttackPhase.Windup;
            attack.PhaseStartTick = CurrentTick;
            attack.LockedTargetId = targetId;
            attack.WindupTicks = Math.Max(1, _tickRate * 3 / 10);
            attack.StrikeTicks = Math.Max(1, _tickRate / 25);
            attack.RecoveryTicks = Math.Max(1, agent.AttackCooldownTicks / 2);
            attack.Direction = agent.Facing;
        }
    }

    /// <summary>Windup, then the hit on the locked target if it is still in reach (plus 0.5 m), then recovery.</summary>
    private void AdvanceAgentAttack(AIAgentState agent)
    {
        var attack = agent.AttackPhase;
        int elapsed = CurrentTick - attack.PhaseStartTick;
        switch (attack.CurrentPhase)
        {
            case AttackPhase.Windup when elapsed >= attack.WindupTicks:
                attack.CurrentPhase = AttackPhase.Hit;
                if (TryPosition(attack.LockedTargetId, out float tx, out float tz, out float radius) && IsLiveEnemy(agent, attack.LockedTargetId))
                {
                    float dx = tx - agent.X;
                    float dz = tz - agent.Z;
                    float distance = MathF.Sqrt(dx * dx + dz * dz);
                    float reach = MeleeGeometry.ResolveAIMeleeReach(agent.EquippedWeaponType, agent.Agent.AttackRange, radius);
                    bool critical = NextFloat() < CriticalChance;
                    float damage = agent.AttackDamage * agent.MoraleAggression * (critical ? 1.5f : 1f);
                    if (agent.EquippedWeaponType == WeaponType.Bow)
                    {
                        Launch(DamageSourceKind.Agent, agent.EntityId, agent.TeamId, agent.ArenaIndex, 0, agent.X, agent.Z,
                            distance > 0.0001f ? dx / distance : attack.Direction.X, distance > 0.0001f ? dz / distance : attack.Direction.Y, damage, reach + 2f);
                    }
                    else if (distance <= reach + 0.5f)
                    {
                        ApplyDamage(attack.LockedTargetId, agent.EntityId, damage, critical);
                    }

                    // Finishing a swing under half health is a brave muster.
                    if (agent.IsAlive && agent.Vitals.Health < agent.Vitals.MaxHealth * 0.5f)
                    {
                        agent.CourageCyclesCompleted++;
                    }
                }

                break;
            case AttackPhase.Hit when elapsed >= attack.WindupTicks + attack.StrikeTicks:
                attack.CurrentPhase = AttackPhase.Recovery;
                break;
            case AttackPhase.Recovery when elapsed >= attack.WindupTicks + attack.StrikeTicks + attack.RecoveryTicks:
                attack.CurrentPhase = AttackPhase.Idle;
                agent.ReadyAtTick = attack.PhaseStartTick + agent.AttackCooldownTicks;
                break;
        }
    }

    private void MoveAgentToward(AIAgentState agent, float x, float z, float stopDistance)
    {
        float dx = x - agent.X;
        float dz = z - agent.Z;
        float distance = MathF.Sqrt(dx * dx + dz * dz);
        if (distance <= stopDistance || distance < 0.0001f)
        {
            return;
        }

        float step = MathF.Min(agent.MoveSpeed / _tickRate, distance - stopDistance);
        agent.Facing = new Vector2(dx / distance, dz / distance);
        (agent.X, agent.Z) = Step(agent.ArenaIndex, agent.X, agent.Z, dx / distance * step, dz / distance * step);
    }

    /// <summary>Moves by (dx, dz) inside the arena bounds, sliding along an axis where a pillar blocks the step.</summary>
    private (float X, float Z) Step(int arenaIndex, float x, float z, float dx, float dz)
    {
        var arena = Arena(arenaIndex);
        var grid = GetGridForArena(ArenaIndexOf(arenaIndex));
        (float X, float Z)[] tries = [arena.Clamp(x + dx, z + dz), arena.Clamp(x + dx, z), arena.Clamp(x, z + dz)];
        foreach (var candidate in tries)
        {
            if (grid is null || grid.IsWalkable(candidate.X, candidate.Z))
            {
                return candidate;
            }
        }

        return (x, z);
    }

    private bool IsLiveEnemy(AIAgentState agent, int entityId)
    {
        if (_players.TryGetValue(entityId, out var player))
        {
            return player.IsAlive && player.TeamId != agent.TeamId && player.ArenaIndex == agent.ArenaIndex;
        }

        return _armyCombat && _agents.TryGetValue(entityId, out var other) && other.IsAlive
            && other.TeamId != agent.TeamId && other.ArenaIndex == agent.ArenaIndex;
    }

    /// <summary>The nearest live enemy in the agent's arena (players, and agents of other teams under army combat); ties go to the lower id.</summary>
    private int NearestEnemy(AIAgentState agent)
    {
        int best = 0;
        float bestDistance = float.MaxValue;
        void Consider(int id, float x, float z)
        {
            float d = (x - agent.X) * (x - agent.X) + (z - agent.Z) * (z - agent.Z);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = id;
            }
        }

        foreach (var player in _players.Values)
        {
            if (IsLiveEnemy(agent, player.PlayerId))
            {
                Consider(player.PlayerId, player.X, player.Y);
            }
        }

        if (_armyCombat)
        {
            foreach (var other in _agents.Values)
            {
                if (IsLiveEnemy(agent, other.EntityId))
                {
                    Consider(other.EntityId, other.X, other.Z);
                }
            }
        }

        return best;
    }

    private bool TryPosition(int entityId, out float x, out float z, out float radius)
    {
        if (_players.TryGetValue(entityId, out var player))
        {
            (x, z, radius) = (player.X, player.Y, player.Radius);
            return true;
        }

        if (_agents.TryGetValue(entityId, out var agent))
        {
            (x, z, radius) = (agent.X, agent.Z, AgentRadius);
            return true;
        }

        (x, z, radius) = (0f, 0f, 0f);
        return false;
    }

    private void AdvanceCasts()
    {
        for (int i = 0; i < _casts.Count; i++)
        {
            var cast = _casts[i];
            if (!cast.Resolved && CurrentTick >= cast.Entry.HitTick)
            {
                cast.Resolved = true;
                cast.Entry = cast.Entry with { State = SkillCastVisualState.Impact };
                ResolveCast(cast);
            }
        }

        _casts.RemoveAll(c => CurrentTick >= c.Entry.EndTick);
    }

    private void ResolveCast(ActiveCast cast)
    {
        if (!_players.TryGetValue(cast.CasterId, out var caster) || !caster.IsAlive)
        {
            return;
        }

        var skill = cast.Skill;
        var entry = cast.Entry;
        if (skill.EffectType == SkillEffectType.Projectile)
        {
            Launch(DamageSourceKind.Player, caster.PlayerId, caster.TeamId, caster.ArenaIndex, skill.Id, caster.X, caster.Y,
                entry.DirectionX, entry.DirectionZ, skill.Damage, MathF.Max(1f, skill.Range));
            return;
        }

        if (skill.TargetMode == SkillTargetMode.Self)
        {
            int durationTicks = Math.Max(1, (int)MathF.Round(skill.DurationSeconds * _tickRate));
            if (skill.EffectType == SkillEffectType.SeismicPlunge)
            {
                caster.SeismicCharge.ArmedUntilTick = CurrentTick + durationTicks;
            }
            else
            {
                caster.ActiveAuraSkillId = skill.Id;
                caster.AuraUntilTick = CurrentTick + durationTicks;
            }

            return;
        }

        float radius = MathF.Max(1f, skill.Radius);
        foreach (var agent in _agents.Values.ToArray())
        {
            if (agent.IsAlive && agent.TeamId != caster.TeamId && agent.ArenaIndex == caster.ArenaIndex
                && (agent.X - entry.TargetX) * (agent.X - entry.TargetX) + (agent.Z - entry.TargetZ) * (agent.Z - entry.TargetZ) <= radius * radius)
            {
                ApplyDamage(agent.EntityId, caster.PlayerId, skill.Damage, false);
            }
        }
    }

    private void Launch(DamageSourceKind kind, int sourceId, int teamId, int arenaIndex, int skillId, float x, float z, float dirX, float dirZ, float damage, float range)
    {
        _projectiles.Add(new Projectile
        {
            Id = _nextProjectileId++,
            Kind = kind,
            SourceId = sourceId,
            SkillId = skillId,
            TeamId = teamId,
            ArenaIndex = arenaIndex,
            ReleaseTick = CurrentTick,
            X = x,
            Z = z,
            DirX = dirX,
            DirZ = dirZ,
            Damage = damage,
            RemainingRange = range,
        });
    }

    /// <summary>Projectiles fly straight at 20 m/s and hit the first enemy within 0.6 m (lowest id first), or drop at the end of their range.</summary>
    private void AdvanceProjectiles()
    {
        float step = ProjectileSpeed / _tickRate;
        foreach (var projectile in _projectiles)
        {
            projectile.X += projectile.DirX * step;
            projectile.Z += projectile.DirZ * step;
            projectile.RemainingRange -= step;
            int hit = 0;
            foreach (var player in _players.Values)
            {
                if (hit == 0 && player.IsAlive && player.TeamId != projectile.TeamId && player.ArenaIndex == projectile.ArenaIndex
                    && Near(player.X, player.Y, projectile))
                {
                    hit = player.PlayerId;
                }
            }

            foreach (var agent in _agents.Values)
            {
                if (hit == 0 && agent.IsAlive && agent.TeamId != projectile.TeamId && agent.ArenaIndex == projectile.ArenaIndex
                    && Near(agent.X, agent.Z, projectile))
                {
                    hit = agent.EntityId;
                }
            }

            if (hit != 0 || projectile.RemainingRange <= 0f)
            {
                projectile.Done = true;
                _impacts.Add(new ProjectileImpactSnapshot
                {
                    ProjectileId = projectile.Id,
                    Tick = CurrentTick,
                    TargetEntityId = hit,
                    HitPosition = new Vector3(projectile.X, 1f, projectile.Z),
                    Direction = new Vector3(projectile.DirX, 0f, projectile.DirZ),
                    Sticks = true,
                });
                if (hit != 0)
                {
                    ApplyDamage(hit, projectile.SourceId, projectile.Damage, false);
                }
            }
        }

        _projectiles.RemoveAll(p => p.Done);

        static bool Near(float x, float z, Projectile p) =>
            (x - p.X) * (x - p.X) + (z - p.Z) * (z - p.Z) <= ProjectileHitRadius * ProjectileHitRadius;
    }

    private void AdvanceWave()
    {
        var wave = _systems.Wave;
        if (!wave.IsActive || wave.WaveAgents.Count == 0)
        {
            return;
        }

        if (wave.WaveAgents.All(id => !_agents.TryGetValue(id, out var agent) || !agent.IsAlive))
        {
            wave.IsActive = false;
            wave.WaveAgents.Clear();
            wave.Notify(wave.StartedBy, $"Wave {wave.WaveNumber} cleared.");
        }
    }

    private ArenaDefinition Arena(int arenaIndex) => MultiArena!.Arenas[ArenaIndexOf(arenaIndex)];

    private int ArenaIndexOf(int arenaIndex) => Math.Clamp(arenaIndex, 0, MultiArena!.Arenas.Length - 1);

    private float NextFloat()
    {
        // SplitMix64: the one random source of the world, seeded by the core's seed.
        _rng += 0x9E3779B97F4A7C15UL;
        ulong z = _rng;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        z ^= z >> 31;
        return (z >> 40) / (float)(1UL << 24);
    }

    /// <summary>FNV-1a over the tick, the random state and every player, agent, cast, projectile and the wave.</summary>
    internal ulong ComputeStateHash()
    {
        ulong hash = 14695981039346656037UL;
        void Mix(long value)
        {
            for (int i = 0; i < 8; i++)
            {
                hash ^= (byte)(value >> (i * 8));
                hash *= 1099511628211UL;
            }
        }

        void MixFloat(float value) => Mix(BitConverter.SingleToInt32Bits(value));
        void MixString(string value)
        {
            foreach (char c in value)
            {
                Mix(c);
            }
        }

        Mix(CurrentTick);
        Mix((long)_rng);
        foreach (var p in _players.Values)
        {
            Mix(p.PlayerId);
            Mix(p.ArenaIndex);
            MixFloat(p.X);
            MixFloat(p.Y);
            MixFloat(p.Health);
            Mix(p.IsAlive ? 1 : 0);
            MixString(p.Progression.ClassId);
            MixFloat(p.Resources.Energy);
            Mix((int)p.Phase);
            Mix(p.PhaseStartTick);
        }

        foreach (var a in _agents.Values)
        {
            Mix(a.EntityId);
            Mix(a.CreatureTemplateId);
            Mix(a.TeamId);
            MixFloat(a.X);
            MixFloat(a.Z);
            MixFloat(a.Vitals.Health);
            Mix(a.IsAlive ? 1 : 0);
            Mix((int)a.AttackPhase.CurrentPhase);
            Mix(a.TargetEntityId);
            MixFloat(a.MoraleAggression);
        }

        foreach (var c in _casts)
        {
            Mix(c.Entry.CastId);
            Mix(c.Entry.SkillId);
            Mix(c.Entry.HitTick);
        }

        foreach (var p in _projectiles)
        {
            Mix(p.Id);
            MixFloat(p.X);
            MixFloat(p.Z);
        }

        Mix(_systems.Wave.IsActive ? 1 : 0);
        Mix(_systems.Wave.WaveNumber);
        return hash;
    }

    internal WorldStateSnapshot BuildSnapshot(bool includeArenaLayout, bool includeGridSnapshot)
    {
        var players = _players.Values.Select(PlayerSnapshotOf).ToArray();
        var agents = _agents.Values.Select(AgentSnapshotOf).ToArray();
        var projectiles = _projectiles.Select(p => new ProjectileSnapshot
        {
            ProjectileId = p.Id,
            SourceKind = p.Kind,
            SourceEntityId = p.SourceId,
            SourceSkillId = p.SkillId,
            TeamId = p.TeamId,
            ReleaseTick = p.ReleaseTick,
            Position = new Vector3(p.X, 1f, p.Z),
            Velocity = new Vector3(p.DirX * ProjectileSpeed, 0f, p.DirZ * ProjectileSpeed),
            BowFrame = p.SkillId == 0
                ? new BowFrame { IsValid = true, Center = new Vector3(p.X, 1f, p.Z), Direction = new Vector3(p.DirX, 0f, p.DirZ) }
                : default,
        }).ToArray();
        if (includeArenaLayout)
        {
            _layout ??= ArenaLayout.From(MultiArena!);
        }

        return new WorldStateSnapshot
        {
            Tick = CurrentTick,
            Players = players,
            Agents = agents,
            Projectiles = projectiles,
            ProjectileImpacts = _impacts.ToArray(),
            SkillCastState = new SkillCastStateSnapshot(_casts.Select(c => c.Entry).ToArray()),
            ArenaLayout = includeArenaLayout ? _layout : null,
            MultiArena = MultiArena,
            GridSnapshot = includeGridSnapshot ? BuildGrid() : null,
        };
    }

    private PlayerSnapshot PlayerSnapshotOf(PlayerState p)
    {
        var (windup, strike, recovery) = PlayerAttackTicks;
        float jump = 0f;
        if (p.IsAirborne)
        {
            float t = (CurrentTick - p.JumpStartTick) / (float)JumpTicks;
            jump = 4f * t * (1f - t) * 0.8f;
        }

        return new PlayerSnapshot
        {
            PlayerId = p.PlayerId,
            Username = p.Username,
            TeamId = p.TeamId,
            X = p.X,
            Y = p.Y,
            VelocityX = p.VelocityX,
            VelocityY = p.VelocityY,
            Health = p.Health,
            MaxHealth = p.MaxHealth,
            IsAlive = p.IsAlive,
            IsRunning = p.IsRunning,
            IsAirborne = p.IsAirborne,
            JumpHeight = jump,
            WeaponStance = p.Weapon == WeaponType.Bow ? WeaponStance.Bow : WeaponStance.Melee,
            ActiveAttackPreset = PresetFor(p.Weapon),
            CurrentAttackPhase = p.Phase,
            AttackPhaseStartTick = p.PhaseStartTick,
            AttackWindupTicks = windup,
            AttackStrikeTicks = strike,
            AttackRecoveryTicks = recovery,
            AttackDirX = p.AttackDirX,
            AttackDirY = p.AttackDirY,
            AttackPhaseDirX = p.Phase == AttackPhase.Idle ? 0f : p.AttackDirX,
            AttackPhaseDirZ = p.Phase == AttackPhase.Idle ? 0f : p.AttackDirY,
            BowFrame = p.Weapon == WeaponType.Bow && p.Phase == AttackPhase.Windup
                ? new BowFrame { IsValid = true, Center = new Vector3(p.X, 1f, p.Y), Direction = new Vector3(p.AttackDirX, 0f, p.AttackDirY) }
                : default,
        };
    }

    private AIAgentSnapshot AgentSnapshotOf(AIAgentState a)
    {
        var attack = a.AttackPhase;
        return new AIAgentSnapshot
        {
            EntityId = a.EntityId,
            CreatureTemplateId = a.CreatureTemplateId,
            DisplayName = a.DisplayName,
            TeamId = a.TeamId,
            X = a.X,
            Z = a.Z,
            FacingDirection = new Vector3(a.Facing.X, 0f, a.Facing.Y),
            Health = a.Vitals.Health,
            MaxHealth = a.Vitals.MaxHealth,
            IsAlive = a.IsAlive,
            CurrentState = a.State,
            TargetEntityId = a.TargetEntityId,
            EquippedWeaponType = a.EquippedWeaponType,
            ActiveAttackPreset = PresetFor(a.EquippedWeaponType),
            CurrentAttackPhase = attack.CurrentPhase,
            AttackPhaseStartTick = attack.PhaseStartTick,
            AttackWindupTicks = attack.WindupTicks,
            AttackStrikeTicks = attack.StrikeTicks,
            AttackRecoveryTicks = attack.RecoveryTicks,
            AttackDirX = attack.Direction.X,
            AttackDirZ = attack.Direction.Y,
            BowFrame = a.EquippedWeaponType == WeaponType.Bow && attack.CurrentPhase == AttackPhase.Windup
                ? new BowFrame { IsValid = true, Center = new Vector3(a.X, 1f, a.Z), Direction = new Vector3(attack.Direction.X, 0f, attack.Direction.Y) }
                : default,
        };
    }

    private static CombatAnimationPreset PresetFor(WeaponType weapon) => weapon switch
    {
        WeaponType.Sword or WeaponType.Dagger => CombatAnimationPreset.LightAttack,
        WeaponType.Axe => CombatAnimationPreset.Cleave,
        WeaponType.Spear => CombatAnimationPreset.DirectedThrust,
        WeaponType.Bow => CombatAnimationPreset.Bow,
        WeaponType.Claw or WeaponType.Punch => CombatAnimationPreset.Punch,
        _ => CombatAnimationPreset.Unarmed,
    };

    /// <summary>A 256×256 occupancy grid over all arenas: 1 where a wall or pillar stands, 2 where a live player or agent does.</summary>
    private byte[] BuildGrid()
    {
        const int size = 256;
        var grid = new byte[size * size];
        var layout = MultiArena!;
        float minX = layout.Arenas[0].Center.X - ArenaSize * 0.5f;
        float maxX = layout.Arenas[^1].Center.X + ArenaSize * 0.5f;
        float minZ = -ArenaSize * 0.5f;
        float cell = MathF.Max(maxX - minX, ArenaSize) / size;
        void Mark(float x, float z, byte value)
        {
            int cx = (int)((x - minX) / cell);
            int cz = (int)((z - minZ) / cell);
            if (cx >= 0 && cz >= 0 && cx < size && cz < size)
            {
                grid[cz * size + cx] = value;
            }
        }

        foreach (var arena in layout.Arenas)
        {
            foreach (var o in arena.Walls.Concat(arena.Pillars))
            {
                for (float x = o.Center.X - o.Size.X * 0.5f; x <= o.Center.X + o.Size.X * 0.5f; x += cell)
                {
                    for (float z = o.Center.Z - o.Size.Z * 0.5f; z <= o.Center.Z + o.Size.Z * 0.5f; z += cell)
                    {
                        Mark(x, z, 1);
                    }
                }
            }
        }

        foreach (var p in _players.Values.Where(p => p.IsAlive))
        {
            Mark(p.X, p.Y, 2);
        }

        foreach (var a in _agents.Values.Where(a => a.IsAlive))
        {
            Mark(a.X, a.Z, 2);
        }

        return grid;
    }

    private sealed class Projectile
    {
        public int Id;
        public DamageSourceKind Kind;
        public int SourceId;
        public int SkillId;
        public int TeamId;
        public int ArenaIndex;
        public int ReleaseTick;
        public float X;
        public float Z;
        public float DirX;
        public float DirZ;
        public float Damage;
        public float RemainingRange;
        public bool Done;
    }

    private sealed class ActiveCast(SkillDefinition skill, int casterId, SkillCastStateEntrySnapshot entry)
    {
        public SkillDefinition Skill { get; } = skill;
        public int CasterId { get; } = casterId;
        public SkillCastStateEntrySnapshot Entry { get; set; } = entry;
        public bool Resolved { get; set; }
    }
}
