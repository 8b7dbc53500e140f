using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>Generated metadata avoids reflection in AOT consumers.</summary>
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
[JsonSerializable(typeof(DocumentationHistoryAcknowledgement))]
[JsonSerializable(typeof(DocumentationHistoryResolution))]
internal sealed partial class DocumentationHistoryJsonContext : JsonSerializerContext
{
}
