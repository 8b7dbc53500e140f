using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16)]
[JsonSerializable(typeof(DocumentationHistoryEvent))]
[JsonSerializable(typeof(DocumentationHistoryEvent[]))]
[JsonSerializable(typeof(DocumentationHistoryContent))]
[JsonSerializable(typeof(DocumentationHistoryImport))]
[JsonSerializable(typeof(DocumentationHistoryReceipt))]
[JsonSerializable(typeof(DocumentationHistoryReceipt[]))]
[JsonSerializable(typeof(DocumentationHistoryPage))]
[JsonSerializable(typeof(DocumentationHistoryCheckpoint))]
[JsonSerializable(typeof(DocumentationHistoryBinding))]
[JsonSerializable(typeof(DocumentationHistoryOpaqueImport))]
[JsonSerializable(typeof(DocumentationHistoryRevalidationRequest))]
[JsonSerializable(typeof(DocumentationHistoryRevalidation))]
[JsonSerializable(typeof(DocumentationHistoryReprocessRequest))]
[JsonSerializable(typeof(DocumentationHistoryReprocessResult))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(DocumentationHistoryAcknowledgement))]
[JsonSerializable(typeof(DocumentationHistoryResolution))]
internal sealed partial class DocumentationHistoryJsonContext : JsonSerializerContext;
