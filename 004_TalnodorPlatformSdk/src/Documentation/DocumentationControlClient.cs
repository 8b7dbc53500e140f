/*
 * Wraps calls to the documentation engine and its shared-history service in a typed client over a
 * caller-supplied HttpClient. Engine calls go through ProxyAsync: the real method, path and body
 * go into a DocumentationProxyRequest that is posted to one proxy route, and the inner status and
 * body are then unwrapped. Transport and history calls go straight to their own routes. History
 * calls use a size-capped reader and their own JSON context. useConnectedAccountRoutes switches
 * every route family at once, and DocumentationFailure turns refusal bodies into
 * TalnodorApiException details.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.Api;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>Typed control-plane client that does not expose PSA/Documenter service credentials.</summary>
public sealed class DocumentationControlClient(HttpClient http, Uri? baseAddress = null, Action<HttpRequestMessage>? configureRequest = null, bool useConnectedAccountRoutes = false)
{
    /// <summary>
    /// GET sends no body, so the request type info is never used here; it only fills the generic
    /// signature shared with SetTransportAsync.
    /// </summary>
    public Task<DocumentationTransportPreference> GetTransportAsync(string? accessToken = null, CancellationToken cancellationToken = default) => SendAsync<DocumentationTransportUpdate, DocumentationTransportPreference>(HttpMethod.Get, useConnectedAccountRoutes ? "/api/connected/documentation/transport" : "/api/control-center/wisdomkb-transport", null, SdkJsonContext.Default.DocumentationTransportUpdate, SdkJsonContext.Default.DocumentationTransportPreference, accessToken, cancellationToken);
    public Task<DocumentationTransportPreference> SetTransportAsync(DocumentationTransportUpdate update, string? accessToken = null, CancellationToken cancellationToken = default) => SendAsync<DocumentationTransportUpdate, DocumentationTransportPreference>(HttpMethod.Post, useConnectedAccountRoutes ? "/api/connected/documentation/transport" : "/api/control-center/wisdomkb-transport", update, SdkJsonContext.Default.DocumentationTransportUpdate, SdkJsonContext.Default.DocumentationTransportPreference, accessToken, cancellationToken);

    /// <summary>
    /// ProxyAsync has already unwrapped any "data" member, so the JSON literal null deserializes to
    /// null here and is raised as a missing configuration.
    /// </summary>
    public async Task<DocumentationEngineConfiguration> GetConfigurationAsync(string categoryId, string? accessToken = null, CancellationToken cancellationToken = default)
        => JsonSerializer.Deserialize(await ProxyAsync("GET", EnginePath(categoryId, "configuration"), null, accessToken, cancellationToken).ConfigureAwait(false), SdkJsonContext.Default.DocumentationEngineConfiguration) ?? throw new InvalidOperationException("Documentation configuration is missing.");
    public async Task<DocumentationEngineConfiguration> SetConfigurationAsync(string categoryId, DocumentationEngineConfiguration configuration, string? accessToken = null, CancellationToken cancellationToken = default)
    {
        // The policy is checked locally before any request is built, so an invalid configuration
        // never reaches the network.
        if (!configuration.IsValid) throw new ArgumentException("Invalid documentation policy.", nameof(configuration));
        var body = JsonSerializer.SerializeToElement(configuration, SdkJsonContext.Default.DocumentationEngineConfiguration);
        return JsonSerializer.Deserialize(await ProxyAsync("PUT", EnginePath(categoryId, "configuration"), body, accessToken, cancellationToken).ConfigureAwait(false), SdkJsonContext.Default.DocumentationEngineConfiguration) ?? throw new InvalidOperationException("Documentation configuration is missing.");
    }
    public async Task<DocumentationEngineLifecycle> GetLifecycleAsync(string categoryId, string? accessToken = null, CancellationToken cancellationToken = default)
        => JsonSerializer.Deserialize(await ProxyAsync("GET", EnginePath(categoryId, "lifecycle"), null, accessToken, cancellationToken).ConfigureAwait(false), SdkJsonContext.Default.DocumentationEngineLifecycle) ?? throw new InvalidOperationException("Documentation lifecycle is missing.");
    public async Task<DocumentationEngineLifecycle> SetLifecycleAsync(string categoryId, DocumentationLifecycleChange change, string? accessToken = null, CancellationToken cancellationToken = default)
    {
        // The local IsValid check means a rejected change throws ArgumentException and makes no
        // request.
        if (!change.IsValid) throw new ArgumentException("Only revisioned pause/resume is supported.", nameof(change));
        var body = JsonSerializer.SerializeToElement(change, SdkJsonContext.Default.DocumentationLifecycleChange);
        return JsonSerializer.Deserialize(await ProxyAsync("POST", EnginePath(categoryId, "lifecycle"), body, accessToken, cancellationToken).ConfigureAwait(false), SdkJsonContext.Default.DocumentationEngineLifecycle) ?? throw new InvalidOperationException("Documentation lifecycle is missing.");
    }
    /// <summary>
    /// These fixed routes already start with "/api/wisdomkb/", so they pass the prefix check in
    /// ProxyAsync.
    /// </summary>
    public Task<JsonElement> GetStatusAsync(string? accessToken = null, CancellationToken cancellationToken = default) => ProxyAsync("GET", "/api/wisdomkb/status", null, accessToken, cancellationToken);
    public Task<JsonElement> GetCategoriesAsync(string? accessToken = null, CancellationToken cancellationToken = default) => ProxyAsync("GET", "/api/wisdomkb/categories", null, accessToken, cancellationToken);
    public Task<JsonElement> GetLogsAsync(string categoryId, string? accessToken = null, CancellationToken cancellationToken = default)
        => ProxyAsync("GET", EnginePath(categoryId, "logs"), null, accessToken, cancellationToken);
    /// <summary>
    /// runId is escaped but not otherwise validated, so a value containing "/" becomes "%2F" and
    /// stays within one path segment.
    /// </summary>
    public Task<JsonElement> CancelAsync(string runId, string? accessToken = null, CancellationToken cancellationToken = default)
        => ProxyAsync("POST", "/api/wisdomkb/ask/" + Uri.EscapeDataString(runId) + "/cancel", null, accessToken, cancellationToken);

    /// <summary>
    /// Only paths under "/api/wisdomkb/" are accepted. The outer POST fails through SendAsync, and
    /// inner failures are checked below.
    /// </summary>
    public async Task<JsonElement> ProxyAsync(string method, string path, JsonElement? body = null, string? accessToken = null, CancellationToken cancellationToken = default)
    {
        if (!path.StartsWith("/api/wisdomkb/", StringComparison.Ordinal)) throw new ArgumentException("A documentation route is required.", nameof(path));
        var response = await SendAsync<DocumentationProxyRequest, DocumentationProxyResponse>(HttpMethod.Post, useConnectedAccountRoutes ? "/api/connected/documentation/proxy" : "/api/awp-proxy", new DocumentationProxyRequest(method, path, body?.GetRawText()), SdkJsonContext.Default.DocumentationProxyRequest, SdkJsonContext.Default.DocumentationProxyResponse, accessToken, cancellationToken).ConfigureAwait(false);
        // The refusal body is parsed before the status check, so its message and codes are used
        // for both non-2xx and success-status refusals.
        var failure = DocumentationFailure.Read(response.Body);
        // The inner status code is cast straight to HttpStatusCode. A 2xx with a blank body is
        // treated as a failure too. The message comes from the refusal body, then the proxy's
        // Error, then fixed text.
        if (response.StatusCode is < 200 or >= 300 || string.IsNullOrWhiteSpace(response.Body)) throw new TalnodorApiException((System.Net.HttpStatusCode)response.StatusCode, failure?.Message ?? response.Error ?? "Documentation request failed.", failure?.ErrorCode, failure?.SubmissionState);
        using var document = JsonDocument.Parse(response.Body);
        var root = document.RootElement;
        // A 2xx body that still carries success:false or ok:false is reported as 502 Bad Gateway.
        if (failure is not null) throw new TalnodorApiException(System.Net.HttpStatusCode.BadGateway, failure.Message, failure.ErrorCode, failure.SubmissionState);
        // Clone is required because the JsonDocument is disposed when the method returns. A body
        // without a "data" member is returned whole.
        return root.TryGetProperty("data", out var data) ? data.Clone() : root.Clone();
    }

    /// <summary>
    /// The id must be 1–64 ASCII letters, digits, '-' or '_', so it needs no escaping. For example,
    /// ("kb_01", "logs") gives "/api/wisdomkb/engines/kb_01/logs".
    /// </summary>
    private static string EnginePath(string id, string action)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 64 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) throw new ArgumentException("Invalid category id.", nameof(id));
        return "/api/wisdomkb/engines/" + id + "/" + action;
    }

    private async Task<TResponse> SendAsync<TRequest, TResponse>(HttpMethod method, string path, TRequest? payload, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TRequest> requestType, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TResponse> responseType, string? accessToken, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(method, baseAddress is null ? new Uri(path, UriKind.Relative) : new Uri(baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/"), path.TrimStart('/')));
        // The callback runs before the Authorization header is set, so a non-blank accessToken
        // replaces any Authorization header the callback added.
        configureRequest?.Invoke(message);
        if (!string.IsNullOrWhiteSpace(accessToken)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (payload is not null) message.Content = new StringContent(JsonSerializer.Serialize(payload, requestType), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        // The whole body is read into a string before the status is checked, so error bodies can
        // be parsed.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // On failure, the message comes from a documentation refusal first and otherwise from
        // TalnodorIdentityClient.ReadError.
        if (!response.IsSuccessStatusCode) { var failure = DocumentationFailure.Read(text); throw new TalnodorApiException(response.StatusCode, failure?.Message ?? TalnodorIdentityClient.ReadError(text), failure?.ErrorCode, failure?.SubmissionState); }
        return JsonSerializer.Deserialize(text, responseType) ?? throw new InvalidOperationException("Documentation response is empty.");
    }

    /// <summary>
    /// When set, every history path gets an expectedAccountId query parameter.
    /// </summary>
    public string? ExpectedHistoryAccountId { get; init; }
    /// <summary>
    /// Every history path already has a query string beginning with project, so callers append
    /// further parameters with '&amp;'. An empty project yields "project=". For example, ("status",
    /// "a b") gives ".../history/v1/status?project=a%20b".
    /// </summary>
    private string HistoryPath(string action, string project)
        => (useConnectedAccountRoutes ? "/api/connected/documentation/history/v1/" : "/api/documentation/history/v1/") + action + "?project=" + Uri.EscapeDataString(project)
           + (ExpectedHistoryAccountId is null ? string.Empty : "&expectedAccountId=" + Uri.EscapeDataString(ExpectedHistoryAccountId));
    /// <summary>
    /// "D" formats the store id as 36 hyphenated hex characters.
    /// </summary>
    public Task<DocumentationHistoryStatus> GetHistoryStatusAsync(Guid storeId, string? accessToken = null, CancellationToken cancellationToken = default, string project = "")
        => HistoryRequest<DocumentationHistorySyncPreference, DocumentationHistoryStatus>(HttpMethod.Get, HistoryPath("status", project) + "&storeId=" + storeId.ToString("D"), null, accessToken, cancellationToken);
    public async Task<DocumentationHistoryRecords> GetHistoryRecordsAsync(string? cursor = null, string status = "all", string? engine = null, string? profile = null, string? accessToken = null, CancellationToken cancellationToken = default, string project = "")
    {
        // A null cursor passes because the lifted comparison null > 4000 is false. The status must
        // be one of three literal values.
        if (status is not ("all" or "conflict" or "quarantined") || cursor?.Length > 4000) throw new ArgumentException("Invalid history selection.");
        var path = HistoryPath("records", project) + "&status=" + status;
        if (cursor is not null) path += "&cursor=" + Uri.EscapeDataString(cursor);
        if (engine is not null) path += "&engine=" + Uri.EscapeDataString(engine);
        if (profile is not null) path += "&profile=" + Uri.EscapeDataString(profile);
        var result = await HistoryRequest<DocumentationHistorySyncPreference, DocumentationHistoryRecords>(HttpMethod.Get, path, null, accessToken, cancellationToken).ConfigureAwait(false);
        // Pages are capped at 50 items, and a null Items array is rejected instead of being
        // treated as empty.
        if (result.Items is null || result.Items.Length > 50) throw new InvalidDataException("History record page is invalid.");
        foreach (var item in result.Items)
        {
            // Only ArgumentException from validation becomes InvalidDataException; any other
            // exception type propagates unchanged.
            try { DocumentationHistoryProtocol.Validate(item.Event); } catch (ArgumentException) { throw new InvalidDataException("Shared history requires a compatible client or renewed qualification."); }
        }
        return result;
    }
    public Task<DocumentationHistoryStatus> SetHistorySyncAsync(DocumentationHistorySyncPreference preference, string? accessToken = null, CancellationToken cancellationToken = default, string project = "")
        => HistoryRequest<DocumentationHistorySyncPreference, DocumentationHistoryStatus>(HttpMethod.Post, HistoryPath("sync-preference", project), preference, accessToken, cancellationToken);
    /// <summary>
    /// The posted request has no body because the value is null.
    /// </summary>
    public Task<DocumentationHistorySyncReceipt> RequestHistorySyncAsync(string? accessToken = null, CancellationToken cancellationToken = default, string project = "")
        => HistoryRequest<DocumentationHistorySyncPreference, DocumentationHistorySyncReceipt>(HttpMethod.Post, HistoryPath("sync", project), null, accessToken, cancellationToken);
    /// <summary>
    /// History requests have their own size limit and JSON context and ignore the error body. This
    /// keeps them separate from SendAsync.
    /// </summary>
    private async Task<TResponse> HistoryRequest<TRequest, TResponse>(HttpMethod method, string path, TRequest? value, string? token, CancellationToken ct)
    {
        var uri = baseAddress is null ? new Uri(path, UriKind.Relative) : new Uri(baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/"), path.TrimStart('/'));
        // The cap is 6,553,600 bytes, or 6.25 MiB. It applies to the declared length and to the
        // bytes actually read, including on error responses.
        const long maximumResponse = 6_553_600;
        using var request = new HttpRequestMessage(method, uri);
        configureRequest?.Invoke(request);
        if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (value is not null) request.Content = new StringContent(JsonSerializer.Serialize(value, HistoryType<TRequest>()), Encoding.UTF8, "application/json");
        // ResponseHeadersRead stops HttpClient from buffering the body, so the limit below is
        // enforced while reading.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A missing Content-Length compares as false, so only the streaming check applies.
        if (response.Content.Headers.ContentLength > maximumResponse) throw new InvalidDataException("History response exceeds its transfer limit.");
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before each write. For example, 6,550,000 buffered bytes plus an
            // 8,192-byte chunk makes 6,558,192, which throws.
            if (bytes.Length + count > maximumResponse) throw new InvalidDataException("History response exceeds its transfer limit.");
            bytes.Write(buffer, 0, count);
        }
        // The status is checked only after the capped read, and the server's error text is not
        // passed on.
        if (!response.IsSuccessStatusCode) throw new TalnodorApiException(response.StatusCode, "Shared history is unavailable or this operation is not permitted.");
        return JsonSerializer.Deserialize(bytes.ToArray(), HistoryType<TResponse>()) ?? throw new InvalidDataException("History response is missing.");
    }
    /// <summary>
    /// Type info comes only from DocumentationHistoryControlJsonContext. An unregistered type
    /// yields null from the lookup or the cast and becomes NotSupportedException.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> HistoryType<T>()
        => DocumentationHistoryControlJsonContext.Default.GetTypeInfo(typeof(T)) as System.Text.Json.Serialization.Metadata.JsonTypeInfo<T>
           ?? throw new NotSupportedException("History control type is not registered.");
    public async Task<DocumentationHistoryProducerStatuses> GetHistoryProducerStatusAsync(string? engine = null, string? profile = null, string? accessToken = null, CancellationToken cancellationToken = default, string project = "")
    {
        // engine may be null, "psa" or "documenter". A profile, when given, must pass
        // DocumentationHistoryProducerMonitoring.Key.
        if (engine is not (null or "psa" or "documenter") || (profile is not null && !DocumentationHistoryProducerMonitoring.Key(profile))) throw new ArgumentException("Invalid producer status selection.");
        var path = HistoryPath("producer-status", project);
        if (engine is not null) path += "&engine=" + Uri.EscapeDataString(engine);
        if (profile is not null) path += "&profile=" + Uri.EscapeDataString(profile);
        var result = await HistoryRequest<DocumentationHistorySyncPreference, DocumentationHistoryProducerStatuses>(HttpMethod.Get, path, null, accessToken, cancellationToken).ConfigureAwait(false);
        // Every item is checked against the filters the caller asked for, so an item for another
        // engine or profile rejects the whole page. The checks also cover non-empty store ids and
        // timestamps, counters from 0 to 1,000,000,000, an UnavailableCount from 0 to 50, a safe
        // failure code and one of five renewal states.
        if (result.ObservedUtc == default || result.Items is null || result.Items.Length > 50 || result.UnavailableCount is < 0 or > 50 || result.Items.Any(v => v.StoreId == Guid.Empty || v.Engine is not ("psa" or "documenter") || !DocumentationHistoryProducerMonitoring.Key(v.Profile) || v.ReceivedUtc == default || v.SourceObservedUtc == default || (engine is not null && v.Engine != engine) || (profile is not null && v.Profile != profile) || v.PendingUploads is < 0 or > 1_000_000_000 || v.WithheldExports is < 0 or > 1_000_000_000 || !DocumentationHistoryProducerMonitoring.SafeFailure(v.FailureCode) || v.RenewalState is not ("valid" or "renewing" or "expired" or "unavailable" or "failed"))) throw new InvalidDataException("Producer status scope/content is invalid.");
        return result;
    }
    public async Task<DocumentationHistoryRecords> GetReviewerHistoryRecordsAsync(string owner, string project, string? cursor = null, string? profile = null, string? accessToken = null, CancellationToken cancellationToken = default)
    {
        // The expected scope is computed from owner and project before any request, so each
        // returned item can be compared with it.
        var scope = DocumentationHistoryAttestation.Scope(owner, project);
        // The profile must be 1–100 ASCII letters, digits, '-', '_' or '.'. The cursor is capped
        // at 4,000 characters, as in GetHistoryRecordsAsync.
        if (cursor?.Length > 4000 || (profile is not null && (profile.Length is < 1 or > 100 || profile.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.')))) throw new ArgumentException("Invalid reviewer history selection.");
        // The reviewer query always asks for status=all and adds the owner. The caller cannot pick
        // another status.
        var path = HistoryPath("records", project) + "&owner=" + Uri.EscapeDataString(owner) + "&status=all";
        if (cursor is not null) path += "&cursor=" + Uri.EscapeDataString(cursor);
        if (profile is not null) path += "&profile=" + Uri.EscapeDataString(profile);
        var result = await HistoryRequest<DocumentationHistorySyncPreference, DocumentationHistoryRecords>(HttpMethod.Get, path, null, accessToken, cancellationToken).ConfigureAwait(false);
        if (result.Items is null || result.Items.Length > 50) throw new InvalidDataException("Reviewer record page is invalid.");
        // Here validation exceptions propagate as thrown, unlike in GetHistoryRecordsAsync. Each
        // item must match the computed scope, name an origin account, and match the requested
        // profile.
        foreach (var item in result.Items) { DocumentationHistoryProtocol.Validate(item.Event); if (item.ScopeId != scope || string.IsNullOrWhiteSpace(item.OriginAccountId) || (profile is not null && item.Event.Profile != profile)) throw new InvalidDataException("Reviewer record page has no matching scope/origin."); }
        return result;
    }
}

public sealed record DocumentationSourceIdentity(string Engine, string? Profile, string PublicationSha256, string RuntimeSha256)
{
    /// <summary>
    /// Although Profile is nullable, a null profile makes Profile?.Length null, which fails the
    /// pattern, so IsValid is false. Both hashes must pass
    /// DocumentationCounterpartIdentity.IsSha256.
    /// </summary>
    public bool IsValid => Engine is "psa" or "documenter" && Profile?.Length is > 0 and <= 100 && Profile.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') && DocumentationCounterpartIdentity.IsSha256(PublicationSha256) && DocumentationCounterpartIdentity.IsSha256(RuntimeSha256);
}

public sealed record DocumentationFailure(string Message, string? ErrorCode, string? SubmissionState)
{
    /// <summary>
    /// The result is null for a blank body, invalid JSON, a non-object root, or an object without
    /// success:false or ok:false. Since &amp;&amp; binds tighter than ||, either flag alone is
    /// enough.
    /// </summary>
    public static DocumentationFailure? Read(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object ||
                !(root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False ||
                  root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
                return null;
            // When "error" is an object, the message and codes are also looked up inside it.
            // Otherwise the root is searched again.
            var error = root.TryGetProperty("error", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : root;
            // When "error" is an object, Text(root, "error") is null and the nested message is
            // used. For example, {"ok":false,"error":{"message":"x","code":"E1"}} gives Message
            // "x" and ErrorCode "E1".
            return new DocumentationFailure(
                Text(root, "info") ?? Text(root, "error") ?? Text(error, "message") ?? "Documentation request was refused.",
                Text(root, "errorCode") ?? Text(root, "code") ?? Text(error, "code"),
                Text(root, "submissionState") ?? Text(error, "submissionState"));
        }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// Only string values count, so a numeric property such as {"code":42} yields null.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
