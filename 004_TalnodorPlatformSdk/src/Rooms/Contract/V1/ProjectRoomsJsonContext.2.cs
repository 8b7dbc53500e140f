/*
 * Supplies System.Text.Json contract metadata for the project-room command types:
 * ProjectRoomCommandArgument, its Kind enum and ProjectRoomCommandDefinition. Each Create_ method
 * first lets a runtime custom converter from the options take over, and otherwise builds object
 * metadata or, for the enum, value metadata. Either way it tags the result with this context as
 * originating resolver. The two object types are deserialized through a creator that reads an args
 * array by constructor-parameter position and assigns init-only properties, because their property
 * setters throw. The public properties fetch type info once through Options.GetTypeInfo and cache
 * it in a backing field.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed partial class ProjectRoomsJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument> Create_ProjectRoomCommandArgument(System.Text.Json.JsonSerializerOptions options)
    {
        // If the options hold a custom converter for this type, that converter's metadata is used
        // as is and the object description below is skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument> jsonTypeInfo))
        {
            // ObjectCreator is null, so instances are only built by the parameterized creator,
            // which reads args by position: args[0] is Name, args[1] is Kind and args[2] is
            // Required. These must match the Position values in
            // ProjectRoomCommandArgumentCtorParamInit, or the casts fail or assign the wrong
            // members.
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument() { Name = (string)args[0], Kind = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind)args[1], Required = (bool)args[2] },
                PropertyMetadataInitializer = _ => ProjectRoomCommandArgumentPropInit(options),
                ConstructorParameterMetadataInitializer = ProjectRoomCommandArgumentCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = null
            };

            // Property metadata is not built here; the PropertyMetadataInitializer lambda captures
            // options and calls ProjectRoomCommandArgumentPropInit when the properties are first
            // needed.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // A null value sets no type-level number handling, leaving number handling to the
            // options and the property settings.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both branches, so even metadata from a runtime converter reports this context as
        // its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds one JsonPropertyInfo per member, in the same order as the constructor positions:
    /// Name, Kind, Required.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProjectRoomCommandArgumentPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

        // The Getter casts the boxed object back to ProjectRoomCommandArgument for serialization.
        // The Setter always throws, so reading JSON must route the value through the args array
        // and the object initializer instead.
        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument)obj).Name,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument).GetProperty("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: System.Type.EmptyTypes, modifiers: null),
        };

        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Deserialization fails when the JSON has no "Name" member. The two nullability flags mark
        // the string as non-nullable, so options that enforce nullable annotations reject a JSON
        // null here.
        properties[0].IsRequired = true;
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument)obj).Kind,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Kind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument).GetProperty("Kind", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind), types: System.Type.EmptyTypes, modifiers: null),
        };

        // Kind is not marked required; when it is absent, args[1] keeps the enum's zero value.
        // With no converter given here, the converter comes from the options, which resolve it
        // through Create_ProjectRoomCommandArgumentKind when this context is their resolver.
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>(options, info1);

        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument),
            Converter = null,
            Getter = static obj => ((global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument)obj).Required,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Required",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument).GetProperty("Required", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: System.Type.EmptyTypes, modifiers: null),
        };

        // Required is optional in JSON as well; an absent member leaves args[2] false.
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

        return properties;
    }

    /// <summary>
    /// Describes the args slots for the parameterized creator. IsMemberInitializer marks each slot
    /// as an init-only property set in the object initializer rather than a real constructor
    /// parameter. Position is the index into args, and Name matches the JSON property to the slot.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProjectRoomCommandArgumentCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // IsNullable false on this string slot matches the non-nullable flags set on the Name
            // property above.
            Name = "Name",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Kind",
            ParameterType = typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Required",
            ParameterType = typeof(bool),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true
        }
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind> ProjectRoomCommandArgumentKind
    {
        // The first read goes through the options' resolver chain and casts the result to the
        // typed JsonTypeInfo. Later reads return the cached field. Two threads reading at once may
        // both resolve, and the last write is kept.
        get => _ProjectRoomCommandArgumentKind ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind> Create_ProjectRoomCommandArgumentKind(System.Text.Json.JsonSerializerOptions options)
    {
        // As with the object types, a converter for this enum registered at runtime in the options
        // takes precedence over the converter below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind> jsonTypeInfo))
        {
            // A new ProjectRoomCommandArgumentKindJsonConverter is created on each call.
            // ExpandConverter prepares it for this type and these options before it is used.
            var converter = ExpandConverter(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind), new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKindJsonConverter(), options, true);
            // Value metadata has no property list: the converter alone reads and writes the whole
            // enum value.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgumentKind>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition> ProjectRoomCommandDefinition
    {
        // Same lazy caching pattern as ProjectRoomCommandArgumentKind, here for the definition
        // type.
        get => _ProjectRoomCommandDefinition ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>)Options.GetTypeInfo(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition> Create_ProjectRoomCommandDefinition(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition> jsonTypeInfo))
        {
            // The creator reads nine slots: Id at 0, Title at 1, Meaning at 2, Scope at 3,
            // Arguments at 4, Reversibility at 5, PlanEligible at 6, Enabled at 7 and
            // DisabledReasonCode at 8. These must line up with
            // ProjectRoomCommandDefinitionCtorParamInit. Arguments arrives as an IReadOnlyList
            // whose elements are read with the ProjectRoomCommandArgument metadata above.
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition() { Id = (string)args[0], Title = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionLocalizedText)args[1], Meaning = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionLocalizedText)args[2], Scope = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandScope)args[3], Arguments = (global::System.Collections.Generic.IReadOnlyList<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument>)args[4], Reversibility = (global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandReversibility)args[5], PlanEligible = (bool)args[6], Enabled = (bool)args[7], DisabledReasonCode = (string)args[8] },
                PropertyMetadataInitializer = _ => ProjectRoomCommandDefinitionPropInit(options),
                ConstructorParameterMetadataInitializer = ProjectRoomCommandDefinitionCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = null
            };

            // As for ProjectRoomCommandArgument, the property list is built later by
            // ProjectRoomCommandDefinitionPropInit, using the options captured by the initializer
            // lambda.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Marks this context as the source, as in the other Create_ methods, whichever branch
        // produced the metadata.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
