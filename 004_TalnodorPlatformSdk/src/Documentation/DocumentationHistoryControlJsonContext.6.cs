namespace Talnodor.Platform.Sdk.Documentation
{
    /// <summary>
    /// JSON context for the document‑history control surface.
    /// Covers the status summary and the per‑item records like sync
    /// preferences and receipts.
    /// </summary>
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16)]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryStatus))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryRecords))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryProducerStatuses))]
    internal partial class DocumentationHistoryControlJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonParameterInfoValues[] DocumentationHistoryStatusCtorParamInit() => [
            new JsonParameterInfoValues
            {
                Name = "Enabled",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "SyncEnabled",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Revision",
                ParameterType = typeof(long),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Sequence",
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Conflicts",
                ParameterType = typeof(long),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Quarantined",
                ParameterType = typeof(long),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Expired",
                ParameterType = typeof(long),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "PendingAcknowledgements",
                ParameterType = typeof(long),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "RetentionPending",
                ParameterType = typeof(long),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "LastUploadUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "LastDownloadUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 10,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "LastAcknowledgementUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 11,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReviewerUserId",
                ParameterType = typeof(string),
                Position = 12,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ReviewerStoreId",
                ParameterType = typeof(global::System.Nullable<global::System.Guid>),
                Position = 13,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ObservedUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 14,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "SyncRequestedUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 15,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "CanChangeSync",
                ParameterType = typeof(bool),
                Position = 16,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "AccountId",
                ParameterType = typeof(string),
                Position = 17,
                IsNullable = true,
                IsMemberInitializer = true
            }
        ];

        private void DocumentationHistoryStatusSerializeHandler(Utf8JsonWriter writer, global::Talnodor.Platform.Sdk.Documentation.DocumentationHistoryStatus? value)
        {
            if ((object?)value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_enabled, value.Enabled);
            writer.WriteBoolean(PropName_syncEnabled, value.SyncEnabled);
            writer.WriteNumber(PropName_revision, value.Revision);
            writer.WriteNumber(PropName_sequence, value.Sequence);
            writer.WriteNumber(PropName_conflicts, value.Conflicts);
            writer.WriteNumber(PropName_quarantined, value.Quarantined);
            writer.WriteNumber(PropName_expired, value.Expired);
            writer.WriteNumber(PropName_pendingAcknowledgements, value.PendingAcknowledgements);
            writer.WriteNumber(PropName_retentionPending, value.RetentionPending);
            writer.WritePropertyName(PropName_lastUploadUtc);
            JsonSerializer.Serialize(writer, value.LastUploadUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_lastDownloadUtc);
            JsonSerializer.Serialize(writer, value.LastDownloadUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_lastAcknowledgementUtc);
            JsonSerializer.Serialize(writer, value.LastAcknowledgementUtc, NullableDateTimeOffset);
            if (value.ReviewerUserId != null) {
                writer.WriteString(PropName_reviewerUserId, value.ReviewerUserId);
            }
            else {
                writer.WriteNull(PropName_reviewerUserId);
            }
            writer.WritePropertyName(PropName_reviewerStoreId);
            JsonSerializer.Serialize(writer, value.ReviewerStoreId, NullableGuid);
            writer.WritePropertyName(PropName_observedUtc);
            JsonSerializer.Serialize(writer, value.ObservedUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_syncRequestedUtc);
            JsonSerializer.Serialize(writer, value.SyncRequestedUtc, NullableDateTimeOffset);
            writer.WriteBoolean(PropName_canChangeSync, value.CanChangeSync);
            if (value.AccountId != null) {
                writer.WriteString(PropName_accountId, value.AccountId);
            }
            else {
                writer.WriteNull(PropName_accountId);
            }
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference> DocumentationHistorySyncPreference
        {
            get => field ?? (field = (JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference)));
        }

        private JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference> Create_DocumentationHistorySyncPreference(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference>(options, out JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference((long)args[0], (bool)args[1]),
                    PropertyMetadataInitializer = _ => DocumentationHistorySyncPreferencePropInit(options),
                    ConstructorParameterMetadataInitializer = DocumentationHistorySyncPreferenceCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, [typeof(long), typeof(bool)], null),
                    SerializeHandler = DocumentationHistorySyncPreferenceSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] DocumentationHistorySyncPreferencePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            JsonPropertyInfoValues<long> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference)obj).ExpectedRevision,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpectedRevision",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference).GetProperty("ExpectedRevision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            JsonPropertyInfoValues<bool> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference)obj).SyncEnabled,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SyncEnabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference).GetProperty("SyncEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void DocumentationHistorySyncPreferenceSerializeHandler(Utf8JsonWriter writer, global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncPreference? value)
        {
            if ((object?)value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_expectedRevision, value.ExpectedRevision);
            writer.WriteBoolean(PropName_syncEnabled, value.SyncEnabled);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] DocumentationHistorySyncPreferenceCtorParamInit() => [
            new JsonParameterInfoValues
            {
                Name = "ExpectedRevision",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "SyncEnabled",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        ];

        public JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt> DocumentationHistorySyncReceipt
        {
            get => field ?? (field = (JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt)));
        }

        private JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt> Create_DocumentationHistorySyncReceipt(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt>(options, out JsonTypeInfo<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt((bool)args[0], (global::System.DateTimeOffset)args[1]),
                    PropertyMetadataInitializer = _ => DocumentationHistorySyncReceiptPropInit(options),
                    ConstructorParameterMetadataInitializer = DocumentationHistorySyncReceiptCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, [typeof(bool), typeof(global::System.DateTimeOffset)], null),
                    SerializeHandler = DocumentationHistorySyncReceiptSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] DocumentationHistorySyncReceiptPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            JsonPropertyInfoValues<bool> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt)obj).Requested,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Requested",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt).GetProperty("Requested", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            JsonPropertyInfoValues<global::System.DateTimeOffset> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt),
                Converter = null,
                Getter = static obj => ((global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt)obj).RequestedUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RequestedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt).GetProperty("RequestedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void DocumentationHistorySyncReceiptSerializeHandler(Utf8JsonWriter writer, global::Talnodor.Platform.Sdk.Documentation.DocumentationHistorySyncReceipt? value)
        {
            if ((object?)value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_requested, value.Requested);
            writer.WriteString(PropName_requestedUtc, value.RequestedUtc);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] DocumentationHistorySyncReceiptCtorParamInit() => [
            new JsonParameterInfoValues
            {
                Name = "Requested",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "RequestedUtc",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        ];

        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>)));
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (string element in value)
            {
                writer.WriteStringValue(element);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => field ?? (field = (JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset)));
        }

        private JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out JsonTypeInfo<global::System.DateTimeOffset>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>> NullableDateTimeOffset
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.DateTimeOffset>)));
        }

        private JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>> Create_NullableDateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.DateTimeOffset>>(options, out JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>>? jsonTypeInfo))
            {
                JsonConverter<global::System.Nullable<global::System.DateTimeOffset>> converter = JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.Guid> Guid
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid)));
        }

        private JsonTypeInfo<global::System.Guid> Create_Guid(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid>(options, out JsonTypeInfo<global::System.Guid>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, JsonMetadataServices.GuidConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.Nullable<global::System.Guid>> NullableGuid
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Nullable<global::System.Guid>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.Guid>)));
        }

        private JsonTypeInfo<global::System.Nullable<global::System.Guid>> Create_NullableGuid(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.Guid>>(options, out JsonTypeInfo<global::System.Nullable<global::System.Guid>>? jsonTypeInfo))
            {
                JsonConverter<global::System.Nullable<global::System.Guid>> converter = JsonMetadataServices.GetNullableConverter<global::System.Guid>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.Guid>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<int> Int32
        {
            get => field ?? (field = (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
        }

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
