using BrileTec.Social;
using BrileTec.Social.Combat;
using BrileTec.Simulation;

namespace Galtarex.Match.Social;

// Social intentionally stays behind the mode edge. It observes at a slow cadence.
/// <summary>Galtarex's presentation-free Social host binding.</summary>
public sealed class MatchSocialBinding : IDisposable
{
    public const int DefaultCadenceTicks = 5;

    private readonly IDisposable _binding;
    private readonly int _cadenceTicks;
    private bool _disposed;

    /// <summary>Server-owned relationship collector.</summary>
    public RelationshipWorker Worker { get; }

    /// <summary>Attach Social to a fixed-step match.</summary>
    public MatchSocialBinding(
        MatchSimulation simulation,
        ArenaGeometry arena,
        RelationshipWorker worker,
        int cadenceTicks = DefaultCadenceTicks)
    {
        ArgumentNullException.ThrowIfNull(simulation);
        Worker = worker ?? throw new ArgumentNullException(nameof(worker));
        // At least 1, so the modulo in OnTickCompleted never divides by zero.
        _cadenceTicks = Math.Max(1, cadenceTicks);
        _binding = simulation.BindSocial(worker);
    }

    /// <summary>Pump the worker on every cadence tick.</summary>
    public void OnTickCompleted(int tick)
    {
        // With a cadence of 5, the worker pumps on ticks 0, 5, 10 and so on. Missed ticks are not
        // caught up.
        if (!_disposed && tick % _cadenceTicks == 0)
        {
            Worker.Pump(tick);
        }
    }

    /// <summary>Release Core and worker handles.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so OnTickCompleted stops pumping. The binding is released before
        // the worker, which this class disposes even though it was passed in.
        _disposed = true;
        _binding.Dispose();
        Worker.Dispose();
    }
}
