namespace BrileTec.Social;

/// <summary>
/// A bounded, worker-safe description of the relationship worker's life so
/// far.
///
/// <para>This is a health report, not a gameplay fact: drops, truncations,
/// and the sweep's wall-clock cost.</para>
/// </summary>
/// <param name="IsFaulted">The worker has stopped accepting and pumping work.</param>
/// <param name="DroppedObservationCount">Observations refused by the bounded queue.</param>
/// <param name="RosterTruncationCount">Pumps that refused an over-capacity roster.</param>
/// <param name="PumpFaultCount">Pumps that threw past the isolation firebreak.</param>
/// <param name="InputFaultCount">Simulation bindings that threw while observing.</param>
/// <param name="LastPumpDuration">Wall-clock duration of the most recent pump.</param>
/// <param name="MaxPumpDuration">Largest pump duration observed so far.</param>
/// <param name="PendingObservationCount">Observations queued and not yet applied.</param>
/// <param name="LastFault">The exception text that faulted the worker, or empty.</param>
public readonly record struct RelationshipWorkerHealth(
    bool IsFaulted,
    long DroppedObservationCount,
    long RosterTruncationCount,
    long PumpFaultCount,
    long InputFaultCount,
    TimeSpan LastPumpDuration,
    TimeSpan MaxPumpDuration,
    int PendingObservationCount,
    string LastFault);
