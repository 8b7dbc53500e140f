using TalvoVia;
using Talnodor.TopDown.Aldeto;
using SFML.Graphics;
using SFML.System;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// The world camera — a TalvoVia RtsCameraController rebuilt when the arena, the UI size or the master's tool
/// changes. The master frames the whole arena inside the HUD's safe area and zooms within it; the recentre key
/// reframes. A challenger frames a width in metres around its own living player and eases after it, with drag pan
/// off. While the inspection follows a unit, the camera stays clamped to the arena plus the HUD insets. Being hit
/// shakes the own player's camera.
/// </summary>
public sealed class CameraRig : GameObject
{
    /// <summary>How a challenger's camera eases after its player, scaled from metres to world units.</summary>
    private static readonly Talnodor.TopDown.Core.CameraFollowProfile FollowProfile =
        new Talnodor.TopDown.Core.CameraFollowProfile(0.12f, 0.18f, 1.5f, 0.35f, 10f).Scaled(CameraGeometry.MetreToWorld);

    private const float OwnPlayerHitShakePixels = 0.65f;
    private const float OwnPlayerShakeHalfLifeSeconds = 0.075f;
    private const float MasterMinimumViewWidth = 640f;

    private readonly IMatchView _view;
    private readonly Talnodor.TopDown.Talnodor.UI.UnitInspection? _inspection;

    private RtsCameraController? _controller;
    private ArenaGeometry? _builtFor;
    private Vector2f _builtUiSize;
    private MasterTool _builtTool;
    private bool _following;
    private Vector2f _maxViewSize;
    private Vector2f? _lastChallengerCenter;
    // Runs PresentFrame once per rendered frame, before drawing.
    private Talnodor.TopDown.ElvoLin.RenderPresentation? _presentation;
    private Talnodor.TopDown.Core.CameraFollowState _follow;
    private readonly Talnodor.TopDown.Core.AuthoritativeHitPulse _hitPulse = new();
    /// <summary>
    /// NaN means no earlier follow step, so the first step uses a zero delta.
    /// </summary>
    private float _followSeconds = float.NaN;

    public CameraRig(IMatchView view, Talnodor.TopDown.Talnodor.UI.UnitInspection? inspection = null) : base(string.Empty, false)
    {
        _view = view;
        _inspection = inspection;
    }

    public override void Loop()
    {
        // Loop runs every frame; the null check subscribes BeforeDraw only once.
        if (_presentation is null)
        {
            _presentation = Talnodor.TopDown.ElvoLin.RenderPresentation.For(Engine, _view.Timeline, PresentationClock);
            _presentation.BeforeDraw += PresentFrame;
        }

        // A new arena is framed afresh.
        if (_controller is null || !_builtFor!.Equals(_view.Arena))
        {
            _builtFor = _view.Arena;
            _builtUiSize = Engine.UiSize;
            _controller = Build(false);
        }
        else if (!_builtUiSize.Equals(Engine.UiSize) || _builtTool != _view.ActiveTool)
        {
            _builtUiSize = Engine.UiSize;
            // The display's UI size or the master's tool changed: reframe, keeping the zoom.
            _controller = Build(true);
        }

        // The recentre key is ignored while the inspection owns the keyboard.
        bool keyboardFree = _inspection?.Consumption.Keyboard != true;
        // A plain rebuild drops the preserved zoom and returns to the default framing. Only the
        // first bound key is checked.
        if (keyboardFree && Engine.IsKeyPressed(ControlLegend.Recenter.Keys[0])) _controller = Build(false);
        _controller!.Update(Engine.DeltaSeconds);
    }

    /// <summary>
    /// Once per rendered frame, immediately BEFORE draws: the hit shake, the inspection's follow and the
    /// challenger's easing toward its player. No input is read here.
    /// </summary>
    private void PresentFrame()
    {
        if (_controller is null) return;
        // The size is checked again here so a frame is never drawn with a layout built for the old
        // UI size.
        if (!_builtUiSize.Equals(Engine.UiSize))
        {
            _builtUiSize = Engine.UiSize;
            _controller = Build(true);
        }

        PresentationSample? presented = _view.Timeline.FrameSample;
        if (presented is not null)
        {
            foreach (var player in presented.State.Players)
            {
                if (player.PlayerId == _view.SeatId
                    && _hitPulse.Observe(player.PlayerId, presented.State.Tick, player.Health, _view.Timeline.Epoch))
                {
                    // The own player was hit: a small shake, given in pixels and converted to world units.
                    float worldToPixels = Engine.Window.Size.X * Engine.Camera.Viewport.Width / Engine.Camera.Size.X;
                    Engine.Camera.Shake(OwnPlayerHitShakePixels / MathF.Max(0.001f, worldToPixels),
                        OwnPlayerShakeHalfLifeSeconds);
                }
            }
        }

        // The return keeps the challenger easing from overriding the followed unit on this frame.
        if (_inspection?.ApplyCamera() == true)
        {
            // The inspection moved the camera onto a followed unit: keep it within the arena plus the HUD insets.
            _following = true;
            Engine.Camera.ClampToBounds(ActiveViewportBounds());
            return;
        }

        // After a follow ends the master reframes once, unless the middle button is held. Either
        // way _following is cleared, so no later reframe happens.
        if (_following && _view.IsMasterSeat && !Engine.IsMouseButtonDown(SFML.Window.Mouse.Button.Middle)) _controller = Build(false);
        _following = false;

        Vector2f center;
        // With no sample, or the own player dead, the last centre stays and the camera keeps
        // easing toward it.
        if (!_view.IsMasterSeat && TryChallengerCenter(out center))
            _lastChallengerCenter = center;
        // A challenger's camera eases toward the last followed center on every rendered frame.
        if (!_view.IsMasterSeat && _lastChallengerCenter is { } followed)
        {
            float now = _view.PresentationSeconds;
            float delta = float.IsFinite(_followSeconds) ? now - _followSeconds : 0f;
            _followSeconds = now;
            var goal = Talnodor.TopDown.Core.CameraFollow.Step(
                ref _follow, new System.Numerics.Vector2(followed.X, followed.Y), delta, FollowProfile);
            Engine.Camera.Position = new Vector2f(goal.X, goal.Y);
            // Clamping after the easing keeps the eased position inside the bounds for the current
            // view size.
            Engine.Camera.ClampToBounds(ActiveViewportBounds());
        }
    }

    /// <summary>
    /// Builds the arena camera for the current arena and layout. The master framing contains the whole arena; a
    /// rebuild that preserves the zoom keeps the centre and the zoom ratio to the largest view, clamped to the new
    /// floor. One wheel notch scales the view by 0.88.
    /// </summary>
    private RtsCameraController Build(bool preserveZoom)
    {
        // Loop compares the active tool against this to decide on a rebuild.
        _builtTool = _view.ActiveTool;

        FloatRect worldRect = WorldView.ArenaRect(_view.Arena);
        ResponsiveHudLayout hud = ResponsiveHudLayout.ForView(Engine.UiSize, _view);
        // The world projects into the HUD's world viewport before any zoom or clamp runs.
        Engine.Camera.Viewport = hud.NormalizedWorldViewport(Engine.UiSize);

        if (!_view.IsMasterSeat) return BuildChallenger(worldRect, hud, preserveZoom);

        MasterFrame frame = CameraGeometry.MasterFraming(worldRect, hud);
        Vector2f viewSize = frame.Size;
        float responsiveAspect = hud.World.Height / hud.World.Width;
        Vector2f minimumViewSize = new(MasterMinimumViewWidth, MasterMinimumViewWidth * responsiveAspect);
        Vector2f centre = Engine.Camera.Position;
        Vector2f size = Engine.Camera.Size;
        // The ratio uses the previous largest view. A size of 1000 against a max of 2000 is 0.5,
        // which keeps a new 3000-wide max at 1500. On the first build _maxViewSize is zero and the
        // ratio is 1.
        float ratio = preserveZoom && _maxViewSize.X > 0f ? size.X / _maxViewSize.X : 1f;
        ratio = Math.Clamp(ratio, minimumViewSize.X / viewSize.X, 1f);
        Engine.Camera.Position = preserveZoom ? centre : frame.Centre;
        Engine.Camera.Size = viewSize * ratio;
        Engine.Camera.ClampToBounds(frame.Bounds);
        // Stored only after the ratio is taken, because the ratio reads the previous value.
        _maxViewSize = viewSize;
        return new RtsCameraController(Engine.Camera)
        {
            Bounds = frame.Bounds,
            MinViewSize = minimumViewSize,
            MaxViewSize = viewSize,
            ZoomFactorPerNotch = 0.88f,
            SmoothWheelZoom = true,
            ZoomResponse = 14f,
            PointerFilter = PrimaryInsideViewport,
            EnableKeyboardScroll = false,
            EnableEdgeScroll = false
        };
    }

    /// <summary>
    /// A challenger's camera: the launch width in metres (or the current width when preserving the zoom), zooming
    /// between the minimum and maximum challenger widths, bounded by the arena plus the HUD insets, with drag pan off.
    /// The last followed center is kept across rebuilds.
    /// </summary>
    private RtsCameraController BuildChallenger(FloatRect rect, ResponsiveHudLayout hud, bool preserveZoom)
    {
        float responsiveAspect = hud.World.Height / hud.World.Width;
        Vector2f initialSize = CameraGeometry.ChallengerResponsiveViewSize(
            preserveZoom
                ? CameraGeometry.ClampChallengerWidth(Engine.Camera.Size.Y / CameraGeometry.MetreToWorld
                    / CameraGeometry.ChallengerReferenceAspect)
                : CameraGeometry.ChallengerInitialWidthMetres,
            responsiveAspect);
        Vector2f minimumViewSize = CameraGeometry.ChallengerResponsiveViewSize(
            CameraGeometry.ChallengerMinWidthMetres, responsiveAspect);
        Vector2f maximumViewSize = CameraGeometry.ChallengerResponsiveViewSize(
            CameraGeometry.ChallengerMaxWidthMetres, responsiveAspect);
        Engine.Camera.Size = initialSize;
        // Without an earlier followed centre the camera keeps its current position.
        if (_lastChallengerCenter is { } followedCenter)
            Engine.Camera.Position = followedCenter;
        _maxViewSize = maximumViewSize;
        return new RtsCameraController(Engine.Camera)
        {
            Bounds = CameraGeometry.HudBounds(rect, hud, maximumViewSize),
            MinViewSize = minimumViewSize,
            MaxViewSize = maximumViewSize,
            ZoomFactorPerNotch = 0.88f,
            SmoothWheelZoom = true,
            ZoomResponse = 14f,
            PointerFilter = WheelFilter,
            EnableKeyboardScroll = false,
            EnableEdgeScroll = false,
            EnableDragPan = false
        };
    }

    /// <summary>
    /// The followed challenger center: this frame's interpolated position of THIS client's own seat's player, while
    /// it is alive.
    /// </summary>
    private bool TryChallengerCenter(out Vector2f center)
    {
        center = default;
        // A negative seat or a missing snapshot yields no centre.
        if (_view.SeatId < 0 || _view.Snapshot is null) return false;
        PresentationSample? sample = _view.Timeline.FrameSample;
        if (sample is null) return false;
        foreach (var player in sample.State.Players)
        {
            if (player.PlayerId != _view.SeatId || !player.IsAlive) continue;
            var (x, y) = sample.PlayerPosition(player.PlayerId);
            center = WorldView.ToScreen(x, y);
            return true;
        }
        return false;
    }

    private float PresentationClock() => _view.PresentationSeconds;

    private FloatRect ActiveViewportBounds() => CameraGeometry.HudBounds(
        WorldView.ArenaRect(_view.Arena), ResponsiveHudLayout.ForView(Engine.UiSize, _view), Engine.Camera.Size);

    /// <summary>The master's pointer filter: the wheel acts only outside the HUD and the inspection's panels, and
    /// not while the inspection takes the wheel.</summary>
    private bool PrimaryInsideViewport(Vector2f pointer)
    {
        // The pointer argument is unused; the HUD hit-test uses the mouse in UI coordinates.
        var mouse = Engine.MouseUiPosition;
        if (ResponsiveHudLayout.ForView(Engine.UiSize, _view).IsOverUi(mouse)) return false;
        return _inspection?.Consumption.Wheel != true && _inspection?.OverUi(mouse) != true;
    }

    /// <summary>The challenger's pointer filter, by the same rule.</summary>
    private bool WheelFilter(Vector2f pointer)
    {
        var mouse = Engine.MouseUiPosition;
        if (ResponsiveHudLayout.ForView(Engine.UiSize, _view).IsOverUi(mouse)) return false;
        return _inspection?.Consumption.Wheel != true && _inspection?.OverUi(mouse) != true;
    }

    public override void Draw() { }
}
