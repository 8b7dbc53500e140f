/*
 * Drives a controlled player from snapshot ticks and measures how far the camera strays from where
 * it should be. Loop attaches to the engine once, then sends at most one command per new
 * simulation tick. For the first 100 ticks it walks a fixed square; after that it chases the
 * nearest living agent on another team, with cooldowns on attacks and casts. Measure runs after
 * each completed frame, works out the expected camera centre and keeps the worst error in screen
 * pixels. Dispose detaches from the engine and prints one summary line, whether it runs on close,
 * on room change or from a direct call.
 */
using System.Linq;
using TalvoVia;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Deterministic non-cognitive interaction for a production window proof.
/// It drives the same network command path as human input while measuring the
/// actual camera against the latest generation-bound render sample.
/// </summary>
public sealed class ReviewInputDriver : GameObject, IDisposable
{
    private readonly Func<SnapshotScene> _scene;
    private readonly Action<float, float, bool, bool, float, float> _send;
    private readonly Action? _ready;
    private readonly Action<int, float, float>? _cast;
    private Game? _game;
    private int _lastTick;
    private int _firstTick;
    private int _loops;
    private int _lastAttackTick;
    private int _lastCastTick;
    private long _frames;
    private long _observed;
    private long _stalls;
    private float _maxCameraError;
    private bool _disposed;

    /// <summary>Creates a source-selected driver reporting completed camera frames.</summary>
    public ReviewInputDriver(
        Func<SnapshotScene> scene,
        Action<float, float, bool, bool, float, float> send,
        Action? ready = null,
        Action<int, float, float>? cast = null) : base(string.Empty, false)
    {
        _scene = scene;
        _send = send;
        _ready = ready;
        _cast = cast;
        _lastTick = -1;
        _firstTick = -1;
        // Starting far in the past means the first attack and the first cast are not held back by
        // the 10-tick and 50-tick cooldowns.
        _lastAttackTick = -1000;
        _lastCastTick = -1000;
    }

    /// <inheritdoc />
    public override void Loop()
    {
        // The engine handlers are subscribed only once, and _game keeps the instance that Dispose
        // must detach from.
        if (_game is null)
        {
            _game = Engine;
            Engine.FrameCompleted += Measure;
            Engine.Closed += Dispose;
            Engine.RoomChanged += Leave;
        }
        var selected = _scene();
        var snapshot = selected.Snapshot;
        // _loops counts calls, so the ready signal fires on calls 1, 51, 101 and so on, and only
        // once a controlled player id is set.
        if (++_loops % 50 == 1 && selected.ControlledPlayerId >= 0)
        {
            // Retry beyond any single startup datagram race or very slow package producer load.
            _ready?.Invoke();
        }
        // Later loops that see the same tick send nothing, so each tick gets at most one command.
        if (snapshot is null || snapshot.Tick == _lastTick)
        {
            return;
        }
        _lastTick = snapshot.Tick;
        var player = snapshot.Players.FirstOrDefault(p => p.PlayerId == selected.ControlledPlayerId);
        if (!player.IsAlive)
        {
            return;
        }
        // The step count begins at the first tick where the player is alive, not at the first
        // snapshot.
        if (_firstTick < 0)
        {
            _firstTick = snapshot.Tick;
        }
        // With 25 ticks per phase, steps 0–24 move (1,0), steps 25–49 move (0,1), steps 50–74 move
        // (-1,0) and steps 75–99 move (0,-1); for example, step 60 gives phase 2 and x = -1.
        var step = snapshot.Tick - _firstTick;
        if (step < 100)
        {
            var phase = step / 25;
            _send(phase == 0 ? 1f : phase == 2 ? -1f : 0f, phase == 1 ? 1f : phase == 3 ? -1f : 0f,
                false, false, 1f, 0f);
            return;
        }
        // Agent Z is compared with player Y, so the nearest target is chosen on the ground plane
        // by squared distance.
        var target = snapshot.Agents
            .Where(a => a.IsAlive && a.TeamId != player.TeamId)
            .OrderBy(a => (a.X - player.X) * (a.X - player.X) + (a.Z - player.Y) * (a.Z - player.Y))
            .FirstOrDefault();
        if (!target.IsAlive)
        {
            _send(0f, 0f, false, false, 1f, 0f);
            return;
        }
        var dx = target.X - player.X;
        var dy = target.Z - player.Y;
        var distance = MathF.Sqrt(dx * dx + dy * dy);
        // When the two positions coincide, the direction falls back to +X so the division below
        // never divides by zero.
        if (distance < 0.001f)
        {
            dx = 1f;
            dy = 0f;
            distance = 1f;
        }
        dx /= distance;
        dy /= distance;
        // At distance 5 the player moves and faces the target, but the third flag stays false (it
        // needs more than 7) and no attack is made (that needs less than 3.5).
        var attack = distance < 3.5f && snapshot.Tick - _lastAttackTick >= 10;
        if (attack)
        {
            _lastAttackTick = snapshot.Tick;
        }
        _send(distance > 1.8f ? dx : 0f,
            distance > 1.8f ? dy : 0f, distance > 7.0f, attack, dx, dy);
        // Casts slot 0 at the target's position every 50 ticks, whatever the distance.
        if (snapshot.Tick - _lastCastTick >= 50)
        {
            _lastCastTick = snapshot.Tick;
            _cast?.Invoke(0, target.X, target.Z);
        }
    }

    /// <summary>Measures the actual camera against the latest presentation sample.</summary>
    private void Measure()
    {
        ++_frames;
        var selected = _scene();
        var sample = selected.Timeline.FrameSample;
        // Frames with no sample or with a dead player raise only _frames.
        if (sample is null || !sample.State.Players.Any(p =>
            p.PlayerId == selected.ControlledPlayerId && p.IsAlive))
        {
            return;
        }
        ++_observed;
        if (sample.Stalled)
        {
            ++_stalls;
        }
        var local = sample.PlayerPosition(selected.ControlledPlayerId);
        var bounds = selected.Bounds;
        var view = Engine.Camera.Size;
        // World units are scaled by 32 to get camera units, and the expected centre is clamped to
        // the room bounds.
        var target = new SFML.System.Vector2f(
            ClampCenter(local.Item1 * 32f, view.X,
                bounds.X * 32f, bounds.Width * 32f),
            ClampCenter(local.Item2 * 32f, view.Y,
                bounds.Y * 32f, bounds.Height * 32f));
        var actual = Engine.Camera.Position;
        // This is the horizontal count of window pixels per camera unit, which turns the camera
        // error into screen pixels.
        var pixels = Engine.Window.Size.X * Engine.Camera.Viewport.Width / Engine.Camera.Size.X;
        _maxCameraError = Math.Max(_maxCameraError,
            MathF.Sqrt((actual.X - target.X) * (actual.X - target.X) +
                (actual.Y - target.Y) * (actual.Y - target.Y)) * pixels);
    }

    private void Leave(string room)
    {
        Dispose();
    }

    /// <summary>
    /// With minimum 0, span 1000 and view 400, the centre is clamped to the range 200–800; if the
    /// span is no larger than the view, the centre is simply the middle of the area.
    /// </summary>
    private static float ClampCenter(float target, float viewSize, float minimum, float span) =>
        span <= viewSize ? minimum + span * .5f :
        Math.Clamp(target, minimum + viewSize * .5f, minimum + span - viewSize * .5f);

    /// <summary>Releases observers and emits exactly one compact camera-conformance line.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before printing, so a second call, such as a room change followed by a
        // close, does nothing.
        _disposed = true;
        var game = _game;
        if (game is not null)
        {
            game.FrameCompleted -= Measure;
            game.Closed -= Dispose;
            game.RoomChanged -= Leave;
        }
        Console.WriteLine(FormattableString.Invariant(
            $"REVIEWMOTION frames={_frames} playerFrames={_observed} underrunFrames={_stalls} maxCameraErrorPx={_maxCameraError:F4} sourceTick={_lastTick} package={FrameworkDiagnostics.PackageIdentity(typeof(ReviewInputDriver))}"));
    }

    /// <inheritdoc />
    public override void Draw()
    {
    }
}
