/*
 * Tests two timing rules of a match. MatchClock turns frame seconds into whole ticks, carries the
 * remainder and drops a late backlog beyond a bounded burst. PossessionService keeps renewing a
 * control lease while a steer is held and lets it lapse once the steer is zeroed. LeaseWorld
 * stands in for the match world and records only the expiry tick that each SetAgentControl call
 * passes.
 */
using BrileTec.Simulation.AI;
using Galtarex.Contracts;
using Galtarex.Match;

namespace Galtarex.Tests.Host;

public class MatchClockTests
{
    [Fact]
    public void The_clock_carries_part_ticks_and_drops_what_a_late_pass_cannot_catch_up()
    {
        // At 50 ticks per second one tick is 0.02 s, so 0.015 s yields none and carries over; the
        // second 0.015 s brings 0.03 s, one tick, with 0.01 s left.
        var clock = new MatchClock(50);
        Assert.Equal(0, clock.Advance(0.015f));
        Assert.Equal(1, clock.Advance(0.015f));
        // Two seconds late: a pass runs a bounded burst and counts the rest as dropped.
        var ran = clock.Advance(2f);
        // With the 0.01 s carry, 2.01 s is 100 whole ticks; fewer than 100 may run in one pass,
        // and the test requires the shortfall to be counted in TicksDropped.
        Assert.True(ran < 100);
        Assert.Equal(100 - ran, clock.TicksDropped);

        // 0.5 s at 50 Hz is 25 ticks; 0.001 s is 0.05 of a tick yet gives 1, so any positive
        // duration is at least one tick, and a negative one clamps to 0.
        Assert.Equal(25, MatchClock.SecondsToTicks(0.5f, 50));
        Assert.Equal(1, MatchClock.SecondsToTicks(0.001f, 50));
        Assert.Equal(0, MatchClock.SecondsToTicks(-1f, 50));
    }

    [Fact]
    public void A_held_steer_keeps_its_possession_lease_and_letting_go_hands_the_unit_back_to_its_policy()
    {
        var world = new LeaseWorld();
        var possession = new PossessionService(world, "master");
        // The stub answers IsMasterUnit with true for any id, so this first possession is expected
        // to be accepted.
        Assert.Equal(PossessionRejection.None, possession.TryPossess(7, 0, 0));
        // The client sends a steer only when the held keys change: once on press, once on release.
        possession.Steer(1f, 0f, 0);
        // No new steer arrives during these 200 ticks, so any lease past tick 200 must come from
        // Update renewing it on its own.
        for (int tick = 1; tick <= 200; tick++) possession.Update(tick);
        Assert.True(possession.IsPossessing);
        Assert.True(world.LastExpiry > 200, "a held key lost its lease");
        // A zero steer is the release message; over the next 200 ticks renewal must stop, so the
        // last recorded expiry is at or before tick 400.
        possession.Steer(0f, 0f, 200);
        for (int tick = 201; tick <= 400; tick++) possession.Update(tick);
        Assert.True(world.LastExpiry <= 400, "the lease never lapsed after the keys were let go");
    }

    private sealed class LeaseWorld : IMatchWorld
    {
        /// <summary>
        /// Overwritten on every SetAgentControl call, so after an Update loop it holds the expiry
        /// from the most recent call.
        /// </summary>
        public int LastExpiry;
        public int TickRate => 50;
        public int CurrentTick => 0;
        public ArenaGeometry Arena => new(0, 0f, 0f, 50f, 50f);
        public void SpawnCreature(int creatureTemplateId, float x, float z, int teamId, int tick) { }
        public int CountLiveMasterUnits() => 0;
        public int CountLiveChallengers() => 0;
        public IReadOnlyList<int> LiveChallengerSeatIds() => [];
        public int CountChallengersWithin(float x, float z, float radiusMeters) => 0;
        public int DamageChallengersWithin(float x, float z, float radiusMeters, float damage) => 0;
        public bool IsBossAlive(int creatureTemplateId) => false;
        public void SetAgentControl(int agentEntityId, string ownerSessionId, AgentControlMode mode, float destX, float destZ, int targetEntityId, int expiresAtTick, int tick) => LastExpiry = expiresAtTick;
        public void ShowBanner(string message) { }
        public int GetUnitCost(int creatureTemplateId) => 1;
        public bool IsMasterUnit(int entityId) => true;
        public IReadOnlyList<ChallengerResult> BuildChallengerResults() => [];
    }
}
