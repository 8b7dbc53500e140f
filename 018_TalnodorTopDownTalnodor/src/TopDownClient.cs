/*
 * Runs a game session inside the engine's object loop. The first Loop hooks the engine's close and
 * room-change events. While the session is running, each Loop feeds inputs, ticks the session,
 * then updates layers, in list order. Drawing walks Layers in list order, and GUI layers also draw
 * the GUI. Dispose unhooks the events, and only its first call disposes the session and the
 * disposable layers.
 */
using TalvoVia;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.Talnodor;

/// <summary>The top-down client composition. Core owns rules; this object owns lifetime and layer order.</summary>
public sealed class TopDownClient(IGameSession session) : GameObject("", false), IDisposable
{
    public IGameSession Session => session;
    private Game? _attached;
    private bool _disposed;
    public IList<IClientInput> Inputs { get; } = [];
    public IList<IClientLayer> Layers { get; } = [];

    public override void DrawGUI()
    {
        if (_disposed) return;
        foreach (var layer in Layers.OfType<IClientGuiLayer>()) layer.DrawGui(Engine);
    }

    public override void Loop()
    {
        if (_disposed) return;
        if (_attached is null)
        {
            _attached = Engine;
            Engine.Closed += Dispose;
            Engine.RoomChanged += LeaveRoom;
        }
        // Start is called on every Loop, not only the first one.
        session.Start();
        if (session.Status is not SessionStatus.Running) return;
        foreach (var input in Inputs) input.Update(Engine, Engine.DeltaSeconds);
        session.Tick();
        foreach (var layer in Layers) layer.Update(Engine.DeltaSeconds);
    }

    public override void Draw()
    {
        foreach (var layer in Layers) layer.Draw(Engine);
    }

    private void LeaveRoom(string room) => Dispose();

    public void Dispose()
    {
        // Unhooking runs before the disposed check, and clearing _attached stops a second call
        // from unhooking again.
        if (_attached is { } engine)
        {
            engine.Closed -= Dispose;
            engine.RoomChanged -= LeaveRoom;
            _attached = null;
        }
        if (_disposed) return;
        _disposed = true;
        session.Dispose();
        foreach (var disposable in Layers.OfType<IDisposable>()) disposable.Dispose();
    }
}
