using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>Coarse readable rig-part effect channel for the native renderer.</summary>
public enum RigPartEffect
{
    /// <summary>Part draws normally this tick.</summary>
    None,

    /// <summary>Torso group: spine through neck, shoulders, chest, waist (rotate + solidity only).</summary>
    Torso,

    /// <summary>Head group.</summary>
    Head,

    /// <summary>Arm group.</summary>
    Arm,

    /// <summary>Hand group.</summary>
    Hand
}

/// <summary>
/// Pose-phase family resolved from the authored cast clip name (Idle / Walk / Run / Hit), letting the
/// renderer pick the matching swing-axis convention without re-encoding cast-name knowledge.
/// </summary>
public enum RigPoseKind
{
    /// <summary>
    /// As the first member this is the zero value, so an unset pose kind reads as Other; reordering
    /// the members would change what unset values mean.
    /// </summary>
    Other,
    Idle,
    Walk,
    Run,
    Hit,

    /// <summary>
    /// Controlled static hold of the authored <c>BowTensionBack</c> middle pose — knees slightly bent, pelvis
    /// hovering above the low high-heel support, sustained two-handed bow tension (same static phase every
    /// tick). Does not map to the general <see cref="Idle"/> breathing cast — distinct high-heel idle path.
    /// </summary>
    BowHold,

    // The names the invariant check and the rig lab use for the same kinds.
    None = Other,
    Clean = Other,
    StrikeHold = Hit,
    DrawHold = BowHold
}

/// <summary>
/// Settled twist state carried between frames. The native renderer keeps one per twist group, which is the
/// runtime equivalent of the JavaScript reference's <c>ClientBodyTwistState</c>. <see cref="Seen"/> marks a
/// state that has been written: the first frame seeds the state outright, because easing a group from zero on
/// first sight would spin a hero who is already twisted back into shape.
/// </summary>
public struct BodyTwistState
{
    public float Degrees;
    /// <summary>
    /// Carried with Degrees between frames, so easing continues from the previous frame's motion
    /// rather than restarting.
    /// </summary>
    public float Velocity;
    /// <summary>
    /// A default-constructed state has this false, so the first frame that writes the group seeds
    /// Degrees outright instead of easing up from zero.
    /// </summary>
    public bool Seen;
}

/// <summary>
/// What a weapon grip did to the view this tick.
/// </summary>
public enum GripOutcome
{
    /// <summary>The grip is on, or is blending toward on.</summary>
    Held,
    /// <summary>The hand is travelling from its carried place back to its own arm.</summary>
    OffBlending,
    /// <summary>The hand has settled at its own arm, and the rig draws it there.</summary>
    OffSettled,
    /// <summary>The rig has no second hand bone, so releasing leaves the grip in place.</summary>
    Refused,
}
