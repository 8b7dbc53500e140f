/*
 * Supplies System.Text.Json serialization metadata for two types, DocumentationHistoryPrivacy and
 * DocumentationHistoryProducerStatus, as part of a JsonSerializerContext. For
 * DocumentationHistoryPrivacy it builds property metadata for four string properties,
 * constructor-parameter metadata under the same four names, and a direct writer that emits the
 * four values without going through that metadata. For DocumentationHistoryProducerStatus, a
 * cached property asks Options for the type info, and Create_DocumentationHistoryProducerStatus
 * builds it. That builder returns a runtime custom converter's type info if one applies; otherwise
 * it assembles object info from a 15-argument constructor delegate, property and parameter
 * initializers and a serialize handler. The PropName_ fields and the
 * _DocumentationHistoryProducerStatus cache are the state these members share.
 */
namespace Talnodor.Platform.Sdk.Documentation;

using System;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

internal partial class DocumentationHistoryControlJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
#nullable disable
  /// <summary>
  /// Builds the per-property metadata for DocumentationHistoryPrivacy; each slot pairs a getter
  /// with a PropertyName, and slot order 0 to 3 follows Classification, ReceiptId, PayloadSha256,
  /// PolicySha256.
  /// </summary>
  private static JsonPropertyInfo[] DocumentationHistoryPrivacyPropInit(
      JsonSerializerOptions options)
  {
    // The array length must equal the number of info blocks below; adding a property means
    // enlarging this and adding a new index.
    var properties = new JsonPropertyInfo[4];

    var info0 =
	new JsonPropertyInfoValues<string>{
	    IsProperty = true,
	    IsPublic = true,
	    IsVirtual = false,
	    DeclaringType = typeof(DocumentationHistoryPrivacy),
	    Converter = null,
	    Getter =
	    (
	     static obj =>
	     {
	       // The getter receives an untyped object, so it casts to DocumentationHistoryPrivacy
	       // before reading; passing any other type throws InvalidCastException.
	       var typedObj = (DocumentationHistoryPrivacy)obj;
	       return typedObj.Classification;
	     }),
	    Setter =
	    (
	     static (obj, value) =>
	     {
	       // Because every setter throws, deserialization cannot assign these properties one by
	       // one and must supply them through the constructor parameters described in
	       // DocumentationHistoryPrivacyCtorParamInit.
	       throw new InvalidOperationException(
		   "Setting init-only properties is not supported in source generation mode.");
	     }),
	    IgnoreCondition = null,
	    HasJsonInclude = false,
	    IsExtensionData = false,
	    NumberHandling = null,
	    PropertyName = "Classification",
	    JsonPropertyName = null,
	    AttributeProviderFactory =
		(() =>
		 {
		   // Resolved only when attribute data is requested; the lookup matches by name and string
		   // type, so renaming or retyping the property makes it return null.
		   return typeof(DocumentationHistoryPrivacy)
		       .GetProperty(
			   "Classification",
			   global::System.Reflection.BindingFlags.Instance |
			       global::System.Reflection.BindingFlags.Public |
			       global::System.Reflection.BindingFlags.NonPublic,
			   null, typeof(string), global::System.Type.EmptyTypes,
			   null);
		 }),
	};
    properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
    // Marks both reading and writing of this property as non-nullable for the serializer's
    // nullable-annotation handling.
    properties[0].IsGetNullable = false;
    properties[0].IsSetNullable = false;

    var info1 =
	new JsonPropertyInfoValues<string>{
	    IsProperty = true,
	    IsPublic = true,
	    IsVirtual = false,
	    DeclaringType = typeof(DocumentationHistoryPrivacy),
	    Converter = null,
	    Getter =
	    (
	     static obj =>
	     {
	       var typedObj = (DocumentationHistoryPrivacy)obj;
	       return typedObj.ReceiptId;
	     }),
	    Setter =
	    (
	     static (obj, value) =>
	     {
	       throw new InvalidOperationException(
		   "Setting init-only properties is not supported in source generation mode.");
	     }),
	    IgnoreCondition = null,
	    HasJsonInclude = false,
	    IsExtensionData = false,
	    NumberHandling = null,
	    PropertyName = "ReceiptId",
	    JsonPropertyName = null,
	    AttributeProviderFactory =
		(() =>
		 {
		   return typeof(DocumentationHistoryPrivacy)
		       .GetProperty(
			   "ReceiptId",
			   global::System.Reflection.BindingFlags.Instance |
			       global::System.Reflection.BindingFlags.Public |
			       global::System.Reflection.BindingFlags.NonPublic,
			   null, typeof(string), global::System.Type.EmptyTypes,
			   null);
		 }),
	};
    properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
    properties[1].IsGetNullable = false;
    properties[1].IsSetNullable = false;

    var info2 =
	new JsonPropertyInfoValues<string>{
	    IsProperty = true,
	    IsPublic = true,
	    IsVirtual = false,
	    DeclaringType = typeof(DocumentationHistoryPrivacy),
	    Converter = null,
	    Getter =
	    (
	     static obj =>
	     {
	       var typedObj = (DocumentationHistoryPrivacy)obj;
	       return typedObj.PayloadSha256;
	     }),
	    Setter =
	    (
	     static (obj, value) =>
	     {
	       throw new InvalidOperationException(
		   "Setting init-only properties is not supported in source generation mode.");
	     }),
	    IgnoreCondition = null,
	    HasJsonInclude = false,
	    IsExtensionData = false,
	    NumberHandling = null,
	    PropertyName = "PayloadSha256",
	    JsonPropertyName = null,
	    AttributeProviderFactory =
		(() =>
		 {
		   return typeof(DocumentationHistoryPrivacy)
		       .GetProperty(
			   "PayloadSha256",
			   global::System.Reflection.BindingFlags.Instance |
			       global::System.Reflection.BindingFlags.Public |
			       global::System.Reflection.BindingFlags.NonPublic,
			   null, typeof(string), global::System.Type.EmptyTypes,
			   null);
		 }),
	};
    properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
    properties[2].IsGetNullable = false;
    properties[2].IsSetNullable = false;

    var info3 =
	new JsonPropertyInfoValues<string>{
	    IsProperty = true,
	    IsPublic = true,
	    IsVirtual = false,
	    DeclaringType = typeof(DocumentationHistoryPrivacy),
	    Converter = null,
	    Getter =
	    (
	     static obj =>
	     {
	       var typedObj = (DocumentationHistoryPrivacy)obj;
	       return typedObj.PolicySha256;
	     }),
	    Setter =
	    (
	     static (obj, value) =>
	     {
	       throw new InvalidOperationException(
		   "Setting init-only properties is not supported in source generation mode.");
	     }),
	    IgnoreCondition = null,
	    HasJsonInclude = false,
	    IsExtensionData = false,
	    NumberHandling = null,
	    PropertyName = "PolicySha256",
	    JsonPropertyName = null,
	    AttributeProviderFactory =
		(() =>
		 {
		   return typeof(DocumentationHistoryPrivacy)
		       .GetProperty(
			   "PolicySha256",
			   global::System.Reflection.BindingFlags.Instance |
			       global::System.Reflection.BindingFlags.Public |
			       global::System.Reflection.BindingFlags.NonPublic,
			   null, typeof(string), global::System.Type.EmptyTypes,
			   null);
		 }),
	};
    properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
    properties[3].IsGetNullable = false;
    properties[3].IsSetNullable = false;

    return properties;
  }

  /// <summary>
  /// Writes the object directly with fixed property order rather than walking the metadata, so the
  /// JSON names come from the PropName_ fields and must be kept in step with the PropertyName
  /// values above by hand.
  /// </summary>
  private void
  DocumentationHistoryPrivacySerializeHandler(
      Utf8JsonWriter writer,
      DocumentationHistoryPrivacy value)
  {
    // A null instance becomes a JSON null literal rather than an empty object.
    if (value is null) {
      writer.WriteNullValue();
      return;
    }

    // Example output shape: one object holding the classification, receipt id, payload hash and
    // policy hash in that order, each as a JSON string.
    writer.WriteStartObject();
    writer.WriteString(PropName_classification, value.Classification);
    writer.WriteString(PropName_receiptId, value.ReceiptId);
    writer.WriteString(PropName_payloadSha256, value.PayloadSha256);
    writer.WriteString(PropName_policySha256, value.PolicySha256);
    writer.WriteEndObject();
  }

  /// <summary>
  /// Describes the constructor DocumentationHistoryPrivacy is built through; Position must equal
  /// the argument index of the real constructor, and Name links each parameter to the property of
  /// the same name.
  /// </summary>
  private static JsonParameterInfoValues[]
  DocumentationHistoryPrivacyCtorParamInit()
  {
    return new JsonParameterInfoValues[]{
	new JsonParameterInfoValues{
	    // No default value is recorded for any of the four parameters, and each is flagged
	    // non-nullable.
	    Name = "Classification",
	    ParameterType = typeof(string),
	    Position = 0,
	    HasDefaultValue = false,
	    DefaultValue = null,
	    IsNullable = false,
	},
	new JsonParameterInfoValues{
	    Name = "ReceiptId",
	    ParameterType = typeof(string),
	    Position = 1,
	    HasDefaultValue = false,
	    DefaultValue = null,
	    IsNullable = false,
	},
	new JsonParameterInfoValues{
	    Name = "PayloadSha256",
	    ParameterType = typeof(string),
	    Position = 2,
	    HasDefaultValue = false,
	    DefaultValue = null,
	    IsNullable = false,
	},
	new JsonParameterInfoValues{
	    Name = "PolicySha256",
	    ParameterType = typeof(string),
	    Position = 3,
	    HasDefaultValue = false,
	    DefaultValue = null,
	    IsNullable = false,
	},
    };
  }

  /// <summary>
  /// The first read resolves the type info through Options and stores it in
  /// _DocumentationHistoryProducerStatus; later reads return the cached instance.
  /// </summary>
  public JsonTypeInfo<DocumentationHistoryProducerStatus>
  DocumentationHistoryProducerStatus
  {
    get => _DocumentationHistoryProducerStatus ??=
	       (JsonTypeInfo<DocumentationHistoryProducerStatus>)Options
		   .GetTypeInfo(
		       typeof(DocumentationHistoryProducerStatus));
  }

  /// <summary>
  /// Produces the type info that Options hands back to the DocumentationHistoryProducerStatus
  /// property.
  /// </summary>
  private JsonTypeInfo<DocumentationHistoryProducerStatus>
  Create_DocumentationHistoryProducerStatus(JsonSerializerOptions options)
  {
    // If a custom converter applies to this type, its type info is used as is and none of the
    // object metadata below is built.
    if (!TryGetTypeInfoForRuntimeCustomConverter<
	    DocumentationHistoryProducerStatus>(options,
						out JsonTypeInfo<
						    DocumentationHistoryProducerStatus>
						    jsonTypeInfo)) {
      var objectInfo =
	  new JsonObjectInfoValues<DocumentationHistoryProducerStatus>{
	      ObjectCreator = null,
	      ObjectWithParameterizedConstructorCreator =
		  static (args) =>
	      {
		// Each args slot is unboxed to the constructor's parameter type at that index, so the
		// Position values in DocumentationHistoryProducerStatusCtorParamInit must match this
		// order; for example args[6] must hold a nullable int and args[8] a plain int, or the cast
		// throws.
		return new global::Talnodor.Platform.Sdk.Documentation
		    .DocumentationHistoryProducerStatus(
			(global::System.Guid)args[0],
			(string)args[1],
			(string)args[2],
			(global::System.DateTimeOffset)args[3],
			(global::System.DateTimeOffset)args[4],
			(global::System.Nullable<
			    global::System.DateTimeOffset>)args[5],
			(global::System.Nullable<int>)args[6],
			(global::System.Nullable<global::System.DateTimeOffset>)
			    args[7],
			(int)args[8],
			(string)args[9],
			(global::System.Nullable<global::System.DateTimeOffset>)
			    args[10],
			(global::System.Nullable<global::System.DateTimeOffset>)
			    args[11],
			(string)args[12],
			(bool)args[13],
			(bool)args[14]);
	      },
	      PropertyMetadataInitializer =
		  _ =>
	      {
		// Uses the options captured from the enclosing method rather than the lambda's own
		// argument.
		return DocumentationHistoryProducerStatusPropInit(options);
	      },
	      ConstructorParameterMetadataInitializer =
		  DocumentationHistoryProducerStatusCtorParamInit,
	      ConstructorAttributeProviderFactory =
		  (() =>
		   {
		     // The type array must list all 15 parameter types in exact constructor order; any
		     // mismatch makes GetConstructor return null instead of the constructor.
		     return typeof(
				global::Talnodor.Platform.Sdk.Documentation
				    .DocumentationHistoryProducerStatus)
			 .GetConstructor(
			     global::System.Reflection.BindingFlags.Instance |
				 global::System.Reflection.BindingFlags.Public |
				 global::System.Reflection.BindingFlags.NonPublic,
			     null, new global::System.Type[]{
				typeof(global::System.Guid),  typeof(string),
				typeof(string),		      typeof(
							  global::System.DateTimeOffset),
				typeof(
				    global::System.DateTimeOffset),
				typeof(global::System.Nullable<
				       global::System.DateTimeOffset>),
				typeof(global::System.Nullable<int>),
				typeof(global::System.Nullable<
				       global::System.DateTimeOffset>),
				typeof(int),
				typeof(string),
				typeof(global::System.Nullable<
				       global::System.DateTimeOffset>),
				typeof(global::System.Nullable<
				       global::System.DateTimeOffset>),
				typeof(string),
				typeof(bool),
				typeof(bool)
			      },
			     null);
		   }),
	      SerializeHandler = DocumentationHistoryProducerStatusSerializeHandler,
	  };

      // Combines the constructor delegate, both initializers and SerializeHandler into one object
      // type info bound to these options.
      jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options,
							   objectInfo);
      // A null NumberHandling leaves number handling to whatever the options specify.
      jsonTypeInfo.NumberHandling = null;
    }

    // Set on both paths, including the converter one, so the returned info records this context as
    // the resolver that produced it.
    jsonTypeInfo.OriginatingResolver = this;
    return jsonTypeInfo;
  }

#nullable restore
}
