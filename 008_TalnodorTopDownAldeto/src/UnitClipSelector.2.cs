using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Attacks;
using CombatCore.Animation;
using BrileTec.Shared.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Shared.GameData;

namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Aldeto' ground vocabulary: an idle, a walk and a run per held weapon family
/// (<c>idle_sword</c>, <c>walk_spear</c>, &hellip;), plus attack and death clips.
///
/// One clip is active per body. Gait follows measured speed in metres per second
/// where one is known (the player's velocity, or two snapshot positions for an
/// agent) and the agent's AI state otherwise. Hysteresis keeps a speed near a
/// threshold from flickering between clips.
/// </summary>
public static class UnitClipSelector {
    /// <summary>Base clip names; a held family is appended as a suffix.</summary>
    public const string Idle = "idle";
    public const string Walk = "walk";
    public const string Run = "run";
    public const string Jump = "jump";
    public const string Death = "death";
    /// <summary>Measured speed at or above which the run clip is chosen.</summary>
    public const float RunSpeedMetresPerSecond = 4;

    /// <summary>Measured speed below which a body counts as standing for gait purposes. Small residual
    /// speeds from jitter would otherwise choose Walk for a body that is not moving.</summary>
    public const float MoveSpeedMetresPerSecond = 0.3f;

    /// <summary>Exit bands below each enter speed: once running or walking, a body
    /// keeps that gait until its speed drops under these, so noise around a
    /// threshold does not flicker the clip and restart its loop.</summary>
    private const float RunExitSpeed = 2.4f;
    /// <summary>
    /// Exit bands sit below the enter speeds. Example: a runner at 3 m/s keeps running, while a
    /// walker at 3 m/s does not start.
    /// </summary>
    private const float MoveExitSpeed = 0.15f;

    /// <summary>A strike owns the body, and its clip is named by the attack
    /// preset and the held weapon family. Otherwise the gait follows the measured
    /// speed when one is known and the AI state when not.</summary>
    public static ClipChoice SelectForAgent(AIState state, AttackPhase attackPhase,
                                            CombatAnimationPreset preset, string family, long swing,
                                            float? measuredSpeed, string previousGait) {
        if (AttackTimeline.IsSwing(attackPhase))
            return AttackChoice(preset, family, swing);
        // A measured speed wins over AI intent. The previous gait supplies hysteresis only on the
        // measured path.
        string gait = measuredSpeed is float speed ? GaitForSpeed(speed, previousGait) : GaitForState(state);
        return Locomotion(gait, family) with { GroundSpeed = measuredSpeed ?? float.NaN };
    }

    public static ClipChoice SelectForPlayer(float velocityX, float velocityZ,
                                             AttackPhase attackPhase,
                                             CombatAnimationPreset preset, string family, long swing,
                                             string? previousGait = null, bool airborne = false) {
        if (AttackTimeline.IsSwing(attackPhase))
            return AttackChoice(preset, family, swing);
        // While airborne, the gait is carried through unchanged so landing resumes the same
        // hysteresis state.
        if (airborne)
            return Locomotion(Jump, family) with { Gait = previousGait };
        float speed = MathF.Sqrt(velocityX * velocityX + velocityZ * velocityZ);
        return Locomotion(GaitForSpeed(speed, previousGait), family) with { GroundSpeed = speed };
    }

    /// <summary>
    /// The second field is the fallback clip: the family-less gait, or plain idle when the family
    /// is empty.
    /// </summary>
    public static ClipChoice Locomotion(string gait, string family) => string.IsNullOrEmpty(family)
        ? new ClipChoice(gait, Idle, gait)
        : new ClipChoice($"{gait}_{family}", gait, gait);

    /// <summary>Intent to gait for agents, whose movement the server publishes as a wish rather than a measurement.</summary>
    public static string GaitForState(AIState state) => state switch {
        // Chase and Flee carry run intent; Shuffle, Wander and Patrol amble.
        AIState.Chase or AIState.Flee => Run,
        AIState.Shuffle => Walk,
        AIState.Wander or AIState.Patrol => Walk,
        _ => Idle,
    };

    /// <summary>The gait a measured speed asks for, stepping only with hysteresis -- a speed inside a
    /// band's dead zone keeps whatever was already shown.</summary>
    public static string GaitForSpeed(float speed, string? previous) {
        // NaN or infinite speed counts as standing rather than propagating into comparisons.
        if (!float.IsFinite(speed)) speed = 0;
        bool wasRunning = previous is Run;
        if (wasRunning ? speed >= RunExitSpeed : speed >= RunSpeedMetresPerSecond) return Run;
        // Walk and run both use the lower exit band, so a body slowing from a run drops to walk
        // before idle.
        if (wasRunning || previous is Walk ? speed >= MoveExitSpeed : speed >= MoveSpeedMetresPerSecond) return Walk;
        return Idle;
    }

    /// <summary>The family clip for the attack, with the preset's family-blind
    /// clip as its fallback.</summary>
    public static ClipChoice AttackChoice(CombatAnimationPreset preset, string family, long swing)
        => new(AttackClipName(preset, family, swing), AldetoAttackClip(preset));

    /// <summary>The family-blind clip each preset falls back to.</summary>
    public static string AldetoAttackClip(CombatAnimationPreset preset) => preset switch {
        CombatAnimationPreset.HybridRanged or CombatAnimationPreset.BasicMirror => "attack_weapon_forward",
        CombatAnimationPreset.RangedCharge => "attack_bow_draw",
        CombatAnimationPreset.DirectedThrust => "attack_weapon_spear_forward",
        CombatAnimationPreset.DownwardCleave => "attack_weapon_cleave",
        CombatAnimationPreset.Plunge => "attack_weapon_plunge",
        // Secondary skills.
        CombatAnimationPreset.FocusPulse or CombatAnimationPreset.GuardPulse => "attack_arcane_pulse",
        CombatAnimationPreset.FocusBurst => "attack_arcane_burst",
        CombatAnimationPreset.UnarmedCombo or CombatAnimationPreset.ThrownShot => "attack_unarmed_punch",
        _ => "attack_weapon_slash",
    };

    /// <summary>The pose of a body that has just died: one of three, chosen by
    /// actor id so the picture is stable frame to frame while a neighbouring
    /// pile of corpses does not fall the same way.</summary>
    public static ClipChoice DeathChoice(int actorId) => new(Deaths[(int)((uint)actorId % (uint)Deaths.Count)], Death);

    public static string AttackClipName(CombatAnimationPreset preset, string family, long swing) {
        // Stances first: their clips have no family half, and a spell must not
        // be mistaken for what the weapon class is holding.
        switch (preset) {
            // These presets return before any family check, so a sword never overrides a stance or
            // spell clip.
            case CombatAnimationPreset.GuardPulse:
                return "attack_guard_brace";
            case CombatAnimationPreset.FocusPulse:
                return family == WeaponFamily.Staff ? "attack_staff_pulse" : "attack_arcane_pulse";
            case CombatAnimationPreset.FocusBurst:
                return family == WeaponFamily.Staff ? "attack_staff_burst" : "attack_arcane_burst";
            case CombatAnimationPreset.ThrownShot:
                return "attack_throw";
            case CombatAnimationPreset.RangedCharge:
                return "attack_bow_draw";
        }
        // A sword has a thrust and a cleave of its own.
        if (family == WeaponFamily.Sword)
            switch (preset) {
                case CombatAnimationPreset.DirectedThrust:
                case CombatAnimationPreset.HybridRanged:
                case CombatAnimationPreset.BasicMirror:
                    return "attack_sword_thrust";
                case CombatAnimationPreset.DownwardCleave:
                case CombatAnimationPreset.Plunge:
                    return "attack_sword_cleave";
            }
        // Otherwise the swing number cycles through the family's styles.
        var styles = SwingStyles(family);
        // Style is one-based; subtracting one indexes the array.
        return styles[Style(swing, styles.Count) - 1];
    }

    /// <summary>
    /// An unknown family falls back to the sword styles, so a clip name is always produced.
    /// </summary>
    public static IReadOnlyList<string> SwingStyles(string family) => Styles.TryGetValue(family, out string[]? styles)
        ? styles : SwordStyles;

    public static IReadOnlyList<string> AttackClips(string family) => family switch {
        WeaponFamily.Sword => [.. SwordStyles, "attack_sword_thrust", "attack_sword_cleave"],
        WeaponFamily.Staff => [.. SwingStyles(family), "attack_staff_pulse", "attack_staff_burst"],
        _ => SwingStyles(family),
    };

    /// <summary>
    /// Maps any swing, including zero and negatives, into 1..count. Example: swing 0 with count 3
    /// gives 3; swing 4 gives 1. Count must be positive.
    /// </summary>
    public static int Style(long swing, int count) => (int)(((swing - 1) % count + count) % count) + 1;
    private static readonly string[] SwordStyles = ["attack_sword_1", "attack_sword_2", "attack_sword_3"];
    private static readonly Dictionary<string, string[]> Styles = new(StringComparer.Ordinal) {
        [WeaponFamily.Unarmed] = ["attack_punch_1", "attack_punch_2"],
        [WeaponFamily.Sword] = SwordStyles,
        [WeaponFamily.Dagger] = ["attack_dagger_1", "attack_dagger_2"],
        [WeaponFamily.Greatsword] = ["attack_greatsword_1", "attack_greatsword_2"],
        [WeaponFamily.Axe] = ["attack_axe_1", "attack_axe_2"],
        [WeaponFamily.Mace] = ["attack_mace_1", "attack_mace_2"],
        [WeaponFamily.Spear] = ["attack_spear_1", "attack_spear_2"],
        [WeaponFamily.Staff] = ["attack_staff_1"],
        [WeaponFamily.Bow] = ["attack_bow_draw"],
        [WeaponFamily.Claw] = ["attack_claw_1", "attack_claw_2"],
    };

    public static IReadOnlyList<string> Deaths { get; } = ["death", "death_2", "death_3"];
    public static IReadOnlyList<string> PresetClips { get; } = [
        "attack_arcane_pulse", "attack_arcane_burst", "attack_guard_brace", "attack_throw",
    ];
}
