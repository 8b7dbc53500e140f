namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public sealed partial class ProjectRoomsJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext,
        global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode> ProjectRoomCapabilityMode
        {
            get => _ProjectRoomCapabilityMode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode> Create_ProjectRoomCapabilityMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode>(options, out JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode),
                    new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityModeJsonConverter(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument> ProjectRoomCommandArgument
        {
            get => _ProjectRoomCommandArgument ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument> Create_ProjectRoomCommandArgument(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument>(options, out JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument> objectInfo = new JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument() { Name = (string)args[0], Kind = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind)args[1], Required = (bool)args[2] },
                    PropertyMetadataInitializer = _ => ProjectRoomsJsonContext.ProjectRoomCommandArgumentPropInit(options),
                    ConstructorParameterMetadataInitializer = ProjectRoomCommandArgumentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProjectRoomCommandArgumentPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument)obj).Name,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            JsonPropertyInfo info1 = properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            info1.IsRequired = true;
            info1.IsGetNullable = false;
            info1.IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument)obj).Kind,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>(options, info2);

            var info3 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument)obj).Required,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Required",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument).GetProperty("Required", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProjectRoomCommandArgumentCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Required",
                ParameterType = typeof(bool),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind> ProjectRoomCommandArgumentKind
        {
            get => _ProjectRoomCommandArgumentKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind> Create_ProjectRoomCommandArgumentKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>(options, out JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind),
                    new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKindJsonConverter(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition> ProjectRoomCommandDefinition
        {
            get => _ProjectRoomCommandDefinition ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition> Create_ProjectRoomCommandDefinition(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>(options, out JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition> objectInfo = new JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition() { Id = (string)args[0], Title = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionLocalizedText)args[1], Meaning = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionLocalizedText)args[2], Scope = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope)args[3], Arguments = (global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument>)args[4], Reversibility = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility)args[5], PlanEligible = (bool)args[6], Enabled = (bool)args[7], DisabledReasonCode = (string)args[8] },
                    PropertyMetadataInitializer = _ => ProjectRoomsJsonContext.ProjectRoomCommandDefinitionPropInit(options),
                    ConstructorParameterMetadataInitializer = ProjectRoomCommandDefinitionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
