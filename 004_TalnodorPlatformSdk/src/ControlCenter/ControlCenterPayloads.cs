/*
 * Records serialized as the JSON bodies for the Control Center register, heartbeat and endpoint
 * calls. In both the register and heartbeat requests, the optional mobile manifest is left out of
 * the JSON when it is null.
 */
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.ControlCenter;

public sealed record ControlCenterRegisterRequest(
    string InstanceKey,
    string Name,
    string PublicAlias,
    string AppVersion,
    string CapabilitiesJson,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ControlCenterMobileManifest? Mobile = null);
/// <summary>
/// Only Healthy is required; every other field defaults to null.
/// </summary>
public sealed record ControlCenterHeartbeatRequest(
    bool Healthy,
    string? Name = null,
    string? PublicAlias = null,
    string? AppVersion = null,
    string? CapabilitiesJson = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ControlCenterMobileManifest? Mobile = null);
public sealed record ControlCenterEndpointRequest(string NgrokPublicUrl);
