/*
 * Drives the relationship worker two ways. The first test binds it to a headless simulation core,
 * with published commands fed back into the core as input. The second calls its observe methods
 * directly to check betrayal and grudge facts over time.
 */
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Social;

namespace Galtarex.Tests.Simulation;

public class RelationshipWorkerTests
{
    [Fact]
    public void A_worker_bound_to_the_core_publishes_morale_commands_from_recorded_attacks()
    {
        var content = Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1");
        // Phase1 content must load from the output directory first; on failure the message says
        // why.
        Assert.True(GameContentLoader.TryLoadPhase1Content(content, out var message), message);
        using var core = new HeadlessSimulationCore(5, 50, armyCombat: true, SimulationRuntimeProfile.Arena);
        var published = new List<ICommand>();
        var nextId = 100;
        // Each published command is recorded and also queued into the core, and command ids count
        // up from 100.
        using var worker = new RelationshipWorker(
            command => { published.Add(command); core.EnqueueInput(command); },
            commandIdAllocator: () => nextId++);
        // Disposal runs in reverse: binding, then worker, then core.
        using var binding = new HeadlessSocialBinding(core, worker);

        // Two creatures of each team face each other across arena 0.
        core.EnqueueInput(new SpawnCreatureCommand(1, 0, 41, 0, -6f, -1f, DirectionDegrees: 0, 1));
        core.EnqueueInput(new SpawnCreatureCommand(1, 0, 41, 0, -6f, 1f, DirectionDegrees: 0, 2));
        core.EnqueueInput(new SpawnCreatureCommand(1, 0, 1, 1, 6f, -1f, DirectionDegrees: 180, 3));
        core.EnqueueInput(new SpawnCreatureCommand(1, 0, 1, 1, 6f, 1f, DirectionDegrees: 180, 4));

        // After five ticks the four spawns are tracked, but with no damage yet there is nothing to
        // publish.
        core.Step(5);
        worker.Pump(core.CurrentTick);
        Assert.Empty(published);
        Assert.Equal(4, worker.TrackedEntityCount);

        var hits = 0;
        // Steps one tick at a time until the first hit, giving up at tick 500.
        core.Systems.Damage.DamageDealt += (_, _, _, _) => hits++;
        while (hits == 0 && core.CurrentTick < 500)
        {
            core.Step();
        }

        Assert.True(hits > 0);
        worker.Pump(core.CurrentTick);

        Assert.NotEmpty(published);
        Assert.All(published, command => Assert.IsType<SetAgentMoraleCommand>(command));
        Assert.Equal(published.Count, worker.PublishedCommandCount);
        Assert.False(worker.IsFaulted);
        // Runs a few more ticks with the published morale commands queued as core input.
        core.Step(5);
    }

    [Fact]
    public void A_hit_from_a_teammate_is_remembered_as_a_betrayal_for_500_ticks()
    {
        using var worker = new RelationshipWorker(_ => { });
        worker.ObserveSpawn(10, 0, 1001, teamId: 1);
        worker.ObserveSpawn(10, 0, 1002, teamId: 1);
        worker.ObserveSpawn(10, 0, 1003, teamId: 2);
        // 1002 and 1001 are both on team 1, so this hit counts as a betrayal; 1003 is on team 2,
        // so its hit on 1002 only sets a grudge.
        worker.ObserveDamage(20, 0, attackerId: 1002, victimId: 1001, amount: 10f, victimMaxHealth: 100f);
        worker.ObserveDamage(20, 0, attackerId: 1003, victimId: 1002, amount: 10f, victimMaxHealth: 100f);

        worker.Pump(21);
        Assert.True(worker.TryGetSocialFact(1001, "social.recentBetrayal", out var betrayed));
        Assert.True(worker.TryGetSocialFact(1002, "social.recentBetrayal", out var enemyHit));
        Assert.Equal(1d, betrayed);
        Assert.Equal(0d, enemyHit);
        Assert.True(worker.TryGetSocialFact(1002, "social.topGrudge", out var grudge));
        Assert.Equal(1003d, grudge);

        // 520 is 500 ticks after the hit at tick 20, so the betrayal fact has dropped back to 0.
        worker.Pump(520);
        Assert.True(worker.TryGetSocialFact(1001, "social.recentBetrayal", out var later));
        Assert.Equal(0d, later);
    }
}
