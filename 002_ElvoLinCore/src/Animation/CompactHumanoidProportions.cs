namespace ElvoLin.Core.Animation;

public sealed record HumanoidProportions(
    double ShoulderHalfWidth,
    double UpperArm,
    double Forearm,
    double Palm,
    double Grip);

public static class CompactHumanoidProportions
{
    /// <summary>
    /// Applies the humanoid presentation relation: 95% upper arm, 80% forearm (at most 1.25 times the resolved upper
    /// arm), 0.95 shoulder half-width, and unchanged palm/grip lengths.
    /// Non-finite, negative, or zero input lengths are rejected because they are never valid body geometry.
    /// </summary>
    public static HumanoidProportions Resolve(double shoulderHalfWidth, double upperArm, double forearm, double palm, double grip)
    {
        // Each length must be finite and strictly positive, or the whole call throws.
        foreach (double value in new[] { shoulderHalfWidth, upperArm, forearm, palm, grip })
            if (!double.IsFinite(value) || value <= 0.0) throw new ArgumentException("Profile lengths must be finite and positive.");

        // Example: upper arm 1.0 gives 0.95. Forearm 1.5 gives min(1.2, 1.1875) = 1.1875.
        double resolvedUpperArm = upperArm * 0.95;
        return new HumanoidProportions(
            shoulderHalfWidth * 0.95,
            resolvedUpperArm,
            System.Math.Min(forearm * 0.8, resolvedUpperArm * 1.25),
            palm,
            grip);
    }

    /// <summary>
    /// Applies the balanced relation: arm lengths are scaled by 90% before <see cref="Resolve"/>, the forearm is capped
    /// at 105% of the upper arm, and both arm segments shrink so their sum does not exceed 2.5 shoulder half-widths.
    /// </summary>
    public static HumanoidProportions ResolveBalanced(
        double shoulderHalfWidth,
        double upperArm,
        double forearm,
        double palm,
        double grip)
    {
        // Arms are pre-scaled by 0.9, so the upper arm ends at 0.855 of its input before any
        // shrink.
        var resolved = Resolve(shoulderHalfWidth, upperArm * 0.9, forearm * 0.9, palm, grip);
        double resolvedForearm = System.Math.Min(resolved.Forearm, resolved.UpperArm * 1.05);
        // Shrink is never above one, so arms are only shortened. Example: shoulder 0.3, arms 1.0
        // and 1.0 resolve to 0.855 and 0.72. The limit is 0.285 × 2.5 = 0.7125, so shrink is
        // 0.7125 / 1.575 ≈ 0.452.
        double shrink = System.Math.Min(1.0, resolved.ShoulderHalfWidth * 2.5 / (resolved.UpperArm + resolvedForearm));
        return resolved with
        {
            UpperArm = resolved.UpperArm * shrink,
            Forearm = resolvedForearm * shrink,
        };
    }
}
