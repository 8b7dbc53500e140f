/*
 * Builds the battlefield and match rooms for one game, from one of three setups: a local session
 * from a scenario, a direct join to a host, or a public shell with a directory endpoint and an
 * account service. Navigate and LaunchFromStudio go through Transition. Transition detaches the
 * live directors, stores the next plan in Pending and hands the room load and the shutdowns to a
 * RoomTransition. When a room is entered, SetDesign reads and clears Pending, then places the
 * director, input, render layers and HUD for that room. Fixture-only Smoke properties, read in
 * SetDesign, add scripted drivers and screenshot triggers on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talnodor.TopDown.ElvoLin;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using TalvoVia;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Net;

namespace Galtarex.Game;

public sealed class MatchRooms : RoomData
{
    /// <summary>
    /// Room names returned by GetRooms, compared in SetDesign and passed to LoadRoom by Transition.
    /// </summary>
    public const string Battlefield = "battlefield";
    public const string Match = "match";

    private readonly ScenarioDefinition _scenario;
    private readonly ulong? _seedOverride;
    private readonly GaltarexTelemetryConfig _telemetry;
    private readonly long _pot;
    private readonly GaltarexSocialConfig _social;
    private readonly GaltarexPilotsConfig _pilots = new();
    /// <summary>
    /// Set only by the join constructor; while set, SetDesign builds a remote director whenever the
    /// pending plan has no host of its own.
    /// </summary>
    private readonly (string Host, int Port, string Role, string Name, string ClassId,
        string? TalnodorUserId, string? IdentityKind)? _join;
    private readonly (string Host, int Port)? _directory;
    private readonly AccountService? _accounts;
    /// <summary>
    /// Empty by default, so setups other than the shell hand the battlefield nothing when it is
    /// built.
    /// </summary>
    private readonly IReadOnlyList<string> _localScenarios = Array.Empty<string>();
    private readonly GaltarexClientConfig _clientConfig = new();
    /// <summary>
    /// Assigned only by the local-session constructor; SetDesign falls back to a master seat when
    /// it is null.
    /// </summary>
    private readonly LocalSeatPlan _localSeatPlan;
    /// <summary>
    /// Only the local-session constructor creates it; it backs ActiveLocalPlan and the UI-review
    /// briefing when no plan is pending.
    /// </summary>
    private readonly MatchLaunchPlan? _localBasePlan;
    /// <summary>
    /// Shared guard for room changes: every entry point returns false while IsPending is true, and
    /// SetDesign clears it through EnteredRoom.
    /// </summary>
    private readonly RoomTransition _transition = new();

    public MatchRooms(ScenarioDefinition scenario, ulong? seedOverride = null,
        GaltarexTelemetryConfig? telemetry = null, long pot = 1000,
        GaltarexSocialConfig? social = null, string role = "master", string classId = "",
        GaltarexPilotsConfig? pilots = null)
    {
        _scenario = scenario;
        _seedOverride = seedOverride;
        _telemetry = telemetry ?? new GaltarexTelemetryConfig();
        _pot = pot;
        _social = social ?? new GaltarexSocialConfig();
        _pilots = pilots ?? new GaltarexPilotsConfig();
        _localSeatPlan = LocalSeatPlan.Create(role, classId);
        _localBasePlan = new MatchLaunchPlan
        {
            Scenario = scenario,
            Seed = seedOverride,
            Pot = pot,
            Role = role,
            ClassId = classId,
        };
    }

    /// <summary>
    /// Join setup: the scenario and seat plan stay unset and the pot stays zero, because SetDesign
    /// only takes the remote path while _join is set.
    /// </summary>
    public MatchRooms(string host, int port, string role, string displayName,
        string classId = "", string? talnodorUserId = null, string? identityKind = null)
    {
        _join = (host, port, role, displayName, classId, talnodorUserId, identityKind);
        _telemetry = new GaltarexTelemetryConfig();
        _social = new GaltarexSocialConfig();
    }

    /// <summary>
    /// Public shell: the pot is fixed at 1000 and no base plan exists, so matches here come from a
    /// Pending plan.
    /// </summary>
    public MatchRooms(string directoryHost, int directoryPort, AccountService accounts,
        IReadOnlyList<string> localScenarios, GaltarexTelemetryConfig? telemetry = null,
        GaltarexSocialConfig? social = null, GaltarexClientConfig? clientConfig = null,
        GaltarexPilotsConfig? pilots = null)
    {
        _directory = (directoryHost, directoryPort);
        _accounts = accounts;
        _localScenarios = localScenarios;
        _telemetry = telemetry ?? new GaltarexTelemetryConfig();
        _pot = 1000;
        _clientConfig = clientConfig ?? new GaltarexClientConfig();
        _social = social ?? new GaltarexSocialConfig();
        _pilots = pilots ?? new GaltarexPilotsConfig();
    }

    public bool BrowseRequested { get; set; }

    public bool HostRequested { get; set; }

    public bool BrowsePublic { get; set; }

    /// <summary>
    /// When set, it replaces the constructor's directory endpoint the next time the Battlefield
    /// room is built.
    /// </summary>
    public (string Host, int Port)? SelectedDirectory { get; set; }

    /// <summary>Prepared before opening the shared Match room.</summary>
    public MatchLaunchPlan? Pending { get; set; }

    /// <summary>The last local session shown by this room set.</summary>
    public MatchLaunchPlan? ActiveLocalPlan { get; private set; }

    public LocalBattlefieldHost LocalHost { get; } = new();

    /// <summary>True when the current match returns to the battlefield when left.</summary>
    public bool BattlefieldLaunched { get; private set; }

    /// <summary>True only for the public shell, which owns directory and account services.</summary>
    public bool CanOpenBattlefield => _directory is not null && _accounts is not null;

    /// <summary>
    /// Passes whether a remote director is live; remote matches leave ActiveLocalPlan null.
    /// </summary>
    public bool CanReplay => MatchReplayPolicy.CanReplay(ActiveLocalPlan, Remote is not null);
    public bool CanReplayAsMaster(MatchOutcome outcome) => MatchReplayPolicy.CanReplayAsMaster(
        ActiveLocalPlan, Remote is not null, outcome);

    /// <summary>
    /// Replay reuses the last local plan unchanged, ReplayAsMaster copies it as master with no
    /// class, and Leave targets the battlefield only if this match was launched from there. For
    /// example, Leave with BattlefieldLaunched false gives a null room, and Transition then closes
    /// the game. Any other action with no replay plan returns false.
    /// </summary>
    public bool Navigate(MatchNavigationAction action, MatchOutcome outcome = default)
    {
        if (_transition.IsPending) return false;
        var replay = action == MatchNavigationAction.Replay && CanReplay ? ActiveLocalPlan
            : action == MatchNavigationAction.ReplayAsMaster && CanReplayAsMaster(outcome)
                ? ActiveLocalPlan! with { Role = "master", ClassId = string.Empty }
                : null;
        if (action != MatchNavigationAction.Leave && replay is null) return false;
        var room = replay is not null ? Match : BattlefieldLaunched ? Battlefield : null;
        return Transition(replay, room);
    }

    /// <summary>
    /// A null plan means "open the battlefield", which only the shell setup can do; otherwise the
    /// plan is queued for the Match room.
    /// </summary>
    public bool LaunchFromStudio(MatchLaunchPlan? plan)
    {
        if (plan is null && !CanOpenBattlefield) return false;
        return Transition(plan, plan is null ? Battlefield : Match);
    }

    /// <summary>
    /// The current directors and UnitLayer are cleared before the transition runs, so nothing reads
    /// them while they shut down. Pending is assigned first so SetDesign finds the plan when the
    /// room loads. The load or close is handed over ahead of the three shutdowns, and a null
    /// director is skipped by the null-conditional calls.
    /// </summary>
    private bool Transition(MatchLaunchPlan? next, string? room)
    {
        if (_transition.IsPending) return false;
        var director = Director; Director = null;
        var remote = Remote; Remote = null;
        var battlefield = BattlefieldDirector; BattlefieldDirector = null;
        UnitLayer = null;
        Pending = next;
        return _transition.Run(
            () =>
            {
                if (room is not null) TalvoVia.Game.ActiveGame.LoadRoom(room);
                else TalvoVia.Game.ActiveGame.Close();
            },
            () => director?.Shutdown(),
            () => remote?.Shutdown(),
            () => battlefield?.Shutdown());
    }

    public MatchDirector? Director { get; private set; }
    /// <summary>Fixture only: the tool the director starts with.</summary>
    public MasterTool? SmokeInitialTool { get; set; }
    /// <summary>Fixture only: a scripted challenger drives the local seat instead of the keyboard.</summary>
    public bool SmokePilot { get; set; }
    /// <summary>Fixture only: a scripted master.</summary>
    public bool SmokeMaster { get; set; }
    /// <summary>Fixture only: the host leaves this many seconds in.</summary>
    public float? SmokeLeaveSeconds { get; set; }
    public bool SmokeHomeSolo { get; set; }
    /// <summary>
    /// Reset on each Match build and set only when SmokeMaster runs on a master seat.
    /// </summary>
    public MasterSmokePilot? MasterPilot { get; private set; }
    /// <summary>Fixture only: drive the local challenger along the Bow of
    /// Two Streams path instead of a fixed forward jog.</summary>
    public bool SmokeBow { get; set; }
    /// <summary>Fixture only: the skill slot the scripted challenger casts.</summary>
    public int? SmokeSlot { get; set; }
    /// <summary>Fixture only: hold until the named world count reports
    /// (skill/trap/swing/hit/arrows), or "skill=N" for that exact cast in flight;
    /// MaxS bounds the wait.</summary>
    public (string Entry, float MaxS, int Nth, string Screenshot)? SmokeShot { get; set; }
    /// <summary>
    /// Rebound to the newest UnitLayer on each Match build, so callers read the current match's cue
    /// frames.
    /// </summary>
    public System.Func<(int Attack, int AttackFrames)>? AttackCueFrames { get; private set; }
    public GripTally? Grips { get; private set; }
    public SkillEffectLayer? SkillEffects { get; private set; }
    /// <summary>Fixture only: open this battlefield panel.</summary>
    public string? SmokeBattlefieldPanel { get; set; }
    public string? RigOverridePath { get; set; }
    public RemoteMatchDirector? Remote { get; private set; }
    public BattlefieldDirector? BattlefieldDirector { get; private set; }
    public UnitLayer? UnitLayer { get; private set; }

    /// <summary>
    /// Only these two rooms exist; SetDesign ignores any other name after clearing state.
    /// </summary>
    public override IReadOnlyList<string> GetRooms() => new[] { Battlefield, Match };

    /// <summary>
    /// EnteredRoom ends the pending transition before anything else. The directors and UnitLayer
    /// are then reset so no stale match survives a room change.
    /// </summary>
    public override void SetDesign(string roomName)
    {
        _transition.EnteredRoom();
        Director = null;
        Remote = null;
        BattlefieldDirector = null;
        UnitLayer = null;
        if (roomName == Battlefield)
        {
            // The forced _directory value and _accounts assume the shell setup, which
            // CanOpenBattlefield checks before opening this room.
            var endpoint = SelectedDirectory ?? _directory!.Value;
            var battlefield = new BattlefieldDirector(this, endpoint.Host, endpoint.Port,
                _accounts!, _localScenarios, _clientConfig);
            BattlefieldDirector = battlefield;
            var screen = new BattlefieldScreen(battlefield);
            battlefield.Screen = screen;
            // The panel is opened before the instances are placed, so the first frame already
            // shows it.
            if (SmokeBattlefieldPanel is { } panel) battlefield.OpenPanelForSmoke(panel);
            PutInstance(battlefield, -1000);
            PutInstance(screen, -800);
            var legend = new ControlLegendOverlay(() => ControlAudience.Battlefield,
                help: () => battlefield.ControlHelp, typing: () => battlefield.TextEntryActive);
            battlefield.Legend = legend;
            PutInstance(legend, -1100);
            return;
        }
        if (roomName != Match) return;
        // Pending is consumed once, so re-entering Match without a new plan falls back to the base
        // plan or the join.
        var plan = Pending;
        Pending = null;
        // Fixture-only widget pins resume the real briefing (never pinned in a normal
        // session), so reviewers can inspect local pacing.
        if (plan is null && _localBasePlan is not null &&
            UiReview.State is "briefing" or "paused")
            plan = _localBasePlan with
            {
                Interactive = true,
                GuidedLearning = true,
                Pacing = LocalPacingMode.ReadyBetweenWaves,
            };
        // Read by Navigate when the player leaves, to choose the battlefield over closing the
        // game.
        BattlefieldLaunched = plan?.ReturnToBattlefield == true;
        IMatchView view;
        MasterHud hud;
        ControlLegendOverlay localLegend;
        // A plan carrying a host overrides the join tuple; the plan's admission and grant fields
        // are passed only on that path.
        if (plan?.Host is not null || _join is not null)
        {
            var remote = plan?.Host is not null
                ? new RemoteMatchDirector(plan.Host, plan.Port, plan.Role, plan.Name,
                    plan.ClassId, plan.TalnodorUserId, plan.IdentityKind,
                    plan.PublicAdmission, plan.PublicClient, plan.LanOwnerGrant)
                : new RemoteMatchDirector(_join!.Value.Host, _join.Value.Port, _join.Value.Role,
                    _join.Value.Name, _join.Value.ClassId, _join.Value.TalnodorUserId,
                    _join.Value.IdentityKind);
            Remote = remote;
            // Clearing this makes CanReplay and CanReplayAsMaster see no local plan for remote
            // matches.
            ActiveLocalPlan = null;
            if (SmokeInitialTool is { } tool) remote.ActiveTool = tool;
            view = remote;
            hud = new MasterHud(view, this);
            localLegend = new ControlLegendOverlay(
                () => view.IsMasterSeat ? ControlAudience.Master : ControlAudience.Challenger,
                notice: () => Loc.T("help.remoteNotice"));
            PutInstance(remote, -1000);
            // The seat role comes from the plan when there is one, otherwise from the join tuple.
            if ((plan?.Role ?? _join!.Value.Role) == "master")
                PutInstance(new MasterInput(remote, remote, this, hud, localLegend), -900);
            // SmokePilot owns the seat's input: the keyboard reader would race
            // the same verbs into the same input.
            else if (!SmokePilot)
                PutInstance(new ChallengerInputReader(remote, remote, this, hud, localLegend), -900);
        }
        else
        {
            // With no plan, the constructor's seat plan is used, or a master seat if none was
            // built; with a plan, seats come from the plan's role, class and name.
            var seats = plan is null ? _localSeatPlan ?? LocalSeatPlan.Create("master", null) :
                LocalSeatPlan.Create(plan.Role, plan.ClassId, plan.Name);
            ActiveLocalPlan = plan ?? _localBasePlan;
            // Guided learning is also switched on when the pacing is ReadyBetweenWaves, even if
            // the plan's own flag is false.
            var director = plan is null
                ? new MatchDirector(_scenario, _seedOverride, _telemetry, _pot, _social, seats,
                    _pilots)
                : new MatchDirector(plan.Scenario, plan.Seed, _telemetry, plan.Pot, _social,
                    seats, _pilots, interactivePractice: plan.Interactive,
                    guidedLearning: plan.GuidedLearning || plan.Pacing == LocalPacingMode.ReadyBetweenWaves);
            Director = director;
            // Starts practice and pauses at once, so the paused review state shows a live session.
            if (UiReview.State == "paused")
            {
                director.StartPractice();
                director.TogglePause();
            }
            if (UiReview.State == "invalid")
            {
                director.LastRejection = Loc.T("refusal.liveBudgetExhausted");
            }
            if (SmokeInitialTool is { } tool) director.ActiveTool = tool;
            view = director;
            hud = new MasterHud(view, this);
            localLegend = new ControlLegendOverlay(
                () => view.IsMasterSeat ? ControlAudience.Master : ControlAudience.Challenger,
                onPauseChanged: director.HelpChanged,
                notice: () => Loc.T("help.localNotice"));
            PutInstance(director, -1000);
            // Whether master input is placed depends on the seat the director reports after
            // construction, not on the plan's role string.
            if (director.IsMasterSeat)
                PutInstance(new MasterInput(director, director, this, hud, localLegend), -900);
            else if (!SmokePilot)
                PutInstance(new ChallengerInputReader(director, director, this, hud, localLegend), -900);
        }
        // Render layers from here on are shared by both branches and read only through IMatchView.
        PutInstance(new ArenaLayer(view), 1000);
        PutInstance(new ObstacleLayer(view), 900);
        PutInstance(new AldetoSceneLighting(() => view.Snapshot, () => WorldView.ArenaRect(view.Arena),
            view.Timeline) { ImpactSparks = false }, -60);
        // UnitLayer is read lazily through the property, so trap effects reach the unit layer even
        // though it is created after this line.
        var trapLayer = new TrapLayer(view, () => UnitLayer?.Effects);
        PutInstance(trapLayer, 500);
        var unitLayer = new UnitLayer(view, RigOverridePath, hud.Inspection);
        UnitLayer = unitLayer;
        PutInstance(unitLayer, 0);
        PutInstance(new CameraRig(view, hud.Inspection), -500);
        // Fixture only: a scripted challenger, so the full engine windows can be
        // smoke-tested without a keyboard.
        if (SmokePilot && !view.IsMasterSeat && view is IChallengerVerbs verbs)
        {
            // Aims the cursor 3 units along the aim vector from the seat's player. For example, a
            // player at (10, 4) with aim (1, 0) gives a cursor at (13, 4). If the seat has no
            // player in the snapshot, the cursor is left unchanged.
            Action<float, float, bool, bool, float, float> drive = (x, z, run, attack, ax, az) =>
            {
                var seatSnapshot = view.Snapshot;
                if (seatSnapshot is not null)
                    foreach (var player in seatSnapshot.Players)
                        if (player.PlayerId == view.SeatId)
                        {
                            view.Cursor = (player.X + ax * 3f, player.Y + az * 3f);
                            break;
                        }
                var flags = (run ? ChallengerInputFlags.Run : ChallengerInputFlags.None) |
                    (attack ? ChallengerInputFlags.Attack : ChallengerInputFlags.None);
                verbs.SendChallengerInput(x, z, flags, ax, az);
            };
            // The index argument is ignored; the slot is SmokeSlot, or 0 when unset.
            Action<int, float, float> cast = (_, x, z) => verbs.SendCastSkill(SmokeSlot.GetValueOrDefault(), x, z);
            // The bow run keeps the challenger still. ticks and asked are captured by both
            // closures, so the driver and the cast share them.
            if (SmokeBow)
            {
                int ticks = 0;
                bool asked = false;
                var bowSkill = SmokeSlot;
                drive = (_, _, _, _, ax, az) =>
                {
                    // ticks advances only once the ritual has been asked and no slot is set,
                    // because of short-circuiting. From then on, every 30th call sends an attack:
                    // calls 30, 60 and so on.
                    var attack = asked && !bowSkill.HasValue && ++ticks % 30 == 0;
                    verbs.SendChallengerInput(0f, 0f,
                        attack ? ChallengerInputFlags.Attack : ChallengerInputFlags.None,
                        ax, az);
                };
                // The first cast always sends slot 3. Later casts send the configured slot, and do
                // nothing when no slot is set.
                cast = (_, x, z) =>
                    {
                        if (!asked)
                        {
                            // The Bow of Two Streams ritual first, then the labelled slot.
                            asked = true;
                            verbs.SendCastSkill(3, x, z);
                        }
                        else if (bowSkill is int bow)
                            verbs.SendCastSkill(bow, x, z);
                    };
            }
            // The surface rectangle starts at the arena's centre minus its half-extents. For
            // example, centre X 0 with half-extent 20 gives a left edge of -20 and a width of
            // Width.
            PutInstance(new ReviewInputDriver(
                () => new SnapshotScene(view.Snapshot, view.Timeline,
                    new SurfaceRect(view.Arena.CenterX - view.Arena.HalfExtentX,
                        view.Arena.CenterZ - view.Arena.HalfExtentZ, view.Arena.Width, view.Arena.Depth),
                    view.SeatId, -1),
                drive,
                () => verbs.SetReady(true), cast), -900);
        }
        // Fixture only: a scripted pilot or master starts a practice session.
        if ((SmokePilot || SmokeMaster) && view is MatchDirector smokeDirector)
            PutInstance(new SmokePracticeStarter(smokeDirector), -900);
        MasterPilot = null;
        if (SmokeMaster && view.IsMasterSeat)
            if (view is IMasterVerbs smokeVerbs)
            {
                MasterPilot = new MasterSmokePilot(view, smokeVerbs);
                PutInstance(MasterPilot, -950);
            }
        // Fixture only: the host walks the full ESC flow and takes its real destination.
        if (SmokeLeaveSeconds is float leaveSeconds)
            PutInstance(new SmokeLeaveTrigger(this, view, leaveSeconds), -905);
        // Exposes the new unit layer's data to callers outside the room for the rest of this
        // match.
        SkillEffects = unitLayer.Effects;
        AttackCueFrames = () => unitLayer.AttackCueFrames;
        Grips = unitLayer.Grips;
        // "skill=N" parses the digits after the prefix; a non-numeric N makes int.Parse throw. N
        // of 0 or less falls through to the name switch, where "skill=0" matches no case and waits
        // on arrow launches. Every entry not listed, including "arrows", counts player and monster
        // arrows together.
        if (SmokeShot is (var entry, var maxS, var nth, var screenshot))
        {
            var oneSkill = entry.StartsWith("skill=", StringComparison.Ordinal)
                ? int.Parse(entry.AsSpan(6), System.Globalization.CultureInfo.InvariantCulture)
                : 0;
            // "skill=N" waits for THAT cast currently resolving.
            Func<bool> predicate = oneSkill > 0
                ? () => view.Snapshot is { } liveSnapshot && liveSnapshot.SkillCastState.Casts.Any(
                    cast => cast.SkillId == oneSkill
                        && cast.State == BrileTec.Shared.Networking.SkillCastVisualState.Active)
                : entry switch
                {
                    "skill" => () => unitLayer.Effects.Impacts >= nth,
                    "trap" => () => trapLayer.Detonations >= nth,
                    "swing" => () => unitLayer.AttackCueFrames.Item2 >= nth,
                    "hit" => HitCounter(view, nth),
                    _ => () => unitLayer.ArrowLaunches.Player + unitLayer.ArrowLaunches.Monster >= nth,
                };
            PutInstance(new SmokeShotTrigger(entry, predicate, maxS, screenshot), -1200);
        }
        // The HUD and legend are placed last, after every layer and smoke driver.
        PutInstance(hud, -800);
        PutInstance(localLegend, -1100);
    }

    // A hit is an agent's health falling, learnt from the snapshots themselves;
    // a seated challenger only counts agents near itself.
    private static Func<bool> HitCounter(IMatchView view, int nth)
    {
        var last = new Dictionary<int, float>();
        int hits = 0;
        return () =>
        {
            var snapshot = view.Snapshot;
            if (snapshot is not null)
            {
                bool shared = view.IsMasterSeat ||
                    !snapshot.Players.Any(p => p.PlayerId == view.SeatId);
                // First is reached only when the seat's player was found above, so it cannot miss
                // here.
                var self = shared ? default : snapshot.Players.First(p => p.PlayerId == view.SeatId);
                foreach (var agent in snapshot.Agents)
                {
                    // A hit needs a recorded earlier health and a drop of more than 0.01 while
                    // health stays above zero. For example, 10 falling to 7 counts, 10 falling to
                    // 0 does not, and an agent's first sighting only records its health.
                    if ((shared || (agent.X - self.X) * (agent.X - self.X) +
                            (agent.Z - self.Y) * (agent.Z - self.Y) <= 16f)
                        && last.TryGetValue(agent.EntityId, out var previous)
                        && agent.Health > 0f && agent.Health < previous - 0.01f) hits++;
                    // Health is recorded for every agent, even out of range, so one that comes
                    // closer is compared with its last seen health.
                    last[agent.EntityId] = agent.Health;
                }
            }
            return hits >= nth;
        };
    }
}
