namespace ElvoLin.Core.Motion;

public readonly record struct GaitTrajectorySample(float Forward, float Height, bool Support);

/// <summary>
/// A fixed bounded foot course: a linear planted stance plus a cubic swing
/// that matches the stance velocity at both ends, lifted by a sine-squared
/// arc. It uses no inverse-speed timing, target history or pose-limb analysis.
/// </summary>
public static class GaitTrajectory
{
	public static GaitTrajectorySample Sample(float phase, float strideHalf, float liftHeight, float supportFraction)
	{
		if (!float.IsFinite(phase) || !float.IsFinite(strideHalf) ||
			!float.IsFinite(liftHeight) || !float.IsFinite(supportFraction) ||
			strideHalf < 0f || liftHeight < 0f || supportFraction <= .01f ||
			supportFraction >= .99f)
			throw new ArgumentException("Declare finite nonnegative stride/lift and a support fraction in (.01,.99).");
		// Any whole number of cycles is dropped: 1.3 and -0.7 both sample 0.3.
		phase -= MathF.Floor(phase);
		if (phase < supportFraction)
		{
			float push = phase / supportFraction;
			return new(strideHalf * (1 - 2 * push), 0, true);
		}

		float swing = (phase - supportFraction) / (1 - supportFraction);
		float s2 = swing * swing, s3 = s2 * swing;
		// Stance velocity rescaled to swing time, so the Hermite swing meets the stance slope at
		// both ends. strideHalf 0.5 with support 0.6 gives -0.667.
		float entryTangent = -2 * strideHalf * (1 - supportFraction) / supportFraction;
		float forward = (2 * s3 - 3 * s2 + 1) * -strideHalf + (s3 - 2 * s2 + swing) * entryTangent +
			(-2 * s3 + 3 * s2) * strideHalf + (s3 - s2) * entryTangent;
		float sine = MathF.Sin(MathF.PI * swing);
		float height = liftHeight * sine * sine;
		return new(forward, height, false);
	}
}
