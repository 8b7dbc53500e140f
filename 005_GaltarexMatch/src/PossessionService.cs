using BrileTec.Simulation.AI;

namespace Galtarex.Match;

/// <summary>
/// The Master's agent-possession control plane (PlayerRolesAndSystems.md §5.4,
/// GDD 06). The host may temporarily retask a master-owned agent — never the
/// owner's own character.
/// </summary>
/// <remarks>
/// The write is a <b>lease</b>, derived from the master's own input rather than
/// owned like a challenger: every command the simulation applies is recorded and
/// replayed, so a steering write applied once would keep steering in every later
/// recording of the match, and a "forfeit" could not stop in a replay at all. A
/// short lease the host keeps renewing from its live held state is both: releasing
/// the key lapses it, the recorder/replay/forfeit require nothing new because the
/// write commands are plain simulation input, and the live policy carries any tick
/// the simulation has not acted.
/// </remarks>
public sealed class PossessionService
{
    /// <summary>The lease must outlive one tick or the agent would flicker between
    /// the policy's own choice and the host's, step by step.</summary>
    public const float LeaseSeconds = 1.0f;

    /// <summary>
    /// The default cooldown between a release and the next possession. Callers may
    /// pass another value to the constructor.
    /// </summary>
    public const float DefaultCooldownSeconds = 15f;

    private readonly IMatchWorld _world;
    private readonly string _sessionId;
    private readonly int _leaseTicks;
    private readonly int _cooldownTicks;

    private int _leaseExpiresAtTick;
    private AgentControlMode _mode;
    private float _destX;
    private float _destZ;
    private int _targetEntityId;
    // Starts maximally in the past so the first possession is never "cooling down".
    private int _releasedAtTick = int.MinValue;

    public PossessionService(IMatchWorld world, string sessionId, float cooldownSeconds = DefaultCooldownSeconds)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // A blank id falls back to "master", the name the session gives its orchestrator.
        _sessionId = string.IsNullOrWhiteSpace(sessionId) ? "master" : sessionId;
        // At least one tick, even if the conversion rounds down to zero.
        _leaseTicks = Math.Max(1, MatchClock.SecondsToTicks(LeaseSeconds, world.TickRate));
        _cooldownTicks = MatchClock.SecondsToTicks(cooldownSeconds, world.TickRate);
    }

    /// <summary>0 when the master is not possessing anything.</summary>
    public int PossessedEntityId { get; private set; }
    public bool IsPossessing => PossessedEntityId != 0;

    /// <summary>
    /// The int.MinValue sentinel is tested first, because int.MinValue plus the cooldown minus the
    /// tick would wrap around to a large positive number. Worked example: a release at tick 1000
    /// with a 750-tick cooldown leaves 250 ticks at tick 1500 and 0 from tick 1750 on.
    /// </summary>
    public int CooldownRemaining(int tick) =>
        _releasedAtTick == int.MinValue ? 0 : Math.Max(0, _releasedAtTick + _cooldownTicks - tick);

    /// <summary>
    /// Takes the agent with a standing manual steer, so from here only this
    /// possession's own actions drive the body until it is released or the lease lapses.
    /// </summary>
    public PossessionRejection TryPossess(int agentEntityId, int tick, int bossCreatureId)
    {
        // Checks run in a fixed order, and the first failing one sets the reported reason.
        if (agentEntityId == 0 || !_world.IsMasterUnit(agentEntityId))
        {
            // The possession target is another master-owned agent, never anything else.
            return PossessionRejection.NoSuchUnit;
        }

        if (IsPossessing)
        {
            return PossessionRejection.AlreadyPossessing;
        }

        if (CooldownRemaining(tick) > 0)
        {
            return PossessionRejection.CoolingDown;
        }

        // PRIVATE LOUNGE §6.2 BossOwnership: a LIVE unique boss is the one exception.
        // Ownership may assist from the receiver but cannot move the boss body.
        if (bossCreatureId != 0 && _world.IsBossAlive(bossCreatureId))
        {
            return PossessionRejection.BossWaveLocked;
        }

        // The destination and target are cleared so nothing left from an earlier possession
        // carries over.
        PossessedEntityId = agentEntityId;
        _mode = AgentControlMode.ManualSteer;
        _destX = 0f;
        _destZ = 0f;
        _targetEntityId = 0;
        Issue(tick);
        return PossessionRejection.None;
    }

    public void Steer(float directionX, float directionZ, int tick)
    {
        if (!IsPossessing)
        {
            return;
        }

        _mode = AgentControlMode.ManualSteer;
        _destX = directionX;
        _destZ = directionZ;
        _targetEntityId = 0;
        Issue(tick);
    }

    public void AttackNow(int targetEntityId, int tick)
    {
        if (!IsPossessing)
        {
            return;
        }

        // The last steer direction is kept. Only the mode and the target change.
        _mode = AgentControlMode.ManualAttack;
        _targetEntityId = targetEntityId;
        Issue(tick);
    }

    /// <summary>Renews the lease once it is more than halfway used, so releasing
    /// input hands control back within a second without the owner doing anything.</summary>
    public void Update(int tick)
    {
        if (!IsPossessing)
        {
            return;
        }

        // Half a lease is the renewal point — short enough that releasing the
        // keys hands control back within a second, long enough to cost nothing.
        // Only a held direction is renewed; a released steer (0, 0) lets the lease lapse.
        if ((_destX != 0f || _destZ != 0f) && tick + _leaseTicks / 2 >= _leaseExpiresAtTick)
        {
            Issue(tick);
        }
    }

    public void Release(int tick)
    {
        if (!IsPossessing)
        {
            return;
        }

        // Hands the agent back at once with an expiry of the current tick. The cooldown counts
        // from this tick.
        _world.SetAgentControl(
            PossessedEntityId,
            _sessionId,
            AgentControlMode.Automatic,
            0f,
            0f,
            0,
            tick,
            tick);

        PossessedEntityId = 0;
        _mode = AgentControlMode.Automatic;
        _releasedAtTick = tick;
    }

    private void Issue(int tick)
    {
        // Every write carries its own expiry tick, so the simulation drops the steer by itself
        // unless Issue runs again.
        _leaseExpiresAtTick = tick + _leaseTicks;
        _world.SetAgentControl(
            PossessedEntityId,
            _sessionId,
            _mode,
            _destX,
            _destZ,
            _targetEntityId,
            _leaseExpiresAtTick,
            tick);
    }
}
