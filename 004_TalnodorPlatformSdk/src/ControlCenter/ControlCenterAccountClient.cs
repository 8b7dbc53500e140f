/*
 * Sends account-level Control Center calls over a caller-supplied HttpClient: registering an
 * instance, posting heartbeats, publishing or withdrawing its public endpoint, and listing
 * instances. Each public method fixes the HTTP verb, route and SdkJsonContext type metadata, then
 * delegates to the single private SendAsync. SendAsync builds the address, attaches the bearer
 * token, serializes any payload, and turns the reply into a typed result or a
 * TalnodorApiException. Neither field changes after construction.
 */
using System.Text;
using Talnodor.Platform.Sdk.Auth;

namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>
/// Account-level Control Center client for product-owned application runtimes.
/// Callers pass the instance's bearer token.
/// </summary>
public sealed class ControlCenterAccountClient(HttpClient http, Uri? baseAddress = null)
{
    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    /// <summary>
    /// When null, requests use a relative URI, which HttpClient resolves against its own
    /// BaseAddress.
    /// </summary>
    private readonly Uri? _baseAddress = baseAddress;

    /// <summary>
    /// The null-forgiving operator is there because, with a response type supplied, SendAsync
    /// either returns a deserialized value or throws.
    /// </summary>
    public Task<ControlCenterRegisterResponse> RegisterAsync(
        string accessToken,
        ControlCenterRegisterRequest request,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/control-center/instances", accessToken, request,
            SdkJsonContext.Default.ControlCenterRegisterRequest,
            SdkJsonContext.Default.ControlCenterRegisterResponse, cancellationToken)!;

    /// <summary>
    /// A null response type makes SendAsync skip deserialization, so any success body is discarded
    /// after the status check.
    /// </summary>
    public async Task HeartbeatAsync(
        string accessToken,
        Guid instanceId,
        ControlCenterHeartbeatRequest request,
        CancellationToken cancellationToken = default) =>
        await SendAsync<ControlCenterHeartbeatRequest, object?>(
                HttpMethod.Post, $"/api/control-center/instances/{instanceId:D}/heartbeat", accessToken,
                request, SdkJsonContext.Default.ControlCenterHeartbeatRequest, null, cancellationToken)
            .ConfigureAwait(false);

    public Task<ControlCenterInstance> PublishEndpointAsync(
        string accessToken,
        Guid instanceId,
        string publicUrl,
        CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Put, $"/api/control-center/instances/{instanceId:D}/endpoint", accessToken,
            new ControlCenterEndpointRequest(publicUrl),
            SdkJsonContext.Default.ControlCenterEndpointRequest,
            SdkJsonContext.Default.ControlCenterInstance, cancellationToken)!;

    /// <summary>
    /// Both payload and request type are null, so the DELETE is sent with no content.
    /// </summary>
    public async Task WithdrawEndpointAsync(
        string accessToken,
        Guid instanceId,
        CancellationToken cancellationToken = default) =>
        await SendAsync<object?, object?>(HttpMethod.Delete,
                $"/api/control-center/instances/{instanceId:D}/endpoint", accessToken, null, null, null,
                cancellationToken)
            .ConfigureAwait(false);

    public Task<List<ControlCenterInstance>> ListAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<object?, List<ControlCenterInstance>>(
            HttpMethod.Get, "/api/control-center/instances", accessToken, null, null,
            SdkJsonContext.Default.ListControlCenterInstance, cancellationToken)!;

    /// <summary>
    /// Any non-success status throws TalnodorApiException carrying the error read from the body.
    /// </summary>
    private async Task<TResponse?> SendAsync<TRequest, TResponse>(
        HttpMethod method,
        string path,
        string accessToken,
        TRequest? payload,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TRequest>? requestType,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TResponse>? responseType,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        var address = _baseAddress is null ? new Uri(path, UriKind.RelativeOrAbsolute)
            : new Uri(_baseAddress, path.TrimStart('/'));
        using var message = new HttpRequestMessage(method, address);
        message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // A body is attached only when both payload and type metadata are present; otherwise no
        // content is sent.
        if (payload is not null && requestType is not null)
            message.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload, requestType), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that an error response can be parsed for the
        // exception.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new TalnodorApiException(response.StatusCode, TalnodorIdentityClient.ReadError(body));
        if (responseType is null) return default;
        // A body that deserializes to null is rejected here, so callers with a response type never
        // receive null.
        return System.Text.Json.JsonSerializer.Deserialize(body, responseType)
            ?? throw new InvalidOperationException("Talnodor Control Center endpoint returned an empty body.");
    }
}
