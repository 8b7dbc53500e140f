/*
 * Immutable record of string identifiers for a casebook recommendation, its revision, schema,
 * source fact binding and navigation intent, plus its kind and target reference; each string
 * starts empty.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record CasebookRecommendationIdentity
{
    public string RecommendationId { get; init; } = string.Empty;
    public string RecommendationRevisionId { get; init; } = string.Empty;
    public string SchemaId { get; init; } = string.Empty;
    public string SchemaVersion { get; init; } = string.Empty;
    public string SourceFactBindingId { get; init; } = string.Empty;
    public string NavigationIntentId { get; init; } = string.Empty;
    public string RecommendationKind { get; init; } = string.Empty;
    public string TargetReference { get; init; } = string.Empty;
    /// <summary>
    /// Stored as given, not computed from the fields above.
    /// </summary>
    public bool IsComplete { get; init; }
}
