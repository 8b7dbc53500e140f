using System.Threading.Channels;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Input;

namespace BrileTec.Social;

/// <summary>
/// Runs social memory on its own background pump, outside the frame loop,
/// and binds the authoritative simulation to it.
///
/// <para>The simulation thread only records observations and rings a
/// one-deep doorbell; the worker drains them when pumped. A busy worker
/// coalesces ticks: a catch-up pump uses the newest requested tick. A
/// running pump is never interrupted.</para>
///
/// <para>The pump is throttled to a cadence of a few ticks rather than every
/// tick, so a complete result set is not rebuilt on every tick.</para>
///
/// <para>A fault in the worker becomes its terminal state rather than
/// stopping the game loop.</para>
/// </summary>
public sealed class SocialWorkerHost : IDisposable
{
    private readonly RelationshipWorker _worker;
    private readonly SocialSimulationBinding _binding;
    private readonly int _drainCadenceTicks;
    private readonly Channel<int> _pumpRequests;
    private readonly Task _pumpTask;
    private readonly CancellationTokenSource _shutdown = new();
    private int _disposed;

    public SocialWorkerHost(
        SimulationContext context,
        DamageSystem damageSystem,
        Action<ICommand> enqueueInput,
        int drainCadenceTicks = 5)
        : this(
            context,
            damageSystem,
            new RelationshipWorker(enqueueInput, 2, 25, () => context.CurrentTick, null),
            drainCadenceTicks)
    {
    }

    internal SocialWorkerHost(
        SimulationContext context,
        DamageSystem damageSystem,
        RelationshipWorker worker,
        int drainCadenceTicks = 5)
    {
        _worker = worker;
        _binding = new SocialSimulationBinding(context, damageSystem, _worker);
        // Clamped so the modulo in RequestPump never divides by zero; a cadence of 0 or less pumps
        // every tick.
        _drainCadenceTicks = Math.Max(1, drainCadenceTicks);

        // One slot with DropOldest means TryWrite neither blocks nor is refused while the channel
        // is open. An unread request is replaced by the newer tick.
        _pumpRequests = Channel.CreateBounded<int>(new BoundedChannelOptions(1)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.DropOldest,
            AllowSynchronousContinuations = false
        });

        // The loop runs on the thread pool, never on the simulation thread.
        _pumpTask = Task.Run(PumpLoopAsync);
    }

    /// <summary>
    /// Latest pumped social pressure.
    /// </summary>
    public bool TryGetSocialFact(int entityId, string factName, out double value)
    {
        return _worker.TryGetSocialFact(entityId, factName, out value);
    }

    /// <summary>
    /// Called once per completed tick, inside the barrier. Records the tick's
    /// observations and, on the drain cadence, a nonblocking doorbell. It
    /// never waits for the worker.
    ///
    /// <para>A worker that has faulted is terminal, so this stops observing
    /// entirely once one is reported, as it does after disposal.</para>
    /// </summary>
    public void OnTickCompleted(int tick)
    {
        // Volatile.Read pairs with the Interlocked.Exchange in Dispose.
        if (_worker.IsFaulted || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _binding.OnTickCompleted(tick);
        RequestPump(tick);
    }

    private void RequestPump(int tick)
    {
        // A worker that faulted during the binding pass is not pumped again.
        if (!_worker.IsFaulted && tick % _drainCadenceTicks == 0)
        {
            _pumpRequests.Writer.TryWrite(tick);
        }
    }

    public void Dispose()
    {
        // Only the first call tears down; repeated calls return here.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Unsubscribe before signaling the stop, so the damage system no
        // longer keeps the binding and worker alive.
        _binding.Dispose();
        _shutdown.Cancel();
        _pumpRequests.Writer.TryComplete();

        var completed = false;
        try
        {
            // Waits at most two seconds so disposal cannot hang the caller on a long pump.
            completed = _pumpTask.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException exception) when (exception.InnerException is OperationCanceledException)
        {
            completed = true;
        }
        catch (AggregateException exception)
        {
            // Disposal must not rethrow a pump fault into the game loop.
            _worker.RecordInputFault(exception.InnerException ?? exception);
            completed = true;
        }

        // The worker is disposed only once the pump has stopped, so a pump never runs against a
        // disposed worker.
        if (completed)
        {
            _worker.Dispose();
            _shutdown.Dispose();
        }
        else
        {
            // A long pump is still running and is not interrupted: release
            // the worker once it finishes.
            _ = _pumpTask.ContinueWith(
                _ =>
                {
                    _worker.Dispose();
                    _shutdown.Dispose();
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    private async Task PumpLoopAsync()
    {
        try
        {
            while (await _pumpRequests.Reader.WaitToReadAsync(_shutdown.Token).ConfigureAwait(false))
            {
                if (_pumpRequests.Reader.TryRead(out var tick))
                {
                    // Drains any later requests so a catch-up pump uses the newest tick.
                    while (_pumpRequests.Reader.TryRead(out var newerTick))
                    {
                        tick = newerTick;
                    }

                    _worker.Pump(tick);
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }
}
