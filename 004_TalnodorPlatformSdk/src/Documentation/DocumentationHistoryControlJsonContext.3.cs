using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16)]
[JsonSerializable(typeof(DocumentationHistoryStatus))]
[JsonSerializable(typeof(DocumentationHistoryRecords))]
[JsonSerializable(typeof(DocumentationHistorySyncPreference))]
[JsonSerializable(typeof(DocumentationHistorySyncReceipt))]
[JsonSerializable(typeof(DocumentationHistoryProducerStatuses))]
internal partial class DocumentationHistoryControlJsonContext : JsonSerializerContext;
