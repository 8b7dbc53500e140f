#nullable enable

namespace Talnodor.Platform.Sdk
{
    /// <summary>
    /// Source-generated JSON context, eliminating the need for runtime reflection-based
    /// serialization and enabling trimming and Native AOT compilation.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Auth.DeviceCodeExchangeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Auth.TalnodorError))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Auth.TalnodorSession))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Auth.PasswordLoginRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.ControlCenterEndpointRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.ControlCenterHeartbeatRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.ControlCenterInstance))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.ControlCenterMobileManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.ControlCenterRegisterRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.ControlCenterRegisterResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.HubApprovalActionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.HubApprovalActionResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.HubApprovalChallengeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.HubApprovalChallengeResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.OwnerDeviceChallengeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.OwnerDeviceChallengeResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.OwnerDeviceProof))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.ControlCenter.PersonalControlCenterConnection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationEngineConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationEngineLifecycle))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationLifecycleChange))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationProxyRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationProxyResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationTransportPreference))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationTransportUpdate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.ControlCenter.ControlCenterInstance>))]
    internal sealed partial class SdkJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
