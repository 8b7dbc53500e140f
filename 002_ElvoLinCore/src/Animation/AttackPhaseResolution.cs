namespace ElvoLin.Core.Animation;

/// <summary>
/// Numeric phase boundaries (as clip fractions) for an attack clip, and whether they came
/// from explicit metadata.
/// </summary>
public readonly record struct AttackPhaseResolution(
    float WindupFraction,
    float StrikeFraction,
    float RecoveryFraction,
    float HitFraction,
    bool FromExplicitMetadata);
