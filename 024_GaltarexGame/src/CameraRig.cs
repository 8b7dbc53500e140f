/*
 * Keeps one camera controller for the room and decides each frame whether to rebuild it. A new
 * arena, or the first frame, rebuilds with default framing, while a UI resize or a change of
 * master tool rebuilds and keeps the current centre and zoom. The master seat gets a wheel-zoomed
 * view bounded by the arena. The challenger seat follows its own living player and stays at the
 * last known centre when that player is gone. When inspection reports that it placed the camera,
 * the rig only clamps the camera to the arena and skips the rest of the frame.
 */
using TalvoVia;
using Galtarex.Match;
using Talnodor.TopDown.Talnodor.UI;
using SFML.Graphics;
using SFML.System;
using SFML.Window;
using BrileTec.Simulation.Snapshot;

namespace Galtarex.Game;

/// <summary>The room's <see cref="RtsCameraController"/>, rebuilt when the arena, the UI size or the master's
/// tool changes: the master frames the whole arena with a 20 m wheel-zoom floor; the challenger gets a
/// wheel-only 24-60 m follow. Pointer input counts only over the World viewport and not over inspector UI.</summary>
public sealed class CameraRig(IMatchView view, UnitInspection inspection = null) : GameObject("", pauseable: false)
{
    private RtsCameraController _controller;
    /// <summary>
    /// The arena the controller was last built for; it is compared with Equals each frame, so any
    /// change forces a full rebuild that resets centre and zoom.
    /// </summary>
    private ArenaGeometry _builtFor;
    private Vector2f _builtUiSize;
    /// <summary>
    /// Set inside Build rather than in Loop, so every rebuild path records the tool it was built
    /// with.
    /// </summary>
    private MasterTool _builtTool;
    /// <summary>
    /// True while inspection drives the camera, so the first frame after it stops can restore the
    /// default master framing.
    /// </summary>
    private bool _following;
    /// <summary>
    /// Full view size from the last build; a preserved master rebuild divides the current width by
    /// it to get a zoom fraction. Zero before any build, which forces fully zoomed out.
    /// </summary>
    private Vector2f _maxViewSize;
    /// <summary>
    /// Last centre found for this seat's living player, kept so the view stays put while the player
    /// is dead or missing.
    /// </summary>
    private Vector2f? _lastChallengerCenter;

    public override void Loop()
    {
        if (_controller is null || !_builtFor.Equals(view.Arena))
        {
            _builtFor = view.Arena;
            _builtUiSize = Engine.UiSize;
            _controller = Build(preserveZoom: false);
        }
        else if (!_builtUiSize.Equals(Engine.UiSize) || _builtTool != view.ActiveTool)
        {
            // A resize or tool change keeps the current centre and zoom.
            _builtUiSize = Engine.UiSize;
            _controller = Build(preserveZoom: true);
        }

        // Recenter is ignored while inspection has taken the keyboard; otherwise it rebuilds with
        // centre and zoom reset.
        if (inspection?.Consumption.Keyboard != true && Engine.IsKeyPressed(ControlLegend.Recenter.Keys[0]))
            _controller = Build(preserveZoom: false);
        _controller.Update(Engine.DeltaSeconds);
        // True means inspection positioned the camera this frame, so the rig only clamps it. The
        // default master framing returns only once inspection stops and the middle mouse button is
        // up.
        if (inspection?.ApplyCamera() is true)
        {
            _following = true;
            Engine.Camera.ClampToBounds(WorldView.ArenaRect(view.Arena));
            return;
        }
        // Return to the default framing the step after following ends
        if (_following && view.IsMasterSeat && !Engine.IsMouseButtonDown(Mouse.Button.Middle))
            _controller = Build(preserveZoom: false);
        _following = false;
        // The held centre is refreshed only while the player is found alive, and it is clamped to
        // the arena every frame.
        if (!view.IsMasterSeat && TryChallengerCenter(out var center))
            _lastChallengerCenter = center;
        if (!view.IsMasterSeat && _lastChallengerCenter is { } held)
        {
            Engine.Camera.Position = held;
            Engine.Camera.ClampToBounds(WorldView.ArenaRect(view.Arena));
        }
    }

    public override void Draw()
    {
    }

    /// <summary>
    /// Records the tool and refits the world viewport to the HUD layout before sizing, so the
    /// aspect below matches the viewport in use.
    /// </summary>
    private RtsCameraController Build(bool preserveZoom)
    {
        _builtTool = view.ActiveTool;
        var rect = WorldView.ArenaRect(view.Arena);
        var layout = ResponsiveHudLayout.ForView(Engine.UiSize, view);
        Engine.Camera.Viewport = layout.NormalizedWorldViewport(Engine.UiSize);
        if (!view.IsMasterSeat)
            return BuildChallenger(rect, layout, preserveZoom);
        var aspect = layout.World.Height / layout.World.Width; // the viewport's, not the world design's
        // Example: an 800×600 arena at aspect 0.75 gives max(800, 600/0.75) × 1.06 = 848, so the
        // view is 848×636.
        var extent = CameraGeometry.MasterViewSize(rect, aspect);
        // 640 px wide, which at 32 px per tile is the 20 m zoom floor.
        var floor = new Vector2f(640f, 640f * aspect);
        var center = Engine.Camera.Position;
        var heightNow = Engine.Camera.Size;
        // Preserve the zoom fraction only when a previous MasterViewSize is known; otherwise start
        // fully zoomed out.
        var zoomFraction = preserveZoom && _maxViewSize.X > 0f ? heightNow.X / _maxViewSize.X : 1f;
        // Never closer than the floor, never farther than the whole arena.
        zoomFraction = Math.Clamp(zoomFraction, floor.X / extent.X, 1f);
        // A full rebuild recentres on the arena's middle, while a preserved one keeps the old
        // centre, which ClampToBounds then pulls back inside the arena.
        Engine.Camera.Position = preserveZoom ? center : new Vector2f(
            rect.Left + rect.Width * 0.5f, rect.Top + rect.Height * 0.5f);
        // Example: a preserved width of 424 against a previous extent of 848 gives a fraction of
        // 0.5. This is raised to the floor fraction 640/848 ≈ 0.755, so the view becomes 640×480.
        Engine.Camera.Size = extent * zoomFraction;
        Engine.Camera.ClampToBounds(rect);
        _maxViewSize = extent;
        return new RtsCameraController(Engine.Camera)
        {
            Bounds = rect,
            MinViewSize = floor,
            MaxViewSize = extent,
            ZoomFactorPerNotch = 0.88f,
            SmoothWheelZoom = true,
            ZoomResponse = 14f,
            PointerFilter = MasterPointerFree,
            EnableKeyboardScroll = false,
            EnableEdgeScroll = false,
        };
    }

    /// <summary>
    /// When preserving, the width in metres is the current width divided by 32 and clamped to
    /// 24-60; otherwise it is 42 m. Example: 42 m at aspect 0.5625 gives 1344×756.
    /// </summary>
    private RtsCameraController BuildChallenger(FloatRect rect, ResponsiveHudLayout layout, bool preserveZoom)
    {
        var aspect = layout.World.Height / layout.World.Width;
        var width = preserveZoom
            ? CameraGeometry.ClampChallengerWidth(Engine.Camera.Size.X / 32f)
            : CameraGeometry.ChallengerInitialWidthMetres;
        var minimum = CameraGeometry.ChallengerViewSize(CameraGeometry.ChallengerMinWidthMetres, aspect);
        var maximum = CameraGeometry.ChallengerViewSize(CameraGeometry.ChallengerMaxWidthMetres, aspect);
        Engine.Camera.Size = CameraGeometry.ChallengerViewSize(width, aspect);
        // Reusing the held centre keeps rebuilds from jumping, and Loop clamps that centre to the
        // arena afterwards.
        if (_lastChallengerCenter is { } held)
            Engine.Camera.Position = held;
        _maxViewSize = maximum;
        return new RtsCameraController(Engine.Camera)
        {
            Bounds = rect,
            MinViewSize = minimum,
            MaxViewSize = maximum,
            ZoomFactorPerNotch = 0.88f,
            SmoothWheelZoom = true,
            ZoomResponse = 14f,
            PointerFilter = ChallengerPointerFree,
            EnableKeyboardScroll = false,
            EnableEdgeScroll = false,
            EnableDragPan = false,
        };
    }

    /// <summary>
    /// Interpolates this seat's living player with the timeline alpha at the current time and
    /// converts the result to screen space. Returns false when there is no seat, no snapshot or no
    /// living player.
    /// </summary>
    private bool TryChallengerCenter(out Vector2f center)
    {
        center = default;
        var snapshot = view.SeatId >= 0 ? view.Snapshot : null;
        if (snapshot is null) return false;
        foreach (var player in snapshot.Players)
        {
            if (player.PlayerId != view.SeatId || !player.IsAlive) continue;
            var (x, y) = view.Timeline.PlayerPosition(player.PlayerId, player.X, player.Y,
                view.Timeline.Alpha(Engine.ElapsedSeconds));
            center = WorldView.ToScreen(x, y);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ignores the position it is given and tests the mouse in UI space. The mouse must be inside
    /// the World rect, inspection must not have claimed the wheel, and the mouse must not be over
    /// inspector UI.
    /// </summary>
    private bool MasterPointerFree(Vector2f _)
    {
        var mouseUi = Engine.MouseUiPosition; // UI space
        return ResponsiveHudLayout.ForView(Engine.UiSize, view).World.Contains(mouseUi.X, mouseUi.Y)
            && inspection?.Consumption.Wheel != true
            && inspection?.OverUi(mouseUi) != true;
    }

    private bool ChallengerPointerFree(Vector2f _)
    {
        var mouseUi = Engine.MouseUiPosition;
        // Unlike the master gate, the World rect here comes from the layout without the skill
        // panel, not from the view-dependent one.
        return ResponsiveHudLayout.For(Engine.UiSize, showSkillPanel: false).World.Contains(mouseUi.X, mouseUi.Y)
            && inspection?.Consumption.Wheel != true
            && inspection?.OverUi(mouseUi) != true;
    }
}
