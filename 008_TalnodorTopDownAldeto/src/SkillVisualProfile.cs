/*
 * Maps numeric skill ids to a visual family and turns a cast snapshot and a fractional render tick
 * into a progress sample for that family. It also maps a visual theme to an RGB triple. Sample
 * first rejects ticks outside the cast window and ids with no family. It then measures progress
 * over the wind-up window, from start to hit. Once an impact-state cast reaches its hit tick, it
 * measures over the impact window instead, from hit to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace Talnodor.TopDown.Aldeto;

public enum SkillVisualFamily {
    None, Blast, FireDome, FireColumn, Beam, ArcBeam, Projectile, Burst, Aura, Cleave, Guard, Seismic, Lightning, Poison, Blink, Dive, Meteors, Summon, Web
}

public static class SkillVisualProfiles {
    /// <summary>
    /// Covers 2001 through 2038 inclusive; ids in that range that Family does not list, such as
    /// 2004, map to None.
    /// </summary>
    public static IReadOnlyList<int> ShippedIds { get; } = Enumerable.Range(2001, 38).ToArray();
    public static SkillVisualFamily Family(int id) => id switch {
        2006 => SkillVisualFamily.FireDome,
        2014 => SkillVisualFamily.FireColumn,
        2003 => SkillVisualFamily.Beam,
        2008 => SkillVisualFamily.ArcBeam,
        2002 or 2007 or 2016 or 2017 or 2035 => SkillVisualFamily.Projectile,
        2010 or 2031 or 2032 or 2033 or 2034 or 2037 or 2038 => SkillVisualFamily.Burst,
        2005 => SkillVisualFamily.Aura,
        2011 => SkillVisualFamily.Cleave,
        2012 => SkillVisualFamily.Guard,
        2013 => SkillVisualFamily.Seismic,
        2015 => SkillVisualFamily.Lightning,
        2019 => SkillVisualFamily.Poison,
        2018 => SkillVisualFamily.Blink,
        2023 => SkillVisualFamily.Dive,
        2024 => SkillVisualFamily.Meteors,
        2029 or 2030 => SkillVisualFamily.Summon,
        2036 => SkillVisualFamily.Web,
        2001 or 2025 => SkillVisualFamily.Blast,
        _ => SkillVisualFamily.None,
    };
    public static SkillVisualSample? Sample(in SkillCastStateEntrySnapshot cast, float renderTick) {
        // The window is half-open: a tick equal to EndTick yields null, and an empty or inverted
        // window never samples.
        if (!float.IsFinite(renderTick) || renderTick < cast.StartTick || renderTick >= cast.EndTick || cast.EndTick <= cast.StartTick) return null;
        var family = Family(cast.SkillId);
        if (family == SkillVisualFamily.None) return null;
        bool impact = cast.State == SkillCastVisualState.Impact && renderTick >= cast.HitTick;
        // Example: start 100, hit 110, end 130. Tick 105 before impact gives (105−100)/10 = 0.5;
        // tick 120 in Impact gives (120−110)/20 = 0.5.
        int start = impact ? cast.HitTick : cast.StartTick, end = impact ? cast.EndTick : cast.HitTick;
        // Math.Max keeps the divisor at least one when both ends coincide, and the clamp holds
        // progress within zero to one, e.g. for a non-impact cast past its hit tick.
        return new SkillVisualSample(family, Math.Clamp((renderTick - start) / Math.Max(1, end - start), 0, 1), impact);
    }
    /// <summary>
    /// Any theme not listed falls back to the final triple.
    /// </summary>
    public static (byte R, byte G, byte B) Color(SkillVisualTheme theme) => theme switch {
        SkillVisualTheme.Sun => (255, 189, 77),
        SkillVisualTheme.Ice => (173, 235, 255),
        SkillVisualTheme.Poison => (158, 255, 163),
        SkillVisualTheme.Storm => (179, 255, 82),
        SkillVisualTheme.Void => (209, 143, 255),
        SkillVisualTheme.Arcane => (255, 245, 173),
        SkillVisualTheme.Astral => (158, 209, 255),
        SkillVisualTheme.Bone => (245, 255, 255),
        SkillVisualTheme.Ash => (240, 242, 250),
        SkillVisualTheme.Holy => (255, 247, 209),
        SkillVisualTheme.Venom => (199, 255, 184),
        _ => (224, 230, 235),
    };
}
