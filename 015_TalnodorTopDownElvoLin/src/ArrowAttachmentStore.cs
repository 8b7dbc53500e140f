using System.Numerics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Arrows stuck in a body or the ground. Offsets and axes of a stuck arrow are kept in its actor's
/// own facing frame; a loose arrow (no actor) keeps screen coordinates.
/// </summary>
public sealed class ArrowAttachmentStore
{
    /// <summary>Ticks an arrow stays fully visible, then the ticks it fades over.</summary>
    public const float HoldTicks = 200f, FadeTicks = 40f;
    public const int MaximumArrows = 256;

    readonly List<AttachedArrow> _arrows = [];

    public IReadOnlyList<AttachedArrow> Arrows => _arrows;

    /// <summary>Adds an arrow, replacing one with the same projectile; the oldest goes past <see cref="MaximumArrows"/>.</summary>
    public void Add(AttachedArrow arrow)
    {
        _arrows.RemoveAll(existing => existing.ProjectileId == arrow.ProjectileId);
        _arrows.Add(arrow);
        if (_arrows.Count > MaximumArrows) _arrows.RemoveAt(0);
    }

    /// <summary>Drops arrows that have faded and arrows whose actor is no longer drawn.</summary>
    public void Prune(float tick, Func<int, bool> actorPresent) =>
        _arrows.RemoveAll(arrow => Opacity(tick, arrow.BornTick) <= 0f || arrow.ActorId is { } id && !actorPresent(id));

    public void Forget(int actorId) => _arrows.RemoveAll(arrow => arrow.ActorId == actorId);

    public void Clear() => _arrows.Clear();

    /// <summary>1 while held, then a linear fade to 0.</summary>
    public static float Opacity(float tick, float bornTick) =>
        Math.Clamp(1f - (tick - bornTick - HoldTicks) / FadeTicks, 0f, 1f);

    /// <summary>Turns a screen vector by <paramref name="degrees"/> (clockwise on a Y-down screen).</summary>
    public static Vector2 Rotate(Vector2 value, float degrees)
    {
        var (x, y) = RigPartPlacement.Rotate(value.X, value.Y, degrees);
        return new Vector2(x, y);
    }
}

/// <summary>One stuck arrow: where it sits relative to its actor (or the screen), its axis and the tick it struck.</summary>
public readonly record struct AttachedArrow(int ProjectileId, int? ActorId, Vector2 Offset, Vector2 Axis, float BornTick);
