/*
 * Holds tunable defaults for how a character is drawn and animated. The record mixes plain flag
 * and float settings with nested joint limits, per-weapon carry angles, an impact style and a body
 * motion profile. All properties are init-only, so callers change individual values with object
 * initializers or `with` expressions, and the rest keep these defaults.
 */
using System.Collections.Generic;

namespace Talnodor.TopDown.Core;

/// <summary>
/// Both bounds are in degrees, and as a record, two instances with equal bounds compare equal.
/// </summary>
public sealed record JointLimits(float MinimumElbowBendDegrees = 8f, float MaximumElbowBendDegrees = 165f);

public sealed record CharacterPresentationProfile
{
    public bool DrawContours { get; init; } = false;
    public float ShoulderCounterMotion { get; init; } = 0.008f;
    public float HairSwayDegrees { get; init; } = 1.8f;
    public float ClothSwayDegrees { get; init; } = 1f;
    public float RelaxAfterSeconds { get; init; } = 0.6f;
    public float CarryBlendSeconds { get; init; } = 0.25f;
    public float CarryForward { get; init; } = 0.72f;
    public float FreeHandCarryForward { get; init; } = 0.72f;
    public float DaggerFreeHandCarryForward { get; init; } = 0.72f;
    public float FreeHandCarryOutward { get; init; } = 0.24f;
    public float CarryOutward { get; init; } = -0.10f;
    public float UpperArmWidthScale { get; init; } = 1.4f;
    public float ForearmWidthScale { get; init; } = 1.28f;
    public float ArmSettleSeconds { get; init; } = 0.12f;
    public float OverheadLift { get; init; } = 0.13f;
    public float OverheadForeshorten { get; init; } = 0.23f;
    public JointLimits Joints { get; init; } = new();
    /// <summary>
    /// Each profile that doesn't override this gets a fresh dictionary from the initializer.
    /// Lookups use the default case-sensitive string comparer, so "Sword" would not find the
    /// 60-degree entry.
    /// </summary>
    public IReadOnlyDictionary<string, float> CarryAnglesDegrees { get; init; } =
        new Dictionary<string, float>
        {
            ["sword"] = 60f,
            ["dagger"] = 90f,
            ["mace"] = 90f,
            ["greatsword"] = 8f,
            ["axe"] = 12f,
            ["spear"] = 6f,
            ["staff"] = 10f,
            ["bow"] = 8f,
            ["claw"] = 18f,
        };
    public ImpactStyle Impact { get; init; } = new(0.26f, 0.08f, 0.05f, 0.12f);
    public BodyMotionProfile Motion { get; init; } = new();
}
