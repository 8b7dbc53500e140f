namespace ElvoLin.Core.Animation;

/// <summary>
/// Maps movement speed to a bounded playback rate relative to
/// independent walk and run reference speeds.
/// </summary>
public static class LocomotionPlayback
{
    public const float WalkSpeed = 2f;
    public const float RunSpeed = 6f;
    public const float ResponseSeconds = 0.12f;

    public static float Target(float speed, bool running)
    {
        // A non-finite speed yields normal rate; otherwise the rate is kept within 0.25 to 1.6;
        // e.g. speed 3 walking gives 1.5.
        if (!float.IsFinite(speed)) return 1f;
        float referenceSpeed = running ? RunSpeed : WalkSpeed;
        return System.Math.Clamp(MathF.Max(0f, speed) / referenceSpeed, 0.25f, 1.6f);
    }

    /// <summary>Eases toward a bounded target rate.</summary>
    public static float Step(float current, float target, float deltaSeconds)
    {
        // Frame-rate-independent exponential easing; with dt 0.12, alpha is about 0.63 of the
        // remaining gap.
        if (!float.IsFinite(current) || current <= 0f) current = 1f;
        if (!float.IsFinite(target)) target = 1f;
        // A zero, negative or non-finite delta leaves the rate unchanged after sanitizing it.
        if (!float.IsFinite(deltaSeconds) || deltaSeconds <= 0f) return current;
        float alpha = 1f - MathF.Exp(-deltaSeconds / ResponseSeconds);
        return current + (System.Math.Clamp(target, 0.25f, 1.6f) - current) * alpha;
    }
}
