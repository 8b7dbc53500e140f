#pragma warning disable 1591

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::Talnodor.Platform.Sdk.Rooms.Contract.V1;
    
    public sealed partial class ProjectRoomsJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Returns the seven property descriptors in a fixed order: RowId, MessageId,
        /// SourceVersion, Presentation, ProjectSlug, UpdatedUtc, FeedProjection. Index i here lines
        /// up with Position i in ProjectRoomRowSnapshotCtorParamInit, so a reorder in one place
        /// needs the same reorder in the other.
        /// </summary>
        private static JsonPropertyInfo[] ProjectRoomRowSnapshotPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of descriptors assigned below; every slot from 0 to
            // 6 is filled before the array is returned.
            var properties = new JsonPropertyInfo[7];
            // RowId is a non-nullable long. The getter casts the boxed object to
            // ProjectRoomRowSnapshot, so passing any other type fails with InvalidCastException.
            // The setter always throws, so reads reach the object through the member-initializer
            // parameters rather than through this descriptor. Converter null and NumberHandling
            // default leave the built-in long handling in charge.
            var info0 = new JsonPropertyInfoValues<long>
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
                NumberHandling = default,
                PropertyName = "RowId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("RowId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Binds the raw values to the given options; the AttributeProviderFactory lambda is
            // not called here and only runs reflection when something later asks for the
            // property's attributes.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);
            // MessageId is a nullable long, so a JSON null or an absent value yields null rather
            // than failing.
            var info1 = new JsonPropertyInfoValues<long?>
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
                NumberHandling = default,
                PropertyName = "MessageId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("MessageId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info1);
            // SourceVersion is a plain int; a JSON number outside the int range fails to read,
            // because NumberHandling stays default.
            var info2 = new JsonPropertyInfoValues<int>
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
                NumberHandling = default,
                PropertyName = "SourceVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("SourceVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            // Presentation is typed as a non-nullable string, and the three settings after
            // CreatePropertyInfo enforce that on the wire.
            var info3 = new JsonPropertyInfoValues<string>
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
                NumberHandling = default,
                PropertyName = "Presentation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("Presentation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            // Marks Presentation as required, so reading a JSON object that lacks the Presentation
            // property throws a JsonException, even when every other field is present.
            properties[3].IsRequired = true;
            // With IsGetNullable false, options that respect nullable annotations reject writing a
            // snapshot whose Presentation is null.
            properties[3].IsGetNullable = false;
            // With IsSetNullable false, those same options reject a JSON null for Presentation on
            // read. Without that option, null still passes, and only the required check from the
            // previous step applies.
            properties[3].IsSetNullable = false;
            // ProjectSlug is a nullable string with no required flag, so it may be missing or
            // null. Its reflection lookup passes typeof(string) because a nullable reference
            // annotation is not a separate runtime type.
            var info4 = new JsonPropertyInfoValues<string?>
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
                NumberHandling = default,
                PropertyName = "ProjectSlug",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("ProjectSlug", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);
            // UpdatedUtc uses the default DateTimeOffset converter, which reads and writes it as
            // an ISO 8601 string rather than a number.
            var info5 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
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
                NumberHandling = default,
                PropertyName = "UpdatedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("UpdatedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 5 holds UpdatedUtc; the matching constructor parameter is also Position 5.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info5);
            // FeedProjection may be null; its constructor parameter is flagged IsNullable, so a
            // JSON null is accepted for it.
            var info6 = new JsonPropertyInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity?>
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
                NumberHandling = default,
                PropertyName = "FeedProjection",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot).GetProperty("FeedProjection", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Fills the last slot, which completes all seven entries the array was sized for.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity?>(options, info6);
            return properties;
        }
        
        /// <summary>
        /// Lists the values the deserializer collects before it creates a row snapshot.
        /// IsMemberInitializer true marks each one as an init property set after construction
        /// rather than a true constructor argument. Each Name matches a PropertyName above, so a
        /// JSON member lands at its Position. For example, {"RowId":5,"Presentation":"x"} puts 5 in
        /// slot 0 and "x" in slot 3.
        /// </summary>
        private static JsonParameterInfoValues[] ProjectRoomRowSnapshotCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // IsNullable false on RowId, SourceVersion, Presentation and UpdatedUtc mirrors
                // their non-nullable types; MessageId, ProjectSlug and FeedProjection are the
                // three marked nullable.
                Name = "RowId",
                ParameterType = typeof(long),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "MessageId",
                ParameterType = typeof(long?),
                Position = 1,
                IsNullable = true,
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
                Name = "Presentation",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "ProjectSlug",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "UpdatedUtc",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FeedProjection",
                ParameterType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        
        /// <summary>
        /// The first read asks Options for the ProjectRoomSnapshot metadata and stores it with ??=,
        /// so later reads return the stored instance without another lookup. The cast assumes
        /// Options hands back metadata typed for ProjectRoomSnapshot.
        /// </summary>
        public JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot> ProjectRoomSnapshot => _ProjectRoomSnapshot ??= (JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot));
        /// <summary>
        /// Builds the ProjectRoomSnapshot metadata for the given options, or reuses what a custom
        /// converter supplies; either way the result is tagged with this context before it is
        /// returned.
        /// </summary>
        private JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot> Create_ProjectRoomSnapshot(JsonSerializerOptions options)
        {
            // When the options carry a custom converter for ProjectRoomSnapshot, the helper
            // returns true with metadata built around that converter, and the whole object
            // description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot>(options, out JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot> jsonTypeInfo))
            {
                // ObjectCreator is null, so no instance is created empty and filled afterwards.
                // Every snapshot comes from the argument-array creator, which receives all
                // collected values at once: 0 Contract, 1 GeneratedUtc, 2 Room, 3 Capability, 4
                // Messages, 5 Rows, 6 Actions, 7 Truncation. Each slot is cast to its property
                // type, and args[1] is unboxed to DateTimeOffset. The creator calls the
                // parameterless constructor, and the constructor lookup passes an empty type list
                // to match it, then sets the init properties in an object initializer.
                // SerializeHandler null means writing goes through the property metadata rather
                // than a dedicated fast path.
                var objectInfo = new JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot() { Contract = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata)args[0], GeneratedUtc = (global::System.DateTimeOffset)args[1], Room = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSummary)args[2], Capability = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapability)args[3], Messages = (global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomMessage>)args[4], Rows = (global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot>)args[5], Actions = (global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope>)args[6], Truncation = (global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshotTruncation>)args[7] },
                    PropertyMetadataInitializer = _ => ProjectRoomSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = ProjectRoomSnapshotCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = null,
                };
                // Turns the collected values into the final metadata for these options; the
                // property and parameter initializers it is given are stored as callbacks rather
                // than run here.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot>(options, objectInfo);
                // Clears any number handling at the type level, so only the per-property settings
                // and the options decide how numbers are read.
                jsonTypeInfo.NumberHandling = default;
            }
            // Runs on both paths, including the custom-converter one, so every result returned
            // here records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore 1591
