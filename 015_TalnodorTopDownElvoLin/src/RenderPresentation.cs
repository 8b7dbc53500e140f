using System.Runtime.CompilerServices;
using TalvoVia;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>Runs the provider's read-only render barrier immediately before GGE captures a frame.</summary>
public sealed class RenderPresentation : IDisposable
{
    private readonly Game _game;
    /// <summary>The one chronology consumed by every read-only world renderer.</summary>
    public SnapshotTimeline Timeline { get; }

    /// <summary>
    /// Keyed weakly by Game, so each game has at most one presentation and the table never keeps a
    /// closed game alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Game, RenderPresentation> Bindings = new();
    private Func<float> _presentationSeconds;
    private bool _disposed;

    /// <summary>Invoked only after the engine-owned chronology has been captured.</summary>
    public event Action? BeforeDraw;

    private RenderPresentation(Game game, SnapshotTimeline timeline, Func<float>? presentationSeconds)
    {
        _game = game;
        Timeline = timeline;
        // Without an explicit clock, frames are stamped with the game's own elapsed seconds.
        _presentationSeconds = presentationSeconds ?? (() => game.ElapsedSeconds);
        game.BeforeSceneRender += Capture;
        game.RoomChanged += LeaveRoom;
        game.Closed += Dispose;
    }

    /// <summary>Gets or creates the provider presentation bound to one Game.</summary>
    public static RenderPresentation For(Game game, SnapshotTimeline timeline)
        => Bind(game, timeline, null);

    /// <summary>Gets or creates the provider presentation with a zero-based clock.</summary>
    public static RenderPresentation For(
        Game game,
        SnapshotTimeline timeline,
        Func<float> presentationSeconds)
    {
        ArgumentNullException.ThrowIfNull(presentationSeconds);
        return Bind(game, timeline, presentationSeconds);
    }

    private static RenderPresentation Bind(
        Game game,
        SnapshotTimeline timeline,
        Func<float>? presentationSeconds)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(timeline);
        // A second request with the same timeline reuses the binding and replaces the clock only
        // when one is given. A different timeline disposes the old binding first, because that
        // removes its table entry and Add would otherwise throw on the duplicate key.
        if (Bindings.TryGetValue(game, out var existing))
        {
            if (ReferenceEquals(existing.Timeline, timeline))
            {
                if (presentationSeconds is not null)
                {
                    existing._presentationSeconds = presentationSeconds;
                }
                return existing;
            }
            existing.Dispose();
        }
        var created = new RenderPresentation(game, timeline, presentationSeconds);
        Bindings.Add(game, created);
        return created;
    }

    /// <summary>Captures and publishes one coherent presentation frame.</summary>
    public PresentationSample CaptureFrame() => Timeline.CaptureFrame(_presentationSeconds());

    private void Capture()
    {
        // Capture runs before BeforeDraw so handlers read this frame's sample, not the previous
        // one.
        CaptureFrame();
        BeforeDraw?.Invoke();
    }

    private void LeaveRoom(string room)
    {
        // The timeline is cleared and the binding dropped, so the next room gets a fresh
        // presentation.
        Timeline.Clear("room-change");
        Dispose();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Closed, RoomChanged and Bind can each reach Dispose; repeats must not unsubscribe twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _game.BeforeSceneRender -= Capture;
        _game.RoomChanged -= LeaveRoom;
        _game.Closed -= Dispose;
        BeforeDraw = null;
        Bindings.Remove(_game);
    }
}
