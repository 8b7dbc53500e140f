/*
 * Turns a phase's ease name into a curve: Get trims and lower-cases the name, then switches it to
 * an inline formula or to the InOutBack and OutBounce helpers. Ease-in-bounce mirrors OutBounce as
 * 1 − OutBounce(1 − t), and any other name falls back to linear.
 */
namespace ElvoLin.Core.Animation;

/// <summary>
/// The phase easing curves named by <see cref="AnimationConventions.CanonicalEaseNames"/>, each
/// mapping progress 0..1 to eased progress with f(0) = 0 and f(1) = 1.
/// </summary>
public static class Easing
{
    /// <summary>
    /// Overshoot shared by the back curves. With it, ease-in-back at t = 0.5 gives 2.70158·0.125 −
    /// 1.70158·0.25 ≈ −0.088, so the curve dips below 0 before it rises to 1.
    /// </summary>
    private const float BackOvershoot = 1.70158f;

    /// <summary>The curve for <paramref name="name"/> (case-insensitive); unknown or empty names give linear.</summary>
    public static Func<float, float> Get(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "ease-in-quad" => t => t * t,
        "ease-out-quad" => t => 1f - (1f - t) * (1f - t),
        "ease-in-out-quad" => t => t < 0.5f ? 2f * t * t : 1f - MathF.Pow(-2f * t + 2f, 2f) / 2f,
        "ease-in-cubic" => t => t * t * t,
        "ease-out-cubic" => t => 1f - MathF.Pow(1f - t, 3f),
        "ease-in-out-cubic" => t => t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f,
        "ease-in-back" => t => (BackOvershoot + 1f) * t * t * t - BackOvershoot * t * t,
        "ease-out-back" => t => 1f + (BackOvershoot + 1f) * MathF.Pow(t - 1f, 3f) + BackOvershoot * MathF.Pow(t - 1f, 2f),
        "ease-in-out-back" => InOutBack,
        "ease-out-bounce" => OutBounce,
        "ease-in-bounce" => t => 1f - OutBounce(1f - t),
        "ease-out-elastic" => t => t <= 0f ? 0f : t >= 1f ? 1f
            : MathF.Pow(2f, -10f * t) * MathF.Sin((10f * t - 0.75f) * (2f * MathF.PI / 3f)) + 1f,
        "ease-in-elastic" => t => t <= 0f ? 0f : t >= 1f ? 1f
            : -MathF.Pow(2f, 10f * t - 10f) * MathF.Sin((10f * t - 10.75f) * (2f * MathF.PI / 3f)),
        // A damped oscillation that overshoots and settles; cos(4.5π) = 0 makes f(1) exactly 1.
        "spring" => t => 1f - MathF.Cos(t * 4.5f * MathF.PI) * MathF.Exp(-6f * t),
        _ => t => t,
    };

    private static float InOutBack(float t)
    {
        // Scaled overshoot of about 2.595. At t = 0.5 the second branch gives (1·(−1) + 2)/2 =
        // 0.5, so both halves meet at the midpoint.
        const float c = BackOvershoot * 1.525f;
        return t < 0.5f
            ? MathF.Pow(2f * t, 2f) * ((c + 1f) * 2f * t - c) / 2f
            : (MathF.Pow(2f * t - 2f, 2f) * ((c + 1f) * (2f * t - 2f) + c) + 2f) / 2f;
    }

    private static float OutBounce(float t)
    {
        // n equals d², so the first arc reaches exactly 1 at t = 1/d. Each later arc is centred in
        // its interval, so at t = 2/d the offset 0.5/d gives 0.25 + 0.75 = 1, and the last arc
        // ends at t = 1 with 0.015625 + 0.984375 = 1.
        const float n = 7.5625f, d = 2.75f;
        if (t < 1f / d) return n * t * t;
        if (t < 2f / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
        if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
        t -= 2.625f / d;
        return n * t * t + 0.984375f;
    }
}
