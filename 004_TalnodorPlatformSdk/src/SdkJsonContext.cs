/*
 * Source-generated System.Text.Json metadata for every record and class in the auth, control
 * center and documentation namespaces, so they can be serialized without runtime reflection.
 */
using System.Text.Json.Serialization;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.ControlCenter;
using Talnodor.Platform.Sdk.Documentation;

namespace Talnodor.Platform.Sdk;

// Metadata mode generates type info only, no fast-path writers; camel-case naming covers types
// without JsonPropertyName, and case-insensitive reading accepts keys such as UserId or userid.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(TalnodorSession))]
[JsonSerializable(typeof(DeviceCodeExchangeRequest))]
[JsonSerializable(typeof(PasswordLoginRequest))]
[JsonSerializable(typeof(TalnodorError))]
[JsonSerializable(typeof(ControlCenterRegisterRequest))]
[JsonSerializable(typeof(ControlCenterHeartbeatRequest))]
[JsonSerializable(typeof(ControlCenterEndpointRequest))]
[JsonSerializable(typeof(ControlCenterRegisterResponse))]
[JsonSerializable(typeof(ControlCenterInstance))]
[JsonSerializable(typeof(List<ControlCenterInstance>))]
[JsonSerializable(typeof(PersonalControlCenterConnection))]
[JsonSerializable(typeof(ControlCenterMobileManifest))]
[JsonSerializable(typeof(OwnerDeviceProof))]
[JsonSerializable(typeof(OwnerDeviceChallengeRequest))]
[JsonSerializable(typeof(OwnerDeviceChallengeResponse))]
[JsonSerializable(typeof(HubApprovalChallengeRequest))]
[JsonSerializable(typeof(HubApprovalChallengeResponse))]
[JsonSerializable(typeof(HubApprovalActionRequest))]
[JsonSerializable(typeof(HubApprovalActionResponse))]
[JsonSerializable(typeof(DocumentationTransportUpdate))]
[JsonSerializable(typeof(DocumentationTransportPreference))]
[JsonSerializable(typeof(DocumentationEngineConfiguration))]
[JsonSerializable(typeof(DocumentationLifecycleChange))]
[JsonSerializable(typeof(DocumentationEngineLifecycle))]
[JsonSerializable(typeof(DocumentationProxyRequest))]
[JsonSerializable(typeof(DocumentationProxyResponse))]
internal sealed partial class SdkJsonContext : JsonSerializerContext;
