using System;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>Placement for one equipped item, as one pure function.
/// An aim point turns the part toward it in place of the bone's own
/// orientation. A part fitted to its bone is scaled so its painted
/// length reaches the aim point, clamped to [0.6, 1.6].</summary>
public static class RigPartPlacement
{
    public const float MinFit = 0.6f;
    public const float MaxFit = 1.6f;

    /// <summary>Whether a clip draws a trail behind the weapon: the
    /// seismic skill and every attack clip except bow and guard
    /// clips.</summary>
    public static bool ShowsWeaponTrail(string clip) =>
        clip == "skill_seismic"
        || (clip.StartsWith("attack_", StringComparison.Ordinal)
            && !clip.Contains("bow", StringComparison.Ordinal)
            && !clip.Contains("guard", StringComparison.Ordinal));

    /// <summary>Where a dropped weapon lies relative to its holder:
    /// beside the hand it left, turned with the facing.</summary>
    public static (float X, float Y) DroppedWeaponOffset(
        float radius, bool left, float facing)
    {
        // Example: radius 10, right hand, facing 0 gives (2, 18); the left hand gives (2, -18).
        // Facing then turns the whole offset about the holder.
        var (side, forward) = Rotate(radius * 0.20f, radius * (left ? -1.8f : 1.8f),
            facing);
        return (side, forward);
    }

    /// <summary>How long a weapon is drawn during a swing. Only
    /// cleaving, plunging and a few heavy clips change it: it shrinks
    /// to 0.6x while readying and grows back to 1x through the windup;
    /// everything else stays at 1x.</summary>
    public static float WeaponLength(string clip, SwingSample? swing)
    {
        // Only these clips get a length change. Any other clip, or a missing swing, is drawn at
        // 1x.
        var along = clip.Contains("cleave", StringComparison.Ordinal)
            || clip.Contains("plunge", StringComparison.Ordinal)
            || clip == "attack_axe_1" || clip == "attack_mace_1"
            || clip == "attack_greatsword_2" || clip == "skill_seismic";
        if (!along || swing is not { } s) return 1f;
        // Clamping keeps the length within [0.6, 1] even when progress overshoots. Ready at t =
        // 0.5 gives 0.8. Ready ends at 0.6 where Windup starts, so the length does not jump
        // between stages.
        var t = Math.Clamp(s.Progress, 0f, 1f);
        return s.Stage switch
        {
            SwingStage.Ready => 1f - 0.4f * t,
            SwingStage.Windup => MinFit + 0.4f * t,
            _ => 1f,
        };
    }

    public static RigPartPlace Place(in RigPartInput input)
    {
        var ppm = input.PixelsPerRigMetre;
        var bx = input.BoneX * ppm;
        // Rig Y grows upward and screen Y grows downward, so both the bone and the aim point are
        // negated.
        var by = -input.BoneY * ppm;
        var yaw = ScreenYawDegrees(input.QuatX, input.QuatY,
            input.QuatZ, input.QuatW);
        var aim = 0f;
        if (input.HasAim)
        {
            var aimX = input.AimX * ppm - bx;
            var aimY = -input.AimY * ppm - by;
            aim = MathF.Sqrt(aimX * aimX + aimY * aimY);
            // For an aim point on or next to the bone, the bone's own yaw is kept so that atan2 is
            // never taken of a near-zero vector.
            if (aim > 0.0001f)
                yaw = MathF.Atan2(aimY, aimX) * 180f / MathF.PI;
        }
        var size = input.ArtScale * input.PartScale;
        var fit = 1f;
        // Aim stays 0 without an aim point, so fitting needs one. Example: painted 40, size 1,
        // ScaleX 1, aim 80 gives 2, which clamps to 1.6.
        if (input.FitToBone && input.HasAim && input.PaintedLength > 0f)
        {
            var drawn = input.PaintedLength * size * input.ScaleX;
            // A zero or negative drawn length leaves the fit at 1 and avoids dividing by it.
            if (drawn > 0.0001f)
                fit = Math.Clamp(aim / drawn, MinFit, MaxFit);
        }
        var degrees = yaw + input.FacingDegrees;
        var sign = input.Mirror ? -1f : 1f;
        // The bone position turns with facing only. The part's offset also turns with the yaw.
        var (ax, ay) = Rotate(bx, by, input.FacingDegrees);
        var (ox, oy) = Rotate(input.OffsetAlong * size,
            input.OffsetAcross * size * sign, degrees);
        var placedX = ax + ox;
        var placedY = ay + oy;
        var reach = size * input.ScaleX * fit;
        // RotationDegrees changes only the sprite angle. The unadjusted angle and the aim distance
        // are returned as well.
        return new(placedX, placedY, degrees + input.RotationDegrees,
            reach, size * input.ScaleY * sign, degrees, aim);
    }

    /// <summary>SFML's sprite angle rotates clockwise on screen
    /// while +y is down, so the yaw is the negation of the standard
    /// counterclockwise atan2.</summary>
    public static float ScreenYawDegrees(float x, float y,
        float z, float w) =>
        -MathF.Atan2(2f * (w * z + x * y),
            1f - 2f * (y * y + z * z)) * 180f / MathF.PI;

    public static (float X, float Y) Rotate(float x, float y,
        float degrees)
    {
        // This is the standard counterclockwise rotation, which looks clockwise on a y-down
        // screen. Rotate(1, 0, 90) gives about (0, 1).
        var r = degrees * MathF.PI / 180f;
        var cos = MathF.Cos(r);
        var sin = MathF.Sin(r);
        return (x * cos - y * sin, x * sin + y * cos);
    }

    /// <summary>Which grade an item is drawn from. A declared effect
    /// wins; otherwise the bone decides — the core gives the torso,
    /// the head the head, arm and hand bones their own, and anything
    /// else none.</summary>
    public static RigPartEffect EffectFor(string? declared, string boneSlot)
    {
        // A declared effect that fails to parse falls back to the bone rule.
        if (declared is not null && ParseEffect(declared) is { } e) return e;
        if (boneSlot.Equals("core", StringComparison.OrdinalIgnoreCase))
            return RigPartEffect.Torso;
        if (boneSlot.Equals("head", StringComparison.OrdinalIgnoreCase))
            return RigPartEffect.Head;
        if (boneSlot.StartsWith("upper-arm-", StringComparison.OrdinalIgnoreCase)
            || boneSlot.StartsWith("forearm-", StringComparison.OrdinalIgnoreCase))
            return RigPartEffect.Arm;
        if (boneSlot.StartsWith("hand-", StringComparison.OrdinalIgnoreCase))
            return RigPartEffect.Hand;
        return RigPartEffect.None;
    }

    /// <summary>
    /// Matching is case-insensitive. Unknown names give null.
    /// </summary>
    public static RigPartEffect? ParseEffect(string value) =>
        value.ToLowerInvariant() switch
        {
            "none" => RigPartEffect.None,
            "torso" => RigPartEffect.Torso,
            "head" => RigPartEffect.Head,
            "arm" => RigPartEffect.Arm,
            "hand" => RigPartEffect.Hand,
            _ => null,
        };
}
