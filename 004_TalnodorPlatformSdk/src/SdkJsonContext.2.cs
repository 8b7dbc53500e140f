/*
 * Declares a System.Text.Json source-generated serializer context for the SDK's auth,
 * control-center, owner-device, hub-approval and documentation request and response types, so they
 * can be serialized from compile-time metadata instead of runtime reflection. Property names are
 * written in camelCase and matched case-insensitively when read.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.ControlCenter;

namespace Talnodor.Platform.Sdk;

// Metadata mode emits type metadata only, with no fast-path writers, so these options also apply
// when reading; a property named InstanceId is written as "instanceId" and still read from
// "INSTANCEID". Only the listed types get metadata, which is why List<ControlCenterInstance> is
// declared separately from its element type, and the empty body is filled in by the generator.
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
[JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationTransportUpdate))]
[JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationTransportPreference))]
[JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationEngineConfiguration))]
[JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationLifecycleChange))]
[JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationEngineLifecycle))]
[JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationProxyRequest))]
[JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationProxyResponse))]
internal sealed partial class SdkJsonContext : JsonSerializerContext
{
}
