using System;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>The skinning inputs for one of a rig's parts against a single pose frame.</summary>
/// <param name="BoneX">The bone's position at the hips' anchor, in rig metres.</param>
/// <param name="BoneY">The bone's position at the hips' anchor, in rig metres.</param>
/// <param name="QuatX">The bone's orientation quaternion - X.</param>
/// <param name="QuatY">The bone's orientation quaternion - Y.</param>
/// <param name="QuatZ">The bone's orientation quaternion - Z.</param>
/// <param name="QuatW">The bone's orientation quaternion - W.</param>
/// <param name="HasAim">Whether this is an arm-chain bone whose path reaches a grip point.</param>
/// <param name="AimX">The grip landmark in absolute rig space, when <see cref="HasAim"/>.</param>
/// <param name="AimY">The grip landmark in absolute rig space, when <see cref="HasAim"/>.</param>
/// <param name="PixelsPerRigMetre">The rig's scale.</param>
/// <param name="ArtScale">The overall art scale, multiplied into the part's scale.</param>
/// <param name="FacingDegrees">The figure's direction of travel.</param>
/// <param name="PartScale">The part's own scale factor.</param>
/// <param name="ScaleX">Per-axis art scaling multiplying the part's scale.</param>
/// <param name="ScaleY">Per-axis art scaling multiplying the part's scale.</param>
/// <param name="Mirror">Whether the artist defined this part for the opposite side to its slot.</param>
/// <param name="OffsetAlong">The part's offset in art pixels, along the bone.</param>
/// <param name="OffsetAcross">The part's offset in art pixels, across the bone.</param>
/// <param name="RotationDegrees">The authored rotation offset, in degrees.</param>
/// <param name="FitToBone">Whether the part is stretched to a bone or an arm landmark.</param>
/// <param name="PaintedLength">The art's painted bone length in art pixels, used when fitting.</param>
public readonly record struct RigPartInput(
    float BoneX, float BoneY,
    float QuatX, float QuatY, float QuatZ, float QuatW,
    bool HasAim, float AimX, float AimY,
    float PixelsPerRigMetre, float ArtScale, float FacingDegrees,
    float PartScale, float ScaleX, float ScaleY, bool Mirror,
    float OffsetAlong, float OffsetAcross, float RotationDegrees,
    bool FitToBone, float PaintedLength);

/// <summary>The skinning output: where, how far and how to draw a part this frame.</summary>
/// <param name="OffsetX">The part's position relative to the anchor.</param>
/// <param name="OffsetY">The part's position relative to the anchor, with Y down.</param>
/// <param name="RotationDegrees">The part's angle in screen space, in degrees.</param>
/// <param name="ScaleX">The part's effective scale.</param>
/// <param name="ScaleY">The part's effective scale.</param>
/// <param name="FrameDegrees">The rotation of the frame the part's offsets lie in, so a child part can stay with its parent.</param>
/// <param name="BoneLengthPixels">The distance from the bone to the grip landmark, or zero with no aim.</param>
public readonly record struct RigPartPlace(
    float OffsetX, float OffsetY, float RotationDegrees,
    float ScaleX, float ScaleY, float FrameDegrees, float BoneLengthPixels);

/// <summary>Placement of a rig's parts and their effect anchors against a single pose frame.</summary>
/// <remarks>
/// 2D skeletal animation (Spine, DragonBones) skins its bone-bound attachments so the art covers
/// the bone end to end, then drives one small operation per renderable part; this mirrors that
/// operation.
///
/// A part's anchorage is declared in the rigs, and <see cref="EffectFor(string, string)"/> falls
/// back to the part's bone slot for rigs that do not declare it.
/// </remarks>
public static class RigPartPlacement
{
    /// <summary>
    /// How far a fitted part may be lengthened or shortened to reach its stretch landmark.
    /// </summary>
    public const float MinFit = 0.45f, MaxFit = 1.6f;

    /// <summary>Whether a clip ever shows the weapon in flight, where it carries a trail part.</summary>
    public static bool ShowsWeaponTrail(string clip)
    {
        // Because && binds tighter than ||, "skill_seismic" always shows a trail, and the bow,
        // arcane and guard exclusions apply only to clips starting "attack_".
        return clip == "skill_seismic" || clip.StartsWith("attack_", StringComparison.Ordinal)
               && !clip.Contains("bow", StringComparison.Ordinal)
               && !clip.Contains("arcane", StringComparison.Ordinal)
               && !clip.Contains("guard", StringComparison.Ordinal);
    }

    /// <summary>How far a dropped weapon lies out from its hand, and which side it falls to, ahead of the figure's facing.</summary>
    public static (float X, float Y) DroppedWeaponOffset(float radius, bool left, float facing)
    {
        // For example, radius 10 at facing 0 gives (2, 18), or (2, -18) when left.
        return Rotate(radius * 0.2f, radius * (left ? -1.8f : 1.8f), facing);
    }

    /// <summary>The weapon's combed length this frame, keyed off where the swing's work sits.</summary>
    public static float WeaponLength(string clip, SwingSample? swing)
    {
        // Only these clips change the weapon's length. Every other clip, or a missing sample,
        // keeps 1.
        var level = clip.Contains("cleave", StringComparison.Ordinal) || clip.Contains("plunge", StringComparison.Ordinal)
            || clip is "attack_axe_1" or "attack_mace_1" or "attack_greatsword_2" or "skill_seismic";
        if (!level || swing is not { } sample)
        {
            return 1f;
        }
        // The wind stage runs from 1 down to 0.6 and the active stage from 0.6 back up to 1, so
        // the length doesn't jump between stages. Wind at progress 0.5 gives 0.8.
        var progress = Math.Clamp(sample.Progress, 0f, 1f);
        return sample.Stage switch
        {
            SwingStage.Wind => 1f - 0.4f * progress,                // gathering: shorter, pulled in
            SwingStage.Active => 0.6f + 0.4f * progress,            // slashing: fully out to the tip
            _ => 1f,
        };
    }

    /// <summary>Where a part sits, how far it reaches and how it scales, against one frame.</summary>
    public static RigPartPlace Place(in RigPartInput input)
    {
        var pixels = input.PixelsPerRigMetre;
        var x = input.BoneX * pixels;
        // Rig Y points up and screen Y points down, so Y is negated here and again for the aim
        // point.
        var y = -input.BoneY * pixels;

        var rotation = ScreenYawDegrees(input.QuatX, input.QuatY, input.QuatZ, input.QuatW);

        var boneLength = 0f;
        if (input.HasAim)
        {
            var dx = input.AimX * pixels - x;
            var dy = -input.AimY * pixels - y;
            boneLength = MathF.Sqrt(dx * dx + dy * dy);
            // With the grip on or next to the bone, the direction is undefined, so the quaternion
            // yaw stays in use.
            if (boneLength > 0.0001f)
            {
                // When there is an aim, its direction replaces the quaternion yaw.
                rotation = MathF.Atan2(dy, dx) * 180f / MathF.PI;
            }
        }

        var scale = input.ArtScale * input.PartScale;
        var stretch = 1f;
        // Only fitted, aimed parts with a painted length are stretched. Every other part keeps a
        // stretch of 1.
        if (input.FitToBone && input.HasAim && input.PaintedLength > 0f)
        {
            // Its painted length times the two scales is how long the art is, so the stretch
            // is the reach over that.
            var painted = input.PaintedLength * scale * input.ScaleX;
            if (painted > 0.0001f)
            {
                // For example, a painted length of 40 at unit scales with a reach of 80 gives 2,
                // which is clamped to 1.6.
                stretch = Math.Clamp(boneLength / painted, MinFit, MaxFit);
            }
        }

        // Mirrored art flips its width across the bone, so Y is negated on the draw.
        var angle = rotation + input.FacingDegrees;
        // Mirroring negates both the across-bone offset and ScaleY. The stretch goes on X only, so
        // a mirrored part still lengthens along its bone.
        var mirror = input.Mirror ? -1f : 1f;

        // The bone position turns by facing alone. The part offset turns by the bone angle plus
        // facing, so it stays in the bone's frame.
        var (bx, by) = Rotate(x, y, input.FacingDegrees);
        var (ox, oy) = Rotate(input.OffsetAlong * scale, input.OffsetAcross * scale * mirror, angle);

        return new RigPartPlace(
            OffsetX: bx + ox,
            OffsetY: by + oy,
            RotationDegrees: angle + input.RotationDegrees,
            ScaleX: scale * input.ScaleX * stretch,
            ScaleY: scale * input.ScaleY * mirror,
            FrameDegrees: angle,
            BoneLengthPixels: boneLength);
    }

    /// <summary>A fitted part's stretch about its own origin, with its angle reworked to keep landing on it.</summary>
    /// <remarks>
    /// The reach along the bone is re-derived from the target length, the across-the-bone
    /// remainder is unchanged, and the angle is taken from the pair. The part is left as it is
    /// when the needed stretch falls outside the allowed range.
    /// </remarks>
    public static RigPartPlace FitLandmarks(in RigPartPlace place, float startX, float startY,
                                            float endX, float endY, float targetLengthPixels,
                                            float minStretch = 0.9f, float maxStretch = 1.1f)
    {
        var dx = endX - startX;
        var dy = (endY - startY) * place.ScaleY;
        // A non-finite or non-positive target returns the part unchanged. So does a near-zero dx,
        // which would divide by zero, or a target no longer than |dy|, which leaves no length
        // along the bone.
        if (!float.IsFinite(targetLengthPixels) || targetLengthPixels <= 0f
            || MathF.Abs(dx) < 0.0001f || targetLengthPixels <= MathF.Abs(dy))
        {
            return place;
        }

        // Keeps the across-bone part (dy) fixed and solves for the along-bone scale that makes the
        // start-to-end distance equal the target. For example, target 10, dy 6 and dx 4 give
        // sqrt(100 - 36) / 4 = 2.
        var alongX = MathF.Sqrt(targetLengthPixels * targetLengthPixels - dy * dy) / MathF.Abs(dx);
        // The stretch is measured against the current width scale. With ScaleX 1.9 and alongX 2
        // the ratio is about 1.05, inside the default 0.9 to 1.1 range.
        var ratio = alongX / MathF.Abs(place.ScaleX);
        if (!float.IsFinite(ratio) || ratio < minStretch || ratio > maxStretch)
        {
            return place;
        }

        // This is the angle at which the rescaled start-to-end vector leans inside the part.
        // Taking it off the rotation swings that vector back onto the part's drawn direction.
        var deltaDegrees = MathF.Atan2(dy, dx * alongX) * 180f / MathF.PI;
        return place with
        {
            ScaleX = alongX,
            RotationDegrees = place.RotationDegrees - deltaDegrees,
        };
    }

    /// <summary>Scales an arm part's width (Y) by the profile's upper-arm or forearm width scale.</summary>
    public static RigPartPlace ArmProportions(in RigPartPlace place, string slot,
                                              CharacterPresentationProfile profile)
    {
        var gain = slot.StartsWith("upper-arm-", StringComparison.Ordinal) ? profile.UpperArmWidthScale
            : slot.StartsWith("forearm-", StringComparison.Ordinal) ? profile.ForearmWidthScale
            : 1f;
        // Arm widths are only ever widened, up to 1.65 times. A non-finite profile value leaves
        // the width as it is.
        gain = float.IsFinite(gain) ? Math.Clamp(gain, 1f, 1.65f) : 1f;
        return place with { ScaleY = place.ScaleY * gain };
    }

    /// <summary>
    /// Yaw of an orientation quaternion, in screen-space degrees.
    /// </summary>
    /// <remarks>
    /// The bone's X axis is projected on the plane and the angle is negated for the screen frame.
    /// The remaining components are ignored, so a bone leaning between a clip's poses does not
    /// turn the art across its own length.
    /// </remarks>
    public static float ScreenYawDegrees(float x, float y, float z, float w)
    {
        // This is the Z-axis rotation of a unit quaternion. The sign is flipped because screen Y
        // points down.
        return -MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (y * y + z * z)) * 180f / MathF.PI;
    }

    /// <summary>Rotates a vector by an angle in degrees.</summary>
    public static (float X, float Y) Rotate(float x, float y, float degrees)
    {
        var radians = degrees * MathF.PI / 180f;
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        // Positive degrees turn counter-clockwise on Y-up axes, which appears clockwise on a
        // Y-down screen.
        return (x * cos - y * sin, x * sin + y * cos);
    }

    /// <summary>Where a part is made to land, read from its declaration or failing that from where it sits.</summary>
    /// <remarks>
    /// The fallback covers rigs without the declaration: the slot a part is bound to names its
    /// place on the figure.
    /// </remarks>
    public static RigPartEffect EffectFor(string? declared, string boneSlot)
    {
        // A declared word that isn't recognised falls through to the slot rules below.
        if (declared is not null && ParseEffect(declared) is { } effect)
        {
            return effect;
        }

        // Slot names match here regardless of case.
        if (boneSlot.Equals("core", StringComparison.OrdinalIgnoreCase))
        {
            return RigPartEffect.Torso;
        }
        if (boneSlot.Equals("head", StringComparison.OrdinalIgnoreCase))
        {
            return RigPartEffect.Head;
        }
        if (boneSlot.StartsWith("upper-arm-", StringComparison.OrdinalIgnoreCase)
            || boneSlot.StartsWith("forearm-", StringComparison.OrdinalIgnoreCase))
        {
            return RigPartEffect.Arm;
        }
        if (boneSlot.StartsWith("hand-", StringComparison.OrdinalIgnoreCase))
        {
            return RigPartEffect.Hand;
        }
        return RigPartEffect.None;
    }

    /// <summary>One of the five words an effect is declared by, or none where it is not one.</summary>
    public static RigPartEffect? ParseEffect(string value)
    {
        // Declared words match in any case. An unknown word gives null rather than None, so the
        // caller can fall back.
        return value.ToLowerInvariant() switch
        {
            "none" => RigPartEffect.None,
            "torso" => RigPartEffect.Torso,
            "head" => RigPartEffect.Head,
            "arm" => RigPartEffect.Arm,
            "hand" => RigPartEffect.Hand,
            _ => null,
        };
    }
}
