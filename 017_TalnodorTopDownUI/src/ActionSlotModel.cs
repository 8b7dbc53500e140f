/*
 * Lays out an action bar and builds outline polygons for UI panels. Arrange checks the slot
 * states, fits them as equal squares into one centred row inside a bounding rectangle, and pairs
 * each state with its square. UiGeometry turns a rectangle into vertex arrays, either a chamfered
 * hexagon or a rectangle with arc-sampled corners, and can grow or shrink a rectangle first.
 */
namespace Talnodor.TopDown.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

/// <summary>Display state for one configured action slot; indices are dispatch identities, not direct keyboard indices.</summary>
public sealed record ActionSlotState(
    int Slot,
    string Name,
    string Binding,
    string? Icon = null,
    string? Description = null,
    bool? Available = null,
    float? CooldownRemaining = null,
    float? CooldownDuration = null,
    float? ResourceCost = null,
    int? Charges = null)
{
    /// <summary>Localised enabled/cooldown/resource reason; null means no active block.</summary>
    public string? BlockedReason { get; init; }

    /// <summary>Normalised remaining cooldown, null when remaining time or duration is invalid.</summary>
    public float? CooldownFraction =>
        CooldownRemaining is { } remaining && CooldownDuration is { } duration
        && duration > 0f && float.IsFinite(remaining) && float.IsFinite(duration)
            ? Math.Clamp(remaining / duration, 0f, 1f)
            : null;
}

/// <summary>One equipment slot, optionally holding an item.</summary>
public sealed record EquipmentSlotState(
    string Slot,
    string Label,
    string? ItemId = null,
    string? Icon = null,
    string? Description = null,
    bool? CanChange = null);

public readonly record struct ActionSlotCell(ActionSlotState State, UiRect Bounds);

public static class ActionSlotLayout
{
    public static IReadOnlyList<ActionSlotCell> Arrange(
        IReadOnlyList<ActionSlotState> slots,
        UiRect bounds,
        float preferredSize = 64f,
        float gap = 8f)
    {
        // This runs before the empty check, so an empty list passes. Duplicate or negative indices
        // reject the whole bar instead of dropping slots.
        if (slots.Select(s => s.Slot).Distinct().Count() != slots.Count || slots.Any(s => s.Slot < 0))
            throw new ArgumentException("Action slots require unique nonnegative dispatch indices.");
        if (slots.Count == 0) return Array.Empty<ActionSlotCell>();
        if (!float.IsFinite(bounds.Width) || !float.IsFinite(bounds.Height) || bounds.Width <= 0f || bounds.Height <= 0f
            || !float.IsFinite(preferredSize) || preferredSize <= 0f || !float.IsFinite(gap) || gap < 0f)
            throw new ArgumentException("Action bar dimensions must be finite and positive.");

        // Capping the gap at width/(2·count) keeps all gaps under half the width, so the size
        // computed below stays positive for any slot count.
        gap = Math.Min(gap, bounds.Width / (2 * slots.Count));
        // Example: 4 slots in a 200×50 bar with gap 8 give min(64, 50, (200 − 24)/4) = 44.
        float size = Math.Min(Math.Min(preferredSize, bounds.Height), (bounds.Width - gap * (slots.Count - 1)) / slots.Count);
        // This centres the row horizontally and top-aligns the cells. With width 400, size becomes
        // 50, the row spans 224, and left is X + 88. Cells follow list order, not Slot values.
        float left = bounds.X + (bounds.Width - slots.Count * size - (slots.Count - 1) * gap) / 2f;
        return slots.Select((slot, index) => new ActionSlotCell(
            slot,
            new UiRect(left + index * (size + gap), bounds.Y, size, size))).ToArray();
    }
}

public static class UiGeometry
{
    /// <summary>Chamfers capped to at most an eighth of the width leave an unaltered middle span; optional ends are ribbon tapers.</summary>
    public static Vector2[] CutFace(UiRect r, bool ribbon, float maximumCut = 12f)
    {
        // An 80×40 rect gives min(8.8, 10, 12) = 8.8. Vertices run clockwise from the top-left
        // chamfer. With ribbon set, both side vertices sit at mid-height, which makes pointed
        // ends.
        float cut = Math.Min(Math.Min(r.Height * 0.22f, r.Width / 8f), maximumCut);
        return new[]
        {
            new Vector2(r.X + cut, r.Y), new Vector2(r.Right - cut, r.Y),
            new Vector2(r.Right, r.Y + (ribbon ? r.Height * 0.5f : cut)),
            new Vector2(r.Right - cut, r.Bottom), new Vector2(r.X + cut, r.Bottom),
            new Vector2(r.X, r.Y + (ribbon ? r.Height * 0.5f : r.Height - cut))
        };
    }

    public static Vector2[] RoundedFace(UiRect r, float radius, int segmentsPerCorner = 6)
    {
        // A NaN or infinite radius becomes 0. The radius is held to half the shorter side so that
        // opposite arcs never overlap.
        float rr = Math.Clamp(float.IsFinite(radius) ? radius : 0f, 0f, Math.Max(0f, Math.Min(r.Width, r.Height) / 2f));
        if (rr <= 0.5f)
            return new[] { new Vector2(r.X, r.Y), new Vector2(r.Right, r.Y), new Vector2(r.Right, r.Bottom), new Vector2(r.X, r.Bottom) };
        int n = Math.Max(2, segmentsPerCorner);
        // Each corner emits n + 1 points, including both arc ends, so 6 segments give 28 vertices.
        // Neighbouring corners join by straight edges.
        var p = new Vector2[4 * (n + 1)]; int o = 0;
        ReadOnlySpan<(float x, float y, float a)> cs = [(r.X + rr, r.Y + rr, MathF.PI), (r.Right - rr, r.Y + rr, 3f * MathF.PI / 2f), (r.Right - rr, r.Bottom - rr, 0f), (r.X + rr, r.Bottom - rr, MathF.PI / 2f)];
        foreach (var c in cs)
            for (int i = 0; i <= n; i++)
            {
                // Each corner sweeps a quarter turn. With y growing downward, π to 3π/2 traces the
                // top-left arc from the left side up to the top, which keeps the corners
                // clockwise.
                float a = c.a + MathF.PI / 2f * i / n;
                p[o++] = new Vector2(c.x + rr * MathF.Cos(a), c.y + rr * MathF.Sin(a));
            }
        return p;
    }

    /// <summary>
    /// A negative amount shrinks the rect. Size is floored at zero, but X and Y still shift.
    /// </summary>
    public static UiRect Inflate(UiRect r, float amount) => new(r.X - amount, r.Y - amount, Math.Max(0f, r.Width + 2f * amount), Math.Max(0f, r.Height + 2f * amount));
}
