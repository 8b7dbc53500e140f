/*
 * Turns skill presentation data into particle effects for the client. `Plan` reads a skill from
 * the presentation catalog and decides which beats it plays and for how long. The moment entry
 * points (`Impact`, `Lead`, `Flourish`, `Charge`, `Sustain`, `Trail`, `Meteor`) all pass through
 * `Get`. `Get` rounds and clamps the cast's sizes, builds a cache key from them, and under a lock
 * either returns a cached play array or builds one. It builds through a family switch: a fresh
 * `Draft` carries theme colours and size helpers, an art recipe adds rank-gated emitter layers to
 * it, and `Play` turns the draft into an effect definition with an anchor. `Named` keeps a
 * separate per-colour cache of effects built by the shared library from a server-supplied name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.UI;
using BrileTec.Shared.GameData;

namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Every effect the client draws for skills. <see cref="Named"/> serves server-supplied names
/// from the common library.
/// </summary>
public static class SkillEffectRecipes
{
    /// <summary>32 client pixels to one server metre.</summary>
    public const float NominalRadius = 32f;

    /// <summary>The declared charge become the releasing flash.</summary>
    public const float ChargeLeadSeconds = 0.6f;
    /// <summary>Cast's opening beat becomes the Cleave contact spark.</summary>
    public const float CleaveLeadSeconds = 0.22f;
    /// <summary>Stands in for <c>DurationSeconds = 0</c>, which means the server holds until told.</summary>
    public const float UntimedHoldSeconds = 2.5f;

    /// <summary>
    /// Short alias for the pixels-per-metre scale; `Draft.M` and `Draft.R` multiply every metre
    /// value by it.
    /// </summary>
    private const float P = NominalRadius;
    /// <summary>
    /// Multiplies vertical distances (heights, rise drift, upward launch, gravity), so a height
    /// given as 2 m is drawn at 1.5 m worth of pixels.
    /// </summary>
    private const float Lift = 0.75f;
    /// <summary>
    /// Upward offsets use negative y throughout these recipes, so this rotation turns a quad's +x
    /// length to point up the screen.
    /// </summary>
    private const float Up = -MathF.PI / 2;
    /// <summary>
    /// Texture names handed to emitter specs as plain strings; the renderer looks them up by these
    /// exact values.
    /// </summary>
    private const string Soft = "soft";
    private const string Ring = "ring";
    private const string Streak = "streak";
    private const string Bar = "bar";
    private const string Disc = "disc";
    private const string Arc = "arc";
    /// <summary>
    /// Short aliases for the two blend modes so the recipe argument lists stay readable.
    /// </summary>
    private const EffectBlend Add = EffectBlend.Additive;
    private const EffectBlend Over = EffectBlend.Alpha;

    /// <summary>Every name of the seven effects a server packet may carry.</summary>
    public static IReadOnlyList<string> Names { get; } =
        ["spark", "burst", "ring", "dust", "embers", "cloud", "motes"];

    /// <summary>
    /// Flat curve used as the default size-over-life and opacity-over-life wherever a recipe passes
    /// no curve.
    /// </summary>
    private static readonly EffectCurve One = EffectCurve.Constant(1f);
    /// <summary>
    /// Target of the `Hot` and `Pale` blends in `Draft`, and the opaque colour of a few fixed
    /// flashes and cores.
    /// </summary>
    private static readonly EffectColor White = new(1f, 1f, 1f, 1f);
    /// <summary>
    /// Mostly a size multiplier for soft puffs; a few recipes also use it as a plain 1.4 lifetime,
    /// delay or drag value.
    /// </summary>
    private const float Puff = 1.4f;
    //  The skills credited with reading as a place.
    private const int Explosion = 2001, FireNova = 2006, Inferno = 2014, BoltStrike = 2015, Supershock = 2025;
    //  Projectiles that draw no trail.
    private const int StormLink = 2017, WebSpit = 2035;

    /// <summary>The plan for one skill. <see cref="SkillEffectPlan.PlaysCast"/> carries only the residual timed Cast.</summary>
    public static SkillEffectPlan Plan(int skillId)
    {
        // An unknown id, or a catalog entry stored as null, yields the default plan: no cast, no
        // kickoff, zero lead and hold, no trail, no blink.
        if (!PresentationCatalog.Current.TryGetSkill(skillId, out var skill) || skill is null)
        {
            return default;
        }

        // Skills with no visual family also get the default plan, even when the catalog knows
        // them.
        var family = SkillVisualProfiles.Family(skillId);
        if (family == SkillVisualFamily.None)
        {
            return default;
        }

        // Area and Hybrid skills are treated alike. Both suppress the cast beat below.
        var area = SkillClassification.Classify(skill) is SkillCategory.Area or SkillCategory.Hybrid;

        // Area skills never play the cast. Otherwise the first id list forces it on and the second
        // forces it off. Any other id plays it unless its effect type is one of the four excluded
        // types, so a non-area Trap skill outside both lists gets false.
        bool playsCast = !area && skillId switch
        {
            2002 or 2005 or 2007 or 2010 or 2016 or 2029 or 2030 => true,
            2003 or 2004 or 2008 or 2009 or 2011 or 2012 or 2013 or 2017 or 2018 or 2019 or 2023 or 2025 or 2035 => false,
            _ => skill.EffectType is not (SkillEffectType.Transform or SkillEffectType.Trap
                or SkillEffectType.PositionSwap or SkillEffectType.ViewSwap),
        };

        // Kickoff is set for the five named ids and for any skill whose effect type is
        // `MapWideStrike`, whatever its family.
        bool kickoff = skillId is Explosion or FireNova or Inferno or BoltStrike or Supershock
            || skill.EffectType == SkillEffectType.MapWideStrike;

        //  A projectile reads as a path, not a place.
        bool trail = family == SkillVisualFamily.Projectile && skillId is not (StormLink or WebSpit);

        // Only the four standing families hold. A positive duration is capped at 30 s, so 45
        // becomes 30 and 12 stays 12. Zero or negative becomes `UntimedHoldSeconds` (2.5). Every
        // other family holds 0.
        float hold = family is SkillVisualFamily.Aura or SkillVisualFamily.Seismic or SkillVisualFamily.Guard or SkillVisualFamily.Summon
            ? skill.DurationSeconds > 0 ? MathF.Min(skill.DurationSeconds, 30f) : UntimedHoldSeconds
            : 0f;

        // Only `Cleave` gets a lead, of 0.22 s. The blink flag is false when the skill has no
        // basic form, because the null-conditional yields null, which never equals `Blink`.
        return new SkillEffectPlan(playsCast, kickoff, family == SkillVisualFamily.Cleave ? CleaveLeadSeconds : 0f, hold,
            trail, skill.BasicForm?.Behavior == SkillBasicBehavior.Blink);
    }

    /// <summary>The rank the drawing itself uses; callers report the result honestly.</summary>
    public static int DrawnRank(int castRank, int minimum) => Math.Clamp(Math.Max(castRank, minimum), 1, 4);

    /// <summary>
    /// One value per public entry point; it is part of the cache key and picks the builder inside
    /// `Get`.
    /// </summary>
    private enum Moment { Impact, Lead, Flourish, Charge, Sustain, Trail, Meteor }

    /// <summary>One evaluated, cached plan. Theme packs to 24 bits.</summary>
    private readonly record struct Key(Moment Moment, SkillVisualFamily Family, int SkillId, int Color, int Radius, int Range, int Rank, int Enlarge);

    /// <summary>
    /// Shared cache of built plays, keyed on the normalised cast. Every access happens under `lock
    /// (Built)`, and the same array instance is returned to every caller with that key.
    /// </summary>
    private static readonly Dictionary<Key, SkillEffectPlay[]> Built = new();

    /// <summary>The impact for one cast.</summary>
    public static IReadOnlyList<SkillEffectPlay> Impact(in SkillEffectCast cast) => Get(Moment.Impact, in cast);

    /// <summary>The charge-phase Cast for one skill; <see cref="SkillEffectPlan.ChargeLeadSeconds"/> is the gate.</summary>
    public static IReadOnlyList<SkillEffectPlay> Lead(in SkillEffectCast cast) => Get(Moment.Lead, in cast);

    /// <summary>The opening beat every other timed skill draws on Cast; anchored to the caster.</summary>
    public static IReadOnlyList<SkillEffectPlay> Flourish(in SkillEffectCast cast) => Get(Moment.Flourish, in cast);

    /// <summary>The release of a channel that declared a lead; anchored to the target.</summary>
    public static IReadOnlyList<SkillEffectPlay> Charge(in SkillEffectCast cast) => Get(Moment.Charge, in cast);

    /// <summary>The standing hold: aura, guard, or summon. Not a flourish, not a cast.</summary>
    public static IReadOnlyList<SkillEffectPlay> Sustain(in SkillEffectCast cast) => Get(Moment.Sustain, in cast);

    /// <summary>The trail drawn behind a projectile.</summary>
    public static EffectDefinition Trail(
        ValueTuple<byte, byte, byte> theme, int rank, float enlarge = 1f)
    {
        // The trail has no skill id, a nominal 1 m radius and no range. `BoltTrail` adds its
        // ribbon at rank 1, and rank is clamped to at least 1, so the array always holds the one
        // play indexed here.
        var cast = new SkillEffectCast(SkillVisualFamily.Projectile, 0, theme, 1f, 0f, rank, enlarge);
        return Get(Moment.Trail, in cast)[0].Effect;
    }

    /// <summary>The meteor: its fall and its blast at the target.</summary>
    public static IReadOnlyList<SkillEffectPlay> Meteor(
        ValueTuple<byte, byte, byte> theme, float radiusMetres, int rank, float enlarge = 1f)
    {
        // Range is passed as 0 and would be dropped anyway, since `Meteors` is not one of the
        // families that key on range.
        var cast = new SkillEffectCast(SkillVisualFamily.Meteors, 0, theme, radiusMetres, 0f, rank, enlarge);
        return Get(Moment.Meteor, in cast);
    }

    /// <summary>
    /// Central path for every moment: it normalises the cast, looks it up in `Built`, and builds
    /// and stores the result on a miss.
    /// </summary>
    private static SkillEffectPlay[] Get(Moment moment, in SkillEffectCast cast)
    {
        // Family `None` returns a fresh empty array without touching the cache or the lock.
        if (cast.Family == SkillVisualFamily.None)
        {
            return [];
        }

        //  Metres sent by any caller; the drawing must never see NaN or an oversized radius.
        float radiusMetres = MathF.Round(Math.Clamp(Finite(cast.RadiusMetres, 1f), 0.3f, 32f) * 4f) / 4f;

        //  Only the families that reach ahead key on range.
        var wantsRange = cast.Family is SkillVisualFamily.Projectile
            or SkillVisualFamily.Cone or SkillVisualFamily.Cleave or SkillVisualFamily.Blink
            or SkillVisualFamily.Beam or SkillVisualFamily.ArcBeam;
        // Non-finite range becomes 0, then it is clamped to 0–64 m and rounded to half metres, so
        // 7.3 becomes 7.5 (14.6 rounds to 15). Families that do not reach ahead always key on 0,
        // so range never splits their cache entries.
        float range = wantsRange ? MathF.Round(Math.Clamp(Finite(cast.RangeMetres, 0f), 0f, 64f) * 2f) / 2f : 0f;
        // Enlarge falls back to 1 when not finite, is clamped to 1–8 and snapped to quarters, so
        // 1.1 becomes 1.0 (4.4 rounds to 4) and 2.6 becomes 2.5.
        float enlarge = MathF.Round(Math.Clamp(Finite(cast.Enlarge, 1f), 1f, 8f) * 4f) / 4f;
        // Rank is pinned to the four tiers the recipes gate layers on; 0 draws as 1 and 9 as 4.
        int rank = Math.Clamp(cast.Rank, 1, 4);
        //  The kickoff casts share one family, so the id discriminates; everything else keys on family.
        bool kickoff = cast.SkillId == Supershock || cast.Family == SkillVisualFamily.Burst;
        // Sizes are stored as integers in their rounding units. A 2.6 m radius becomes 10 (2.5 m ×
        // 4), range 7.5 becomes 15, and enlarge 1.25 becomes 5. The skill id is kept only for
        // Supershock or Burst casts, because their builders read the id. Every other skill in a
        // family shares one entry per size, theme and rank.
        var key = new Key(moment, cast.Family, kickoff ? cast.SkillId : 0, Pack(cast.Theme), (int)(radiusMetres * 4), (int)(range * 2), rank, (int)(enlarge * 4));
        // The lookup and the build share one lock, so two threads asking for the same key cannot
        // both build it. The price is that building runs while other callers wait.
        lock (Built)
        {
            if (Built.TryGetValue(key, out var plays))
            {
                // A hit hands back the stored array itself, not a copy.
                return plays;
            }

            // Once 512 keys are stored, the whole cache is dropped and every later key is rebuilt
            // on demand.
            if (Built.Count >= 512)
            {
                Built.Clear();  //  Bounded before it fills; a packet caller could otherwise grow this forever.
            }

            // Builders receive the rounded and clamped values, so the drawing matches exactly what
            // the key encodes. Family, id and theme pass through unchanged.
            var held = cast with { RadiusMetres = radiusMetres, RangeMetres = range, Enlarge = enlarge, Rank = rank };
            // The built array is stored and returned in one expression. `Meteor` is the only
            // moment that falls through to the default arm.
            return Built[key] = moment switch
            {
                Moment.Impact => BuildImpact(in held),
                Moment.Lead => BuildLead(in held),
                Moment.Flourish => Play(Aura(new Draft(in held), loop: false), SkillEffectAnchor.Caster, "skill.flourish"),
                Moment.Charge => Play(NovaCharge(new Draft(in held)), SkillEffectAnchor.Target, "skill.charge"),
                Moment.Sustain => BuildSustain(in held),
                Moment.Trail => Play(BoltTrail(new Draft(in held)), SkillEffectAnchor.Caster, "skill.trail"),
                _ => BuildMeteor(in held),
            };
        }
    }

    /// <summary>
    /// Wraps one draft as a single anchored play. A draft whose rank gates left it without layers
    /// becomes an empty array rather than a play with no effect.
    /// </summary>
    private static SkillEffectPlay[] Play(Draft draft, SkillEffectAnchor at, string id, bool facing = false, float ahead = 0f)
    {
        // `Build` returns null only when the draft holds no layers.
        var effect = draft.Build(id);
        return effect is null ? [] : [new SkillEffectPlay(effect, at, facing, ahead)];
    }

    private static SkillEffectPlay[] BuildImpact(in SkillEffectCast cast)
    {
        // The effect id comes from the family name, so `Cleave` yields "skill.cleave"; some arms
        // add a suffix such as ".bolt" or ".contact".
        var id = "skill." + cast.Family.ToString().ToLowerInvariant();
        // Families without an arm here, such as `Projectile`, `Aura`, `Summon` or `Meteors`, draw
        // no impact. `Lightning` and `Poison` return two plays joined from two separate drafts.
        return cast.Family switch
        {
            SkillVisualFamily.FireDome => Play(Nova(new Draft(in cast)), SkillEffectAnchor.Target, id),
            //  Supershock at Target reads as a crater; the other Blast skills stay bursts.
            SkillVisualFamily.Blast => Play(cast.SkillId == Supershock ? AreaImpact(new Draft(in cast)) : Blast(new Draft(in cast)), SkillEffectAnchor.Target, id),
            SkillVisualFamily.Web => Play(AreaImpact(new Draft(in cast)), SkillEffectAnchor.Target, id),
            SkillVisualFamily.FireColumn => Play(InfernoColumn(new Draft(in cast)), SkillEffectAnchor.Target, id),
            SkillVisualFamily.Lightning => [.. Play(Nova(new Draft(in cast)), SkillEffectAnchor.Target, id), .. Play(Bolt(new Draft(in cast)), SkillEffectAnchor.Target, id + ".bolt")],
            SkillVisualFamily.Poison => [.. Play(Nova(new Draft(in cast)), SkillEffectAnchor.Target, id), .. Play(PoisonCloud(new Draft(in cast)), SkillEffectAnchor.Target, id + ".cloud")],
            //  Warcry: the wave is held to its own cap per skill kind.
            SkillVisualFamily.Burst => Play(Warcry(new Draft(cast with { RadiusMetres = WarcryRadius(in cast) })), SkillEffectAnchor.Caster, id),
            SkillVisualFamily.Cleave => Play(CombatHit(new Draft(in cast)), SkillEffectAnchor.Caster, id + ".contact",
                facing: true, ahead: Math.Clamp(cast.RangeMetres * 0.62f, 1.1f, 2.8f)),
            SkillVisualFamily.Beam or SkillVisualFamily.ArcBeam => Play(Beam(new Draft(in cast), cast.Family == SkillVisualFamily.ArcBeam), SkillEffectAnchor.Caster, id, facing: true),
            SkillVisualFamily.Blink => Play(Blink(new Draft(in cast)), SkillEffectAnchor.Source, id, facing: true),
            SkillVisualFamily.Dive => Play(TalonLaunch(new Draft(in cast)), SkillEffectAnchor.Caster, id),
            _ => [],
        };
    }

    /// <summary>
    /// Only `Cleave` has a lead beat: the wide sweep that the plan's 0.22 s lead comes before.
    /// </summary>
    private static SkillEffectPlay[] BuildLead(in SkillEffectCast cast) => cast.Family switch
    {
        SkillVisualFamily.Cleave => Play(WideCleave(new Draft(in cast)), SkillEffectAnchor.Caster, "skill.cleave", facing: true),
        _ => [],
    };

    /// <summary>
    /// The standing hold for the families whose plan gives a non-zero hold. `Seismic` reuses the
    /// looping aura, and summons anchor at the target while the others follow the caster.
    /// </summary>
    private static SkillEffectPlay[] BuildSustain(in SkillEffectCast cast) => cast.Family switch
    {
        SkillVisualFamily.Aura or SkillVisualFamily.Seismic => Play(Aura(new Draft(in cast), loop: true), SkillEffectAnchor.Caster, "skill.aura"),
        SkillVisualFamily.Guard => Play(Ward(new Draft(in cast)), SkillEffectAnchor.Caster, "skill.guard"),
        SkillVisualFamily.Summon => Play(Sigil(new Draft(in cast)), SkillEffectAnchor.Target, "skill.summon"),
        _ => [],
    };

    //  Two plays: the fall and the blast, both at the target.
    private static SkillEffectPlay[] BuildMeteor(in SkillEffectCast cast) =>
        [.. Play(MeteorFall(new Draft(in cast)), SkillEffectAnchor.Target, "skill.meteor"),
         .. Play(MeteorBlast(new Draft(in cast)), SkillEffectAnchor.Target, "skill.meteor.blast")];

    /// <summary>
    /// Caps the burst wave's radius by the skill's effect type, which is why `Get` keeps the skill
    /// id in the key for Burst casts.
    /// </summary>
    private static float WarcryRadius(in SkillEffectCast cast)
    {
        // Used when the catalog has no entry for the id.
        float cap = 16f;
        if (PresentationCatalog.Current.TryGetSkill(cast.SkillId, out var skill) && skill is not null)
        {
            // Warcry waves stay within 2 m, group buffs and heals within 6 m, and map-wide strikes
            // within 3 m; any other type keeps 16.
            cap = skill.EffectType switch
            {
                SkillEffectType.Warcry => 2f,
                SkillEffectType.GroupBuff or SkillEffectType.GroupHeal => 6f,
                SkillEffectType.MapWideStrike => 3f,
                _ => 16f,
            };
        }

        // Never below half a metre. A Warcry cast sent with 4 m draws at 2 m, and a 0.3 m cast of
        // any type draws at 0.5 m.
        return Math.Clamp(MathF.Max(0.5f, cast.RadiusMetres), 0.5f, cap);
    }

    /// <summary>
    /// Resolves <paramref name="name"/> to the retained effect, building it once
    /// per theme.
    /// </summary>
    public static EffectDefinition? Named(string name, (byte R, byte G, byte B) color)
    {
        // A null name throws before the lock is taken.
        ArgumentNullException.ThrowIfNull(name);
        // The colour is part of the key, so one name drawn in two themes builds and keeps two
        // definitions.
        var key = (name, Pack(color));
        // Building happens inside the lock, so concurrent first requests for one key build only
        // once.
        lock (NamedEffects)
        {
            // A null result from the library is stored too, and `TryGetValue` finds it, so a name
            // that cannot be built is asked for only once per colour.
            if (!NamedEffects.TryGetValue(key, out var definition))
            {
                // The byte colour is converted to 0–1 channels before the library sees it.
                definition = NamedEffects[key] = GeneralEffectRecipes.Build(name, Rgb(color));
            }

            // May return null; callers receive whatever the library produced for that name.
            return definition;
        }
    }

    /// <summary>
    /// Nothing in this code removes entries, so every distinct name and colour pair stays for the
    /// life of the process.
    /// </summary>
    private static readonly Dictionary<(string, int), EffectDefinition?> NamedEffects = new();

    /// <summary>
    /// Working state for one recipe build. It copies the normalised sizes and rank and derives the
    /// theme palette, offers metre-to-pixel helpers, and collects rank-gated layers until `Build`
    /// makes the definition.
    /// </summary>
    private sealed class Draft(in SkillEffectCast cast)
    {
        /// <summary>
        /// Already rounded by `Get`, so recipes never see NaN or a radius outside 0.3–32 m.
        /// </summary>
        public float Radius { get; } = cast.RadiusMetres;
        public float Range { get; } = cast.RangeMetres;
        public float Enlarge { get; } = cast.Enlarge;
        public int Rank { get; } = cast.Rank;
        /// <summary>
        /// The theme exactly as sent: each byte divided by 255, fully opaque.
        /// </summary>
        public EffectColor Core { get; } = Rgb(cast.Theme);
        /// <summary>
        /// Theme blended 70% toward white, used for the brightest start of ramps and flashes.
        /// </summary>
        public EffectColor Hot { get; } = EffectColor.Lerp(Rgb(cast.Theme), White, 0.7f);
        /// <summary>
        /// Theme blended 40% toward white, a softer highlight for rims, rings and motes.
        /// </summary>
        public EffectColor Pale { get; } = EffectColor.Lerp(Rgb(cast.Theme), White, 0.4f);
        /// <summary>
        /// A darker theme: red times 0.55, green and blue times 0.5. For theme (200, 100, 0) that
        /// gives about (0.431, 0.196, 0).
        /// </summary>
        public EffectColor Deep { get; } = new(Rgb(cast.Theme).R * 0.55f, Rgb(cast.Theme).G * 0.5f, Rgb(cast.Theme).B * 0.5f, 1);

        /// <summary>
        /// Fixed-size conversion that ignores the cast radius: 0.5 m with enlarge 2 is 0.5 × 32 × 2
        /// = 32 px.
        /// </summary>
        public float M(float metres) => metres * P * Enlarge;
        /// <summary>
        /// Size that follows the cast radius relative to enlarge, damped by weight and clamped.
        /// With radius 3, enlarge 1 and weight 1 the factor is 3, so R(1) = 96 px; weight 0.5 gives
        /// factor 2 (64 px). Radius 2 with enlarge 2 gives factor 1, because enlarge already
        /// multiplies the base.
        /// </summary>
        public float R(float metres, float weight = 1f, float min = 0.3f, float max = 9f)
            => metres * P * Enlarge * Math.Clamp(1f + (Radius / Enlarge - 1f) * weight, min, max);
        /// <summary>
        /// Three-key colour ramp: Hot at the given alpha, Core by 45% of life, then Deep fully
        /// transparent at the end.
        /// </summary>
        public EffectColorCurve Ramp(float hot, float core) => Colors((0f, A(Hot, hot)), (0.45f, A(Core, core)), (1f, A(Deep, 0)));
        private readonly List<EmitterSpec> _layers = [];
        /// <summary>
        /// A layer tagged rank n is kept only when the cast rank is at least n, so a rank-2 cast
        /// keeps rank-1 and rank-2 layers. Past 16 layers, later ones are dropped without notice.
        /// </summary>
        public void Add(int rank, EmitterSpec layer) { if (Rank >= rank && _layers.Count < 16) _layers.Add(layer); }
        /// <summary>
        /// Copies the layers into a new array, so the definition does not share the draft's list.
        /// </summary>
        public EffectDefinition? Build(string id) => _layers.Count == 0 ? null : new EffectDefinition(id, [.. _layers]);
    }

    //  ----------------------------------------------------------------- art

    private static Draft Nova(Draft d)
    {
        // Ground radius in pixels, scaled by the cast radius at full weight; the footprint, rim
        // and scorch are sized from it.
        float half = d.R(1f);
        // Rank-1 layers form the basic nova: flash, footprint, rim, thrown burst, dust front and
        // dome. Higher ranks add on top.
        d.Add(1, Flash("flash", 0, 0.32f, 0.012f, 0.18f, d.M(0.6f), A(d.Hot, 0.92f), growSeconds: 0.035f));
        // Alpha-blended ground mark on layer 0, fading from a dark brown to a faint warm tint over
        // 1.7 s.
        d.Add(1, Mark("footprint", 0f, 1.7f, 0.06f, 0.9f, 0.86f * half, new(0.16f, 0.1f, 0.06f, 0.26f), new(0.42f, 0.22f, 0.1f, 0.08f), Over));
        d.Add(1, Rim("rim", 0.02f, 0.7f, 0.025f, 0.46f, half, A(d.Pale, 0.72f)));
        // Burst puffs are thrown outward from a ring scaled by radius, rise by a lifted 1.2–1.8 m,
        // and are slowed by drag 1.3.
        d.Add(1, Thrown(Part("burst", Soft, 13, 0.03f, 0.3f, 0.6f, Sq(d.M(0.714f) * Puff), 0.43f,
            d.Ramp(0.95f, 0.6f),
            Curve((0f, 0.8f), (0.25f, 1f), (1f, 0.3f))), d.R(0.35f, 0.9f, 0.4f, 6f), d.R(1.56f, 0.9f, 0.4f, 6f), d.M(1.2f) * Lift, d.M(1.8f) * Lift, 1.3f));
        // The dust front expands radially from half a metre; its speed follows the cast radius,
        // and its size clamps to 0.5–7 times the base.
        d.Add(1, Front(Part("dustfront", Soft, 16, 0.09f, 0.5f, 0.9f, Sq(d.R(0.65f, min: 0.5f, max: 7f) * Puff), 0.46f,
            Colors((0f, new(0.72f, 0.58f, 0.45f, 0.35f)), (0.6f, new(0.45f, 0.35f, 0.28f, 0.15f)), (1f, new(0.45f, 0.35f, 0.28f, 0))),
            Curve((0f, 0.6f), (0.4f, 1f), (1f, 1.25f)), Over, 0), d.M(0.5f), d.R(1.2f, min: 0.5f, max: 7f), 1.2f));
        d.Add(1, Flash("dome", 0.02f, 0.62f, 0.04f, 0.44f, d.R(0.8f, 0.5f, 0.4f, 4f), A(d.Core, 0.30f), growSeconds: 0.1f, layer: 1));
        // Rank 2 adds velocity-aligned debris streaks that spread with the dust front and fall
        // under a lifted 3 m of gravity.
        d.Add(2, Front(Part("debris", Streak, 12, 0.06f, 0.3f, 0.55f, Line(d.R(0.16f, min: 0.5f, max: 7f), 2.4f), 0.44f,
            Colors((0f, A(d.Hot, 0.7f)), (1f, A(d.Deep, 0))), blend: Add),
            d.M(0.5f), d.R(1.2f, min: 0.5f, max: 7f), 0.9f, d.M(3f) * Lift) with { AlignToVelocity = true });
        // Rank 3 adds a spark front and a slow, alpha-blended updraft of smoke.
        d.Add(3, Front(Part("sparkfront", Soft, 11, 0.07f, 0.35f, 0.7f, Sq(d.M(0.22f)), 0.23f,
            d.Ramp(0.92f, 0.83f), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f)), blend: Add),
            d.M(0.6f), d.R(0.95f, 0.8f, 0.5f, 6f), 0, d.M(2f) * Lift));
        d.Add(3, Thrown(Part("updraft", Soft, 5, 0.22f, 0.8f, Puff, Sq(d.M(0.7f) * Puff), 0.5f,
            Colors((0f, new(0.5f, 0.42f, 0.4f, 0.28f)), (1f, new(0.5f, 0.42f, 0.4f, 0f))), blend: Over, layer: 0),
            d.R(0.2f, 0.7f, 0.5f, 4f), d.M(0.2f), d.M(0.9f) * Lift, 0, 0.8f));
        // Only rank 4 leaves a second, delayed scorch mark inside the footprint.
        d.Add(4, Mark("scorch", 0.45f, 1.3f, 0.15f, 0.6f, 0.738f * half, new(0.1f, 0.06f, 0.04f, 0.22f), new(0.35f, 0.16f, 0.07f, 0.08f), Over));
        return d;
    }

    private static Draft NovaCharge(Draft d)
    {
        // `end` is the starting radius of the converging particles, and `seconds` is the time in
        // which the indraft covers it.
        float end = d.R(1.2f, 0.8f, 0.5f, 4f), seconds = 0.65f;
        // Particles are born on an ellipse of radius `end` with a speed of end / 0.65 s, so one
        // that lives its longest 0.65 s travels exactly `end`.
        d.Add(1, Part("indraft", Soft, 20, 0, 0.4f, 0.65f, Sq(d.M(0.14f) * Puff), 0.43f,
            Colors((0f, A(d.Pale, 0.7f)), (1f, A(d.Pale, 0))), Curve((0f, 0.6f), (0.8f, 1f), (1f, 1.5f)), blend: Add) with
        { Shape = EffectShape.Circle, Extent = new Vector2(end, end * 0.9f), Radial = true, Direction = MathF.PI, Spread = 0.1f, SpeedMin = end / seconds, SpeedMax = end / seconds });
        // Streaks use end / 0.6 s to match their 0.6 s longest life, and they stretch along their
        // motion.
        d.Add(1, Part("streaks", Streak, 14, 0, 0.35f, 0.6f, Line(d.M(0.15f), 3), 0.47f,
            Colors((0f, A(d.Pale, 0.8f)), (1f, A(d.Pale, 0))), blend: Add) with
        { Shape = EffectShape.Circle, Extent = new Vector2(end * 0.96f, end * 0.96f), Radial = true, Direction = MathF.PI, Spread = 0.05f, SpeedMin = end / 0.6f, SpeedMax = end / 0.6f, AlignToVelocity = true });
        // A ring of 0.56 × the radius-scaled size, held 0.68 s with additive blend, grows from 70%
        // to full size over the first 37% of its life.
        d.Add(1, Quad("sigil", Ring, 0, 0.68f, 0.22f, 0.1f, RingSize(0.56f * d.R(1f, min: 0.3f, max: 9f)), A(d.Core, 0.62f), A(d.Pale, 0.45f), Add, 1,
            Curve((0f, 0.7f), (0.37f, 1f), (1f, 1f))));
        return d;
    }

    private static Draft Blast(Draft d)
    {
        // Blast is sharper and shorter than Nova: a white crack lasting 0.14 s, a cool-tinted
        // additive footprint, grey dust, soot and fast shards.
        float half = d.R(1f);
        d.Add(1, Flash("crack", 0, 0.14f, 0.006f, 0.075f, d.M(0.52f), A(White, 0.96f), growSeconds: 0.01f));
        d.Add(1, Mark("footprint", 0, 0.62f, 0.03f, 0.38f, 0.88f * half, new(0.62f, 0.68f, 0.92f, 0.16f), new(0.62f, 0.68f, 0.92f, 0f), Add));
        d.Add(1, Rim("rim", 0, 0.44f, 0.012f, 0.3f, half, A(d.Pale, 0.86f)));
        d.Add(1, Flash("shell", 0.008f, 0.3f, 0.012f, 0.2f, d.R(0.9f, 0.62f, 0.4f, 4.5f), A(d.Pale, 0.22f), growSeconds: 0.04f, layer: 1));
        d.Add(1, Front(Part("dustfront", Soft, 18, 0.02f, 0.32f, 0.62f, Sq(d.R(0.58f, min: 0.5f, max: 7f) * Puff), 0.45f,
            Colors((0f, new(0.7f, 0.7f, 0.72f, 0.34f)), (0.55f, new(0.46f, 0.46f, 0.5f, 0.14f)), (1f, new(0.46f, 0.46f, 0.5f, 0f))),
            Curve((0f, 0.55f), (0.4f, 1f), (1f, 1.2f)), Over, 0), d.M(0.45f), d.R(1.2f, min: 0.5f, max: 7f), 1.5f));
        // Soot is alpha-blended on layer 0, starts transparent, peaks at 30% of life and is not
        // lifted.
        d.Add(1, Thrown(Part("soot", Soft, 4, 0.06f, 0.35f, 0.75f, Sq(d.M(0.55f) * Puff), 0.5f,
            Colors((0f, new(0.05f, 0.05f, 0.06f, 0f)), (0.3f, new(0.06f, 0.06f, 0.07f, 0.5f)), (1f, new(0.06f, 0.06f, 0.07f, 0f))), blend: Over, layer: 0),
            d.R(0.2f, 0.7f, 0.4f, 3f), d.M(1f), 0, 0, 1.8f));
        // Shards fly fastest here, up to R(3.1) px/s, with strong drag 2.1 so they stop short.
        d.Add(1, Thrown(Part("shards", Streak, 20, 0, 0.16f, 0.34f, Line(d.M(0.3f), 2.8f), 0.47f,
            Colors((0f, A(d.Hot, 0.92f)), (1f, A(d.Deep, 0f)))),
            d.R(0.3f, 0.9f, 0.4f, 6f), d.R(3.1f, 0.9f, 0.4f, 6f), d.M(0.5f) * Lift, 0, 2.1f) with { AlignToVelocity = true });
        // From rank 2, a second, later rim echoes the first in the plain theme colour.
        d.Add(2, Rim("echo", 0.07f, 0.34f, 0.014f, 0.24f, half, A(d.Core, 0.42f)));
        d.Add(3, Front(Part("grit", Soft, 9, 0.05f, 0.2f, 0.42f, Sq(d.M(0.22f)), 0.23f,
            d.Ramp(0.92f, 0.83f), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f))),
            d.M(0.55f), d.R(0.95f, 0.8f, 0.5f, 6f), 0, d.M(4.5f) * Lift));
        return d;
    }

    private static Draft InfernoColumn(Draft d)
    {
        // The column, roil, soot and emberfall all scale their spread from this ground radius.
        float half = d.R(1f);
        d.Add(1, Mark("footprint", 0, 3.3f, 0.05f, 1.5f, 0.9f * half, new(0.14f, 0.08f, 0.05f, 0.3f), new(0.46f, 0.22f, 0.09f, 0.1f), Over));
        d.Add(1, Rim("rim", 0, 1.05f, 0.04f, 0.7f, half, A(d.Core, 0.78f)));
        // Column height in pixels: 3.2 m lifted, so 76.8 px at enlarge 1.
        float height = d.M(3.2f) * Lift;
        // Column width follows the radius only at weight 0.34 and is clamped to 0.5–2.6 times its
        // base, so large radii widen it only a little.
        float width = d.R(1.15f, 0.34f, 0.5f, 2.6f);
        // The quad's long side is 1.5 × height and is rotated to point up. Its centre moves half a
        // height above the anchor, and its size ramps from 20% to full in the first 17% of life.
        d.Add(1, Quad("column", Streak, 0, 0.95f, 0.02f, 0.62f, new Vector2(height * 1.5f, width), A(d.Hot, 0.88f), A(d.Deep, 0.1f), Add, 3,
            Curve((0f, 0.2f), (0.17f, 1f), (1f, 0.8f))) with { Rotation = Up, Offset = new Vector2(0, -height * 0.5f) });
        // Roiling fire is alpha-blended. It rises a lifted 4.2 m and darkens to near-black red
        // before vanishing.
        d.Add(1, Thrown(Part("roil", Soft, 24, 0, 0.5f, 1.05f, Sq(d.M(0.95f) * Puff), 0.44f,
            Colors((0f, A(d.Hot, 0.95f)), (0.45f, A(d.Core, 0.6f)), (0.78f, new(0.14f, 0.03f, 0.01f, 0.35f)), (1f, new(0.32f, 0.06f, 0.02f, 0f))),
            Curve((0f, 0.7f), (0.3f, 1f), (1f, 0.45f)), Over),
            d.R(0.6f, 0.75f, 0.5f, 4f), d.M(0.7f), d.M(4.2f) * Lift, 0, 1.1f));
        d.Add(1, Thrown(Part("soot", Soft, 10, 0.14f, 0.6f, 1.2f, Sq(d.M(0.7f) * Puff), 0.49f,
            Colors((0f, new(0.05f, 0.05f, 0.05f, 0f)), (0.25f, new(0.06f, 0.05f, 0.06f, 0.6f)), (0.75f, new(0.03f, 0.03f, 0.04f, 0.42f)), (1f, new(0.03f, 0.03f, 0.04f, 0f))),
            null, Over, 1),
            d.R(0.5f, 0.7f, 0.5f, 3.5f), d.M(0.8f), d.M(2.6f) * Lift, 0, 1.6f));
        // Embers are thrown high and pulled back by strong gravity (a lifted 11 m), so they arc
        // and fall.
        d.Add(1, Thrown(Part("emberfall", Streak, 22, 0.1f, 0.9f, 1.7f, Line(d.M(0.24f), 2.2f), 0.42f,
            Colors((0f, A(d.Hot, 0.92f)), (0.6f, A(d.Core, 0.6f)), (1f, A(d.Deep, 0f)))),
            d.R(0.7f, 0.85f, 0.5f, 6f), d.R(2.6f, 0.85f, 0.5f, 6f), d.M(8.5f) * Lift, d.M(11f) * Lift, 0.35f) with { AlignToVelocity = true });
        // From rank 2, ground flames spawn across an ellipse of 0.85 × 0.8 of the ground radius
        // and drift slowly upward.
        d.Add(2, Part("groundfire", Soft, 18, 0.16f, 0.6f, 1.3f, Sq(d.M(0.62f) * Puff), 0.48f,
            Colors((0f, A(d.Core, 0.7f)), (1f, A(d.Deep, 0f))), null, Over, 1) with
        { Shape = EffectShape.Circle, Extent = new Vector2(0.85f * half, 0.8f * half), SpeedMax = d.M(0.35f), Drift = new Vector2(0, -d.M(1.5f) * Lift), Drag = 1.3f, Upright = true });
        // A rank-3 plume of smoke starts late (0.45 s) and lingers up to 2.3 s, growing to 1.6×
        // its size.
        d.Add(3, Thrown(Part("plume", Soft, 7, 0.45f, Puff, 2.3f, Sq(d.M(1.15f) * Puff), 0.48f,
            Colors((0f, new(0.34f, 0.28f, 0.26f, 0.34f)), (1f, new(0.34f, 0.28f, 0.26f, 0f))),
            Curve((0f, 0.6f), (1f, 1.6f)), Over, 0),
            d.R(0.2f, 0.7f, 0.5f, 4f), d.M(0.3f), d.M(1.35f) * Lift, 0, 0.7f));
        // Rank 4 adds an inner scorch delayed 0.9 s.
        d.Add(4, Mark("scorch", 0.9f, 2.5f, 0.25f, 1.4f, 0.7896f * half, new(0.09f, 0.05f, 0.03f, 0.26f), new(0.34f, 0.15f, 0.06f, 0.09f), Over));
        return d;
    }

    private static Draft AreaImpact(Draft d)
    {
        // Used by Web impacts and by Supershock, so this crater look is keyed both on family and,
        // for Supershock, on its id.
        float half = d.R(1f);
        d.Add(1, Mark("footprint", 0, 1.3f, 0.06f, 0.7f, 0.84f * half, new(0.16f, 0.1f, 0.06f, 0.34f), new(0.42f, 0.22f, 0.1f, 0.1f), Over));
        d.Add(1, Front(Part("dustfront", Soft, 16, 0, 0.5f, 0.9f, Sq(d.R(0.65f, min: 0.5f, max: 7f) * Puff), 0.46f,
            Colors((0f, new(0.72f, 0.58f, 0.45f, 0.35f)), (0.6f, new(0.45f, 0.35f, 0.28f, 0.15f)), (1f, new(0.45f, 0.35f, 0.28f, 0f))),
            Curve((0f, 0.6f), (0.4f, 1f), (1f, 1.25f)), Over, 0), d.M(0.5f), d.R(1.2f, min: 0.5f, max: 7f), 1.2f));
        // The burst throw reaches R(2.2) px/s, farther than Nova's R(1.56).
        d.Add(1, Thrown(Part("burst", Soft, 22, 0, 0.3f, 0.6f, Sq(d.M(0.34f) * Puff), 0.53f,
            Colors((0f, A(d.Hot, 0.6f)), (0.4f, A(d.Core, 0.45f)), (1f, A(d.Deep, 0f))),
            Curve((0f, 0.8f), (0.25f, 1f), (1f, 0.3f))),
            d.R(0.35f, 0.9f, 0.4f, 6f), d.R(2.2f, 0.9f, 0.4f, 6f), d.M(1.3f) * Lift, d.M(1.6f) * Lift, 1.3f));
        d.Add(1, Front(Part("shock", Streak, 12, 0, 0.3f, 0.55f, Line(d.R(0.16f, min: 0.5f, max: 7f), 2.4f), 0.44f,
            Colors((0f, A(d.Hot, 0.7f)), (1f, A(d.Deep, 0f)))),
            d.M(0.5f), d.R(1.2f, min: 0.5f, max: 7f), 0.9f, d.M(3f) * Lift) with { AlignToVelocity = true });
        // Rank 2 adds a narrow rising column of streaks; rank 3 adds embers; rank 4 adds an
        // updraft and a scorch.
        d.Add(2, Thrown(Part("column", Streak, 12, 0, 0.35f, 0.7f, Line(d.M(0.09f), 3f), 0.44f,
            Colors((0f, A(d.Hot, 0.8f)), (1f, A(d.Deep, 0f)))),
            d.R(0.2f, 0.5f, 0.5f, 4f), d.M(0.25f), d.M(2.4f) * Lift, 0, 1f) with { AlignToVelocity = true });
        d.Add(3, Thrown(Part("embers", Soft, 25, 0, 0.35f, 0.8f, Sq(d.M(0.22f)), 0.23f,
            d.Ramp(0.92f, 0.83f), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f))),
            d.R(0.2f, 0.8f, 0.5f, 6f), d.R(2f, 0.8f, 0.5f, 6f), 0, d.M(2.5f) * Lift, 0.8f));
        d.Add(4, Thrown(Part("updraft", Soft, 10, 0, 0.8f, Puff, Sq(d.M(0.7f) * Puff), 0.5f,
            Colors((0f, new(0.55f, 0.45f, 0.38f, 0.28f)), (1f, new(0.55f, 0.45f, 0.38f, 0f))), null, Over, 0),
            d.R(0.2f, 0.7f, 0.5f, 4f), d.M(0.2f), d.M(0.9f) * Lift, 0, 0.8f));
        d.Add(4, Mark("scorch", 0.45f, 0.95f, 0.15f, 0.5f, 0.756f * half, new(0.1f, 0.06f, 0.04f, 0.3f), new(0.35f, 0.16f, 0.07f, 0.08f), Over));
        return d;
    }

    private static Draft Bolt(Draft d)
    {
        // Bolt length is a lifted 6.2 m, about 148.8 px at enlarge 1, drawn straight up from the
        // target.
        float length = d.M(6.2f) * Lift;
        // Each bar is rotated upright and centred half its length above the anchor. The wide dim
        // envelope sits under the bright core.
        d.Add(1, Quad("envelope", Bar, 0, 0.16f, 0.013f, 0.12f, new Vector2(length, d.M(0.24f) * 2f), A(d.Core, 0.48f), A(d.Deep, 0f), Add, 3)
            with { Rotation = Up, Offset = new Vector2(0, -length * 0.5f) });
        // The core thickens with rank: 0.1 + 0.008 × rank metres, doubled, never below 2 px. Rank
        // 4 gives 0.132 m, about 8.4 px at enlarge 1.
        d.Add(1, Quad("core", Bar, 0, 0.12f, 0.006f, 0.1f, new Vector2(length, MathF.Max(2f, d.M(0.1f + d.Rank * 0.008f) * 2f)), White, A(d.Core, 0f), Add, 4)
            with { Rotation = Up, Offset = new Vector2(0, -length * 0.5f) });
        // The endpoint flash grows with rank, (0.62 + 0.05 × rank) × 0.5 m, and is raised slightly
        // off the ground.
        d.Add(1, Flash("endpoint", 0, 0.35f, 0.04f, 0.3f, d.M((0.62f + d.Rank * 0.05f) * 0.5f), A(White, 0.92f), A(d.Deep, 0f), 0.04f)
            with { Offset = new Vector2(0, -d.M(0.28f) * Lift) });
        // The filament count grows by three per rank: 13 at rank 1, 22 at rank 4.
        d.Add(1, Thrown(Part("filaments", Streak, 10 + d.Rank * 3, 0, 0.09f, 0.24f, Line(d.M(0.16f), 2.5f), 0.38f,
            d.Ramp(1f, 0.75f), Curve((0f, 1f), (0.55f, 0.7f), (1f, 0f))),
            d.M(0.22f), d.M(1.25f), d.M(1.4f) * Lift, d.M(1.2f) * Lift, 0) with { AlignToVelocity = true });
        return d;
    }

    private static Draft PoisonCloud(Draft d)
    {
        // The poison layers keep every rank, and their particle counts grow with rank instead.
        float half = d.R(1f);
        // Gas count is 18 + 4 × rank, so 22–34 puffs, emitted across 56% of the ground radius.
        d.Add(1, Thrown(Part("gas", Soft, 18 + d.Rank * 4, 0, 0.52f, 0.9f, Sq(d.M(0.72f) * Puff), 0.47f,
            Colors((0f, A(d.Hot, 0.5f)), (0.45f, A(d.Core, 0.42f)), (1f, A(d.Deep, 0f))),
            Curve((0f, 0.45f), (0.28f, 1f), (1f, 1.15f)), Over, 1),
            0.56f * half, d.M(0.45f), d.M(0.58f) * Lift, 0, 0.6f));
        // The droplet count of 8 + 2 × rank is thrown farther and falls back under a lifted 2.1 m
        // of gravity.
        d.Add(1, Thrown(Part("droplets", Soft, 8 + d.Rank * 2, 0, 0.22f, 0.55f, Sq(d.M(0.13f)), 0.38f,
            d.Ramp(0.9f, 0.7f), Curve((0f, 1f), (1f, 0.08f))),
            0.34f * half, d.M(1.1f), d.M(0.7f) * Lift, d.M(2.1f) * Lift, 0));
        return d;
    }

    private static Draft Warcry(Draft d)
    {
        // The thump sits a lifted metre above the caster, about 24 px at enlarge 1.
        d.Add(1, Flash("thump", 0, 0.22f, 0.01f, 0.14f, d.M(0.5f), A(d.Pale, 0.8f), growSeconds: 0.02f)
            with { Offset = new Vector2(0, -d.M(1f) * Lift) });
        // The dust wave and rune front let `R` scale up to 12 times. `WarcryRadius` has already
        // capped the radius that drives them.
        d.Add(1, Front(Part("dustwave", Soft, 22, 0.07f, 0.7f, 1.2f, Sq(d.R(0.8f, 0.35f, 0.5f, 4f) * Puff), 0.5f,
            Colors((0f, new(0.6f, 0.52f, 0.48f, 0.42f)), (0.6f, new(0.4f, 0.33f, 0.3f, 0.2f)), (1f, new(0.4f, 0.33f, 0.3f, 0f))),
            Curve((0f, 0.6f), (0.4f, 1f), (1f, 1.4f)), Over, 0),
            d.M(0.6f), d.R(1.2f, 1f, 0.5f, 12f), 1f));
        d.Add(1, Front(Part("runefront", Soft, 24, 0.03f, 0.5f, 0.9f, Sq(d.R(0.32f, 0.25f, 0.5f, 3f)), 0.5f,
            Colors((0f, A(d.Pale, 0.85f)), (1f, A(d.Core, 0f)))),
            d.M(0.6f), d.R(1.2f, 1f, 0.5f, 12f), 0));
        // A violet-tinted ground crack at a fixed 1.6 m. It ignores the cast radius.
        d.Add(1, Mark("crack", 0.03f, 1f, 0.1f, 0.5f, d.M(1.6f), new(0.12f, 0.09f, 0.16f, 0.22f), new(0.45f, 0.3f, 0.6f, 0.08f), Over));
        // Risers, and the rank-4 banner, follow the caster as it moves; the wave itself stays
        // where it was cast.
        d.Add(2, Thrown(Part("risers", Soft, 6, 0, 0.6f, 1.1f, Sq(d.M(0.24f)), 0.29f,
            Colors((0f, A(d.Pale, 0.8f)), (1f, A(d.Core, 0f))), Curve((0f, 0.4f), (0.3f, 1f), (1f, 0.25f))),
            d.M(0.2f), d.M(0.52f), d.M(1.1f) * Lift, 0, 0) with { Attachment = EffectAttachment.Follow });
        d.Add(3, Front(Part("echo", Soft, 6, 0.22f, 1f, Puff, Sq(d.R(0.16f, 0.25f, 0.5f, 3f)), 0.5f,
            Colors((0f, A(d.Core, 0.5f)), (1f, A(d.Core, 0f)))),
            d.M(0.5f), d.R(1.2f, 1f, 0.5f, 12f), 0.6f));
        d.Add(3, Thrown(Part("updraft", Soft, 4, 0.25f, 0.8f, 1.3f, Sq(d.M(0.6f) * Puff), 0.5f,
            Colors((0f, new(0.45f, 0.4f, 0.42f, 0.24f)), (1f, new(0.45f, 0.4f, 0.42f, 0f))), null, Over, 0),
            d.R(0.2f, 0.5f, 0.5f, 6f), d.M(1.2f), d.M(0.7f) * Lift, 0, 0.8f));
        d.Add(4, Thrown(Part("banner", Soft, 10, 0, 0.4f, 0.8f, Sq(d.M(0.26f)), 0.46f,
            Colors((0f, A(d.Pale, 0.8f)), (1f, A(d.Deep, 0f)))),
            d.M(0.2f), d.M(0.6f), d.M(2.2f) * Lift, 0, 0) with { Attachment = EffectAttachment.Follow });
        return d;
    }

    private static Draft WideCleave(Draft d)
    {
        // Reach grows by a third of each metre of range beyond 1 and is clamped to 0.1–4. Range 4
        // gives 2, range 0 gives about 0.67, and range 64 hits 4.
        float reach = Math.Clamp(1f + (d.Range - 1f) * (1f / 3f), 0.1f, 4f);
        // Sweep span in pixels: 1.9 m times reach, so 121.6 px for reach 2 at enlarge 1.
        float span = d.M(1.9f * reach);
        // The arc quad is square, and its side is span / 0.55.
        var size = new Vector2(span / 0.55f, span / 0.55f);
        EffectColor gold = new(0.95f, 0.7f, 0.25f, 1f);
        float[] alphas = [0.65f, 0.55f, 0.45f, 0.35f];
        // Four sweeps, one per rank tier. Each starts 0.025 s after the last and is fainter (alpha
        // 0.65 down to 0.35), so higher ranks show more trailing arcs.
        for (int i = 0; i < 4; i++)
        {
            // Ids sweep0–sweep3 use the invariant culture. The quad moves half its width along +x,
            // ahead of the caster in the facing direction the play requests.
            d.Add(i + 1, Quad("sweep" + i.ToString(CultureInfo.InvariantCulture), Arc, i * 0.025f, 0.28f, 0.035f, 0.18f, size, A(gold, alphas[i]), A(gold, 0f), Add, 3,
                Curve((0f, 0.86f), (0.2f, 1f), (1f, 1.04f))) with { Offset = new Vector2(size.X * 0.5f, 0) });
        }

        // Rank 3 adds a dust rectangle and edge streaks placed at distances that scale with reach,
        // so they line up with the arc.
        d.Add(3, Part("dust", Soft, 19, 0, 0.25f, 0.6f, Sq(d.M(0.35f) * Puff), 0.34f,
            Colors((0f, new(0.32f, 0.25f, 0.16f, 0.18f)), (1f, new(0.32f, 0.25f, 0.16f, 0f))),
            Curve((0f, 0.35f), (0.45f, 1f), (1f, 1.25f)), Over, 0) with
        { Shape = EffectShape.Rectangle, Extent = new Vector2(d.M(0.6f * reach), d.M(2.4f * reach)), Offset = new Vector2(d.M(1.5f * reach), 0), SpeedMax = d.M(0.58f), Drag = 3f });
        d.Add(3, Part("edge-streaks", Streak, 16, 0, 0.15f, 0.25f, Line(d.M(0.05f), 4f), 0.5f,
            Embers(), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f))) with
        {
            Shape = EffectShape.Rectangle, Extent = new Vector2(d.M(0.4f * reach), d.M(2.6f * reach)), Offset = new Vector2(d.M(1.9f * reach), 0),
            Direction = 0, Spread = 1.2f, SpeedMin = d.M(1.5f), SpeedMax = d.M(3f), Gravity = new Vector2(0, d.M(1.4f) * Lift), AlignToVelocity = true, Upright = true,
        });
        // Rank 4 lays a dark, alpha-blended scuff of the same arc shape on the ground layer.
        d.Add(4, Quad("scuff", Arc, 0.05f, 0.5f, 0.03f, 0.3f, size, new(0.18f, 0.12f, 0.06f, 0.24f), new(0.18f, 0.12f, 0.06f, 0f), Over, 0)
            with { Offset = new Vector2(size.X * 0.5f, 0) });
        return d;
    }

    private static Draft CombatHit(Draft d)
    {
        // The contact spark uses a fixed warm colour rather than the theme. It lasts 0.18 s and is
        // placed `ahead` of the caster by `BuildImpact`.
        d.Add(1, Quad("contact", Streak, 0, 0.18f, 0.012f, 0.12f, new Vector2(d.M(0.65f) * 2f, d.M(0.12f) * 3f), new(1f, 0.95f, 0.72f, 0.7f), new(1f, 0.95f, 0.72f, 0f), Add, 3));
        // Sparks use the fixed ember palette; rank 3 adds dust and rank 4 adds a flare and shards.
        d.Add(1, Thrown(Part("sparks", Soft, 32, 0, 0.22f, 0.9f, Sq(d.M(0.22f)), 0.23f,
            Embers(), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f))),
            d.M(0.2f), d.M(0.95f), d.M(1.8f) * Lift, d.M(1.4f) * Lift, 0));
        d.Add(3, Thrown(Part("dust", Soft, 14, 0, 0.35f, 0.9f, Sq(d.M(1.2f) * Puff), 0.28f,
            Colors((0f, new(0.42f, 0.36f, 0.3f, 0.2f)), (1f, new(0.42f, 0.36f, 0.3f, 0f))),
            Curve((0f, 0.35f), (0.45f, 1f), (1f, 1.25f)), Over, 0),
            d.M(0.2f), d.M(0.58f), d.M(0.45f) * Lift, 0, 0));
        d.Add(4, Thrown(Part("flare", Soft, 5, 0, 0.2f, 0.35f, Sq(d.M(0.26f) * Puff), 0.54f,
            Colors((0f, new(1f, 0.95f, 0.8f, 0.95f)), (1f, new(1f, 0.95f, 0.8f, 0f)))),
            d.M(0.2f), d.M(0.3f), 0, 0, 0));
        d.Add(4, Thrown(Part("shards", Streak, 16, 0, 0.25f, 0.55f, Line(d.M(0.22f), 2.2f), 0.23f,
            Embers(), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f))),
            d.M(0.2f), d.M(1.8f), d.M(1.2f) * Lift, d.M(4f) * Lift, 0) with { AlignToVelocity = true });
        return d;
    }

    private static Draft Beam(Draft d, bool arc)
    {
        // Beam length comes from range clamped to 0.5–24 m, so a zero range still draws a 16 px
        // beam at enlarge 1.
        float length = d.M(Math.Clamp(d.Range, 0.5f, 24f));
        // Every beam piece is raised a lifted 1.1 m, about 26.4 px, except the smoke and scorch,
        // which sit on the ground at the far end.
        float lift = d.M(1.1f) * Lift;
        var mid = new Vector2(length * 0.5f, -lift);
        var end = new Vector2(length, -lift);
        // An arc beam fades in faster (0.005 s against 0.012 s). The core is never thinner than 3
        // px.
        d.Add(1, Quad("core", Bar, 0, 0.46f, arc ? 0.005f : 0.012f, 0.12f, new Vector2(length, MathF.Max(3f, d.M(0.3016f) * 2f)), A(d.Hot, 0.9f), A(d.Core, 0f), Add, 4,
            Curve((0f, 0.6f), (0.1f, 1f), (0.74f, 1f), (1f, 0.4f))) with { Offset = mid });
        d.Add(1, Quad("glow", Bar, 0, 0.48f, 0.025f, 0.23f, new Vector2(length, d.M(0.46f) * 2.4f), A(d.Core, 0.27f), A(d.Deep, 0f), Add, 3) with { Offset = mid });
        // Only the muzzle puff follows the caster; the rest of the beam stays where it was drawn.
        d.Add(1, Part("muzzle", Soft, 6, 0, 0.15f, 0.3f, Sq(d.M(0.24f) * Puff), 0.5f,
            Colors((0f, A(d.Hot, 0.9f)), (1f, A(d.Core, 0f)))) with
        { Offset = new Vector2(0, -lift), SpeedMax = d.M(0.4f), Attachment = EffectAttachment.Follow });
        d.Add(1, Part("impact", Soft, 6, 0, 0.2f, 0.35f, Sq(d.M(0.3f) * Puff), 0.5f,
            Colors((0f, A(d.Hot, 0.9f)), (1f, A(d.Core, 0f)))) with
        { Offset = end, SpeedMax = d.M(0.6f) });
        d.Add(1, Part("burn-smoke", Soft, 3, 0.05f, 0.3f, 0.52f, Sq(d.M(0.34f) * Puff), 0.41f,
            Colors((0f, new(0.3f, 0.26f, 0.26f, 0f)), (0.3f, new(0.24f, 0.21f, 0.21f, 0.34f)), (1f, new(0.24f, 0.21f, 0.21f, 0f))),
            Curve((0f, 0.5f), (1f, 1.35f)), Over, 0) with
        { Offset = new Vector2(length, 0), SpeedMax = d.M(0.35f), Drift = new Vector2(0, -d.M(0.85f) * Lift), Drag = 1.2f, Upright = true });
        d.Add(1, Mark("scorch", 0.04f, 0.5f, 0.05f, 0.3f, d.M(0.399f), new(0.32f, 0.22f, 0.16f, 0.55f), new(0.7f, 0.62f, 0.55f, 0.15f), Over)
            with { Offset = new Vector2(length, 0) });
        // Arc beams use 14 stretched streaks, plain beams 10 soft oval puffs. Both spawn along the
        // beam line and race forward along it.
        d.Add(1, Part("streaks", arc ? Streak : Soft, arc ? 14 : 10, 0, 0.15f, 0.3f,
            arc ? Line(d.M(0.14f), 2f) : new Vector2(d.M(0.14f) * 2f * Puff, d.M(0.14f) * Puff), 0.43f,
            Colors((0f, A(d.Hot, 0.85f)), (1f, A(d.Core, 0f)))) with
        { Shape = EffectShape.Line, Extent = new Vector2(length, 0), Offset = mid, Direction = 0, Spread = 0.1f, SpeedMin = d.M(7.5f), SpeedMax = d.M(10.5f), AlignToVelocity = true });
        d.Add(3, Quad("afterglow", Bar, 0.16f, 0.28f, 0.03f, 0.18f, new Vector2(length, MathF.Max(2f, d.M(0.12f) * 2f)), A(d.Core, 0.12f), A(d.Core, 0f), Add, 3) with { Offset = mid });
        // From rank 3, side arcs spawn along the line and spread a full half-turn around the
        // perpendicular.
        d.Add(3, Part("sidearcs", Soft, 4, 0, 0.15f, 0.25f, Sq(d.M(0.2f)), 0.5f,
            Colors((0f, A(d.Core, 0.7f)), (1f, A(d.Deep, 0f)))) with
        { Shape = EffectShape.Line, Extent = new Vector2(length, 0), Offset = mid, Direction = MathF.PI / 2, Spread = MathF.PI, SpeedMax = d.M(1.2f) });
        d.Add(4, Part("endflare", Soft, 4, 0, 0.12f, 0.22f, Sq(d.M(0.38f) * Puff), 0.58f,
            Colors((0f, A(d.Hot, 0.9f)), (1f, A(d.Core, 0f)))) with
        { Offset = end, SpeedMax = d.M(0.3f) });
        return d;
    }

    private static Draft Blink(Draft d)
    {
        // Blink length is range clamped to 1–12 m, anchored at the source and facing the
        // destination.
        float length = d.M(Math.Clamp(d.Range, 1f, 12f));
        float lift = d.M(0.95f) * Lift;
        var mid = new Vector2(length * 0.5f, -lift);
        var end = new Vector2(length, -lift);
        // A source flash, a thin path core and glow, and a flash and burst at the arrival point
        // all appear at rank 1.
        d.Add(1, Flash("source-shell", 0, 0.2f, 0.008f, 0.16f, d.M(0.38f), A(d.Core, 0.44f), growSeconds: 0.025f)
            with { Offset = new Vector2(0, -lift) });
        d.Add(1, Thrown(Part("source-motes", Soft, 18, 0, 0.1f, 0.22f, Sq(d.M(0.25f)), 0.52f,
            Colors((0f, A(d.Pale, 0.92f)), (1f, A(d.Core, 0f)))),
            d.M(0.2f), d.M(0.25f), d.M(0.6f) * Lift, 0, 0));
        d.Add(1, Quad("path-core", Bar, 0, 0.12f, 0.004f, 0.095f, new Vector2(length, MathF.Max(3f, d.M(0.18f) * 2f)), A(d.Core, 0.84f), A(d.Core, 0f), Add, 4) with { Offset = mid });
        d.Add(1, Quad("path-glow", Bar, 0, 0.16f, 0.006f, 0.13f, new Vector2(length, d.M(0.32f) * 2.4f), A(d.Deep, 0.48f), A(d.Deep, 0f), Add, 3) with { Offset = mid });
        d.Add(1, Part("path-streak", Soft, 24, 0, 0.1f, 0.22f, Sq(d.M(0.2f) * Puff), 0.5f,
            Colors((0f, A(d.Core, 0.86f)), (1f, A(d.Core, 0f))), Curve((0f, 0.8f), (0.35f, 1f), (1f, 0.15f))) with
        { Shape = EffectShape.Line, Extent = new Vector2(length, 0), Offset = mid, SpeedMax = d.M(0.18f) });
        d.Add(1, Flash("arrival-shell", 0, 0.3f, 0.008f, 0.24f, d.M(0.28f), A(d.Core, 0.48f), growSeconds: 0.045f) with { Offset = end });
        d.Add(1, Thrown(Part("arrival", Soft, 24, 0, 0.18f, 0.3f, Sq(d.M(0.52f) * Puff), 0.46f,
            Colors((0f, A(d.Pale, 0.9f)), (0.5f, A(d.Core, 0.55f)), (1f, A(d.Deep, 0f)))),
            d.M(0.2f), d.M(0.9f), d.M(0.7f) * Lift, 0, Puff) with { Offset = new Vector2(length, -d.M(0.85f) * Lift) });
        // From rank 2, a dimmer echo bar sits 0.07 m above the main path.
        d.Add(2, Quad("path-echo", Bar, 0.025f, 0.15f, 0.008f, 0.12f, new Vector2(length, MathF.Max(2f, d.M(0.08f) * 2f)), A(d.Deep, 0.28f), A(d.Deep, 0f), Add, 3)
            with { Offset = new Vector2(length * 0.5f, -lift - d.M(0.07f)) });
        d.Add(3, Part("filaments", Soft, 8, 0, 0.12f, 0.25f, Sq(d.M(0.1f)), 0.4f,
            Colors((0f, A(d.Core, 0.64f)), (1f, A(d.Core, 0f))), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f))) with
        { Shape = EffectShape.Line, Extent = new Vector2(length, 0), Offset = mid, SpeedMax = d.M(0.35f), Gravity = new Vector2(0, d.M(1.4f) * Lift), Upright = true });
        // Rank 4 rings the arrival point with a rim of 0.9 m.
        d.Add(4, Rim("arrival-echo", 0.05f, 0.3f, 0.02f, 0.24f, d.M(0.9f), A(d.Core, 0.32f)) with { Offset = new Vector2(length, 0) });
        return d;
    }

    private static Draft TalonLaunch(Draft d)
    {
        // A short additive mark at the launch point, plus dust and upward streaks. Rank 3 adds a
        // raised afterimage.
        d.Add(1, Mark("kickoff", 0, 0.24f, 0.01f, 0.16f, d.M(0.85f), A(d.Core, 0.5f), A(d.Core, 0f), Add));
        d.Add(1, Thrown(Part("dust", Soft, 14, 0.02f, 0.3f, 0.6f, Sq(d.M(0.34f) * Puff), 0.47f,
            Colors((0f, new(0.42f, 0.38f, 0.44f, 0.3f)), (1f, new(0.42f, 0.38f, 0.44f, 0f))),
            Curve((0f, 0.35f), (0.45f, 1f), (1f, 1.25f)), Over, 0),
            d.M(0.2f), d.M(1.5f), d.M(0.35f) * Lift, 0, 0));
        d.Add(1, Thrown(Part("streaks", Streak, 14, 0.01f, 0.2f, 0.42f, Line(d.M(0.2f), 2.6f), 0.4f,
            Colors((0f, A(d.Pale, 0.8f)), (1f, A(d.Deep, 0f)))),
            d.M(0.2f), d.M(0.5f), d.M(3.4f) * Lift, 0, 1.1f) with { AlignToVelocity = true });
        d.Add(3, Flash("afterimage", 0.05f, 0.34f, 0.02f, 0.28f, d.M(0.5f), A(d.Deep, 0.22f), growSeconds: 0.02f, layer: 1)
            with { Offset = new Vector2(0, -d.M(0.9f) * Lift) });
        return d;
    }

    private static Draft Aura(Draft d, bool loop)
    {
        // Looping sustains emit and hold for 600 s, long enough to outlast the 30 s cap on hold in
        // `Plan`. The one-shot flourish emits for 1.2 s and holds its rings 1.8 s.
        float emit = loop ? 600f : 1.2f;
        float hold = loop ? 600f : 1.8f;
        var follow = EffectAttachment.Follow;
        // Both rings and every particle stream follow the caster.
        d.Add(1, Quad("sigil", Ring, 0.05f, hold, 0.5f, 0.6f, RingSize(d.M(0.738f)), A(d.Pale, loop ? 0.7f : 0.82f), A(d.Deep, 0.12f), Add, 1)
            with { Attachment = follow });
        d.Add(1, Quad("sigil-inner", Ring, 0.05f, hold, 0.5f, 0.6f, RingSize(d.M(0.504f)), A(d.Pale, 0.4f), A(d.Deep, 0.08f), Add, 1)
            with { Attachment = follow });
        // Orbit motes spawn on an ellipse with radial motion turned a quarter-turn, and they are
        // drawn smaller when looping.
        d.Add(1, Rate("orbit", 6f, emit, 1.2f, 2.2f, Sq(d.M(loop ? 0.13f : 0.18f) * Puff), 0.45f,
            Colors((0f, A(d.Hot, 0.55f)), (0.1f, A(d.Hot, 0.9f)), (0.78f, A(d.Deep, 0.32f)), (1f, A(d.Deep, 0f)))) with
        { Shape = EffectShape.Circle, Extent = new Vector2(d.M(0.62f), d.M(0.5f)), Radial = true, Direction = MathF.PI / 2, Spread = 0.2f, SpeedMin = d.M(0.2f), SpeedMax = d.M(0.4f), Attachment = follow });
        // A flourish releases risers faster (5/s against 2/s) but nearly stops their sideways
        // speed.
        d.Add(1, Rate("rise", loop ? 2f : 5f, emit, 1f, 1.8f, Sq(d.M(0.24f) * Puff), 0.29f,
            Colors((0f, A(d.Hot, 0.5f)), (0.12f, A(d.Hot, 0.8f)), (0.78f, A(d.Deep, 0.28f)), (1f, A(d.Deep, 0f))),
            Curve((0f, 0.4f), (0.3f, 1f), (1f, 0.25f))) with
        { Shape = EffectShape.Circle, Extent = new Vector2(d.M(0.2f), 0), SpeedMax = d.M(loop ? 0.52f : 0.08f), Drift = new Vector2(0, -d.M(0.55f) * Lift), Upright = true, Attachment = follow });
        // Rank 3 adds rune motes and rank 4 a crest, both on the same long emit window.
        d.Add(3, Rate("runes", 2f, emit, 0.7f, 1.2f, Sq(d.M(0.14f)), 0.5f,
            Colors((0f, A(d.Pale, 0.35f)), (0.1f, A(d.Hot, 0.6f)), (0.78f, A(d.Deep, 0.25f)), (1f, A(d.Deep, 0f)))) with
        { Shape = EffectShape.Circle, Extent = new Vector2(d.M(0.8f), d.M(0.76f)), Drift = new Vector2(0, -d.M(0.2f) * Lift), Upright = true, Attachment = follow });
        d.Add(4, Rate("crest", 1.5f, emit, 0.9f, 1.3f, Sq(d.M(0.16f)), 0.56f,
            Colors((0f, A(d.Pale, 0.35f)), (0.1f, A(d.Hot, 0.55f)), (0.78f, A(d.Deep, 0.22f)), (1f, A(d.Deep, 0f)))) with
        { Shape = EffectShape.Circle, Extent = new Vector2(d.M(0.55f), d.M(0.52f)), Drift = new Vector2(0, -d.M(0.55f) * Lift), Upright = true, Attachment = follow });
        return d;
    }

    private static Draft Ward(Draft d)
    {
        var follow = EffectAttachment.Follow;
        // The ward uses fixed blue colours and ignores the theme.
        EffectColor dome = new(0.34f, 0.74f, 1f, 1f);
        EffectColor light = new(0.5f, 0.8f, 1f, 1f);
        EffectColor deep = new(0.15f, 0.3f, 0.9f, 1f);
        // The dome ring holds 600 s and follows the caster. The activation front is a one-time
        // burst.
        d.Add(1, Quad("dome", Ring, 0.15f, 600f, 0.35f, 0.55f, RingSize(d.M(1.15f)), A(dome, 0.55f), A(dome, 0.3f), Add, 1)
            with { Attachment = follow });
        d.Add(1, Front(Part("activation", Soft, 14, 0, 0.5f, 0.9f, Sq(d.M(0.2f)), 0.5f,
            Colors((0f, A(light, 0.7f)), (0.5f, new(0.32f, 0.57f, 0.95f, 0.35f)), (1f, A(deep, 0f)))),
            d.M(0.2f), d.M(1.2f), 0));
        d.Add(1, Rate("motes", 2.5f, 600f, 1f, 2f, Sq(d.M(0.24f)), 0.29f,
            Colors((0f, new(0.45f, 0.75f, 1f, 0.5f)), (0.5f, new(0.33f, 0.59f, 1f, 0.25f)), (1f, new(0.2f, 0.4f, 1f, 0f))),
            Curve((0f, 0.4f), (0.3f, 1f), (1f, 0.25f))) with
        { Shape = EffectShape.Circle, Extent = new Vector2(d.M(0.9f), 0), SpeedMax = d.M(0.52f), Drift = new Vector2(0, -d.M(0.35f) * Lift), Upright = true, Attachment = follow });
        return d;
    }

    private static Draft Sigil(Draft d)
    {
        // Sizes come from the cast radius, and nothing is attached, so the sigil stays at the
        // target point.
        float half = d.R(1f);
        d.Add(1, Quad("rune", Ring, 0, 600f, 0.8f, 0.8f, RingSize(0.82f * half), A(d.Pale, 0.8f), A(d.Deep, 0.1f), Add, 1));
        d.Add(1, Quad("rune-inner", Ring, 0, 600f, 0.8f, 0.8f, RingSize(0.56f * half), A(d.Pale, 0.4f), A(d.Deep, 0.06f), Add, 1));
        d.Add(1, Rate("twinkle", 5f, 600f, 1f, 1.8f, Sq(d.M(0.14f)), 0.43f,
            Colors((0f, A(d.Pale, 0.8f)), (1f, A(d.Core, 0f)))) with
        { Shape = EffectShape.Circle, Extent = new Vector2(0.8f * half, 0), SpeedMax = d.M(0.06f), Drift = new Vector2(0, -d.M(0.5f) * Lift), Upright = true });
        d.Add(2, Rate("pulse", 1.5f, 600f, 1.2f, 1.6f, Sq(d.M(0.14f)), 0.5f,
            Colors((0f, A(d.Pale, 0.45f)), (1f, A(d.Core, 0f)))) with
        { Shape = EffectShape.Circle, Extent = new Vector2(0.7f * half, 0.66f * half), Drift = new Vector2(0, -d.M(0.25f) * Lift), Upright = true });
        // The rank-3 orbiters swap the `Rate` default texture for streaks and move in radial
        // motion turned a quarter-turn.
        d.Add(3, Rate("orbiters", 3f, 600f, Puff, 2.2f, Line(d.M(0.12f), 3f), 0.5f,
            Colors((0f, A(d.Pale, 0.6f)), (1f, A(d.Pale, 0f)))) with
        { Texture = Streak, Shape = EffectShape.Circle, Extent = new Vector2(0.8f * half, 0.76f * half), Radial = true, Direction = MathF.PI / 2, Spread = 0.1f, SpeedMin = d.M(0.3f), SpeedMax = d.M(0.5f), AlignToVelocity = true });
        return d;
    }

    private static Draft BoltTrail(Draft d)
    {
        // Every trail layer emits for 6 s at fixed rates; the 45/s ribbon is the only layer at
        // rank 1.
        d.Add(1, Rate("ribbon", 45f, 6f, 0.35f, 0.45f, new Vector2(d.M(1.5f), d.M(0.16f) * Puff), 1f,
            Colors((0f, A(d.Pale, 0.8f)), (1f, A(d.Core, 0f))), Curve((0f, 1f), (1f, 0.7f))) with
        { Texture = Streak, SpeedMax = d.M(0.02f) });
        d.Add(2, Rate("sparks", 10f, 6f, 0.25f, 0.5f, Sq(d.M(0.22f)), 0.23f,
            d.Ramp(0.92f, 0.83f), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f))) with
        { SpeedMax = d.M(0.95f), Gravity = new Vector2(0, d.M(0.5f) * Lift), Drag = 1.2f, Upright = true });
        d.Add(3, Rate("glints", 5f, 6f, 0.3f, 0.5f, Sq(d.M(0.1f)), 0.5f,
            Colors((0f, A(d.Hot, 0.6f)), (1f, A(d.Hot, 0f)))) with
        { SpeedMax = d.M(0.1f) });
        // The rank-4 braid is a thinner, hotter copy of the ribbon.
        d.Add(4, Rate("braid", 45f, 6f, 0.35f, 0.45f, new Vector2(d.M(1.5f), d.M(0.075f) * Puff), 1f,
            Colors((0f, A(d.Hot, 0.5f)), (1f, A(d.Hot, 0f))), Curve((0f, 1f), (1f, 0.7f))) with
        { Texture = Streak, SpeedMax = d.M(0.02f) });
        return d;
    }

    private static Draft MeteorFall(Draft d)
    {
        // The fall starts a lifted 6.93 m up, about 166.3 px at enlarge 1.
        float height = d.M(6.93f) * Lift;
        // Horizontal offset of the start: 1.05 m, about 33.6 px, to the left of the target.
        float lean = d.M(1.05f);
        var start = new Vector2(-lean, -height);
        // Unit direction from the start point back to the target at the origin.
        var heading = Vector2.Normalize(-start);
        float angle = MathF.Atan2(heading.Y, heading.X);
        // Speed that covers the fall in 0.5 s. At enlarge 1 the path is about 169.7 px long, so
        // about 339 px/s, matching the 0.5 s delay on the blast layers.
        float speed = start.Length() / 0.5f;
        // The id here is the streak texture name, and the texture is Bar. The quad spans the whole
        // path, is centred at its midpoint and is rotated along it.
        d.Add(1, Quad(Streak, Bar, 0, 0.5f, 0.03f, 0.28f, new Vector2(start.Length(), MathF.Max(3f, d.M(0.12f) * 2f)), A(d.Core, 0.85f), A(d.Deep, 0.08f), Add, 3)
            with { Rotation = angle, Offset = start * 0.5f });
        // The head is released at the start along the fall angle, at 0.9–1.05 of the path speed,
        // and is alpha-blended.
        d.Add(1, Rate("head", 44f, 0.5f, 0.28f, 0.5f, Sq(d.M(0.5f) * Puff), 0.44f,
            Colors((0f, A(d.Hot, 0.95f)), (1f, A(d.Deep, 0f))), Curve((0f, 0.9f), (1f, 0.4f))) with
        { Offset = start, Direction = angle, Spread = 0.08f, SpeedMin = speed * 0.9f, SpeedMax = speed * 1.05f, Blend = Over });
        // Tail sparks share the start and angle but move slower and spread wider, so they lag
        // behind the head.
        d.Add(1, Rate("tail", 50f, 0.5f, 0.3f, 0.7f, Sq(d.M(0.22f)), 0.23f,
            d.Ramp(0.92f, 0.83f), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f))) with
        { Offset = start, Direction = angle, Spread = 0.3f, SpeedMin = speed * 0.6f, SpeedMax = speed });
        // The ground scorch is at least 0.6 m and otherwise 0.86 of the radius-scaled size. It
        // appears at 0.5 s.
        d.Add(1, Mark("scorch", 0.5f, 1.15f, 0.08f, 0.8f, MathF.Max(d.M(0.6f), d.R(1f) * 0.86f), new(0.3f, 0.18f, 0.1f, 0.8f), new(0.6f, 0.5f, 0.42f, 0.35f), Over));
        // Rank 4 adds a heavy rim, also timed to the 0.5 s landing.
        d.Add(4, Rim("heavy-ring", 0.5f, 0.32f, 0.02f, 0.2f, d.R(1f), A(d.Core, 0.72f)));
        return d;
    }

    private static Draft MeteorBlast(Draft d)
    {
        // Every blast layer is delayed to at least 0.5 s, when the fall reaches the target. The
        // flash ignores the theme and fades to orange.
        d.Add(1, Flash("flash", 0.5f, 0.16f, 0.008f, 0.1f, d.M(1.5f) * 0.5f, new EffectColor(1f, 1f, 1f, 0.95f), new EffectColor(1f, 0.55f, 0.15f, 0.05f), 0.01f)
            with { Offset = new Vector2(0, -d.M(0.55f) * Lift) });
        d.Add(1, Thrown(Part("fireball", Soft, 17, 0.5f, 0.35f, 0.85f, Sq(d.M(0.62f) * Puff), 0.45f,
            Colors((0f, new(1f, 0.96f, 0.74f, 0.95f)), (0.18f, new(1f, 0.72f, 0.2f, 0.95f)), (0.42f, new(1f, 0.42f, 0.08f, 0.88f)),
                (0.68f, new(0.62f, 0.1f, 0.02f, 0.7f)), (0.88f, new(0.16f, 0.03f, 0.01f, 0.4f)), (1f, new(0.16f, 0.03f, 0.01f, 0f))),
            Curve((0f, 0.6f), (0.3f, 1.2f), (1f, 0.3f)), Over),
            d.M(0.2f), d.M(2.2f), d.M(0.6f) * Lift, 0, 1.6f));
        d.Add(1, Thrown(Part("debris", Soft, 19, 0.5f, 0.5f, Puff, Sq(d.M(0.22f)), 0.23f,
            Embers(), Curve((0f, 0.55f), (0.22f, 1f), (1f, 0.12f))),
            d.M(0.2f), d.M(2.6f), d.M(2.2f) * Lift, d.M(3.2f) * Lift, 0));
        d.Add(1, Thrown(Part("glints", Streak, 6, 0.5f, 0.1f, 0.28f, Line(d.M(0.14f), 2.2f), 0.43f,
            Colors((0f, new(1f, 1f, 0.85f, 1f)), (0.5f, new(1f, 0.6f, 0.2f, 0.8f)), (1f, new(1f, 0.6f, 0.2f, 0f)))),
            d.M(0.2f), d.M(2.8f), 0, d.M(5f) * Lift, 0) with { AlignToVelocity = true });
        d.Add(1, Mark("pressure-rim", 0.5f, 0.26f, 0.012f, 0.2f, d.M(0.736f), new(1f, 0.58f, 0.18f, 0.16f), new(0.45f, 0.07f, 0.02f, 0f), Add));
        d.Add(1, Mark("pressure-floor", 0.52f, 0.74f, 0.04f, 0.48f, d.M(1.548f), new(0.26f, 0.09f, 0.03f, 0.3f), new(0.05f, 0.01f, 0.01f, 0.07f), Over));
        // Smoke starts at 0.85 s and lingers up to 2.4 s, rising a lifted 1.1 m.
        d.Add(1, Thrown(Part("smoke", Soft, 19, 0.85f, 1.2f, 2.4f, Sq(d.M(1.2f) * Puff), 0.28f,
            Colors((0f, new(0.62f, 0.48f, 0.52f, 0f)), (0.22f, new(0.58f, 0.44f, 0.48f, 0.55f)), (0.6f, new(0.3f, 0.24f, 0.27f, 0.45f)), (1f, new(0.3f, 0.24f, 0.27f, 0f))),
            Curve((0f, 0.35f), (0.45f, 1f), (1f, 1.25f)), Over, 0),
            d.M(0.2f), d.M(0.58f), d.M(1.1f) * Lift, 0, 0));
        d.Add(1, Thrown(Part("shadowchunks", Soft, 7, 0.62f, 0.5f, 1.1f, Sq(d.M(0.65f) * Puff), 0.46f,
            Colors((0f, new(0.05f, 0.05f, 0.05f, 0f)), (0.25f, new(0.06f, 0.05f, 0.06f, 0.62f)), (0.75f, new(0.03f, 0.03f, 0.04f, 0.45f)), (1f, new(0.03f, 0.03f, 0.04f, 0f))),
            null, Over, 1),
            d.M(0.2f), d.M(1.4f), 0, 0, 2f));
        // Dark chunks on layer 2 are thrown up a lifted 3.2 m and pulled down hard by gravity (a
        // lifted 7 m).
        d.Add(1, Thrown(Part("chunks", Streak, 5, 0.5f, 0.6f, 1.3f, Line(d.M(0.2f), 1.6f), 0.4f,
            Colors((0f, new(0.1f, 0.07f, 0.05f, 0.9f)), (0.6f, new(0.03f, 0.03f, 0.02f, 0.85f)), (1f, new(0.02f, 0.02f, 0.02f, 0f))),
            null, Over, 2),
            d.M(0.2f), d.M(2.4f), d.M(3.2f) * Lift, d.M(7f) * Lift, 0) with { AlignToVelocity = true });
        d.Add(1, Mark("scorch", 0.6f, 2.6f, 0.15f, 1.2f, d.M(0.903f), new(0.35f, 0.2f, 0.12f, 0.8f), new(0.7f, 0.6f, 0.5f, 0.3f), Over));
        return d;
    }

    // ---------------------------------------------------------------- helpers

    private static EmitterSpec Quad(string id, string texture, float delay, float seconds, float fadeIn, float fadeOut,
        Vector2 size, EffectColor from, EffectColor to, EffectBlend blend, int layer, EffectCurve? grow = null)
    {
        // Fade-in as a fraction of life, kept between 0.00001 and 0.45. For 0.28 s with a 0.035 s
        // fade-in, p = 0.125.
        float p = Math.Clamp(fadeIn / seconds, 0.00001f, 0.45f);
        // Start of the fade-out, kept above p so the opacity keys always increase. With a 0.18 s
        // fade-out of 0.28 s, q is about 0.357.
        float q = Math.Clamp(1f - fadeOut / seconds, p + 1e-5f, 0.99999f);
        // A quad is a single particle with a fixed lifetime. Opacity rises 0→1 by p, holds until
        // q, then falls to 0.
        return new()
        {
            Id = id,
            Texture = texture,
            Burst = 1,
            Delay = delay,
            LifetimeMin = seconds,
            LifetimeMax = seconds,
            Size = size,
            SizeOverLife = grow ?? One,
            OpacityOverLife = Curve((0f, 0f), (p, 1f), (q, 1f), (1f, 0f)),
            ColorOverLife = Colors((0f, from), (1f, to)),
            Blend = blend,
            Layer = layer,
            Drag = 0,
        };
    }

    private static EmitterSpec Flash(string id, float delay, float seconds, float fadeIn, float fadeOut, float radius, EffectColor from,
        EffectColor? to = null, float growSeconds = 0.03f, int layer = 3)
    {
        // Grow fraction clamped to 0.02–0.4; hold clamped to stay after it. A 0.32 s flash growing
        // for 0.035 s gives g ≈ 0.109 and hold ≈ 0.4375.
        float g = Math.Clamp(growSeconds / seconds, 0.02f, 0.4f), hold = Math.Clamp(1f - fadeOut / seconds, g + 0.01f, 0.98f);
        // A soft, additive quad 2.2 times the radius across. With no end colour it fades to
        // transparent in its own colour, and it shrinks to half size by the end.
        return Quad(id, Soft, delay, seconds, fadeIn, fadeOut, Sq(radius * 2.2f), from, to ?? A(from, 0f),
            EffectBlend.Additive, layer, Curve((0f, 0.3f), (g, 1), (hold, 1), (1f, 0.5f)));
    }

    /// <summary>
    /// A ring sprite that fades to half its starting alpha, grows from 60% to full in its first
    /// quarter of life, and sits on layer 1.
    /// </summary>
    private static EmitterSpec Rim(string id, float delay, float seconds, float fadeIn, float fadeOut, float radius, EffectColor color)
        => Quad(id, Ring, delay, seconds, fadeIn, fadeOut, RingSize(radius), color, A(color, color.A * 0.5f), EffectBlend.Additive, 1,
            Curve((0f, 0.6f), (0.1f, 0.96f), (0.25f, 1f), (1f, 1f)));

    /// <summary>
    /// A disc on ground layer 0 whose side is 2 × radius / 0.9, so a 20 px radius gives a 44.4 px
    /// square. The default blend is alpha.
    /// </summary>
    private static EmitterSpec Mark(string id, float delay, float seconds, float fadeIn, float fadeOut, float radius, EffectColor from, EffectColor to, EffectBlend blend = EffectBlend.Alpha)
        => Quad(id, Disc, delay, seconds, fadeIn, fadeOut, Sq(2f * radius / 0.9f), from, to, blend, 0);

    /// <summary>
    /// A one-time burst of `count` particles with random lifetimes. Opacity stays flat, so any
    /// fading comes from the alpha in the colour curve.
    /// </summary>
    private static EmitterSpec Part(string id, string texture, int count, float delay, float lifeMin, float lifeMax,
        Vector2 size, float floor, EffectColorCurve colors, EffectCurve? grow = null, EffectBlend blend = EffectBlend.Additive, int layer = 2)
        => new()
        {
            Id = id,
            Texture = texture,
            Burst = count,
            Delay = delay,
            LifetimeMin = lifeMin,
            LifetimeMax = lifeMax,
            Size = size,
            SizeFloor = floor,
            ColorOverLife = colors,
            OpacityOverLife = One,
            SizeOverLife = grow ?? One,
            Blend = blend,
            Layer = layer,
            Drag = 0,
        };

    /// <summary>
    /// A continuous emitter at `perSecond` for `seconds`, with a soft texture, additive blend and
    /// layer 2. Callers override these with `with`.
    /// </summary>
    private static EmitterSpec Rate(string id, float perSecond, float seconds, float lifeMin, float lifeMax,
        Vector2 size, float floor, EffectColorCurve colors, EffectCurve? grow = null) => new()
        {
            Id = id,
            Texture = Soft,
            Rate = perSecond,
            Duration = seconds,
            LifetimeMin = lifeMin,
            LifetimeMax = lifeMax,
            Size = size,
            SizeFloor = floor,
            ColorOverLife = colors,
            OpacityOverLife = One,
            SizeOverLife = grow ?? One,
            Blend = EffectBlend.Additive,
            Layer = 2,
            Drag = 0,
        };

    /// <summary>
    /// Thrown particles spawn on a ring of radius `emit`, in any direction, at 20–100% of `across`.
    /// They drift up by `up` and are pulled down by `gravity`.
    /// </summary>
    private static EmitterSpec Thrown(this EmitterSpec spec, float emit, float across, float up, float gravity, float drag)
        => spec with
        {
            Shape = EffectShape.Circle,
            Extent = new Vector2(emit, 0),
            SpeedMin = across * 0.2f,
            SpeedMax = across,
            Spread = MathF.PI * 2f,
            Drift = new Vector2(0, -up),
            Gravity = new Vector2(0, gravity),
            Drag = drag,
            Upright = true,
        };

    /// <summary>
    /// Front particles spawn on a ring and move outward at 85–100% of `speed` within a 0.3 spread.
    /// </summary>
    private static EmitterSpec Front(this EmitterSpec spec, float emit, float speed, float drag, float gravity = 0)
        => spec with
        {
            Shape = EffectShape.Circle,
            Extent = new Vector2(emit, 0),
            Radial = true,
            Direction = 0,
            Spread = 0.3f,
            SpeedMin = speed * 0.85f,
            SpeedMax = speed,
            Drag = drag,
            Gravity = new Vector2(0, gravity),
            Upright = true,
        };

    /// <summary>
    /// Fixed palette from pale yellow to deep red, fully transparent at the end. `alpha` scales
    /// every key except the last.
    /// </summary>
    private static EffectColorCurve Embers(float alpha = 1f) => Colors(
        (0, new(1, 0.98f, 0.85f, 0.92f * alpha)),
        (0.25f, new(1, 0.82f, 0.4f, 0.92f * alpha)),
        (0.5f, new(1, 0.5f, 0.13f, 0.83f * alpha)),
        (0.75f, new(0.7f, 0.17f, 0.04f, 0.46f * alpha)),
        (1, new(0.25f, 0.03f, 0.01f, 0)));

    private static EffectColorCurve Colors(params (float Time, EffectColor Color)[] keys) => new(keys);

    private static EffectCurve Curve(params (float Time, float Value)[] keys) => new(keys);

    /// <summary>
    /// Square size helper for round sprites.
    /// </summary>
    private static Vector2 Sq(float size) => new(size, size);

    /// <summary>
    /// Stretched sprite: length is size × stretch × 1.6 (at least 3 px), thickness is size × 0.7
    /// (at least 1.5 px). For size 9.6 and stretch 2.8 that is about 43 × 6.7.
    /// </summary>
    private static Vector2 Line(float size, float stretch) => new(MathF.Max(3f, size * stretch * 1.6f), MathF.Max(1.5f, size * 0.7f));

    /// <summary>
    /// Square side 2 × radius / 0.88, so a 44 px radius gives 100 px.
    /// </summary>
    private static Vector2 RingSize(float radius) => Sq(2f * radius / 0.88f);

    private static EffectColor A(this EffectColor color, float alpha)
    {
        // Copies the colour with a new alpha clamped to 0–1; the colour channels stay as they are.
        return color with { A = Math.Clamp(alpha, 0, 1) };
    }

    /// <summary>
    /// NaN and either infinity fall back; any finite value, however large, passes through for the
    /// caller to clamp.
    /// </summary>
    private static float Finite(float value, float fallback) => float.IsFinite(value) ? value : fallback;

    /// <summary>
    /// Packs the three bytes into 24 bits for the cache keys: (255, 128, 0) becomes 16711680 +
    /// 32768 + 0 = 16744448.
    /// </summary>
    private static int Pack((byte R, byte G, byte B) c) => (c.R << 16) | (c.G << 8) | c.B;

    /// <summary>
    /// Byte channels become 0–1 floats, with alpha always 1.
    /// </summary>
    private static EffectColor Rgb((byte R, byte G, byte B) c)
        => new(c.R / 255f, c.G / 255f, c.B / 255f, 1);
}
