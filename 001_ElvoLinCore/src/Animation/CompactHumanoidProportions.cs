/*
 * Checks that all five lengths are finite and positive, then shrinks shoulder half-width and upper
 * arm to 95% and passes palm and grip through unchanged.
 */
namespace ElvoLin.Core.Animation;

/// <summary>Shared proportion policy for the compact humanoid body.</summary>
public static class CompactHumanoidProportions
{
    public static HumanoidProportions Resolve(
        double shoulderHalfWidth, double upperArm, double forearm, double palm, double grip)
    {
        foreach (double value in new[] { shoulderHalfWidth, upperArm, forearm, palm, grip })
            if (!double.IsFinite(value) || value <= 0d)
                throw new ArgumentException("Profile lengths must be finite and positive.");

        // The forearm becomes 80% of its input but at most 1.25 times the shrunk upper arm: an
        // upper arm of 1 and a forearm of 2 give 0.95 and 1.1875.
        double upper = upperArm * 0.95d;
        return new HumanoidProportions(
            shoulderHalfWidth * 0.95d,
            upper,
            System.Math.Min(forearm * 0.8d, upper * 1.25d),
            palm,
            grip);
    }
}
