using System.Numerics;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Aldeto;
using TalvoVia;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Snapshot;
using SFML.Graphics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Plays skill effects from the snapshot timeline. Each cast moment plays once. Held effects follow
/// their owners' rendered position, and meteor rains burst when they strike.
/// </summary>
public sealed class SkillEffectLayer : IDisposable
{
    /// <summary>
    /// Grace windows are in ticks. At 50 ticks per second, 6 ticks is 0.12 s.
    /// </summary>
    public const int ImpactGraceTicks = 6;
    public const int ChargeGraceTicks = 10;
    public const int MeteorGraceTicks = 15;
    /// <summary>The smallest effect radius drawn once the display is scaled up.</summary>
    public const float ReadableRadiusMetres = 1.2f;
    /// <summary>Canonical effect radius at the 32-pixel unit, unchanged by display scale.</summary>
    private const float UnitRadius = 32f;
    /// <summary>Largest effect radius in metres.</summary>
    private const float EffectBound = 32f;
    /// <summary>Simulation ticks per second.</summary>
    private const float TicksPerSecond = 50f;

    /// <summary>
    /// The values must stay within 0..3, because Key packs four moments per cast. A fifth moment
    /// would share a key with the next cast.
    /// </summary>
    private enum Moment { Flourish, Charge, Lead, Impact }

    private readonly EffectWorld _world = new(2048, 96);
    private readonly EffectRenderer _renderer = new();
    private readonly HashSet<long> _played = [];
    private readonly HashSet<long> _visible = [];
    private readonly Dictionary<int, SkillEffectPlan> _plans = [];
    private readonly Dictionary<int, (EffectHandle Handle, ActorKey? Owner, float Expire)> _held = [];
    private readonly Dictionary<int, int> _meteors = [];
    private readonly Dictionary<int, (EffectHandle Handle, long Frame)> _trails = [];
    /// <summary>Theme for a live cast, for its trailing shots.</summary>
    private readonly Dictionary<(int Caster, int Skill), (SkillVisualTheme Theme, int Rank)> _casts = [];
    private readonly List<int> _ended = [];
    /// <summary>Effects that travel with an actor, optionally at its rendered weapon head.</summary>
    private readonly List<(EffectHandle Handle, ActorKey Owner, float Flatness, bool AtHead)> _carried = [];
    private long _epoch = -1;
    private float _lastSeconds = -1;
    private PresentationSample _frame;
    private long _frameIndex;

    /// <summary>Display magnification used to keep effects readable.</summary>
    public float DisplayScale { get; set; } = 1;
    /// <summary>Display scale clamped to 1..8; 1 when it is not finite.</summary>
    private float Boost => float.IsFinite(DisplayScale) ? Math.Clamp(DisplayScale, 1, 8) : 1;
    /// <summary>Drawn rank for a cast level, no lower than the minimum.</summary>
    private int Rank(int cast) => SkillEffectRecipes.DrawnRank(cast, MinimumRank);
    /// <summary>Lowest rank any effect is drawn at.</summary>
    public int MinimumRank { get; set; }
    /// <summary>The caster's weapon tip this render frame, supplied by the host. Null or non-finite falls back to the body.</summary>
    public Func<ActorKey, RenderedWeaponTip?>? WeaponTip { get; set; }
    /// <summary>Effect events that played at the rendered weapon head.</summary>
    public int AtWeaponHead { get; private set; }
    /// <summary>Maps world metres to screen pixels.</summary>
    public WorldProjection Projection { get; }
    /// <summary>Effect scale for one metre at the current projection.</summary>
    private float PixelScale => Projection.PixelsPerMetre / UnitRadius;

    public SkillEffectLayer(WorldProjection? projection = null) =>
        Projection = projection ?? new WorldProjection(32f);

    /// <summary>Total effects started. Counts the flourish burst.</summary>
    public int Played { get; private set; }
    /// <summary>Impact bursts started. Flourish does not count.</summary>
    public int Impacts { get; private set; }
    public int ActiveParticles => _world.ActiveParticles;
    public long RequestedParticles => _world.Requested;
    public long DroppedParticles => _world.Dropped;
    public long DroppedEffects => _world.DroppedEffects;

    /// <summary>
    /// A one-shot effect at a world position in metres. <paramref name="rotation"/> is in radians.
    /// </summary>
    public EffectHandle Play(string name, float x, float z, (byte R, byte G, byte B) color,
        float radiusMetres = 1f, float rotation = 0f, uint seed = 1)
    {
        EffectDefinition? effect = SkillEffectRecipes.Named(name, color);
        if (effect is null) return default;
        Played++;
        return _world.Play(effect, seed, new EffectAnchor(Pixels(x, z), rotation, Scale(radiusMetres)));
    }

    /// <summary>
    /// An effect carried by an actor, so it follows them as they move. Nothing is played when they are
    /// not in the frame (absent or dead).
    /// </summary>
    public EffectHandle PlayOn(ActorKey unit, string name, (byte R, byte G, byte B) color,
        float radiusMetres = 1f, uint seed = 1)
    {
        PresentationSample? frame = _frame;
        // No frame exists before the first Draw, so nothing is played then.
        if (frame is null || !Place(frame, unit, out Vector2 pixels)) return default;
        EffectDefinition? effect = SkillEffectRecipes.Named(name, color);
        if (effect is null) return default;
        float flatness = Scale(radiusMetres);
        EffectHandle handle = _world.Play(effect, seed, new EffectAnchor(pixels, 0, flatness));
        if (handle.IsNone) return default;
        // Only a started effect is carried, so Draw never moves a missing handle.
        _carried.Add((handle, unit, flatness, false));
        Played++;
        return handle;
    }

    public bool Move(EffectHandle handle, float x, float z, float radiusMetres = 1f, float rotation = 0f) =>
        _world.Move(handle, new EffectAnchor(Pixels(x, z), rotation, Scale(radiusMetres)));

    public bool Stop(EffectHandle handle, float fadeSeconds = .15f) =>
        _world.Stop(handle, EffectStop.LetFinish, fadeSeconds);

    /// <summary>Places a projectile's trail this frame. A trail not placed for a frame is stopped.</summary>
    public void TrailAt(int projectileId, Vector2 pixels, Vector2 flight, int sourceSkillId, int sourceEntityId)
    {
        if (!float.IsFinite(pixels.X) || !float.IsFinite(pixels.Y)) return;
        float angle = float.IsFinite(flight.X) && float.IsFinite(flight.Y) && flight.LengthSquared() > 1e-6f
            ? MathF.Atan2(flight.Y, flight.X) : 0;
        // Trails use the plain projection scale, with no readable floor.
        EffectAnchor anchor = new(pixels, angle, PixelScale);
        // A known trail is moved and stamped even when no cast is recorded any more.
        if (_trails.TryGetValue(projectileId, out (EffectHandle Handle, long) existing))
        {
            _world.Move(existing.Handle, anchor);
            _trails[projectileId] = (existing.Handle, _frameIndex);
            return;
        }
        // A new trail starts only for a trail plan whose caster and skill were seen casting.
        if (sourceSkillId <= 0 || !Plan(sourceSkillId).Trail) return;
        if (!_casts.TryGetValue((sourceEntityId, sourceSkillId), out var cast)) return;
        EffectHandle handle = _world.Play(SkillEffectRecipes.Trail(SkillVisualProfiles.Color(cast.Theme), Rank(cast.Rank), Boost),
            Seed(projectileId, 41), anchor);
        if (handle.IsNone) return;
        _trails[projectileId] = (handle, _frameIndex);
        Played++;
    }

    /// <summary>
    /// Advances effects by the timeline's frame seconds and draws them. Time holds still while the
    /// frame is stalled, and an epoch change resets every effect.
    /// </summary>
    public void Draw(Game game, SnapshotTimeline timeline, bool skills = true)
    {
        PresentationSample? frame = timeline.FrameSample;
        if (frame is null) return;
        // An epoch change clears every effect and key, and sets _lastSeconds to -1 so the next
        // step is 0.
        if (_epoch != timeline.Epoch)
        {
            _world.Reset();
            _played.Clear();
            _held.Clear();
            _carried.Clear(); _meteors.Clear();
            _trails.Clear();
            _casts.Clear();
            Impacts = Played = 0;
            _lastSeconds = -1;
            AtWeaponHead = 0;
            _epoch = timeline.Epoch;
        }
        _frame = frame;
        float seconds = timeline.FrameSeconds;
        // The first frame after a reset, and any stalled frame, advance by 0. Otherwise the step
        // is clamped to 0..0.1 s, so a backwards clock gives 0, and 1.5 s followed by 2.0 s
        // advances only 0.1 s.
        float delta = _lastSeconds < 0 || frame.Stalled ? 0 : Math.Clamp(seconds - _lastSeconds, 0, .1f);
        _lastSeconds = seconds;
        // The loop walks backwards because RemoveAt shifts later entries.
        for (int i = _carried.Count - 1; i >= 0; i--)
        {
            (EffectHandle handle, ActorKey owner, float flatness, bool atHead) = _carried[i];
            if (!_world.IsAlive(handle)) { _carried.RemoveAt(i); continue; }
            if (Place(frame, owner, out Vector2 pixels))
            {
                // The effect follows the weapon tip only when a staff tip is rendered, otherwise
                // the body.
                if (atHead && WeaponTip?.Invoke(owner) is { Family: "staff" } tip) pixels = tip.Screen;
                _world.Move(handle, new EffectAnchor(pixels, 0, flatness));
            }
            else { _world.Stop(handle, EffectStop.Immediate, .2f); _carried.RemoveAt(i); }
        }
        // Trails kept within one frame of the current index survive. With _frameIndex at 10, a
        // trail stamped 9 stays and one stamped 8 is stopped. Ids are gathered first because the
        // dictionary cannot change while it is enumerated.
        _ended.Clear();
        foreach (var (id, (handle, last)) in _trails)
            if (last < _frameIndex - 1)
                _ended.Add(id);
        foreach (int id in _ended)
        { _world.Stop(_trails[id].Handle, EffectStop.Immediate, .2f); _trails.Remove(id);
        }
        // This is bumped after the sweep, so TrailAt calls made before the next Draw stamp the new
        // index.
        _frameIndex++;
        WorldStateSnapshot snapshot = frame.State;
        _visible.Clear();
        // With skills off, no key is marked visible, so the intersect below drops every played
        // moment key.
        foreach (SkillCastStateEntrySnapshot cast in skills ? timeline.Skills.Visible(frame.Tick) : [])
        {
            if (SkillVisualProfiles.Sample(cast, frame.Tick) is not { } sample) continue;
            SkillEffectPlan plan = Plan(cast.SkillId);
            // Remembers the latest theme and rank per caster and skill, since only TrailAt starts
            // trails from it. The entries are cleared only on an epoch change.
            if (plan.Trail) _casts[(cast.CasterEntityId, cast.SkillId)] = (cast.Theme, cast.Level);
            Vector2? caster = Caster(snapshot, frame, cast);
            float ticksToHit = cast.HitTick - frame.Tick;
            float ticksSinceStart = frame.Tick - cast.StartTick;
            bool moving = (cast.Flags & (byte)SkillCastFlags.MovementFlag) != 0;
            // A moving cast that is not a powered basic glides. It skips wind-ups and held
            // effects, and it plays its impact only as a beam.
            bool glide = moving && !plan.PoweredBasic;
            if (!sample.Impact)
            {
                if (!glide) // Wind-up moments are skipped while gliding.
                {
                    // Once runs before the grace check, so a flourish first seen more than 10
                    // ticks into the cast spends its key and never plays.
                    if (plan.Flourish && Once(cast, Moment.Flourish) && ticksSinceStart <= ChargeGraceTicks)
                        StartFlourish(cast, sample.Family, snapshot, caster);
                    // Due is tested before Once, so the charge key is only spent inside its
                    // window.
                    if (plan.Charge && Due(ticksToHit, ticksSinceStart, .6f) && Once(cast, Moment.Charge))
                        Start(SkillEffectRecipes.Charge(Request(cast, sample.Family)), cast, caster, 13);
                    if (plan.LeadSeconds > 0 && Due(ticksToHit, ticksSinceStart, plan.LeadSeconds) && Once(cast, Moment.Lead))
                        Start(SkillEffectRecipes.Lead(Request(cast, sample.Family)), cast, caster, 29);
                }
            }
            else
            {
                // Wind-up moments are spent once the hit arrives, so they never play after it.
                Once(cast, Moment.Flourish);
                Once(cast, Moment.Charge);
                Once(cast, Moment.Lead);
                if (!glide || (cast.Flags & (byte)SkillCastFlags.BeamFlag) != 0)
                {
                    Vector2? impactAt = caster;
                    // Melee impacts play at the rendered weapon head when there is one.
                    if (sample.Family is SkillVisualFamily.SingleArcMelee or SkillVisualFamily.DualArcMelee
                        && WeaponHead(snapshot, cast.CasterEntityId, moving) is { } head) impactAt = head;
                    // Once comes first, so an impact found more than 6 ticks after the hit spends
                    // its key without a burst and is never retried.
                    bool first = Once(cast, Moment.Impact);
                    if (first && frame.Tick - cast.HitTick <= ImpactGraceTicks
                        && Start(SkillEffectRecipes.Impact(Request(cast, sample.Family)), cast, impactAt, 97))
                    {
                        Impacts++;
                        // A head impact is recognised by its position differing from the caster's.
                        if (impactAt != caster) AtWeaponHead++;
                    }
                    // Held from the first impact frame only, so a hold that ends is not restarted.
                    if (plan.Sustain && !glide && first)
                        Hold(cast, sample.Family, snapshot, caster, plan.HoldSeconds);
                }
            }
        }
        _ended.Clear();
        // A hold ends at its expiry tick, when its effect dies, or when its owner is no longer
        // placed.
        foreach (var (castId, hold) in _held)
            if (frame.Tick >= hold.Expire || !_world.IsAlive(hold.Handle)) _ended.Add(castId);
            else if (hold.Owner is { } owner)
            {
                if (Place(frame, owner, out Vector2 pixels))
                    _world.Move(hold.Handle, new EffectAnchor(pixels, 0, PixelScale));
                else _ended.Add(castId);
            }
        foreach (int castId in _ended)
        { _world.Stop(_held[castId].Handle, EffectStop.LetFinish, .6f); _held.Remove(castId); }
        // Only keys passed through Once this frame survive. A moment key that a visible cast did
        // not touch this frame is forgotten along with the keys of ended casts.
        _played.IntersectWith(_visible); // Finished casts free their moment keys.
        if (skills) Meteors(snapshot, timeline, frame);
        _world.Advance(delta);
        _renderer.Draw(game.Target, _world.Prepare());
    }

    private bool Once(in SkillCastStateEntrySnapshot cast, Moment moment)
    {
        long key = Key(cast.CastId, moment);
        _visible.Add(key);
        return _played.Add(key);
    }

    /// <summary>
    /// Each cast owns four consecutive keys, so moments of different casts never collide. The
    /// multiply is done in long so a large cast id cannot overflow. For example, cast 10 with
    /// Impact (3) gives 43.
    /// </summary>
    private static long Key(int cast, Moment moment) => cast * 4L + (int)moment;

    /// <summary>In its lead window, and only near the window's start or early in the cast.</summary>
    private static bool Due(float ticksToHit, float ticksSinceStart, float leadSeconds)
    {
        // With leadSeconds .6, lead is 30 ticks. The moment is due when ticksToHit is in (0, 30]
        // and either ticksToHit is at least 20 or the cast began at most 10 ticks ago.
        float lead = leadSeconds * TicksPerSecond;
        return ticksToHit > 0 && ticksToHit <= lead && (ticksToHit >= lead - ChargeGraceTicks || ticksSinceStart <= ChargeGraceTicks);
    }

    private SkillEffectPlan Plan(int skillId) =>
        _plans.TryGetValue(skillId, out SkillEffectPlan plan) ? plan : _plans[skillId] = SkillEffectRecipes.Plan(skillId);

    /// <summary>The cast as the recipes read it, at the current boost.</summary>
    private SkillEffectCast Request(in SkillCastStateEntrySnapshot cast, SkillVisualFamily family)
    {
        float scale = Boost;
        // Radius is clamped to .3..32 m, and with a boost it is floored at 1.2 m per boost step.
        // At boost 3, a 0.5 m cast draws at 3.6 m.
        float radius = Math.Clamp(cast.Radius, .3f, EffectBound);
        if (scale > 1) radius = MathF.Max(radius, ReadableRadiusMetres * scale);
        return new(family, cast.SkillId, SkillVisualProfiles.Color(cast.Theme), radius,
            Math.Clamp(cast.Range, 0f, 64f), Rank(cast.Level), scale);
    }

    /// <summary>The wind-up flourish, carried with the caster and placed at the staff head when one is rendered.</summary>
    private void StartFlourish(in SkillCastStateEntrySnapshot cast, SkillVisualFamily family, WorldStateSnapshot snapshot,
        Vector2? caster)
    {
        if (caster is not { } at) return;
        Vector2? head = WeaponHead(snapshot, cast.CasterEntityId, false);
        bool atHead = head.HasValue;
        if (head is { } tip) at = tip;
        IReadOnlyList<SkillEffectPlay> plays = SkillEffectRecipes.Flourish(Request(cast, family));
        bool started = false;
        for (int i = 0; i < plays.Count; i++)
        {
            EffectHandle handle = _world.Play(plays[i].Effect, Seed(cast.CastId, 7 + i), new EffectAnchor(at, 0, PixelScale));
            if (handle.IsNone) continue;
            // The atHead flag lets Draw keep the effect on the staff tip as the caster moves.
            _carried.Add((handle, KeyOf(snapshot, cast.CasterEntityId), PixelScale, atHead));
            Played++;
            started = true;
        }
        if (started && atHead) AtWeaponHead++;
    }

    /// <summary>The caster's rendered weapon head: a staff only, unless any weapon is allowed.</summary>
    private Vector2? WeaponHead(WorldStateSnapshot snapshot, int casterId, bool anyWeapon) =>
        HeadFor(WeaponTip?.Invoke(KeyOf(snapshot, casterId)), anyWeapon);

    /// <summary>The weapon head to play a weapon moment at. Testable without the renderer.</summary>
    public static Vector2? HeadFor(RenderedWeaponTip? tip, bool anyWeapon)
    {
        if (tip is not { } rendered) return null;
        if (!anyWeapon && rendered.Family != "staff") return null;
        return float.IsFinite(rendered.Screen.X) && float.IsFinite(rendered.Screen.Y) ? rendered.Screen : null;
    }

    private void Hold(in SkillCastStateEntrySnapshot cast, SkillVisualFamily family, WorldStateSnapshot snapshot,
        Vector2? caster, float seconds)
    {
        // A cast holds at most one sustained effect.
        if (_held.ContainsKey(cast.CastId)) return;
        var plays = SkillEffectRecipes.Sustain(Request(cast, family));
        if (plays.Count == 0) return;
        SkillEffectPlay play = plays[0]; // Only the first sustained play is held.
        bool atCaster = play.At == SkillEffectAnchor.Caster;
        // An effect anchored on the caster needs a placed caster. One anchored on the target gets
        // no owner and is never moved.
        if (atCaster && caster is null) return;
        Vector2 at = atCaster ? caster!.Value : Pixels(cast.TargetX, cast.TargetZ);
        EffectHandle handle = _world.Play(play.Effect, Seed(cast.CastId, 61), new EffectAnchor(at, 0, PixelScale));
        if (handle.IsNone) return;
        // A hit at tick 100 with 1.5 s held gives tick 175. An EndTick of 160 is overridden, and
        // one of 200 wins.
        float expire = MathF.Max(cast.EndTick, cast.HitTick + seconds * TicksPerSecond);
        _held[cast.CastId] = (handle, atCaster ? KeyOf(snapshot, cast.CasterEntityId) : null, expire);
        Played++;
    }

    private bool Start(IReadOnlyList<SkillEffectPlay> plays, in SkillCastStateEntrySnapshot cast, Vector2? caster, int salt)
    {
        // A self-targeted cast plays at the caster when the caster is placed, otherwise at the
        // target coordinates.
        Vector2 target = cast.TargetMode == SkillTargetMode.Self && caster is { } myself ? myself : Pixels(cast.TargetX, cast.TargetZ);
        // Without a direction, the angle is 0 and "ahead" is +X.
        bool aiming = MathF.Abs(cast.DirectionX) + MathF.Abs(cast.DirectionZ) > 1e-4f;
        float angle = aiming ? MathF.Atan2(cast.DirectionZ, cast.DirectionX) : 0;
        Vector2 ahead = aiming ? Vector2.Normalize(new Vector2(cast.DirectionX, cast.DirectionZ)) : Vector2.UnitX;
        bool any = false;
        for (int i = 0; i < plays.Count; i++)
        {
            SkillEffectPlay play = plays[i];
            Vector2? placed = play.At switch
            {
                SkillEffectAnchor.Target => target, SkillEffectAnchor.Source =>
                    // The start of the straight leg: one range back from the target.
                    Pixels(cast.TargetX - ahead.X * MathF.Max(1, cast.Range), cast.TargetZ - ahead.Y * MathF.Max(1, cast.Range)),
                _ => caster,
            };
            if (placed is not { } at) continue;
            // The offset is in metres along the aim, converted to pixels by the projection.
            if (play.AheadMetres != 0) at += ahead * (play.AheadMetres * Projection.PixelsPerMetre);
            EffectHandle handle = _world.Play(play.Effect, Seed(cast.CastId, salt + i),
                new EffectAnchor(at, play.Facing ? angle : 0, PixelScale));
            if (!handle.IsNone)
            {
                Played++;
                any = true;
            }
        }
        return any;
    }

    /// <summary>
    /// Bursts once for each new impact tick of a meteor rain. A strike found later than the grace window
    /// is recorded without a burst, and rains gone from the snapshot are forgotten.
    /// </summary>
    private void Meteors(WorldStateSnapshot snapshot, SnapshotTimeline timeline, PresentationSample frame)
    {
        IReadOnlyList<MeteorRainStateEntrySnapshot> rains = snapshot.MeteorRainState.States;
        // Every known rain starts out as gone. Those still in the snapshot are removed from the
        // list below, and the rest are forgotten at the end.
        _ended.Clear(); _ended.AddRange(_meteors.Keys);
        for (int i = 0; i < rains.Count; i++)
        {
            MeteorRainStateEntrySnapshot rain = rains[i];
            _ended.Remove(rain.InstanceId);
            _meteors.TryGetValue(rain.InstanceId, out int last);
            // This skips rains with no strike yet, a strike already recorded, or a strike still
            // ahead of the frame tick.
            if (rain.ImpactTick <= 0 || rain.ImpactTick == last || frame.Tick < rain.ImpactTick) continue;
            // The strike is recorded before the grace check, so a late one is settled and not
            // retried.
            _meteors[rain.InstanceId] = rain.ImpactTick;
            if (frame.Tick - rain.ImpactTick > MeteorGraceTicks) continue; // A late arrival settles, it does not burst.
            // This theme is used when no visible cast of the same caster and skill is found.
            SkillVisualTheme theme = SkillVisualTheme.WarFire;
            foreach (SkillCastStateEntrySnapshot cast in timeline.Skills.Visible(frame.Tick))
                if (cast.CasterEntityId == rain.CasterEntityId && cast.SkillId == rain.SkillId) { theme = cast.Theme; break; }
            float boost = Boost;
            float radius = Math.Clamp(rain.ImpactRadius, .3f, EffectBound);
            if (boost > 1) radius = MathF.Max(radius, ReadableRadiusMetres * boost);
            IReadOnlyList<SkillEffectPlay> burst = SkillEffectRecipes.Meteor(
                SkillVisualProfiles.Color(theme), radius, Rank(rain.Rank), boost);
            // Seeded by rain and impact tick, so each strike differs.
            bool started = false;
            for (int p = 0; p < burst.Count; p++)
            {
                uint seed = Seed(rain.InstanceId * 397 ^ rain.ImpactTick, 5 + p);
                EffectHandle handle = _world.Play(burst[p].Effect, seed, new EffectAnchor(Pixels(rain.ImpactX, rain.ImpactZ), 0, PixelScale));
                if (handle.IsNone) continue;
                Played++;
                started = true;
            }
            if (started) Impacts++;
        }
        foreach (int gone in _ended) _meteors.Remove(gone);
    }

    /// <summary>Rendered position of the caster, or null when the cast has no origin.</summary>
    private Vector2? Caster(WorldStateSnapshot snapshot, PresentationSample frame, in SkillCastStateEntrySnapshot cast)
    {
        Vector2? from = SkillCastOrigin.Find(snapshot, cast);
        if (from is null) return null;
        int id = cast.CasterEntityId;
        (float x, float z) = IsPlayer(snapshot, id) ? frame.PlayerPosition(id) : frame.AgentPosition(id);
        return Pixels(x, z);
    }

    private static bool IsPlayer(WorldStateSnapshot snapshot, int id)
    {
        foreach (PlayerSnapshot player in snapshot.Players) if (player.PlayerId == id) return true;
        return false;
    }

    private static ActorKey KeyOf(WorldStateSnapshot snapshot, int id) =>
        new(IsPlayer(snapshot, id) ? ActorKind.Player : ActorKind.Agent, id);

    /// <summary>Rendered position of an actor this frame, or false when it is not there (dead or gone).</summary>
    private bool Place(PresentationSample frame, ActorKey unit, out Vector2 pixels)
    {
        pixels = default;
        WorldStateSnapshot snapshot = frame.State;
        // An actor counts as placed only when it is present in the snapshot and alive.
        if (unit.Kind == ActorKind.Player)
        {
            foreach (PlayerSnapshot player in snapshot.Players) if (player.PlayerId == unit.Id)
                { if (!player.IsAlive) return false; (float x, float z) = frame.PlayerPosition(unit.Id); pixels = Pixels(x, z); return true; }
        }
        else if (unit.Kind == ActorKind.Agent)
        {
            foreach (BrileTec.Simulation.AI.AIAgentSnapshot agent in snapshot.Agents) if (agent.EntityId == unit.Id)
                { if (!agent.IsAlive) return false; (float x, float z) = frame.AgentPosition(unit.Id); pixels = Pixels(x, z); return true; }
        }
        return false;
    }

    private Vector2 Pixels(float x, float z) { var p = Projection.ToScreen(x, z); return new Vector2(p.X, p.Y); }

    /// <summary>Radius at the viewed scale, floored so a small effect stays visible.</summary>
    private float Scale(float radiusMetres)
    {
        float scale = Boost;
        float metres = scale > 1 ? MathF.Max(radiusMetres, ReadableRadiusMetres * scale) : radiusMetres;
        // At 32 pixels per metre, 1 m gives scale 1. At boost 2 it becomes 2.4. The result always
        // stays within .25..40.
        return Math.Clamp(metres * Projection.PixelsPerMetre / UnitRadius, .25f, 40f);
    }

    /// <summary>
    /// Unchecked, so the product wraps instead of throwing in a checked context.
    /// </summary>
    private static uint Seed(int cast, int salt) => unchecked((uint)(cast * -1640531535 + salt));

    public void Dispose() => _renderer.Dispose();
}
