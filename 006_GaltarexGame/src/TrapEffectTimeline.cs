using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>An authoritative detonation started from a vanished trap's final snapshot.</summary>
public readonly record struct TrapBurst(TrapView Trap, int Tick);

/// <summary>
/// Tracks snapshot-visible trap removal without creating simulation state. An immediate mine
/// detonation starts one deterministic 18-tick burst; a trap that lapses at its expiry shows none.
/// </summary>
public sealed class TrapEffectTimeline
{
    public const int DurationTicks = 18;
    private readonly Dictionary<int, TrapView> _previous = new();
    private readonly HashSet<int> _current = new();
    private readonly List<TrapBurst> _bursts = new();
    private int _lastTick = -1;

    public IReadOnlyList<TrapBurst> Bursts => _bursts;

    public void Update(int tick, IReadOnlyList<TrapView> traps, bool finished)
    {
        // Repeat updates for the same tick are ignored unless the match has finished.
        if (tick == _lastTick && !finished)
        {
            return;
        }

        // A backwards tick or a finish drops history and bursts, so stale traps cannot start
        // bursts.
        if (tick < _lastTick || finished)
        {
            _previous.Clear();
            _bursts.Clear();
        }

        _lastTick = tick;
        // A burst covers ticks start to start + 17. Example: started at 100, it is removed at tick
        // 118.
        _bursts.RemoveAll(burst => tick - burst.Tick >= DurationTicks);
        _current.Clear();
        foreach (var trap in traps)
        {
            _current.Add(trap.Id);
        }

        if (!finished)
        {
            foreach (var old in _previous.Values)
            {
                // A vanished trap bursts only when the current tick is within its armed-to-expiry
                // range.
                if (!_current.Contains(old.Id) && tick >= old.ArmedAtTick && tick < old.ExpiresAtTick)
                {
                    _bursts.Add(new TrapBurst(old, tick));
                }
            }
        }

        _previous.Clear();
        // After a finish, _previous stays empty, so the next update detects no removals.
        if (!finished)
        {
            foreach (var trap in traps)
            {
                _previous[trap.Id] = trap;
            }
        }
    }
}
