/*
 * Checks that work handed to the dispatcher from background tasks, through Invoke, InvokeAsync or
 * Post, waits for the test thread's Drain and then runs on that thread.
 */
using TalvoVia;

namespace Galtarex.Tests.Engine;

public sealed class MainThreadDispatcherTests
{
    [Fact]
    public void BackgroundWorkRunsOnTheDrainingThread()
    {
        var dispatcher = new MainThreadDispatcher();
        int mainThread = Environment.CurrentManagedThreadId;
        var ranOn = new List<int>();
        Task<int> invoked = Task.Run(() => dispatcher.Invoke(() => Environment.CurrentManagedThreadId));
        Task posted = Task.Run(() => dispatcher.InvokeAsync(() => ranOn.Add(Environment.CurrentManagedThreadId)));
        dispatcher.Post(() => ranOn.Add(Environment.CurrentManagedThreadId));

        // Nothing runs until the main thread drains; Invoke blocks its caller until then.
        Assert.False(invoked.Wait(50));
        // A task may queue its work after any single drain, so drain repeatedly until both tasks
        // finish; the short sleep keeps the loop from spinning.
        while (!invoked.IsCompleted || !posted.IsCompleted)
        {
            dispatcher.Drain();
            Thread.Sleep(5);
        }

        Assert.Equal(mainThread, invoked.Result);
        Assert.Equal([mainThread, mainThread], ranOn);
    }
}
