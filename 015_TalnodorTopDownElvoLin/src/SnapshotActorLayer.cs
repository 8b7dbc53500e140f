using SFML.Graphics;
using SFML.System;
using TalvoVia;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.Aldeto;
using BrileTec.Shared;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Snapshot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Draws the server-authoritative snapshot as native Talnodor actors.
/// </summary>
public sealed partial class SnapshotActorLayer : IClientLayer, IDisposable
{
    private readonly ArrowPainter _arrowPainter = new();
    private readonly ArrowAttachmentStore _attachedArrows = new();
    private readonly Dictionary<int, ArrowReleaseHistory> _releasePoses = [];
    private readonly Dictionary<int, ProjectileAppearance> _projectileLooks = [];
    private readonly Dictionary<int, Vector2> _launchOffsets = [];
    private readonly HashSet<int> _launchResolved = [];
    private readonly Dictionary<int, float> _arrowLengths = [];
    /// <summary>Highest projectile history tick already classified.</summary>
    private int _projectileSourceTick = -1;
    /// <summary>How many times an authored close-up release point was actually used.</summary>
    public int ArrowLaunchesJoined { get; private set; }
    /// <summary>How many close authored releases were rejected as a physical snap.</summary>
    public int ArrowLaunchesTooFar { get; private set; }
    private void ResetArrows()
    {
        _attachedArrows.Clear();
        _releasePoses.Clear();
        _projectileLooks.Clear();
        _launchOffsets.Clear();
        _launchResolved.Clear();
        _arrowLengths.Clear();
        ArrowLaunchesTooFar = ArrowLaunchesJoined = 0;
        _projectileSourceTick = -1;
    }
    /// <summary>Forgets one projectile without disturbing histories used by still-flying arrows.</summary>
    private void ForgetProjectile(int id)
    {
        _projectileLooks.Remove(id);
        _launchOffsets.Remove(id);
        _launchResolved.Remove(id);
        _arrowLengths.Remove(id);
    }
    private void ForgetArrows(int actorId)
    {
        _attachedArrows.Forget(actorId);
        _releasePoses.Remove(actorId);
    }
    /// <summary>Records only an explicit bow release; nock, draw and hold frames are never launch history.</summary>
    private void RecordArrowRelease(int actorId, RenderedArrowRelease pose)
    {
        if (!_releasePoses.TryGetValue(actorId, out var history)) _releasePoses[actorId] = history = new();
        history.Record(_presentation.Tick, pose);
    }
    /// <summary>Classifies authored ranged releases from retained history and forgets projectiles no longer exposed.</summary>
    private void ObserveProjectiles(SnapshotTimeline timeline)
    {
        // Each retained snapshot is classified once: only ticks newer than the last pass are read.
        foreach (var snapshot in timeline.History.Where(s => s.Tick > _projectileSourceTick))
        {
            foreach (var projectile in snapshot.Projectiles)
            {
                // The first sighting fixes a projectile's appearance; later snapshots never
                // reclassify it.
                if (!_projectileLooks.ContainsKey(projectile.ProjectileId))
                {
                    var player = projectile.SourceKind is DamageSourceKind.Player;
                    bool arrow;
                    if (projectile.SourceSkillId > 0)
                        // A skill that actually fired a projectile is the reliable signal; it also keeps an AI shot authored.
                        arrow = PresentationCatalog.Current.TryGetSkill(projectile.SourceSkillId, out var loosed)
                            && loosed.EffectType is SkillEffectType.Projectile;
                    else if (player)
                    {
                        var shooter = snapshot.Players.FirstOrDefault(p => p.PlayerId == projectile.SourceEntityId);
                        // The Any check guards the lookup: when no player matches, shooter is only
                        // the default and is never read.
                        arrow = snapshot.Players.Any(p => p.PlayerId == projectile.SourceEntityId)
                            && _painter.Items?.WeaponFamilyOf(shooter.EquippedWeaponTemplateId, _painter.Catalog) is "bow" or "crossbow";
                    }
                    else
                    {
                        var agent = snapshot.Agents.FirstOrDefault(a => a.EntityId == projectile.SourceEntityId);
                        // Same guard as for players: agent is read only when a matching entity
                        // exists.
                        arrow = snapshot.Agents.Any(a => a.EntityId == projectile.SourceEntityId)
                            && WeaponFamily.Of(agent.EquippedWeaponType) is "bow" or "crossbow";
                    }
                    var actorId = _identities.Get(new ActorKey(player
                        ? ActorKind.Player : ActorKind.Agent, projectile.SourceEntityId));
                    // A valid bow frame carries the authored release point, height and axis; otherwise only the
                    // projectile's own spawn height is known.
                    _projectileLooks[projectile.ProjectileId] = projectile.BowFrame is { IsValid: true } f
                        ? new(arrow, actorId, projectile.ReleaseTick, f.Center.Y,
                            new Vector2(f.Center.X, f.Center.Z),
                            PlanarAxis(f.Direction.X, f.Direction.Z))
                        : new(arrow, actorId, projectile.ReleaseTick, projectile.Position.Y, null, default);
                }
            }
            // Advancing per snapshot lets the next call start after the newest tick already seen.
            _projectileSourceTick = snapshot.Tick;
        }
        // Drops appearances released more than 500 ticks before the presented tick.
        foreach (var id in _projectileLooks.Where(p => p.Value.ReleaseTick < _presentation.Tick - 500f)
            .Select(p => p.Key).ToArray()) ForgetProjectile(id);
        // Caps the table at 2048 entries; for example 2050 entries removes 2, picked in dictionary
        // enumeration order.
        foreach (var id in _projectileLooks.Keys.Take(Math.Max(0, _projectileLooks.Count - 2048)).ToArray())
            ForgetProjectile(id);
        // Release histories are kept only while their actor is still drawn alive or as a corpse.
        foreach (var actorId in _releasePoses.Keys.Where(id =>
            !_renderState.ContainsKey(id) && !_corpses.ContainsKey(id)).ToArray())
            _releasePoses.Remove(actorId);
    }
    /// <summary>Draws one live elongated arrow, or false for the compatibility sprite fallback.</summary>
    private bool DrawArrowProjectile(ProjectileSnapshot projectile, Vector2f screen)
    {
        // False hands the projectile to the streak-and-core fallback; that covers any projectile
        // never classified or classified as not an arrow.
        if (!_projectileLooks.TryGetValue(projectile.ProjectileId, out var look) || !look.Arrow)
            return false;
        var velocity = PlanarAxis(projectile.Velocity.X, projectile.Velocity.Z);
        // A classified arrow with no usable ground-plane velocity draws nothing this frame and
        // also skips the fallback, so it cannot flash as a streak.
        if (velocity == default) return true;
        var pixels = _projection.PixelsPerMetre;
        var id = projectile.ProjectileId;
        // HashSet.Add is true only the first time, so the launch length and join are resolved once
        // per projectile and then reused.
        if (_launchResolved.Add(id))
        {
            // The first drawn tick fixes the replaceable length and the release frame that owns the launch continuity.
            var release = _releasePoses.TryGetValue(look.SourceActor, out var h)
                ? h.Resolve(look.ReleaseTick) : null;
            // The default shaft is 0.88 m; at the default 32 px per metre that is 28.16 px.
            var length = release?.Length ?? ToPixels(0.88f);
            _arrowLengths[id] = length;
            if (release is { } pose && TryArrowAnchor(look.SourceActor, out var chest, out _))
            {
                // Low aim is valid, but an authored release too close to the camera direction is a snap, not a shot.
                var nock = chest + pose.Nock;
                var releaseAxis = look.ReleaseAxis;
                Vector2 releaseScreen;
                if (look.ReleaseCentre is { } centre && releaseAxis != default)
                {
                    var projected = _projection.ToScreen(centre.X, centre.Y);
                    releaseScreen = new Vector2(projected.X, projected.Y);
                }
                else
                {
                    // Without an authored bow frame the live position is moved onto the flight line through the nock.
                    releaseAxis = velocity;
                    var live = new Vector2(screen.X, screen.Y);
                    // Removes the live point's offset along the flight line from the nock. It then
                    // shifts the point by the gap between 0.85 m and the shaft length. At 32 px/m
                    // with the default length that is 27.2 - 28.16 = -0.96, about one pixel
                    // forward.
                    releaseScreen = live - velocity * Vector2.Dot(live - nock, velocity)
                        - velocity * (0.85f * pixels - length);
                }
                var launch = default(ArrowLaunch);
                // Join yields a nock offset only when the authored release sits close enough to
                // the drawn body; otherwise the arrow flies purely from simulation and the
                // rejection is counted.
                var joined = ArrowFlight.Join(nock, releaseScreen, releaseAxis, length, pixels, ref launch);
                if (joined is { } offset) { _launchOffsets[id] = offset; ArrowLaunchesJoined++; }
                else ArrowLaunchesTooFar++;
            }
        }
        var arrowLength = _arrowLengths.TryGetValue(id, out var sizedLength) ? sizedLength : ToPixels(0.88f);
        var lift = ArrowFlight.LiftPixels(projectile.Position.Y, look.ReleaseHeight, pixels);
        var simulatedNock = ArrowFlight.Nock(new(screen.X, screen.Y - lift), velocity, arrowLength, pixels);
        Vector2 drawn = simulatedNock;
        if (_launchOffsets.TryGetValue(id, out var launchOffset))
            drawn = ArrowFlight.Eased(simulatedNock, launchOffset, _presentation.Tick - look.ReleaseTick);
        _arrowPainter.Draw(Engine.Target, drawn, velocity, arrowLength);
        if (_style.SkillParticles)
            _particles.TrailAt(id, drawn, velocity, projectile.SourceSkillId, projectile.SourceEntityId);
        return true;
    }
    /// <summary>Normalised direction on the ground plane, or zero when it is degenerate.</summary>
    private static Vector2 PlanarAxis(float x, float z)
    {
        var v = new Vector2(x, z);
        // Rejects NaN, infinity and anything shorter than 0.01 (squared length 0.0001) so
        // Normalize never divides by near zero.
        return float.IsFinite(v.X) && float.IsFinite(v.Y) && v.LengthSquared() >= 0.0001f
            ? Vector2.Normalize(v) : default;
    }

    /// <summary>Keeps attached fragments in the live feed and ages them out; physical travel remains distinct.</summary>
    private void DrawAttachedArrows(SnapshotTimeline timeline)
    {
        // Do not drain the shared engine feed: another paint/debug pass may also need the same retained event tick.
        foreach (var impact in timeline.ArrowImpacts.TakeDue(_presentation.Tick))
            if (impact.Sticks && _projectileLooks.TryGetValue(impact.ProjectileId, out var look) && look.Arrow)
            {
                var c = _projection.ToScreen(impact.HitPosition.X, impact.HitPosition.Z);
                var liftValue = ArrowFlight.LiftPixels(impact.HitPosition.Y, look.ReleaseHeight, _projection.PixelsPerMetre);
                var worldCenter = new Vector2(c.X, c.Y - liftValue);
                // The impact reports the 3D travel direction. A mostly vertical plunge cannot yaw this screen arrow.
                var planarAxis = PlanarAxis(impact.Direction.X, impact.Direction.Z);
                // A near-vertical impact has no planar yaw, so it leaves no attached arrow.
                if (planarAxis == default) continue;
                int? actorId = null;
                // The last matching player wins; an id not found among players is then looked up
                // among agents.
                foreach (var p in _presentation.State.Players.Where(p => p.PlayerId == impact.TargetEntityId))
                    actorId = _identities.Get(new ActorKey(ActorKind.Player, p.PlayerId));
                if (actorId is null)
                    foreach (var a in _presentation.State.Agents.Where(a => a.EntityId == impact.TargetEntityId))
                        actorId = _identities.Get(new ActorKey(ActorKind.Agent, a.EntityId));
                // Target id 0 is kept as a loose arrow fixed at its world position with no actor.
                if (impact.TargetEntityId != 0 && actorId is null) continue; // The authoritative target has already vanished.
                Vector2 offset = worldCenter;
                var arrowAxis = planarAxis;
                if (actorId is { } id)
                {
                    // A target that has neither a live body nor a corpse cannot carry the arrow.
                    if (!TryArrowAnchor(id, out var anchor, out var facing)) continue;
                    // The offset and axis are turned by minus the target's facing, so they are
                    // stored in the body's own frame.
                    offset = ArrowAttachmentStore.Rotate(worldCenter - anchor, -facing);
                    arrowAxis = ArrowAttachmentStore.Rotate(arrowAxis, -facing);
                }
                _attachedArrows.Add(new(impact.ProjectileId, actorId, offset,
                    arrowAxis, impact.Tick));
                // Once stuck, the arrow no longer eases from its launch offset.
                _launchOffsets.Remove(impact.ProjectileId);
            }
        // Keeps arrows whose actor is still drawn alive or as a corpse; the store also ages them
        // against the tick.
        _attachedArrows.Prune(_presentation.Tick, id => _renderState.ContainsKey(id) || _corpses.ContainsKey(id));
        foreach (var arrow in _attachedArrows.Arrows)
        {
            var world = arrow.Offset;
            var localAxis = arrow.Axis;
            if (arrow.ActorId is { } id)
            {
                if (!TryArrowAnchor(id, out var anchor, out var facing)) continue;
                // Stored offsets are in the target's own facing frame, so they turn with the body.
                world = anchor + ArrowAttachmentStore.Rotate(world, facing);
                localAxis = ArrowAttachmentStore.Rotate(localAxis, facing);
            }
            // Attached arrows preserve the physical length that flew, independent of the current tuning.
            var attachedLength = _arrowLengths.TryGetValue(arrow.ProjectileId, out var l) ? l : ToPixels(0.88f);
            // The nock sits 85% of the shaft behind the hit point. For a 28.16 px arrow that is
            // about 23.9 px back, with about 4.2 px past the hit.
            _arrowPainter.Draw(Engine.Target, world - localAxis * attachedLength * 0.85f,
                localAxis, attachedLength, (byte)(255 * ArrowAttachmentStore.Opacity(_presentation.Tick, arrow.BornTick)));
        }
    }
    /// <summary>Screen anchor and facing of a live or dead actor that arrows attach to.</summary>
    private bool TryArrowAnchor(int id, out Vector2 centre, out float facing)
    {
        // A live body wins over a corpse with the same id, and only the live body is lifted by its
        // jump height.
        if (_renderState.TryGetValue(id, out var live))
        {
            var s = _projection.ToScreen(live.X, live.Z);
            centre = new(s.X, s.Y - HeightProjection.LiftPixels(live.JumpHeight, _projection.PixelsPerMetre));
            facing = live.FacingDegrees;
            return true;
        }
        if (_corpses.TryGetValue(id, out var dead))
        {
            var s = _projection.ToScreen(dead.X, dead.Z);
            centre = new(s.X, s.Y);
            facing = dead.FacingDegrees;
            return true;
        }
        centre = default; facing = 0f; return false;
    }
    private const int CueSegments = 24;
    /// <summary>
    /// Holds one band: (24 + 1) * 2 = 50 vertices, an inner and an outer vertex per step. Every
    /// Band call rewrites all of them.
    /// </summary>
    private readonly Vertex[] _cueStrip = new Vertex[(CueSegments + 1) * 2];
    private OwnCue? _ownCue;
    /// <summary>Own-attack shapes drawn so far.</summary>
    public int AttackCuesDrawn { get; private set; }
    /// <summary>The swing-cue subset of <see cref="AttackCuesDrawn"/>.</summary>
    public int AttackSwingCuesDrawn { get; private set; }
    /// <summary>Captures THE LOCAL PLAYER's current input as a pure shape, in simulation space. The swing's own
    /// progress wins over the trigger pull: a committed attack poses the body, so the shape must read where the
    /// blade is.</summary>
    private bool TrackOwnCue(int playerId, float x, float z, float radiusMetres, string family,
        SwingSample? swing, bool casting, float directionX, float directionZ)
    {
        var theme = _style.Indicators;
        // The cue is the player's OWN input read back; a remote player has no host reticle.
        if (theme.AttackCue is not { } color || playerId != _scene.ControlledPlayerId) return false;
        // While the companion casts, the cast draws its own cone.
        if (casting) return true;
        bool ranged = family is "bow" or "crossbow";
        var reticle = _scene.Aim ?? default;
        // The authored per-profile reference when the host sent one; the theme's own constants otherwise.
        var reach = reticle.ReachMetres > 0 ? reticle.ReachMetres
            : ranged ? theme.RangedReachMetres : theme.MeleeReachMetres;
        var arc = reticle.ArcDegrees > 0 ? reticle.ArcDegrees
            : ranged ? theme.RangedArcDegrees : theme.MeleeArcDegrees;
        // During the committed swing the snapshot ITSELF says where the blade is: which stage, how far in. The
        // facing outranks the own reticle for the same reason: the wedge must fan through the swing's arc.
        if (swing is { Swing: >= 0 } sample)
        {
            // Still true: the swing is live, so the telegraph stays suppressed even with no wedge
            // to draw.
            if (directionX == 0f && directionZ == 0f) return true; // Mid-swing yet no facing to fan through.
            var shape = ranged
                ? AttackCue.Shot(radiusMetres, reach, arc, (int)sample.Stage, sample.Progress)
                : AttackCue.Swing(radiusMetres, reach, arc, (int)sample.Stage, sample.Progress);
            _ownCue = new(x, z, directionX, directionZ, shape, true);
            return true;
        }
        // An aim wedge is stored only for a finite, non-zero reticle direction.
        if (_scene.Aim.HasValue && (reticle.DirectionX != 0f || reticle.DirectionZ != 0f)
            && float.IsFinite(reticle.DirectionX) && float.IsFinite(reticle.DirectionZ))
            _ownCue = new(x, z, reticle.DirectionX, reticle.DirectionZ, AttackCue.Aim(radiusMetres, reach, arc));
        return false; // An aim, not effect evidence: the actor keeps its calm attack idle pose.
    }

    /// <summary>Strokes the own-attack shape: a resting wedge from arms/trigger-press, then sweeping progress 0→1.</summary>
    private void DrawOwnCue()
    {
        if (_ownCue is not { } cue || _style.Indicators.AttackCue is not { } color) return;
        var shape = cue.Shape;
        // Written negated so a NaN radius also stops the draw; a shape with no fill, edge or sweep
        // draws nothing.
        if (!(shape.Outer > shape.Inner)
            || shape.Fill <= 0 && shape.Edge <= 0 && shape.Sweep <= 0) return;
        var strength = CueStrength(_style.Indicators.AttackCueStrength);
        if (strength <= 0) return; // The profile turned the weapon's reading off.
        // Strength can reach 1.5, so alpha 200 becomes 300 and is clamped to 255.
        var tinted = new Color(color.R, color.G, color.B,
            (byte)Math.Clamp(color.A * strength, 0f, byte.MaxValue));
        var centre = _projection.ToScreen(cue.X, cue.Z);
        float heading = MathF.Atan2(cue.DirectionZ, cue.DirectionX);
        float inner = ToPixels(shape.Inner), outer = ToPixels(shape.Outer);
        float from = heading - shape.HalfArc, to = heading + shape.HalfArc;
        if (shape.Fill > 0)
        {
            // Resting telegraph: a faint filled wedge spanning the whole reach — the swing's footprint, visible early.
            var wash = Faded(tinted, shape.Fill);
            Band(centre, inner, outer, from, to, wash, wash);
        }
        if (shape.Edge > 0)
        {
            // The bright leading edge AT the reach, under a dark under-stroke so it keeps contrast.
            var under = new Color(8, 10, 12, UnderStrokeAlpha(shape.Edge, tinted.A));
            // The dark band is 5.5 px wide, under a 3 px bright line, so the edge keeps contrast
            // on light ground.
            Band(centre, outer - 2.75f, outer + 2.75f, from, to, under, under);
            var line = Faded(tinted, shape.Edge);
            Band(centre, outer - 1.5f, outer + 1.5f, from, to, line, line);
        }
        if (shape.Sweep > 0 && shape.SweepHead > shape.SweepTail)
        {
            // The attack itself: the swept part of the arc between the shape's tail and head.
            float left = to - (to - from) * shape.SweepTail, right = to - (to - from) * shape.SweepHead;
            // Brightened toward white and fading to clear at the tail — derived from the cue colour.
            var core = new Color((byte)((tinted.R + 255) / 2), (byte)((tinted.G + 255) / 2),
                (byte)((tinted.B + 255) / 2), (byte)Math.Clamp(tinted.A * shape.Sweep * 0.7f, 0f, byte.MaxValue));
            // Transparent at the tail and full at the head, so the sweep reads as moving toward
            // its head.
            Band(centre, inner, outer + 1.5f, left, right,
                new Color(core.R, core.G, core.B, 0), core);
        }
        // Counted only after every early return, so the counter reflects shapes actually stroked.
        AttackCuesDrawn++;
        if (cue.Swing) AttackSwingCuesDrawn++;
    }
    /// <summary>One annular band as a triangle strip.</summary>
    private void Band(Vector2f centre, float inner, float outer, float fromRadians, float toRadians,
        Color fromColor, Color toColor)
    {
        for (int i = 0; i <= CueSegments; i++)
        {
            float t = i / (float)CueSegments;
            float angle = fromRadians + (toRadians - fromRadians) * t;
            var direction = new Vector2f(MathF.Cos(angle), MathF.Sin(angle));
            // The colour is interpolated per step and truncated to a byte.
            var color = new Color((byte)(fromColor.R + (toColor.R - fromColor.R) * t),
                (byte)(fromColor.G + (toColor.G - fromColor.G) * t),
                (byte)(fromColor.B + (toColor.B - fromColor.B) * t),
                (byte)(fromColor.A + (toColor.A - fromColor.A) * t));
            // A negative inner radius, such as outer minus 2.75 on a tiny shape, is pinned to the
            // centre instead of flipping across it.
            _cueStrip[i * 2] = new(centre + direction * MathF.Max(0f, inner), color);
            _cueStrip[i * 2 + 1] = new(centre + direction * outer, color);
        }
        Engine.Target.Draw(_cueStrip, PrimitiveType.TriangleStrip);
    }
    /// <summary>One colour at a given share of its alpha.</summary>
    private static Color Faded(Color color, float share)
        => new(color.R, color.G, color.B, (byte)Math.Clamp(color.A * share, 0f, byte.MaxValue));
    /// <summary>The profile's intent strength as the cue's opacity multiplier, clamped to 0–1.5; 0 hides the cue
    /// and a non-finite value falls back to the neutral 1 so one bad profile row can never blank the sweep.</summary>
    public static float CueStrength(float themed) => float.IsFinite(themed) ? Math.Clamp(themed, 0f, 1.5f) : 1f;
    /// <summary>The dark under-stroke tracks TOP alpha — the contrast survives at any strength.</summary>
    public static byte UnderStrokeAlpha(float edge, byte cueAlpha)
        => (byte)Math.Clamp(120f * (float.IsFinite(edge) ? Math.Clamp(edge, 0f, 1f) : 0f) * cueAlpha / 255f,
            0f, byte.MaxValue);

    /// <summary>Strike flashes started so far.</summary>
    public int StrikeFlashesStarted { get; private set; }
    /// <summary>Times a strong hit held a body for its timed frame — evidence that the shake PLAYED, not that one was scheduled.</summary>
    public int HitStops { get; private set; }
    /// <summary>Can be changed while running, for example by a settings screen.</summary>
    public UnitPresentationProfile Style
    {
        get => _style;
        // Null is refused, so every later read of _style can skip the null check.
        set => _style = value ?? throw new ArgumentNullException(nameof(value));
    }
    /// <summary>How each player grip resolved this frame — the witness behind the in-editor readout.</summary>
    public GripTally Grips => _painter.Grips;
    /// <summary>The last drawn breakdown, for the debug overlay and the architecture tests.</summary>
    public UnitRenderDiagnostics Diagnostics { get; private set; }
    /// <summary>The recycled skill-effect layer, for the host's in-editor declaration readout.</summary>
    public SkillEffectLayer Effects => _particles;

    private readonly Func<SnapshotScene> _source;
    private SnapshotScene _scene;
    private UnitPresentationProfile _style;
    private readonly WorldProjection _projection;
    private Game Engine = null!;
    private Game? _attached;
    private bool _disposed;
    private readonly ActorIdentityMap _identities = new();
    private readonly HashSet<int> _dead = [];
    private readonly HashSet<int> _retained = [];
    private readonly AuthoritativeSkillLayer _skillEffects;
    private readonly SkillEffectLayer _particles;
    private long _gaitChanges;
    private float _nextDiagnostics;
    private readonly RigUnitPainter _painter;
    private readonly bool _ownsPainter;
    private readonly List<(float Depth, float X, float Z, int Index, bool Player)> _order = [];
    private readonly HashSet<int> _seen = [];
    private readonly HashSet<int> _alive = [];
    private readonly List<int> _departed = [];
    private readonly Dictionary<int, ActorRenderState> _renderState = [];
    private readonly Dictionary<int, Corpse> _corpses = [];
    private readonly List<StrikeFlash> _flashes = [];
    private readonly ResourceBar _resourceBar = new();
    private readonly List<HealthOverlay> _healthOverlays = [];
    private readonly List<CombatOverlay> _combatOverlays = [];
    private readonly Dictionary<int, RenderedWeaponTip> _weaponTips = [];
    private float _lastDrawElapsed = -1f;
    private PresentationSample _presentation = null!;
    private int _visibleCount;
    private int _culledCount;
    private int _fallbackCount;
    private readonly CircleShape _shadow = new(1f) { Origin = new(1f, 1f) };
    private readonly CircleShape _teamRing = new(1f) { Origin = new(1f, 1f) };
    private readonly CircleShape _body = new(1f) { Origin = new(1f, 1f) };
    private readonly RectangleShape _telegraph = new(new Vector2f(1f, 1f));
    private readonly CircleShape _crown = new(1f) { Origin = new(1f, 1f) };
    private readonly CircleShape _corpseShape = new(1f) { Origin = new(1f, 1f) };
    private readonly CircleShape _flashShape = new(1f) { Origin = new(1f, 1f) };
    private readonly RectangleShape _sparkShape = new(new Vector2f(1f, 1f));
    private readonly CircleShape _projectileCore = new(1f) { Origin = new(1f, 1f) };
    private readonly RectangleShape _projectileStreak = new(new Vector2f(1f, 1f));
    private readonly RectangleShape _barFrame = new();
    private TextLabel? _nameLabel;
    private FontAsset? _nameFont;

    /// <summary>Creates the layer after RuntimeBuilder has registered every projection.</summary>
    public SnapshotActorLayer(
        Func<SnapshotScene> scene,
        RigUnitPainter painter,
        UnitPresentationProfile? style = null,
        WorldProjection? projection = null,
        bool ownsPainter = true)
    {
        _source = scene;
        _scene = scene();
        _painter = painter;
        _ownsPainter = ownsPainter;
        _style = style ?? new UnitPresentationProfile();
        // Without a projection, the scene uses 32 px per metre.
        _projection = projection ?? new WorldProjection(32f);
        _skillEffects = new(_projection);
        // Tips are cleared and refilled during each Draw's unit pass, and particles draw after it,
        // so the lookup sees this frame's tips.
        _particles = new(_projection) { WeaponTip = key
            => _weaponTips.TryGetValue(_identities.Get(key), out var tip) ? tip : null };
    }

    /// <summary>
    /// Animation state is sampled while drawing, after final motion interpolation.
    /// This optional fixed update does not advance that display-rate state.
    /// </summary>
    public void Update(float seconds)
    {
    }
    /// <summary>Converts simulation metres to scene pixels.</summary>
    private float ToPixels(float metres) => metres * _projection.PixelsPerMetre;

    /// <summary>The observed room left: release the layer and everything it built for that room.</summary>
    private void LeaveRoom(string room) => Dispose();
    /// <summary>Forget visible actors and release backend-independent graphics objects.</summary>
    public void Reset()
    {
        // Painter state is released for every id still drawn alive or as a corpse before the
        // tables are cleared; Distinct avoids forgetting an id twice.
        foreach (var id in _renderState.Keys.Concat(_corpses.Keys).Distinct()) _painter.Forget(id);
        _renderState.Clear();
        _corpses.Clear();
        _flashes.Clear();
        _identities.Clear();
        _lastDrawElapsed = -1f;
        // -1 never matches a timeline epoch, so the next Draw treats its history as new.
        _presentationEpoch = -1L;
        ResetArrows();
    }

    /// <summary>Forget and dispose the owned backend-independent primitives.</summary>
    public void Dispose()
    {
        // Both Closed and RoomChanged can call Dispose, so only the first call releases anything.
        if (_disposed) return;
        _disposed = true;
        // Live engines unsubscribe once; room+Dispose and Closed+Dispose both run on a replay.
        if (_attached is { } engine)
        {
            // The handlers are removed before the shapes are released, so no later event reaches a
            // disposed layer.
            engine.Closed -= Dispose;
            engine.RoomChanged -= LeaveRoom;
            _attached = null;
        }
        Reset();
        _shadow.Dispose();
        _teamRing.Dispose();
        _body.Dispose();
        _telegraph.Dispose();
        _crown.Dispose();
        _corpseShape.Dispose();
        _flashShape.Dispose();
        _sparkShape.Dispose();
        _projectileCore.Dispose();
        _projectileStreak.Dispose();
        _resourceBar.Dispose();
        _particles.Dispose();
        // A shared painter is left to its owner.
        if (_ownsPainter) _painter.Dispose();
    }

    /// <summary>Draw all currently visible native actors.</summary>
    public void Draw(Game game)
    {
        if (_disposed) return;
        Engine = game;
        // Subscribes only to the first game drawn; later draws only update the engine target.
        if (_attached is null)
        {
            _attached = game;
            // A room change or a closed game is the observed exit: release what this layer built.
            game.Closed += Dispose;
            game.RoomChanged += LeaveRoom;
        }
        _scene = _source();
        var snapshot = _scene.Snapshot;
        if (snapshot is null)
        {
            // No snapshot means no world: everything is forgotten and the diagnostics read empty.
            Reset();
            Diagnostics = default;
            return;
        }
        var arena = _scene.Bounds;
        // Capture the frame boundary once so ordinary actors and the possessed body
        // cannot choose different simulation samples when the display is a different rate.
        var presentation = RenderPresentation.For(game, _scene.Timeline);
        // Only the first caller in a frame captures the sample, so all readers share one.
        if (_scene.Timeline.FrameSample is null) presentation.CaptureFrame();
        if (_scene.Timeline.FrameSample is not { } present)
        {
            Diagnostics = default;
            return;
        }
        var now = _scene.Timeline.FrameSeconds;
        // Every object's motion uses the same screen frame's physical interval, capped at a tenth of a second.
        var frameDelta = _lastDrawElapsed < 0f ? 0f : Math.Clamp(now - _lastDrawElapsed, 0f, 0.1f);
        _lastDrawElapsed = now;
        {
            var timeline = _scene.Timeline;
            if (_presentationEpoch != timeline.Epoch)
            {
                // Navigating between two histories with the same actor identity must not inherit their gait,
                // swing, damage, or attachment state as a fictitious meeting.
                foreach (var id in _renderState.Keys.Concat(_corpses.Keys).Distinct()) _painter.Forget(id);
                _renderState.Clear(); _corpses.Clear(); _flashes.Clear(); _identities.Clear();
                _presentationEpoch = timeline.Epoch;
                ResetArrows();
            }
        }
        _presentation = present;
        // Drawing uses the presented state for the sampled tick, not the scene's latest snapshot.
        snapshot = _presentation.State;
        // Runs before units draw so a bow pose can see arrows already released by its actor.
        ObserveProjectiles(_scene.Timeline);
        var alpha = _presentation.Alpha;
        _order.Clear();
        _alive.Clear();
        _dead.Clear();
        for (var index = 0; index < snapshot.Agents.Count; index++)
        {
            var agent = snapshot.Agents[index];
            var agentId = _identities.Get(new(ActorKind.Agent, agent.EntityId));
            // Dead agents are not drawn live; being in _dead lets their previous state become a
            // corpse.
            if (!agent.IsAlive) { _dead.Add(agentId); continue; }
            _alive.Add(agentId);
            // An alive body outside the arena keeps its identity and is only skipped for drawing;
            // culling uses the raw position, drawing the interpolated one.
            if (!arena.Contains(agent.X, agent.Z)) continue;
            var (drawX, drawZ) = _scene.Timeline.AgentPosition(agent.EntityId, agent.X, agent.Z, alpha);
            _order.Add((drawZ, drawX, drawZ, index, false));
        }
        for (var index = 0; index < snapshot.Players.Count; index++)
        {
            var player = snapshot.Players[index];
            var playerId = _identities.Get(new(ActorKind.Player, player.PlayerId));
            // Same rules as agents: dead players become corpse candidates, and out-of-arena
            // players stay alive but are not drawn.
            if (!player.IsAlive) { _dead.Add(playerId); continue; }
            _alive.Add(playerId);
            if (!arena.Contains(player.X, player.Y)) continue;
            var (drawX, drawZ) = _scene.Timeline.PlayerPosition(
                player.PlayerId, player.X, player.Y, alpha);
            _order.Add((drawZ, drawX, drawZ, index, true));
        }
        // Ascending Z draws bodies lower on screen later, so they overlap the ones behind.
        _order.Sort((left, right) => left.Depth.CompareTo(right.Depth));
        _visibleCount = _order.Count;
        _culledCount = 0;
        _fallbackCount = 0;

        // The arena rectangle in scene pixels, handed to the painter for visibility tests.
        var view = new FloatRect(ToPixels(arena.X), ToPixels(arena.Y),
            ToPixels(arena.Width), ToPixels(arena.Height));
        _painter.BeginFrame(Engine.Target, view);
        // Corpses go first, under everything; the flush commits their batched rig before the
        // ground pass draws directly.
        DrawCorpses(now, frameDelta);
        _painter.Flush();
        DrawGroundPass(snapshot);
        _seen.Clear();
        _healthOverlays.Clear();
        _combatOverlays.Clear();
        // The cue, tips and overlays are rebuilt from scratch by this frame's bodies.
        _ownCue = null;
        _weaponTips.Clear();
        foreach (var (_, drawX, drawZ, index, player) in _order)
        {
            if (player)
                DrawPlayer(snapshot, snapshot.Players[index], drawX, drawZ, alpha, now, frameDelta);
            else
                DrawAgent(snapshot, snapshot.Agents[index], drawX, drawZ, alpha, _scene.Timeline, now, frameDelta);
        }
        // Batched bodies must reach the target before cue, bars and overlays are drawn over them.
        _painter.Flush();
        DrawOwnCue();
        foreach (var overlay in _healthOverlays) DrawHealth(overlay);
        foreach (var overlay in _combatOverlays)
        {
            if (overlay.Telegraph)
                DrawTelegraph(overlay.X, overlay.Z, overlay.DirectionX, overlay.DirectionZ, overlay.Progress);
            if (overlay.Crown) DrawCrown(overlay.X, overlay.Z, overlay.RadiusMetres);
            if (overlay.Facing)
                DrawFacing(overlay.X, overlay.Z, overlay.DirectionX, overlay.DirectionZ, overlay.RadiusMetres);
        }

        // Projectiles are authoritative minor actors: bounded to the snapshot payload.
        DrawProjectiles(snapshot, arena, _scene.Timeline, alpha, now);
        DrawAttachedArrows(_scene.Timeline);
        DrawStrikeFlashes(now);
        _skillEffects.Draw(Engine, snapshot, _presentation.Tick, _presentation, _scene.Timeline.Skills);
        // Authored effect size follows the same readability scale as the bodies.
        _particles.DisplayScale = Readable(0.8f) / 0.8f;
        _particles.MinimumRank = _style.SkillEffectRank;
        _particles.Draw(Engine, _scene.Timeline, _style.SkillParticles);
        // No actor id may outlive its ownership of a visible body. A dead body is retained as an independent sidecar.
        ForgetDepartedActors(now);
        _retained.Clear();
        foreach (var id in _corpses.Keys) _retained.Add(id);
        // Identities survive for actors alive anywhere in the snapshot or still shown as corpses;
        // all others are released.
        _identities.Retain(_alive, _retained);
        if (now >= _nextDiagnostics)
        {
            // Logs at most once every 5 seconds of frame time.
            _nextDiagnostics = now + 5f;
            // Named with the package it ships in: the witness produced real support traffic when only the method name
            // survived and the host architecture below it no longer resembled the diagnostic.
            FrameworkDiagnostics.Info($"ACTORS package={FrameworkDiagnostics.PackageIdentity(typeof(SnapshotActorLayer))} " +
                $"tick={_presentation.Tick:F2} gaitChanges={_gaitChanges} " +
                $"active={_renderState.Count} fallback={_fallbackCount} reset={_scene.Timeline.LastResetReason}");
        }
        Diagnostics = new UnitRenderDiagnostics(_visibleCount, _culledCount, _painter.Posed,
            _fallbackCount, _painter.Pieces, _painter.Vertices, _painter.BatchRuns);
    }

    /// <summary>Draw one player with its equipped weapon.</summary>
    private void DrawPlayer(WorldStateSnapshot snapshot, PlayerSnapshot player, float drawX, float drawZ,
        float alpha, float now, float delta)
    {
        var id = _identities.Get(new(ActorKind.Player, player.PlayerId));
        _seen.Add(id);
        // A body drawn live again is no longer a corpse.
        Revive(id);
        // A new actor starts from the default state.
        _renderState.TryGetValue(id, out var state);
        // Own sampled travel, once per frame; a stalled timeline drives no locomotion at all.
        var observedSpeed = ObserveTravel(id, ref state, drawX, drawZ, delta);
        // A stalled timeline drives no legs. Otherwise the timeline's speed is used when it has
        // one, and the measured travel when it does not.
        var driving = _scene.Timeline.IsStalled(now) ? 0f
            : _scene.Timeline.TryPlayerSpeed(player.PlayerId, player.X, player.Y, out var speed)
                ? speed : observedSpeed;
        var att = _presentation.PlayerAttack(player);
        var timing = _presentation.PlayerTiming(player);
        var phase = timing.Phase;
        var swinging = AttackTimeline.IsSwing(phase);
        TrackSwing(ref state, phase, timing.Tick);
        // Install the resolved bearer rig before selecting clips; swapping after selection would pose a replacement
        // rig with the old player's stride, breath and attack timing for one frame.
        state.Selection = _painter.Select(null, _style.PlayerKit);
        state.Loadout = UnitRigLoadout.Player(
            player.EquippedWeaponTemplateId,
            player.EquippedOffhandTemplateId,
            player.EquippedArmorTemplateId,
            player.EquippedHelmetTemplateId);
        var family = _painter.AnimationFamily(state.Selection, state.Loadout);
        // The clip reads the snapshot's attack PHASE.
        var clip = UnitClipSelector.SelectForPlayer(driving, 0f, phase, att.ActiveAttackPreset, family, state.Swing, state.Gait,
            player.IsAirborne, new SwingPick(id, state.SwingStartTick, state.PreviousSwingClip));
        // Remembered so the next swing can avoid repeating this clip.
        if (swinging) state.CurrentSwingClip = clip.Preferred;
        // A swing's clip owns the burst finish and must not also change the leg loop.
        if (!swinging)
        {
            if (state.Gait is { } previous && previous != clip.Gait) _gaitChanges++;
            state.Gait = clip.Gait;
        }
        // Player snapshots carry their ground plane as X and Y.
        var (facingX, facingZ) = swinging
            ? FirstNonZero(att.AttackPhaseDirX, att.AttackPhaseDirZ, att.AttackDirX, att.AttackDirY)
            : (player.VelocityX, player.VelocityY);
        SwingSample? swing = swinging
            ? Swing(state.Swing, phase, snapshot.Tick, alpha, timing.Tick,
                att.AttackWindupTicks, att.AttackStrikeTicks, att.AttackRecoveryTicks)
            : null;
        // The skill clock outranks the weapon-attack phase when both are live, so a casting player plays their
        // skill rather than their weapon.
        var committedSkill = _scene.Timeline.Skills.Sample(player.PlayerId, _presentation.Tick);
        if (committedSkill is { } committed)
        {
            var sample = committed.Pose;
            clip = sample.Clip;
            // A skill clip is remapped to the current rig's variant for the weapon family.
            if (state.Selection.Rig is { } rigMeta) clip = clip with { Preferred = rigMeta.ClipForFamily(clip.Preferred, family) };
            swing = sample.Swing;
            swinging = true;
            (facingX, facingZ) = FirstNonZero(committed.DirectionX, committed.DirectionZ, facingX, facingZ);
        }
        // A valid bow frame's direction outranks the attack and skill headings while swinging.
        if (swinging && player.BowFrame is { IsValid: true } playerFrame)
        {
            (facingX, facingZ) = FirstNonZero(playerFrame.Direction.X, playerFrame.Direction.Z, facingX, facingZ);
        }
        // A committed swing turns the body to its strike facing, and a cast is a swing.
        state.FacingDegrees = swinging
            ? FacingSmoother.StepSwing(ref state.Facing, Degrees(facingX, facingZ), delta)
            : FacingSmoother.StepMovement(ref state.Facing, player.VelocityX, player.VelocityY, delta);
        TrackHealth(ref state, player.Health, player.MaxHealth, now, drawX, drawZ);
        TrackHealthLag(ref state, player.Health, player.MaxHealth, now, delta);
        // A grounded player is never lifted, whatever JumpHeight holds.
        var jumpHeight = player.IsAirborne ? player.JumpHeight : 0f;
        state.JumpHeight = jumpHeight;
        var radius = Readable(_style.PlayerRadius?.Invoke(player) ?? 0.8f);
        var visible = IsRigVisible(drawX, drawZ, radius, jumpHeight);
        // The controlled player and swinging bodies get priority cadence. A rig-less body always
        // counts as visible. A held body is never re-posed.
        var posed = PoseCadence.Step(ref state.PoseCadence,
            DisplayedWidth(radius), swinging || player.PlayerId == _scene.ControlledPlayerId, state.Selection.Rig is null || visible, delta,
            out var poseSeconds) && !Held(state, now);
        clip = AccountPoseTravel(ref state, clip, posed, visible, poseSeconds);
        var (drawClip, drawSwing) = HoldOrRecord(ref state, clip, swing, posed, now);
        // The stored position and radius serve arrow anchors and a later corpse.
        state = state with
        {
            X = drawX, Z = drawZ, RadiusMetres = radius, Color = ChallengerColor
        };
        _renderState[id] = state;
        DrawUnit(id, drawX, drawZ, radius, ChallengerColor, player.Health, player.MaxHealth, in state,
            drawClip, drawSwing, poseSeconds, posed, visible, jumpHeight, now);
        // A dead player never draws a cue.
        var aiming = player.IsAlive && TrackOwnCue(
            player.PlayerId, drawX, drawZ, radius, family, swing, committedSkill is not null, facingX, facingZ);

        // The player's own telegraph appears only for a live swing the cue did not already cover.
        if (swing is { Swing: >= 0 } ownSwing && !aiming)
            _combatOverlays.Add(new(drawX, drawZ, radius, facingX, facingZ,
                AttackTimeline.SwingProgress(ownSwing.Stage, ownSwing.Progress,
                    att.AttackWindupTicks, att.AttackStrikeTicks, att.AttackRecoveryTicks), true, false, false));
    }

    /// <summary>Draw one agent with its equipped weapon.</summary>
    private void DrawAgent(WorldStateSnapshot snapshot, AIAgentSnapshot agent, float drawX, float drawZ,
        float alpha, SnapshotTimeline timeline, float now, float delta)
    {
        var id = _identities.Get(new(ActorKind.Agent, agent.EntityId));
        _seen.Add(id);
        Revive(id);
        // Any team other than the friendly one is drawn hostile, with bosses set apart.
        var color = agent.TeamId == _style.FriendlyTeam
            ? ChallengerColor
            : _style.IsBoss(agent, _scene) ? BossColor : MasterColor;
        var radius = Readable(AgentBodyRadius(agent));
        _renderState.TryGetValue(id, out var state);
        var observedSpeed = ObserveTravel(id, ref state, drawX, drawZ, delta);
        var driving = timeline.IsStalled(now) ? 0f
            : timeline.TryAgentSpeed(agent.EntityId, agent.X, agent.Z, out var speed)
                ? speed : observedSpeed;
        var att = _presentation.AgentAttack(agent);
        var timing = _presentation.AgentTiming(agent);
        var phase = timing.Phase;
        var swinging = AttackTimeline.IsSwing(phase);
        TrackSwing(ref state, phase, timing.Tick);
        state.Selection = _painter.Select(_style.CreatureTemplate(agent.CreatureTemplateId), null);
        state.Loadout = UnitRigLoadout.Agent(agent.EquippedWeaponType);
        var family = _painter.AnimationFamily(state.Selection, state.Loadout);
        // An agent's own attack rides the same swing law as a player's, by PHASE.
        var clip = UnitClipSelector.SelectForAgent(agent.CurrentState, phase, att.ActiveAttackPreset, family,
            state.Swing, driving, state.Gait, new SwingPick(id, state.SwingStartTick, state.PreviousSwingClip));
        if (swinging) state.CurrentSwingClip = clip.Preferred;
        if (!swinging)
        {
            if (state.Gait is { } previous && previous != clip.Gait) _gaitChanges++;
            state.Gait = clip.Gait;
        }
        // A swinging agent faces its attack direction, falling back to its own facing when that is
        // zero.
        var (facingX, facingZ) = swinging
            ? FirstNonZero(att.AttackDirX, att.AttackDirZ, agent.FacingDirection.X, agent.FacingDirection.Z)
            : (agent.FacingDirection.X, agent.FacingDirection.Z);
        SwingSample? swing = swinging
            ? Swing(state.Swing, phase, snapshot.Tick, alpha, timing.Tick,
                att.AttackWindupTicks, att.AttackStrikeTicks, att.AttackRecoveryTicks)
            : null;
        if (swinging && agent.BowFrame is { IsValid: true } agentFrame)
        {
            (facingX, facingZ) = FirstNonZero(agentFrame.Direction.X, agentFrame.Direction.Z, facingX, facingZ);
        }
        // Only the committed attack holds its step: between swings a creature closes the last of its
        // angle with its normal turn, so settling on a target cannot visibly stall.
        state.FacingDegrees = swinging
            ? FacingSmoother.StepSwing(ref state.Facing, Degrees(facingX, facingZ), delta)
            : FacingSmoother.StepSettled(ref state.Facing, Degrees(facingX, facingZ), delta);
        TrackHealth(ref state, agent.Health, agent.MaxHealth, now, drawX, drawZ);
        TrackHealthLag(ref state, agent.Health, agent.MaxHealth, now, delta);
        var boss = _style.IsBoss(agent, _scene);
        var possessed = _style.ShowCrown(agent, _scene);
        var visible = IsRigVisible(drawX, drawZ, radius, 0f);
        // Bosses and the possessed body are posed with priority, like any swinging body.
        var posed = PoseCadence.Step(ref state.PoseCadence,
            DisplayedWidth(radius), swinging || boss || agent.EntityId == _scene.PossessedEntityId,
            state.Selection.Rig is null || visible, delta, out var poseSeconds) && !Held(state, now);
        clip = AccountPoseTravel(ref state, clip, posed, visible, poseSeconds);
        var (drawClip, drawSwing) = HoldOrRecord(ref state, clip, swing, posed, now);
        state = state with { X = drawX, Z = drawZ, RadiusMetres = radius, Color = color };
        _renderState[id] = state;
        var theme = _style.Indicators;
        // The theme may classify tiers; otherwise only bosses rise above common.
        var tier = theme.Tier?.Invoke(agent, _scene)
            ?? (boss ? UnitTier.Boss : UnitTier.Normal);
        DrawUnit(id, drawX, drawZ, radius, color, agent.Health, agent.MaxHealth, in state,
            drawClip, drawSwing, poseSeconds, posed, visible, 0f, now, tier, agent.TeamId != _style.FriendlyTeam,
            theme.Name?.Invoke(agent, _scene, tier));
        // A ready hostile's team reticle is live feedback, not a reason to discard other truthful overlays.
        var hostileThreat = agent.CurrentState == AIState.TargetAcquired
            && agent.TeamId == _style.HostileTeam;

        // Any swing draws the telegraph. Without one, only a ready hostile or a possessed agent
        // gets a non-telegraph overlay, at progress 0.
        if (swing is { } agentSwing)
            _combatOverlays.Add(new(drawX, drawZ, radius, facingX, facingZ,
                AttackTimeline.SwingProgress(agentSwing.Stage, agentSwing.Progress, att.AttackWindupTicks,
                    att.AttackStrikeTicks, att.AttackRecoveryTicks), true, possessed, hostileThreat));
        else if (hostileThreat || possessed)
            _combatOverlays.Add(new(drawX, drawZ, radius, agent.FacingDirection.X, agent.FacingDirection.Z, 0f,
                false, possessed, hostileThreat));
    }

    /// <summary>Measures how far the body actually travelled; a reset of that measurement forgets the actor's
    /// per-frame animation state.</summary>
    private float ObserveTravel(int actorId, ref ActorRenderState state, float x, float z, float seconds)
    {
        // On a measurement reset the actor's animation history is dropped, so pose, arrows,
        // facing, gait and hit reaction restart.
        var travelled = ObservedTravel.Sample(ref state.Travel, new(x, z), seconds, 3f);
        if (!travelled.Reset) return travelled.Speed;
        _painter.Forget(actorId);
        ForgetArrows(actorId);
        state.Facing = default;
        state.Gait = null;
        state.PoseCadence = default;
        state.DamageReaction.Active = false;
        return travelled.Speed;
    }

    /// <summary>Feed THIS frame's observed speed to the leg submovement, and only when the pose really changed —
    /// a gathered frame re-poses without travelling, and counting that gap again would scale a stand-still stride.</summary>
    private static ClipChoice AccountPoseTravel(ref ActorRenderState state, ClipChoice clip, bool posed, bool visible, float seconds)
    {
        // Travel while hidden is discarded, so a body coming back into view does not spend it as a
        // sudden stride.
        if (!visible)
        {
            state.Travel.PendingMetres = 0f;
            return clip with { GroundSpeed = 0f };
        }
        // Only a frame that actually posed consumes the pending travel.
        return posed ? clip with { GroundSpeed = ObservedTravel.ConsumeSpeed(ref state.Travel, seconds) } : clip;
    }

    private void DrawUnit(
        int actorId, float worldX, float worldZ, float radiusMetres, Color color, float health, float maxHealth,
        in ActorRenderState state, ClipChoice clip, SwingSample? swing, float poseDelta, bool posed, bool visible,
        float jumpHeightMetres, float now, UnitTier tier = UnitTier.Normal, bool hostile = false, string? name = null)
    {
        var centreScreen = _projection.ToScreen(worldX, worldZ);
        var radius = ToPixels(radiusMetres);
        var lift = HeightProjection.LiftPixels(jumpHeightMetres, _projection.PixelsPerMetre);
        var centre = new Vector2f(centreScreen.X, centreScreen.Y - lift);
        var drewRig = false;
        if (state.Selection.Rig is not null)
        {
            // A culled rig counts as drawn so no fallback disc appears, but it is moved from
            // visible to culled.
            if (!visible)
            {
                _visibleCount--;
                _culledCount++;
                drewRig = true;
            }
            else if (_painter.Pose(state.Selection, actorId, clip, swing, poseDelta, posed) is { } pose)
            {
                var swingStartTick = state.SwingStartTick;
                // Only clips named "attack_bow…" get a bow sample. While swinging, it records
                // whether one of this actor's arrows was released between the swing's start and
                // now.
                BowPresentationSample? bowSample = clip.Preferred.StartsWith("attack_bow", StringComparison.Ordinal)
                    ? swing is { Swing: >= 0 }
                        ? BowPresentationSample.ForAttack(swing,
                            _projectileLooks.Values.Any(p => p.Arrow && p.SourceActor == actorId
                                && p.ReleaseTick >= swingStartTick && p.ReleaseTick <= _presentation.Tick))
                        : BowPresentationSample.From(swing) : null;
                var paint = new RigPaint(centre, radius, color, state.FacingDegrees, state.Loadout,
                    CharacterMotion.Breath(actorId, now, clip.Gait is "walk" or "run" || swing is not null ? 1f : 0f),
                    Recoil(in state, now), 255, false, clip.Preferred, swing, bowSample);
                if (_painter.Paint(state.Selection, pose, in paint))
                {
                    // A ranged swing commits its launch when this snapshot draws. Capture the bow's own nock and
                    // world release point, then attach only the later authoritative projectile event to that history.
                    if (bowSample?.Nocked == true && _painter.LastArrowRelease is { } release)
                        RecordArrowRelease(actorId, release);
                    if (_painter.LastWeaponTip is { } tip) _weaponTips[actorId] = tip;
                    drewRig = true;
                }
            }
        }
        if (!drewRig)
        {
            // The batch is flushed so the directly drawn disc keeps its depth order.
            _painter.Flush();
            _fallbackCount++;
            _body.Radius = radius;
            _body.Origin = new(radius, radius);
            _body.Position = centre;
            _body.FillColor = color;
            _body.OutlineThickness = 0;
            _body.OutlineColor = new(12, 14, 18, 220);
            Engine.Target.Draw(_body);
        }
        // Bars are collected here and drawn after all bodies; a non-positive maximum shows no bar.
        if (maxHealth > 0)
            _healthOverlays.Add(new(centre, radius, health, maxHealth,
                // State is only retained for present actors; a body without an observed display value has no damage lag.
                state.HealthLag.Seen ? state.HealthLag.Shown : health, tier, hostile, name));
    }
    /// <summary>Opens a new swing when the simulated attack phase starts a new one — the current-edge detector.</summary>
    private static void TrackSwing(ref ActorRenderState state, AttackPhase phase, int phaseStartTick)
    {
        // Only a newly started swing bumps the counter and keeps the last clip as the one to avoid
        // next.
        if (AttackTimeline.IsNewSwing(state.AttackPhase, state.PhaseStartTick, phase, phaseStartTick))
        {
            state.Swing++;
            state.SwingStartTick = phaseStartTick;
            state.PreviousSwingClip = state.CurrentSwingClip;
        }
        state.AttackPhase = phase;
        state.PhaseStartTick = phaseStartTick;
    }

    /// <summary>The progress of the beat a snapshot is showing — the measurement is the estimator's.</summary>
    private SwingSample Swing(long swing, AttackPhase phase, int tick, float alpha, int phaseStartTick, int windupTicks, int strikeTicks, int recoveryTicks)
        => new(swing, AttackTimeline.StageOf(phase),
            Math.Clamp(((_presentation.Tick - phaseStartTick) / Math.Max(
                1, AttackTimeline.PhaseTicks(phase, windupTicks, strikeTicks, recoveryTicks))), 0f, 1f));

    /// <summary>Counts a real hit by the instant the simulated health falls, and births a flash there.
    /// Healing and restores both raise the value and stay quiet.</summary>
    private void TrackHealth(
        ref ActorRenderState state, float health, float maxHealth, float now, float x, float z)
    {
        // Only a measurable drop from a previously seen, living value is a hit.
        var struck = state.DamageReaction.Seen && state.DamageReaction.Health > 0f && health > 0f
            && health < state.DamageReaction.Health - 0.01f;
        // The hit is judged against the old value, so it must be decided before the reaction
        // records the new health.
        CharacterMotion.ObserveHealth(ref state.DamageReaction, health, now, maxHealth);
        // A killing blow (health 0) and drops under 0.01 start no flash.
        if (!struck) return;
        var strength = state.DamageReaction.Strength;
        _flashes.Add(new(x, z, now, strength));
        StrikeFlashesStarted++;
        // A strong blow holds the body for a moment; the spacing keeps a flurry reading as one push.
        if (HitStopFor(strength, now, state.LastHitStop))
        {
            state.HeldUntil = now + HitStopSeconds;
            state.LastHitStop = now;
            HitStops++;
        }
    }

    /// <summary>The hit-stop gate; anything that reports strength too leniently would resynthesise the
    /// routine hit the classifier exists to leave alone.</summary>
    public static bool HitStopFor(float strength, float now, float lastHitStop)
        => float.IsFinite(strength) && strength >= HitStopStrength
            && (!float.IsFinite(lastHitStop) || lastHitStop <= 0f
                || now - lastHitStop >= HitStopSpacingSeconds);

    /// <summary>Whether a hit is holding this actor on a frame.</summary>
    private static bool Held(in ActorRenderState state, float now) => now < state.HeldUntil;

    /// <summary>The pose a held body settles on; the pose the simulation has moved past otherwise.</summary>
    private static (ClipChoice, SwingSample?) HoldOrRecord(
        ref ActorRenderState state, ClipChoice clip, SwingSample? swing, bool posed, float now)
    {
        // While held, the last pose that was really posed is repeated; posing is suppressed
        // meanwhile, so nothing newer exists.
        if (Held(in state, now) && state.PosedClip is { } held) return (held, state.PosedSwing);
        if (posed)
        {
            // Recorded only on posed frames, so a hold freezes on a pose that was actually shown.
            state.PosedClip = clip;
            state.PosedSwing = swing;
        }
        return (clip, swing);
    }

    /// <summary>The engine has no cross-frame recorder, so the lag eases toward the rendered health
    /// here; the constants are the theme's, the clock belongs to this layer.</summary>
    private void TrackHealthLag(
        ref ActorRenderState state, float health, float maxHealth, float now, float delta)
    {
        var theme = _style.Indicators;
        DamageLag.Step(ref state.HealthLag, health, maxHealth, now, delta,
            theme.DamageLagHoldSeconds, theme.DamageLagDrainSeconds);
    }

    /// <summary>The rest of the reaction, for the art: a knockback only shifts the body if the pose chooses to.</summary>
    private float Recoil(in ActorRenderState state, float now)
        => 7f * CharacterMotion.Reaction(in state.DamageReaction, now, _painter.ImpactStyle);
    /// <summary>A standing body rises and settles slowly rather than holding dead still, phased by
    /// the actor so a crowd does not breathe in unison.</summary>
    private static float Breath(int actorId, float now) => CharacterMotion.Breath(actorId, now, 0f);

    /// <summary>A zero direction means "no fresh information"; keep facing instead of snapping to the east.</summary>
    private static (float X, float Z) FirstNonZero(float x, float z, float fallbackX, float fallbackZ)
        => x == 0 && z == 0 ? (fallbackX, fallbackZ) : (x, z);

    /// <summary>Degrees from a heading, or <see cref="float.NaN"/> for none — handed to the snapshot pose.</summary>
    private static float Degrees(float x, float z)
        => x == 0 && z == 0 ? float.NaN : MathF.Atan2(z, x) * 180f / MathF.PI;
    /// <summary>Stop treating a corpse placeholder as stale when its actor is present again.</summary>
    private void Revive(int actorId)
    {
        // Dropping the corpse also forgets its death pose and stuck arrows, so the returning body
        // starts fresh.
        if (_corpses.Remove(actorId))
        {
            _painter.Forget(actorId);
            ForgetArrows(actorId);
        }
    }

    /// <summary>Draws snapshot projectiles inside the arena: authored arrows, or a streak and core otherwise.</summary>
    private void DrawProjectiles(WorldStateSnapshot snapshot, SurfaceRect arena, SnapshotTimeline timeline,
        float alpha, float nowSeconds)
    {
        var projectiles = snapshot.Projectiles;
        for (var index = 0; index < projectiles.Count; index++)
        {
            var projectile = projectiles[index];
            var x = projectile.Position.X;
            var z = projectile.Position.Z;
            // Culled by the raw position, drawn at the interpolated one.
            if (!arena.Contains(x, z)) continue;
            var (drawX, drawZ) = timeline.ProjectilePosition(projectile.ProjectileId, x, z, alpha);
            var screen = _projection.ToScreen(drawX, drawZ);
            // Arrows draw themselves; only the rest fall through to the streak and core.
            if (DrawArrowProjectile(projectile, screen)) continue;
            var teamColor = projectile.TeamId == _style.FriendlyTeam ? ChallengerColor : MasterColor;
            var vx = projectile.Velocity.X;
            var vz = projectile.Velocity.Z;
            // A projectile with speed under 0.001 shows only its core.
            if (MathF.Sqrt(vx * vx + vz * vz) > 0.001f)
            {
                // The 0.5 m tail is 16 px at 32 px per metre.
                _projectileStreak.Size = new(ToPixels(0.5f), 2f);
                _projectileStreak.Origin = new(0f, 1f);
                _projectileStreak.Position = screen;
                // The streak points opposite the velocity, so it trails behind the core.
                _projectileStreak.Rotation = MathF.Atan2(-vz, -vx) * 180f / MathF.PI;
                _projectileStreak.FillColor = new Color(teamColor.R, teamColor.G, teamColor.B, 120);
                Engine.Target.Draw(_projectileStreak);
            }
            // Never under 2 px; 0.12 m is 3.84 px at 32 px per metre.
            var core = MathF.Max(2f, ToPixels(0.12f));
            _projectileCore.Radius = core;
            _projectileCore.Origin = new(core, core);
            _projectileCore.Position = screen;
            _projectileCore.FillColor = new Color(255, 244, 190);
            _projectileCore.OutlineThickness = 0f;
            _projectileCore.OutlineColor = new Color(teamColor.R, teamColor.G, teamColor.B, 200);
            Engine.Target.Draw(_projectileCore);
        }
    }

    /// <summary>Agent body radius from the profile, or the default friendly/hostile size.</summary>
    private float AgentBodyRadius(AIAgentSnapshot agent)
        => _style.AgentRadius is { } radius ? radius(agent)
            : agent.TeamId != _style.FriendlyTeam ? 0.6f : 0.75f;

    /// <summary>Grows a body that would display narrower than the profile's minimum width.</summary>
    private float Readable(float radiusMetres)
    {
        var minimum = _style.MinimumDisplayedWidth;
        // Written negated so NaN, zero and negative values pass through unchanged.
        if (!(minimum > 0f) || !(radiusMetres > 0f)) return radiusMetres;
        var displayed = DisplayedWidth(radiusMetres);
        // An infinite width never counts as too small, so an unusable camera leaves the radius
        // alone.
        if (!float.IsFinite(displayed) || !(displayed > 0f) || !(displayed < minimum)) return radiusMetres;
        // Scales to the minimum: 16 px shown against 24 px minimum grows the radius by 1.5.
        return radiusMetres * minimum / displayed;
    }

    /// <summary>A body's diameter in UI pixels, or infinity when the camera has no usable size.</summary>
    private float DisplayedWidth(float radiusMetres)
    {
        var viewWidth = Engine.Camera.Size.X;
        if (!float.IsFinite(viewWidth) || viewWidth <= 0f) return float.PositiveInfinity;
        // A 0.6 m radius is 38.4 px in the world; with a 1920-wide UI over a 960-wide camera it
        // shows as 76.8 UI px.
        return ToPixels(radiusMetres * 2f) * Engine.UiSize.X / viewWidth;
    }

    /// <summary>Whether a lifted body overlaps the painter's visible area.</summary>
    private bool IsRigVisible(float worldX, float worldZ, float radiusMetres, float jumpHeightMetres)
    {
        var screen = _projection.ToScreen(worldX, worldZ);
        screen.Y -= HeightProjection.LiftPixels(jumpHeightMetres, _projection.PixelsPerMetre);
        return _painter.IsVisible(screen, ToPixels(radiusMetres));
    }

    private readonly record struct ProjectileAppearance(bool Arrow, int SourceActor, int ReleaseTick,
        float ReleaseHeight, Vector2? ReleaseCentre, Vector2 ReleaseAxis);

    private readonly record struct OwnCue(float X, float Z, float DirectionX, float DirectionZ,
        AttackCueShape Shape, bool Swing = false);

    /// <summary>What a unit was last seen doing, across frames.
    /// Reset on death or release, like every other per-actor cache here.</summary>
    private struct ActorRenderState
    {
        public string? Gait;
        public FacingState Facing;
        public float FacingDegrees;
        public AttackPhase AttackPhase;
        public int PhaseStartTick;
        public long Swing;
        public int SwingStartTick;
        public float X;
        public float Z;
        public float RadiusMetres;
        public float JumpHeight;
        public Color Color;
        public PoseCadenceState PoseCadence;
        public ObservedTravelState Travel;
        public DamageReactionState DamageReaction;
        public float HeldUntil;
        public float LastHitStop;
        public ClipChoice? PosedClip;
        public SwingSample? PosedSwing;
        public string? CurrentSwingClip;
        public string? PreviousSwingClip;
        public DamageLagState HealthLag;
        public RigKitSelection Selection;
        public UnitRigLoadout Loadout;
    }
}
