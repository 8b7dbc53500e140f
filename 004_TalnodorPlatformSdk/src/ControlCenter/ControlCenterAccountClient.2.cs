/*
 * Wraps the Control Center instance endpoints (register, heartbeat, publish or withdraw a public
 * endpoint, list) as bearer-authenticated JSON calls. Each public method fixes an HTTP verb, a
 * path and source-generated JSON metadata, then delegates to one private SendAsync, which builds
 * the request, sends it through the shared HttpClient, turns non-success statuses into
 * TalnodorApiException and deserializes the body when a response type is given.
 */
using Talnodor.Platform.Sdk.Auth;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
namespace Talnodor.Platform.Sdk.ControlCenter;
public sealed class ControlCenterAccountClient
{
    private readonly HttpClient _http; private readonly Uri? _baseAddress;
    /// <summary>
    /// With a null baseAddress, paths stay relative and HttpClient must resolve them against its
    /// own BaseAddress.
    /// </summary>
    public ControlCenterAccountClient(HttpClient http, Uri? baseAddress = null) { _http = http ?? throw new ArgumentNullException(nameof(http)); _baseAddress = baseAddress; }
    public Task<ControlCenterRegisterResponse> RegisterAsync(string accessToken, ControlCenterRegisterRequest request, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "/api/control-center/instances", accessToken, request, SdkJsonContext.Default.ControlCenterRegisterRequest, SdkJsonContext.Default.ControlCenterRegisterResponse, cancellationToken);
    /// <summary>
    /// Passing null response metadata makes SendAsync skip deserialization, so any success body is
    /// ignored.
    /// </summary>
    public async Task HeartbeatAsync(string accessToken, Guid instanceId, ControlCenterHeartbeatRequest request, CancellationToken cancellationToken = default)
        => await SendAsync<ControlCenterHeartbeatRequest, object>(HttpMethod.Post, $"/api/control-center/instances/{instanceId:D}/heartbeat", accessToken, request, SdkJsonContext.Default.ControlCenterHeartbeatRequest, null, cancellationToken).ConfigureAwait(false);
    /// <summary>
    /// The "D" format writes the Guid as 32 hex digits with hyphens in the path.
    /// </summary>
    public Task<ControlCenterInstance> PublishEndpointAsync(string accessToken, Guid instanceId, string publicUrl, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Put, $"/api/control-center/instances/{instanceId:D}/endpoint", accessToken, new ControlCenterEndpointRequest(publicUrl), SdkJsonContext.Default.ControlCenterEndpointRequest, SdkJsonContext.Default.ControlCenterInstance, cancellationToken);
    /// <summary>
    /// No payload or metadata is passed, so the DELETE carries no content.
    /// </summary>
    public async Task WithdrawEndpointAsync(string accessToken, Guid instanceId, CancellationToken cancellationToken = default)
        => await SendAsync<object, object>(HttpMethod.Delete, $"/api/control-center/instances/{instanceId:D}/endpoint", accessToken, null, null, null, cancellationToken).ConfigureAwait(false);
    public Task<List<ControlCenterInstance>> ListAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<object, List<ControlCenterInstance>>(HttpMethod.Get, "/api/control-center/instances", accessToken, null, null, SdkJsonContext.Default.ListControlCenterInstance, cancellationToken);
    private async Task<TResponse> SendAsync<TRequest, TResponse>(HttpMethod method,string path,string accessToken,TRequest? payload,System.Text.Json.Serialization.Metadata.JsonTypeInfo<TRequest>? requestType,System.Text.Json.Serialization.Metadata.JsonTypeInfo<TResponse>? responseType,CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // Trimming the leading slash keeps the base address's path prefix; standard URI resolution
        // replaces the last segment of a base that lacks a trailing slash.
        Uri uri=_baseAddress is null ? new Uri(path,UriKind.RelativeOrAbsolute):new Uri(_baseAddress,path.TrimStart('/'));
        using HttpRequestMessage message=new(method,uri);
        message.Headers.Authorization=new AuthenticationHeaderValue("Bearer",accessToken);
        // Content is attached only when both payload and metadata exist.
        if(payload is not null&&requestType is not null) message.Content=new StringContent(JsonSerializer.Serialize(payload,requestType),Encoding.UTF8,"application/json");
        using HttpResponseMessage response=await _http.SendAsync(message,cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so error responses can supply their message.
        string body=await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if(!response.IsSuccessStatusCode) throw new TalnodorApiException(response.StatusCode,TalnodorIdentityClient.ReadError(body));
        // A success body of JSON null throws instead of returning null.
        return responseType is null ? default!:(JsonSerializer.Deserialize<TResponse>(body,responseType)??throw new InvalidOperationException("Talnodor Control Center endpoint returned an empty body."));
    }
}
