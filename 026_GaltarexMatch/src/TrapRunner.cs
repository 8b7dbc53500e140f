namespace Galtarex.Match;

/// <summary>
/// Owns live traps: arming delay, lifetime, trigger, and the per-match cap.
/// This is the whole of "creator hazards" — bounded, so the creator is part
/// of the match without being able to run it.
/// </summary>
public sealed class TrapRunner
{
    /// <summary>
    /// Owns the live traps: each trap waits out its arming delay, then either expires or detonates
    /// once on the first update that finds players in its radius.
    /// </summary>
    private readonly IMatchWorld _world;
    private readonly List<LiveTrap> _live = new();
    private int _nextId = 1;

    public TrapRunner(IMatchWorld world, int maxLiveTraps)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // A negative cap is clamped to 0, and a cap of 0 makes every TryDrop return false.
        MaxLiveTraps = Math.Max(0, maxLiveTraps);
    }

    /// <summary>Hits landed by a detonating trap.</summary>
    public event Action<LiveTrap, int>? Detonated;

    public event Action<LiveTrap>? Expired;

    public int MaxLiveTraps { get; }
    public IReadOnlyList<LiveTrap> Live => _live;

    /// <summary>False once the cap is reached — the shop must refuse, not evict.</summary>
    public bool TryDrop(Contracts.ScenarioTrap definition, float x, float z, int tick)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The cap counts traps that are still arming as well as armed ones, so a trap that is
        // still warning players holds a slot.
        if (_live.Count >= MaxLiveTraps) return false;

        int arm = MatchClock.SecondsToTicks(definition.ArmSeconds, _world.TickRate);
        int life = MatchClock.SecondsToTicks(definition.LifetimeSeconds, _world.TickRate);
        // Lifetime starts when the trap arms, not when it is dropped. For example, dropped at tick
        // 100 with 2 ticks to arm and 10 ticks of life, it arms at 102 and expires at 112.
        int armedAt = tick + arm;
        // A lifetime of zero or less means the trap never expires and leaves only by detonating or
        // by Clear.
        int expiresAt = life > 0 ? armedAt + life : int.MaxValue;

        _live.Add(new LiveTrap(
            _nextId++, definition.Kind, x, z, armedAt, expiresAt,
            definition.Damage, definition.RadiusMeters, definition.Telegraph));
        return true;
    }

    public void Update(int tick)
    {
        // Iterates backwards so RemoveAt(i) does not shift any trap that has not been visited yet.
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            LiveTrap trap = _live[i];
            if (!trap.IsArmed(tick)) continue; // still warning the players

            // Expiry is checked before proximity, so a trap whose expiry tick has come does not
            // detonate on that tick even with players in range.
            if (tick >= trap.ExpiresAtTick)
            {
                _live.RemoveAt(i);
                Expired?.Invoke(trap);
                continue;
            }

            // The count comes first so DamageChallengersWithin is only called when someone is in
            // range. Detonation is one-shot, and the trap is removed before Detonated is raised.
            if (_world.CountChallengersWithin(trap.X, trap.Z, trap.RadiusMeters) > 0)
            {
                int hits = _world.DamageChallengersWithin(trap.X, trap.Z, trap.RadiusMeters, trap.Damage);
                _live.RemoveAt(i);
                Detonated?.Invoke(trap, hits);
            }
        }
    }

    /// <summary>
    /// Drops every trap without raising Expired or Detonated.
    /// </summary>
    public void Clear() => _live.Clear();
}
