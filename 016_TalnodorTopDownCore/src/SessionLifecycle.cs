namespace Talnodor.TopDown.Core;

/// <summary>Session state shared by a GUI shell, CLI driver, and deterministic test harness.</summary>
public enum SessionStatus { Created, Running, Stopped, Failed, Disposed }

/// <summary>A deterministic application graph. A host owns concurrency; a session owns construction, ordering, and disposal.</summary>
public interface IGameSession : IDisposable{SessionStatus Status{get;}string? Failure{get;}void Start();void Tick();}
/// <summary>Produces immutable renderer data for the most recently completed deterministic tick.</summary>
public interface ISnapshotSource<out T>{T Snapshot{get;}}

/// <summary>Thread-safe command capability exposed directly or through a minimum-permission facade.</summary>
public interface ICommandSink<in T>{void Submit(T command);}
