using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// The Warden's deployed hazards. Two things keep hazards from spiralling: spend — every trap is
/// priced from its authored damage, chip hazards cheap, burst hazards dear — and <b>telegraph</b>: each trap
/// declares how it reads before it empties, the standing answer to invisible spikes.
/// </summary>
public sealed class TrapRunner
{
    private readonly IMatchWorld _world;
    private readonly List<LiveTrap> _live = new();
    private int _nextId = 1;

    public TrapRunner(IMatchWorld world, int maxLiveTraps)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // A negative cap becomes 0, and then every TryDrop is refused.
        MaxLiveTraps = Math.Max(0, maxLiveTraps);
    }

    public int MaxLiveTraps { get; }

    public IReadOnlyList<LiveTrap> Live => _live;

    /// <summary>Fired when a trap detonates, with how many Challengers it caught.</summary>
    public event Action<LiveTrap, int>? Detonated;

    /// <summary>Fired when a trap's lifetime lapses un-triggered — it still spent its budget.</summary>
    public event Action<LiveTrap>? Expired;

    public bool TryDrop(ScenarioTrap definition, float x, float z, int tick)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (_live.Count >= MaxLiveTraps) return false;

        int arm = MatchClock.SecondsToTicks(definition.ArmSeconds, _world.TickRate);
        int lifetime = MatchClock.SecondsToTicks(definition.LifetimeSeconds, _world.TickRate);
        int armed = tick + arm;
        // Lifetime is counted from arming, not from the drop. With arm 30 ticks and lifetime 150
        // ticks, a trap dropped at tick 100 arms at 130 and lapses at 280. A lifetime of zero or
        // less never lapses.
        _live.Add(new LiveTrap(
            _nextId++, definition.Kind, x, z,
            armed,
            lifetime > 0 ? armed + lifetime : int.MaxValue,
            definition.Damage, definition.RadiusMeters, definition.Telegraph));
        return true;
    }

    public void Update(int tick)
    {
        // Walks backwards so that RemoveAt does not skip the trap after a removed one.
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            LiveTrap trap = _live[i];
            // A trap that has not armed yet can neither lapse nor burst.
            if (!trap.IsArmed(tick)) continue;

            // Expiry is checked before detonation, so a trap whose lifetime ends on the tick a
            // Challenger steps in lapses instead of bursting.
            if (tick >= trap.ExpiresAtTick)
            {
                // Removed before the event is raised, so handlers see the list without it.
                _live.RemoveAt(i);
                Expired?.Invoke(trap);
                continue;
            }

            if (_world.CountChallengersWithin(trap.X, trap.Z, trap.RadiusMeters) <= 0) continue;

            int hit = _world.DamageChallengersWithin(trap.X, trap.Z, trap.RadiusMeters, trap.Damage);
            // One-shot: the trap is removed after bursting, whatever the hit count.
            _live.RemoveAt(i);
            Detonated?.Invoke(trap, hit);
        }
    }

    /// <summary>Drop every hazard — a new round spawns ground clean.</summary>
    public void Clear() => _live.Clear();
}
