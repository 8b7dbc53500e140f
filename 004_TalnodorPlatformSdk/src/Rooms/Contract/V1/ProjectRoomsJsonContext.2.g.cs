#nullable disable
#nullable enable annotations
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS1591

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
    public sealed partial class ProjectRoomsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProjectRoomMessageSnapshotCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Contract",
                    ParameterType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "RoomId",
                    ParameterType = typeof(int),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "RoomName",
                    ParameterType = typeof(string),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsProject",
                    ParameterType = typeof(bool),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsMember",
                    ParameterType = typeof(bool),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Messages",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomMessage>),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true
                }
            };
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot> ProjectRoomRowSnapshot
        {
            get => _ProjectRoomRowSnapshot ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot> Create_ProjectRoomRowSnapshot(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot { RowId = ((long)args[0]), MessageId = ((long?)args[1]), SourceVersion = ((int)args[2]), Presentation = ((string)args[3]), ProjectSlug = ((string?)args[4]), UpdatedUtc = ((global::System.DateTimeOffset)args[5]), FeedProjection = ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity?)args[6]) },
                    PropertyMetadataInitializer = _ => ProjectRoomRowSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = ProjectRoomRowSnapshotCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProjectRoomRowSnapshotPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot)obj).RowId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RowId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("RowId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0Values);

            var info1Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot)obj).MessageId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("MessageId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long?), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info1Values);

            var info2Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot)obj).SourceVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SourceVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("SourceVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2Values);

            var info3Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot)obj).Presentation,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Presentation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("Presentation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3Values);

            properties[3].IsRequired = true;
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot)obj).ProjectSlug,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProjectSlug",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("ProjectSlug", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4Values);

            var info5Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot)obj).UpdatedUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UpdatedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("UpdatedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info5Values);

            var info6Values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot)obj).FeedProjection,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FeedProjection",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("FeedProjection", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity?>(options, info6Values);

            return properties;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProjectRoomRowSnapshotCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "RowId",
                    ParameterType = typeof(long),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "MessageId",
                    ParameterType = typeof(long?),
                    Position = 1,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "SourceVersion",
                    ParameterType = typeof(int),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Presentation",
                    ParameterType = typeof(string),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "ProjectSlug",
                    ParameterType = typeof(string),
                    Position = 4,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "UpdatedUtc",
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "FeedProjection",
                    ParameterType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity),
                    Position = 6,
                    IsNullable = true,
                    IsMemberInitializer = true
                }
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot> ProjectRoomSnapshot
        {
            get => _ProjectRoomSnapshot ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot> Create_ProjectRoomSnapshot(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot { Contract = ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata)args[0]), GeneratedUtc = ((global::System.DateTimeOffset)args[1]), Room = ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSummary)args[2]), Capability = ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapability)args[3]), Messages = ((global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomMessage>)args[4]), Rows = ((global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot>)args[5]), Actions = ((global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope>)args[6]), Truncation = ((global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshotTruncation>)args[7]) },
                    PropertyMetadataInitializer = _ => ProjectRoomSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = ProjectRoomSnapshotCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS1591
#nullable restore
