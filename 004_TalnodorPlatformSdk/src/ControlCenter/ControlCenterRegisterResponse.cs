/*
 * Registration result: the instance, heartbeat and offline intervals in seconds, bridge
 * credentials, publishing status, and wake credentials that default to null.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

public sealed record ControlCenterRegisterResponse(
    ControlCenterInstance Instance,
    int HeartbeatIntervalSeconds,
    int OfflineThresholdSeconds,
    string BridgeKeyId,
    string BridgeSecret,
    string BridgeSecretFingerprint,
    bool EndpointPublishingAvailable,
    string? EndpointPublishingError,
    string? WakeKeyId = null,
    string? WakeSecret = null);
