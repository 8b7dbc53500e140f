using System;

namespace Talnodor.TopDown.Core;

/// <summary>
/// A hit bar shows where the hurt lands and the trail it leaves. The drawn fraction holds while the hit
/// registers, then drains toward the real one, so the bar never moves faster than the allowed drain.
/// </summary>
public static class DamageLag
{
    /// <summary>Grace before the lag drains: the hit itself reads before its wake.</summary>
    public const float DefaultHoldSeconds = 0.25f;

    /// <summary>How long a full bar takes to empty behind the real one.</summary>
    public const float DefaultDrainSeconds = 0.6f;

    /// <summary>
    /// One frame of the holding bar: rises at once to healing, holds through the grace, then falls at a
    /// constant speed toward the real fraction and never below it.
    /// </summary>
    public static float Step(ref DamageLagState state, float health, float maximum, float nowSeconds,
        float deltaSeconds, float holdSeconds = DefaultHoldSeconds, float drainSeconds = DefaultDrainSeconds)
    {
        // A non-finite reading changes nothing and keeps the drawn value.
        if (!float.IsFinite(health)) return state.Shown;

        // Changes within 0.01 count as noise, so only a real rise over the last reading resets
        // without grace.
        bool first = !state.Seen || health >= state.Shown || health <= 0f
            || health > state.LastHealth + 0.01f;
        if (first)
        {
            // First sighting, healing, and lethality need no grace: nothing of the loss is held back.
            state = new() { Shown = health, LastHealth = health, HitAtSeconds = nowSeconds, Seen = true };
            return health;
        }

        // Each further drop beyond 0.01 restarts the grace.
        if (health < state.LastHealth - 0.01f) state.HitAtSeconds = nowSeconds;
        state.LastHealth = health;
        // Written negated so a NaN time keeps holding.
        if (!(nowSeconds - state.HitAtSeconds >= holdSeconds)) return state.Shown;

        if (!(maximum > 0f) || !(drainSeconds > 0f)) return state.Shown;

        float elapsed = System.MathF.Max(0f, float.IsFinite(deltaSeconds) ? deltaSeconds : 0f);
        // With maximum 100 and a 0.016 s frame, the bar falls 100 * 0.016 / 0.6 ≈ 2.67 per frame,
        // never below the real health.
        state.Shown = System.MathF.Max(health, state.Shown - maximum * elapsed / drainSeconds);
        return state.Shown;
    }
}

public struct DamageLagState
{
    public float Shown, LastHealth, HitAtSeconds;
    public bool Seen;
}
