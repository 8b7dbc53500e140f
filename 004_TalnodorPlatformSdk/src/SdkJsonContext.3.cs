/*
 * Declares a System.Text.Json source-generated serializer context that supplies compile-time type
 * metadata for the SDK's wire payloads. These payloads cover sign-in sessions and errors, control
 * center registration, heartbeats and instance lists, owner device and hub approval challenges,
 * and documentation engine transport, lifecycle and proxy messages. The attributes are the whole
 * configuration, and the source generator supplies the body of this partial class.
 */
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk;

// Metadata mode generates the type metadata the serializer reads at run time, not the specialized
// fast-path writers. Each root type that is serialized or deserialized through this context must
// appear in this list, which is why the list of control center instances is registered next to the
// element type. Property names are written in camelCase, so a property named SessionId is written
// as "sessionId". Reading matches names case-insensitively, so "sessionId", "SessionId" and
// "SESSIONID" all bind to the same property.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, GenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Auth.TalnodorSession))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Auth.DeviceCodeExchangeRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Auth.PasswordLoginRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Auth.TalnodorError))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.ControlCenterRegisterRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.ControlCenterHeartbeatRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.ControlCenterEndpointRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.ControlCenterRegisterResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.ControlCenterInstance))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<Talnodor.Platform.Sdk.ControlCenter.ControlCenterInstance>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.PersonalControlCenterConnection))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.ControlCenterMobileManifest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.OwnerDeviceProof))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.OwnerDeviceChallengeRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.OwnerDeviceChallengeResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.HubApprovalChallengeRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.HubApprovalChallengeResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.HubApprovalActionRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.ControlCenter.HubApprovalActionResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Documentation.DocumentationTransportUpdate))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Documentation.DocumentationTransportPreference))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Documentation.DocumentationEngineConfiguration))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Documentation.DocumentationLifecycleChange))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Documentation.DocumentationEngineLifecycle))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Documentation.DocumentationProxyRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Talnodor.Platform.Sdk.Documentation.DocumentationProxyResponse))]
internal sealed partial class SdkJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
