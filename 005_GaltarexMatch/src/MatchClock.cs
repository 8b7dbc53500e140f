namespace Galtarex.Match;

/// <summary>
/// Turns wall-clock seconds into whole fixed ticks. Elapsed time accumulates and each
/// <see cref="Advance"/> hands back the ticks now due, so a late pass catches up; a pass more
/// than one second behind runs one second of ticks and drops the rest instead of a long burst.
/// </summary>
public sealed class MatchClock
{
    private readonly int _tickRate;
    private double _carrySeconds;

    public MatchClock(int tickRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);
        _tickRate = tickRate;
    }

    /// <summary>Ticks that were due but not run because a pass fell too far behind.</summary>
    public int TicksDropped { get; private set; }

    /// <summary>Adds elapsed seconds and returns how many ticks to run now.</summary>
    public int Advance(float elapsedSeconds)
    {
        // Negative or non-finite gaps add no time.
        if (float.IsFinite(elapsedSeconds) && elapsedSeconds > 0f)
            _carrySeconds += elapsedSeconds;
        var due = (int)Math.Floor(_carrySeconds * _tickRate);
        _carrySeconds -= due / (double)_tickRate;
        if (due <= _tickRate)
            return due;
        TicksDropped += due - _tickRate;
        return _tickRate;
    }

    /// <summary>
    /// Whole ticks covering <paramref name="seconds"/>, rounded up so any positive time lasts at
    /// least one tick: 0.5 s at 50 gives 25, 0.01 s gives 1; zero or negative gives 0.
    /// </summary>
    public static int SecondsToTicks(float seconds, int tickRate)
    {
        if (!float.IsFinite(seconds) || seconds <= 0f || tickRate <= 0)
            return 0;
        return (int)Math.Min(int.MaxValue, Math.Ceiling(seconds * (double)tickRate - 1e-6));
    }
}
