/*
 * Pure math for top-down character presentation: height to screen lift and shadow scale, damage
 * flinch easing, small squash and stretch, idle breathing, aim, rate-limited facing and observed
 * travel speed. Stateful helpers mutate a caller-owned struct passed by ref, so each actor needs
 * its own state value. Invalid numeric input mostly yields neutral results instead of throwing.
 */
using System;
using System.Numerics;

namespace Talnodor.TopDown.Core
{
    public static class HeightProjection
    {
        public const float LiftPerMetre = 0.75f;
        public static float LiftPixels(float heightMetres, float pixelsPerMetre = 32f)
        {
            // For example, 2 m at 32 px/m lifts 2 * 32 * 0.75 = 48 px.
            if (!float.IsFinite(heightMetres) || heightMetres <= 0f || !float.IsFinite(pixelsPerMetre) || pixelsPerMetre <= 0f) return 0;
            return heightMetres * pixelsPerMetre * LiftPerMetre;
        }
        public static float ShadowScale(float heightMetres)
        {
            // At 2 m the shadow is 1 / 1.7 ≈ 0.59; ground level keeps 1.
            return float.IsFinite(heightMetres) && heightMetres > 0 ? 1 / (1 + .35f * heightMetres) : 1;
        }
    }

    public static class CharacterMotion
    {
        public static void ObserveHealth(ref DamageReactionState state, float health, double now)
        {
            if (!float.IsFinite(health) || !double.IsFinite(now)) return;
            // Death, or a previous dead reading, stops the flinch; a drop over 0.01 restarts it,
            // and the first reading only records health.
            if (health <= 0 || state.Seen && state.Health <= 0) state.Active = false;
            else if (state.Seen && health < state.Health - .01f) { state.Start = now; state.Active = true; }
            state.Health = health; state.Seen = true;
        }
        public static float Reaction(in DamageReactionState state, double now, ImpactStyle style = null)
        {
            if (!state.Active || !double.IsFinite(now)) return 0;
            style ??= new ImpactStyle(.16f, .02f, .01f, .02f);
            // Progress spans the style duration, floored at 1 ms; smoothstep fades 1 to 0, so
            // halfway gives 0.5.
            float t = Math.Clamp((float)(now - state.Start) / Math.Max(.001f, style.Duration), 0, 1);
            float s = t * t * (3 - 2 * t);
            return 1 - s;
        }
        public static ImpactTransform Impact(float strength, ImpactStyle style = null)
        {
            style ??= new ImpactStyle(.16f, .02f, .01f, .02f);
            float s = float.IsFinite(strength) ? Math.Clamp(strength, 0, 1) : 0;
            // Each style term is capped, so squash and stretch stay within 2% and recoil within
            // 0.1.
            return new(1 - Math.Clamp(style.Compression, 0, .02f) * s, 1 + Math.Clamp(style.Expansion, 0, .02f) * s, Math.Clamp(style.Recoil, 0, .1f) * s);
        }
        /// <summary>
        /// The 2.4 s sine cycle is phase-shifted per actor id so actors breathe out of step; full
        /// activity flattens the 0.25% swing.
        /// </summary>
        public static float Breath(int actorId, float seconds, float activity = 0)
            => 1 + .0025f * (1 - Math.Clamp(activity, 0, 1)) * MathF.Sin((seconds / 2.4f + actorId * .618034f) * (MathF.PI * 2));
        public static Vector2 Aim(Vector2 actor, Vector2 target)
        {
            Vector2 d = target - actor;
            return float.IsFinite(d.LengthSquared()) && d.LengthSquared() > 1e-6f ? Vector2.Normalize(d) : Vector2.Zero;
        }
    }

    /// <summary>2500 deg/s facing smoothing; a valid committed strike snaps directly.</summary>
    public static class FacingSmoother
    {
        public const float TurnRateDegreesPerSecond = 2500f;
        public static float StepAction(ref FacingState state, float target, float deltaSeconds, bool committedStrike)
        {
            if (committedStrike && float.IsFinite(target)) { state.Degrees = Wrap(target); state.HasValue = true; return state.Degrees; }
            return Step(ref state, target, deltaSeconds);
        }
        public static float Step(ref FacingState state, float targetDegrees, float deltaSeconds)
        {
            if (!float.IsFinite(targetDegrees)) return state.Degrees;
            if (!state.HasValue) { state.Degrees = Wrap(targetDegrees); state.HasValue = true; return state.Degrees; }
            float delta = DeltaDegrees(state.Degrees, targetDegrees), mag = MathF.Abs(delta);
            // Turn speed scales with the gap: a 180° gap turns at 2500°/s, small gaps at no less
            // than 250°/s.
            float rate = TurnRateDegreesPerSecond * Math.Clamp(MathF.Pow(mag / 180, .85f), .1f, 2);
            float maximum = rate * MathF.Max(0, float.IsFinite(deltaSeconds) ? deltaSeconds : 0);
            // For a 90° gap over 0.016 s the rate is about 1388°/s, a 22° step; a gap within the
            // step snaps to the target without overshoot.
            state.Degrees = mag <= maximum ? Wrap(targetDegrees) : Wrap(state.Degrees + MathF.Sign(delta) * maximum);
            return state.Degrees;
        }
        public static float DeltaDegrees(float from, float to) => Wrap(to - from);
        /// <summary>
        /// C# % keeps the dividend's sign, so values are folded into (-180, 180]; 270 becomes -90.
        /// </summary>
        public static float Wrap(float degrees) { var v = degrees % 360; if (v > 180) v -= 360; else if (v <= -180) v += 360; return v; }
    }

    public static class FrameworkDiagnostics
    {
        public static Action<string> Warning { get; set; } = message => System.Diagnostics.Trace.TraceWarning(message);
        public static void Warn(string message) => Warning(message);
    }

    public static class ObservedTravel
    {
        public static ObservedTravelSample Sample(ref ObservedTravelState state, Vector2 position, float seconds, float teleportMetres = 3f)
        {
            if (!float.IsFinite(position.X) || !float.IsFinite(position.Y)) return default;
            if (!state.Seen) { state = new() { Seen = true, Position = position }; return default; }
            float delta = Vector2.Distance(state.Position, position);
            state.Position = position;
            // A jump beyond teleportMetres drops pending distance and reports a teleport at zero
            // speed.
            if (delta > teleportMetres || !float.IsFinite(delta)) { state.PendingMetres = 0; return new(0, true); }
            // Without a usable time step the distance is discarded, though the position already
            // advanced.
            if (!float.IsFinite(seconds) || seconds <= 0) return default;
            state.PendingMetres += delta;
            return new(delta / seconds, false);
        }
        public static float ConsumeSpeed(ref ObservedTravelState state, float poseSeconds)
        {
            // Drains distance gathered since the last call, spreading it over poseSeconds.
            float metres = state.PendingMetres; state.PendingMetres = 0;
            return float.IsFinite(poseSeconds) && poseSeconds > 0 ? metres / poseSeconds : 0;
        }
    }
}
