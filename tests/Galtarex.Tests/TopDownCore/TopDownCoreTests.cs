/*
 * Each test class builds one core object with recording callbacks or plain state structs, feeds it
 * a fixed sequence of calls, and compares the recorded side effects or returned values with
 * hand-worked expectations. The expected numbers in the motion and wall tests are traced from the
 * inputs rather than read back from the code. Shared state lives only in instance fields such as
 * the sent-action list, which xUnit creates anew for each test because it builds a fresh test
 * class instance per test.
 */
using System.Numerics;
using Talnodor.TopDown.Core;

namespace Galtarex.Tests.TopDownCore;

public sealed class GameSessionTests
{
    /// <summary>
    /// Counters that the default hooks bump, so a test can assert how often each lifecycle step
    /// ran.
    /// </summary>
    private sealed class Calls
    {
        public int Started, Ticked, Stopped;
    }

    /// <summary>
    /// A hook left null falls back to bumping its counter, so a test replaces only the hook it
    /// wants to fail; the snapshot delegate always yields "snapshot".
    /// </summary>
    private static GameSession<string> Session(Calls calls, Action? start = null, Action? tick = null, Action? stop = null) =>
        new(start ?? (() => calls.Started++), tick ?? (() => calls.Ticked++), stop ?? (() => calls.Stopped++), () => "snapshot");

    [Fact]
    public void ASessionRunsTicksAndReleasesOnceOnDispose()
    {
        var calls = new Calls();
        var session = Session(calls);

        Assert.Null(session.Snapshot);
        session.Start();
        session.Tick();
        session.Tick();
        Assert.Equal("snapshot", session.Snapshot);
        session.Dispose();
        // The second Dispose must not call the stop hook again, which the (1, 2, 1) count below
        // confirms.
        session.Dispose();

        Assert.Equal((1, 2, 1), (calls.Started, calls.Ticked, calls.Stopped));
        Assert.Equal(SessionStatus.Disposed, session.Status);
        Assert.Throws<ObjectDisposedException>(session.Start);
    }

    [Fact]
    public void AFailingTickFailsTheSessionAndReleasesItExactlyOnce()
    {
        var calls = new Calls();
        // Both ticks throw, yet together with the later Dispose the stop hook still runs exactly
        // once.
        var session = Session(calls, tick: () => throw new InvalidOperationException("boom"));

        session.Start();
        session.Tick();
        session.Tick();
        session.Dispose();

        Assert.Equal("boom", session.Failure);
        Assert.Equal(1, calls.Stopped);
    }

    [Fact]
    public void AFailingStartTearsDownAndACleanupFailureIsReported()
    {
        var calls = new Calls();
        // Start and stop both throw: the session should stop ticking, run stop once, and join both
        // messages as "start; cleanup: stop".
        var session = Session(calls, start: () => throw new InvalidOperationException("no start"),
            stop: () => { calls.Stopped++; throw new IOException("no stop"); });

        session.Start();
        session.Tick();

        Assert.Equal(SessionStatus.Failed, session.Status);
        Assert.Equal("no start; cleanup: no stop", session.Failure);
        Assert.Equal((0, 1), (calls.Ticked, calls.Stopped));
    }
}

public sealed class PlayerActionControllerTests
{
    private readonly List<PlayerAction> _sent = [];

    /// <summary>
    /// Two slots make 0 and 1 the only valid skill indexes.
    /// </summary>
    private PlayerActionController Controller() => new(new DelegateCommandSink<PlayerAction>(_sent.Add), slotCount: 2);

    /// <summary>
    /// Flags, the unit-X vector and the point (4, 5) stay fixed; the skill actions below carry (4,
    /// 5) as their target.
    /// </summary>
    private static PlayerActionFrame Frame(Vector2 movement, params int[] skills) =>
        new(movement, PlayerMotionFlags.None, Vector2.UnitX, new Vector2(4, 5), skills);

    [Fact]
    public void MotionIsSentWhileMovingAndOnceMoreToStop()
    {
        var controller = Controller();

        controller.Update(Frame(Vector2.Zero));
        controller.Update(Frame(Vector2.UnitY));
        controller.Update(Frame(Vector2.UnitY));
        controller.Update(Frame(Vector2.Zero));
        controller.Update(Frame(Vector2.Zero));

        // Trace: idle zero sends nothing, two unit-Y frames send two motions, the first zero sends
        // one stop, and the second zero sends nothing, giving 3.
        Assert.Equal(3, _sent.Count);
        Assert.Equal(Vector2.Zero, Assert.IsType<PlayerMotion>(_sent[^1]).Movement);
    }

    [Fact]
    public void SkillsFireOnceEachAndOnlyForExistingSlots()
    {
        // From 1, 1, 2, -1, 0 the repeated 1 is dropped and 2 and -1 fall outside the two slots,
        // leaving 1 then 0 in input order; zero movement from idle adds no motion.
        Controller().Update(Frame(Vector2.Zero, 1, 1, 2, -1, 0));

        Assert.Equal([new PlayerSkill(1, new Vector2(4, 5)), new PlayerSkill(0, new Vector2(4, 5))], _sent);
    }

    [Fact]
    public void ANonFiniteFrameOrConsumedKeyboardStopsAMovingPlayer()
    {
        var controller = Controller();
        controller.Update(Frame(Vector2.UnitX));

        // The NaN movement sends a stop, and the skill in that frame is not sent, since every
        // recorded action must be a PlayerMotion.
        controller.Update(Frame(new Vector2(float.NaN, 0), 0));
        controller.Update(Frame(Vector2.UnitX));
        controller.Update(Frame(Vector2.UnitX), keyboardConsumed: true);
        // An already idle player is not stopped twice.
        controller.Stop();

        // Trace: move, stop from NaN, move again, stop from the consumed keyboard, and nothing
        // from Stop.
        Assert.Equal([Vector2.UnitX, Vector2.Zero, Vector2.UnitX, Vector2.Zero], _sent.Select(action => Assert.IsType<PlayerMotion>(action).Movement));
    }
}

public sealed class RoomTransitionTests
{
    [Fact]
    public void ACleanupFailureBlocksEntryButEveryReleaseRunsAndARetryIsAllowed()
    {
        var transition = new RoomTransition();
        var released = 0;
        var entered = false;

        // The throwing release must not keep the third release from running; the failure surfaces
        // as an AggregateException, and the entry is skipped.
        Assert.Throws<AggregateException>(() => transition.Run(() => entered = true,
            () => throw new IOException("stuck"), () => released++));
        Assert.False(entered);
        Assert.Equal(1, released);
        Assert.False(transition.IsPending);

        Assert.True(transition.Run(() => entered = true, () => released++));
        // A second Run while one is pending returns false without running its action.
        Assert.False(transition.Run(() => throw new InvalidOperationException("second entry while pending")));
        transition.EnteredRoom();

        Assert.True(entered);
        // Epoch reads 1 after the failed attempt plus one completed entry.
        Assert.Equal((false, 1, null), (transition.IsPending, transition.Epoch, transition.Failure));
    }
}

public sealed class ActorRegistryTests
{
    [Fact]
    public void ResourcesAreMadeOncePerActorAndReleasedWhenTheActorLeaves()
    {
        var released = new List<string>();
        var made = 0;
        // The running counter in each made value shows creation order, so a repeated Get that
        // reused the resource leaves the counter unchanged.
        using var registry = new ActorRegistry<string>(key => $"{key.Kind}{key.Id}#{++made}", released.Add);
        var player = new ActorKey(ActorKind.Player, 1);
        var creature = new ActorKey(ActorKind.Creature, 1);

        var first = registry.Get(player);
        registry.Get(creature);
        Assert.Same(first, registry.Get(player));
        // Only the listed keys survive; each other actor's resource goes to the release callback.
        registry.Retain([player]);

        Assert.Equal(["Creature1#2"], released);
        Assert.Equal([player], registry.Actors.Keys);
    }
}

public sealed class WallTopologyTests
{
    [Fact]
    public void TouchingWallsOfOneMaterialConnectAndOpeningsAreCutOut()
    {
        // The block without a material comes out as "stone" in the results below.
        var cells = WallTopology.Build(
            [new WallSurfaceBlock(new SurfaceRect(0, 0, 2, 1)), new WallSurfaceBlock(new SurfaceRect(2, 0, 1, 1), "wood")],
            [new SurfaceRect(1, 0, 1, 1)]);

        // The opening leaves the stone cell at 0 and the wood cell at 2, which touch nothing alike.
        Assert.Equal([(0f, "stone", 0), (2f, "wood", 0)], cells.Select(c => (c.Bounds.X, c.Material, c.Connections)));

        var joined = WallTopology.Build([new WallSurfaceBlock(new SurfaceRect(0, 0, 2, 1)), new WallSurfaceBlock(new SurfaceRect(2, 0, 1, 1))]);
        // Bits: 2 east, 8 west.
        Assert.Equal([2, 8], joined.Select(c => c.Connections));
    }

    [Fact]
    public void AnInnerCornerIsMarkedWhereTheDiagonalIsMissing()
    {
        // An L of three unit cells: (0,0), (1,0) and (0,1).
        var cells = WallTopology.Build([new WallSurfaceBlock(new SurfaceRect(0, 0, 2, 2))], [new SurfaceRect(1, 1, 1, 1)]);

        var corner = Assert.Single(cells, c => c.Bounds.X == 0 && c.Bounds.Y == 0);
        // East and south connect, the south-east diagonal is open: bit 4.
        Assert.Equal((6, 4), (corner.Connections, corner.InnerCorners));
    }

    [Fact]
    public void ADegenerateWallIsRefused()
    {
        // A zero-width rectangle and a whitespace material are both rejected.
        Assert.Throws<ArgumentException>(() => WallTopology.Build([new WallSurfaceBlock(new SurfaceRect(0, 0, 0, 1))]));
        Assert.Throws<ArgumentException>(() => WallTopology.Build([new WallSurfaceBlock(new SurfaceRect(0, 0, 1, 1), " ")]));
    }
}

public sealed class MotionRulesTests
{
    [Fact]
    public void FacingSnapsToTheFirstTargetThenTurnsAtABoundedRate()
    {
        var state = new FacingState();

        // With no earlier facing, the first step jumps straight to the target.
        Assert.Equal(90f, FacingSmoother.Step(ref state, 90f, 0.016f));
        // A 180° gap turns at the full 2500°/s: 25° in 10 ms, the short way round through 180.
        Assert.Equal(115f, FacingSmoother.Step(ref state, -90f, 0.01f), 3);
        // A committed strike snaps to the target even with zero elapsed time.
        Assert.Equal(-90f, FacingSmoother.StepAction(ref state, -90f, 0f, committedStrike: true));
        // -190 + 360 = 170.
        Assert.Equal(170f, FacingSmoother.Wrap(-190f));
    }

    [Fact]
    public void AHitStartsAReactionThatDecaysAndDeathEndsIt()
    {
        var state = new DamageReactionState();
        // The first reading only sets the baseline, so full health gives no reaction.
        CharacterMotion.ObserveHealth(ref state, 100f, 0d, 100f);
        Assert.Equal(0f, CharacterMotion.Reaction(in state, 0d));

        CharacterMotion.ObserveHealth(ref state, 90f, 1d, 100f);
        // A 10-point drop at t = 1 gives a full reaction at once, and one second later it has
        // gone.
        Assert.Equal(1f, CharacterMotion.Reaction(in state, 1d));
        Assert.Equal(0f, CharacterMotion.Reaction(in state, 2d));

        CharacterMotion.ObserveHealth(ref state, 80f, 3d, 100f);
        CharacterMotion.ObserveHealth(ref state, 0f, 3.05d, 100f);
        // Health reaching zero right after a hit clears the reaction at once instead of letting it
        // decay.
        Assert.Equal(0f, CharacterMotion.Reaction(in state, 3.05d));
    }

    [Fact]
    public void TravelReportsSpeedButATeleportResetsIt()
    {
        var state = new ObservedTravelState();
        // The first sample only records the position.
        ObservedTravel.Sample(ref state, Vector2.Zero, 0.1f);

        // 0.5 units in 0.1 s is 5 units per second.
        Assert.Equal(new ObservedTravelSample(5f, false), ObservedTravel.Sample(ref state, new Vector2(0.5f, 0), 0.1f));
        // 9.5 units in one 0.1 s step is reported as a teleport with speed 0.
        Assert.Equal(new ObservedTravelSample(0f, true), ObservedTravel.Sample(ref state, new Vector2(10f, 0), 0.1f));
        // After a teleport, the consumed speed is 0.
        Assert.Equal(0f, ObservedTravel.ConsumeSpeed(ref state, 0.2f));
    }

    [Fact]
    public void ADamageBarHoldsThroughTheGraceThenDrainsNoFasterThanItsRate()
    {
        var state = new DamageLagState();
        // Starting at full health puts the lag bar at 100.
        DamageLag.Step(ref state, 100f, 100f, 0f, 0f);

        Assert.Equal(100f, DamageLag.Step(ref state, 40f, 100f, 0.1f, 0.1f));
        // Health fell to 40, but through t = 0.2 the bar stays at 100 during the grace.
        Assert.Equal(100f, DamageLag.Step(ref state, 40f, 100f, 0.2f, 0.1f));
        // By t = 0.35 it drains 100 × 0.06 / 0.6 = 10, so a full bar empties in 0.6 s.
        Assert.Equal(100f - 100f * 0.06f / 0.6f, DamageLag.Step(ref state, 40f, 100f, 0.35f, 0.06f), 3);
        // One second would drain about 167, but the bar stops at the current health of 40.
        Assert.Equal(40f, DamageLag.Step(ref state, 40f, 100f, 2f, 1f));
        // Healing shows at once.
        Assert.Equal(70f, DamageLag.Step(ref state, 70f, 100f, 2.1f, 0.1f));
    }
}
