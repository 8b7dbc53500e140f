/*
 * Talks to a hosted documentation history service over HTTP: it uploads events, pages through
 * changes as typed or raw data, and posts acknowledgements and revalidations. The constructor
 * fixes the endpoint path, the owner, project and store query, and a scope key. Every call passes
 * through Request, which enforces producer limits and bearer authentication. Each response body is
 * then read under a byte cap and checked before it is returned.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>Hosted HTTPS history transport. Every request requires explicit bearer authentication.</summary>
public sealed class DocumentationHistoryHttpTransport
    : IDocumentationHistoryRawTransport, IDocumentationHistoryTransport, IDocumentationHistoryQuarantineRevalidator
{
    readonly HttpClient http;
    readonly Uri endpoint;
    readonly string query;
    /// <summary>
    /// The acknowledgement and revalidation requests must match store, authenticate runs on every
    /// outgoing message, and hostedProducer limits the transport to uploading events.
    /// </summary>
    readonly Guid store; readonly Func<HttpRequestMessage, CancellationToken, Task> authenticate; readonly bool hostedProducer;
    /// <summary>
    /// The site authority plus the account and project scope; the text after its last colon is
    /// compared with the scope on downloaded items.
    /// </summary>
    public string ScopeKey { get; }

    public DocumentationHistoryHttpTransport(
        HttpClient http, Uri site, string accountId, Guid storeId,
        Func<HttpRequestMessage, CancellationToken, Task> authenticate,
        string project = "", bool connectedAccount = true)
        : this(http, site, accountId, storeId, authenticate, project, connectedAccount, false) { }

    public DocumentationHistoryHttpTransport(
        HttpClient http, Uri site, string accountId, Guid storeId,
        Func<HttpRequestMessage, CancellationToken, Task> authenticate,
        string project, bool connectedAccount, bool hostedProducer)
    {
        if (!site.IsAbsoluteUri || (site.Scheme != Uri.UriSchemeHttps && (site.Scheme != Uri.UriSchemeHttp || !site.IsLoopback))) throw new ArgumentException("History requires HTTPS or explicit loopback development.");
        if (storeId == Guid.Empty) throw new ArgumentException("History store identity required.");
        this.http = http; this.authenticate = authenticate; store = storeId; this.hostedProducer = hostedProducer;
        endpoint = new(site, hostedProducer ? "/api/documentation/history/v1/producer/" : connectedAccount ? "/api/connected/documentation/history/v1/" : "/api/documentation/history/v1/");
        // Every request carries this query; an empty project still sends project= with no value.
        query = "?owner=" + Uri.EscapeDataString(accountId) + "&project=" + Uri.EscapeDataString(project) + "&storeId=" + store.ToString("D");
        ScopeKey = site.GetLeftPart(UriPartial.Authority) + ":" + DocumentationHistoryAttestation.Scope(accountId, project);
    }

    public Task<DocumentationHistoryReceipt[]> UploadAsync(IReadOnlyList<DocumentationHistoryEvent> events, CancellationToken ct)
        => Send<DocumentationHistoryReceipt[]>(HttpMethod.Post, "events", JsonSerializer.Serialize(events.ToArray(), DocumentationHistoryProtocol.Type<DocumentationHistoryEvent[]>()), ct);
    /// <summary>
    /// A null cursor asks for the first page; otherwise the escaped cursor is appended after the
    /// fixed query.
    /// </summary>
    public Task<DocumentationHistoryPage> DownloadAsync(string? cursor, CancellationToken ct) => Send<DocumentationHistoryPage>(HttpMethod.Get, "changes", null, ct, cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
    /// <summary>
    /// Hosted producers are refused before any request, then a request for a different store is
    /// rejected, and only after both checks is the request posted.
    /// </summary>
    public Task<DocumentationHistoryRevalidation> RevalidateAsync(DocumentationHistoryRevalidationRequest request, CancellationToken ct) => hostedProducer ? throw new UnauthorizedAccessException("Hosted producers cannot revalidate account downloads.") : request.StoreId != store ? throw new ArgumentException("Revalidation store differs from this transport.") : Send<DocumentationHistoryRevalidation>(HttpMethod.Post, "revalidation", JsonSerializer.Serialize(request, DocumentationHistoryProtocol.Type<DocumentationHistoryRevalidationRequest>()), ct);
    /// <summary>
    /// Reads the same changes endpoint as DownloadAsync, but hands the bounded bytes and the scope
    /// part of ScopeKey to the raw decoder.
    /// </summary>
    public async Task<DocumentationHistoryRawPage> DownloadRawAsync(string? cursor, CancellationToken ct)
    { using var response = await Request(HttpMethod.Get, "changes", null, ct, cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)); response.EnsureSuccessStatusCode(); return DocumentationHistoryRawDecoder.Decode(await ReadBoundedAsync(response, 6553600, ct).ConfigureAwait(false), ScopeKey[(ScopeKey.LastIndexOf(':') + 1)..]); }

    /// <summary>
    /// Success requires the bounded JSON reply to be an object whose acknowledged property is
    /// literally true; a missing, false or string value throws.
    /// </summary>
    public async Task AcknowledgeAsync(DocumentationHistoryAcknowledgement acknowledgement, CancellationToken ct)
    { if (acknowledgement.StoreId != store) throw new ArgumentException("Acknowledgement store differs from this transport."); using var response = await Request(HttpMethod.Post, "acknowledgements", JsonSerializer.Serialize(acknowledgement, DocumentationHistoryProtocol.Type<DocumentationHistoryAcknowledgement>()), ct); response.EnsureSuccessStatusCode(); using var document = JsonDocument.Parse(await ReadBoundedAsync(response, 65536, ct).ConfigureAwait(false)); if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("acknowledged", out var ack) || ack.ValueKind != JsonValueKind.True) throw new InvalidDataException("No durable history acknowledgement receipt."); }

    /// <summary>
    /// Rejects a declared Content-Length above limit, then still counts streamed bytes, so bodies
    /// without a length are capped too: with limit 65536, a 65537-byte body throws.
    /// </summary>
    static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int limit, CancellationToken ct)
    { if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("History response exceeds the transfer limit."); using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false); using var buffer = new MemoryStream(); var chunk = new byte[8192]; int n; while ((n = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) != 0) { if (buffer.Length + n > limit) throw new InvalidDataException("History response exceeds the transfer limit."); buffer.Write(chunk, 0, n); } return buffer.ToArray(); }
    async Task<T> Send<T>(HttpMethod method, string path, string? body, CancellationToken ct, string suffix = "")
    { using var response = await Request(method, path, body, ct, suffix); response.EnsureSuccessStatusCode(); var payload = await ReadBoundedAsync(response, 6553600, ct).ConfigureAwait(false);
        // For change pages, every item must carry this transport's scope and a non-blank origin
        // account; otherwise the whole page is rejected.
        if (payload.Length > 6553600) throw new InvalidDataException("History response exceeds the transfer limit."); var value = JsonSerializer.Deserialize<T>(payload, DocumentationHistoryProtocol.Type<T>()) ?? throw new InvalidDataException("History response is missing."); if (value is DocumentationHistoryPage page && page.Items.Any(x => x.ScopeId != ScopeKey[(ScopeKey.LastIndexOf(':') + 1)..] || string.IsNullOrWhiteSpace(x.OriginAccountId))) throw new InvalidDataException("History response origin/scope is missing or differs from the requested account/project."); return value; }
    /// <summary>
    /// Hosted producers may only POST to events, and any other call throws before authentication
    /// runs.
    /// </summary>
    async Task<HttpResponseMessage> Request(HttpMethod method, string path, string? body, CancellationToken ct, string suffix = "") { if (hostedProducer && (method != HttpMethod.Post || path != "events")) throw new UnauthorizedAccessException("Hosted history producers cannot download or acknowledge account history."); using var message = new HttpRequestMessage(method, new Uri(endpoint, path + query + suffix)); await authenticate(message, ct).ConfigureAwait(false);
        // The callback must have set a Bearer scheme with a non-empty token; a Basic header or an
        // empty token stops the send.
        if (message.Headers.Authorization?.Scheme != "Bearer" || string.IsNullOrEmpty(message.Headers.Authorization.Parameter)) throw new InvalidOperationException("Explicit bearer authentication is required for history synchronization.");
        // Completing at headers lets ReadBoundedAsync stop once the limit is passed; the callers
        // dispose the returned response.
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json")); if (body is not null) message.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"); return await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
}
