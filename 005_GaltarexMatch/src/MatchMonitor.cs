/*
 * Collects run counters for a match by subscribing to the orchestrator's trigger and trap events
 * and, when built through For, to the session's tick-completed and state-hash events as well. Each
 * completed tick updates lifetime and per-window timing totals and may emit a heartbeat log line
 * once the window has lasted the configured number of seconds, after which the window restarts.
 * Snapshot turns these counters, plus live values read from the orchestrator, session and clock,
 * into a flat name-to-double map. Both the heartbeat and WriteSummary use that map, and
 * WriteSummary writes it into an indented JSON file. Dispose removes every handler the
 * constructors added.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Galtarex.Contracts;

namespace Galtarex.Match
{
    /// <summary>
    /// Measures what tick-per-second alone hides: where the tick's time
    /// goes, whether the world is still alive, whether the run is
    /// advancing, and the state hash that proves bodies match.
    /// <para>
    /// Subscribes in addition to the orchestrator's own handlers and
    /// owns nothing it observes.
    /// </para>
    /// </summary>
    public sealed class MatchMonitor : IDisposable
    {
        /// <summary>
        /// Written as schemaVersion at the top of each summary file.
        /// </summary>
        public const int SummarySchemaVersion = 1;

        private readonly MatchOrchestrator _match;
        private readonly MatchSession? _session;
        private readonly MatchClock? _clock;
        /// <summary>
        /// Source of every timestamp; values are converted with Stopwatch.Frequency, so an injected
        /// function must return Stopwatch-style ticks.
        /// </summary>
        private readonly Func<long> _timestamp;
        private readonly double _heartbeatSeconds;
        /// <summary>
        /// Fixed at construction and used for wall-clock duration in both the snapshot and the
        /// summary.
        /// </summary>
        private readonly long _startedTimestamp;

        /// <summary>
        /// Lifetime count of recorded ticks, never reset; the window fields below are cleared by
        /// each heartbeat.
        /// </summary>
        private long _ticks;
        private int _liveBudgetSpent;
        private int _trapsDetonated;
        private int _trapsExpired;
        private int _hashSamples;
        /// <summary>
        /// Overwritten by each state-hash event and 0 until the first one arrives.
        /// </summary>
        private ulong _lastHash;

        // Heartbeat window: reset after each line so a line describes the
        // recent past rather than the whole run.
        private long _windowStartedTimestamp;
        private long _windowTicks;
        private long _windowTickCostSum;
        private long _windowTickCostMax;

        public MatchMonitor(MatchOrchestrator match, double heartbeatSeconds = 0, Func<long>? timestamp = null)
        {
            // This constructor wires only the orchestrator's events, so a monitor built this way
            // gets no tick timing or hashes unless RecordTick is called.
            _match = match ?? throw new ArgumentNullException(nameof(match));
            _heartbeatSeconds = heartbeatSeconds;
            _timestamp = timestamp ?? Stopwatch.GetTimestamp;
            _startedTimestamp = _timestamp();
            _windowStartedTimestamp = _startedTimestamp;

            // Each += here is matched by a -= in Dispose; until the monitor is disposed, the
            // orchestrator's events keep referencing it and it keeps counting.
            _match.Triggers.LiveBudgetSpent += OnBudgetSpent;
            _match.Traps.Detonated += OnTrapDetonated;
            _match.Traps.Expired += OnTrapExpired;
        }

        /// <summary>
        /// Chains to the public constructor first, so the orchestrator events are wired before the
        /// session's, and a null session.Match throws there.
        /// </summary>
        private MatchMonitor(MatchSession session, double heartbeatSeconds, MatchClock? clock)
            : this(session.Match, heartbeatSeconds)
        {
            _session = session;
            _clock = clock;
            // Session ticks reach RecordTick through OnTickCompleted, so feeding RecordTick
            // directly for the same ticks would count each of them twice.
            _session.TickCompleted += OnTickCompleted;
            _session.Simulation.StateHashGenerated += OnStateHash;
        }

        /// <summary>
        /// Builds a monitor that also gets tick timing and state hashes,
        /// which only a session can supply.
        /// </summary>
        public static MatchMonitor For(MatchSession session, double heartbeatSeconds, MatchClock? clock = null)
        {
            ArgumentNullException.ThrowIfNull(session);
            return new MatchMonitor(session, heartbeatSeconds, clock);
        }

        /// <summary>The most recent boundary hash, or 0 before the first sample.</summary>
        public ulong LastStateHash => _lastHash;

        public long Ticks => _ticks;

        /// <summary>
        /// Records one completed tick. Exposed so a headless run that
        /// owns its own loop can feed the monitor directly.
        /// </summary>
        public void RecordTick(int tick, long elapsedStopwatchTicks)
        {
            // The maximum is kept per window, so a slow tick stops showing once the heartbeat that
            // covers it has been logged.
            _ticks++;
            _windowTicks++;
            _windowTickCostSum += elapsedStopwatchTicks;
            if (elapsedStopwatchTicks > _windowTickCostMax)
            {
                _windowTickCostMax = elapsedStopwatchTicks;
            }
            MaybeHeartbeat(tick);
        }

        /// <summary>A flat snapshot of every counter, used by the summary and the heartbeat alike.</summary>
        public IReadOnlyDictionary<string, double> Snapshot()
        {
            // Throughput and tick cost cover only the current window. With heartbeats on, a
            // summary written later reports the time since the last heartbeat line, not the whole
            // run; for example, 120 ticks in a 2.0 second window give a tps of 60.
            var windowSeconds = ToSeconds(_timestamp() - _windowStartedTimestamp);
            var entities = 0;

            // Without a session, or before the simulation has produced a snapshot, entitiesAlive
            // stays 0; otherwise it counts agents and players whose IsAlive is set.
            var snapshot = _session?.Simulation.LastSnapshot;
            if (snapshot is not null)
            {
                foreach (var agent in snapshot.Agents)
                {
                    if (agent.IsAlive)
                    {
                        entities++;
                    }
                }
                foreach (var player in snapshot.Players)
                {
                    if (player.IsAlive)
                    {
                        entities++;
                    }
                }
            }

            // Absent sources report 0 rather than being left out, so every snapshot has the keys
            // the heartbeat indexes by name. tickAvgMs divides in integer stopwatch ticks before
            // converting: with a 10 MHz stopwatch, a sum of 50,000 over 3 ticks becomes 16,666,
            // about 1.667 ms.
            return new Dictionary<string, double>
            {
                ["ticks"] = _ticks,
                ["tps"] = windowSeconds > 0 ? _windowTicks / windowSeconds : 0,
                ["tickAvgMs"] = _windowTicks > 0 ? ToSeconds(_windowTickCostSum / _windowTicks) * 1000.0 : 0,
                ["tickMaxMs"] = ToSeconds(_windowTickCostMax) * 1000.0,
                ["entitiesAlive"] = entities,
                ["seats"] = _session?.World.Seats.Count ?? 0,
                ["wavesCleared"] = _match.Waves.WavesCleared,
                ["waveCount"] = _match.Waves.WaveCount,
                ["liveBudgetSpent"] = _liveBudgetSpent,
                ["trapsDetonated"] = _trapsDetonated,
                ["trapsExpired"] = _trapsExpired,
                ["foreignSwept"] = _session?.ForeignCreaturesRemoved ?? 0,
                ["socialCommands"] = _session?.SocialCommandsPublished ?? 0,
                ["pilotCommands"] = _session?.PilotCommandsIssued ?? 0,
                ["hashSamples"] = _hashSamples,
                ["durationTicks"] = DurationTicks,
                ["durationSeconds"] = ToSeconds(_timestamp() - _startedTimestamp),
                ["ticksDropped"] = _clock?.TicksDropped ?? 0
            };
        }

        /// <summary>
        /// Writes the run summary and returns its path, or null when it
        /// could not be written.
        /// </summary>
        public string? WriteSummary(
            string directory,
            ScenarioDefinition scenario,
            ulong seed,
            IReadOnlyList<ChallengerResult>? seats = null,
            PrizeBreakdown? prizes = null,
            MatchIdentity? identity = null,
            IReadOnlyDictionary<string, double>? serverCounters = null)
        {
            try
            {
                // Creates the directory if it is absent; the file is named by local time to the
                // millisecond, while writtenAtUtc inside the file records UTC.
                Directory.CreateDirectory(directory);

                var path = Path.Combine(
                    directory,
                    $"{DateTime.Now.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture)}.json");

                // File.Create replaces any existing file of that name, and both the writer and the
                // stream are disposed when the method returns.
                using var stream = File.Create(path);
                using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

                writer.WriteStartObject();
                writer.WriteNumber("schemaVersion", SummarySchemaVersion);
                writer.WriteString("writtenAtUtc", DateTime.UtcNow);

                writer.WriteStartObject("scenario");
                writer.WriteString("id", scenario.Id);
                writer.WriteNumber("revision", scenario.Revision);
                writer.WriteString("name", scenario.Name);
                writer.WriteEndObject();

                writer.WriteNumber("seed", seed);
                writer.WriteString("outcome", _match.Outcome.ToString());
                writer.WriteNumber("wavesCleared", _match.Waves.WavesCleared);
                writer.WriteNumber("waveCount", _match.Waves.WaveCount);
                writer.WriteNumber("startedAtTick", _match.StartedAtTick);
                writer.WriteNumber("finishedAtTick", _match.FinishedAtTick);
                writer.WriteNumber("durationTicks", DurationTicks);
                writer.WriteNumber("durationWallSeconds", ToSeconds(_timestamp() - _startedTimestamp));
                // Written as 16 zero-padded lowercase hex digits, so a run with no hash sample
                // shows sixteen zeros.
                writer.WriteString("finalStateHash", _lastHash.ToString("x16", CultureInfo.InvariantCulture));
                // Identity, seats, prizes and server counters are optional, and their keys are
                // left out entirely when the argument is null.
                identity?.WriteTo(writer);

                if (seats is not null)
                {
                    writer.WriteStartArray("seats");
                    foreach (var seat in seats)
                    {
                        writer.WriteStartObject();
                        writer.WriteNumber("id", seat.ChallengerId);
                        writer.WriteString("name", seat.DisplayName);
                        writer.WriteBoolean("isBot", seat.IsBot);
                        writer.WriteBoolean("survived", seat.Survived);
                        writer.WriteNumber("damageDealt", seat.DamageDealt);
                        writer.WriteNumber("deaths", seat.Deaths);
                        // The user id is written only when non-null, the identity kind only when
                        // non-empty, and the piloted-from tick only when it is 0 or more.
                        if (seat.TalnodorUserId is not null)
                        {
                            writer.WriteString("talnodorUserId", seat.TalnodorUserId);
                        }
                        if (seat.IdentityKind.Length > 0)
                        {
                            writer.WriteString("identityKind", seat.IdentityKind);
                        }
                        if (seat.PilotedFromTick >= 0)
                        {
                            writer.WriteNumber("pilotedFromTick", seat.PilotedFromTick);
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }

                if (prizes is not null)
                {
                    writer.WriteStartObject("prizes");
                    writer.WriteNumber("pot", prizes.Pot);
                    writer.WriteNumber("totalAwarded", prizes.TotalAwarded);
                    writer.WriteNumber("returnedToMaster", prizes.ReturnedToMaster);
                    writer.WriteNumber("burned", prizes.Burned);
                    writer.WriteBoolean("balances", prizes.Balances);
                    writer.WriteStartArray("awards");
                    foreach (var award in prizes.Awards)
                    {
                        writer.WriteStartObject();
                        writer.WriteNumber("challengerId", award.ChallengerId);
                        writer.WriteNumber("amount", award.Amount);
                        writer.WriteString("reason", award.Reason);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }

                writer.WriteStartObject("counters");
                // This is the same map Snapshot gives the heartbeat, so a key added there appears
                // here too.
                foreach (var pair in Snapshot())
                {
                    // Utf8JsonWriter rejects NaN and infinities, so any non-finite value is
                    // written as 0 to keep the summary writable.
                    writer.WriteNumber(pair.Key, double.IsFinite(pair.Value) ? pair.Value : 0);
                }
                writer.WriteEndObject();

                if (serverCounters is not null)
                {
                    writer.WriteStartObject("server");
                    foreach (var pair in serverCounters)
                    {
                        writer.WriteNumber(
                            pair.Key,
                            double.IsFinite(pair.Value) ? pair.Value : 0);
                    }
                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
                writer.Flush();
                return path;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Only I/O, access and unsupported-path errors are absorbed and return null; any
                // other exception propagates to the caller.
                LoggingBootstrap.Warn($"run summary not written: {exception.Message}");
                return null;
            }
        }

        public void Dispose()
        {
            _match.Triggers.LiveBudgetSpent -= OnBudgetSpent;
            _match.Traps.Detonated -= OnTrapDetonated;
            _match.Traps.Expired -= OnTrapExpired;

            // Session handlers exist only on monitors built through For.
            if (_session is not null)
            {
                _session.TickCompleted -= OnTickCompleted;
                _session.Simulation.StateHashGenerated -= OnStateHash;
            }
        }

        private long DurationTicks
        {
            get
            {
                // A negative start tick means the match has not started, so the duration is 0.
                if (_match.StartedAtTick < 0)
                {
                    return 0;
                }
                // Until the match finishes, this falls back to the ticks the monitor has recorded:
                // a start of 100 and a finish of 460 give 360, while an unfinished match with 50
                // recorded ticks gives 50.
                var endAt = _match.FinishedAtTick >= 0
                    ? _match.FinishedAtTick
                    : _match.StartedAtTick + _ticks;
                return endAt - _match.StartedAtTick;
            }
        }

        private void OnTickCompleted(int tick, long elapsed) => RecordTick(tick, elapsed);

        private void OnStateHash(int tick, ulong hash)
        {
            _hashSamples++;
            _lastHash = hash;
        }

        /// <summary>
        /// Adds the amount spent on each event; the remaining balance is ignored.
        /// </summary>
        private void OnBudgetSpent(int amount, int remaining) => _liveBudgetSpent += amount;

        private void OnTrapDetonated(LiveTrap trap, int hits) => _trapsDetonated++;

        private void OnTrapExpired(LiveTrap trap) => _trapsExpired++;

        private void MaybeHeartbeat(int tick)
        {
            // An interval of zero or less disables heartbeat lines, and the window then never
            // resets.
            if (_heartbeatSeconds <= 0)
            {
                return;
            }

            var now = _timestamp();
            // Runs only when a tick is recorded, so a stalled loop emits no heartbeat however much
            // time passes.
            if (ToSeconds(now - _windowStartedTimestamp) < _heartbeatSeconds)
            {
                return;
            }

            // The snapshot must be taken before the reset below, because tps and tick cost are
            // computed from the window being closed. The line shows only the low 32 bits of the
            // hash, so 0x0123456789abcdef prints as …89abcdef.
            var counters = Snapshot();
            LoggingBootstrap.Info(
                $"HEARTBEAT t={tick} tps={counters["tps"]:F1} " +
                $"tick={counters["tickAvgMs"]:F1}/{counters["tickMaxMs"]:F1}ms " +
                $"entities={counters["entitiesAlive"]:F0} seats={counters["seats"]:F0} " +
                $"waves={counters["wavesCleared"]:F0}/{counters["waveCount"]:F0} " +
                $"spent={counters["liveBudgetSpent"]:F0} swept={counters["foreignSwept"]:F0} " +
                $"social={counters["socialCommands"]:F0} pilots={counters["pilotCommands"]:F0} " +
                $"lost={counters["ticksDropped"]:F0} " +
                $"hash=…{_lastHash & 0xFFFFFFFF:x8}");

            // Restarting the window at the timestamp used for the check keeps consecutive windows
            // contiguous.
            _windowStartedTimestamp = now;
            _windowTicks = 0;
            _windowTickCostSum = 0;
            _windowTickCostMax = 0;
        }

        /// <summary>
        /// With a frequency of 10,000,000, 25,000 stopwatch ticks convert to 0.0025 seconds.
        /// </summary>
        private static double ToSeconds(long stopwatchTicks) =>
            stopwatchTicks / (double)Stopwatch.Frequency;
    }
}
