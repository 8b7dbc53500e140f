using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;

namespace Galtarex.Tests.Simulation;

public class HeadlessSimulationTests
{
    private const int TickRate = 50;
    private const int CrowId = 41;
    private const int MarauderId = 1;

    private static HeadlessSimulationCore CreateCore(ulong seed, bool armyCombat = false)
    {
        var content = Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1");
        Assert.True(GameContentLoader.TryLoadPhase1Content(content, out var message), message);
        return new HeadlessSimulationCore(seed, TickRate, armyCombat, SimulationRuntimeProfile.Arena);
    }

    /// <summary>Two seated players, two creatures of team 1 on the far side of arena 0.</summary>
    private static void SeatAndSpawn(HeadlessSimulationCore core, int creatureId)
    {
        core.EnqueueInput(new HostSeatPlayerCommand(1, 1, "first", 0, 0, 1));
        core.EnqueueInput(new HostSeatPlayerCommand(1, 2, "second", 0, 1, 2));
        core.EnqueueInput(new SpawnCreatureCommand(1, 0, creatureId, 1, 12f, -2f, DirectionDegrees: 180, 3));
        core.EnqueueInput(new SpawnCreatureCommand(1, 0, creatureId, 1, 12f, 2f, DirectionDegrees: 180, 4));
    }

    private static float NearestPlayerDistance(WorldStateSnapshot snapshot, float x, float z) =>
        snapshot.Players.Where(p => p.IsAlive)
            .Select(p => MathF.Sqrt((p.X - x) * (p.X - x) + (p.Y - z) * (p.Y - z)))
            .DefaultIfEmpty(float.MaxValue)
            .Min();

    [Fact]
    public void Spawned_agents_close_in_on_seated_players_and_strike_until_one_dies()
    {
        using var core = CreateCore(seed: 7);
        var damage = new List<(int Target, int Source, float Amount)>();
        var deaths = new List<(int Dead, int Killer)>();
        core.Systems.Damage.DamageDealt += (target, source, amount, _) => damage.Add((target, source, amount));
        core.Systems.Damage.EntityDied += (dead, killer) => deaths.Add((dead, killer));
        SeatAndSpawn(core, CrowId);

        core.Step();
        var start = core.Systems.Snapshot.BuildSnapshot(false, false);
        Assert.Equal(2, start.Players.Count);
        Assert.Equal(2, start.Agents.Count);
        var startGaps = start.Agents.ToDictionary(a => a.EntityId, a => NearestPlayerDistance(start, a.X, a.Z));

        core.Step(4 * TickRate);
        var closing = core.Systems.Snapshot.BuildSnapshot(false, false);
        foreach (var agent in closing.Agents)
        {
            Assert.True(NearestPlayerDistance(closing, agent.X, agent.Z) < startGaps[agent.EntityId] - 5f);
        }

        core.Step(60 * TickRate);
        var end = core.Systems.Snapshot.BuildSnapshot(false, false);
        Assert.Contains(damage, d => d.Target is 1 or 2 && d.Amount > 0f);
        Assert.Contains(end.Players, p => p.Health < p.MaxHealth);
        var (dead, killer) = Assert.Single(deaths, d => d.Dead == 1);
        Assert.Contains(start.Agents, a => a.EntityId == killer);
        Assert.False(end.Players.Single(p => p.PlayerId == dead).IsAlive);
    }

    private static ulong RunScript(ulong seed, float secondPlayerMoveX)
    {
        using var core = CreateCore(seed);
        SeatAndSpawn(core, MarauderId);
        for (var tick = 2; tick < 60; tick++)
        {
            core.EnqueueInput(new MoveCommand(tick, 1, 1f, 0.2f, tick));
            core.EnqueueInput(new MoveCommand(tick, 2, secondPlayerMoveX, 0f, tick));
        }

        core.EnqueueInput(new MeleeAttackCommand(70, 1, 1f, 0f, 100));
        core.Step(20 * TickRate);
        return core.LastStateHash;
    }

    [Fact]
    public void The_same_seed_and_commands_give_the_same_state_hash_and_a_changed_command_another()
    {
        var first = RunScript(seed: 11, secondPlayerMoveX: 1f);
        var again = RunScript(seed: 11, secondPlayerMoveX: 1f);
        var changed = RunScript(seed: 11, secondPlayerMoveX: -1f);

        Assert.Equal(first, again);
        Assert.NotEqual(first, changed);
    }

    [Fact]
    public void A_snapshot_round_trips_through_its_bytes()
    {
        using var core = CreateCore(seed: 3);
        SeatAndSpawn(core, CrowId);
        core.EnqueueInput(new SelectClassInputCommand(2, 1, "Mage", 10));
        core.EnqueueInput(new CastSkillInputCommand(5, 1, 1, 10f, 0f, 11));
        core.Step(8);
        var snapshot = core.Systems.Snapshot.BuildSnapshot(true, true);
        Assert.NotEmpty(snapshot.SkillCastState.Casts);

        var bytes = WorldStateSnapshotSerializer.ToBytes(snapshot);
        var copy = WorldStateSnapshotSerializer.FromBytes(bytes);

        Assert.Equal(bytes, WorldStateSnapshotSerializer.ToBytes(copy));
        Assert.Equal(snapshot.Tick, copy.Tick);
        Assert.Equal(snapshot.Players.Select(p => (p.PlayerId, p.X, p.Y, p.Health)), copy.Players.Select(p => (p.PlayerId, p.X, p.Y, p.Health)));
        Assert.Equal(snapshot.Agents.Select(a => (a.EntityId, a.X, a.Z, a.Health)), copy.Agents.Select(a => (a.EntityId, a.X, a.Z, a.Health)));
        Assert.Equal(snapshot.SkillCastState.Casts, copy.SkillCastState.Casts);
        Assert.Equal(snapshot.ArenaLayout!.ObjectPlanHash, copy.ArenaLayout!.ObjectPlanHash);
        Assert.Equal(snapshot.ArenaLayout.Walls.Count, copy.ArenaLayout.Walls.Count);

        // By reference, the layout's objects stay behind and only the plan's revision and hash travel.
        var layout = snapshot.ArenaLayout;
        var referenced = WorldStateSnapshotSerializer.FromBytes(WorldStateSnapshotSerializer.ToBytes(
            snapshot,
            ObjectPlanTransportMode.Reference,
            new ObjectPlanReceipt(-1, layout.ObjectPlanRevision, layout.ObjectPlanHash),
            new ObjectPlanStateReference(layout.ObjectPlanRevision, layout.ObjectPlanHash)));
        Assert.Empty(referenced.ArenaLayout!.Walls);
        Assert.Equal(layout.ObjectPlanHash, referenced.ArenaLayout.ObjectPlanHash);
        Assert.Equal(snapshot.Agents.Count, referenced.Agents.Count);
    }
}
