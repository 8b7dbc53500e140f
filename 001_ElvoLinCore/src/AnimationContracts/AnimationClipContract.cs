/*
 * Snapshot types for the locked parts of a clip. FromClip copies a ClipData's loop flag, duration,
 * phases, events and attack fractions into these contracts. AnimationRigContractValidator later
 * compares them field by field against a project's clips.
 */
namespace ElvoLin.Core.AnimationContracts;

using ElvoLin.Core.Models;

public sealed class AnimationClipContract
{
    public bool Loop { get; init; }
    public float TotalDurationSeconds { get; init; }
    public List<AnimationPhaseContract> Phases { get; init; } = [];
    public Dictionary<string, float> Events { get; init; } = new(StringComparer.Ordinal);
    public AnimationAttackPhaseContract? AttackPhases { get; init; }

    /// <summary>
    /// Builds new lists, new phase objects and a new ordinal-keyed event dictionary, so later edits
    /// to the clip's collections don't alter the snapshot; a null AttackPhases stays null.
    /// </summary>
    public static AnimationClipContract FromClip(ClipData clip)
    {
        return new AnimationClipContract
        {
            Loop = clip.Loop,
            TotalDurationSeconds = clip.TotalDur,
            Phases = [.. clip.Phases.Select(phase => new AnimationPhaseContract
            {
                Stance = phase.Stance,
                Fraction = phase.Fraction,
                Ease = phase.Ease
            })],
            Events = new Dictionary<string, float>(clip.Events, StringComparer.Ordinal),
            AttackPhases = clip.AttackPhases is null ? null : new AnimationAttackPhaseContract
            {
                WindupFraction = clip.AttackPhases.WindupFraction,
                StrikeFraction = clip.AttackPhases.StrikeFraction,
                RecoveryFraction = clip.AttackPhases.RecoveryFraction,
                HitFraction = clip.AttackPhases.HitFraction
            }
        };
    }
}

public sealed class AnimationPhaseContract
{
    public required string Stance { get; init; }
    /// <summary>
    /// The validator compares this value bit for bit, so the exact float stored here must be
    /// reproduced.
    /// </summary>
    public float Fraction { get; init; }
    public required string Ease { get; init; }
}

public sealed class AnimationAttackPhaseContract
{
    public float WindupFraction { get; init; }
    public float StrikeFraction { get; init; }
    public float RecoveryFraction { get; init; }
    public float HitFraction { get; init; }
}
