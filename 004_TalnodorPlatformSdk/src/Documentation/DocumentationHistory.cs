/*
 * Declares the seams for documentation history sync: a transport, keyed by ScopeKey, that uploads
 * events for receipts, downloads pages by cursor and sends acknowledgements, plus reversible
 * string protection.
 */
namespace Talnodor.Platform.Sdk.Documentation;

public interface IDocumentationHistoryTransport
{
    string ScopeKey { get; }
    Task<DocumentationHistoryReceipt[]> UploadAsync(IReadOnlyList<DocumentationHistoryEvent> events, CancellationToken ct);
    Task<DocumentationHistoryPage> DownloadAsync(string cursor, CancellationToken ct);
    Task AcknowledgeAsync(DocumentationHistoryAcknowledgement acknowledgement, CancellationToken ct);
}

public interface IDocumentationHistoryProtection
{
    string Protect(string plaintext);
    string Unprotect(string ciphertext);
}
