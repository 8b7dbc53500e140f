/*
 * Enumerations for animation layering: overlay blend mode, bone mask falloff direction, mask yaw
 * axis, and the kind of playback discontinuity.
 */
using System.Numerics;
using ElvoLin.Core.Models;
using ElvoLin.Core.Motion;

namespace ElvoLin.Core.Animation;

public enum OverlayBlendMode
{
    Override,
    Additive
}

public enum BoneMaskFalloffDirection
{
    Descendants,
    Ancestors,
    Both
}

public enum MaskYawAxis
{
    Y,
    Z
}

public enum PlaybackDiscontinuity
{
    None,
    Started,
    Looped,
    Reversed,
    Crossfaded,
    Seeked,
    HitchClamped,
    Completed
}
