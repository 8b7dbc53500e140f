/*
 * Immutable scenario evidence header, keyed by purpose, id and revision, with the scenario hash,
 * release, seed and configuration but no seat plan.
 */
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Contracts;

namespace Galtarex.Host.Serve;

public sealed record PublicScenarioEvidenceHeader(
    string Purpose,
    string Id,
    int Revision,
    string ScenarioHash,
    GaltarexReleaseIdentity Release,
    ulong Seed,
    GaltarexSocialConfig Social,
    GaltarexPilotsConfig Pilots);
