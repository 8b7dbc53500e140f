/*
 * Splits an attack clip into windup, strike and recovery fractions that sum to one, plus a
 * normalized hit time. Explicit attack-phase metadata on the clip is used first and rescaled.
 * Without it, the split is inferred from the clip's phase list and its "hit" event. A missing
 * clip, an unknown name or all-zero input falls back to the 0.36/0.16/0.48 split with the hit at
 * 0.52.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

/// <summary>Resolves gameplay phase timing without inventing an animator-visible phase state.</summary>
public static class AttackPhaseResolver
{
    private const float DefaultWindupFraction = 0.36f;
    private const float DefaultStrikeFraction = 0.16f;
    private const float DefaultRecoveryFraction = 0.48f;

    public static AttackPhaseResolution Resolve(ClipData? clip)
    {
        if (clip == null) return DefaultResolution(false);
        // Explicit metadata takes precedence over phases and events, and its result is flagged as
        // explicit.
        if (clip.AttackPhases != null) return Normalize(clip.AttackPhases, true);
        return InferFromPhasesAndEvents(clip);
    }

    public static AttackPhaseResolution Resolve(ElvoLinProject project, string? clipName)
    {
        // A null project, a blank name or an unknown clip all yield the unflagged default.
        if (project?.Clips == null || string.IsNullOrWhiteSpace(clipName) ||
            !project.Clips.TryGetValue(clipName, out ClipData? clip)) return DefaultResolution(false);
        return Resolve(clip);
    }

    private static AttackPhaseResolution Normalize(AttackPhaseMetadata metadata, bool fromExplicit)
    {
        float windup = MathF.Max(0f, metadata.WindupFraction);
        float strike = MathF.Max(0f, metadata.StrikeFraction);
        float recovery = MathF.Max(0f, metadata.RecoveryFraction);
        float total = windup + strike + recovery;
        // When every fraction is zero or negative, the default is returned but keeps the explicit
        // flag.
        if (total <= 0.0001f) return DefaultResolution(fromExplicit);
        float scale = 1f / total;
        windup *= scale;
        strike *= scale;
        recovery *= scale;
        float hit = metadata.HitFraction;
        // A hit outside the open range (0,1) becomes the end of the strike. For example, 2/1/1
        // rescales to 0.5/0.25/0.25, giving a hit at 0.75.
        if (hit <= 0f || hit >= 1f) hit = windup + strike;
        hit = System.Math.Clamp(hit, 0f, 1f);
        return new AttackPhaseResolution(windup, strike, recovery, hit, fromExplicit);
    }

    private static AttackPhaseResolution InferFromPhasesAndEvents(ClipData clip)
    {
        float total = 0f;
        var phases = clip.Phases ?? [];
        for (int i = 0; i < phases.Count; i++) total += MathF.Max(0f, phases[i]?.Fraction ?? 0f);
        float hitNormalized = 0f;
        // The hit event counts only when it lies strictly between 0 and 1.
        bool hasHit = clip.Events != null && clip.Events.TryGetValue("hit", out hitNormalized) && hitNormalized > 0f && hitNormalized < 1f;
        float windup = 0f;
        float strike = 0f;
        float recovery = 0f;
        if (hasHit && total > 0.0001f)
        {
            float cursor = 0f;
            for (int i = 0; i < phases.Count; i++)
            {
                float fraction = MathF.Max(0f, phases[i]?.Fraction ?? 0f);
                if (fraction <= 0f) continue;
                // Phases ending at or before the hit go to windup, the first phase ending past it
                // is the strike, and later ones are recovery. For example, phases 0.2/0.2/0.3/0.3
                // with a hit at 0.45 give windup 0.4, strike 0.3 and recovery 0.3.
                if ((cursor + fraction) / total <= hitNormalized + 0.001f) windup += fraction;
                else if (strike <= 0f) strike = fraction;
                else recovery += fraction;
                cursor += fraction;
            }
        }
        else
        {
            // With no usable hit, the first phase is windup, the second is strike and the rest are
            // recovery. Absent phases take the default fractions.
            windup = phases.Count > 0 ? MathF.Max(0f, phases[0]?.Fraction ?? 0f) : DefaultWindupFraction;
            strike = phases.Count > 1 ? MathF.Max(0f, phases[1]?.Fraction ?? 0f) : DefaultStrikeFraction;
            for (int i = 2; i < phases.Count; i++) recovery += MathF.Max(0f, phases[i]?.Fraction ?? 0f);
        }
        // A zero recovery takes the remainder of one, at least 0.001, so a clip with only two
        // phases still recovers.
        if (recovery <= 0f) recovery = MathF.Max(0.001f, 1f - windup - strike);
        float source = windup + strike + recovery;
        if (source <= 0.001f) return DefaultResolution(false);
        float scale = 1f / source;
        windup *= scale;
        strike *= scale;
        recovery *= scale;
        // The event hit is kept as authored even though the phases were rescaled.
        float normalizedHit = hasHit ? System.Math.Clamp(hitNormalized, 0f, 1f) : windup + strike;
        return new AttackPhaseResolution(windup, strike, recovery, normalizedHit, false);
    }

    private static AttackPhaseResolution DefaultResolution(bool fromExplicit) =>
        new(DefaultWindupFraction, DefaultStrikeFraction, DefaultRecoveryFraction, 0.52f, fromExplicit);
}
