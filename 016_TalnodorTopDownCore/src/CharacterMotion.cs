using System.Numerics;

namespace Talnodor.TopDown.Core;

/// <summary>How much of each authored kind survives in one reaction.</summary>
public readonly record struct ImpactTransform(float Along, float Across, float Back);

/// <summary>Pure evaluation of authored strike, recoil, and breathing motion (NEW-10).</summary>
public static class CharacterMotion
{
    /// <summary>Hard compression cap — a body never squashes past 8 % (NEW-10).</summary>
    public const float MaximumCompression = 0.08f;
    /// <summary>Hard expansion cap — a body never bulges past 6 % (NEW-10).</summary>
    public const float MaximumExpansion = 0.06f;

    /// <summary>
    /// Signed strike extension along the facing, 0 at rest and at recovery’s end
    /// (NEW-10). Anticipation pulls the arm BACKWARD (negative) — a telegraph the
    /// designer can see coming — then a fast non-linear strike burst carries it
    /// forward, then the recovery ramps it home.
    /// </summary>
    public static float StrikeReach(int stage, float progress)
    {
        // Non-finite progress counts as 0 and the rest is clamped, so every stage returns a
        // bounded reach.
        var t = float.IsFinite(progress) ? Math.Clamp(progress, 0f, 1f) : 0f;
        var e = t * t * (3f - 2f * t); // smoothstep per stage
        // The stages join without jumps: anticipation ends at -0.35, the strike runs -0.35 to 1,
        // and recovery runs 1 to 0. Any stage outside 0..2 gives 0.
        return stage switch
        {
            0 => -0.35f * e,                  // anticipation: wind up behind the body
            1 => -0.35f + 1.35f * (1f - (1f - t) * (1f - t)), // strike: decelerating burst
            2 => 1f - e,                      // recovery: ramp home
            _ => 0f
        };
    }

    /// <summary>
    /// Records authoritative health. A new hit (health drop greater than 0.01 from a
    /// living state) starts a fresh reaction scaled by HitStrength(damage); a second
    /// hit before recovery restarts the reaction (NEW-10). Zero health ends the
    /// reaction; non-finite health or time is ignored.
    /// </summary>
    public static void ObserveHealth(ref DamageReactionState state, float health, double now)
        => ObserveHealth(ref state, health, now, 0f);

    /// <summary>As <see cref="ObserveHealth(ref DamageReactionState,float,double)"/>,
    /// scaling the hit by its fraction of the defender’s own maximum health.</summary>
    public static void ObserveHealth(ref DamageReactionState state, float health, double now,
        float maxHealth)
    {
        // A non-finite reading leaves the state untouched, including Seen.
        if (!float.IsFinite(health) || !double.IsFinite(now)) { return; }
        // The first reading only sets the baseline, because Seen is false. After a zero reading,
        // the next drop is measured from that zero and cannot start a reaction.
        if (health <= 0f || (state.Seen && state.Health <= 0f)) { state.Active = false; }
        else if (state.Seen && health < state.Health - 0.01f)
        { state.Start = now; state.Active = true; state.Strength = HitStrength(state.Health - health, maxHealth); }
        // Health is recorded on every finite call, so a heal raises the baseline the next drop is
        // measured from.
        state.Health = health; state.Seen = true;
    }

    /// <summary>
    /// Reaction scale for a damaging hit, relative to the defender’s OWN maximum
    /// health (inclusive bounds, no randomness — NEW-10): about 0.45 for a light
    /// scratch, full strength for a hit that deals about one fifteenth of maximum
    /// health or more (heavier damage saturates rather than overshoots). Without a
    /// known maximum (≤ 0) the scale is full.
    /// </summary>
    public static float HitStrength(float damage, float maxHealth)
    {
        // A non-finite or unknown maximum gives full strength rather than dividing by it.
        if (!float.IsFinite(damage) || !float.IsFinite(maxHealth) || maxHealth <= 0f) { return 1f; }
        var fraction = Math.Max(0f, damage) / maxHealth;
        // 2 damage of 100 gives 0.45 + 0.02 * 8.25 = 0.615. The result saturates at 1 once the
        // fraction reaches 0.55 / 8.25 = 1/15, for example 10 of 150.
        return Math.Clamp(0.45f + fraction * 8.25f, 0.45f, 1f);
    }

    /// <summary>
    /// Non-linear decaying envelope in 0..1, zero at and after recovery’s end
    /// (NEW-10). Renderers compose this with velocity, request stage, and status —
    /// never drive motion from the raw counter alone. The optional style sets the
    /// recovery rung (NEW-12); with none, the original character-hit decay holds.
    /// </summary>
    public static float Reaction(in DamageReactionState state, double now, ImpactStyle? style = null)
    {
        if (!state.Active || !double.IsFinite(now)) { return 0f; }
        // This is the same default style as Impact. The 1 ms floor keeps the divisor positive for
        // zero or negative durations.
        var duration = Math.Max(0.001f, (style ?? new ImpactStyle(0.26f, MaximumCompression, 0.05f, 0.12f)).Duration);
        // A time before Start clamps to 0, which gives the full envelope. At 0.13 s into a 0.26 s
        // duration, raw is 0.5 and the envelope is 0.5.
        var raw = Math.Clamp((float)(now - state.Start) / duration, 0f, 1f);
        var envelope = 1f - raw * raw * (3f - 2f * raw); // smoothstep decay: fast out, soft home
        // A zero, negative or non-finite stored strength counts as full, not as no reaction.
        var hit = state.Strength > 0f && float.IsFinite(state.Strength)
            ? Math.Min(1f, state.Strength) : 1f;         // stored strength scales every kind (NEW-10)
        return envelope * hit;
    }

    /// <summary>
    /// Bounded composite transform for a reaction of the given 0..1 strength under
    /// the supplied style (NEW-10 static rungs; NEW-12 styled recovery).
    /// </summary>
    public static ImpactTransform Impact(float strength, ImpactStyle? style = null)
    {
        style ??= new ImpactStyle(0.26f, MaximumCompression, 0.05f, 0.12f);
        var s = float.IsFinite(strength) ? Math.Clamp(strength, 0f, 1f) : 0f;
        // The caps apply even to authored styles, so at full strength Along is never below 0.92,
        // Across never above 1.06 and Back never above 0.15.
        var compression = Math.Clamp(style.Compression, 0f, MaximumCompression) * s;
        var expansion = Math.Clamp(style.Expansion, 0f, MaximumExpansion) * s;
        var recoil = Math.Clamp(style.Recoil, 0f, 0.15f) * s;
        return new ImpactTransform(1f - compression, 1f + expansion, recoil);
    }

    /// <summary>
    /// Bounded per-actor breathing: ±0.25 % at most, damped by activity clamped to
    /// 0..1, so a fully active actor does not breathe at all. Deterministic in
    /// (id, time).
    /// </summary>
    public static float Breath(int actorId, float seconds, float activity = 0f)
        => 1f + 0.0025f * (1f - Math.Clamp(activity, 0f, 1f))
              * MathF.Sin((seconds / 2.4f + actorId * 0.618034f) * (MathF.PI * 2f));

    /// <summary>
    /// Normalized aim from actor to target, or zero while the target coincides or
    /// the offset is not finite (NEW-10 — the facing contract).
    /// </summary>
    public static Vector2 Aim(Vector2 actor, Vector2 target)
    {
        var d = target - actor;
        // A distance under 0.001 gives zero. An offset large enough to overflow LengthSquared also
        // gives zero.
        return float.IsFinite(d.LengthSquared()) && d.LengthSquared() > 1e-6f ? Vector2.Normalize(d) : Vector2.Zero;
    }
}
