using System.Diagnostics;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// The live server's heartbeat. Once per beat interval the server logs one
/// line: where the time went and who was connected.
///
/// The rate that matters is <c>passHz</c>: how often a serve-loop pass runs.
/// <c>passMaxMs</c> is the worst pass cost this window.
///
/// The pass accounting (<see cref="RecordPass"/>) is called for every pass.
/// The per-frame and drop counters are fed separately.
/// </summary>
public sealed class ServerPulse
{
    public const string LinePrefix = "SERVEBEAT";

    /// <summary>
    /// A zero or negative value disables the heartbeat; see MaybeBeat.
    /// </summary>
    private readonly double _beatSeconds;
    private readonly Func<long> _timestamp;
    private readonly long _startedTimestamp;

    // Accumulated since startup.
    private long _passes;
    private long _framesSkipped;
    private long _dropsBackpressure;
    private long _dropsProtocol;
    private long _dropsRemote;
    private long _dropsSilence;
    private long _dropsHandshake;

    // Accumulated for the current beat window, then reset.
    private long _windowStartedTimestamp;
    private long _windowPasses;
    private long _windowPassCostSum;
    private long _windowPassCostMax;
    private long _windowTicksStepped;
    private long _windowCatchUpPasses;
    private int _windowDrainMax;
    private long _windowSnapshotFrames;
    private long _windowSnapshotBytes;
    private long _windowHudFrames;
    private long _windowHudBytes;
    private long _windowOtherFrames;
    private long _windowOtherBytes;

    /// <param name="beatSeconds">Seconds between beats; 0 disables the heartbeat.</param>
    /// <param name="timestamp">Stopwatch timestamp source; injected for tests.</param>
    public ServerPulse(double beatSeconds, Func<long>? timestamp = null)
    {
        _beatSeconds = beatSeconds;
        _timestamp = timestamp ?? Stopwatch.GetTimestamp;
        _startedTimestamp = _timestamp();
        // The first window starts at construction, so the first beat covers everything since
        // startup.
        _windowStartedTimestamp = _startedTimestamp;
    }

    public long Passes => _passes;

    /// <summary>One completed serve-loop pass. Called for every pass.</summary>
    /// <param name="elapsedStopwatchTicks">Real time the pass took, waiting or working.</param>
    /// <param name="ticksStepped">Simulation ticks the pass stepped.</param>
    /// <param name="dispatched">Already-read frames the pass dispatched.</param>
    public void RecordPass(long elapsedStopwatchTicks, int ticksStepped, int dispatched)
    {
        _passes++;
        _windowPasses++;
        // The running sum feeds passAvgMs. The window max feeds passMaxMs.
        _windowPassCostSum += elapsedStopwatchTicks;

        if (elapsedStopwatchTicks > _windowPassCostMax)
        {
            _windowPassCostMax = elapsedStopwatchTicks;
        }

        _windowTicksStepped += ticksStepped;

        // Only a pass that stepped more than one simulation tick counts as catch-up. Passes that
        // stepped zero or one tick do not.
        if (ticksStepped > 1)
        {
            _windowCatchUpPasses++;
        }

        if (dispatched > _windowDrainMax)
        {
            _windowDrainMax = dispatched;
        }
    }

    /// <summary>
    /// One application frame broadcast to <paramref name="recipients"/> peers.
    /// The payload is counted once and weighted by the recipients: what left
    /// the box, not what was encoded once.
    /// </summary>
    public void RecordFrame(ServerFrameKind kind, int frameBytes, int recipients)
    {
        // With no recipients nothing left the box. Returning here also keeps negative counts out
        // of the window totals.
        if (recipients <= 0)
        {
            return;
        }

        long delivered = recipients;
        // The multiply is done in long so large broadcasts cannot overflow int. For example, a
        // 100,000-byte frame sent to 30,000 peers is 3,000,000,000 bytes.
        long wireBytes = (long)frameBytes * recipients;

        switch (kind)
        {
            case ServerFrameKind.Snapshot:
                _windowSnapshotFrames += delivered;
                _windowSnapshotBytes += wireBytes;
                return;

            case ServerFrameKind.Hud:
                _windowHudFrames += delivered;
                _windowHudBytes += wireBytes;
                return;

            default:
                _windowOtherFrames += delivered;
                _windowOtherBytes += wireBytes;
                return;
        }
    }

    /// <summary>A stale snapshot left unqueued because the peer could not take it.</summary>
    public void RecordSkippedFrame()
    {
        _framesSkipped++;
    }

    public void RecordDrop(PeerCloseReason reason)
    {
        // Close reasons not listed here are not counted.
        switch (reason)
        {
            case PeerCloseReason.SlowPeer:
                _dropsBackpressure++;
                return;

            case PeerCloseReason.ProtocolError:
                _dropsProtocol++;
                return;

            case PeerCloseReason.RemoteClosed:
                _dropsRemote++;
                return;
        }
    }

    public void RecordTimeoutDrop(bool handshake)
    {
        if (handshake)
        {
            _dropsHandshake++;
        }
        else
        {
            _dropsSilence++;
        }
    }

    /// <summary>The current beat window's figures, for tests and the log line alike.</summary>
    public IReadOnlyDictionary<string, double> Snapshot(int clients, int joined, int queuedFrames, int ticksDropped)
    {
        // Reading the figures does not reset the window, so tests can call this freely. The
        // clients, joined, queuedFrames and ticksDropped figures are passed through as given.
        double windowSeconds = ToSeconds(_timestamp() - _windowStartedTimestamp);
        // A zero-length window gives rates of 0 instead of dividing by zero. For example, 75
        // passes in a 1.25 s window gives passHz = 60.
        double perSecond = windowSeconds > 0d ? 1d / windowSeconds : 0d;

        return new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["passes"] = _passes,
            ["passHz"] = _windowPasses * perSecond,
            ["passAvgMs"] = _windowPasses > 0 ? ToSeconds(_windowPassCostSum / _windowPasses) * 1000d : 0d,
            ["passMaxMs"] = ToSeconds(_windowPassCostMax) * 1000d,
            ["stepHz"] = _windowTicksStepped * perSecond,
            ["catchUpPasses"] = _windowCatchUpPasses,
            ["drainMax"] = _windowDrainMax,
            ["clients"] = clients,
            ["clientsJoined"] = joined,
            ["queuedFrames"] = queuedFrames,
            ["snapshotHz"] = _windowSnapshotFrames * perSecond,
            ["hudHz"] = _windowHudFrames * perSecond,
            ["outBytesPerSecond"] = (_windowSnapshotBytes + _windowHudBytes + _windowOtherBytes) * perSecond,
            ["framesSkipped"] = _framesSkipped,
            ["dropsBackpressure"] = _dropsBackpressure,
            ["dropsProtocol"] = _dropsProtocol,
            ["dropsRemote"] = _dropsRemote,
            ["dropsSilence"] = _dropsSilence,
            ["dropsHandshake"] = _dropsHandshake,
            ["ticksDropped"] = ticksDropped,
            ["uptimeSeconds"] = ToSeconds(_timestamp() - _startedTimestamp),
        };
    }

    /// <summary>
    /// Writes the beat when the interval has elapsed and resets the window.
    /// Returns whether a beat was emitted.
    /// </summary>
    public bool MaybeBeat(long serverTick, int clients, int joined, int queuedFrames, int ticksDropped)
    {
        if (_beatSeconds <= 0d)
        {
            return false;
        }

        long now = _timestamp();

        // The window ends at the first call after at least beatSeconds have passed. It can
        // therefore run a little long, and the rates divide by its measured length.
        if (ToSeconds(now - _windowStartedTimestamp) < _beatSeconds)
        {
            return false;
        }

        IReadOnlyDictionary<string, double> window = Snapshot(clients, joined, queuedFrames, ticksDropped);

        // The skip and drop figures are totals since startup, not per window. The lost figure is
        // whatever the caller passed in.
        LoggingBootstrap.Info(
            $"{LinePrefix} t={serverTick} pass={window["passAvgMs"]:F1}/{window["passMaxMs"]:F1}ms " +
            $"hz={window["passHz"]:F1} step={window["stepHz"]:F1} " +
            $"catchup={window["catchUpPasses"]:F0} lost={window["ticksDropped"]:F0} " +
            $"drain={window["drainMax"]:F0} clients={joined:F0}/{clients:F0} " +
            $"q={window["queuedFrames"]:F0}/{PeerConnection.OutboundQueueCapacity} " +
            $"out={window["outBytesPerSecond"] / 1024d:F1}KB/s snap={window["snapshotHz"]:F1}/s " +
            $"hud={window["hudHz"]:F1}/s skip={window["framesSkipped"]:F0} " +
            $"drops=bp:{window["dropsBackpressure"]:F0} proto:{window["dropsProtocol"]:F0} " +
            $"quiet:{window["dropsSilence"]:F0} hs:{window["dropsHandshake"]:F0} " +
            $"gone:{window["dropsRemote"]:F0}");

        // The window restarts at the same instant that was tested, so no time is left between
        // windows. Only window fields are cleared; lifetime counters keep growing.
        _windowStartedTimestamp = now;
        _windowPasses = 0;
        _windowPassCostSum = 0;
        _windowPassCostMax = 0;
        _windowTicksStepped = 0;
        _windowCatchUpPasses = 0;
        _windowDrainMax = 0;
        _windowSnapshotFrames = 0;
        _windowSnapshotBytes = 0;
        _windowHudFrames = 0;
        _windowHudBytes = 0;
        _windowOtherFrames = 0;
        _windowOtherBytes = 0;

        return true;
    }

    /// <summary>
    /// Stopwatch.Frequency is ticks per second. At 10,000,000 ticks per second, 25,000 ticks is 2.5
    /// ms.
    /// </summary>
    private static double ToSeconds(long stopwatchTicks) => stopwatchTicks / (double)Stopwatch.Frequency;
}
