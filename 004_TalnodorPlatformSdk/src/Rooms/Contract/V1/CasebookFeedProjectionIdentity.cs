/*
 * Immutable identity of one casebook feed projection: the feed item and its revision, the source
 * version and content hash it came from, whether it and its recommendations are persisted, and the
 * recommendation set.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record CasebookFeedProjectionIdentity
{
    public required string FeedItemId { get; init; }
    public long Revision { get; init; }
    public int SourceVersion { get; init; }
    public required string SourceContentHash { get; init; }
    public bool PersistedInCasebook { get; init; }
    public bool RecommendationPersistedInCasebook { get; init; }
    public required CasebookRecommendationIdentity RecommendationSet { get; init; }
}
