/*
 * Sends hub approval challenge, arm and decide requests by wrapping each typed body in a proxy
 * envelope posted to /api/awp-proxy, then unwrapping the relayed status and body. The three public
 * methods differ only in the relay path and JSON type metadata they pass to SendAsync. The
 * optional base address and request hook apply to every call. Errors come back as
 * TalnodorApiException, from either the outer HTTP status or the relayed status.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Talnodor.Platform.Sdk.Auth;
using Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Calls only the provider-neutral hub approval relay. The desktop still performs
/// the final SignedEnvelope.VerifyAny(RequestActionKind.Task) decision.
/// </summary>
public sealed class HubApprovalClient(
    HttpClient http,
    Uri? baseAddress = null,
    Action<HttpRequestMessage>? configureRequest = null)
{
    /// <summary>
    /// Returns the relayed nonce, expiry and payload for the given item, revision and action.
    /// </summary>
    public Task<HubApprovalChallengeResponse> ChallengeAsync(
        HubApprovalChallengeRequest request,
        string? accessToken = null,
        CancellationToken ct = default) => SendAsync(
            "/api/approvals/hub/challenge",
            request,
            SdkJsonContext.Default.HubApprovalChallengeRequest,
            SdkJsonContext.Default.HubApprovalChallengeResponse,
            accessToken, ct);

    public Task<HubApprovalActionResponse> ArmAsync(
        HubApprovalActionRequest request,
        string? accessToken = null,
        CancellationToken ct = default) => SendAsync(
            "/api/approvals/hub/arm",
            request,
            SdkJsonContext.Default.HubApprovalActionRequest,
            SdkJsonContext.Default.HubApprovalActionResponse,
            accessToken, ct);

    /// <summary>
    /// Takes the same request and response shapes as ArmAsync; only the relay path inside the
    /// envelope differs.
    /// </summary>
    public Task<HubApprovalActionResponse> DecideAsync(
        HubApprovalActionRequest request,
        string? accessToken = null,
        CancellationToken ct = default) => SendAsync(
            "/api/approvals/hub/decide",
            request,
            SdkJsonContext.Default.HubApprovalActionRequest,
            SdkJsonContext.Default.HubApprovalActionResponse,
            accessToken, ct);

    private async Task<TResponse> SendAsync<TRequest, TResponse>(
        string path,
        TRequest body,
        JsonTypeInfo<TRequest> requestType,
        JsonTypeInfo<TResponse> responseType,
        string? token,
        CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post,
            baseAddress is null ? new Uri("/api/awp-proxy", UriKind.Relative) : new Uri(baseAddress, "/api/awp-proxy"));
        // The hook runs first, so a non-blank token overwrites any Authorization header it sets.
        configureRequest?.Invoke(message);
        if (!string.IsNullOrWhiteSpace(token))
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The inner body is serialized to a string and embedded as a field, so it is JSON-encoded
        // twice.
        var proxyRequest = new DocumentationProxyRequest("POST", path, JsonSerializer.Serialize(body, requestType));
        message.Content = new StringContent(
            JsonSerializer.Serialize(proxyRequest, SdkJsonContext.Default.DocumentationProxyRequest),
            Encoding.UTF8,
            "application/json");
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new TalnodorApiException(response.StatusCode, TalnodorIdentityClient.ReadError(raw));
        var proxy = JsonSerializer.Deserialize(raw, SdkJsonContext.Default.DocumentationProxyResponse)
            ?? throw new InvalidOperationException("Approval response is empty.");
        // A 2xx relayed status with a blank body still throws; e.g. 204 with no body reports 204
        // with the proxy's Error or the default message.
        if (proxy.StatusCode is < 200 or >= 300 || string.IsNullOrWhiteSpace(proxy.Body))
            throw new TalnodorApiException((System.Net.HttpStatusCode)proxy.StatusCode,
                string.IsNullOrWhiteSpace(proxy.Body) ? proxy.Error ?? "The owner approval was refused." : proxy.Body);
        return JsonSerializer.Deserialize(proxy.Body, responseType)
            ?? throw new InvalidOperationException("Approval response is empty.");
    }
}
