namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>Environment names the Galtarex routes accept.</summary>
public static class GaltarexEnvironment
{
    public static bool IsValid(string? environment) => environment is "prod" or "dev";
}

/// <summary>Seat roles: the master runs the match, challengers fight in it.</summary>
public static class GaltarexRole
{
    public static bool IsValid(string? role) => role is "master" or "challenger";
}

public static class GaltarexContractRules
{
    /// <summary>
    /// True when both releases are well formed and name the same build. Callers pass the same
    /// release twice to check that it is well formed.
    /// </summary>
    public static bool SameRelease(GaltarexReleaseIdentity? left, GaltarexReleaseIdentity? right) =>
        WellFormed(left) && WellFormed(right) &&
        left!.ReleaseId == right!.ReleaseId &&
        left.SdkVersion == right.SdkVersion &&
        Guid.Parse(left.SimulationToken) == Guid.Parse(right.SimulationToken) &&
        left.ContentHash == right.ContentHash &&
        left.ContentProtocolVersion == right.ContentProtocolVersion &&
        left.ContentSchemaVersion == right.ContentSchemaVersion;

    private static bool WellFormed(GaltarexReleaseIdentity? release) =>
        release is { ContentProtocolVersion: > 0, ContentSchemaVersion: > 0 } &&
        !string.IsNullOrWhiteSpace(release.ReleaseId) &&
        !string.IsNullOrWhiteSpace(release.SdkVersion) &&
        Guid.TryParse(release.SimulationToken, out var token) && token != Guid.Empty &&
        !string.IsNullOrWhiteSpace(release.ContentHash);
}

public static class GaltarexBridgeAdmission
{
    /// <summary>A reserved character: named operation, real account, scoped room and seat, valid release.</summary>
    public static bool ValidCharacterLease(GaltarexCharacterLease? lease) =>
        lease is not null && lease.OperationId != Guid.Empty &&
        lease.CharacterId is { Length: > 0 and <= 64 } &&
        !lease.CharacterId.StartsWith("guest:", StringComparison.OrdinalIgnoreCase) &&
        GaltarexEnvironment.IsValid(lease.Environment) &&
        lease.RoomId != Guid.Empty && lease.SeatId != Guid.Empty &&
        GaltarexContractRules.SameRelease(lease.Release, lease.Release);
}

public static class GaltarexBridgeProtocolV2
{
    /// <summary>
    /// A version-2 admission: a valid transfer under the given loadout policy, expiring within the
    /// next 60 seconds like version 1.
    /// </summary>
    public static bool ValidBinding(GaltarexBridgeBindingV2? binding, GaltarexLoadoutPolicyBinding? policy, DateTimeOffset now) =>
        binding is { SchemaVersion: 2 } && binding.AdmissionId != Guid.Empty &&
        binding.ExpiresUtc > now && binding.ExpiresUtc <= now.AddSeconds(60) &&
        GaltarexTransferRules.ValidTransfer(binding.Transfer, policy);
}

/// <summary>The immutable loadout policy a room was created under.</summary>
public sealed record GaltarexLoadoutPolicyBinding(
    int SchemaVersion,
    string Kind,
    string PolicyId,
    long Revision,
    string PolicySha256,
    string EligibilityId,
    string EligibilitySha256,
    string NormalizationId,
    string NormalizationSha256);

/// <summary>The platform's grant for a worker to open a seat's bridge tunnel.</summary>
public sealed record GaltarexBridgeGrant(string WorkerId, GaltarexBridgeBinding Binding);

/// <summary>The platform's grant for a character to leave its room.</summary>
public sealed record GaltarexDepartureGrant(Guid OperationId, Guid RoomId, Guid SeatId);
