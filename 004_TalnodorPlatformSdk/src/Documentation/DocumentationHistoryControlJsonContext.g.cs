#nullable enable
#pragma warning disable CS0162

namespace Talnodor.Platform.Sdk.Documentation
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, MaxDepth = 16)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryStatus))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryRecords))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryProducerStatuses))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    internal partial class DocumentationHistoryControlJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent>? _DocumentationHistoryContent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent>? _DocumentationHistoryEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryImport>? _DocumentationHistoryImport;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryImport[]>? _DocumentationHistoryImportArray;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryPrivacy>? _DocumentationHistoryPrivacy;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryProducerStatus>? _DocumentationHistoryProducerStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryProducerStatus[]>? _DocumentationHistoryProducerStatusArray;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryProducerStatuses>? _DocumentationHistoryProducerStatuses;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryProvenance>? _DocumentationHistoryProvenance;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryRecords>? _DocumentationHistoryRecords;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryStatus>? _DocumentationHistoryStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference>? _DocumentationHistorySyncPreference;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt>? _DocumentationHistorySyncReceipt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>>? _NullableDateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>? _Guid;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Guid>>? _NullableGuid;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<int>>? _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string[]>? _StringArray;

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Gets the JsonTypeInfo for bool.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
            => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the JsonTypeInfo for global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent> DocumentationHistoryContent
            => _DocumentationHistoryContent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent> Create_DocumentationHistoryContent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent>()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent() { Question = (string?)args[0], Answer = (string?)args[1], Feedback = (string?)args[2], Decision = (string?)args[3], Note = (string?)args[4], Citations = (global::System.Collections.Generic.IReadOnlyList<string>)args[5]! },
                    PropertyMetadataInitializer = _ => DocumentationHistoryContentPropInit(options),
                    ConstructorParameterMetadataInitializer = DocumentationHistoryContentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [], modifiers: null),
                    SerializeHandler = DocumentationHistoryContentSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DocumentationHistoryContentPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent)obj).Question,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Question",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent).GetProperty("Question", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent)obj).Answer,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Answer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent).GetProperty("Answer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent)obj).Feedback,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Feedback",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent).GetProperty("Feedback", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent)obj).Decision,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Decision",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent).GetProperty("Decision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent)obj).Note,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Note",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent).GetProperty("Note", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent)obj).Citations,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Citations",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent).GetProperty("Citations", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<string>), types: [], modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent)obj).HasQuestionOrAnswer,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasQuestionOrAnswer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent).GetProperty("HasQuestionOrAnswer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: [], modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

            return properties;
        }

        private void DocumentationHistoryContentSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_question, value.Question);
            writer.WriteString(PropName_answer, value.Answer);
            writer.WriteString(PropName_feedback, value.Feedback);
            writer.WriteString(PropName_decision, value.Decision);
            writer.WriteString(PropName_note, value.Note);
            writer.WritePropertyName(PropName_citations);
            IReadOnlyListStringSerializeHandler(writer, value.Citations);
            writer.WriteBoolean(PropName_hasQuestionOrAnswer, value.HasQuestionOrAnswer);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DocumentationHistoryContentCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Question",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Answer",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Feedback",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Decision",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Note",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Citations",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Gets the JsonTypeInfo for global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent> DocumentationHistoryEvent
            => _DocumentationHistoryEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent> Create_DocumentationHistoryEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent>()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new DocumentationHistoryEvent((int)args[0]!, (global::System.Guid)args[1]!, (global::System.Guid)args[2]!, (global::System.Guid)args[3]!, (long)args[4]!, (global::System.Guid)args[5]!, (global::System.Nullable<global::System.Guid>)args[6]!, (string?)args[7]!, (string?)args[8]!, (string?)args[9]!, (string?)args[10]!, (global::System.DateTimeOffset)args[11]!, (global::System.DateTimeOffset)args[12]!, (global::System.Nullable<global::System.Guid>)args[13]!, (global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryProvenance?)args[14]!, (global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryPrivacy?)args[15]!, (global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent?)args[16]!),
                    PropertyMetadataInitializer = _ => DocumentationHistoryEventPropInit(options),
                    ConstructorParameterMetadataInitializer = DocumentationHistoryEventCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(int), typeof(global::System.Guid), typeof(global::System.Guid), typeof(global::System.Guid), typeof(long), typeof(global::System.Guid), typeof(global::System.Nullable<global::System.Guid>), typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::System.DateTimeOffset), typeof(global::System.DateTimeOffset), typeof(global::System.Nullable<global::System.Guid>), typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryProvenance), typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryPrivacy), typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryContent)], modifiers: null),
                    SerializeHandler = DocumentationHistoryEventSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryEvent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#nullable restore
