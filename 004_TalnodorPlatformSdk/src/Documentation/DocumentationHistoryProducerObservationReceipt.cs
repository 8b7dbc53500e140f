using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Source-generated JSON metadata for producer observations and their receipts: camel-case
/// property names, unknown members rejected, and a maximum depth of 16.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16)]
[JsonSerializable(typeof(DocumentationHistoryProducerObservation))]
[JsonSerializable(typeof(DocumentationHistoryProducerObservationReceipt))]
public partial class DocumentationHistoryProducerJsonContext : JsonSerializerContext;

/// <summary>
/// One observation as the hosted port acknowledged it.
/// </summary>
public sealed record DocumentationHistoryProducerObservationReceipt(Guid ObservationId, DateTimeOffset ReceivedUtc, bool Recorded);
