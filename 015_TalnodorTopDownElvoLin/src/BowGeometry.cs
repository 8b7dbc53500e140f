using System;
using System.Numerics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Pure drawn geometry for a bow: limbs deflect opposite the firing direction
/// while the string stays on that line. It never owns arrow, string or bone data.
/// </summary>
public static class BowGeometry
{
    /// <summary>
    /// Limb points bend back against the firing direction in proportion to the square of their
    /// distance from the grip, and they also pull in toward it. With halfSpan 20 and full draw, a
    /// tip moves back 3.6 and inward 0.9.
    /// </summary>
    public static Vector2 Bend(
        Vector2 point,
        Vector2 grip,
        Vector2 firingAxis,
        float halfSpan,
        float draw)
    {
        if (halfSpan <= .0001f || firingAxis.LengthSquared() <= 1e-6f) return point;
        Vector2 forward = Vector2.Normalize(firingAxis);
        Vector2 span = new(-forward.Y, forward.X);
        float from = Vector2.Dot(point - grip, span);
        float share = Math.Clamp(MathF.Abs(from) / halfSpan, 0f, 1f);
        float load = Math.Clamp(draw, 0f, 1f);
        return point - forward * (halfSpan * .18f * load * share * share) -
               span * (from * .045f * load * share);
    }

    /// <summary>
    /// Projects the nock onto the firing line through the midpoint of the limbs.
    /// </summary>
    public static Vector2 RestNock(
        Vector2 top,
        Vector2 bottom,
        Vector2 authoredNock,
        Vector2 firingAxis)
    {
        if (firingAxis.LengthSquared() <= 1e-6f) return authoredNock;
        Vector2 axis = Vector2.Normalize(firingAxis);
        Vector2 grip = (top + bottom) * .5f;
        return grip + axis * Vector2.Dot(authoredNock - grip, axis);
    }
}
