/*
 * Describes three room-action contract types, RoomActionAudit, RoomActionDisabledReason and
 * RoomActionEnvelope, to System.Text.Json as part of the ProjectRoomsJsonContext resolver. The
 * public properties cache one JsonTypeInfo per type, and the Create_ methods build it. When no
 * runtime converter is registered for a type, its Create_ method builds object metadata from the
 * matching PropInit and CtorParamInit helpers. Instances are built only through a creator that
 * reads an argument array by position, so each helper's parameter positions must line up with the
 * indices its creator reads. Nested members such as DisabledReason and Audit are typed by their
 * own metadata, which the serializer looks up through the same options.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.CompilerServices;

public sealed partial class ProjectRoomsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the two property descriptors for RoomActionAudit, RowIds then ProxyRequestId, against
    /// the given options; the serializer reads them to write the JSON object and to match incoming
    /// property names.
    /// </summary>
    private static JsonPropertyInfo[] RoomActionAuditPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
        // The getter reads the value for writing. The setter always throws because the property is
        // init-only, so reading JSON never goes through it; the value arrives instead through the
        // constructor argument slot declared in RoomActionAuditCtorParamInit.
        var info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<long>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionAudit),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionAudit)obj).RowIds,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "RowIds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionAudit).GetProperty("RowIds", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<long>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<long>>(options, info0);
        // Marks RowIds as non-nullable for both reading and writing, so a null list can be
        // reported as an error when the options respect nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        // ProxyRequestId gets no nullability flags and is not marked required, so it may be absent
        // or null in the JSON.
        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionAudit),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionAudit)obj).ProxyRequestId,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "ProxyRequestId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionAudit).GetProperty("ProxyRequestId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        return properties;
    }
    /// <summary>
    /// Lists the argument slots for RoomActionAudit in the order its values are gathered while
    /// reading; Position is the index in the argument array.
    /// </summary>
    private static JsonParameterInfoValues[] RoomActionAuditCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            // IsMemberInitializer means the slot feeds an object initializer assignment rather
            // than a real constructor parameter, and RowIds is flagged as non-nullable while
            // ProxyRequestId at position 1 allows null.
            Name = "RowIds",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<long>),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "ProxyRequestId",
            ParameterType = typeof(string),
            Position = 1,
            IsNullable = true,
            IsMemberInitializer = true,
        },
    };

    /// <summary>
    /// Resolves the RoomActionDisabledReason metadata through Options on first access and keeps it,
    /// so later accesses skip the lookup; the cast holds because the lookup is made for that exact
    /// type.
    /// </summary>
    public JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason> RoomActionDisabledReason => _RoomActionDisabledReason ??= (JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason));
    /// <summary>
    /// Produces the metadata for RoomActionDisabledReason, either from a converter supplied at
    /// runtime or from the descriptors built below.
    /// </summary>
    private JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason> Create_RoomActionDisabledReason(JsonSerializerOptions options)
    {
        // If the options carry a custom converter for this type, that converter's metadata is used
        // as is and the object description below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason>(options, out JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason>
            {
                // With no parameterless creator, every read builds the object through the argument
                // array. For example, reading {"Code":"a","en":"b"} fills args as ["a","b",null],
                // giving Code "a", English "b" and Turkish null.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason() { Code = (string)args[0], English = (string)args[1], Turkish = (string)args[2] },
                PropertyMetadataInitializer = _ => RoomActionDisabledReasonPropInit(options),
                ConstructorParameterMetadataInitializer = RoomActionDisabledReasonCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null,
            };
            // Both initializers are passed as delegates, so the property and parameter arrays are
            // built when the serializer asks for them rather than here. SerializeHandler is null,
            // so writing walks the property descriptors.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason>(options, objectInfo);
            // Leaves number handling unset at the type level, so the options' own setting applies.
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        // Set on both branches so the returned metadata records this context as its source,
        // including metadata that came from a runtime converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Builds three descriptors for RoomActionDisabledReason: Code, English and Turkish, in that
    /// order.
    /// </summary>
    private static JsonPropertyInfo[] RoomActionDisabledReasonPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[3];
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason)obj).Code,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "Code",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason).GetProperty("Code", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Required, so deserializing an object without a "Code" property fails with a
        // JsonException instead of producing a reason with no code.
        properties[0].IsRequired = true;
        // Code is also marked non-nullable for get and set, so an explicit null can be rejected
        // when nullable annotations are respected.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        // English is written and read under the JSON name "en" instead of its property name.
        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason)obj).English,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "English",
            JsonPropertyName = "en",
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason).GetProperty("English", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        // English is required too, so a payload missing "en" fails to deserialize even when "Code"
        // is present.
        properties[1].IsRequired = true;
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        // Turkish maps to the JSON name "tr" and, unlike the other two, is neither required nor
        // flagged for nullability, so a payload may omit it.
        var info2 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason)obj).Turkish,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "Turkish",
            JsonPropertyName = "tr",
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason).GetProperty("Turkish", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        return properties;
    }
    /// <summary>
    /// Slot positions 0, 1 and 2 must stay in step with args[0], args[1] and args[2] in the creator
    /// above; reordering one without the other would assign values to the wrong properties.
    /// </summary>
    private static JsonParameterInfoValues[] RoomActionDisabledReasonCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            // Code and English are declared non-nullable here to agree with their required,
            // non-nullable property descriptors.
            Name = "Code",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "English",
            ParameterType = typeof(string),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Turkish",
            ParameterType = typeof(string),
            Position = 2,
            IsNullable = true,
            IsMemberInitializer = true,
        },
    };

    /// <summary>
    /// Cached the same way as RoomActionDisabledReason: the first access resolves the metadata
    /// through Options and later accesses reuse the stored instance.
    /// </summary>
    public JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope> RoomActionEnvelope => _RoomActionEnvelope ??= (JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope));
    /// <summary>
    /// Produces the metadata for RoomActionEnvelope, an object with eighteen members that are all
    /// assigned through the argument array.
    /// </summary>
    private JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope> Create_RoomActionEnvelope(JsonSerializerOptions options)
    {
        // A runtime converter registered for RoomActionEnvelope takes precedence, and the
        // description below is not built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope>(options, out JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope>
            {
                // Reads args[0] to args[17] by fixed index and casts each slot to its member type.
                // Value-type members such as RoomId (int), Enabled (bool) and CreatedUtc are
                // unboxed, so a slot holding another type would throw InvalidCastException.
                // ExpiresUtc is cast to a nullable DateTimeOffset and may be null.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope() { Contract = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata)args[0], Id = (string)args[1], RoomId = (int)args[2], Scope = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionScope)args[3], Kind = (string)args[4], Title = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionLocalizedText)args[5], Meaning = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionLocalizedText)args[6], State = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelopeState)args[7], CapabilityMode = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapabilityMode)args[8], Enabled = (bool)args[9], DisabledReason = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason)args[10], DeepLinkPath = (string)args[11], SupersededBy = (string)args[12], MergedInto = (string)args[13], CreatedBy = (string)args[14], CreatedUtc = (global::System.DateTimeOffset)args[15], ExpiresUtc = (global::System.DateTimeOffset?)args[16], Audit = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionAudit)args[17] },
                PropertyMetadataInitializer = _ => RoomActionEnvelopePropInit(options),
                ConstructorParameterMetadataInitializer = RoomActionEnvelopeCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null,
            };
            // Combines the object description with the options. The envelope's property and
            // parameter arrays come from its initializers only when the serializer first needs
            // them.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        // Records this context as the source of the returned envelope metadata on both branches,
        // as the other Create_ methods do.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
