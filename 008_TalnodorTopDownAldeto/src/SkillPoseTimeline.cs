/*
 * Converts skill casts into animation clips, swing stages and effect families for rendering,
 * reading skill metadata from PresentationCatalog.Current on each call. SkillPoseTimeline picks a
 * clip from the skill's pose and splits the cast into windup, strike and recovery, and RenderTick
 * supplies the fractional tick the samplers take. SkillVisualProfiles maps a skill's presentation
 * family onto a visual family by enum name, measures progress before and after impact, and gives
 * each theme a colour. Both samplers return null when the tick falls outside the cast or the skill
 * has no mapping.
 */
using Talnodor.TopDown.Core;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talnodor.TopDown.Aldeto;

/// <summary>Presentation fields sampled from a skill cast: the clip to play and the swing stage within it.</summary>
public readonly record struct SkillPoseSample(ClipChoice Clip, SwingSample Swing);

/// <summary>Maps shipped C# skill data and cast ticks to pure-gameplay sword presentation. Missing or stale data is inactive.</summary>
public static class SkillPoseTimeline
{
    /// <summary>
    /// Lists, in ascending order, the ids of catalog skills that have a pose; a fresh array is
    /// built on each access.
    /// </summary>
    public static IReadOnlyList<int> SkillIds => PresentationCatalog.Current.Skills.Values
        .Where(skill => skill.Presentation.Pose != SkillPoseKind.None)
        .Select(skill => skill.Id)
        .Order()
        .ToArray();

    /// <summary>
    /// Moves from the smaller of previous and current toward current by alpha clamped to 0..1,
    /// reading NaN or infinite alpha as 0. Example: previous 10, current 12, alpha 0.25 gives 10.5;
    /// a null or larger previous gives current.
    /// </summary>
    public static float RenderTick(int current, int? previous, float alpha) => Math.Min(previous ?? current, current) + (current - Math.Min(previous ?? current, current)) * Math.Clamp(float.IsFinite(alpha) ? alpha : 0f, 0f, 1f);
    public static string? ClipFor(int skillId) => PresentationCatalog.Current.TryGetSkill(skillId, out var skill) ? ClipFor(skill.Presentation.Pose) : null;
    private static string? ClipFor(SkillPoseKind pose) => pose switch
    {
        SkillPoseKind.SkillWeaponSwap => "skill_weapon_swap", SkillPoseKind.SkillTaunt => "skill_taunt", SkillPoseKind.AttackSwordCleave => "attack_sword_cleave", SkillPoseKind.AttackGuardBrace => "attack_guard_brace",
        SkillPoseKind.SkillSeismic => "skill_seismic", SkillPoseKind.AttackBowDraw => "attack_bow_draw", SkillPoseKind.SkillBlink => "skill_blink", SkillPoseKind.AttackArcanePulse => "attack_arcane_pulse", SkillPoseKind.AttackArcaneBurst => "attack_arcane_burst", _ => null
    };

    /// <summary>Samples windup/strike/recovery; a bow draw fills over the whole windup. Identifiers use a castId domain disjoint from melee attack ids.</summary>
    public static SkillPoseSample? Sample(int skillId, int castId, int startTick, int hitTick, int endTick, float renderTick)
    {
        var clip = ClipFor(skillId);
        if (clip is null || !float.IsFinite(renderTick) || endTick < startTick || renderTick < startTick || renderTick > endTick) return null;
        // Clamping keeps the hit inside the cast, so frames is never negative.
        hitTick = Math.Clamp(hitTick, startTick, endTick);
        var frames = hitTick - startTick;
        if (PresentationCatalog.Current.TryGetSkill(skillId, out var shippedSkill) && shippedSkill.Presentation.Pose == SkillPoseKind.AttackBowDraw)
        {
            var stage = renderTick < hitTick ? SwingStage.Windup : renderTick <= hitTick ? SwingStage.Strike : SwingStage.Recovery;
            // Divisors of at least 1 prevent division by zero when the windup or the recovery is
            // empty.
            float progress = stage == SwingStage.Windup ? (renderTick - startTick) / Math.Max(1f, frames) : stage == SwingStage.Strike ? 1f : (renderTick - hitTick) / Math.Max(1, endTick - hitTick);
            return new(new(clip, "idle", Gait: null, float.NaN), new(long.MinValue + castId, stage, Math.Clamp(progress, 0f, 1f)));
        }
        const float StrikeFraction = 0.6f; SwingStage stageChosen; float progressChosen;
        // The strike begins 60% of the way through the windup. Example: start 10, hit 20, end 30
        // gives strikeStart 16; tick 13 is windup 0.5, tick 18 is strike 0.5 and tick 25 is
        // recovery 0.5.
        var strikeStart = startTick + frames * StrikeFraction;
        // With no windup, the strike start equals the hit, so a tick at the start shows strike at
        // 1. Skills flagged HoldAtImpact report strike at 1 throughout recovery instead of
        // advancing.
        if (renderTick < strikeStart) { stageChosen = SwingStage.Windup; progressChosen = (renderTick - startTick) / Math.Max(0.001f, strikeStart - startTick); }
        else if (renderTick <= hitTick) { stageChosen = SwingStage.Strike; progressChosen = frames <= 0 ? 1f : (renderTick - strikeStart) / Math.Max(0.001f, hitTick - strikeStart); }
        else { stageChosen = SwingStage.Recovery; progressChosen = (renderTick - hitTick) / Math.Max(1, endTick - hitTick); if (PresentationCatalog.Current.TryGetSkill(skillId, out var skill) && skill.Presentation.HoldAtImpact) { stageChosen = SwingStage.Strike; progressChosen = 1f; } }
        return new(new(clip, "idle", Gait: null, float.NaN), new(long.MinValue + castId, stageChosen, Math.Clamp(progressChosen, 0f, 1f)));
    }
}

public readonly record struct SkillVisualSample(SkillVisualFamily Family, float Progress, bool Impact);

public static class SkillVisualProfiles
{
    /// <summary>
    /// Pairs enum values by name, so a presentation family with no same-named visual family maps to
    /// None. The table is built once from the enums, not from the catalog.
    /// </summary>
    private static readonly IReadOnlyDictionary<SkillPresentationFamily, SkillVisualFamily> Families = Enum.GetValues<SkillPresentationFamily>().ToDictionary(value => value, value => Enum.TryParse(value.ToString(), out SkillVisualFamily family) ? family : SkillVisualFamily.None);
    public static IReadOnlyList<int> ShippedIds => PresentationCatalog.Current.Skills.Keys.Order().ToArray();
    /// <summary>Resolve a family solely from C# presentation metadata. A stale authority identifier deliberately returns None with no fallback.</summary>
    public static SkillVisualFamily Family(int id) => PresentationCatalog.Current.TryGetSkill(id, out var skill) ? Families.GetValueOrDefault(skill.Presentation.Family) : SkillVisualFamily.None;
    /// <summary>Pure active-window sampler. Progress runs from zero to one before impact and again after it; the end tick is exclusive.</summary>
    public static SkillVisualSample? Sample(in SkillCastStateEntrySnapshot cast, float renderTick)
    {
        // The sampled window is [StartTick, EndTick), so a cast with no length never samples.
        if (!float.IsFinite(renderTick) || renderTick < cast.StartTick || renderTick >= cast.EndTick || cast.EndTick <= cast.StartTick) return null;
        var family = Family(cast.SkillId); if (family == SkillVisualFamily.None) return null;
        // Impact requires an Active cast at or past the hit; otherwise progress keeps measuring
        // start to hit and stays at 1 after it. Example: start 0, hit 4, end 10, tick 7 gives
        // impact progress 0.5 when Active, and 1 otherwise.
        bool impact = cast.State == SkillCastVisualState.Active && renderTick >= cast.HitTick;
        int start = impact ? cast.HitTick : cast.StartTick, end = impact ? cast.EndTick : cast.HitTick;
        return new(family, Math.Clamp((renderTick - start) / Math.Max(1, end - start), 0f, 1f), impact);
    }
    /// <summary>
    /// Themes without an entry fall back to the final neutral tint.
    /// </summary>
    public static (byte R, byte G, byte B) Color(SkillVisualTheme theme) => theme switch
    {
        SkillVisualTheme.FlameSweep => (255,189,77), SkillVisualTheme.IciclePush => (173,235,255), SkillVisualTheme.ThornHop => (158,255,163), SkillVisualTheme.PoisonBurst => (179,255,82),
        SkillVisualTheme.TwilightBlink => (209,143,255), SkillVisualTheme.ArcaneArrow => (255,245,173), SkillVisualTheme.Judgment => (245,255,255), SkillVisualTheme.ShadowVanish => (158,209,255),
        SkillVisualTheme.ShieldWall => (240,242,250), SkillVisualTheme.Taunt => (255,247,209), SkillVisualTheme.Heal => (199,255,184), _ => (224,230,235)
    };
}
