/*
 * Drives a seeded session through seating two players and spawning two creatures at x = 12, one at
 * y = -2 and one at y = 2. It then ticks until the first death, or for at most 60 × TickRate
 * ticks. It checks that players were hit and one died, that a player lost health, and that every
 * surviving agent moved inward. It also checks that the snapshot the session holds is the one its
 * last SnapshotGenerated event delivered.
 */
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;
using Talnodor.TopDown.Aldeto;

namespace Galtarex.Tests.Aldeto;

public class AldetoSessionTests
{
    private const int CrowId = 41;

    [Fact]
    public void Seated_players_and_spawned_creatures_close_in_and_trade_damage_over_the_session_ticks()
    {
        using var session = new AldetoSession(seed: 11);
        // ContentMessage becomes the failure text if content did not load, since seating and
        // spawning below need that content.
        Assert.True(session.ContentLoaded, session.ContentMessage);
        var hits = new List<(int Target, int Source)>();
        var deaths = new List<int>();
        // Handlers are attached before any Submit or Tick, so damage and deaths from the very
        // first tick are recorded too.
        session.Core.Systems.Damage.DamageDealt += (target, source, _, _) => hits.Add((target, source));
        session.Core.Systems.Damage.EntityDied += (dead, _) => deaths.Add(dead);
        WorldStateSnapshot? published = null;
        session.SnapshotGenerated += snapshot => published = snapshot;

        session.Submit(new HostSeatPlayerCommand(1, 1, "first", 0, 0, 1));
        session.Submit(new HostSeatPlayerCommand(1, 2, "second", 0, 1, 2));
        session.Submit(new SpawnCreatureCommand(1, 0, CrowId, 1, 12f, -2f, DirectionDegrees: 180, 3));
        session.Submit(new SpawnCreatureCommand(1, 0, CrowId, 1, 12f, 2f, DirectionDegrees: 180, 4));
        // One tick applies all four queued commands, so the snapshot built right after holds both
        // players and both creatures.
        session.Tick();
        var start = session.BuildSnapshot();
        Assert.Equal(2, start.Players.Count);
        Assert.Equal(2, start.Agents.Count);

        // The loop checks deaths after every tick and stops at the first one, or after 60 ×
        // TickRate ticks if nobody dies.
        for (var tick = 0; tick < 60 * AldetoSession.TickRate && deaths.Count == 0; tick++)
            session.Tick();

        // Each session tick publishes the core's snapshot through the session.
        Assert.Same(published, session.Snapshot);
        Assert.Contains(hits, hit => hit.Target is 1 or 2);
        Assert.Contains(deaths, dead => dead is 1 or 2);
        var end = session.BuildSnapshot();
        Assert.Contains(end.Players, player => player.Health < player.MaxHealth);
        // Creatures were spawned at x = 12; a live one now below |x| = 11 has moved more than one
        // unit toward the players.
        foreach (var agent in end.Agents.Where(agent => agent.IsAlive))
            Assert.True(MathF.Abs(agent.X) < 11f, $"agent {agent.EntityId} stayed at x={agent.X}");
    }
}
