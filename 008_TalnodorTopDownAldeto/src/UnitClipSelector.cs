using System;
using System.Collections.Generic;
using System.Linq;
using CombatCore.Animation;
using BrileTec.Shared.AI;
using BrileTec.Simulation.Combat;
using Stride.Core.Mathematics;

namespace Talnodor.TopDown.Aldeto;

/// <summary>The locomotion and attack naming layer beneath weapon-family clips.</summary>
public static class UnitClipSelector
{
    /// <summary>The death clips, one chosen per actor.</summary>
    public static IReadOnlyList<string> Deaths { get; } = new[] { "death", "death_2", "death_3" };

    public const string Idle = "idle";
    public const string Walk = "walk";
    public const string Run = "run";
    public const string Jump = "jump";
    public const string Death = "death";

    /// <summary>Speeds, in metres per second, at which run and walk are entered.</summary>
    public const float RunSpeedMetresPerSecond = 4.0f;
    public const float MoveSpeedMetresPerSecond = 0.3f;
    // Hysteresis: speed jitters around a threshold while the joystick moves, and a crossfade
    // restarts from zero weight on every flip — a jitter loop would keep a blend from ever
    // settling. Each gait holds until speed exits a band below its entry.
    const float RunExitSpeed = RunSpeedMetresPerSecond * 0.6f;
    const float MoveExitSpeed = MoveSpeedMetresPerSecond * 0.5f;

    /// <summary>The clip a pilotless actor plays this frame. <paramref name="measuredSpeed"/>
    /// — horizontal metres this frame, from the actor's own tick displacement — is the
    /// authority when present; without it the gait is derived from <paramref name="state"/>.</summary>
    public static ClipChoice SelectForAgent(
        AIState state,
        AttackPhase attackPhase,
        CombatAnimationPreset preset,
        string family,
        long swing,
        float? measuredSpeed,
        string? previousGait,
        SwingPick? pick = null)
    {
        // An attack swing overrides locomotion whatever the AI state or speed.
        if (AttackTimeline.IsSwing(attackPhase))
        {
            return AttackChoice(preset, family, swing, pick);
        }

        // A measured speed of zero still takes the speed path; the brain state is used only when
        // no speed was measured at all.
        var gait = measuredSpeed is { } speed
            ? GaitForSpeed(speed, previousGait)
            : GaitForState(state);
        // GroundSpeed stays NaN when the gait came from the brain state.
        return Locomotion(gait, family) with { GroundSpeed = measuredSpeed ?? float.NaN };
    }

    /// <summary>The clip a pilot-driven actor plays, from measured horizontal speed (metres
    /// per second) with run entered above <see cref="RunSpeedMetresPerSecond"/>, a
    /// proportional-stick floor, and hysteresis between them.</summary>
    public static ClipChoice SelectForPlayer(float velocityX, float velocityZ,
                                              AttackPhase attackPhase, CombatAnimationPreset preset, string family, long swing,
                                              string? previousGait = null, bool airborne = false, SwingPick? pick = null)
    {
        // A swing overrides both the jump and the gait.
        if (AttackTimeline.IsSwing(attackPhase))
        {
            return AttackChoice(preset, family, swing, pick);
        }

        if (airborne)
        {
            // Gait carries the pre-jump gait, so on landing the hysteresis resumes from it; a null
            // previous lands as if calm.
            return Locomotion(Jump, family) with { Gait = previousGait };
        }

        var speed = MathF.Sqrt(velocityX * velocityX + velocityZ * velocityZ);
        return Locomotion(GaitForSpeed(speed, previousGait), family) with { GroundSpeed = speed };
    }

    /// <summary>A gait's family clip, falling back to the plain gait; an unfamilied unit
    /// plays its gait with idle behind it.</summary>
    public static ClipChoice Locomotion(string gait, string family) =>
        string.IsNullOrEmpty(family)
            ? new ClipChoice(gait, Idle, gait, float.NaN)
            : new ClipChoice(gait + "_" + family, gait, gait, float.NaN);

    /// <summary>The gait a pilotless actor should be BLENDING toward, from its brain state.</summary>
    public static string GaitForState(AIState state) => state switch
    {
        AIState.Chasing       => Run,
        AIState.FormationFollow => Run,
        AIState.Combat        => Walk,
        AIState.Fleeing       => Walk,
        AIState.Returning     => Walk,
        _                     => Idle,
    };

    /// <summary>The entry/exit hysteresis behind every speed-driven gait: above the run
    /// entry speed while calm — or above the run exit while already running — is run;
    /// likewise on the walk band.</summary>
    public static string GaitForSpeed(float speed, string? previous)
    {
        // NaN or infinite speed counts as standing still.
        if (!float.IsFinite(speed))
        {
            speed = 0f;
        }

        var running = previous == Run;

        // Example: at 3.0 m/s, a runner keeps running (exit 2.4), but a walker stays walking until
        // 4.0.
        if ((running ? speed >= RunExitSpeed : speed >= RunSpeedMetresPerSecond)) return Run;
        // A runner dropping below 2.4 uses the walk exit band too, so at 0.2 m/s it walks rather
        // than idling.
        if ((running || previous == Walk ? speed >= MoveExitSpeed : speed >= MoveSpeedMetresPerSecond)) return Walk;
        return Idle;
    }

    /// <summary>
    /// Shared by the sword entry and the fallback for unknown families.
    /// </summary>
    static readonly string[] SwordStyles = ["attack_sword_1", "attack_sword_2", "attack_sword_3"];

    /// <summary>Each weapon family's swing styles, in cycling order.</summary>
    static readonly Dictionary<string, string[]> Styles = new(StringComparer.Ordinal)
    {
        ["sword"]      = SwordStyles,
        [""]           = ["attack_punch_1", "attack_punch_2"],
        ["dagger"]     = ["attack_dagger_1", "attack_dagger_2"],
        ["greatsword"] = ["attack_greatsword_1", "attack_greatsword_2"],
        ["axe"]        = ["attack_axe_1", "attack_axe_2"],
        ["mace"]       = ["attack_mace_1", "attack_mace_2"],
        ["spear"]      = ["attack_spear_1", "attack_spear_2"],
        ["staff"]      = ["attack_staff_1"],
        ["bow"]        = ["attack_bow_draw"],
        ["crossbow"]   = ["attack_crossbow"],
        ["claw"]       = ["attack_claw_1", "attack_claw_2"],
    };

    /// <summary>Every attack motion a family must carry: its swing styles, plus sword's
    /// thrust and cleave and staff's pulse and burst.</summary>
    public static IReadOnlyList<string> AttackClips(string family) => family switch
    {
        "sword" => new[] { "attack_sword_1", "attack_sword_2", "attack_sword_3", "attack_sword_thrust", "attack_sword_cleave" },
        "staff" => SwingStyles(family).Concat(new[] { "attack_staff_pulse", "attack_staff_burst" }).ToArray(),
        _ => SwingStyles(family),
    };

    /// <summary>The preset's authored fallback clip for each combat preset.</summary>
    public static string AldetoAttackClip(CombatAnimationPreset preset) => preset switch
    {
        CombatAnimationPreset.LightAttack or CombatAnimationPreset.HeavyAttack => "attack_weapon_forward",
        CombatAnimationPreset.Bow => "attack_bow_draw",
        CombatAnimationPreset.Polearm => "attack_weapon_spear_forward",
        CombatAnimationPreset.Cleave => "attack_weapon_cleave",
        CombatAnimationPreset.Plunge => "attack_weapon_plunge",
        CombatAnimationPreset.CastPulse or CombatAnimationPreset.CastGuard => "attack_arcane_pulse",
        CombatAnimationPreset.CastBurst => "attack_arcane_burst",
        CombatAnimationPreset.Unarmed or CombatAnimationPreset.Throw => "attack_unarmed_punch",
        _ => "attack_weapon_slash",
    };

    /// <summary>The attack clip by preset and weapon family, with the preset's authored
    /// clip as fallback. A draw carrying its <paramref name="pick"/> resolves the move it
    /// drew — the pick travels in the event stream, so it is never re-rolled.</summary>
    public static ClipChoice AttackChoice(CombatAnimationPreset preset, string family, long swing,
        SwingPick? pick = null)
    {
        // A cast with a bow or crossbow falls back to the bow's own draw.
        var effective = preset == CombatAnimationPreset.CastPulse && family is "bow" or "crossbow"
            ? CombatAnimationPreset.Bow
            : preset;
        // The primary clip is named from the unmapped preset; only the fallback clip uses the bow
        // remap.
        return new ClipChoice(AttackClipName(preset, family, swing, pick),
            AldetoAttackClip(effective), null, float.NaN);
    }

    /// <summary>The death clip an actor plays, chosen by its id.</summary>
    public static ClipChoice DeathChoice(int actorId) =>
        new ClipChoice(Deaths[(int)((uint)actorId % (uint)Deaths.Count)], Death, null, float.NaN);

    /// <summary>One rolled move per family, against the family's own draw weights, with the
    /// previous move excluded.</summary>
    public static string PickMove(string family, SwingPick pick)
    {
        var moves = Moves(family);
        if (moves.Count == 1)
        {
            // A solo move restates the rule rather than relying on the draw: even a
            // single-move family answers to a set previous it cannot follow.
            return moves[0].Name;
        }

        // The previous move's weight is left out, so it can never be drawn twice running.
        var total = 0;
        foreach (var (name, weight) in moves)
        {
            if (name != pick.Previous) total += weight;
        }

        // Nothing is left to draw only when every move shares the previous name.
        if (total <= 0)
        {
            return moves[0].Name;
        }

        // The draw depends only on actor and start tick, so the same pick always resolves the same
        // move. Example, sword after attack_sword_1: total 8; draw 5 skips sword_1, passes sword_2
        // (5-3=2) and lands on attack_sword_3.
        var draw = (int)(Mix(pick.ActorId, pick.StartTick) % (uint)total);
        foreach (var (name, weight) in moves)
        {
            if (name == pick.Previous) continue;
            if (draw < weight) return name;
            draw -= weight;
        }

        return moves[0].Name;
    }

    /// <summary>
    /// A pure function of its inputs: no shared random state, so replays agree.
    /// </summary>
    static uint Mix(int actor, int tick)
    {
        var h = (uint)actor * 0x9E3779B1u ^ (uint)tick * 0x85EBCA77u;
        h = (h ^ (h >> 16)) * 0x7FEB352Du;
        h = (h ^ (h >> 15)) * 0x846CA68Bu;
        return h ^ (h >> 16);
    }

    /// <summary>The attack clip a preset and weapon family call for: cast, throw and bow
    /// presets name their own clips, sword's single-motion presets its thrust or cleave,
    /// and every other swing a drawn move or the family's style cycled by swing number.</summary>
    public static string AttackClipName(CombatAnimationPreset preset, string family, long swing,
        SwingPick? pick = null)
    {
        // Preset checks come before the sword branch, so a sword-wielder casting or throwing gets
        // the cast or throw clip.
        if (preset == CombatAnimationPreset.CastGuard) return "attack_guard_brace";
        if (preset == CombatAnimationPreset.CastPulse)
        {
            return family switch
            {
                "bow" => "attack_bow_draw",
                "crossbow" => "attack_crossbow",
                "staff" => "attack_staff_pulse",
                _ => "attack_arcane_pulse",
            };
        }
        if (preset == CombatAnimationPreset.CastBurst)
        {
            // Only the staff has its own burst; every other family plays the generic arcane burst.
            return family == "staff" ? "attack_staff_burst" : "attack_arcane_burst";
        }

        if (preset == CombatAnimationPreset.Throw) return "attack_throw";
        if (preset == CombatAnimationPreset.Bow) return "attack_bow_draw";

        // The sword's single-motion presets name its thrust and cleave.
        if (family == "sword" && preset
            is not (CombatAnimationPreset.Bow or CombatAnimationPreset.CastGuard or CombatAnimationPreset.Throw))
        {
            // Presets not listed here, such as Unarmed, fall through to the drawn or cycled style.
            switch (preset)
            {
                case CombatAnimationPreset.Cleave or CombatAnimationPreset.Plunge:
                    return "attack_sword_cleave";
                case CombatAnimationPreset.LightAttack or CombatAnimationPreset.Polearm or CombatAnimationPreset.HeavyAttack:
                    return "attack_sword_thrust";
            }
        }

        // A drawn swing names the move it drew; otherwise the family's styles cycle by
        // the actor's swing number.
        if (pick is { } drawn)
        {
            return PickMove(family, drawn);
        }

        var styles = SwingStyles(family);
        // Style is 1-based, hence the minus one. Every styles list holds at least one entry, so
        // the modulo never divides by zero.
        return styles[Style(swing, styles.Count) - 1];
    }

    /// <summary>The weapon-specific styles of a family, in cycling order; an unknown family
    /// uses the sword's.</summary>
    public static IReadOnlyList<string> SwingStyles(string family) =>
        Styles.TryGetValue(family, out var styles) ? styles : SwordStyles;

    /// <summary>The family's swing moves and their draw weights: sword's three styles
    /// outweigh its thrust and cleave, every other family's styles draw evenly.</summary>
    public static IReadOnlyList<(string Name, int Weight)> Moves(string family) =>
        family == "sword"
            ? new[] { ("attack_sword_1", 3), ("attack_sword_2", 3), ("attack_sword_3", 3), ("attack_sword_thrust", 1), ("attack_sword_cleave", 1) }
            : SwingStyles(family).Select(style => (style, 1)).ToList();

    /// <summary>
    /// Wraps any swing number, negatives included, into 1..count. With 3 styles: swing 1 → 1, swing
    /// 4 → 1, swing 0 → 3, swing -1 → 2.
    /// </summary>
    public static int Style(long swing, int count) => (int)(((swing - 1) % count + count) % count) + 1;

    /// <summary>The clips the cast, guard and throw presets name.</summary>
    public static IReadOnlyList<string> PresetClips { get; } =
        new[] { "attack_arcane_pulse", "attack_arcane_burst", "attack_guard_brace", "attack_throw" };
}
