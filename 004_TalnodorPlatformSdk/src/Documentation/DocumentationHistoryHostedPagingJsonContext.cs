namespace Talnodor.Platform.Sdk.Documentation;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Infrastructure;

[JsonSerializable(typeof(DocumentationHistoryHostedAssignmentPage))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 8)]
public partial class DocumentationHistoryHostedPagingJsonContext : JsonSerializerContext;
