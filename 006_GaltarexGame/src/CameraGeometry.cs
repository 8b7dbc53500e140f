using SFML.Graphics;
using SFML.System;

namespace Galtarex.Game;

/// <summary>
/// Pure camera geometry, usable without a window or a live match. Master framing: the WHOLE arena inside the HUD's
/// safe area, one uniform world scale. Challenger framing: a width in metres, clamped to the challenger's band, whose
/// height follows the reference aspect.
/// </summary>
public static class CameraGeometry
{
    /// <summary>World units per metre.</summary>
    internal const float MetreToWorld = 32f;

    /// <summary>A challenger's launch width in metres.</summary>
    public const float ChallengerInitialWidthMetres = 42f;

    /// <summary>A challenger's narrowest width in metres.</summary>
    public const float ChallengerMinWidthMetres = 24f;

    /// <summary>A challenger's widest width in metres.</summary>
    public const float ChallengerMaxWidthMetres = 60f;

    /// <summary>The world's height-to-width aspect at the 1600x900 reference layout.</summary>
    public static readonly float ChallengerReferenceAspect =
        ResponsiveHudLayout.For(new Vector2f(1600f, 900f), false, MasterTool.Possess, 2, 0, 0f).World.Height
        / ResponsiveHudLayout.For(new Vector2f(1600f, 900f), false, MasterTool.Possess, 2, 0, 0f).World.Width;

    /// <summary>The share of the safe area the whole arena fills in the master framing.</summary>
    public const float MasterArenaFill = 0.9433963f;

    /// <summary>
    /// The challenger's view size: its height is the clamped reference width at the reference aspect, its width
    /// follows the current layout's aspect.
    /// </summary>
    public static Vector2f ChallengerResponsiveViewSize(float referenceWidthMetres, float aspect)
    {
        // A width is clamped first, so 80 m becomes 60 m. The height is width·32·reference aspect,
        // and the width follows the current aspect.
        float height = ClampChallengerWidth(referenceWidthMetres) * MetreToWorld * ChallengerReferenceAspect;
        return new Vector2f(height / aspect, height);
    }

    public static Vector2f MasterViewSize(FloatRect arena, float aspect)
    {
        // One uniform scale fits both axes with a fixed breathing margin — whichever axis binds.
        float unit = MathF.Max(arena.Width, arena.Height / aspect) * 1.06f;
        return new Vector2f(unit, unit * aspect);
    }

    /// <summary>
    /// The master framing: the whole arena scaled into the layout's safe area (filling <see cref="MasterArenaFill"/>
    /// of it), with the view sized to the whole world viewport and shifted so the arena's centre lands on the safe
    /// area's centre.
    /// </summary>
    public static MasterFrame MasterFraming(FloatRect arena, ResponsiveHudLayout layout)
    {
        FloatRect safe = layout.SafeArea;
        FloatRect world = layout.World;
        // This is the screen units per world unit. A 800x450 safe area and a 1600x900 arena give
        // min(0.5, 0.5)·fill.
        float framing = MathF.Min(safe.Width / arena.Width, safe.Height / arena.Height) * MasterArenaFill;

        // A zero safe area must not collapse the scale to zero.
        framing = MathF.Max(framing, 0.0001f);

        Vector2f size = new(world.Width / framing, world.Height / framing);
        Vector2f safeCenter = new(safe.Left + safe.Width * 0.5f, safe.Top + safe.Height * 0.5f);
        Vector2f worldCenter = new(world.Left + world.Width * 0.5f, world.Top + world.Height * 0.5f);
        // The offset of the safe-area centre from the world-viewport centre is converted to world
        // units and subtracted, so the arena's centre lands on the safe area's centre.
        Vector2f cameraCenter = new Vector2f(arena.Left + arena.Width * 0.5f,
            arena.Top + arena.Height * 0.5f) - (safeCenter - worldCenter) / framing;
        // The bounds equal the full framed view, so the largest view cannot pan, while a zoomed-in
        // view pans within them.
        FloatRect bounds = new(cameraCenter.X - size.X / 2, cameraCenter.Y - size.Y / 2, size.X, size.Y);
        return new MasterFrame(size, cameraCenter, bounds);
    }

    /// <summary>
    /// Rectangular bounds = the arena plus each edge's HUD inset in WORLD units, projected through the given view
    /// size.
    /// </summary>
    public static FloatRect HudBounds(FloatRect arena, ResponsiveHudLayout layout, Vector2f viewSize)
    {
        // The Max(1, …) guards a zero-sized world viewport from dividing by zero.
        float worldPerViewX = viewSize.X / MathF.Max(1f, layout.World.Width);
        float worldPerViewY = viewSize.Y / MathF.Max(1f, layout.World.Height);
        // Insets are in layout units and become world units through the per-axis world-per-view
        // scale.
        var (left, top, right, bottom) = layout.Insets;
        return new FloatRect(
            arena.Left - left * worldPerViewX,
            arena.Top - top * worldPerViewY,
            arena.Width + (left + right) * worldPerViewX,
            arena.Height + (top + bottom) * worldPerViewY);
    }

    /// <summary>A challenger's view size from its clamped width and the display's UI aspect.</summary>
    public static Vector2f ChallengerViewSize(float widthMetres, float aspect)
        => new(ClampChallengerWidth(widthMetres) * MetreToWorld, ClampChallengerWidth(widthMetres) * MetreToWorld * aspect);

    /// <summary>The bounded challenger width in metres.</summary>
    public static float ClampChallengerWidth(float widthMetres)
        => Math.Clamp(widthMetres, ChallengerMinWidthMetres, ChallengerMaxWidthMetres);

    /// <summary>
    /// With no current center, the challenger camera holds the last valid one.
    /// </summary>
    public static Vector2f HoldLastChallengerCenter(Vector2f? lastValid, Vector2f? current)
        => current ?? lastValid ?? default;
}

/// <summary>The master framing: the view size, the camera centre and the frame's bounds.</summary>
public readonly record struct MasterFrame(Vector2f Size, Vector2f Centre, FloatRect Bounds);
