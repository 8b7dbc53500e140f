/*
 * Declares immutable data records, a versioned recommendation identity plus scenario, relay and
 * worker records that nest one another, such as a publication holding a release and an optional
 * clear.
 */
using System;
using System.Collections.Generic;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
    public sealed record CasebookRecommendationIdentity
    {
        /// <summary>
        /// Defaults to 1 when an initializer leaves it unset.
        /// </summary>
        public int SchemaVersion { get; init; } = 1;
        /// <summary>
        /// Marked required, so every object initializer must set it or compilation fails.
        /// </summary>
        public required string Id { get; init; }
        public string? PolicyVersion { get; init; }
        public string? ContextVersion { get; init; }
        public long? Revision { get; init; }
        public bool PersistedInCasebook { get; init; }
    }
}

namespace Talnodor.Platform.Sdk.Galtarex
{
    public sealed record GaltarexScenarioClear(
        string ScenarioId,
        int Revision,
        string ScenarioHash,
        GaltarexReleaseIdentity Release,
        string Outcome,
        long FinalTick,
        string StateHash,
        string EvidenceHash,
        DateTimeOffset CompletedUtc);

    /// <summary>
    /// Clear is nullable, so a publication can exist without a clear record.
    /// </summary>
    public sealed record GaltarexScenarioPublication(
        string ScenarioJson,
        GaltarexReleaseIdentity Release,
        GaltarexScenarioClear? Clear);

    public sealed record GaltarexRelayOffer(
        Guid ConnectionId,
        Guid RoomId,
        Guid SeatId,
        DateTimeOffset ExpiresUtc);

    /// <summary>
    /// Record equality compares these lists by reference, not element by element.
    /// </summary>
    public sealed record GaltarexWorkerWork(
        IReadOnlyList<GaltarexWorkerAssignment> Rooms,
        IReadOnlyList<GaltarexRelayOffer> Connections);
}
