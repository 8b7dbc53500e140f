/*
 * Supplies System.Text.Json contract metadata for the documentation history records, with
 * camelCase property names, rejection of unmapped JSON members and a maximum nesting depth of 16.
 * For each type, a public property lazily resolves its metadata through Options, and Options
 * reaches back into the matching Create_ method. Each Create_ method first defers to a converter
 * registered at runtime. Failing that, it describes how to build the record from constructor or
 * initializer arguments, which properties exist and how to write the record directly to a
 * Utf8JsonWriter. Init-only setters throw, so reads always fill a record through its creator
 * delegate, never through property setters.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Talnodor.Platform.Sdk.Documentation {
    // Source-generated AOT serializer metadata for Documentation History immutable records.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryImport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryReceipt[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryPage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryOpaqueImport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryRevalidationRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryRevalidation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryReprocessRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryReprocessResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryResolution))]
    internal sealed partial class DocumentationHistoryJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Each field caches one type's metadata after its first lookup; null means it has not been
        // resolved yet. The set covers the records and the primitive and collection types their
        // properties use, such as Guid for StoreId and IReadOnlyList<string> for Citations.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement> _DocumentationHistoryAcknowledgement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding> _DocumentationHistoryBinding;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint> _DocumentationHistoryCheckpoint;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent> _DocumentationHistoryContent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent> _DocumentationHistoryEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent[]> _DocumentationHistoryEventArray;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryImport> _DocumentationHistoryImport;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryImport[]> _DocumentationHistoryImportArray;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryOpaqueImport> _DocumentationHistoryOpaqueImport;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryPage> _DocumentationHistoryPage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryPrivacy> _DocumentationHistoryPrivacy;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryProvenance> _DocumentationHistoryProvenance;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryReceipt> _DocumentationHistoryReceipt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryReceipt[]> _DocumentationHistoryReceiptArray;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryReprocessRequest> _DocumentationHistoryReprocessRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryReprocessResult> _DocumentationHistoryReprocessResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryResolution> _DocumentationHistoryResolution;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryRevalidation> _DocumentationHistoryRevalidation;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryRevalidationRequest> _DocumentationHistoryRevalidationRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> _IReadOnlyListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> _NullableDateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> _Guid;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid?> _NullableGuid;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> _JsonElement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string[]> _StringArray;

        // Combines the public, non-public and instance flags, the same set the reflection lookups
        // below spell out inline for constructors and properties.
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            // On first access the value comes from Options.GetTypeInfo, and the cast holds because
            // the metadata for typeof(bool) is typed as bool. No lock guards the assignment, so
            // concurrent first calls may each call GetTypeInfo, and the field keeps whichever
            // result is written last.
            get => _Boolean ?? (_Boolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
        }

        // Bool needs no object description: unless the options carry a runtime converter for bool,
        // it is treated as a simple value handled entirely by the built-in BooleanConverter.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter found in options wins over everything built below, so a custom bool
            // format configured by a caller is honoured.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            // Both branches reach this line, so metadata that came from a runtime converter is
            // also tagged as produced by this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement> DocumentationHistoryAcknowledgement
        {
            // Same lazy, lock-free caching as Boolean, keyed on the acknowledgement type;
            // GetTypeInfo ends up in Create_DocumentationHistoryAcknowledgement.
            get => _DocumentationHistoryAcknowledgement ?? (_DocumentationHistoryAcknowledgement = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement)));
        }

        // Describes the acknowledgement as an object with two values, StoreId then Cursor, built
        // through its two-argument constructor when read and written by the handler below.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement> Create_DocumentationHistoryAcknowledgement(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Only when no runtime converter claims the type is the property and constructor
            // description assembled; otherwise it is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement>
                {
                    // With no parameterless creator, a read first collects the JSON values into an
                    // argument array. It then calls the constructor with args[0] unboxed as Guid
                    // and args[1] cast to string, so the order must match the Position values in
                    // DocumentationHistoryAcknowledgementCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement((global::System.Guid)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => DocumentationHistoryAcknowledgementPropInit(options),
                    ConstructorParameterMetadataInitializer = DocumentationHistoryAcknowledgementCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{typeof(global::System.Guid), typeof(string)}, modifiers: null),
                    SerializeHandler = DocumentationHistoryAcknowledgementSerializeHandler
                };

                // CreateObjectInfo binds the description to these options; the property and
                // parameter initializers run later, when the metadata is first configured, not at
                // this point.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement>(options, objectInfo);
                // A null NumberHandling leaves number handling to whatever the options specify,
                // since the type declares none of its own.
                jsonTypeInfo.NumberHandling = null;
            }

            // Recorded on both branches, so the options can tell which resolver supplied this
            // metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Lists the properties in the order StoreId, Cursor. Converter is null on each, so their
        // values go through the converters the options supply for Guid and string.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DocumentationHistoryAcknowledgementPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size must equal the number of info entries assigned below; a smaller size
            // would throw on the second assignment.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            // StoreId is a Guid, a non-nullable value type, so unlike Cursor it needs no
            // nullability flags after creation.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                // The getter casts the boxed record back to its type. The setter throws because
                // StoreId is init-only, so it is only ever filled through the constructor argument
                // at position 0.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement)obj).StoreId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StoreId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement).GetProperty("StoreId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Turns the plain description into property metadata attached to the options, which
            // applies the options' naming policy to StoreId.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Cursor is described the same way as StoreId, with a string value and the same
            // throwing setter, and receives its value through constructor position 1.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement)obj).Cursor,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cursor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement).GetProperty("Cursor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Property metadata for Cursor becomes slot 1, matching its constructor position.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Marks Cursor as non-nullable for writing: when the options respect nullable
            // annotations, serializing a null Cursor through this metadata is rejected instead of
            // emitting null.
            properties[1].IsGetNullable = false;
            // Marks Cursor as non-nullable for reading: under the same option, a JSON null for
            // cursor is rejected rather than passed to the constructor.
            properties[1].IsSetNullable = false;
            return properties;
        }

        // Direct write path used when the options allow it, bypassing per-property metadata. It
        // emits exactly two members in a fixed order; a null record becomes the JSON literal null
        // rather than an empty object.
        private void DocumentationHistoryAcknowledgementSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryAcknowledgement? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString formats the Guid as a quoted hyphenated string of 36 characters, and the
            // property name comes from the precomputed PropName_storeId field rather than being
            // converted on each call.
            writer.WriteString(PropName_storeId, value.StoreId);
            // This path does not consult IsGetNullable; Utf8JsonWriter writes a null string as
            // JSON null.
            writer.WriteString(PropName_cursor, value.Cursor);
            writer.WriteEndObject();
        }

        // Describes the constructor parameters, whose Position values 0 and 1 index the args array
        // used by the creator. Neither has a default value, so the constructor receives whatever
        // the JSON supplied, or the type's default when the options do not demand every
        // constructor argument.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DocumentationHistoryAcknowledgementCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // The name links this parameter to the StoreId property, so the JSON member bound
                // to that property feeds args[0].
                Name = "StoreId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // IsNullable false lets options that respect nullable annotations reject a JSON
                // null before the constructor is called.
                Name = "Cursor",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding> DocumentationHistoryBinding
        {
            // Lazy, lock-free cache for the binding metadata, resolved through Options into
            // Create_DocumentationHistoryBinding.
            get => _DocumentationHistoryBinding ?? (_DocumentationHistoryBinding = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding)));
        }

        // Follows the same shape as the acknowledgement: a Guid StoreId at position 0, with the
        // string ScopeKey taking the second slot instead of Cursor.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding> Create_DocumentationHistoryBinding(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime converter registered for the binding type replaces the whole description
            // below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding>
                {
                    // No parameterless creation; reads gather StoreId into args[0] and ScopeKey
                    // into args[1], then call the two-argument constructor located by the Guid,
                    // string signature.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding((global::System.Guid)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => DocumentationHistoryBindingPropInit(options),
                    ConstructorParameterMetadataInitializer = DocumentationHistoryBindingCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{typeof(global::System.Guid), typeof(string)}, modifiers: null),
                    SerializeHandler = DocumentationHistoryBindingSerializeHandler
                };

                // Binds the binding description to these options; the property and parameter
                // initializers are deferred until the metadata is configured.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Two entries in the order StoreId, ScopeKey, each using the options' default converter
        // for its type.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DocumentationHistoryBindingPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            // StoreId again needs no nullability flags because Guid cannot be null.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                // The setter throws because StoreId is init-only; deserialization supplies it
                // through the constructor instead.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding)obj).StoreId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StoreId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding).GetProperty("StoreId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Slot 0 holds StoreId, matching constructor position 0.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // ScopeKey is read-only to the serializer in the same way and reaches the object
            // through constructor position 1.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // The getter reads ScopeKey from the cast record; the throwing setter means no
                // code path assigns it after construction.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding)obj).ScopeKey,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ScopeKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding).GetProperty("ScopeKey", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Slot 1 holds ScopeKey, matching constructor position 1.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // With nullable annotations respected, writing a null ScopeKey through this metadata
            // fails, and the next line applies the same rule to reading a JSON null.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }

        // Direct writer for a binding: it emits an object with storeId then scopeKey, or the
        // literal null for a null record.
        private void DocumentationHistoryBindingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryBinding? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The Guid is written as a quoted hyphenated string under the precomputed storeId
            // name.
            writer.WriteString(PropName_storeId, value.StoreId);
            // A null ScopeKey comes out as JSON null on this path, because the handler does not
            // check the nullability flags.
            writer.WriteString(PropName_scopeKey, value.ScopeKey);
            writer.WriteEndObject();
        }

        // Position order here must match the creator's args indexes: 0 is StoreId and 1 is
        // ScopeKey.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DocumentationHistoryBindingCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // The parameter is named after the StoreId property, so the serializer can map the
                // JSON member for that property to this argument.
                Name = "StoreId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Non-nullable, so under annotation-respecting options a JSON null for scopeKey is
                // refused before the constructor runs.
                Name = "ScopeKey",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint> DocumentationHistoryCheckpoint
        {
            // Lazy, lock-free cache for checkpoint metadata, resolved through Options into
            // Create_DocumentationHistoryCheckpoint.
            get => _DocumentationHistoryCheckpoint ?? (_DocumentationHistoryCheckpoint = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint)));
        }

        // Describes the checkpoint as an object with a single string, Cursor, constructed through
        // a one-argument constructor.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint> Create_DocumentationHistoryCheckpoint(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Any converter registered at runtime for the checkpoint type replaces this
            // description.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint>
                {
                    // The single JSON value lands in args[0] and is cast to string for the
                    // constructor; there is no parameterless path.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint((string)args[0]),
                    PropertyMetadataInitializer = _ => DocumentationHistoryCheckpointPropInit(options),
                    ConstructorParameterMetadataInitializer = DocumentationHistoryCheckpointCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{typeof(string)}, modifiers: null),
                    SerializeHandler = DocumentationHistoryCheckpointSerializeHandler
                };

                // Binds the checkpoint description to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Builds property metadata for the checkpoint's only property.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DocumentationHistoryCheckpointPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A one-slot array, matching the single entry assigned below.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint)obj).Cursor,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cursor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint).GetProperty("Cursor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Cursor occupies slot 0, matching constructor position 0, and its setter throws like
            // the others, so it is only set by construction.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // When the options respect nullable annotations, a null Cursor is refused on write,
            // and the following line refuses a JSON null on read.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            return properties;
        }

        // Writes a checkpoint as an object holding only cursor; a null checkpoint is written as
        // JSON null.
        private void DocumentationHistoryCheckpointSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryCheckpoint? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Reuses the PropName_cursor name shared with the acknowledgement handler, so both
            // records spell the member identically.
            writer.WriteString(PropName_cursor, value.Cursor);
            writer.WriteEndObject();
        }

        // One parameter at position 0, which must stay aligned with the args[0] cast in the
        // creator.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DocumentationHistoryCheckpointCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Non-nullable, so with annotations respected a JSON null for cursor is rejected
                // before the constructor call.
                Name = "Cursor",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent> DocumentationHistoryContent
        {
            // Lazy, lock-free cache for content metadata, resolved through Options into
            // Create_DocumentationHistoryContent.
            get => _DocumentationHistoryContent ?? (_DocumentationHistoryContent = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent)));
        }

        // Unlike the records above, content is built with its parameterless constructor plus an
        // object initializer, because its six values are init-only properties rather than
        // constructor parameters.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent> Create_DocumentationHistoryContent(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Any runtime converter registered for the content type takes the place of this
            // description.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent>
                {
                    // A read still collects values into an argument array. The creator then
                    // assigns args[0] through args[5] to Question, Answer, Feedback, Decision,
                    // Note and Citations in that order, so those indexes must line up with the
                    // entries of DocumentationHistoryContentCtorParamInit. The throwing setters
                    // are never used, because the initializer sets each value at construction
                    // time.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent
                    {
                        Question = (string)args[0],
                        Answer = (string)args[1],
                        Feedback = (string)args[2],
                        Decision = (string)args[3],
                        Note = (string)args[4],
                        Citations = (global::System.Collections.Generic.IReadOnlyList<string>)args[5]
                    },
                    PropertyMetadataInitializer = _ => DocumentationHistoryContentPropInit(options),
                    ConstructorParameterMetadataInitializer = DocumentationHistoryContentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = DocumentationHistoryContentSerializeHandler
                };

                // Binds the content description to these options; the property and parameter lists
                // are built later, when the metadata is configured.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent>(options, objectInfo);
                // The content type declares no number handling of its own, so the options' setting
                // applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // The content metadata is tagged with this resolver on both branches, as for every
            // other type here.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
