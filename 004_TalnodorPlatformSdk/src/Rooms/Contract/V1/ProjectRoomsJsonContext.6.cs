using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
[JsonSourceGenerationOptions(PropertyNamingPolicy=JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive=true, GenerationMode=JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(ProjectRoomContractMetadata))]
[JsonSerializable(typeof(ProjectRoomCapability))]
[JsonSerializable(typeof(ProjectRoomSummary))]
[JsonSerializable(typeof(List<ProjectRoomSummary>))]
[JsonSerializable(typeof(ProjectRoomMessage))]
[JsonSerializable(typeof(List<ProjectRoomMessage>))]
[JsonSerializable(typeof(ProjectRoomMessageSnapshot))]
[JsonSerializable(typeof(ProjectRoomRowSnapshot))]
[JsonSerializable(typeof(List<ProjectRoomRowSnapshot>))]
[JsonSerializable(typeof(ProjectRoomSnapshotTruncation))]
[JsonSerializable(typeof(List<ProjectRoomSnapshotTruncation>))]
[JsonSerializable(typeof(ProjectRoomSnapshot))]
[JsonSerializable(typeof(CasebookRecommendationIdentity))]
[JsonSerializable(typeof(CasebookFeedProjectionIdentity))]
[JsonSerializable(typeof(RoomActionLocalizedText))]
[JsonSerializable(typeof(RoomActionScope))]
[JsonSerializable(typeof(RoomActionDisabledReason))]
[JsonSerializable(typeof(RoomActionAudit))]
[JsonSerializable(typeof(RoomActionEnvelope))]
[JsonSerializable(typeof(List<RoomActionEnvelope>))]
[JsonSerializable(typeof(ProjectRoomCommandArgument))]
[JsonSerializable(typeof(ProjectRoomCommandDefinition))]
[JsonSerializable(typeof(List<ProjectRoomCommandDefinition>))]
[JsonSerializable(typeof(ProjectRoomCommandLiveIds))]
[JsonSerializable(typeof(ProjectRoomCommandManifest))]
[JsonSerializable(typeof(ProjectRoomEmailDecisionCapability))]
[JsonSerializable(typeof(ProjectRoomEmailDecisionLlmCandidate))]
[JsonSerializable(typeof(ProjectRoomEmailDecisionReceiptRequest))]
[JsonSerializable(typeof(ProjectRoomEmailDecisionReceiptResponse))]
[JsonSerializable(typeof(ProjectRoomEmailDecisionStatusItem))]
[JsonSerializable(typeof(List<ProjectRoomEmailDecisionStatusItem>))]
[JsonSerializable(typeof(ProjectRoomEmailDecisionStatusResponse))]
[GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
public sealed partial class ProjectRoomsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<bool>? _Boolean;
    private JsonTypeInfo<double>? _Double;
    private JsonTypeInfo<CasebookFeedProjectionIdentity>? _CasebookFeedProjectionIdentity;
    private JsonTypeInfo<CasebookRecommendationIdentity>? _CasebookRecommendationIdentity;
    private JsonTypeInfo<ProjectRoomCapability>? _ProjectRoomCapability;
    private JsonTypeInfo<ProjectRoomCapabilityMode>? _ProjectRoomCapabilityMode;
    private JsonTypeInfo<ProjectRoomCommandArgument>? _ProjectRoomCommandArgument;
    private JsonTypeInfo<ProjectRoomCommandArgumentKind>? _ProjectRoomCommandArgumentKind;
    private JsonTypeInfo<ProjectRoomCommandDefinition>? _ProjectRoomCommandDefinition;
    private JsonTypeInfo<ProjectRoomCommandLiveIds>? _ProjectRoomCommandLiveIds;
    private JsonTypeInfo<ProjectRoomCommandManifest>? _ProjectRoomCommandManifest;
    private JsonTypeInfo<ProjectRoomCommandReversibility>? _ProjectRoomCommandReversibility;
    private JsonTypeInfo<ProjectRoomCommandScope>? _ProjectRoomCommandScope;
    private JsonTypeInfo<ProjectRoomContractMetadata>? _ProjectRoomContractMetadata;
    private JsonTypeInfo<ProjectRoomEmailDecisionCapability>? _ProjectRoomEmailDecisionCapability;
    private JsonTypeInfo<ProjectRoomEmailDecisionLlmCandidate>? _ProjectRoomEmailDecisionLlmCandidate;
    private JsonTypeInfo<ProjectRoomEmailDecisionReceiptRequest>? _ProjectRoomEmailDecisionReceiptRequest;
    private JsonTypeInfo<ProjectRoomEmailDecisionReceiptResponse>? _ProjectRoomEmailDecisionReceiptResponse;
    private JsonTypeInfo<ProjectRoomEmailDecisionStatusItem>? _ProjectRoomEmailDecisionStatusItem;
    private JsonTypeInfo<ProjectRoomEmailDecisionStatusResponse>? _ProjectRoomEmailDecisionStatusResponse;
    private JsonTypeInfo<ProjectRoomMessage>? _ProjectRoomMessage;
    private JsonTypeInfo<ProjectRoomMessageSnapshot>? _ProjectRoomMessageSnapshot;
    private JsonTypeInfo<ProjectRoomRowSnapshot>? _ProjectRoomRowSnapshot;
    private JsonTypeInfo<ProjectRoomSnapshot>? _ProjectRoomSnapshot;
    private JsonTypeInfo<ProjectRoomSnapshotTruncation>? _ProjectRoomSnapshotTruncation;
    private JsonTypeInfo<ProjectRoomSummary>? _ProjectRoomSummary;
    private JsonTypeInfo<RoomActionAudit>? _RoomActionAudit;
    private JsonTypeInfo<RoomActionDisabledReason>? _RoomActionDisabledReason;
    private JsonTypeInfo<RoomActionEnvelope>? _RoomActionEnvelope;
    private JsonTypeInfo<RoomActionEnvelopeState>? _RoomActionEnvelopeState;
    private JsonTypeInfo<RoomActionLocalizedText>? _RoomActionLocalizedText;
    private JsonTypeInfo<RoomActionScope>? _RoomActionScope;
    private JsonTypeInfo<IReadOnlyList<ProjectRoomCommandArgument>>? _IReadOnlyListProjectRoomCommandArgument;
    private JsonTypeInfo<IReadOnlyList<ProjectRoomCommandDefinition>>? _IReadOnlyListProjectRoomCommandDefinition;
    private JsonTypeInfo<IReadOnlyList<ProjectRoomEmailDecisionStatusItem>>? _IReadOnlyListProjectRoomEmailDecisionStatusItem;
    private JsonTypeInfo<IReadOnlyList<ProjectRoomMessage>>? _IReadOnlyListProjectRoomMessage;
    private JsonTypeInfo<IReadOnlyList<ProjectRoomRowSnapshot>>? _IReadOnlyListProjectRoomRowSnapshot;
    private JsonTypeInfo<IReadOnlyList<ProjectRoomSnapshotTruncation>>? _IReadOnlyListProjectRoomSnapshotTruncation;
    private JsonTypeInfo<IReadOnlyList<RoomActionEnvelope>>? _IReadOnlyListRoomActionEnvelope;
    private JsonTypeInfo<IReadOnlyList<long>>? _IReadOnlyListInt64;
    private JsonTypeInfo<IReadOnlyList<string>>? _IReadOnlyListString;
    private JsonTypeInfo<List<ProjectRoomCommandDefinition>>? _ListProjectRoomCommandDefinition;
    private JsonTypeInfo<List<ProjectRoomEmailDecisionStatusItem>>? _ListProjectRoomEmailDecisionStatusItem;
    private JsonTypeInfo<List<ProjectRoomMessage>>? _ListProjectRoomMessage;
    private JsonTypeInfo<List<ProjectRoomRowSnapshot>>? _ListProjectRoomRowSnapshot;
    private JsonTypeInfo<List<ProjectRoomSnapshotTruncation>>? _ListProjectRoomSnapshotTruncation;
    private JsonTypeInfo<List<ProjectRoomSummary>>? _ListProjectRoomSummary;
    private JsonTypeInfo<List<RoomActionEnvelope>>? _ListRoomActionEnvelope;
    private JsonTypeInfo<DateTimeOffset>? _DateTimeOffset;
    private JsonTypeInfo<DateTimeOffset?>? _NullableDateTimeOffset;
    private JsonTypeInfo<int>? _Int32;
    private JsonTypeInfo<long>? _Int64;
    private JsonTypeInfo<long?>? _NullableInt64;
    private JsonTypeInfo<string?>? _String;
    private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;
    public JsonTypeInfo<bool> Boolean => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
    private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
        }
        
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    public JsonTypeInfo<double> Double => _Double ??= (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));
    private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
        }
        
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    public JsonTypeInfo<CasebookFeedProjectionIdentity> CasebookFeedProjectionIdentity => _CasebookFeedProjectionIdentity ??= (JsonTypeInfo<CasebookFeedProjectionIdentity>)Options.GetTypeInfo(typeof(CasebookFeedProjectionIdentity));
    private JsonTypeInfo<CasebookFeedProjectionIdentity> Create_CasebookFeedProjectionIdentity(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<CasebookFeedProjectionIdentity>(options, out JsonTypeInfo<CasebookFeedProjectionIdentity> jsonTypeInfo))
        {
            JsonObjectInfoValues<CasebookFeedProjectionIdentity> objectInfo = new JsonObjectInfoValues<CasebookFeedProjectionIdentity>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new CasebookFeedProjectionIdentity() { FeedItemId = (string)args[0], Revision = (long)args[1], SourceVersion = (int)args[2], SourceContentHash = (string)args[3], PersistedInCasebook = (bool)args[4], RecommendationPersistedInCasebook = (bool)args[5], RecommendationSet = (CasebookRecommendationIdentity)args[6] },
                PropertyMetadataInitializer = _ => CasebookFeedProjectionIdentityPropInit(options),
                ConstructorParameterMetadataInitializer = CasebookFeedProjectionIdentityCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(CasebookFeedProjectionIdentity).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = null
            };
            
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CasebookFeedProjectionIdentity>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] CasebookFeedProjectionIdentityPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[7];
        
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity)obj).FeedItemId,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "FeedItemId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity).GetProperty("FeedItemId", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsRequired = true;
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        
        var info1 = new JsonPropertyInfoValues<long>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity)obj).Revision,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Revision",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity).GetProperty("Revision", InstanceMemberBindingFlags, binder: null, returnType: typeof(long), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        
        properties[1] = JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

        
        var info2 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity)obj).SourceVersion,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SourceVersion",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity).GetProperty("SourceVersion", InstanceMemberBindingFlags, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        
        properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

        
        var info3 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity)obj).SourceContentHash,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SourceContentHash",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity).GetProperty("SourceContentHash", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        
        properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
        properties[3].IsRequired = true;
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        
        var info4 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity)obj).PersistedInCasebook,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "PersistedInCasebook",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity).GetProperty("PersistedInCasebook", InstanceMemberBindingFlags, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        
        properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

        
        var info5 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity)obj).RecommendationPersistedInCasebook,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "RecommendationPersistedInCasebook",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity).GetProperty("RecommendationPersistedInCasebook", InstanceMemberBindingFlags, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        
        properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

        
        var info6 = new JsonPropertyInfoValues<CasebookRecommendationIdentity>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity)obj).RecommendationSet,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "RecommendationSet",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity).GetProperty("RecommendationSet", InstanceMemberBindingFlags, binder: null, returnType: typeof(CasebookRecommendationIdentity), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        
        properties[6] = JsonMetadataServices.CreatePropertyInfo<CasebookRecommendationIdentity>(options, info6);
        properties[6].IsRequired = true;
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;

        return properties;
    }
    
    private static JsonParameterInfoValues[] CasebookFeedProjectionIdentityCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            Name = "FeedItemId",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Revision",
            ParameterType = typeof(long),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "SourceVersion",
            ParameterType = typeof(int),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "SourceContentHash",
            ParameterType = typeof(string),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "PersistedInCasebook",
            ParameterType = typeof(bool),
            Position = 4,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "RecommendationPersistedInCasebook",
            ParameterType = typeof(bool),
            Position = 5,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "RecommendationSet",
            ParameterType = typeof(CasebookRecommendationIdentity),
            Position = 6,
            IsNullable = false,
            IsMemberInitializer = true,
        }
    };
}
}
