/*
 * Runs every release action, collecting failures, and enters the new room only if all of them
 * succeeded. A failure records its message, clears IsPending and rethrows. On success IsPending
 * stays set until EnteredRoom clears it and advances Epoch.
 */
namespace Talnodor.TopDown.Core;

/// <summary>Serialises room exit/release/entry and invalidates late callbacks by epoch.</summary>
public sealed class RoomTransition
{
    public bool IsPending { get; private set; }
    public int Epoch { get; private set; }
    public string? Failure { get; private set; }

    public void EnteredRoom() { IsPending = false; Failure = null; Epoch++; }

    public bool Run(Action enter, params Action[] release)
    {
        // A second call while a transition is pending runs nothing and returns false.
        if (IsPending) return false;
        IsPending = true;
        List<Exception>? failures = null;
        foreach (Action action in release)
        {
            try { action(); }
            catch (Exception error) { (failures ??= []).Add(error); }
        }
        try
        {
            if (failures is not null)
                throw new AggregateException("Room cleanup failed.", failures);
            enter();
            return true;
        }
        catch (Exception error) { Failure = error.Message; IsPending = false; throw; }
    }
}
