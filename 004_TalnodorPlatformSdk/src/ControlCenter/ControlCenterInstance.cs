/*
 * Immutable record of one control-center instance: identity, status, last heartbeat, disconnection
 * state and a verified public URL; nullable members may be absent.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

public sealed record ControlCenterInstance(
    Guid Id,
    string InstanceKey,
    string Name,
    string PublicAlias,
    string AppVersion,
    string Status,
    DateTime? LastHeartbeatUtc,
    DateTime CreatedUtc,
    bool Disconnected,
    string? DisconnectedReason,
    string? NgrokPublicUrl,
    DateTime? NgrokPublicUrlVerifiedUtc,
    string? LastSeenIp,
    string? CapabilitiesJson);
