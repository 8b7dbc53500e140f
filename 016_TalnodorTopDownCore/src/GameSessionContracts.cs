/*
 * Defines session contracts: a covariant snapshot source, a contravariant command sink, and a
 * disposable session that reports its lifecycle status and an optional failure message.
 */
namespace Talnodor.TopDown.Core;

public interface ISnapshotSource<out T>
{
    T Snapshot { get; }
}

public interface ICommandSink<in T>
{
    void Submit(T command);
}

public enum SessionStatus
{
    Created,
    Running,
    Stopped,
    Failed,
    Disposed
}

public interface IGameSession : IDisposable
{
    SessionStatus Status { get; }
    string? Failure { get; }
    void Start();
    void Tick();
}
