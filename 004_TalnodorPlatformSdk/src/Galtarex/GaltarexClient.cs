/*
 * Each public route method joins its path to a prefix fixed at construction and hands it to
 * SendAsync, which writes an optional JSON body, sends the request and reads a GaltarexResponse
 * envelope. The environment is checked once in the constructor, so every request made by one
 * instance targets that environment. HTTP transport errors and replies without a usable envelope
 * become refused envelopes. Only HttpRequestException is caught, so cancellation still surfaces as
 * an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>
/// Player-side Galtarex routes of one environment, under /api/games/galtarex/v1/{environment}/.
/// The HttpClient carries the base address and the player's bearer. The platform answers with a
/// GaltarexResponse envelope; transport and protocol failures come back as refused responses.
/// </summary>
public sealed class GaltarexClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, for both request
    /// bodies and envelope reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _prefix;

    public GaltarexClient(HttpClient http, string environment)
    {
        ArgumentNullException.ThrowIfNull(http);
        if (!GaltarexEnvironment.IsValid(environment)) throw new ArgumentException("Unknown Galtarex environment.", nameof(environment));
        _http = http;
        // The trailing slash lets routes be appended bare: "dev" plus "rooms" gives
        // /api/games/galtarex/v1/dev/rooms.
        _prefix = "/api/games/galtarex/v1/" + environment + "/";
    }

    public Task<GaltarexResponse<GaltarexScenario[]>> ScenariosAsync(CancellationToken cancellationToken = default) =>
        SendAsync<GaltarexScenario[]>(HttpMethod.Get, "scenarios", null, cancellationToken);

    public Task<GaltarexResponse<GaltarexRoom[]>> RoomsAsync(CancellationToken cancellationToken = default) =>
        SendAsync<GaltarexRoom[]>(HttpMethod.Get, "rooms", null, cancellationToken);

    public Task<GaltarexResponse<GaltarexRoom>> CreateAsync(GaltarexCreateRoomRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<GaltarexRoom>(HttpMethod.Post, "rooms", request, cancellationToken);

    public Task<GaltarexResponse<GaltarexRoom>> JoinAsync(Guid roomId, GaltarexJoinRoomRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<GaltarexRoom>(HttpMethod.Post, $"rooms/{roomId:D}/join", request, cancellationToken);

    public Task<GaltarexResponse<GaltarexAdmissionTicket>> TicketAsync(Guid roomId, GaltarexTicketRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<GaltarexAdmissionTicket>(HttpMethod.Post, $"rooms/{roomId:D}/ticket", request, cancellationToken);

    /// <summary>
    /// The anonymous object is written as {"operationId":"..."} under the camelCase policy.
    /// </summary>
    public Task<GaltarexResponse<GaltarexRoom>> StartAsync(Guid roomId, Guid operationId, CancellationToken cancellationToken = default) =>
        SendAsync<GaltarexRoom>(HttpMethod.Post, $"rooms/{roomId:D}/start", new { operationId }, cancellationToken);

    public Task<GaltarexResponse<GaltarexRoom>> LeaveAsync(Guid roomId, Guid operationId, CancellationToken cancellationToken = default) =>
        SendAsync<GaltarexRoom>(HttpMethod.Post, $"rooms/{roomId:D}/leave", new { operationId }, cancellationToken);

    private async Task<GaltarexResponse<T>> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, _prefix + route);
        // Serializing by the runtime type writes the anonymous bodies' properties rather than
        // those of object.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            GaltarexResponse<T>? envelope = null;
            try
            {
                // A body that is not JSON, such as an error page, leaves envelope null and falls
                // through to the platform_error refusal.
                envelope = await response.Content.ReadFromJsonAsync<GaltarexResponse<T>>(Json, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException) { }
            // An envelope carrying an Error is returned even on a failure status, so the
            // platform's own refusal reaches the caller. An envelope without one is accepted only
            // on a success status: a 500 with an error-free envelope yields "The platform answered
            // 500 without a Galtarex response."
            if (envelope is { Error: not null } || (envelope is not null && response.IsSuccessStatusCode)) return envelope;
            return GaltarexResponse<T>.Refused("platform_error", $"The platform answered {(int)response.StatusCode} without a Galtarex response.");
        }
        catch (HttpRequestException ex)
        {
            // The exception's message travels as the third argument, apart from the fixed
            // player-facing text.
            return GaltarexResponse<T>.Refused("platform_unreachable", "The platform could not be reached.", ex.Message);
        }
    }
}
