/*
 * Describes to System.Text.Json how to read and write two Project Room contract types without
 * runtime reflection over their members: the live-ID lists and the command manifest that holds
 * them. The manifest entry point resolves its metadata lazily through the options, which calls
 * back into the factory method here. That method builds an object description whose property array
 * comes from one initializer and whose constructor argument layout comes from another. Because
 * every property is init-only, writing goes through the getters, while reading gathers values into
 * an argument array and builds the object in one step.
 */
using Talnodor.Platform.Sdk.Rooms.Contract.V1;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS1591 // No XML documentation comments

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
    /// <summary>
    /// Source-generated JSON metadata for Project Room contract V1 types.
    /// </summary>
    public sealed partial class ProjectRoomsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the member metadata for the live-ID lists: four entries, each pairing a getter
        /// with the JSON name the serializer matches on. The options are passed in so each entry is
        /// bound to the same converters and naming policy as the rest of the context.
        /// </summary>
        private static JsonPropertyInfo[] ProjectRoomCommandLiveIdsPropInit(JsonSerializerOptions options)
        {
            // The array order is the order properties are written to JSON, and its size must equal
            // the number of entries filled below; an unfilled slot would be a null element.
            var properties = new JsonPropertyInfo[4];
            // The setter throws because the property is init-only and cannot be assigned after
            // construction. Reading never calls it, since values are routed through the parameter
            // list built in the next method instead.
            JsonPropertyInfoValues<IReadOnlyList<long>> info0 = new JsonPropertyInfoValues<IReadOnlyList<long>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandLiveIds),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandLiveIds)obj).RowIds,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RowIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandLiveIds).GetProperty("RowIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<long>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // With JsonPropertyName left null, the CLR name "RowIds" becomes the JSON name,
            // subject to any naming policy set on the options.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking both directions non-nullable means that, when the options respect nullable
            // annotations, a null list on write or a JSON null on read is rejected rather than
            // passed through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Same shape as the first entry but typed as a string list, so element conversion uses
            // the string converter from the options.
            JsonPropertyInfoValues<IReadOnlyList<string>> info1 = new JsonPropertyInfoValues<IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandLiveIds),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandLiveIds)obj).ProjectSlugs,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProjectSlugs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandLiveIds).GetProperty("ProjectSlugs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 1 keeps ProjectSlugs second in written output, after RowIds.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // RelationKinds is a second string list. It is kept distinct from ProjectSlugs only by
            // name and getter, so swapping the two getters would silently swap their contents in
            // JSON.
            JsonPropertyInfoValues<IReadOnlyList<string>> info2 = new JsonPropertyInfoValues<IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandLiveIds),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandLiveIds)obj).RelationKinds,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RelationKinds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandLiveIds).GetProperty("RelationKinds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // As with the other lists, null is disallowed in both directions once nullable
            // annotations are honored.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // The last entry mirrors RowIds: a list of 64-bit integers, each written as a JSON
            // number unless the options set number handling, since NumberHandling is null here.
            JsonPropertyInfoValues<IReadOnlyList<long>> info3 = new JsonPropertyInfoValues<IReadOnlyList<long>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandLiveIds),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandLiveIds)obj).RelationIds,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RelationIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandLiveIds).GetProperty("RelationIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<long>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 3 completes the array; all four slots are now populated.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;


            // The returned array is owned by the metadata built from it; the serializer calls this
            // once per type description rather than on every write.
            return properties;
        }
        /// <summary>
        /// Describes the values a reader must collect before building the live-ID object. The
        /// Position of each entry is the index its value takes in the argument array, so these four
        /// positions must stay in step with whatever creator reads that array.
        /// </summary>
        private static JsonParameterInfoValues[] ProjectRoomCommandLiveIdsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Name must equal the property name above so the JSON member "RowIds" is routed to
                // argument slot 0. IsMemberInitializer marks it as an init-property assignment,
                // not a true constructor parameter.
                Name = "RowIds",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<long>),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ProjectSlugs",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "RelationKinds",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "RelationIds",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<long>),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// Cached on first access. Options.GetTypeInfo consults this context as resolver, which
        /// reaches Create_ProjectRoomCommandManifest, and the cast is valid because that method
        /// returns the generic form for this exact type.
        /// </summary>
        public JsonTypeInfo<ProjectRoomCommandManifest> ProjectRoomCommandManifest => _ProjectRoomCommandManifest ??= (JsonTypeInfo<ProjectRoomCommandManifest>)Options.GetTypeInfo(typeof(ProjectRoomCommandManifest));

        /// <summary>
        /// Produces the manifest's type description for a given options instance, preferring a
        /// converter the caller registered at runtime over the built-in object description.
        /// </summary>
        private JsonTypeInfo<ProjectRoomCommandManifest> Create_ProjectRoomCommandManifest(JsonSerializerOptions options)
        {
            // If the options carry a custom converter for the manifest, the helper returns a
            // description wrapping it and the object metadata below is skipped entirely, so custom
            // converters override everything in this file for this type.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectRoomCommandManifest>(options, out JsonTypeInfo<ProjectRoomCommandManifest> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless path. Reading fills an
                // eight-slot argument array and the creator below casts args[0] through args[7] in
                // order: Contract, ManifestVersion, RoomId, CapabilityMode, GeneratedUtc,
                // EntityTag, Commands, LiveIds. A mismatched index would throw an invalid cast or
                // store a value in the wrong property. The attribute factory looks up the
                // parameterless instance constructor, and a null SerializeHandler means writing
                // walks the property metadata rather than a dedicated fast path.
                JsonObjectInfoValues<ProjectRoomCommandManifest> objectInfo = new JsonObjectInfoValues<ProjectRoomCommandManifest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ProjectRoomCommandManifest() { Contract = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata)args[0], ManifestVersion = (int)args[1], RoomId = (int)args[2], CapabilityMode = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode)args[3], GeneratedUtc = (global::System.DateTimeOffset)args[4], EntityTag = (string)args[5], Commands = (global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>)args[6], LiveIds = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandLiveIds)args[7] },
                    PropertyMetadataInitializer = _ => ProjectRoomCommandManifestPropInit(options),
                    ConstructorParameterMetadataInitializer = ProjectRoomCommandManifestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ProjectRoomCommandManifest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = null,
                };

                // The property and parameter initializers are passed as callbacks, so the property
                // array is built only when the serializer first needs it, using the options
                // captured here.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null defers to the options' number handling instead of forcing a type-level
                // setting.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so a description obtained through a runtime converter is still
            // recorded as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the eight manifest members in the order they are written. Only Contract is
        /// required on read, and nullability is declared only for the reference-typed members other
        /// than EntityTag.
        /// </summary>
        private static JsonPropertyInfo[] ProjectRoomCommandManifestPropInit(JsonSerializerOptions options)
        {
            // Eight slots, matching the eight creator arguments; an entry added here without a
            // matching argument slot would have no way to be set on read.
            var properties = new JsonPropertyInfo[8];
            // Contract is a nested contract type. With Converter null, its own type description is
            // resolved through the options when the property is first used.
            JsonPropertyInfoValues<ProjectRoomContractMetadata> info0 = new JsonPropertyInfoValues<ProjectRoomContractMetadata>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandManifest),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandManifest)obj).Contract,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Contract",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandManifest).GetProperty("Contract", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(ProjectRoomContractMetadata), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The JSON name is "Contract" unless the options apply a naming policy.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Reading fails with a JSON exception when this member is absent from the payload,
            // whereas every other manifest member may be omitted and keeps its default.
            properties[0].IsRequired = true;
            // A present but null Contract is also rejected when nullable annotations are
            // respected, so the object must both appear and be non-null.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Value-typed members such as this int cannot be null, so no nullability flags are set
            // for them; JSON null for an int fails in the int converter itself.
            JsonPropertyInfoValues<int> info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandManifest),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandManifest)obj).ManifestVersion,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ManifestVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandManifest).GetProperty("ManifestVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Not required: an omitted ManifestVersion leaves argument slot 1 at its default and
            // the manifest is built with 0.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // RoomId is a 32-bit int, so a JSON number outside the int range fails to read rather
            // than wrapping.
            JsonPropertyInfoValues<int> info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandManifest),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandManifest)obj).RoomId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RoomId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandManifest).GetProperty("RoomId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Like ManifestVersion, RoomId defaults to 0 when absent.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // No per-property converter, so the enum is written and read with whatever enum
            // handling the options or the enum type itself provide.
            JsonPropertyInfoValues<ProjectRoomCapabilityMode> info3 = new JsonPropertyInfoValues<ProjectRoomCapabilityMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandManifest),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandManifest)obj).CapabilityMode,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CapabilityMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandManifest).GetProperty("CapabilityMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(ProjectRoomCapabilityMode), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // An omitted CapabilityMode yields the enum's zero value.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // DateTimeOffset uses the standard converter from the options, which reads and writes
            // an ISO 8601 string and keeps the offset.
            JsonPropertyInfoValues<DateTimeOffset> info4 = new JsonPropertyInfoValues<DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandManifest),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandManifest)obj).GeneratedUtc,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GeneratedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandManifest).GetProperty("GeneratedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // An omitted GeneratedUtc yields default(DateTimeOffset), the minimum value with zero
            // offset.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // EntityTag is the only reference-typed member declared as string?, so unlike the
            // lists and nested objects it gets no non-nullable flags.
            JsonPropertyInfoValues<string?> info5 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandManifest),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandManifest)obj).EntityTag,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EntityTag",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandManifest).GetProperty("EntityTag", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Left with default nullability, so a JSON null or a missing EntityTag is accepted and
            // stored as null.
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            // The command list's element type description is resolved through the options, so each
            // definition is handled by its own metadata.
            JsonPropertyInfoValues<IReadOnlyList<ProjectRoomCommandDefinition>> info6 = new JsonPropertyInfoValues<IReadOnlyList<ProjectRoomCommandDefinition>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandManifest),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandManifest)obj).Commands,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Commands",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandManifest).GetProperty("Commands", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<ProjectRoomCommandDefinition>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Commands is not marked required; an absent member leaves the argument null even
            // though nullability is declared false below, because that check applies to explicit
            // nulls, not omissions.
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            // An explicit JSON null for Commands is rejected under nullable-annotation handling,
            // as is a null list on write.
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            // LiveIds nests the four-list type described at the top, so writing a manifest writes
            // that object through the metadata built in ProjectRoomCommandLiveIdsPropInit.
            JsonPropertyInfoValues<ProjectRoomCommandLiveIds> info7 = new JsonPropertyInfoValues<ProjectRoomCommandLiveIds>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectRoomCommandManifest),
                Converter = null,
                Getter = static obj => ((ProjectRoomCommandManifest)obj).LiveIds,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LiveIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ProjectRoomCommandManifest).GetProperty("LiveIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(ProjectRoomCommandLiveIds), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 7 is last, so LiveIds is written after Commands.
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;


            // All eight slots are filled; their order is the written member order and is
            // independent of the creator's argument positions, which are matched by name.
            return properties;
        }
    }
}
