/*
 * Records for device ownership proof: a challenge request and response pair, a hub approval pair
 * bound to a control center and action, and an action request that sends the challenge back with a
 * public key and signature, answered with acceptance and state.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

public sealed record OwnerDeviceProof(
    string UserId,
    string DeviceId,
    string DeviceLabel,
    string PublicKey,
    long RegisteredAtUnix,
    long LastProofAtUnix,
    long ChallengeExpiresUnix);

public sealed record OwnerDeviceChallengeRequest(
    string UserId,
    string DeviceId,
    string DeviceLabel);

public sealed record OwnerDeviceChallengeResponse(
    string UserId,
    string DeviceId,
    string Challenge,
    long ExpiresAtUnix);

public sealed record HubApprovalChallengeRequest(
    string UserId,
    string DeviceId,
    string ControlCenterId,
    string Action);

public sealed record HubApprovalChallengeResponse(
    string UserId,
    string DeviceId,
    string ControlCenterId,
    string Action,
    string Challenge,
    long ExpiresAtUnix);

/// <summary>
/// No JsonPropertyName attributes here, so JSON keys come from SdkJsonContext's camel-case policy,
/// for example proofSignature.
/// </summary>
public sealed record HubApprovalActionRequest(
    string UserId,
    string DeviceId,
    string PublicKey,
    string ControlCenterId,
    string Action,
    string Challenge,
    string ProofSignature);

public sealed record HubApprovalActionResponse(
    bool Accepted,
    string State,
    string ActionId,
    long ScheduledAtUnix,
    long ApprovedAtUnix,
    string FailureReason);
