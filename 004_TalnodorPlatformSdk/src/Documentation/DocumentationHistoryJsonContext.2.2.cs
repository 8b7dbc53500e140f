/*
 * Supplies System.Text.Json metadata and direct writers for two types: a provenance record of ten
 * strings, and a receipt of two Guids and two strings. For each type, a property initializer
 * builds one descriptor per member. Each descriptor's getter reads the member and its setter
 * always throws, so reading JSON has to go through a constructor that is described by positional
 * parameter info. The public receipt property caches the type info it gets from
 * Options.GetTypeInfo, and Create_DocumentationHistoryReceipt builds that info. Each serialize
 * handler writes the members in the same order as the descriptor arrays, taking names from the
 * PropName_ fields.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace Talnodor.Platform.Sdk.Documentation {
    internal sealed partial class DocumentationHistoryJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds ten string descriptors in the order EngineVersion through GraderSha256. Each
        /// array index equals that member's constructor Position in
        /// DocumentationHistoryProvenanceCtorParamInit. Adding or removing a member therefore means
        /// changing the array size, the infoN blocks, the parameter list and the serialize handler
        /// together. No descriptor here sets IsGetNullable or IsSetNullable to false, so all ten
        /// members may be null in either direction.
        /// </summary>
        private static JsonPropertyInfo[] DocumentationHistoryProvenancePropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of infoN blocks; with nine slots, the assignment to
            // properties[9] would throw IndexOutOfRangeException.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[10];
            // The getter casts the boxed object back to DocumentationHistoryProvenance. The setter
            // throws because EngineVersion is init-only, so values reach the object only through
            // constructor argument Position 0. JsonPropertyName null means no attribute rename is
            // applied, and the options' naming policy decides the JSON key.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).EngineVersion,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EngineVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("EngineVersion", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // Converter was left null, so CreatePropertyInfo takes the string converter from the
            // options passed in here.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Same pattern as info0, for EngineArtifactSha256, which maps to constructor argument
            // Position 1.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).EngineArtifactSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EngineArtifactSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("EngineArtifactSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // The AttributeProviderFactory above runs reflection only when attributes are
            // requested. It looks the member up by name and return type, so renaming the property
            // without changing that string makes the lookup return null.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).PublicationSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PublicationSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("PublicationSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // PublicationSha256 fills slot 2, matching Position 2 in the constructor parameter
            // list.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).ConfigurationSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ConfigurationSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("ConfigurationSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // ConfigurationSha256 fills slot 3. IgnoreCondition is default, so whether nulls are
            // skipped follows the options' DefaultIgnoreCondition on the metadata path.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).PromptsSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PromptsSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("PromptsSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // PromptsSha256 fills slot 4; NumberHandling default has no effect on a string member.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).GraphSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "GraphSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("GraphSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // GraphSha256 fills slot 5.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).ModelsSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ModelsSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("ModelsSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // ModelsSha256 fills slot 6.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).HarnessSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HarnessSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("HarnessSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // HarnessSha256 fills slot 7.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);
            var info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).SuiteSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SuiteSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("SuiteSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // SuiteSha256 fills slot 8.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
            var info9 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryProvenance),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryProvenance)obj).GraderSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "GraderSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryProvenance).GetProperty("GraderSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // GraderSha256 fills the last slot, 9, matching the last constructor Position.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<string>(options, info9);
            return properties;
        }

        /// <summary>
        /// Writes a provenance object without consulting the descriptors above. Every member is
        /// written even when null, and keys come from the PropName_ fields rather than from a
        /// naming policy applied at run time.
        /// </summary>
        private void DocumentationHistoryProvenanceSerializeHandler(Utf8JsonWriter writer, DocumentationHistoryProvenance value)
        {
            // A null provenance becomes the JSON null token instead of an empty object, and
            // nothing else is written for it.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // The member order here matches the descriptor array and the constructor positions.
            // WriteString with a null string writes a null token, so a provenance with only
            // EngineVersion set still produces ten keys, nine of them null.
            writer.WriteStartObject();
            writer.WriteString(PropName_engineVersion, value.EngineVersion);
            writer.WriteString(PropName_engineArtifactSha256, value.EngineArtifactSha256);
            writer.WriteString(PropName_publicationSha256, value.PublicationSha256);
            writer.WriteString(PropName_configurationSha256, value.ConfigurationSha256);
            writer.WriteString(PropName_promptsSha256, value.PromptsSha256);
            writer.WriteString(PropName_graphSha256, value.GraphSha256);
            writer.WriteString(PropName_modelsSha256, value.ModelsSha256);
            writer.WriteString(PropName_harnessSha256, value.HarnessSha256);
            writer.WriteString(PropName_suiteSha256, value.SuiteSha256);
            writer.WriteString(PropName_graderSha256, value.GraderSha256);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the ten constructor arguments the serializer fills when reading.
        /// HasDefaultValue with DefaultValue null means that a member absent from the JSON becomes
        /// a null argument instead of an error. For example, a document holding only GraphSha256
        /// yields nine nulls plus that one value at Position 5. Positions 0 to 9 must follow the
        /// constructor's own argument order.
        /// </summary>
        private static JsonParameterInfoValues[] DocumentationHistoryProvenanceCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // The serializer binds a JSON member to this parameter by matching the name
                // against the property name, without regard to case, so this string must stay
                // equal to the property it initializes.
                Name = "EngineVersion",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "EngineArtifactSha256",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "PublicationSha256",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "ConfigurationSha256",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "PromptsSha256",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "GraphSha256",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "ModelsSha256",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "HarnessSha256",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "SuiteSha256",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "GraderSha256",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// The first access asks Options for the receipt's type info and stores it in
        /// _DocumentationHistoryReceipt. Later accesses return the stored instance. The cast
        /// assumes the options resolve this type to a
        /// JsonTypeInfo&lt;DocumentationHistoryReceipt&gt;.
        /// </summary>
        public JsonTypeInfo<DocumentationHistoryReceipt> DocumentationHistoryReceipt
        {
            get => _DocumentationHistoryReceipt ??= (JsonTypeInfo<DocumentationHistoryReceipt>)Options.GetTypeInfo(typeof(DocumentationHistoryReceipt));
        }

        /// <summary>
        /// Builds the receipt's type info for the given options, or adopts the info for a converter
        /// registered at run time, and tags the result with this context.
        /// </summary>
        private JsonTypeInfo<DocumentationHistoryReceipt> Create_DocumentationHistoryReceipt(JsonSerializerOptions options)
        {
            // If the options carry a custom converter for DocumentationHistoryReceipt, that
            // converter's info is returned, and none of the metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<DocumentationHistoryReceipt>(options, out JsonTypeInfo<DocumentationHistoryReceipt> jsonTypeInfo))
            {
                // With ObjectCreator null there is no parameterless path, so every receipt read
                // from JSON comes from the four-argument constructor. The creator unboxes args[0]
                // and args[1] as Guid and casts args[2] and args[3] as string. For a document with
                // EventId, OperationId, EventSha256 and Status, args holds the two Guids followed
                // by the two strings, in that order. Reordering the constructor parameters without
                // changing these casts would throw InvalidCastException.
                var objectInfo = new JsonObjectInfoValues<DocumentationHistoryReceipt>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new DocumentationHistoryReceipt((global::System.Guid)args[0], (global::System.Guid)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = (_) => DocumentationHistoryReceiptPropInit(options),
                    ConstructorParameterMetadataInitializer = DocumentationHistoryReceiptCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(DocumentationHistoryReceipt).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, new System.Type[] { typeof(global::System.Guid), typeof(global::System.Guid), typeof(string), typeof(string) }, modifiers: null),
                    SerializeHandler = DocumentationHistoryReceiptSerializeHandler
                };

                // The property and constructor-parameter arrays are not built here. They are
                // produced later through the two initializer delegates when the type info is
                // configured.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<DocumentationHistoryReceipt>(options, objectInfo);
                // Default number handling means no quoted numbers are read or written for this
                // type; none of its members are numeric in any case.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both branches, so even a converter-backed info reports this context as the
            // resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds four descriptors: the two Guid members first, then the two strings. Slot order
        /// matches the argument order that the creator in Create_DocumentationHistoryReceipt
        /// unboxes.
        /// </summary>
        private static JsonPropertyInfo[] DocumentationHistoryReceiptPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];
            // EventId is a Guid, a value type, so it can never be null and needs no nullability
            // flags.
            var info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                // As with the provenance members, the setter throws because the value arrives
                // through constructor argument 0.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryReceipt),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryReceipt)obj).EventId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EventId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryReceipt).GetProperty("EventId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // Converter null again means the Guid converter comes from the options.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            var info1 = new JsonPropertyInfoValues<global::System.Guid>
            {
                // OperationId maps to constructor argument 1 and is read back through the same
                // cast-and-get getter pattern.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryReceipt),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryReceipt)obj).OperationId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OperationId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryReceipt).GetProperty("OperationId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info1);
            // EventSha256 is the first reference-typed receipt member, so from here on nullability
            // has to be declared explicitly.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryReceipt),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryReceipt)obj).EventSha256,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EventSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryReceipt).GetProperty("EventSha256", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // The two flags after this line declare EventSha256 non-nullable. When the options
            // enable RespectNullableAnnotations, writing a receipt whose EventSha256 is null
            // throws, and so does reading a JSON null into it. With that option off, the flags
            // change nothing.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // Status gets the same descriptor shape as EventSha256, with constructor argument 3.
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(DocumentationHistoryReceipt),
                Converter = null,
                Getter = static (obj) => ((DocumentationHistoryReceipt)obj).Status,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(DocumentationHistoryReceipt).GetProperty("Status", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null),
            };

            // Status is marked non-nullable in both directions, under the same
            // RespectNullableAnnotations rule as EventSha256.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // The returned array has all four slots filled, matching the size of 4 above.
            return properties;
        }

        /// <summary>
        /// Writes a receipt in member order without reading the descriptors, so the non-nullable
        /// flags above are not enforced here. A null EventSha256 or Status is written as a null
        /// token.
        /// </summary>
        private void DocumentationHistoryReceiptSerializeHandler(Utf8JsonWriter writer, DocumentationHistoryReceipt value)
        {
            // A null receipt becomes the JSON null token, and no keys are written for it.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The Guid overload writes the standard 36-character form: 32 hexadecimal digits in
            // groups of 8, 4, 4, 4 and 12, separated by hyphens.
            writer.WriteString(PropName_eventId, value.EventId);
            writer.WriteString(PropName_operationId, value.OperationId);
            // Both string members go through the same overload as the provenance strings, so their
            // text is escaped by the writer.
            writer.WriteString(PropName_eventSha256, value.EventSha256);
            writer.WriteString(PropName_status, value.Status);
            writer.WriteEndObject();
        }
    }
}
