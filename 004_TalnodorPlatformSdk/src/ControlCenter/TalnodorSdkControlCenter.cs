/*
 * Wire shapes for registering a control center, sending its heartbeats and endpoint, and reading
 * back its state, pairing link and mobile manifest. Every property carries an explicit
 * JsonPropertyName, so the JSON keys stay fixed even if a C# property is renamed. Requests are
 * immutable positional records. Responses are mutable classes whose string and list properties
 * start non-null, so a key absent from the JSON leaves an empty string, an empty list or the
 * stated default instead of null.
 */
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>
/// The [property:] target puts each name attribute on the generated property rather than the
/// constructor parameter; ObservabilityUrl is written as null when unset, since nothing here
/// ignores nulls.
/// </summary>
public sealed record ControlCenterRegisterRequest(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("controlCenterId")] string ControlCenterId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("machineName")] string MachineName,
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities,
    [property: JsonPropertyName("observabilityUrl")] string? ObservabilityUrl);

/// <summary>
/// ActiveUserId may be null; Connected is always written, false included.
/// </summary>
public sealed record ControlCenterHeartbeatRequest(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("controlCenterId")] string ControlCenterId,
    [property: JsonPropertyName("activeContext")] string ActiveContext,
    [property: JsonPropertyName("activeUserId")] string? ActiveUserId,
    [property: JsonPropertyName("connected")] bool Connected);

public sealed record ControlCenterEndpointRequest(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("controlCenterId")] string ControlCenterId,
    [property: JsonPropertyName("endpoint")] string Endpoint);

/// <summary>
/// Reply to a register request; both fields read as empty strings when the reply omits them.
/// </summary>
public sealed class ControlCenterRegisterResponse
{
    [JsonPropertyName("pairingFingerprint")]
    public string PairingFingerprint { get; set; } = string.Empty;

    [JsonPropertyName("controlCenterId")]
    public string ControlCenterId { get; set; } = string.Empty;
}

/// <summary>
/// One control center's state as returned by the service, also readable as a list through the
/// List&lt;ControlCenterInstance&gt; entry in SdkJsonContext.
/// </summary>
public sealed class ControlCenterInstance
{
    [JsonPropertyName("userId")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("controlCenterId")]
    public string ControlCenterId { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to ThisDevice when absent, unlike the mobile manifest's ActiveContext, which
    /// defaults to an empty string.
    /// </summary>
    [JsonPropertyName("activeContext")]
    public string ActiveContext { get; set; } = "ThisDevice";

    [JsonPropertyName("activeUserId")]
    public string? ActiveUserId { get; set; }

    [JsonPropertyName("overrideActive")]
    public bool OverrideActive { get; set; }

    /// <summary>
    /// The start and expiry stamps are nullable so a missing value can be told apart from time
    /// zero, while duration and remaining seconds fall back to 0.
    /// </summary>
    [JsonPropertyName("overrideStartedAtUnix")]
    public long? OverrideStartedAtUnix { get; set; }

    [JsonPropertyName("overrideExpiresAtUnix")]
    public long? OverrideExpiresAtUnix { get; set; }

    [JsonPropertyName("overrideDurationSeconds")]
    public long OverrideDurationSeconds { get; set; }

    [JsonPropertyName("overrideSecondsRemaining")]
    public long OverrideSecondsRemaining { get; set; }

    [JsonPropertyName("capabilities")]
    public List<string> Capabilities { get; set; } = [];

    [JsonPropertyName("connected")]
    public bool Connected { get; set; }

    [JsonPropertyName("observabilityUrl")]
    public string? ObservabilityUrl { get; set; }

    [JsonPropertyName("lastSeenUnix")]
    public long LastSeenUnix { get; set; }

    /// <summary>
    /// Health and product status both read Unknown when absent, but their summaries read empty.
    /// </summary>
    [JsonPropertyName("healthStatus")]
    public string HealthStatus { get; set; } = "Unknown";

    [JsonPropertyName("healthSummary")]
    public string HealthSummary { get; set; } = string.Empty;

    [JsonPropertyName("healthUpdatedAtUnix")]
    public long HealthUpdatedAtUnix { get; set; }

    [JsonPropertyName("productLabels")]
    public List<string> ProductLabels { get; set; } = [];

    [JsonPropertyName("productStatus")]
    public string ProductStatus { get; set; } = "Unknown";

    [JsonPropertyName("productSummary")]
    public string ProductSummary { get; set; } = string.Empty;
}

/// <summary>
/// Connection record naming the hub URL, user, device and pairing fingerprint; SchemaVersion reads
/// 0 when absent.
/// </summary>
public sealed class PersonalControlCenterConnection
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("hubUrl")]
    public string HubUrl { get; set; } = string.Empty;

    [JsonPropertyName("userId")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Droid is the only nullable field here; GeneratedAt is kept as raw text, not parsed into a
    /// date.
    /// </summary>
    [JsonPropertyName("droid")]
    public string? Droid { get; set; }

    [JsonPropertyName("generatedAt")]
    public string GeneratedAt { get; set; } = string.Empty;

    [JsonPropertyName("pairingFingerprint")]
    public string PairingFingerprint { get; set; } = string.Empty;
}

/// <summary>
/// Mirrors much of ControlCenterInstance, but its status fields default to empty rather than
/// Unknown or ThisDevice, and its URLs are plain strings.
/// </summary>
public sealed class ControlCenterMobileManifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("hubUrl")]
    public string HubUrl { get; set; } = string.Empty;

    [JsonPropertyName("userId")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("controlCenterId")]
    public string ControlCenterId { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = string.Empty;

    [JsonPropertyName("activeContext")]
    public string ActiveContext { get; set; } = string.Empty;

    [JsonPropertyName("healthStatus")]
    public string HealthStatus { get; set; } = string.Empty;

    [JsonPropertyName("productStatus")]
    public string ProductStatus { get; set; } = string.Empty;

    [JsonPropertyName("droidRole")]
    public string DroidRole { get; set; } = string.Empty;

    [JsonPropertyName("certificationRole")]
    public string CertificationRole { get; set; } = string.Empty;

    [JsonPropertyName("localManifestUrl")]
    public string LocalManifestUrl { get; set; } = string.Empty;

    [JsonPropertyName("localJobStatusUrl")]
    public string LocalJobStatusUrl { get; set; } = string.Empty;

    [JsonPropertyName("localTrainingHandoffUrl")]
    public string LocalTrainingHandoffUrl { get; set; } = string.Empty;

    [JsonPropertyName("certifiedPricingCatalogUrl")]
    public string CertifiedPricingCatalogUrl { get; set; } = string.Empty;

    /// <summary>
    /// UpdatedAt is the manifest's only nullable member and, like GeneratedAt on the connection,
    /// stays unparsed text.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get; set; }

    [JsonPropertyName("capabilities")]
    public List<string> Capabilities { get; set; } = [];

    /// <summary>
    /// PairingFingerprint appears in the register response, the connection and the manifest under
    /// the same JSON key.
    /// </summary>
    [JsonPropertyName("pairingFingerprint")]
    public string PairingFingerprint { get; set; } = string.Empty;
}
