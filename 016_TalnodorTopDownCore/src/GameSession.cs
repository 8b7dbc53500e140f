namespace Talnodor.TopDown.Core;

/// <summary>Plain delegate-backed session; the delegates remain explicit.</summary>
public sealed class GameSession<T> : IGameSession, IDisposable, ISnapshotSource<T>
    where T : class
{
    private readonly Action _start, _tick, _stop;
    private readonly Func<T> _snapshot;
    private bool _released;
    public GameSession(Action start, Action tick, Action stop, Func<T> snapshot)
    { _start = start; _tick = tick; _stop = stop; _snapshot = snapshot; }
    public SessionStatus Status { get; private set; }
    public string? Failure { get; private set; }
    /// <summary>
    /// The snapshot delegate is only invoked while running.
    /// </summary>
    public T? Snapshot => Status == SessionStatus.Running ? _snapshot() : null;
    public void Start()
    {
        ObjectDisposedException.ThrowIf(Status == SessionStatus.Disposed, this);
        if (Status != SessionStatus.Created) return;
        // If start throws, Fail still runs stop once, so a partial startup is torn down.
        try { _start(); Status = SessionStatus.Running; } catch (Exception error) { Fail(error); }
    }
    public void Tick()
    {
        if (Status != SessionStatus.Running) return;
        try { _tick(); } catch (Exception error) { Fail(error); }
    }
    private void Release()
    {
        // Lifetime cleanup is owned by the session rather than its lexical scope,
        // so early exit, failure and disposal cannot release the application twice.
        if (_released) return;
        // Set before calling stop, so a stop that throws is never retried by Dispose.
        _released = true;
        _stop();
    }
    private void Fail(Exception error)
    {
        Failure = error.Message; Status = SessionStatus.Failed;
        try { Release(); }
        catch (Exception cleanup) { Failure += "; cleanup: " + cleanup.Message; }
    }
    public void Dispose()
    {
        if (Status == SessionStatus.Disposed) return;
        try { Release(); }
        catch (Exception cleanup)
        { Failure = Failure is null ? cleanup.Message : Failure + "; cleanup: " + cleanup.Message; }
        finally { Status = SessionStatus.Disposed; }
    }
}

/// <summary>Command submission boundary passed to gameplay and monsters.</summary>
public sealed class DelegateCommandSink<T>(Action<T> submit) : ICommandSink<T>
{
    public void Submit(T command) => submit(command);
}

/// <summary>Monotonic command-tick scheduling with a minimum lead.</summary>
public static class CommandSchedule
{
    /// <summary>
    /// The result is at least one tick past the later of the current and requested ticks: 10, 12
    /// and lead 0 give 13. Overflow throws rather than wrapping to an earlier tick.
    /// </summary>
    public static int NextTick(int currentTick, int requestedTick = 0, int lead = 1)
        => checked(Math.Max(currentTick, requestedTick) + Math.Max(1, lead));
}

/// <summary>Typed actor identity.</summary>
public readonly record struct ActorKey(ActorKind Kind, int Id);
