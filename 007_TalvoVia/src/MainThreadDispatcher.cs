using System.Collections.Concurrent;

namespace TalvoVia;

/// <summary>
/// Hands work from background threads (sockets, HTTP) to the main thread, which runs it in
/// <see cref="Drain"/> once per frame or tick.
/// </summary>
public sealed class MainThreadDispatcher
{
    private readonly ConcurrentQueue<Action> queue = new();
    /// <summary>The main thread: the creating thread until a thread drains.</summary>
    private volatile int mainThreadId = Environment.CurrentManagedThreadId;

    private bool OnMainThread => Environment.CurrentManagedThreadId == mainThreadId;

    /// <summary>Queues work for the next <see cref="Drain"/>.</summary>
    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        queue.Enqueue(action);
    }

    /// <summary>Runs the work queued so far on the calling (main) thread and returns how much ran.
    /// Work posted while draining waits for the next call, so a self-posting action can't stall
    /// the frame. An exception from an action leaves Drain; the work after it stays queued.</summary>
    public int Drain()
    {
        mainThreadId = Environment.CurrentManagedThreadId;
        int pending = queue.Count;
        int ran = 0;
        while (ran < pending && queue.TryDequeue(out Action? action))
        {
            ran++;
            action();
        }
        return ran;
    }

    /// <summary>Runs <paramref name="function"/> on the main thread and returns its result; inline
    /// when already there, otherwise blocking until a <see cref="Drain"/> runs it.</summary>
    public T Invoke<T>(Func<T> function)
    {
        ArgumentNullException.ThrowIfNull(function);
        if (OnMainThread) return function();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Enqueue(() =>
        {
            try { done.SetResult(function()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Runs <paramref name="action"/> on the main thread; the task completes once it ran.</summary>
    public Task InvokeAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (OnMainThread)
        {
            action();
            return Task.CompletedTask;
        }
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Enqueue(() =>
        {
            try
            {
                action();
                done.SetResult();
            }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }
}
