/*
 * Checks two rule helpers against records derived by with-expressions from one valid release.
 * SameRelease accepts the same simulation token written without hyphens and in upper case. It
 * rejects a different content hash, a different content protocol version, a malformed token even
 * when both sides match, and a null side. ValidCharacterLease accepts a lease with fresh GUIDs and
 * a plain character id in "prod", and rejects a guest-prefixed character id, another environment
 * and an empty seat id.
 */
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Tests.Platform;

public sealed class GaltarexRulesTests
{
    private static readonly Guid Token = Guid.NewGuid();
    private static readonly GaltarexReleaseIdentity Release = new("r1", "1.0", Token.ToString(), new string('a', 64), 1, 1);

    [Fact]
    public void SameRelease_NeedsWellFormedReleasesThatNameTheSameBuild()
    {
        Assert.True(GaltarexContractRules.SameRelease(Release, Release with { SimulationToken = Token.ToString("N").ToUpperInvariant() }));
        Assert.False(GaltarexContractRules.SameRelease(Release, Release with { ContentHash = new string('b', 64) }));
        Assert.False(GaltarexContractRules.SameRelease(Release, Release with { ContentProtocolVersion = 2 }));
        var broken = Release with { SimulationToken = "not-a-token" };
        Assert.False(GaltarexContractRules.SameRelease(broken, broken));
        Assert.False(GaltarexContractRules.SameRelease(null, Release));
    }

    [Fact]
    public void CharacterLease_MustNameARealAccountRoomAndSeat()
    {
        var lease = new GaltarexCharacterLease(Guid.NewGuid(), "hero-1", "prod", Guid.NewGuid(), Guid.NewGuid(), Release);

        Assert.True(GaltarexBridgeAdmission.ValidCharacterLease(lease));
        Assert.False(GaltarexBridgeAdmission.ValidCharacterLease(lease with { CharacterId = "guest:hero" }));
        Assert.False(GaltarexBridgeAdmission.ValidCharacterLease(lease with { Environment = "staging" }));
        Assert.False(GaltarexBridgeAdmission.ValidCharacterLease(lease with { SeatId = Guid.Empty }));
    }
}
