#pragma warning disable CS8767 // Reference type nullability does not match.
#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type.
#pragma warning disable CS8604 // Possible null reference argument for parameter.
#pragma warning disable CS0618 // Suppress CS0618 in generated code to call obsolete ctors.
#nullable enable annotations

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
    public sealed partial class ProjectRoomsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProjectRoomCommandManifestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Contract",
                ParameterType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ManifestVersion",
                ParameterType = typeof(int),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "RoomId",
                ParameterType = typeof(int),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CapabilityMode",
                ParameterType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "GeneratedUtc",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "EntityTag",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Commands",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "LiveIds",
                ParameterType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandLiveIds),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
        /// <summary>Defines type metadata for <see cref="global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility"/></summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility> ProjectRoomCommandReversibility
        {
            get => _ProjectRoomCommandReversibility ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility> Create_ProjectRoomCommandReversibility(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility), new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibilityJsonConverter(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>Defines type metadata for <see cref="global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope"/></summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope> ProjectRoomCommandScope
        {
            get => _ProjectRoomCommandScope ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope> Create_ProjectRoomCommandScope(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope), new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScopeJsonConverter(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>Defines type metadata for <see cref="global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata"/></summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata> ProjectRoomContractMetadata
        {
            get => _ProjectRoomContractMetadata ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata> Create_ProjectRoomContractMetadata(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata
                    {
                        ContractVersion = (int)args[0],
                        SchemaId = (string)args[1],
                        SchemaFingerprint = (string)args[2],
                        StructuralFingerprint = (string)args[3],
                    },
                    PropertyMetadataInitializer = _ => ProjectRoomContractMetadataPropInit(options),
                    ConstructorParameterMetadataInitializer = ProjectRoomContractMetadataCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProjectRoomContractMetadataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata)obj).ContractVersion,
                /* init-only property with no apparent backer */
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContractVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata).GetProperty("ContractVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            properties[0].IsRequired = true;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata)obj).SchemaId,
                /* init-only property with no apparent backer */
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SchemaId",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata).GetProperty("SchemaId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata)obj).SchemaFingerprint,
                /* init-only property with no apparent backer */
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SchemaFingerprint",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata).GetProperty("SchemaFingerprint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata)obj).StructuralFingerprint,
                /* init-only property with no apparent backer */
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StructuralFingerprint",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata).GetProperty("StructuralFingerprint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProjectRoomContractMetadataCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "ContractVersion",
                ParameterType = typeof(int),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SchemaId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SchemaFingerprint",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "StructuralFingerprint",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        /// <summary>Defines type metadata for <see cref="global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability"/></summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability> ProjectRoomEmailDecisionCapability
        {
            get => _ProjectRoomEmailDecisionCapability ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability> Create_ProjectRoomEmailDecisionCapability(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability
                    {
                        ProtocolVersion = (string)args[0],
                        CanParse = (bool)args[1],
                        CanRender = (bool)args[2],
                        CanRelay = (bool)args[3],
                        CanExecute = (bool)args[4],
                        CanListRequests = (bool)args[5],
                        ProtocolAssemblyHash = (string?)args[6],
                    },
                    PropertyMetadataInitializer = _ => ProjectRoomEmailDecisionCapabilityPropInit(options),
                    ConstructorParameterMetadataInitializer = ProjectRoomEmailDecisionCapabilityCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
