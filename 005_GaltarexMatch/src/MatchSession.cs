using System.Diagnostics;
using System.Linq;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using CombatCore.Damage;
using Stride.Core.Mathematics;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.Aldeto.Pilots;
using Galtarex.Contracts;
using Galtarex.Match.Social;
using Galtarex.Match.Pilots;
using Phase1AldetoSession = Talnodor.TopDown.Aldeto.AldetoSession;

namespace Galtarex.Match;

/// <summary>
/// One running match: a <see cref="MatchSimulation"/> + a loaded scenario + the
/// authoritative <see cref="MatchOrchestrator"/>. GDD §10.4.
///
/// USAGE (host code, holding the game's runtime assemblies):
/// <code>
///   var session = MatchSession.Create(scenario, data);
///   session.Start();                 // spawns challengers, arms the objective
///   while (!session.IsFinished)
///       session.Tick();              // simulation step + orchestration update
///   session.Outcome                  // verified once IsFinished
/// </code>
/// Presentation reads <c>session.World</c> — this class never draws anything.
/// </summary>
public sealed class MatchSession : IDisposable
{
    public const int SeatingTicks = 10;

    /// <summary>
    /// True only for Create. Dispose leaves a simulation passed to CreateOver to its caller.
    /// </summary>
    private readonly bool _ownsSimulation;
    private readonly MatchSocialBinding? _social;
    private readonly MatchPilotBinding? _pilots;
    private bool _started;
    private bool _importSeatsPrepared;

    /// <summary>Entity ids of brain-driven bot seats start here (one per scenario BotPilots seat).</summary>
    public const int PilotSeatIdBase = 101;

    public bool ImportSeatsPrepared => _importSeatsPrepared;

    private MatchSession(
        ScenarioDefinition scenario,
        MatchSimulation simulation,
        bool ownsSimulation,
        GaltarexSocialConfig social,
        GaltarexPilotsConfig pilots,
        MatchPacingPolicy? pacing = null)
    {
        Scenario = scenario;
        Simulation = simulation;
        _ownsSimulation = ownsSimulation;

        // Turned off before any seating, so no wave mobs appear besides the ones the match spawns
        // itself.
        simulation.SuppressAmbientWaves();
        World = new SimMatchWorld(simulation, scenario.Arena.ArenaIndex);
        Match = new MatchOrchestrator(scenario, World, "master", pacing);

        // The Phase-2 social substrate, INSIDE the simulation rather than consuming its
        // snapshots — a morale command is a real command, so it is ordered, recorded and
        // replayed (GDD "Social And Relationship Substrate").
        if (social.Enabled)
        {
            var worker = new BrileTec.Social.RelationshipWorker(
                simulation.Enqueue, social.CommandLeadTicks, social.MoraleTtlTicks,
                // The server mints this, not the worker: a command without it carries the
                // same value as its predecessor and is dropped as a replay.
                commandIdAllocator: simulation.NextCommandId);
            _social = new MatchSocialBinding(simulation, World.Arena, worker, social.CadenceTicks);
        }

        // Pilots need both the host config and the scenario to opt in. Otherwise _pilots stays
        // null, Start seats plain bots, and Tick patrols legacy seats.
        if (pilots.Enabled && scenario.Challengers.BotPilots is { Enabled: true })
        {
            _pilots = new MatchPilotBinding(simulation, World, Match, _social?.Worker);
        }
    }

    /// <summary>Load a scenario: build the headless sim, resolve its units against real data.</summary>
    /// <param name="seedOverride">
    /// Verification overrides the committed seed (a candidate seed arrives as a parameter) and must not
    /// touch the data so the determinism harness can run two matches side by side.
    /// </param>
    /// <param name="social">The opt-in Phase-2 morale signal. Null = off: a scenario that does not
    /// ask for it runs no worker, reserves no command ids and trips no fail-closed guard.</param>
    public static MatchSession Create(
        ScenarioDefinition scenario,
        ulong? seedOverride = null,
        GaltarexSocialConfig? social = null,
        GaltarexPilotsConfig? pilots = null,
        MatchPacingPolicy? pacing = null)
    {
        ArgumentNullException.ThrowIfNull(scenario);

        // A seed override replaces the scenario's committed seed without changing the scenario.
        var simulation = new MatchSimulation(seedOverride ?? scenario.Arena.RngSeed, enableArmyCombat: true);
        // Each failure path disposes the simulation before throwing, because no session will exist
        // to own it.
        if (!simulation.ContentLoaded)
        {
            simulation.Dispose();
            throw new InvalidOperationException(
                $"Aldeto Phase1 content failed to load: {simulation.ContentMessage}");
        }

        // Creatures.Load keeps only entries that deserialize, so an unknown id
        // resolves to nothing and used to spawn a mob that never attacks. That
        // is how a perfect zero host run could look like a win. Now it fails.
        var unknownCreatures = FindUnknownCreatures(scenario, simulation);
        if (unknownCreatures is { Count: > 0 })
        {
            simulation.Dispose();
            throw new InvalidOperationException(
                $"Scenario '{scenario.Name}' names creature id(s) that do not exist in " +
                $"GameData/Phase1/creatures.json: {string.Join(", ", unknownCreatures)}. " +
                $"Fix the ids — an unknown one spawns nothing.");
        }

        var unknownClasses = FindUnknownPilotClasses(scenario, simulation);
        if (unknownClasses is { Count: > 0 })
        {
            simulation.Dispose();
            throw new InvalidOperationException(
                $"Scenario '{scenario.Name}' names pilot class(es) that do not exist in " +
                $"GameData/Phase1/classes.json: {string.Join(", ", unknownClasses)}. " +
                $"Available: {string.Join(", ", simulation.AvailableClasses)}.");
        }

        return new MatchSession(
            scenario, simulation, ownsSimulation: true, social ?? new GaltarexSocialConfig(), pilots ?? new GaltarexPilotsConfig(), pacing: pacing);
    }

    /// <summary>
    /// Every id in the scenario that cannot resolve to a definition, named with
    /// where it came from. Resolves through the same path spawning and weapon
    /// selection use, so "valid here" cannot mean "valid to somebody else".
    /// </summary>
    private static List<string> FindUnknownCreatures(ScenarioDefinition scenario, MatchSimulation simulation)
    {
        var unknown = new List<string>();

        foreach (var unit in scenario.Units)
        {
            if (!simulation.TryGetCreature(unit.CreatureId, out _))
            {
                unknown.Add($"{unit.CreatureId} (unit '{unit.Key}')");
            }
        }

        // The bot creature is checked only when FillWithBots is set, the only case in which Start
        // can seat it through SeatBot.
        if (scenario.Challengers.FillWithBots && !simulation.TryGetCreature(scenario.Challengers.BotCreatureId, out _))
        {
            unknown.Add($"{scenario.Challengers.BotCreatureId} (challengers.botCreatureId)");
        }

        return unknown;
    }

    /// <summary>
    /// A class id that resolves to no kit would leave its seat without a class, so a
    /// typo fails here instead, with the id and where it came from, exactly as a
    /// creature id does. An empty id means "pick one" and is not checked.
    /// </summary>
    private static List<string> FindUnknownPilotClasses(ScenarioDefinition scenario, MatchSimulation simulation)
    {
        var unknown = new List<string>();

        void Check(string classId, string where)
        {
            // Resolves through the same path the pilot uses, so "valid here" cannot
            // mean "valid when the pilot reads it" — the same discipline the
            // creatures check follows.
            if (classId.Length > 0 && !simulation.TryDescribeClassKit(classId, out _))
            {
                unknown.Add($"{classId} ({where})");
            }
        }

        var pilots = scenario.Challengers.BotPilots;
        // A disabled or missing BotPilots section checks no classes, matching the constructor,
        // which builds no pilot binding in that case.
        if (pilots is null || !pilots.Enabled)
        {
            return unknown;
        }

        Check(pilots.Defaults.ClassId, "botPilots.defaults");
        for (var i = 0; i < pilots.Seats.Count; i++)
        {
            var seat = pilots.Seats[i];
            // Null seat entries are skipped, and i still counts them, so a reported index is the
            // seat's position in the list.
            if (seat is not null)
            {
                // The seat, not the defaults: a check of defaults alone could never
                // name a seat, which is the whole point of naming the origin.
                Check(seat.ClassId, $"botPilots.seats[{i}]");
            }
        }

        return unknown;
    }

    /// <summary>Use an existing simulation (e.g. the game's own server runtime).</summary>
    public static MatchSession CreateOver(
        ScenarioDefinition scenario,
        MatchSimulation simulation,
        GaltarexSocialConfig? social = null,
        GaltarexPilotsConfig? pilots = null)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(simulation);
        return new MatchSession(scenario, simulation, ownsSimulation: false, social ?? new GaltarexSocialConfig(), pilots ?? new GaltarexPilotsConfig());
    }

    public ScenarioDefinition Scenario { get; }
    public MatchSimulation Simulation { get; }
    public SimMatchWorld World { get; }
    public MatchOrchestrator Match { get; }

    public MatchOutcome Outcome => Match.Outcome;
    public bool IsFinished => Match.IsFinished;
    public int CurrentTick => Simulation.CurrentTick;

    /// <param name="humanSeats">Remote humans to drop into challenger slots, in seat order.</param>
    public void Start(IReadOnlyList<(int SessionId, string Username)>? humanSeats = null) =>
        Start((humanSeats ?? Array.Empty<(int, string)>())
            .Select(seat => (seat.SessionId, seat.Username, default(string), string.Empty))
            .ToArray());

    public void Start(IReadOnlyList<(int SessionId, string Username, string? CharacterId, string SelectedClassId)> humanSeats)
    {
        // A second call does nothing.
        if (_started) return;
        // Live start and import preparation exclude each other. Start throws once import seats are
        // prepared, and PrepareImportSeats throws once the match has started.
        if (_importSeatsPrepared) throw new InvalidOperationException("Prepared import seats must use StartPreparedMatch.");
        _started = true;

        var seated = 0;
        foreach (var (sessionId, username, characterId, selectedClassId) in humanSeats)
        {
            // Humans beyond Slots are dropped silently, in list order.
            if (seated >= Scenario.Challengers.Slots) break;
            World.SeatPlayer(sessionId, username, characterId, selectedClassId);
            seated++;
        }

        if (Scenario.Challengers.FillWithBots)
        {
            // Bots fill the remaining slots, and each slot index becomes the bot's ordinal.
            for (var n = seated; n < Scenario.Challengers.Slots; n++)
            {
                if (_pilots is not null)
                {
                    SeatPilot(n);
                }
                else
                {
                    World.SeatBot(Scenario.Challengers.BotCreatureId, n, CurrentTick);
                }
            }
        }

        Match.Start(CurrentTick);
        // Runs SeatingTicks steps, adopting seats and updating the orchestrator on each, before
        // control returns to the host.
        for (var tick = 0; tick < SeatingTicks; ++tick)
        {
            Simulation.Step();
            World.AdoptBotSeats();
            Match.Update(Simulation.CurrentTick);
        }
    }

    /// <summary>Fix a human party and let imports wait for one shared off-battlefield preparation tick.</summary>
    public void PrepareImportSeats(IReadOnlyList<(int SessionId, string Username, string? CharacterId, string SelectedClassId)> humanSeats)
    {
        ArgumentNullException.ThrowIfNull(humanSeats);
        // The party rules are 1 to 4 humans, no more than Slots, and every slot filled when
        // FillWithBots is set, since this path seats no bots. Session ids must be positive and
        // distinct, and usernames must not be blank.
        if (_started || _importSeatsPrepared || Match.IsFinished
            || humanSeats.Count < 1 || humanSeats.Count > 4
            || humanSeats.Count > Scenario.Challengers.Slots
            || Scenario.Challengers.FillWithBots && humanSeats.Count < Scenario.Challengers.Slots
            || humanSeats.Any(value => value.SessionId <= 0 || string.IsNullOrWhiteSpace(value.Username))
            || humanSeats.Select(value => value.SessionId).Distinct().Count() != humanSeats.Count)
        {
            throw new InvalidOperationException("Imported seats require an unstarted fixed human party without bot fill.");
        }

        foreach (var (sessionId, username, characterId, selectedClassId) in humanSeats.ToArray())
            World.SeatPlayer(sessionId, username, characterId, selectedClassId);
        // Set only after every seat has been placed.
        _importSeatsPrepared = true;
    }

    /// <summary>
    /// Steps the simulation without Match.Update, so the orchestrator sees none of these ticks
    /// before StartPreparedMatch calls Match.Start. It may be called any number of times before
    /// that.
    /// </summary>
    public void StepImportPreparation()
    {
        if (!_importSeatsPrepared || _started || Match.IsFinished)
        {
            throw new InvalidOperationException("The match is not preparing imports.");
        }

        Simulation.Step();
        World.AdoptBotSeats();
    }

    public void StartPreparedMatch()
    {
        if (!_importSeatsPrepared || _started || Match.IsFinished)
        {
            throw new InvalidOperationException("No prepared imported party can start.");
        }

        // Seats nothing here. The party was fixed by PrepareImportSeats.
        _started = true;
        Match.Start(CurrentTick);
        for (var tick = 0; tick < SeatingTicks; ++tick)
        {
            Simulation.Step();
            World.AdoptBotSeats();
            Match.Update(CurrentTick);
        }
    }

    /// <summary>
    /// One brain-driven bot: a seat with its own resolved class kit, registered
    /// with the pilot binding. The binding is skipped only when the class has no kit.
    /// </summary>
    private void SeatPilot(int ordinal)
    {
        // The null-forgiving operator holds because _pilots exists only when BotPilots is enabled,
        // and SeatPilot is called only when _pilots is not null.
        var seat = Scenario.Challengers.BotPilots!.SeatFor(ordinal);
        var classId = seat.ClassId;
        if (classId.Length == 0)
        {
            var available = Simulation.AvailableClasses;
            // An empty class id picks round-robin from the sorted class list. Worked example: with
            // three classes, ordinal 4 takes the second (4 % 3 = 1). With no classes it stays
            // empty, finds no kit and is not registered.
            classId = available.Count > 0 ? available[ordinal % available.Count] : string.Empty;
        }

        // Worked example: with Slots 4 and one human seated, the bots take ordinals 1 to 3 and
        // entity ids 102 to 104.
        var entityId = PilotSeatIdBase + ordinal;
        World.SeatPilot(entityId, $"Bot-{ordinal + 1} ({classId})");
        World.IssueSelectClass(entityId, classId);

        if (Simulation.TryDescribeClassKit(classId, out var kit))
        {
            _pilots!.RegisterSeat(entityId, kit, PilotDifficulty.FromName(seat.Difficulty));
        }
    }

    /// <summary>
    /// Hands a non-bot seat to the pilot binding under its CHOSEN class, mid-match. The spawn
    /// selection is an ability set (GaltaRexPrivateLounge.md §5.1.2), so nobody continues a
    /// match as Bot-3 (Auto) after choosing Knight. Returns the difficulty taken over.
    /// </summary>
    public bool TryHandSeatToPilot(int seatId, string classId, out string difficulty)
    {
        difficulty = string.Empty;
        // Without a pilot binding or a class id, no handover is possible.
        if (_pilots is null || string.IsNullOrEmpty(classId)) return false;
        var seatIndex = -1;
        for (var i = 0; i < World.Seats.Count; i++)
        {
            // A bot seat and an unknown seat id both leave -1 and are refused. The index is the
            // seat's position in World.Seats, and it picks the difficulty through SeatFor.
            if (World.Seats[i].Id == seatId) { seatIndex = World.Seats[i].IsBot ? -1 : i; break; }
        }

        if (seatIndex < 0 || !Simulation.TryDescribeClassKit(classId, out var kit)) return false;

        var level = PilotDifficulty.FromName(
            Scenario.Challengers.BotPilots!.SeatFor(seatIndex).Difficulty);
        // The seat is marked piloted only after the binding has accepted it. On any false return,
        // difficulty stays empty.
        if (!_pilots.AdoptSeat(seatId, kit, level)) return false;

        World.MarkSeatPiloted(seatId, CurrentTick);
        difficulty = level.Name;
        return true;
    }

    /// <summary>Entities that were alive but past their lifetime — swept, never scored.</summary>
    public int ForeignCreaturesRemoved { get; private set; }

    public int SocialCommandsPublished => _social?.Worker.PublishedCommandCount ?? 0;
    public int SocialTrackedEntities => _social?.Worker.TrackedEntityCount ?? 0;
    public int PilotCommandsIssued => _pilots?.CommandsIssued ?? 0;
    public int PilotSeatCount => _pilots?.SeatCount ?? 0;
    public MatchPilotBinding? Pilots => _pilots;
    public bool HasPilots => _pilots is not null;

    /// <summary>
    /// Fires after EVERY simulation step with the tick that just ran and its wall time in stopwatch
    /// ticks. Subscribing is what starts the clock, so an unsubscribed host pays nothing.
    /// </summary>
    public event Action<int, long>? TickCompleted;

    public void Tick(int ticks = 1)
    {
        // This is an upper bound: it stops on the tick the match finishes, and zero or a negative
        // count runs nothing.
        for (var i = 0; i < ticks && !IsFinished; i++)
        {
            // The handler is read once per tick, so the timestamp and the callback belong to the
            // same subscription. A handler added during the step is not called until the next
            // tick.
            var completed = TickCompleted;
            var timed = completed is null ? 0L : Stopwatch.GetTimestamp();
            Simulation.Step();
            World.AdoptBotSeats();     // imports attach to the entity that already exists
            Match.Update(Simulation.CurrentTick);
            _pilots?.OnTickCompleted(Simulation.CurrentTick);
            if (_pilots is null)
            {
                // A piloted seat idles, so only a non-piloted one is re-driven.
                World.PatrolLegacySeats(Simulation.CurrentTick);
            }

            _social?.OnTickCompleted(Simulation.CurrentTick);
            // The elapsed time covers the step and every hook after it, in Stopwatch ticks
            // (Stopwatch.Frequency per second).
            if (completed is not null) completed(Simulation.CurrentTick, Stopwatch.GetTimestamp() - timed);
        }
    }

    /// <summary>Run to conclusion or <paramref name="maxTicks"/>, whichever is first.</summary>
    public MatchOutcome Run(int maxTicks)
    {
        for (var i = 0; i < maxTicks && !IsFinished; i++) Tick();
        return Outcome;
    }

    public void Abort() => Match.Abort(CurrentTick);

    public void Dispose()
    {
        // Social and the world are released first because both hold the simulation. The simulation
        // is disposed only if this session created it.
        _social?.Dispose();
        World.Detach();
        if (_ownsSimulation) Simulation.Dispose();
    }
}

/// <summary>
/// A drivable headless simulation (mirrors how the game's own SimulationCore works).
/// It sits on the shared runtime facade, so every future authority consumes the
/// same contract as match flow, identity, and snapshot production.
/// </summary>
public sealed class MatchSimulation : IDisposable
{
    public const int TickRate = 50;

    private readonly Phase1AldetoSession _runtime;
    private HeadlessSimulationCore _core => _runtime.Core;

    /// <summary>The abstract pilot's routing decision, against THIS arena's sim.</summary>
    public PilotIntent NavigatePilot(int arenaIndex, PilotUnit self, PilotIntent intent) =>
        _runtime.PilotNavigation.Navigate(arenaIndex, self, intent);

    /// <summary>
    /// Whether the pilot has a clear firing lane to its target. The pilot asks this BEFORE
    /// it swings, so it does not waste an attack on a target it cannot reach.
    /// </summary>
    public bool PilotHasFiringLane(int arenaIndex, PilotUnit self, PilotUnit target) =>
        _runtime.PilotNavigation.HasFiringLane(arenaIndex, self, target);

    public bool ContentLoaded { get; }
    public string ContentMessage { get; }
    public int CurrentTick => _core.CurrentTick;
    public string RuntimeProfileId => _runtime.RuntimeProfile.Id;
    public SimulationIdentity Identity => _runtime.Identity;

    /// <summary>
    /// The pilot's view of a player's class state, read through the pilot kit catalog
    /// (Phase1_AdvancedClassSystem.md).
    /// </summary>
    public PilotView ReadPilotState(int playerId, PilotView view) =>
        PilotKitCatalog.Read(_core, playerId, view);


    /// <summary>Binds master morale to the live world; dispose the token at match end.</summary>
    public IDisposable BindSocial(BrileTec.Social.RelationshipWorker worker) => new BrileTec.Social.HeadlessSocialBinding(_core, worker);
    public ulong LastStateHash => _core.LastStateHash;

    /// <summary>Fires for every state hash, in tick order — the determinism record (GDD §18.3).</summary>
    public event Action<int, ulong>? StateHashGenerated;

    /// <summary>Fires for every snapshot the simulation produces, in tick order (GDD §9).</summary>
    public event Action<WorldStateSnapshot>? SnapshotGenerated;

    /// <summary>Every command before host-routing / rejection — for watchable record (play mirror).</summary>
    public event Action<ICommand>? CommandEnqueued;

    public WorldStateSnapshot? LastSnapshot { get; private set; }
    public bool ArmyCombatEnabled { get; }

    /// <summary>
    /// Army combat is off and the Default profile is used here, while the other constructor falls
    /// back to Arena when given null.
    /// </summary>
    public MatchSimulation(ulong seed) : this(seed, enableArmyCombat: false, SimulationRuntimeProfile.Default)
    {
    }

    /// <summary>
    /// Post-increment hands out 1, 2, 3 and so on, so ids are unique within this simulation
    /// instance.
    /// </summary>
    private int _nextCommandId = 1;
    public MatchSimulation(
        ulong seed, bool enableArmyCombat, SimulationRuntimeProfile? runtimeProfile = null)
    {
        // Without an explicit runtime profile the session runs the arena profile.
        _runtime = new Phase1AldetoSession(
            seed,
            enableArmyCombat,
            contentDirectory: null,
            runtimeProfile ?? SimulationRuntimeProfile.Arena);
        ContentLoaded = _runtime.ContentLoaded;
        ContentMessage = _runtime.ContentMessage;
        ArmyCombatEnabled = enableArmyCombat;

        _core.StateHashGenerated += (tick, hash) => StateHashGenerated?.Invoke(tick, hash);
        _runtime.SnapshotGenerated += OnSnapshotGenerated;
        // Wave-system messages reach hosts only through PlayerFeedback.
        _core.Systems.Wave.GameMessage += message => PlayerFeedback?.Invoke(message.TargetPlayerId, message.Message);   // revival / transfer notices
    }

    /// <summary>
    /// A scripted two-challenger match — the host's record of a complete run.
    /// Challenger 1 evades the sweep & strikes (skill); 2 stands in its path
    /// and falls to the wave. Mathod.md §7.2 / ArenaMode.md §8.5.
    /// </summary>
    public ulong RunScripted(int ticks)
    {
        _core.EnsurePlayer(1, "galtarex-master");
        _core.EnsurePlayer(2, "galtarex-challenger");

        // forward to x≈-432 by tick 30, where player 1 is secure before the
        // sweep reaches it at ~38 while player 2 is still in its path; then arm
        for (var tick = 0; tick < 30; tick++)
        {
            _core.EnqueueInput(new MoveCommand(10 + tick, 1, 1f, 0.25f, tick + 1));   // evade
            _core.EnqueueInput(new MoveCommand(15 + tick, 2, -0.5f, 1.0f, tick + 1)); // hold the path
        }

        _core.EnqueueInput(new StartWaveCommand(50, 1, 100));

        // player 1 strikes the lever at its feet (x≈-432, z≈-12); player 2
        // strikes its own lever from the sweep's path — skill vs survival
        for (var strike = 0; strike < 8; strike++)
        {
            _core.EnqueueInput(new MeleeAttackCommand(100 + strike * 30, 1, 1f, 0f, 200 + strike));
            _core.EnqueueInput(new MeleeAttackCommand(105 + strike * 30, 2, 0f, -1f, 300 + strike));
        }

        _core.Step(ticks);
        return _core.LastStateHash;
    }

    /// <summary>
    /// Suppress the simulation's own route manager from spawning wave mobs, so a
    /// session can own the field itself. <see cref="RunScripted"/> arms it on
    /// purpose; leaving it live beside a host that also spawns would add wild
    /// creatures the match never asked for.
    /// </summary>
    public void SuppressAmbientWaves() => _core.Systems.Wave.IsActive = false;

    /// <summary>Make sure a slot id has a player to write into,
    /// without scripting any input for it (forecast probes).</summary>
    public bool EnsurePlayer(int playerId, string username) =>
        _core.EnsurePlayer(playerId, username);

    /// <summary>
    /// Put a session into its party's room, before its first movement tick. Emitting this from
    /// <see cref="MatchSimulation.Step"/> could place an already-moved challenger back at the
    /// seat, so live and import both use this one explicit setup command (GDD 06.4).
    /// </summary>
    public void SeatPlayerInArena(int playerId, string username, int arenaIndex, int seatOrdinal)
    {
        // Scheduled for the next tick, with a fresh command id.
        Enqueue(new HostSeatPlayerCommand(
            CommandSchedule.NextTick(CurrentTick),
            playerId, username, arenaIndex, seatOrdinal, NextCommandId()));
    }

    /// <summary>Advance the simulation by one or more ticks.</summary>
    public void Step(int ticks = 1) => _core.Step(ticks);

    /// <summary>Queue a command for the simulation, announcing it through <see cref="CommandEnqueued"/> first.</summary>
    public void Enqueue(ICommand command)
    {
        // Observers see each command before the core accepts or rejects it.
        CommandEnqueued?.Invoke(command);
        _core.EnqueueInput(command);
    }

    public int NextCommandId() => _nextCommandId++;

    /// <summary>Run <paramref name="mutation"/> on the simulation thread at the head of the next tick.
    /// Seating and console commands route here from the host (GDD 0: they can never run under a tick).</summary>
    public void EnqueueMutation(Action mutation)
        => _core.EnqueueMutation(mutation);

    /// <summary>The exact simulation module a replay was recorded against (GDD "Authority Boundary").</summary>
    public static string SimCoreToken =>
        typeof(HeadlessSimulationCore).Assembly.ManifestModule.ModuleVersionId.ToString("N");

    public static string SimCoreVersion
    {
        get
        {
            var version = typeof(HeadlessSimulationCore).Assembly.GetName().Version;
            return version is not null && (version.Major != 0 || version.Minor != 0)
                ? version.ToString(3) : "unstamped";
        }
    }

    /// <summary>
    /// Where an arena stands on this world, from where it stands: every figure here
    /// reads the layout the simulation built, so the floor the host keeps cannot drift
    /// from the boundary the simulation clamps to (GDD §3.7 / §3.8).
    /// </summary>
    public ArenaGeometry GetArenaGeometry(int arenaIndex)
    {
        var layout = _core.Context.MultiArena;
        if (layout is null)
        {
            // Without a multi-arena layout, the requested index is returned unclamped in default
            // geometry.
            return ArenaGeometry.Default with { ArenaIndex = arenaIndex };
        }

        // An out-of-range index falls to the nearest arena. Worked example: with three arenas, 7
        // becomes 2 and -1 becomes 0. The returned geometry carries this clamped index.
        var safe = Math.Clamp(arenaIndex, 0, layout.Arenas.Length - 1);
        var center = layout.GetArenaCenter(safe);
        var bounds = layout.Arenas[safe]?.MovementBounds;
        // Bounds X and Y are taken as half-extents on X and Z. Without bounds, half the arena size
        // is used, so a size of 60 gives 30.
        var halfX = bounds?.X ?? (layout.ArenaSizes[safe] * 0.5f);
        var halfZ = bounds?.Y ?? (layout.ArenaSizes[safe] * 0.5f);

        return new ArenaGeometry(safe, center.X, center.Z, halfX, halfZ);
    }

    /// <summary>The class ids the content bank actually carries (discovery / swap).</summary>
    public IReadOnlyList<string> AvailableClasses
    {
        get
        {
            var classes = new List<string>(_core.Context.GameData.Classes.Keys);
            // Sorting makes the list order independent of dictionary order, which keeps
            // SeatPilot's round-robin pick stable.
            classes.Sort(StringComparer.OrdinalIgnoreCase);
            return classes;
        }
    }

    public bool TryGetCreature(int creatureTemplateId, out CreatureDefinition creature)
    {
        return _core.Context.GameData.TryGetCreature(creatureTemplateId, out creature);
    }

    /// <summary>
    /// One class's own declared kit, resolved through the pilot kit catalog, so
    /// "resolved" here cannot mean one thing to the pilot and another to a seat
    /// taking up the class.
    /// </summary>
    public bool TryDescribeClassKit(string classId, out PilotKit kit) =>
        PilotKitCatalog.TryDescribe(_core.Context.GameData, classId, out kit);

    /// <summary>
    /// Applies terrain / harm to an entity as an ordinary simulation command rather
    /// than writing health from a monitor.
    /// A zero amount is not a command at all: <c>HostDamageCommand</c> clamps it to
    /// the 0.1 floor, which would read "nothing happened" as a hit.
    /// </summary>
    public void QueueEnvironmentalDamage(int targetEntityId, float damage)
    {
        // Negative amounts are dropped as well.
        if (damage <= 0f)
        {
            return;
        }

        Enqueue(new HostDamageCommand(
            CommandSchedule.NextTick(CurrentTick),
            targetEntityId, attackerEntityId: 0, damage, DamageType.Normal, NextCommandId()));
    }

    // Damage/death simulation events for presentation (PlayerAttack.md §8.8-8.10).
    public event Action<int, int, float, bool>? DamageDealt
    {
        // Subscribers attach directly to the core damage system.
        add => _core.Systems.Damage.DamageDealt += value;
        remove => _core.Systems.Damage.DamageDealt -= value;
    }

    public event Action<int, int>? EntityDied
    {
        add => _core.Systems.Damage.EntityDied += value;
        remove => _core.Systems.Damage.EntityDied -= value;
    }

    /// <summary>Gameplay notices (revival, transfer wait)  Presentation owns phrasing.</summary>
    public event Action<int, string>? PlayerFeedback;           // (playerId, payload)

    /// <summary>Combat feedback for Presentation (cast / latch / expire / approach).</summary>
    public event Action<SimulationEventPayload>? SimulationEventGenerated
    {
        add => _core.Systems.Damage.SimulationEventGenerated += value;
        remove => _core.Systems.Damage.SimulationEventGenerated -= value;
    }

    /// <summary>
    /// Produce a snapshot of the current arena state (GDD §9). Read-only.
    /// <paramref name="includeGridSnapshot"/> adds the coarse 256x256
    /// occupancy grid (GDD §17.5) - off by default, since a mostly-empty
    /// 65,536-cell array is wasteful on every tick.
    /// </summary>
    public WorldStateSnapshot BuildSnapshot(bool includeArenaLayout = false, bool includeGridSnapshot = false)
        => _runtime.BuildSnapshot(includeArenaLayout, includeGridSnapshot);

    private void OnSnapshotGenerated(WorldStateSnapshot snapshot)
    {
        // LastSnapshot is stored before raising, so handlers reading it see this snapshot.
        LastSnapshot = snapshot;
        SnapshotGenerated?.Invoke(snapshot);
    }

    public void Dispose()
    {
        // Unsubscribed before the runtime is disposed.
        _runtime.SnapshotGenerated -= OnSnapshotGenerated;
        _runtime.Dispose();
    }
}
