/*
 * Plain data shapes for documentation history sync: a quarantined event's metadata, a snapshot of
 * queue counts, and one filtered page that splits accepted records from unsupported ones.
 */
using Talnodor.Platform.Sdk;

namespace Talnodor.Platform.Sdk.Documentation;
/// <summary>
/// Positional values are required at construction, while the optional hashes and local store
/// identity are init-only, so they are set with an object initializer or a with-expression.
/// </summary>
public sealed record DocumentationHistoryQuarantineItem(
    Guid EventId,
    Guid RecordId,
    string Engine,
    string Profile,
    int SchemaVersion,
    string OriginAccountId,
    DateTimeOffset OriginalCreatedUtc,
    DateTimeOffset ReceivedUtc,
    DateTimeOffset ExpiresUtc,
    string EventSha256,
    string Reason,
    bool PayloadRetained)
{  public string? PublicationSha256 { get; init; }
    public string? QuarantineSha256 { get; init; }
    public Guid? LocalStoreId { get; init; }
    public string? LocalScopeKey { get; init; }
}
/// <summary>
/// OldestPendingUtc is nullable, so a snapshot can carry counts without an oldest timestamp.
/// </summary>
public sealed record DocumentationHistoryQueueObservation(
    DateTimeOffset ObservedUtc,
    int PendingUploads,
    DateTimeOffset? OldestPendingUtc,
    int Conflicts,
    int Quarantined,
    int Expired,
    bool PendingAcknowledgement);
/// <summary>
/// The constructor is internal, so only SDK code builds pages.
/// </summary>
public sealed class DocumentationHistoryRawPage
{
    /// <summary>Initializes a complete raw filtered page.</summary>
    /// <param name="before">Previous cursor.</param>
    /// <param name="next">Next cursor.</param>
    /// <param name="items">Accepted records.</param>
    /// <param name="quarantined">Unsupported records.</param>
    internal DocumentationHistoryRawPage(string before, string next, DocumentationHistoryImport[] items, DocumentationHistoryOpaqueImport[] quarantined) { BeforeCursor = before; NextCursor = next; Items = items; Quarantined = quarantined; }
    /// <summary>Gets the backward cursor.</summary>
    public string BeforeCursor { get; }
    /// <summary>Gets the forward cursor.</summary>
    public string NextCursor { get; }
    /// <summary>Gets the accepted records.</summary>
    public IReadOnlyList<DocumentationHistoryImport> Items { get; }
    /// <summary>
    /// Unlike Items, unsupported records stay internal, so callers outside the assembly see only
    /// accepted records and cursors.
    /// </summary>
    internal DocumentationHistoryOpaqueImport[] Quarantined { get; }
}
