/*
 * Sends Hub approval challenge, arm and decide calls through Control Center's proxy endpoint
 * rather than to the Hub routes directly. Each public method names a Hub path and its
 * source-generated JSON metadata. SendAsync wraps the serialized body in a proxy request, posts it
 * to /api/awp-proxy, then unwraps the proxy's own status and body. A failure at the outer HTTP
 * level or in the inner proxied status surfaces as TalnodorApiException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.Documentation;

namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>
/// Serialized through SdkJsonContext as the inner body of the challenge call.
/// </summary>
public sealed record HubApprovalChallengeRequest(
    string ProviderKey,
    string ItemId,
    string Revision,
    string DeviceId,
    string Action);

/// <summary>Adapts the three Hub approval routes to Control Center's narrow proxy.</summary>
public sealed class HubApprovalClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// When null, requests use a relative URI, so the HttpClient must have its own BaseAddress.
    /// </summary>
    private readonly Uri? _base;
    private readonly Action<HttpRequestMessage>? _configureRequest;

    public HubApprovalClient(
        HttpClient http,
        Uri? baseAddress = null,
        Action<HttpRequestMessage>? configureRequest = null)
    {
        _http = http;
        _base = baseAddress;
        _configureRequest = configureRequest;
    }

    public Task<HubApprovalChallengeResponse> ChallengeAsync(
        HubApprovalChallengeRequest request,
        string? accessToken = null,
        CancellationToken ct = default) =>
        SendAsync("/api/approvals/hub/challenge", request,
            SdkJsonContext.Default.HubApprovalChallengeRequest,
            SdkJsonContext.Default.HubApprovalChallengeResponse,
            accessToken, ct);

    /// <summary>
    /// Arm and decide share one request and response shape and differ only in the Hub path.
    /// </summary>
    public Task<HubApprovalActionResponse> ArmAsync(
        HubApprovalActionRequest request,
        string? accessToken = null,
        CancellationToken ct = default) =>
        SendAsync("/api/approvals/hub/arm", request,
            SdkJsonContext.Default.HubApprovalActionRequest,
            SdkJsonContext.Default.HubApprovalActionResponse,
            accessToken, ct);

    public Task<HubApprovalActionResponse> DecideAsync(
        HubApprovalActionRequest request,
        string? accessToken = null,
        CancellationToken ct = default) =>
        SendAsync("/api/approvals/hub/decide", request,
            SdkJsonContext.Default.HubApprovalActionRequest,
            SdkJsonContext.Default.HubApprovalActionResponse,
            accessToken, ct);

    private async Task<TResponse> SendAsync<TRequest, TResponse>(
        string path,
        TRequest body,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TRequest> requestType,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TResponse> responseType,
        string? token,
        CancellationToken ct)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Post, _base is null ? new Uri("/api/awp-proxy", UriKind.Relative) : new Uri(_base, "/api/awp-proxy"));
        // Runs before the bearer header is applied, so a non-blank token overrides any
        // Authorization header this hook sets.
        _configureRequest?.Invoke(message);
        if (!string.IsNullOrWhiteSpace(token))
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The proxy receives the Hub method, the Hub path and a body already serialized to a JSON
        // string, so the inner JSON travels as a string inside the outer JSON.
        var proxyRequest = new DocumentationProxyRequest(
            "POST", path, JsonSerializer.Serialize(body, requestType));
        message.Content = new StringContent(
            JsonSerializer.Serialize(proxyRequest, SdkJsonContext.Default.DocumentationProxyRequest),
            System.Text.Encoding.UTF8,
            "application/json");
        using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A non-success outer status means the proxy call itself failed; ReadError takes the
        // message from that response text.
        if (!response.IsSuccessStatusCode)
            throw new TalnodorApiException(
                response.StatusCode, TalnodorIdentityClient.ReadError(text));
        var proxy = JsonSerializer.Deserialize(
            text, SdkJsonContext.Default.DocumentationProxyResponse)
            ?? throw new InvalidOperationException("Approval response is empty.");
        // The inner status is checked on its own; a 2xx with an empty body is also a failure and
        // carries that 2xx status, and the message falls back from the body to the proxy error to
        // a fixed text.
        if (proxy.StatusCode is < 200 or >= 300 || string.IsNullOrWhiteSpace(proxy.Body))
            throw new TalnodorApiException(
                (HttpStatusCode)proxy.StatusCode,
                string.IsNullOrWhiteSpace(proxy.Body)
                    ? proxy.Error ?? "The owner approval was refused."
                    : proxy.Body);
        // Only a non-empty, successful inner body is deserialized; a JSON null body yields the
        // empty-response error.
        return JsonSerializer.Deserialize(proxy.Body, responseType)
            ?? throw new InvalidOperationException("Approval response is empty.");
    }
}
