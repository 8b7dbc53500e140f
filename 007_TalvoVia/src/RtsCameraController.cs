using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace TalvoVia;

/// <summary>
/// Minimal RTS camera controls over an existing <see cref="Camera"/>: edge scroll,
/// keyboard scroll, middle-drag pan and cursor-anchored wheel zoom.
/// </summary>
public sealed class RtsCameraController
{
    private readonly Camera camera;
    private bool dragging;
    private Vector2f dragAnchorWorld;
    /// <summary>
    /// While true, zoomTargetCenter and zoomTargetSize hold the destination the camera eases
    /// towards each frame. Outside a smooth zoom they are stale and are not read.
    /// </summary>
    private bool smoothZooming;
    private Vector2f zoomTargetCenter;
    private Vector2f zoomTargetSize;

    public RtsCameraController(Camera camera)
    {
        this.camera = camera ?? throw new ArgumentNullException(nameof(camera));
    }

    /// <summary>Enable edge scrolling. Default: true.</summary>
    public bool EnableEdgeScroll { get; set; } = true;
    /// <summary>Enable keyboard (arrow keys and WASD) scrolling. Default: true.</summary>
    public bool EnableKeyboardScroll { get; set; } = true;
    /// <summary>Enable middle-drag pan. Default: true.</summary>
    public bool EnableDragPan { get; set; } = true;
    /// <summary>Enable mouse-wheel zoom. Default: true.</summary>
    public bool EnableWheelZoom { get; set; } = true;
    /// <summary>Wheel zoom becomes an exponential camera transition when enabled. Default: false.</summary>
    public bool SmoothWheelZoom { get; set; }
    /// <summary>Exponential response used when <see cref="SmoothWheelZoom"/> is enabled.</summary>
    public float ZoomResponse { get; set; } = 12f;

    /// <summary>
    /// Optional cursor gate for gameplay input (for example UI hit testing). When it returns
    /// false, starting a drag and cursor-anchored wheel zoom pause. Default: no gating.
    /// </summary>
    public System.Func<Vector2f, bool>? PointerFilter { get; set; }

    /// <summary>Screen-space distance from an edge that triggers scrolling. Default: 24.</summary>
    public float EdgeMargin { get; set; } = 24f;
    /// <summary>Scroll speed in world units per second. Default: 900.</summary>
    public float ScrollSpeed { get; set; } = 900f;
    /// <summary>Mouse button that drags the camera. Default: Middle.</summary>
    public Mouse.Button DragButton { get; set; } = Mouse.Button.Middle;
    /// <summary>Zoom (shrink size) multiplier per wheel notch; below 1 zooms in. Default: 0.9.</summary>
    public float ZoomFactorPerNotch { get; set; } = 0.9f;

    /// <summary>Minimum view size allowed while zooming in; default is unlimited.</summary>
    public Vector2f MinViewSize { get; set; }
    /// <summary>Maximum view size allowed while zooming out; default is unlimited.</summary>
    public Vector2f MaxViewSize { get; set; }
    /// <summary>World-space rectangle the camera is kept within, applied after pan and zoom.</summary>
    public FloatRect? Bounds { get; set; }

    /// <summary>
    /// Whether the camera is currently being dragged; edge-scroll and keyboard input are
    /// suspended while it is true.
    /// </summary>
    public bool IsDragging => dragging;

    /// <summary>Updates the camera from the current frame's pointer and input state.</summary>
    public void Update(float deltaSeconds)
    {
        Game? game = Game.ActiveGame;
        if (game?.Window is null || !game.Window.IsOpen)
        {
            return;
        }

        Vector2i mouse = game.MousePosition;
        Vector2f cursor = new(mouse.X, mouse.Y);
        // No filter means the pointer counts as over gameplay.
        bool pointerAllowed = PointerFilter?.Invoke(cursor) ?? true;

        // The drag is updated before scrolling, so a drag that starts this frame already
        // suppresses keyboard and edge scroll in the same frame.
        UpdateDrag(game, pointerAllowed);

        if (!dragging)
        {
            if (EnableKeyboardScroll)
            {
                Vector2f key = RtsCameraMath.KeyboardScrollDelta(
                    game.IsKeyDown(Keyboard.Key.A) || game.IsKeyDown(Keyboard.Key.Left),
                    game.IsKeyDown(Keyboard.Key.D) || game.IsKeyDown(Keyboard.Key.Right),
                    game.IsKeyDown(Keyboard.Key.W) || game.IsKeyDown(Keyboard.Key.Up),
                    game.IsKeyDown(Keyboard.Key.S) || game.IsKeyDown(Keyboard.Key.Down),
                    ScrollSpeed,
                    deltaSeconds);
                camera.Move(key);
            }

            if (EnableEdgeScroll)
            {
                Vector2i screen = game.MousePosition;
                Vector2f edge = RtsCameraMath.EdgeScrollDelta(
                    new Vector2f(screen.X, screen.Y),
                    game.Window.Size,
                    EdgeMargin,
                    ScrollSpeed,
                    deltaSeconds);
                camera.Move(edge);
            }
        }

        // Zoom is gated only by the pointer filter, not by dragging, so the wheel still zooms
        // during a drag.
        if (EnableWheelZoom && pointerAllowed && game.WheelDelta != 0f)
        {
            // The factor compounds per notch. A wheel delta of 2 gives 0.9² = 0.81, so the view
            // shrinks to 81%. A delta of -1 gives about 1.11 and zooms out.
            float factor = MathF.Pow(ZoomFactorPerNotch, game.WheelDelta);
            // During a smooth zoom, new notches build on the pending target rather than the
            // half-eased camera. Fast scrolling therefore accumulates every notch instead of
            // dropping some.
            Vector2f currentCenter = SmoothWheelZoom && smoothZooming ? zoomTargetCenter : camera.Position;
            Vector2f currentSize = SmoothWheelZoom && smoothZooming ? zoomTargetSize : camera.Size;
            (Vector2f center, Vector2f size) = RtsCameraMath.ZoomToCursor(
                currentCenter,
                currentSize,
                game.MouseWorldPosition,
                factor,
                MinViewSize,
                MaxViewSize);
            if (SmoothWheelZoom)
            {
                zoomTargetCenter = center;
                zoomTargetSize = size;
                smoothZooming = true;
            }
            else
            {
                camera.Position = center;
                camera.Size = size;
            }
        }
        if (SmoothWheelZoom && smoothZooming)
        {
            camera.Position = RtsCameraMath.SmoothTowards(camera.Position, zoomTargetCenter, ZoomResponse, deltaSeconds);
            camera.Size = RtsCameraMath.SmoothTowards(camera.Size, zoomTargetSize, ZoomResponse, deltaSeconds);
            // Exponential easing never lands exactly. Once both center and size are within 0.01
            // units (0.0001 squared), it snaps to the target and ends the transition; otherwise
            // smoothZooming would stay true forever.
            if (DistanceSquared(camera.Position, zoomTargetCenter) < 0.0001f
                && DistanceSquared(camera.Size, zoomTargetSize) < 0.0001f)
            {
                camera.Position = zoomTargetCenter;
                camera.Size = zoomTargetSize;
                smoothZooming = false;
            }
        }

        // Bounds are applied last, so keyboard, edge, drag, zoom and easing all end inside the
        // rectangle.
        if (Bounds is { } bounds)
        {
            if (smoothZooming)
            {
                // Bound the zoom destination as well, so the camera does not converge
                // towards a target that lies outside the bounds.
                zoomTargetCenter = CameraMath.ClampCenter(zoomTargetCenter, zoomTargetSize, bounds);
            }

            camera.ClampToBounds(bounds);
        }
    }

    private void UpdateDrag(Game game, bool pointerAllowed)
    {
        // Releasing the button, or disabling drag pan, ends a drag immediately.
        if (!EnableDragPan || !game.IsMouseButtonDown(DragButton))
        {
            dragging = false;
            return;
        }

        if (!dragging)
        {
            // The pointer filter only gates starting a drag. A drag that is already running
            // continues over filtered areas.
            if (!pointerAllowed)
            {
                return;
            }

            dragging = true;
            // Starting a drag cancels any smooth zoom, so the easing does not fight the drag over
            // the camera position.
            smoothZooming = false;
            dragAnchorWorld = game.MouseWorldPosition;
            return;
        }

        // Moving by the grabbed world point minus the cursor's current world point keeps the
        // grabbed point under the cursor.
        camera.Move(dragAnchorWorld - game.MouseWorldPosition);
    }

    private static float DistanceSquared(Vector2f left, Vector2f right)
    {
        float dx = left.X - right.X;
        float dy = left.Y - right.Y;
        return dx * dx + dy * dy;
    }
}

/// <summary>Pure RTS camera decision helpers, kept independent of SFML input state for testing.</summary>
public static class RtsCameraMath
{
    /// <summary>
    /// Moves an exponential spring one frame towards a target. Invalid inputs
    /// return the current value unchanged.
    /// </summary>
    public static Vector2f SmoothTowards(Vector2f current, Vector2f target, float response, float deltaSeconds)
    {
        // A zero, negative or non-finite response or delta leaves the value where it is instead of
        // overshooting or producing NaN.
        if (!float.IsFinite(response) || !float.IsFinite(deltaSeconds) || response <= 0f || deltaSeconds <= 0f)
        {
            return current;
        }

        // The blend is frame-rate independent. With response 12 and dt 1/60 it is 1 - e^-0.2 ≈
        // 0.18, so about 18% of the remaining gap closes this frame.
        float blend = 1f - MathF.Exp(-response * deltaSeconds);
        return current + (target - current) * blend;
    }

    /// <summary>
    /// Pan delta for the cursor sitting near a viewport edge. Zero when the cursor is
    /// outside the viewport; positive X points right and positive Y points down.
    /// </summary>
    public static Vector2f EdgeScrollDelta(Vector2f mouseScreen, Vector2u viewportSize, float edgeMargin, float speed, float deltaSeconds)
    {
        // A non-positive margin disables edge scroll. A zero-sized viewport, such as a minimized
        // window, never scrolls.
        if (edgeMargin <= 0 || viewportSize.X == 0 || viewportSize.Y == 0)
        {
            return default;
        }

        // A cursor outside the window never scrolls. A cursor exactly on the far edge still counts
        // as inside.
        if (mouseScreen.X < 0 || mouseScreen.Y < 0 || mouseScreen.X > viewportSize.X || mouseScreen.Y > viewportSize.Y)
        {
            return default;
        }

        // Near a corner, two flags are set and ScrollDelta normalizes the diagonal.
        bool left = mouseScreen.X < edgeMargin;
        bool right = mouseScreen.X > viewportSize.X - edgeMargin;
        bool up = mouseScreen.Y < edgeMargin;
        bool down = mouseScreen.Y > viewportSize.Y - edgeMargin;
        return ScrollDelta(left, right, up, down, speed, deltaSeconds);
    }

    /// <summary>Pan delta for a set of held direction keys.</summary>
    public static Vector2f KeyboardScrollDelta(bool left, bool right, bool up, bool down, float speed, float deltaSeconds)
        => ScrollDelta(left, right, up, down, speed, deltaSeconds);

    /// <summary>
    /// Scales the view by <paramref name="factor"/> around a fixed world point: <c>factor</c>
    /// below 1 zooms in, above 1 zooms out. Optional per-axis minimum/maximum view sizes clamp
    /// the resulting zoom level; zero leaves an axis unclamped.
    /// </summary>
    public static (Vector2f Center, Vector2f Size) ZoomToCursor(
        Vector2f center,
        Vector2f size,
        Vector2f cursorWorld,
        float factor,
        Vector2f minSize,
        Vector2f maxSize)
    {
        // A non-positive size or factor, or a non-finite factor, leaves the view unchanged.
        if (size.X <= 0 || size.Y <= 0 || !float.IsFinite(factor) || factor <= 0)
        {
            return (center, size);
        }

        float clampedFactor = ClampFactor(factor, size, minSize, maxSize);
        // The center moves towards the cursor by the same factor as the size, so the world point
        // under the cursor stays put. Example: center (0,0), cursor (100,0) and factor 0.5 give
        // center (50,0).
        Vector2f zoomed = new(
            cursorWorld.X + (center.X - cursorWorld.X) * clampedFactor,
            cursorWorld.Y + (center.Y - cursorWorld.Y) * clampedFactor);
        return (zoomed, new Vector2f(size.X * clampedFactor, size.Y * clampedFactor));
    }

    /// <summary>
    /// A direction as a unit-scaled vector, scaled by <paramref name="speed"/> and
    /// <paramref name="deltaSeconds"/>; opposite directions cancel before normalizing.
    /// </summary>
    private static Vector2f ScrollDelta(bool left, bool right, bool up, bool down, float speed, float deltaSeconds)
    {
        // Opposite directions held together cancel to zero on that axis.
        float x = (right ? 1f : 0f) - (left ? 1f : 0f);
        float y = (down ? 1f : 0f) - (up ? 1f : 0f);
        if (x == 0f && y == 0f)
        {
            return default;
        }

        // Normalizing keeps diagonal speed equal to straight speed. With speed 900 and dt 0.1, the
        // move is 90 units, about 63.6 per axis.
        float length = MathF.Sqrt(x * x + y * y);
        float distance = speed * deltaSeconds;
        return new Vector2f((x / length) * distance, (y / length) * distance);
    }

    /// <summary>
    /// Raises or lowers the zoom factor so the view size stays within the optional
    /// per-axis minimum/maximum; when the limits conflict the minimum wins.
    /// </summary>
    private static float ClampFactor(float factor, Vector2f size, Vector2f minSize, Vector2f maxSize)
    {
        // The limits are expressed as factor bounds. Example: width 1000 with a minimum of 500
        // gives lower 0.5, so a factor of 0.4 is raised to 0.5. A limit of zero leaves that axis
        // unclamped.
        float lower = 0f;
        float upper = float.PositiveInfinity;
        if (minSize.X > 0) lower = MathF.Max(lower, minSize.X / size.X);
        if (minSize.Y > 0) lower = MathF.Max(lower, minSize.Y / size.Y);
        if (maxSize.X > 0) upper = MathF.Min(upper, maxSize.X / size.X);
        if (maxSize.Y > 0) upper = MathF.Min(upper, maxSize.Y / size.Y);
        // Collapsing upper onto lower makes the minimum size win when the limits conflict.
        if (upper < lower)
        {
            upper = lower;
        }

        return Math.Clamp(factor, lower, upper);
    }
}
