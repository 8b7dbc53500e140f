/*
 * Splits an attack clip's timeline into windup, strike and recovery fractions that sum to one,
 * plus a normalized hit time. Resolve prefers explicit AttackPhases metadata, which Normalize
 * rescales. Otherwise it infers the split from the clip's Phases list and an optional "hit" event.
 * A null or unknown clip gets fixed defaults, and the result records whether explicit metadata was
 * the source.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

/// <summary>Stable default windup/strike/recovery/hit contract for offensive clips.</summary>
public static class AttackPhaseResolver
{
    private const float DefaultWindupFraction = 0.36f;
    private const float DefaultStrikeFraction = 0.16f;
    private const float DefaultRecoveryFraction = 0.48f;

    public static AttackPhaseResolution Resolve(ClipData? clip)
    {
        if (clip == null) return DefaultResolution(false);

        var explicitPhases = clip.AttackPhases;
        if (explicitPhases != null) return Normalize(explicitPhases, fromExplicit: true);

        return InferFromPhasesAndEvents(clip);
    }

    public static AttackPhaseResolution Resolve(ElvoLinProject? project, string? clipName)
    {
        // Any missing project, clip table or blank name yields the defaults; the name is used
        // directly as a dictionary key with no further resolution.
        if (project?.Clips == null || string.IsNullOrWhiteSpace(clipName) || !project.Clips.TryGetValue(clipName, out var clip))
            return DefaultResolution(false);

        return Resolve(clip);
    }

    private static AttackPhaseResolution Normalize(AttackPhaseMetadata metadata, bool fromExplicit)
    {
        float windup = MathF.Max(0f, metadata.WindupFraction);
        float strike = MathF.Max(0f, metadata.StrikeFraction);
        float recovery = MathF.Max(0f, metadata.RecoveryFraction);
        float total = windup + strike + recovery;

        // Negative inputs count as zero; if nothing positive remains, the defaults are returned
        // but still flagged as explicit.
        if (total <= 0.0001f) return DefaultResolution(fromExplicit);

        // Rescales so the three sum to one: 2, 1, 1 become 0.5, 0.25, 0.25.
        float scale = 1f / total;
        windup *= scale;
        strike *= scale;
        recovery *= scale;

        float hit = metadata.HitFraction;
        // A hit outside the open range (0, 1) falls back to the end of the strike, which is 0.75
        // in the example above.
        if (hit <= 0f || hit >= 1f) hit = windup + strike;
        hit = System.Math.Clamp(hit, 0f, 1f);

        return new AttackPhaseResolution(windup, strike, recovery, hit, fromExplicit);
    }

    private static AttackPhaseResolution InferFromPhasesAndEvents(ClipData clip)
    {
        float sum = 0f;
        var phases = clip.Phases ?? new List<PhaseData>();
        for (int i = 0; i < phases.Count; i++) sum += MathF.Max(0f, phases[i]?.Fraction ?? 0f);

        bool hasHit = false;
        float hitN = 0f;
        if (clip.Events != null) hasHit = clip.Events.TryGetValue("hit", out hitN) && hitN > 0f && hitN < 1f;

        float windup;
        float strike;
        float recovery = 0f;
        if (hasHit && sum > 0.0001f)
        {
            windup = 0f; strike = 0f;
            float cursor = 0f;
            for (int i = 0; i < phases.Count; i++)
            {
                float fraction = MathF.Max(0f, phases[i]?.Fraction ?? 0f);
                if (fraction <= 0f) continue;
                // Phases whose normalized end lands at or before the hit (with 0.001 slack) form
                // the windup, the first phase past it is the strike, and the rest are recovery;
                // phases 0.3, 0.2, 0.5 with hit 0.3 give 0.3, 0.2, 0.5.
                float end = (cursor + fraction) / sum;
                if (end <= hitN + 0.001f) windup += fraction;
                else if (strike <= 0f) strike = fraction;
                else recovery += fraction;
                cursor += fraction;
            }
        }
        else
        {
            // Without a usable hit, phase one is the windup and phase two the strike, each
            // replaced by its default when absent, and all later phases are recovery.
            windup = phases.Count > 0 ? MathF.Max(0f, phases[0]?.Fraction ?? 0f) : DefaultWindupFraction;
            strike = phases.Count > 1 ? MathF.Max(0f, phases[1]?.Fraction ?? 0f) : DefaultStrikeFraction;
            for (int i = 2; i < phases.Count; i++) recovery += MathF.Max(0f, phases[i]?.Fraction ?? 0f);
        }

        // An empty recovery is filled to bring the sum to one, with a 0.001 floor so the total
        // stays positive.
        if (recovery <= 0f) recovery = MathF.Max(0.001f, 1f - windup - strike);
        float total = windup + strike + recovery;
        if (total <= 0.001f) return DefaultResolution(false);

        float scale = 1f / total;
        windup *= scale; strike *= scale; recovery *= scale;
        // An event hit keeps its authored normalized time instead of being rescaled along with the
        // phases.
        float hit = hasHit ? System.Math.Clamp(hitN, 0f, 1f) : windup + strike;
        return new AttackPhaseResolution(windup, strike, recovery, hit, false);
    }

    /// <summary>
    /// The defaults already sum to one, and the 0.52 hit equals windup plus strike.
    /// </summary>
    private static AttackPhaseResolution DefaultResolution(bool fromExplicit) =>
        new(DefaultWindupFraction, DefaultStrikeFraction, DefaultRecoveryFraction, 0.52f, fromExplicit);
}
