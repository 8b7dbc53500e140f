using System;
using System.Numerics;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Effect recipes for the skill-showcase demo. Layer is presentation draw
/// order: lower layers draw first. Colors are derived from the core color.
/// </summary>
internal static class GeneralEffectRecipes
{
    /// <summary>
    /// Base radius for disc emitters. Extents are fractions of it: 0.9R = 28.8, 0.7R = 22.4, and
    /// the mote radii 25.6 and 22.4 are 0.8R and 0.7R.
    /// </summary>
    const float R = 32f;
    /// <summary>
    /// Base ring size. Each Ring's from/to values are multipliers on this.
    /// </summary>
    const float RingSize = 72.72727f;
    /// <summary>
    /// Y grows downward in effect space, so -pi/2 points up. Debris gravity is +180 so it falls,
    /// and ember gravity is -80 so they rise.
    /// </summary>
    const float Up = -MathF.PI / 2f;

    /// <summary>The recipe for a catalog effect, or null.</summary>
    public static EffectDefinition? Build(string name, EffectColor core)
    {
        // 70% of the way to white. A pure red core gives (1, 0.7, 0.7).
        var bright = EffectColor.Lerp(core, new EffectColor(1f, 1f, 1f, 1f), 0.7f);
        // Darker than the core, with red kept a little more than green and blue. Alpha is forced
        // to 1 whatever the core's alpha.
        var deep = new EffectColor(core.R * 0.55f, core.G * 0.5f, core.B * 0.5f, 1f);
        // A near-neutral grey tinted only 8% by the core, so smoke reads as smoke for any skill
        // color.
        var smoke = new EffectColor(0.2f + core.R * 0.08f, 0.2f + core.G * 0.08f, 0.22f + core.B * 0.08f, 0.42f);
        // Same hue with zero alpha, so the puffs fade out without shifting color.
        var smokeClear = smoke with { A = 0f };

        // Catalog names differ from the definition ids they produce ("burst" builds
        // "skill.blast"). Any name not listed returns null. In "motes", the draw ring's from of 1
        // is above its to of 0.5, so it contracts instead of expanding. Overrides use with on the
        // helpers' specs: the cloud puffs move up to layer 1, and the embers drop velocity
        // alignment because their disc is round.
        return name switch
        {
            "spark" => new EffectDefinition(
                "spark", // a finisher's impact: flare + a few streaks
                Flash("flash", bright, core, 34f, 0.14f, 0f, 0.9f),
                Sparks("sparks", bright, core, deep, 12, 70f, 200f, 0.14f, 0.34f)),

            "burst" => new EffectDefinition(
                "skill.blast", // explosive damage at the target
                Ring("ring", core, 0.38f, 0.25f, 1.05f, 0f, 0.85f, EffectBlend.Additive),
                Flash("flash", bright, core, 74f, 0.2f, 0f, 0.9f),
                Sparks("sparks", bright, core, deep, 26, 60f, 190f, 0.22f, 0.55f),
                Puffs("smoke", smoke, smokeClear, 7, 8f, 34f, 0.5f, 0.95f, 26f)),

            "ring" => new EffectDefinition(
                "skill.guard", // a non-damaging opening
                Ring("ward", core, 0.45f, 0.8f, 1.12f, 0f, 0.6f, EffectBlend.Additive),
                Ring("pulse", bright, 0.3f, 0.55f, 1f, 0.06f, 0.5f, EffectBlend.Additive),
                Motes("motes", bright, core, 12, 25.6f, 14f, 44f, 0.5f, 0.9f)),

            "dust" => new EffectDefinition( // ground-anchored shockwave from center
                "skill.seismic",
                Ring("ring", new EffectColor(0.74f, 0.68f, 0.56f, 1f), 0.45f, 0.2f, 1.1f, peak: 0.6f, blend: EffectBlend.Opaque),
                Puffs("dust", new EffectColor(0.56f, 0.5f, 0.42f, 0.5f), new EffectColor(0.4f, 0.36f, 0.3f, 0f), 16, 40f, 130f, 0.5f, 1f, 24f) with { Drag = 3.5f },
                Sparks("debris", bright, core, deep, 14, 60f, 170f, 0.3f, 0.6f) with { Gravity = new Vector2(0f, 180f) },
                Flash("flash", core, deep, 58f, 0.16f, 0f, 0.5f)),

            "embers" => new EffectDefinition( // a rising rim ring and embers
                "skill.firedome",
                Ring("ring", core, 0.5f, 0.2f, 1f, peak: 0.85f, blend: EffectBlend.Additive),
                Ring("inner", bright, 0.34f, 0.1f, 0.72f, 0.07f, 0.85f, EffectBlend.Additive),
                Flash("flash", bright, core, 96f, 0.28f, 0f, 0.9f),
                Sparks("embers", bright, core, deep, 30, 8f, 50f, 0.5f, 1.1f) with
                {
                    Texture = "soft",
                    AlignToVelocity = false,
                    Size = new Vector2(6f, 6f),
                    Shape = EffectShape.Disc,
                    Extent = new Vector2(0.9f * R, 0f),
                    Gravity = new Vector2(0f, -80f),
                    Drag = 1.2f,
                },
                Puffs("smoke", smoke, smokeClear, 8, 6f, 26f, 0.6f, 1.1f, 30f)),

            "cloud" => new EffectDefinition( // localized field churn
                "skill.poison",
                Ring("ring", core, 0.5f, 0.5f, 1f, peak: 0.45f, blend: EffectBlend.Additive),
                Puffs("cloud", core with { A = 0.34f }, deep with { A = 0f }, 14, 4f, 22f, 0.8f, 1.5f, R) with
                {
                    Shape = EffectShape.Disc,
                    Extent = new Vector2(0.7f * R, 0f),
                    Layer = 1,
                },
                Motes("bubbles", bright, core, 12, 22.4f, 6f, 30f, 0.5f, 1.1f)),

            "motes" => new EffectDefinition( // a tight arcane engagement ring
                "skill.summon",
                Ring("ring", core, 0.6f, 0.3f, 1f, peak: 0.85f, blend: EffectBlend.Additive),
                Ring("draw", bright, 0.4f, 1f, 0.5f, 0.1f, 0.5f, EffectBlend.Additive),
                Motes("motes", bright, core, 22, 25.6f, 20f, 64f, 0.6f, 1.2f)),

            _ => null,
        };
    }

    /// <summary>A centered flash that blooms before it fades.</summary>
    static EmitterSpec Flash(string id, EffectColor from, EffectColor to, float size, float life, float delay = 0f, float peak = 0.9f) => new()
    {
        Id = id,
        Texture = "soft",
        Burst = 1,
        Delay = delay,
        LifetimeMin = life,
        LifetimeMax = life,
        Size = new Vector2(size, size),
        SizeOverLife = new EffectCurve((0f, 0.5f), (0.25f, 1f), (1f, 1.3f)),
        OpacityOverLife = new EffectCurve((0f, peak), (0.3f, peak * 0.7f), (1f, 0f)),
        ColorOverLife = new EffectColorCurve((0f, from), (1f, to)),
        Layer = 3, // on a nearer plane so it draws over an opaque burst body
        Drag = 0f,
    };

    /// <summary>One expanding ring that covers most of its growth by mid-life and
    /// fades out by the end.</summary>
    static EmitterSpec Ring(
        string id,
        EffectColor color,
        float life,
        float from,
        float to,
        float delay = 0f,
        float peak = 0.85f,
        EffectBlend blend = EffectBlend.Additive) => new()
    {
        Id = id,
        Texture = "ring",
        Burst = 1,
        Delay = delay,
        LifetimeMin = life,
        LifetimeMax = life,
        Size = new Vector2(RingSize, RingSize),
        SizeOverLife = new EffectCurve((0f, from), (0.55f, from + (to - from) * 0.85f), (1f, to)),
        OpacityOverLife = new EffectCurve((0f, peak), (0.5f, peak * 0.65f), (1f, 0f)),
        ColorOverLife = EffectColorCurve.Constant(color),
        Blend = blend,
        Layer = 1, // between the opaque body (below) and a following flare (above)
        Drag = 0f,
    };

    /// <summary>Streaks that shrink and fade from the hot through the core to the deep color.</summary>
    static EmitterSpec Sparks(string id, EffectColor hot, EffectColor core, EffectColor deep, int count, float speedMin, float speedMax, float lifeMin, float lifeMax) => new()
    {
        Id = id,
        Texture = "streak",
        Burst = count,
        LifetimeMin = lifeMin,
        LifetimeMax = lifeMax,
        SpeedMin = speedMin,
        SpeedMax = speedMax,
        Size = new Vector2(14f, 4f),
        SizeOverLife = EffectCurve.Line(1f, 0.25f),
        OpacityOverLife = new EffectCurve((0f, 1f), (0.6f, 0.8f), (1f, 0f)),
        ColorOverLife = new EffectColorCurve((0f, hot), (0.5f, core), (1f, deep)),
        Drag = 3f,
        AlignToVelocity = true,
        Layer = 2, // above the body and the smoke
    };

    /// <summary>Soft puffs that fade in, expand and dissipate below the additive
    /// bodies and sparks.</summary>
    static EmitterSpec Puffs(string id, EffectColor from, EffectColor to, int count, float speedMin, float speedMax, float lifeMin, float lifeMax, float size) => new()
    {
        Id = id,
        Texture = "soft",
        Burst = count,
        LifetimeMin = lifeMin,
        LifetimeMax = lifeMax,
        SpeedMin = speedMin,
        SpeedMax = speedMax,
        Size = new Vector2(size, size),
        SizeOverLife = EffectCurve.Line(0.7f, 1.7f),
        OpacityOverLife = new EffectCurve((0f, 0f), (0.15f, 1f), (1f, 0f)),
        ColorOverLife = new EffectColorCurve((0f, from), (1f, to)),
        Drag = 2.5f,
        Blend = EffectBlend.Opaque, // a body that graduates must occlude
        Layer = 0, // below the up-drifting additive embers and sparks
    };

    /// <summary>Slow rising mote points.</summary>
    static EmitterSpec Motes(string id, EffectColor hot, EffectColor core, int count, float radius, float speedMin, float speedMax, float lifeMin, float lifeMax) => new()
    {
        Id = id,
        Texture = "soft",
        Burst = count,
        Shape = EffectShape.Disc,
        Extent = new Vector2(radius, 0f),
        LifetimeMin = lifeMin,
        LifetimeMax = lifeMax,
        SpeedMin = speedMin,
        SpeedMax = speedMax,
        Direction = Up,
        Spread = 1.2f,
        Size = new Vector2(5f, 5f),
        SizeOverLife = EffectCurve.Line(1f, 0.3f),
        ColorOverLife = new EffectColorCurve((0f, hot), (1f, core)),
        Drag = 1f,
        Layer = 2,
    };
}
