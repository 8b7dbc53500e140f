/*
 * Immutable record of string identifiers linking a casebook feed projection to its view profile,
 * revision, schema, source fact binding, navigation intent and drill target.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record CasebookFeedProjectionIdentity
{
    public string FeedProjectionId { get; init; } = string.Empty;
    public string ViewProfileId { get; init; } = string.Empty;
    public string ProjectionRevisionId { get; init; } = string.Empty;
    public string SchemaId { get; init; } = string.Empty;
    public string SchemaVersion { get; init; } = string.Empty;
    public string SourceFactBindingId { get; init; } = string.Empty;
    public string NavigationIntentId { get; init; } = string.Empty;
    public string DrillTargetId { get; init; } = string.Empty;
    /// <summary>
    /// Stored independently; nothing here derives it from the identifier strings.
    /// </summary>
    public bool IsComplete { get; init; }
}
