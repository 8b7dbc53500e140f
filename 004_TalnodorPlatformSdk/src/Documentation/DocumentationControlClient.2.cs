/*
 * Sends documentation control calls over HTTP and turns their JSON replies into typed results or a
 * TalnodorApiException. Transport get/set talk straight to a transport route, while every other
 * call goes through ProxyAsync, which wraps a method, path and body into one POST to a proxy
 * route. SendAsync builds and sends every request. DocumentationFailure.Read spots refusal bodies
 * whose "success" or "ok" is false, whether the HTTP status is an error or a 2xx, so callers see
 * one error shape.
 */
using Talnodor.Platform.Sdk.Auth;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// The useConnectedAccountRoutes flag picks the connected-account routes or the control-center and
/// proxy routes for every call, and configureRequest runs on every outgoing message.
/// </summary>
public sealed class DocumentationControlClient(
    HttpClient http,
    Uri? baseAddress = null,
    Action<HttpRequestMessage>? configureRequest = null,
    bool useConnectedAccountRoutes = false)
{
    /// <summary>
    /// The payload is null, so the GET carries no body; the update type info is passed only to
    /// satisfy SendAsync's generic signature.
    /// </summary>
    public Task<DocumentationTransportPreference> GetTransportAsync(string? accessToken = null, CancellationToken cancellationToken = default)
        => SendAsync<DocumentationTransportUpdate, DocumentationTransportPreference>(HttpMethod.Get,
            useConnectedAccountRoutes ? "/api/connected/documentation/transport" : "/api/control-center/wisdomkb-transport",
            null, SdkJsonContext.Default.DocumentationTransportUpdate, SdkJsonContext.Default.DocumentationTransportPreference,
            accessToken, cancellationToken);

    public Task<DocumentationTransportPreference> SetTransportAsync(DocumentationTransportUpdate update,
        string? accessToken = null, CancellationToken cancellationToken = default)
        => SendAsync<DocumentationTransportUpdate, DocumentationTransportPreference>(HttpMethod.Post,
            useConnectedAccountRoutes ? "/api/connected/documentation/transport" : "/api/control-center/wisdomkb-transport",
            update, SdkJsonContext.Default.DocumentationTransportUpdate, SdkJsonContext.Default.DocumentationTransportPreference,
            accessToken, cancellationToken);

    /// <summary>
    /// The proxied reply is deserialized from the unwrapped element; a JSON null result becomes
    /// InvalidOperationException rather than a null return.
    /// </summary>
    public async Task<DocumentationEngineConfiguration> GetConfigurationAsync(string categoryId,
        string? accessToken = null, CancellationToken cancellationToken = default)
        => JsonSerializer.Deserialize(await ProxyAsync("GET", EnginePath(categoryId, "configuration"), accessToken: accessToken, cancellationToken: cancellationToken).ConfigureAwait(false),
            SdkJsonContext.Default.DocumentationEngineConfiguration) ?? throw new InvalidOperationException("Documentation configuration is missing.");

    public async Task<DocumentationEngineConfiguration> SetConfigurationAsync(string categoryId,
        DocumentationEngineConfiguration configuration, string? accessToken = null, CancellationToken cancellationToken = default)
    {
        // Validation runs before any request is built, so an invalid configuration never reaches
        // the network.
        if (!configuration.IsValid) throw new ArgumentException("Invalid documentation policy.", nameof(configuration));
        var body = JsonSerializer.SerializeToElement(configuration, SdkJsonContext.Default.DocumentationEngineConfiguration);
        return JsonSerializer.Deserialize(await ProxyAsync("PUT", EnginePath(categoryId, "configuration"), body, accessToken, cancellationToken).ConfigureAwait(false),
            SdkJsonContext.Default.DocumentationEngineConfiguration) ?? throw new InvalidOperationException("Documentation configuration is missing.");
    }

    public async Task<DocumentationEngineLifecycle> GetLifecycleAsync(string categoryId,
        string? accessToken = null, CancellationToken cancellationToken = default)
        => JsonSerializer.Deserialize(await ProxyAsync("GET", EnginePath(categoryId, "lifecycle"), accessToken: accessToken, cancellationToken: cancellationToken).ConfigureAwait(false),
            SdkJsonContext.Default.DocumentationEngineLifecycle) ?? throw new InvalidOperationException("Documentation lifecycle is missing.");

    public async Task<DocumentationEngineLifecycle> SetLifecycleAsync(string categoryId, DocumentationLifecycleChange change,
        string? accessToken = null, CancellationToken cancellationToken = default)
    {
        // Same pattern as SetConfigurationAsync: reject locally, serialize to a JsonElement, then
        // POST through the proxy.
        if (!change.IsValid) throw new ArgumentException("Only revisioned pause/resume is supported.", nameof(change));
        var body = JsonSerializer.SerializeToElement(change, SdkJsonContext.Default.DocumentationLifecycleChange);
        return JsonSerializer.Deserialize(await ProxyAsync("POST", EnginePath(categoryId, "lifecycle"), body, accessToken, cancellationToken).ConfigureAwait(false),
            SdkJsonContext.Default.DocumentationEngineLifecycle) ?? throw new InvalidOperationException("Documentation lifecycle is missing.");
    }

    public Task<JsonElement> GetStatusAsync(string? accessToken = null, CancellationToken cancellationToken = default)
        => ProxyAsync("GET", "/api/wisdomkb/status", accessToken: accessToken, cancellationToken: cancellationToken);

    public Task<JsonElement> GetCategoriesAsync(string? accessToken = null, CancellationToken cancellationToken = default)
        => ProxyAsync("GET", "/api/wisdomkb/categories", accessToken: accessToken, cancellationToken: cancellationToken);

    public Task<JsonElement> GetLogsAsync(string categoryId, string? accessToken = null, CancellationToken cancellationToken = default)
        => ProxyAsync("GET", EnginePath(categoryId, "logs"), accessToken: accessToken, cancellationToken: cancellationToken);

    /// <summary>
    /// The run id is escaped so characters such as '/' or '?' stay inside one path segment.
    /// </summary>
    public Task<JsonElement> CancelAsync(string runId, string? accessToken = null, CancellationToken cancellationToken = default)
        => ProxyAsync("POST", $"/api/wisdomkb/ask/{Uri.EscapeDataString(runId)}/cancel", accessToken: accessToken, cancellationToken: cancellationToken);

    /// <summary>
    /// Forwards a call to a path under /api/wisdomkb/ through the proxy route and returns the
    /// reply's "data" member if present, else the whole root.
    /// </summary>
    public async Task<JsonElement> ProxyAsync(string method, string path, JsonElement? body = null,
        string? accessToken = null, CancellationToken cancellationToken = default)
    {
        // Ordinal prefix check: the proxy only forwards documentation paths, so "/api/other"
        // throws before any request.
        if (!path.StartsWith("/api/wisdomkb/", StringComparison.Ordinal))
            throw new ArgumentException("A documentation route is required.", nameof(path));
        var response = await SendAsync<DocumentationProxyRequest, DocumentationProxyResponse>(HttpMethod.Post,
            useConnectedAccountRoutes ? "/api/connected/documentation/proxy" : "/api/awp-proxy",
            new(method, path, body?.GetRawText()),
            SdkJsonContext.Default.DocumentationProxyRequest, SdkJsonContext.Default.DocumentationProxyResponse,
            accessToken, cancellationToken).ConfigureAwait(false);
        // The failure is read before the status check so its message, code and submission state
        // can enrich either error path below.
        var typed = DocumentationFailure.Read(response.Body);
        // A non-2xx inner status or a blank body is an error even when the outer HTTP call
        // succeeded; the message falls back from the typed failure to response.Error to a fixed
        // text.
        if (response.StatusCode < 200 || response.StatusCode >= 300 || string.IsNullOrWhiteSpace(response.Body))
            throw new TalnodorApiException((System.Net.HttpStatusCode)response.StatusCode,
                typed?.Message ?? response.Error ?? "Documentation request failed.", typed?.ErrorCode, typed?.SubmissionState);
        // The document is disposed at method exit, so returned elements are cloned below.
        using var document = JsonDocument.Parse(response.Body);
        var element = document.RootElement;
        // A 2xx inner status can still carry {"success":false,...}; such a refusal is reported as
        // BadGateway with the typed details.
        if (typed is not null) throw new TalnodorApiException(System.Net.HttpStatusCode.BadGateway, typed.Message, typed.ErrorCode, typed.SubmissionState);
        // Example: {"data":{"x":1}} returns {"x":1}; {"x":1} returns itself.
        return element.TryGetProperty("data", out var data) ? data.Clone() : element.Clone();
    }

    /// <summary>
    /// Checks the category id and builds an engine path, e.g. ("docs_main", "logs") gives
    /// "/api/wisdomkb/engines/docs_main/logs".
    /// </summary>
    private static string EnginePath(string id, string action)
    {
        // Only 1–64 ASCII letters, digits, '-' or '_' pass, so "a b" or "a/b" throws and the id
        // needs no escaping.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 64 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("Invalid category id.", nameof(id));
        return $"/api/wisdomkb/engines/{id}/{action}";
    }

    private async Task<TResponse> SendAsync<TRequest, TResponse>(HttpMethod method, string path, TRequest? payload,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TRequest> requestType, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TResponse> responseType,
        string? accessToken, CancellationToken ct)
    {
        // With no base address the relative URI is resolved by the HttpClient's own BaseAddress.
        // Otherwise a trailing '/' is added and the path's leading '/' trimmed, so a base ending
        // in "/sdk" yields ".../sdk/api/x" instead of replacing "sdk".
        using var message = new HttpRequestMessage(method, baseAddress is null ? new Uri(path, UriKind.Relative)
            : new Uri(baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/"), path.TrimStart('/')));
        configureRequest?.Invoke(message);
        // Set after configureRequest, so a supplied access token overrides any Authorization
        // header added there.
        if (!string.IsNullOrWhiteSpace(accessToken)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (payload is not null) message.Content = new StringContent(JsonSerializer.Serialize(payload, requestType), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // On a non-success status the typed failure is preferred, then
        // TalnodorIdentityClient.ReadError extracts a message from the raw body.
        if (!response.IsSuccessStatusCode)
        {
            var typed = DocumentationFailure.Read(body);
            throw new TalnodorApiException(response.StatusCode, typed?.Message ?? TalnodorIdentityClient.ReadError(body), typed?.ErrorCode, typed?.SubmissionState);
        }
        // A literal JSON null body deserializes to null and becomes InvalidOperationException.
        return JsonSerializer.Deserialize(body, responseType) ?? throw new InvalidOperationException("Documentation response is empty.");
    }
}

/// <summary>
/// Error details parsed from a refusal body, shared by both error paths in
/// DocumentationControlClient.
/// </summary>
public sealed record DocumentationFailure(string Message, string? ErrorCode, string? SubmissionState)
{
    public static DocumentationFailure? Read(string? body)
    {
        // Blank, non-object or non-JSON bodies and bodies without a false "success" or "ok" give
        // null, meaning "not a refusal".
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object ||
                !(root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False ||
                  root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
                return null;
            // Nested details are read from an "error" object when there is one, else from the root
            // itself.
            var error = root.TryGetProperty("error", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : root;
            // Example: {"ok":false,"error":{"message":"m","code":"c"}} yields Message "m" and
            // ErrorCode "c"; a string "error" at the root wins over error.message.
            return new DocumentationFailure(
                Text(root, "info") ?? Text(root, "error") ?? Text(error, "message") ?? "Documentation request was refused.",
                Text(root, "errorCode") ?? Text(root, "code") ?? Text(error, "code"),
                Text(root, "submissionState") ?? Text(error, "submissionState"));
        }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// Returns only string values; numbers, objects or a missing name give null so the fallback
    /// chain moves on.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
