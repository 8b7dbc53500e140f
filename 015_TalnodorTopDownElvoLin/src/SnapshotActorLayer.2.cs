/*
 * Draws every player, AI agent, projectile, corpse and hit flash from the latest world snapshot,
 * fetched through a supplied delegate on each Draw call. Positions come from the scene's timeline,
 * interpolated by an alpha between two ticks. Per-actor presentation state lives in dictionaries
 * keyed by dense ids from an identity map: facing, gait, swing counter, travel, damage reaction
 * and rig selection. That state is carried from frame to frame and turned into a corpse when the
 * snapshot marks the actor dead. A frame is painted in a fixed order: corpses, ground markers,
 * depth-sorted bodies, then health bars and combat marks on top, then projectiles, flashes and
 * skill effects. Cleanup after drawing forgets painter and identity state for actors that left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.UI;
using TalvoVia;
using BrileTec.Shared.AI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Snapshot;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
///     Paints combatants from display snapshots and keeps their identities and
///     presentation state.
/// </summary>
public sealed class SnapshotActorLayer : IClientLayer, IDisposable
{
    /// <summary>
    /// A rigged corpse holds its death pose for CorpseHoldSeconds and then fades over
    /// CorpseFadeSeconds. A shape-only corpse skips the hold and starts fading at once.
    /// </summary>
    private const float CorpseHoldSeconds = 1.6f;
    private const float CorpseFadeSeconds = 1f;
    /// <summary>
    /// Also the upper clamp on the per-frame delta in Draw, so after a long stall a single frame
    /// advances animation by at most 0.1 s.
    /// </summary>
    private const float StrikeFlashSeconds = 0.1f;
    private static readonly Color PossessedColor = new(255, 240, 140);
    private static readonly Color HealthBackColor = new(18, 20, 26, 200);
    private static readonly Color HealthColor = new(120, 220, 130);
    private static readonly Color TelegraphColor = new(255, 236, 150, 130);
    /// <summary>
    /// Called once in the constructor and again at the start of every Draw, so the scene, snapshot
    /// and timeline can change between frames.
    /// </summary>
    private readonly System.Func<SnapshotScene> _source;
    private SnapshotScene _scene;
    private UnitPresentationProfile _style;
    private readonly WorldProjection _projection;

    // Rebound on every draw.
    private Game Engine;
    private Game _attached;
    private bool _disposed;

    // Network snapshots carry "which entityId". The painter keys sprite animation
    // by index and the pose repository by identity, so both need actors to be
    // dense and stable before they are passed down.
    private readonly ActorIdentityMap _identities = new();

    // The animation ended with the snapshot that showed the death; only the
    // retained corpse remains, so that identity must survive cleanup.
    private readonly HashSet<int> _dead = [];

    // Reused, so the draw loop is not an allocation site.
    private readonly List<(float Depth, float X, float Z, int Index, bool Player)> _order = [];
    /// <summary>
    /// _seen holds ids actually drawn this frame. _alive holds every living actor in the snapshot,
    /// including those culled by the arena. The two differ, so an actor can keep its identity while
    /// its render state is dropped.
    /// </summary>
    private readonly HashSet<int> _seen = [], _alive = [];
    /// <summary>
    /// Scratch list. Ids are collected here first because a dictionary or set cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private readonly List<int> _departed = [];
    /// <summary>
    /// Presentation state per dense actor id that carries over between frames. It is removed once
    /// the actor is no longer drawn.
    /// </summary>
    private readonly Dictionary<int, ActorRenderState> _renderState = [];
    private readonly Dictionary<int, Corpse> _corpses = [];

    // Retained only for departed actors marked dead by the authoritative snapshot.
    private readonly HashSet<int> _retained = [];
    /// <summary>
    /// Flashes spawned by TrackHealth. They are removed by DrawStrikeFlashes once older than
    /// StrikeFlashSeconds.
    /// </summary>
    private readonly List<StrikeFlash> _flashes = [];
    private readonly AuthoritativeSkillLayer _skillEffects;
    /// <summary>
    /// Synchronized with each snapshot before any player is drawn, so DrawPlayer can sample a
    /// committed skill pose for the current render tick.
    /// </summary>
    private readonly CommittedSkillIndex _skills = new();
    private readonly RigUnitPainter _painter;
    /// <summary>
    /// When false, Dispose leaves the painter alive for its other owner.
    /// </summary>
    private readonly bool _ownsPainter;
    private readonly ResourceBar _resourceBar = new();
    private readonly List<HealthOverlay> _healthOverlays = [];
    private readonly List<CombatOverlay> _combatOverlays = [];
    /// <summary>
    /// A value of -1 means no previous draw, so the first frame after construction or Reset gets a
    /// zero delta.
    /// </summary>
    private float _lastDrawElapsed = -1;
    /// <summary>
    /// A value of -1 never matches a real epoch unless the timeline uses -1, so the first Draw
    /// normally clears state and adopts the timeline's epoch.
    /// </summary>
    private long _presentationEpoch = -1;
    /// <summary>
    /// Per-frame counters reported through Diagnostics. _visibleCount starts at the sorted actor
    /// count and is moved into _culledCount for each off-screen rigged actor.
    /// </summary>
    private int _visibleCount, _culledCount, _fallbackCount;

    // Pooled shapes. Each is configured and drawn immediately, so the draw loop
    // allocates nothing.
    private readonly CircleShape _shadow = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _teamRing = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _body = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly RectangleShape _telegraph = new(new Vector2f(1f, 1f));
    private readonly CircleShape _crown = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _corpseShape = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _flashShape = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly CircleShape _projectileCore = new(1f) { Origin = new Vector2f(1f, 1f) };
    private readonly RectangleShape _projectileStreak = new(new Vector2f(1f, 1f));
    /// <summary>
    /// Players, friendly agents and friendly projectiles share the friendly colour. Other teams use
    /// the hostile colour, or the boss colour when the style marks an agent as a boss.
    /// </summary>
    private Color ChallengerColor => _style.Friendly;
    private Color MasterColor => _style.Hostile;
    private Color BossColor => _style.Boss;

    public UnitPresentationProfile Style
    {
        get => _style;
        // A null style is rejected, so every draw path can read colours and flags without a check.
        set => _style = value ?? throw new System.ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Replaced at the end of each Draw, and reset to default when the snapshot is null.
    /// </summary>
    public UnitRenderDiagnostics Diagnostics { get; private set; }

    public SnapshotActorLayer(
        System.Func<SnapshotScene> scene,
        RigUnitPainter painter,
        UnitPresentationProfile style = null,
        WorldProjection projection = null,
        bool ownsPainter = true)
    {
        _source = scene;
        // The scene is read once here so _scene is non-null before the first Draw. Draw refreshes
        // it from the delegate anyway.
        _scene = scene();
        _painter = painter;
        _ownsPainter = ownsPainter;
        _style = style ?? new UnitPresentationProfile();
        // Without a projection, one metre maps to 32 pixels. The skill layer is given this same
        // projection, so its effects line up with the bodies.
        _projection = projection ?? new WorldProjection(32f);
        _skillEffects = new AuthoritativeSkillLayer(_projection);
    }

    // Everything on screen is the committed snapshot. Rebuilding the frame from
    // it is enough; nothing needs stepping.
    public void Update(float seconds)
    {
    }

    private float ToPixels(float metres) => metres * _projection.PixelsPerMetre;

    /// <summary>
    /// The room argument is ignored: any room change tears down the whole layer, just as closing
    /// the game does.
    /// </summary>
    private void LeaveRoom(string room) => Dispose();

    public void Reset()
    {
        // Each id in either render state or corpses is forgotten exactly once, thanks to Distinct.
        // Resetting the draw clock and epoch makes the next Draw start fresh.
        foreach (int id in _renderState.Keys.Concat(_corpses.Keys).Distinct()) _painter.Forget(id);
        _renderState.Clear();
        _corpses.Clear();
        _flashes.Clear();
        _identities.Clear();
        _skills.Reset();
        _lastDrawElapsed = -1;
        _presentationEpoch = -1;
    }

    public void Dispose()
    {
        // Safe to call twice. It runs from the game's Closed and RoomChanged events and may also
        // be called directly, so the flag stops a second teardown.
        if (_disposed) return;
        _disposed = true;
        Game game = _attached;
        if (game is not null)
        {
            game.Closed -= Dispose;
            game.RoomChanged -= LeaveRoom;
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
        _projectileCore.Dispose();
        _projectileStreak.Dispose();
        _resourceBar.Dispose();
        // The painter is disposed only when this layer owns it. Pooled shapes and the resource bar
        // are always disposed.
        if (_ownsPainter) _painter.Dispose();
    }

    public void Draw(Game game)
    {
        if (_disposed) return;

        Engine = game;
        // Only the first game seen is subscribed to. Later calls with another game still draw into
        // it through Engine but install no handlers.
        if (_attached is null)
        {
            _attached = game;
            game.Closed += Dispose;
            game.RoomChanged += LeaveRoom;
        }

        _scene = _source();
        WorldStateSnapshot snapshot = _scene.Snapshot;
        // With no snapshot there is nothing to present, so all carried state is dropped. The next
        // real snapshot then starts as if new.
        if (snapshot is null)
        {
            Reset();
            Diagnostics = default;
            return;
        }

        SurfaceRect arena = _scene.Bounds;
        float now = Engine.ElapsedSeconds;
        // Example: draws at 3.00 s and 3.50 s give a delta of 0.5, clamped to 0.1. The first draw,
        // with _lastDrawElapsed at -1, gets 0.
        float delta = _lastDrawElapsed < 0 ? 0f : Math.Clamp(now - _lastDrawElapsed, 0, StrikeFlashSeconds);
        _lastDrawElapsed = now;
        SnapshotTimeline timeline = _scene.Timeline;
        // A new timeline epoch means positions and ticks no longer continue from the last frame.
        // Everything tied to old ids is cleared as in Reset, except the draw clock, which keeps
        // running.
        if (_presentationEpoch != timeline.Epoch)
        {
            foreach (int id in _renderState.Keys.Concat(_corpses.Keys).Distinct())
                _painter.Forget(id);
            _renderState.Clear();
            _corpses.Clear();
            _flashes.Clear();
            _identities.Clear();
            _skills.Reset();
            _presentationEpoch = timeline.Epoch;
        }
        float alpha = timeline.Alpha(now);

        // Synchronized before the actor loops, because DrawPlayer samples _skills while they run.
        _skills.Synchronize(snapshot);

        // Draw order is by z.
        _order.Clear();
        _alive.Clear();
        _dead.Clear();
        // Agents and players are gathered into one list so they can be depth-sorted together. The
        // tuple stores the index back into the snapshot list, and a flag says which list.
        for (int index = 0; index < snapshot.Agents.Count; index++)
        {
            AIAgentSnapshot runner = snapshot.Agents[index];
            // A dead actor is recorded and skipped. ForgetDepartedActors later uses _dead to
            // decide whether a vanished actor leaves a corpse.
            if (!runner.IsAlive) { _dead.Add(_identities.Get(new ActorKey(ActorKind.Agent, runner.EntityId))); continue; }
            _alive.Add(_identities.Get(new ActorKey(ActorKind.Agent, runner.EntityId)));
            // Culling uses the raw snapshot position, but the stored draw position is the
            // interpolated one. An actor outside the arena stays in _alive but is never drawn or
            // marked seen.
            if (!arena.Contains(runner.X, runner.Z)) continue;
            (float drawX, float drawZ) = timeline.AgentPosition(runner.EntityId, runner.X, runner.Z, alpha);
            _order.Add((drawZ, drawX, drawZ, index, false));
        }

        for (int index = 0; index < snapshot.Players.Count; index++)
        {
            PlayerSnapshot runner = snapshot.Players[index];
            if (!runner.IsAlive) { _dead.Add(_identities.Get(new ActorKey(ActorKind.Player, runner.PlayerId))); continue; }
            _alive.Add(_identities.Get(new ActorKey(ActorKind.Player, runner.PlayerId)));
            if (!arena.Contains(runner.X, runner.Y)) continue;
            (float drawX, float drawZ) = timeline.PlayerPosition(runner.PlayerId, runner.X, runner.Y, alpha);
            _order.Add((drawZ, drawX, drawZ, index, true));
        }

        // Ascending z puts actors further up the screen first, so nearer bodies paint over them.
        // List.Sort is unstable, so actors at equal z have no fixed order.
        _order.Sort((a, b) => a.Depth.CompareTo(b.Depth));
        _visibleCount = _order.Count;
        _culledCount = 0;
        _fallbackCount = 0;
        // The painter is given the arena in pixels before any rigged drawing in this frame.
        _painter.BeginFrame(
            Engine.Target,
            new FloatRect(
                ToPixels(arena.X), ToPixels(arena.Y), ToPixels(arena.Width), ToPixels(arena.Height)));
        // Corpses are drawn and flushed first, so living bodies and their ground markers sit on
        // top of them.
        DrawCorpses(now, delta);
        _painter.Flush();
        DrawGroundPass(snapshot);
        _seen.Clear();
        _healthOverlays.Clear();
        _combatOverlays.Clear();
        // Each body is drawn in depth order. DrawPlayer and DrawAgent only queue their health and
        // combat overlays here.
        foreach ((float _, float drawX, float drawZ, int index, bool player) in _order)
            if (player) DrawPlayer(snapshot, snapshot.Players[index], drawX, drawZ, alpha, now, delta);
            else DrawAgent(snapshot, snapshot.Agents[index], drawX, drawZ, alpha, timeline, now, delta);

        // The final flush pushes any batched rig pieces to the target before the queued overlays,
        // so bars and marks appear above every body.
        _painter.Flush();
        foreach (HealthOverlay overlay in _healthOverlays) DrawHealth(overlay);
        foreach (CombatOverlay overlay in _combatOverlays)
        {
            if (overlay.Telegraph) DrawTelegraph(overlay.X, overlay.Z, overlay.DirectionX, overlay.DirectionZ, overlay.Progress);
            if (overlay.Crown) DrawCrown(overlay.X, overlay.Z, overlay.RadiusMetres);
            if (overlay.Facing) DrawFacing(overlay.X, overlay.Z, overlay.DirectionX, overlay.DirectionZ, overlay.RadiusMetres);
        }

        DrawProjectiles(snapshot, arena, timeline, alpha, now);
        DrawStrikeFlashes(now);
        _skillEffects.Draw(
            Engine,
            snapshot,
            SkillPoseTimeline.RenderTick(snapshot.Tick, timeline.Previous?.Tick, alpha));

        // Cleanup runs after drawing, because it reads _seen and _dead as filled during this
        // frame.
        ForgetDepartedActors(now);
        _retained.Clear();
        foreach (int actorId in _corpses.Keys) _retained.Add(actorId);
        // Ids with a live corpse are added to the retained set, so a dead actor's identity
        // outlives its render state until the corpse expires.
        _identities.Retain(_alive, _retained);

        Diagnostics = new UnitRenderDiagnostics(
            _visibleCount, _culledCount, _painter.Posed, _fallbackCount,
            _painter.Pieces, _painter.Vertices, _painter.BatchRuns);
    }

    private void DrawPlayer(
        WorldStateSnapshot snapshot,
        PlayerSnapshot player,
        float drawX,
        float drawZ,
        float alpha,
        float now,
        float delta)
    {
        // The same key the gather loop used, so this id matches the one recorded in _alive.
        int actorId = _identities.Get(new ActorKey(ActorKind.Player, player.PlayerId));
        _ = _seen.Add(actorId);
        // An actor drawn alive again loses any corpse it had, along with the painter's death
        // animation.
        Revive(actorId);
        // A new actor gets a default state. The struct is copied out, changed through ref calls,
        // and written back below.
        _ = _renderState.TryGetValue(actorId, out ActorRenderState state);
        // Speed comes from how far the interpolated draw position moved over the clamped delta,
        // not from the snapshot velocity.
        float observedSpeed = ObserveTravel(actorId, ref state, drawX, drawZ, delta);
        AttackPhase phase = player.CurrentAttackPhase;
        bool attacking = AttackTimeline.IsSwing(phase);
        // Must run before Swing is sampled, so a freshly started attack already has its
        // incremented swing counter.
        TrackSwing(ref state, phase, player.AttackPhaseStartTick);
        state.Selection = _painter.Select(null, _style.PlayerKit);
        state.Loadout = UnitRigLoadout.Player(player.EquippedWeaponTemplateId, player.EquippedOffhandTemplateId, player.EquippedArmorTemplateId, player.EquippedHelmetTemplateId);
        string family = _painter.AnimationFamily(state.Selection, state.Loadout);
        ClipChoice clip = UnitClipSelector.SelectForPlayer(
            observedSpeed, 0f, phase, player.ActiveAttackPreset, family, state.Swing, state.Gait, player.IsAirborne);

        // The gait holds while attacking.
        if (!attacking) state.Gait = clip.Gait;
        float directionX;
        float directionZ;
        // Facing follows velocity while moving. During an attack it uses the phase direction,
        // falling back to the general attack direction when the phase direction is exactly zero.
        if (!attacking) (directionX, directionZ) = (player.VelocityX, player.VelocityY);
        else (directionX, directionZ) = FirstNonZero(player.AttackPhaseDirX, player.AttackPhaseDirZ, player.AttackDirX, player.AttackDirY);
        SwingSample? attackSwing = attacking
            ? Swing(state.Swing, phase, snapshot.Tick, alpha, player.AttackPhaseStartTick, player.AttackWindupTicks, player.AttackStrikeTicks, player.AttackRecoveryTicks)
            : null;
        float poseTick = SkillPoseTimeline.RenderTick(
            snapshot.Tick,
            _scene.Timeline.Previous?.Tick,
            alpha);
        // A committed skill overrides the clip, the swing and the facing, and counts as attacking
        // for pose priority. Its direction falls back to the one chosen above when it is zero.
        CommittedSkillFrame? commitment = _skills.Sample(player.PlayerId, poseTick);
        if (commitment is { } committed)
        {
            clip = committed.Pose.Clip;
            attackSwing = committed.Pose.Swing;
            attacking = true;
            (directionX, directionZ) = FirstNonZero(
                committed.DirectionX,
                committed.DirectionZ,
                directionX,
                directionZ);
        }
        // A zero direction becomes NaN, which FacingSmoother receives as-is.
        float movementDegrees = Degrees(directionX, directionZ);
        float facingDelta = delta;
        bool attackingFacing = attackSwing is SwingSample { Stage: SwingStage.Windup or SwingStage.Strike };
        state.FacingDegrees = FacingSmoother.StepAction(ref state.Facing, movementDegrees, facingDelta, attackingFacing);
        // Runs each frame, so a health drop between snapshots spawns a strike flash at the current
        // draw position.
        TrackHealth(ref state, player.Health, now, drawX, drawZ);
        float jumpHeight = player.IsAirborne ? player.JumpHeight : 0f;
        // The radius is fixed at 0.8 m for players, and the visibility test is raised by the jump
        // height.
        bool onScreen = IsRigVisible(drawX, drawZ, 0.8f, jumpHeight);
        // Attacking and the locally controlled player are flagged for priority. An actor with no
        // rig is passed as visible whether or not it is on screen.
        bool posed = PoseCadence.Step(
            ref state.PoseCadence,
            DisplayedWidth(0.8f),
            attacking || player.PlayerId == _scene.ControlledPlayerId,
            state.Selection.Rig is null || onScreen,
            delta,
            out float seconds);
        clip = AccountPoseTravel(ref state, clip, posed, onScreen, seconds);
        // Position, radius and colour are stored with the state, because ForgetDepartedActors
        // builds a corpse from this copy if the player dies.
        _renderState[actorId] = state with { X = drawX, Z = drawZ, RadiusMetres = 0.8f, Color = ChallengerColor };

        DrawUnit(actorId, drawX, drawZ, 0.8f, ChallengerColor, player.Health, player.MaxHealth, state, clip, attackSwing, seconds, posed, onScreen, jumpHeight, now);
        // Only swings with a non-negative counter get a telegraph. Players never get a crown or
        // facing mark.
        if (attackSwing is SwingSample swing && swing.Swing >= 0)
            _combatOverlays.Add(new CombatOverlay(
                drawX,
                drawZ,
                0.8f,
                player.AttackDirX,
                player.AttackDirY,
                AttackTimeline.SwingProgress(
                    swing.Stage,
                    swing.Progress,
                    player.AttackWindupTicks,
                    player.AttackStrikeTicks,
                    player.AttackRecoveryTicks),
                true,
                false,
                false));
    }

    private void DrawAgent(
        WorldStateSnapshot snapshot,
        AIAgentSnapshot agent,
        float drawX,
        float drawZ,
        float alpha,
        SnapshotTimeline timeline,
        float now,
        float delta)
    {
        // Agents and players are keyed by separate kinds, so equal raw ids from the two lists
        // never share a dense id.
        int actorId = _identities.Get(new ActorKey(ActorKind.Agent, agent.EntityId));
        _ = _seen.Add(actorId);
        Revive(actorId);
        // This choice must match the one in DrawGroundPass, or a body and its ground ring would
        // differ in colour.
        Color color = agent.TeamId == _style.FriendlyTeam
            ? ChallengerColor
            : _style.IsBoss(agent, _scene) ? BossColor : MasterColor;
        // Friendly agents are drawn at 0.75 m and all others at 0.6 m. DrawGroundPass repeats
        // these values.
        float radius = agent.TeamId == _style.FriendlyTeam ? 0.75f : 0.6f;
        _ = _renderState.TryGetValue(actorId, out ActorRenderState state);
        float observedSpeed = ObserveTravel(actorId, ref state, drawX, drawZ, delta);
        AttackPhase phase = agent.CurrentAttackPhase;
        bool attacking = AttackTimeline.IsSwing(phase);
        TrackSwing(ref state, phase, agent.AttackPhaseStartTick);
        state.Selection = _painter.Select(_style.CreatureTemplate(agent.CreatureTemplateId), null);
        state.Loadout = UnitRigLoadout.Agent(agent.EquippedWeaponType);
        string family = _painter.AnimationFamily(state.Selection, state.Loadout);
        ClipChoice clip = UnitClipSelector.SelectForAgent(
            agent.CurrentState, phase, agent.ActiveAttackPreset, family, state.Swing, observedSpeed, state.Gait);
        if (!attacking) state.Gait = clip.Gait;
        float directionX;
        float directionZ;
        // Outside an attack, agents face their snapshot facing rather than their velocity.
        if (!attacking)
            (directionX, directionZ) = (agent.FacingDirection.X, agent.FacingDirection.Z);
        else
            (directionX, directionZ) = FirstNonZero(agent.AttackDirX, agent.AttackDirZ, agent.FacingDirection.X, agent.FacingDirection.Z);
        SwingSample? attackSwing = attacking
            ? Swing(state.Swing, phase, snapshot.Tick, alpha, agent.AttackPhaseStartTick, agent.AttackWindupTicks, agent.AttackStrikeTicks, agent.AttackRecoveryTicks)
            : null;
        float movementDegrees = Degrees(directionX, directionZ);
        float facingDelta = delta;
        bool attackingFacing = attackSwing is SwingSample { Stage: SwingStage.Windup or SwingStage.Strike };
        state.FacingDegrees = FacingSmoother.StepAction(ref state.Facing, movementDegrees, facingDelta, attackingFacing);
        TrackHealth(ref state, agent.Health, now, drawX, drawZ);
        // Bosses join attacking agents and the possessed entity in getting pose priority from
        // PoseCadence.
        bool isBoss = _style.IsBoss(agent, _scene);
        bool showCrown = _style.ShowCrown(agent, _scene);
        bool onScreen = IsRigVisible(drawX, drawZ, radius, 0f);
        bool posed = PoseCadence.Step(
            ref state.PoseCadence,
            DisplayedWidth(radius),
            attacking || isBoss || agent.EntityId == _scene.PossessedEntityId,
            state.Selection.Rig is null || onScreen,
            delta,
            out float seconds);
        clip = AccountPoseTravel(ref state, clip, posed, onScreen, seconds);
        _renderState[actorId] = state with { X = drawX, Z = drawZ, RadiusMetres = radius, Color = color };

        DrawUnit(actorId, drawX, drawZ, radius, color, agent.Health, agent.MaxHealth, state, clip, attackSwing, seconds, posed, onScreen, 0f, now);
        // An agent gets this mark while it chases as a member of the hostile team. The flag goes
        // into the overlay's Facing slot, so DrawFacing draws it.
        bool aggroRing = agent.CurrentState == AIState.Chase && agent.TeamId == _style.HostileTeam;
        // A swinging agent gets a telegraph, plus crown and facing marks as flagged. Without a
        // swing, an overlay is queued only when one of those marks is needed, with zero progress.
        if (attackSwing is SwingSample swing)
            _combatOverlays.Add(new CombatOverlay(
                drawX,
                drawZ,
                radius,
                agent.AttackDirX,
                agent.AttackDirZ,
                AttackTimeline.SwingProgress(
                    swing.Stage,
                    swing.Progress,
                    agent.AttackWindupTicks,
                    agent.AttackStrikeTicks,
                    agent.AttackRecoveryTicks),
                true,
                showCrown,
                aggroRing));
        else if (aggroRing || showCrown)
            _combatOverlays.Add(new CombatOverlay(
                drawX, drawZ, radius, agent.FacingDirection.X, agent.FacingDirection.Z,
                0f, false, showCrown, aggroRing));
    }

    private float ObserveTravel(
        int actorId,
        ref ActorRenderState state,
        float x,
        float z,
        float seconds)
    {
        // The sampler keeps running travel in state.Travel. When it reports a reset, every
        // animation-continuity field is cleared so the actor does not blend from a stale pose.
        ObservedTravelSample travel = ObservedTravel.Sample(
            ref state.Travel,
            new System.Numerics.Vector2(x, z),
            seconds,
            3f);
        // Painter state for this actor is dropped too, so its rig restarts rather than carrying on
        // from the old pose.
        if (travel.Reset)
        {
            _painter.Forget(actorId);
            state.Facing = default;
            state.Gait = null;
            state.PoseCadence = default;
            state.DamageReaction.Active = false;
        }

        return travel.Speed;
    }

    private static ClipChoice AccountPoseTravel(
        ref ActorRenderState state,
        ClipChoice clip,
        bool posed,
        bool visible,
        float seconds)
    {
        // An off-screen actor discards accumulated travel, so it does not lurch forward when it
        // comes back into view.
        if (!visible)
        {
            state.Travel.PendingMetres = 0f;
            return clip with { GroundSpeed = 0f };
        }

        // Travel builds up over frames that are skipped and is spent as ground speed on the next
        // frame that is actually posed.
        return posed
            ? clip with { GroundSpeed = ObservedTravel.ConsumeSpeed(ref state.Travel, seconds) }
            : clip;
    }

    private void DrawUnit(
        int actorId,
        float worldX,
        float worldZ,
        float radiusMetres,
        Color color,
        float health,
        float maxHealth,
        in ActorRenderState state,
        ClipChoice clip,
        SwingSample? swing,
        float poseDelta,
        bool posed,
        bool visible,
        float jumpHeightMetres,
        float now)
    {
        // The body is drawn at the projected point raised by the jump height. The same raised
        // point anchors the health bar.
        Vector2f center = _projection.ToScreen(worldX, worldZ);
        float radiusPixels = ToPixels(radiusMetres);
        float jumpLift = HeightProjection.LiftPixels(jumpHeightMetres, _projection.PixelsPerMetre);
        Vector2f lifted = new(center.X, center.Y - jumpLift);
        bool drawnByRig = false;
        if (state.Selection.Rig is not null)
        {
            // A rigged actor off screen counts as culled, not drawn. Setting drawnByRig stops it
            // falling through to the circle fallback.
            if (!visible)
            {
                _visibleCount--;
                _culledCount++;
                drawnByRig = true;
            }
            else
            {
                // The rig is posed with the seconds PoseCadence granted. Breath runs at full
                // strength only while walking, running or swinging.
                RigPoseFrame pose = _painter.Pose(state.Selection, actorId, clip, swing, poseDelta, posed);
                bool moving = clip.Gait is "walk" or "run";
                if (pose is not null && _painter.Paint(state.Selection, pose, new RigPaint(
                    lifted, radiusPixels, color, state.FacingDegrees, state.Loadout,
                    CharacterMotion.Breath(actorId, now, moving || swing.HasValue ? 1f : 0f), Recoil(in state, now),
                    255, false, clip.Preferred, swing)))
                    drawnByRig = true;
            }
        }

        // A flat circle is drawn when there is no rig, or when posing or painting failed.
        if (!drawnByRig)
        {
            // Flushed first so rig pieces batched earlier reach the target before this circle,
            // keeping depth order.
            _painter.Flush();
            _fallbackCount++;
            _body.Radius = radiusPixels;
            _body.Origin = new Vector2f(radiusPixels, radiusPixels);
            _body.Position = lifted;
            _body.FillColor = color;
            _body.OutlineThickness = 0f;
            _body.OutlineColor = new Color(12, 14, 18, 220);
            Engine.Target.Draw(_body);
        }

        // Actors with a maximum health of zero or less get no bar. Otherwise the bar is queued and
        // drawn after every body.
        if (maxHealth > 0f)
            _healthOverlays.Add(new HealthOverlay(
                lifted,
                radiusPixels,
                health,
                maxHealth));
    }

    private static void TrackSwing(ref ActorRenderState state, AttackPhase phase, int phaseStartTick)
    {
        // The swing counter increments only when the timeline sees a new swing. The stored phase
        // and start tick are then updated, so the next call compares against this frame.
        if (AttackTimeline.IsNewSwing(state.AttackPhase, state.PhaseStartTick, phase, phaseStartTick))
            state.Swing++;
        state.AttackPhase = phase;
        state.PhaseStartTick = phaseStartTick;
    }

    /// <summary>
    /// Progress uses the snapshot tick, the interpolation alpha and the previous snapshot's tick to
    /// place the render time inside the current phase's length.
    /// </summary>
    private SwingSample Swing(
        long swing,
        AttackPhase phase,
        int tick,
        float alpha,
        int phaseStartTick,
        int windupTicks,
        int strikeTicks,
        int recoveryTicks) =>
        new(
            swing,
            AttackTimeline.StageOf(phase),
            AttackTimeline.PhaseProgress(
                tick,
                alpha,
                phaseStartTick,
                AttackTimeline.PhaseTicks(phase, windupTicks, strikeTicks, recoveryTicks),
                _scene.Timeline.Previous?.Tick));

    // Pain is read from the authoritative snapshot, not from input or animation.
    private void TrackHealth(ref ActorRenderState state, float health, float now, float x, float z)
    {
        // The flash test reads the previous health before ObserveHealth overwrites it. Example: 50
        // to 42 flashes; 50 to 0 (death) or 50 to 49.995 does not; the first observation never
        // flashes.
        bool flash = state.DamageReaction.Seen && state.DamageReaction.Health > 0f &&
            health > 0f && health < state.DamageReaction.Health - 0.01f;
        CharacterMotion.ObserveHealth(ref state.DamageReaction, health, now);
        if (flash) _flashes.Add(new StrikeFlash(x, z, now));
    }

    /// <summary>
    /// Recoil is the current damage reaction scaled by 7 and passed to the rig paint.
    /// </summary>
    private static float Recoil(in ActorRenderState state, float now)
        => 7f * CharacterMotion.Reaction(in state.DamageReaction, now);

    private static float Breath(int actorId, float now)
        => CharacterMotion.Breath(actorId, now, 0f);

    /// <summary>
    /// Only an exact zero vector falls back. Example: (0, 0, 1, 0) gives (1, 0), while (0.001, 0,
    /// 1, 0) keeps (0.001, 0).
    /// </summary>
    private static (float X, float Z) FirstNonZero(
        float x,
        float z,
        float fallbackX,
        float fallbackZ) =>
        x == 0f && z == 0f ? (fallbackX, fallbackZ) : (x, z);

    /// <summary>
    /// Degrees are measured from +X towards +Z. Example: (0, 1) gives 90 and (-1, 0) gives 180.
    /// </summary>
    private static float Degrees(float x, float z) =>
        x == 0f && z == 0f ? float.NaN : MathF.Atan2(z, x) * 180f / System.MathF.PI;

    /// <summary>
    /// Removing a corpse also forgets its painter state, so a revived actor's rig does not resume
    /// the death clip.
    /// </summary>
    private void Revive(int actorId)
    {
        if (_corpses.Remove(actorId)) _painter.Forget(actorId);
    }

    private void DrawProjectiles(
        WorldStateSnapshot snapshot,
        SurfaceRect arena,
        SnapshotTimeline timeline,
        float alpha,
        float nowSeconds)
    {
        IReadOnlyList<ProjectileSnapshot> projectiles = snapshot.Projectiles;
        // Projectiles keep no state between frames. Each is culled by its raw position and drawn
        // at its interpolated one.
        for (int index = 0; index < projectiles.Count; index++)
        {
            ProjectileSnapshot projectile = projectiles[index];
            float x = projectile.Position.X;
            float z = projectile.Position.Z;
            // The arena test uses the snapshot position. The interpolated position may still land
            // slightly outside it.
            if (!arena.Contains(x, z)) continue;
            (float drawX, float drawZ) = timeline.ProjectilePosition(projectile.ProjectileId, x, z, alpha);
            Vector2f screen = _projection.ToScreen(drawX, drawZ);
            Color color = projectile.TeamId == _style.FriendlyTeam ? ChallengerColor : MasterColor;

            float directionSq = projectile.Velocity.X * projectile.Velocity.X +
                projectile.Velocity.Z * projectile.Velocity.Z;
            // Near-stationary projectiles, at 0.001 m/s or less, get no streak, which also avoids
            // an undefined angle.
            if (MathF.Sqrt(directionSq) > 0.001f)
            {
                _projectileStreak.Size = new Vector2f(ToPixels(0.5f), 2f);
                _projectileStreak.Origin = new Vector2f(0f, 1f);
                _projectileStreak.Position = screen;
                // The angle is taken from the negated velocity, so the 0.5 m streak trails behind
                // the projectile. Its origin at half the 2 px height centres it on that line.
                _projectileStreak.Rotation = MathF.Atan2(-projectile.Velocity.Z, -projectile.Velocity.X) * 180f / System.MathF.PI;
                _projectileStreak.FillColor = new Color(color.R, color.G, color.B, 120);
                Engine.Target.Draw(_projectileStreak);
            }

            // At the default 32 px/m, 0.12 m is 3.84 px. The 2 px floor only applies at smaller
            // scales.
            float coreRadius = MathF.Max(2f, ToPixels(0.12f));
            _projectileCore.Radius = coreRadius;
            _projectileCore.Origin = new Vector2f(coreRadius, coreRadius);
            _projectileCore.Position = screen;
            _projectileCore.FillColor = new Color(255, 244, 190);
            _projectileCore.OutlineThickness = 0f;
            _projectileCore.OutlineColor = new Color(color.R, color.G, color.B, 200);
            Engine.Target.Draw(_projectileCore);
        }
    }

    private void ForgetDepartedActors(float nowSeconds)
    {
        // Render states not drawn this frame are collected first, because they cannot be removed
        // while the dictionary is being enumerated.
        _departed.Clear();
        foreach (int actorId in _renderState.Keys)
            if (!_seen.Contains(actorId)) _departed.Add(actorId);

        foreach (int actorId in _departed)
        {
            ActorRenderState state = _renderState[actorId];
            // A corpse is made only if the snapshot listed the actor as dead this frame. Actors
            // that simply left, or were culled by the arena, vanish with no corpse.
            if (_dead.Contains(actorId))
                _corpses[actorId] = new Corpse(
                    state.X,
                    state.Z,
                    state.RadiusMetres,
                    state.Color,
                    nowSeconds,
                    state.Selection,
                    state.Loadout,
                    state.FacingDegrees,
                    state.Selection.Rig is not null);
            _renderState.Remove(actorId);
        }

        // Painter identity also owns one independent animation frame per actor from every
        // installed rig. Retain state through death so the animation can finish; after the
        // corpse expires, retire every rig that still knows that entity.
        foreach (ElvoLinRigAdapter rig in _painter.Rigs)
        {
            // For each rig, tracked ids that were neither drawn nor kept as corpses are forgotten.
            // This catches rig state that outlived both the render state and the corpse.
            _departed.Clear();
            foreach (int actorId in rig.TrackedActorIds)
                if (!_seen.Contains(actorId) && !_corpses.ContainsKey(actorId))
                    _departed.Add(actorId);
            foreach (int actorId in _departed) _painter.Forget(actorId);
        }
    }

    // A body lingers in the pose it fell in, drained to transparency over a second once
    // its own animation has finished, and is removed along with its renderer state. The
    // shape fallback fades and shrinks the flat dot instead.
    private void DrawCorpses(float nowSeconds, float delta)
    {
        // Corpses are drawn before ground markers, shadowed by nothing, and each expired one is
        // removed after the loop.
        if (_corpses.Count == 0) return;
        _departed.Clear();
        foreach ((int actorId, Corpse corpse) in _corpses)
        {
            (float _, float _, float _, Color _, float diedAtSeconds, RigKitSelection selection, UnitRigLoadout loadout, float facingDegrees, bool rigged) = corpse;
            float held = rigged ? CorpseHoldSeconds : 0f;
            // Example: a rigged corpse that died at 10.0 s gives, at 12.1 s, (12.1 - 10 - 1.6) / 1
            // = 0.5, so fade 0.5 and alpha about 127. During the hold the value is negative and
            // clamps to full opacity.
            float lingering = (nowSeconds - diedAtSeconds - held) / CorpseFadeSeconds;
            // At 1 or more the corpse has fully faded. It is queued for removal rather than
            // removed inside the enumeration.
            if (lingering >= 1f) { _departed.Add(actorId); continue; }
            float fade = 1f - Math.Clamp(lingering, 0f, 1f);
            Vector2f position = _projection.ToScreen(corpse.X, corpse.Z);
            if (rigged)
            {
                // The death clip is chosen per actor id, posed at full priority, and painted
                // flagged as a corpse with the fade applied to its alpha.
                RigPoseFrame pose = _painter.Pose(selection, actorId, UnitClipSelector.DeathChoice(actorId), null, delta, true);
                if (pose is not null && _painter.Paint(selection, pose, new RigPaint(
                    position, ToPixels(corpse.RadiusMetres), corpse.Color, corpse.FacingDegrees, loadout,
                    1f, 0f, (byte)(255f * fade), true, "", null)))
                    continue;
            }

            // Shape corpses, and rigged ones whose paint failed, become a flattened
            // half-brightness ellipse. It shrinks from 100 % to 80 % of the radius as alpha falls
            // from 140.
            _painter.Flush();
            float radius = ToPixels(corpse.RadiusMetres) * (0.8f + 0.2f * fade);
            _corpseShape.Radius = radius;
            _corpseShape.Origin = new Vector2f(radius, radius * 0.5f);
            _corpseShape.Scale = new Vector2f(1f, 0.5f);
            _corpseShape.Position = position;
            _corpseShape.FillColor = new Color((byte)(corpse.Color.R / 2), (byte)(corpse.Color.G / 2), (byte)(corpse.Color.B / 2), (byte)(140f * fade));
            _corpseShape.OutlineThickness = 0f;
            Engine.Target.Draw(_corpseShape);
        }

        // Removal also forgets painter state, so the death animation's frame is released with the
        // corpse.
        foreach (int actorId in _departed) { _corpses.Remove(actorId); _painter.Forget(actorId); }
    }

    // A brief flash past the victim where it was struck, so an unarmed strike lands on
    // something visible.
    private void DrawStrikeFlashes(float nowSeconds)
    {
        // The loop runs backwards, so RemoveAt does not shift flashes still to be visited.
        for (int index = _flashes.Count - 1; index >= 0; index--)
        {
            StrikeFlash flash = _flashes[index];
            // Age is the fraction of StrikeFlashSeconds elapsed. Example: 0.05 s old gives 0.5, so
            // radius 0.22 m and alpha 75.
            float age = (nowSeconds - flash.BornAtSeconds) / StrikeFlashSeconds;
            if (age >= 1f)
            {
                _flashes.RemoveAt(index);
                continue;
            }

            age = Math.Clamp(age, 0f, 1f);
            // The radius grows from 0.12 m to 0.32 m while the alpha falls from 150 to 0.
            float radius = ToPixels(0.12f + 0.2f * age);
            _flashShape.Radius = radius;
            _flashShape.Origin = new Vector2f(radius, radius);
            _flashShape.Position = _projection.ToScreen(flash.X, flash.Z);
            _flashShape.FillColor = new Color(255, 244, 214, (byte)(150f * (1f - age)));
            _flashShape.OutlineThickness = 0f;
            Engine.Target.Draw(_flashShape);
        }
    }

    // Every shadow and team marker is drawn before the first rigged body. Leaving the
    // interleaved order to sprite state splits batches around markers at the ground line.
    private void DrawGroundPass(WorldStateSnapshot snapshot)
    {
        // Markers follow the same sorted order and index lookups as the body pass, using the same
        // radii and colours.
        foreach ((float _, float drawX, float drawZ, int index, bool player) in _order)
        {
            if (player)
            {
                PlayerSnapshot standing = snapshot.Players[index];
                DrawGroundMarker(drawX, drawZ, 0.8f, ChallengerColor, standing.IsAirborne ? standing.JumpHeight : 0f);
                continue;
            }

            AIAgentSnapshot ground = snapshot.Agents[index];
            // This colour choice copies DrawAgent's and must be changed together with it.
            Color color = ground.TeamId == _style.FriendlyTeam
                ? ChallengerColor
                : _style.IsBoss(ground, _scene) ? BossColor : MasterColor;
            DrawGroundMarker(drawX, drawZ, ground.TeamId == _style.FriendlyTeam ? 0.75f : 0.6f, color, 0f);
        }
    }

    private void DrawGroundMarker(float worldX, float worldZ, float radiusMetres, Color color, float jumpHeightMetres)
    {
        Vector2f center = _projection.ToScreen(worldX, worldZ);
        float radius = ToPixels(radiusMetres);

        // The shadow shrinks as the body rises off the ground.
        float shadowScale = HeightProjection.ShadowScale(jumpHeightMetres);
        // Shadow size shrinks with jump height through ShadowScale. The shadow is squashed to 62 %
        // vertically and offset 3 px right and 0.55 radius down.
        _shadow.Radius = radius * 0.92f * shadowScale;
        _shadow.Origin = new Vector2f(_shadow.Radius, _shadow.Radius * 0.62f);
        _shadow.Scale = new Vector2f(1f, 0.62f);
        _shadow.Position = center + new Vector2f(3f, radius * 0.55f);
        _shadow.FillColor = new Color(2, 5, 9, _style.ShadowOpacity);
        _shadow.OutlineThickness = 0f;
        Engine.Target.Draw(_shadow);
        // Team rings are optional. When on, the ring is 1.18 times the body radius with an outline
        // of at least 1.5 px.
        if (!_style.TeamMarkers) return;
        _teamRing.Radius = radius * 1.18f;
        _teamRing.Origin = new Vector2f(_teamRing.Radius, _teamRing.Radius);
        _teamRing.Scale = new Vector2f(1f, 1f);
        _teamRing.Position = center;
        _teamRing.FillColor = Color.Transparent;
        _teamRing.OutlineThickness = MathF.Max(1.5f, radius * 0.12f);
        _teamRing.OutlineColor = new Color(color.R, color.G, color.B, 190);
        Engine.Target.Draw(_teamRing);
    }

    private void DrawHealth(HealthOverlay overlay)
    {
        // Example: at 32 px/m a 0.8 m player is 25.6 px in radius, giving a 61.44 px wide bar
        // about 5.6 px tall, 8 px above the lifted top. The bar is red at or below 30 % health,
        // amber at or below 60 %, and green above that.
        float width = overlay.RadiusPixels * 2.4f;
        float fraction = UiLayout.Fraction(overlay.Health, overlay.MaxHealth);
        Vector2f barPosition = new(overlay.Lifted.X - width * 0.5f, overlay.Lifted.Y - overlay.RadiusPixels - 8f);
        float height = MathF.Max(4f, overlay.RadiusPixels * 0.22f);
        _resourceBar.Draw(
            Engine.Target,
            new FloatRect(barPosition.X, barPosition.Y, width, height),
            overlay.Health,
            overlay.MaxHealth,
            HealthBackColor,
            fraction <= 0.3f ? new Color(244, 88, 94) : fraction <= 0.6f ? new Color(238, 184, 82) : HealthColor);
    }

    private float DisplayedWidth(float radiusMetres)
    {
        // A non-finite or non-positive camera size returns infinity, rather than dividing by it.
        float halfViewMetres = Engine.Camera.Size.X;
        if (!float.IsFinite(halfViewMetres) || halfViewMetres <= 0f) return float.PositiveInfinity;
        float displayedWidth = Engine.UiSize.X;
        // Example: a 0.8 m radius at 32 px/m is 51.2 px; with a UI width of 1280 and a camera size
        // of 640 this gives 102.4.
        return ToPixels(radiusMetres * 2f) * displayedWidth / halfViewMetres;
    }

    // Off-screen: do not animate or record the body.
    private bool IsRigVisible(float worldX, float worldZ, float radiusMetres, float jumpHeightMetres)
    {
        // The test point is raised by the jump height, as in DrawUnit, so an airborne actor is
        // tested where it is drawn.
        Vector2f center = _projection.ToScreen(worldX, worldZ);
        center.Y -= HeightProjection.LiftPixels(jumpHeightMetres, _projection.PixelsPerMetre);
        return _painter.IsVisible(center, ToPixels(radiusMetres));
    }

    private void DrawTelegraph(float worldX, float worldZ, float dirX, float dirZ, float progress)
    {
        // Length grows from 1.2 m to 2.1 m with clamped progress. Example: progress 0.5 gives 1.65
        // m, or 52.8 px at 32 px/m. The 4 px bar is centred on the direction line.
        float length = ToPixels(1.2f + Math.Clamp(progress, 0f, 1f) * 0.9f);
        Vector2f center = _projection.ToScreen(worldX, worldZ);
        _telegraph.Size = new Vector2f(length, 4f);
        _telegraph.Origin = new Vector2f(0, 2);
        _telegraph.Position = center;
        _telegraph.Rotation = MathF.Atan2(dirZ, dirX) * 180f / System.MathF.PI;
        _telegraph.FillColor = TelegraphColor;
        Engine.Target.Draw(_telegraph);
    }

    // Where an actor is looking.
    private void DrawFacing(float worldX, float worldZ, float dirX, float dirZ, float radiusMetres)
    {
        // A zero direction draws nothing, because it has no angle.
        if (dirX == 0 && dirZ == 0) return;
        Vector2f center = _projection.ToScreen(worldX, worldZ);
        // Shares the telegraph rectangle, so size, origin, rotation and colour are all set again
        // each time.
        _telegraph.Size = new Vector2f(ToPixels(radiusMetres * 1.6f), 1.5f);
        _telegraph.Origin = new Vector2f(0, 0.75f);
        _telegraph.Position = center;
        _telegraph.Rotation = MathF.Atan2(dirZ, dirX) * 180f / System.MathF.PI;
        _telegraph.FillColor = new Color(255, 255, 255, 70);
        Engine.Target.Draw(_telegraph);
    }

    // The possession marker: which body the human input currently drives, drawn above it so
    // the player can tell it apart from a party member under host authority.
    private void DrawCrown(float worldX, float worldZ, float radiusMetres)
    {
        Vector2f center = _projection.ToScreen(worldX, worldZ);

        // The mark sits clear of the head rather than over it.
        float radius = ToPixels(radiusMetres) * 0.45f;
        // The triangle's radius is 45 % of the body radius. It sits one body radius plus 16 px
        // above the centre.
        _crown.Radius = radius;
        _crown.Origin = new Vector2f(radius, radius);
        // Setting three points turns the pooled circle into a triangle. It is set on every call,
        // and only this method uses the shape.
        _crown.SetPointCount(3);
        _crown.Position = new Vector2f(center.X, center.Y - ToPixels(radiusMetres) - 16f);
        _crown.FillColor = PossessedColor;
        Engine.Target.Draw(_crown);
    }

    /// <summary>
    /// A snapshot of the actor's last render state at death. Rigged decides whether a hold precedes
    /// the fade and whether the death clip is tried.
    /// </summary>
    private readonly record struct Corpse(
        float X,
        float Z,
        float RadiusMetres,
        Color Color,
        float DiedAtSeconds,
        RigKitSelection Selection,
        UnitRigLoadout Loadout,
        float FacingDegrees,
        bool Rigged);

    /// <summary>
    /// The position is fixed where the hit was seen; the flash does not follow the actor.
    /// </summary>
    private readonly record struct StrikeFlash(float X, float Z, float BornAtSeconds);

    /// <summary>
    /// Lifted is already in screen pixels, so bars queued during the body pass need no further
    /// projection.
    /// </summary>
    private readonly record struct HealthOverlay(Vector2f Lifted, float RadiusPixels, float Health, float MaxHealth);

    /// <summary>
    /// One queued overlay per actor per frame. Its three flags choose which of telegraph, crown and
    /// facing line DrawCombat draws over the bodies.
    /// </summary>
    private readonly record struct CombatOverlay(
        float X,
        float Z,
        float RadiusMetres,
        float DirectionX,
        float DirectionZ,
        float Progress,
        bool Telegraph,
        bool Crown,
        bool Facing);

    /// <summary>
    /// A mutable struct stored by value in _renderState, so changes only stick once the whole copy
    /// is written back.
    /// </summary>
    private struct ActorRenderState
    {
        public string Gait;
        public FacingState Facing;
        public float FacingDegrees;
        public AttackPhase AttackPhase;
        public int PhaseStartTick;
        /// <summary>
        /// Counts swings seen by TrackSwing and is fed to clip selection and sampling, so a new
        /// swing restarts its animation.
        /// </summary>
        public long Swing;
        public float X;
        public float Z;
        public float RadiusMetres;
        public Color Color;
        public PoseCadenceState PoseCadence;
        public ObservedTravelState Travel;
        public DamageReactionState DamageReaction;
        public RigKitSelection Selection;
        public UnitRigLoadout Loadout;
    }
}
