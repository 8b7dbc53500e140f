/*
 * Immutable header identifying a room's evidence: environment, room, release, scenario hash, seed,
 * seat plan, and social and pilot configuration.
 */
using System;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Contracts;

namespace Galtarex.Host.Serve;

public sealed record PublicRoomEvidenceHeader(
    string Environment,
    Guid RoomId,
    GaltarexReleaseIdentity Release,
    string ScenarioHash,
    ulong Seed,
    PublicSeatPlanEvidence Seats,
    GaltarexSocialConfig Social,
    GaltarexPilotsConfig Pilots);
