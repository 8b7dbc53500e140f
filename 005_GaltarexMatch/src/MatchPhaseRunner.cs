using System;
using System.Collections.Generic;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Local-only rules policy.
/// </summary>
public sealed record MatchPacingPolicy
{
    /// <summary>
    /// One-player challenge pacing: a fixed wave intro length in host ticks.
    /// </summary>
    public const int GuidedIntroTicks = 150;

    /// <summary>Authored scenario seconds unchanged; only hosted actors pace it.</summary>
    public static MatchPacingPolicy Authored { get; } = new();

    /// <summary>A single-player match whose local ready is the fixed one-seat roster.</summary>
    public static MatchPacingPolicy GuidedLocal(bool isMasterSeat, int humanSeatId)
    {
        // Seat 0 is accepted only for the master seat; a challenger needs a seat id of 1 or more.
        ArgumentOutOfRangeException.ThrowIfNegative(humanSeatId);
        if (!isMasterSeat && humanSeatId == 0)
            throw new ArgumentOutOfRangeException(nameof(humanSeatId),
                "A challenger must have a positive seat id.");
        return new MatchPacingPolicy
        {
            IsGuidedLocal = true,
            HumanIsMaster = isMasterSeat,
            HumanSeatId = humanSeatId
        };
    }

    /// <summary>
    /// The private constructor leaves Authored and GuidedLocal as the only ways to get a policy.
    /// </summary>
    private MatchPacingPolicy()
    {
    }

    public bool IsGuidedLocal { get; private init; }
    public bool HumanIsMaster { get; private init; }
    public int HumanSeatId { get; private init; }
}

/// <summary>
/// Server-authoritative Seating / Prep / WaveIntro / Wave / Breather / Result sequencer.
///
/// Prep ends when every live challenger readies (with the master, if seated),
/// when the ready hasten expires, or at the authored prep limit. Waves open
/// after an intro beat and run until the wave clears or its time limit ends
/// in defeat; consecutive waves are separated by the authored Breather,
/// ready-hastened the same way, then the wave intro runs again.
/// </summary>
public sealed class MatchPhaseRunner
{
    /// <summary>Fixed countdown before prep opens.</summary>
    public const int SeatingTicks = 10;

    /// <summary>
    /// Hard cap on phase transitions per tick.
    /// </summary>
    private const int MaxTransitionsPerTick = 8;

    /// <summary>
    /// This is the sentinel for no deadline. Since `tick &lt; int.MaxValue` always holds, the timed
    /// checks never pass while it is set.
    /// </summary>
    private const int NoDeadline = int.MaxValue;

    private readonly ScenarioDefinition _scenario;
    private readonly IMatchWorld _world;
    private readonly WaveRunner _waves;
    /// <summary>
    /// Ready seat ids may include seats that left. They are counted only against the live roster in
    /// RefreshReadyCounts.
    /// </summary>
    private readonly HashSet<int> _readySeats = new();
    private int _liveSeatCount;
    private int _readyCount;

    public MatchPhaseRunner(ScenarioDefinition scenario, IMatchWorld world, WaveRunner waves,
                            MatchPacingPolicy? pacing = null)
    {
        _scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _waves = waves ?? throw new ArgumentNullException(nameof(waves));
        Pacing = pacing ?? MatchPacingPolicy.Authored;
    }

    public MatchPacingPolicy Pacing { get; }

    public event Action<MatchPhase, MatchPhase>? PhaseChanged;
    public event Action<MatchOutcome>? Finished;

    public MatchPhase Phase { get; private set; }
    public MatchOutcome Outcome { get; private set; }
    public int PhaseStartedAtTick { get; private set; } = -1;

    /// <summary>
    /// Completion tick of the current episode, or <see cref="int.MaxValue"/>
    /// when it has no deadline (an untimed wave, a guided ready wait, or Result).
    /// </summary>
    public int PhaseEndsAtTick { get; private set; } = NoDeadline;

    /// <summary>
    /// Authored full length of the current episode in host ticks, for HUD
    /// progress. Zero when the episode is indefinite or authored instant.
    /// </summary>
    public int PhaseTotalTicks { get; private set; }

    /// <summary>Remaining host ticks of the current episode, or -1 when indefinite.</summary>
    public int PhaseRemainingTicks(int tick)
    {
        if (Phase is MatchPhase.Initializing or MatchPhase.Result || PhaseEndsAtTick == NoDeadline)
            return -1;
        // If a deadline has passed but the phase has not advanced yet, this reports 0.
        return Math.Max(0, PhaseEndsAtTick - tick);
    }

    /// <summary>True while the current wave phase runs the authored boss wave.</summary>
    public bool IsBossWave => Phase == MatchPhase.Wave && _waves.IsBossWave;

    /// <summary>Participation truth, supplied by the master presence surface.</summary>
    public bool MasterIsSeated { get; set; }

    /// <summary>
    /// The master's ready check, accepted in Prep and Breather. While the
    /// master is seated, no hasten applies until it is set.
    /// </summary>
    public bool MasterReady { get; private set; }

    /// <summary>Live challengers currently ready to fight.</summary>
    public int ReadySeats => _readyCount;

    /// <summary>Live challengers the all-ready endpoint waits on.</summary>
    public int ReadySeatsNeeded => _liveSeatCount;

    /// <summary>
    /// A challenger's prep ready check, keyed by seat. Each ready seat is one
    /// fewer table the prep waits on; a seat that left or was eliminated
    /// contributes nothing (the composite re-counts against the live roster).
    /// </summary>
    public bool SetSeatReady(int seatId, bool ready)
    {
        // Ready checks are rejected outside Prep and Breather. Entering either phase clears
        // earlier readies.
        if (!IsReadyGated(Phase))
            return false;

        // Guided local play accepts only its single human challenger's seat.
        if (Pacing.IsGuidedLocal && (Pacing.HumanIsMaster || seatId != Pacing.HumanSeatId))
            return false;

        // Duplicate readies are ignored by the set. The seat is not checked against the live
        // roster here.
        if (ready)
            _readySeats.Add(seatId);
        else
            _readySeats.Remove(seatId);
        return true;
    }

    public bool SetMasterReady(bool ready)
    {
        if (!IsReadyGated(Phase))
            return false;
        if (Pacing.IsGuidedLocal && !Pacing.HumanIsMaster)
            return false;
        MasterReady = ready;
        return true;
    }

    public void Start(int tick)
    {
        if (Phase != MatchPhase.Initializing)
            return;

        // With zero authored waves the match settles Victory immediately and never enters Seating.
        if (_waves.WaveCount == 0)
        {
            // Nothing authored to survive: the gauntlet is cleared by default.
            Settle(MatchOutcome.Victory, tick);
            return;
        }

        Enter(MatchPhase.Seating, tick, SeatingTicks);
    }

    public void Update(int tick)
    {
        if (Phase is MatchPhase.Initializing or MatchPhase.Result)
            return;

        RefreshReadyCounts();
        // An empty roster does not cause a defeat during Seating.
        if (Phase != MatchPhase.Seating && _world.CountLiveChallengers() <= 0)
        {
            Settle(MatchOutcome.Defeat, tick);
            return;
        }

        // The gate may pull the deadline to this tick, so the loop below can leave the phase in
        // this same tick.
        ApplyReadyGate(tick);

        // Zero-length phases chain within one tick. For example, 0 s prep and a 0 s intro reach
        // Wave together. The cap stops any further chaining, which resumes on the next tick.
        for (int iteration = 0; iteration < MaxTransitionsPerTick; iteration++)
        {
            if (!TryAdvance(tick) || Phase == MatchPhase.Result)
                return;
        }
    }

    public void Abort(int tick)
    {
        if (Phase != MatchPhase.Result)
            Settle(MatchOutcome.Aborted, tick);
    }

    private static bool IsReadyGated(MatchPhase phase) =>
        phase is MatchPhase.Prep or MatchPhase.Breather;

    private void RefreshReadyCounts()
    {
        IReadOnlyList<int> liveSeats = _world.LiveChallengerSeatIds();
        _liveSeatCount = liveSeats.Count;
        int ready = 0;
        for (int i = 0; i < liveSeats.Count; i++)
        {
            if (_readySeats.Contains(liveSeats[i]))
                ready++;
        }

        _readyCount = ready;
    }

    /// <summary>
    /// Host-synchronous pacing only.
    /// All live challengers ready lands within one host tick; a lone ready
    /// among several is capped at HastenCapSeconds from the current tick.
    /// Master readiness joins the same rule.
    /// </summary>
    private void ApplyReadyGate(int tick)
    {
        if (!IsReadyGated(Phase))
            return;

        // In guided play, nothing ends the wait except the local human's ready. Enter has already
        // removed the deadline.
        if (Pacing.IsGuidedLocal)
        {
            bool localReady = Pacing.HumanIsMaster
                ? MasterReady
                : _readySeats.Contains(Pacing.HumanSeatId);
            if (localReady)
                PhaseEndsAtTick = tick;
            return;
        }

        // Indefinite waits have no timer to hasten.
        if (PhaseEndsAtTick == NoDeadline)
            return;

        // A master who is not seated never blocks the hasten.
        bool masterGateSatisfied = MasterReady || !MasterIsSeated;
        if (!masterGateSatisfied)
            return;

        // Requiring at least one live seat keeps an empty roster from counting as all ready.
        if (_liveSeatCount > 0 && _readyCount == _liveSeatCount)
        {
            PhaseEndsAtTick = tick;
            return;
        }

        // The cap only ever moves the deadline earlier. With TickRate 30 and HastenCapSeconds 10,
        // a first ready at tick 1000 caps the deadline at 1300. Later ticks compute later caps,
        // and unreadying does not restore the old deadline.
        if (_readyCount > 0)
        {
            int cap = tick +
                      MatchClock.SecondsToTicks(_scenario.Master.HastenCapSeconds, _world.TickRate);
            if (cap < PhaseEndsAtTick)
                PhaseEndsAtTick = cap;
        }
    }

    private bool TryAdvance(int tick)
    {
        switch (Phase)
        {
            case MatchPhase.Seating:
                if (tick < PhaseEndsAtTick)
                    return false;

                Enter(MatchPhase.Prep, tick,
                    MatchClock.SecondsToTicks(_scenario.Master.PrepSeconds, _world.TickRate));
                return true;

            case MatchPhase.Prep:
                if (tick < PhaseEndsAtTick)
                    return false;

                EnterWaveIntro(tick);
                return true;

            case MatchPhase.WaveIntro:
                if (tick < PhaseEndsAtTick)
                    return false;

                // The next wave begins before the Wave phase is entered, so Current supplies the
                // new wave's time limit.
                _waves.BeginNextWave(tick);
                Enter(MatchPhase.Wave, tick,
                    MatchClock.SecondsToTicks(_waves.Current?.TimeLimitSeconds ?? 0f,
                        _world.TickRate));
                return true;

            case MatchPhase.Wave:
                // Clearing is checked before the timeout, so a wave cleared on its deadline tick
                // counts as cleared.
                if (_waves.IsCleared(tick))
                {
                    _waves.CompleteWave();

                    if (!_waves.HasNextWave)
                    {
                        Settle(MatchOutcome.Victory, tick);
                        return true;
                    }

                    // The breather length is read from Current as it stands after CompleteWave.
                    Enter(MatchPhase.Breather, tick,
                        MatchClock.SecondsToTicks(_waves.Current?.BreatherSeconds ?? 0f,
                            _world.TickRate));
                    return true;
                }

                // An untimed wave holds NoDeadline and never times out.
                if (PhaseEndsAtTick != NoDeadline && tick >= PhaseEndsAtTick)
                {
                    Settle(MatchOutcome.Defeat, tick);
                    return true;
                }

                return false;

            case MatchPhase.Breather:
                if (tick < PhaseEndsAtTick)
                    return false;

                EnterWaveIntro(tick);
                return true;

            default:
                return false;
        }
    }

    private void EnterWaveIntro(int tick)
    {
        // A wave's own intro length overrides the scenario default. Guided play ignores both and
        // uses 150 ticks, which is 5 s at 30 ticks per second.
        float introSeconds = _waves.Next?.IntroSeconds ?? _scenario.Master.IntroSeconds;
        int introTicks = Pacing.IsGuidedLocal
            ? MatchPacingPolicy.GuidedIntroTicks
            : MatchClock.SecondsToTicks(introSeconds, _world.TickRate);
        Enter(MatchPhase.WaveIntro, tick, introTicks);
    }

    private void Enter(MatchPhase phase, int tick, int lengthTicks)
    {
        MatchPhase from = Phase;
        Phase = phase;
        PhaseStartedAtTick = tick;
        // Negative lengths clamp to 0. A zero length ends on the entry tick.
        PhaseTotalTicks = Math.Max(0, lengthTicks);
        PhaseEndsAtTick = PhaseTotalTicks > 0
            ? tick + PhaseTotalTicks
            : tick;

        // Guided ready-gated episodes wait on the local ready; untimed waves
        // run until cleared.
        if (Pacing.IsGuidedLocal && IsReadyGated(phase) || phase == MatchPhase.Wave && lengthTicks <= 0)
        {
            PhaseEndsAtTick = NoDeadline;
            PhaseTotalTicks = 0;
        }

        if (IsReadyGated(phase))
        {
            // Each Prep and Breather starts with no readies.
            _readySeats.Clear();
            MasterReady = false;
            _readyCount = 0;
        }

        // State is fully updated before the event fires, so handlers see the new Phase.
        PhaseChanged?.Invoke(from, phase);
    }

    private void Settle(MatchOutcome outcome, int tick)
    {
        MatchPhase from = Phase;
        Phase = MatchPhase.Result;
        Outcome = outcome;
        PhaseStartedAtTick = tick;
        PhaseEndsAtTick = NoDeadline;
        PhaseTotalTicks = 0;

        // The live boss is cleared on every outcome, including abort.
        _waves.ClearLiveBoss();

        // PhaseChanged fires before Finished. The orchestrator's PrepEnded check therefore runs
        // before its finish handling.
        PhaseChanged?.Invoke(from, MatchPhase.Result);
        Finished?.Invoke(outcome);
    }
}
