namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>Challenge request; never signed authorization.</summary>
public sealed record HubApprovalChallengeRequest(
    string ProviderKey,
    string ItemId,
    string Revision,
    string DeviceId,
    string Action);

/// <summary>Challenge advisory echoed for HardwareSigner / SignedEnvelope verification.</summary>
public sealed record HubApprovalChallengeResponse(
    bool Ok,
    string ProviderKey,
    string ItemId,
    string Revision,
    string Action,
    string Nonce,
    DateTimeOffset ExpiresUtc,
    string Payload);

/// <summary>Arm is not decide; decide carries an authorized AWP envelope.</summary>
public sealed record HubApprovalActionRequest(
    string ProviderKey,
    string ItemId,
    string Revision,
    string Action,
    OwnerDeviceProof OwnerProof);
