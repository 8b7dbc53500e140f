/*
 * Every call goes through SendAsync, which serializes the body once, signs that exact text with
 * Sign and posts it to a route under this worker's prefix. Unreachable hosts and answers that are
 * not envelopes come back as refusal envelopes rather than exceptions. ConnectAsync uses Sign with
 * an empty body for the WebSocket upgrade, then reads and checks the platform's seat message
 * before handing the socket to the caller, who must dispose it. The HttpClient is owned here and
 * released by Dispose.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Talnodor.Platform.Sdk.Galtarex;
using Talnodor.Platform.Sdk.Hmac;

namespace Galtarex.Host.Battlefield;

/// <summary>
/// The public worker's side of the platform, under
/// <c>/api/games/galtarex/v1/{environment}/workers/{workerId}/</c>. Every request carries the worker
/// key id and an HMAC of its timestamp and body made with the worker secret; answers come in the
/// <see cref="GaltarexResponse{T}"/> envelope, and transport failures come back as refusals.
/// </summary>
public sealed class PublicWorkerClient : IDisposable
{
    private const string KeyHeader = "X-Galtarex-Worker-Key";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _platform;
    private readonly string _prefix;
    private readonly string _keyId;
    private readonly string _secret;

    public PublicWorkerClient(Uri platformUrl, string environment, string workerId, string workerKeyId, string workerSecret)
    {
        ArgumentNullException.ThrowIfNull(platformUrl);
        // The ids need non-whitespace content, but the secret only has to be non-empty, so a
        // secret made of spaces passes.
        if (!GaltarexEnvironment.IsValid(environment) || string.IsNullOrWhiteSpace(workerId)
            || string.IsNullOrWhiteSpace(workerKeyId) || string.IsNullOrEmpty(workerSecret))
            throw new ArgumentException("Invalid public worker identity.");
        _platform = platformUrl;
        // The prefix is relative and ends in a slash, so routes append to it and resolve against
        // BaseAddress. Escaping keeps a worker id such as "a/b" in one segment as "a%2Fb".
        _prefix = $"api/games/galtarex/v1/{environment}/workers/{Uri.EscapeDataString(workerId)}/";
        _keyId = workerKeyId;
        _secret = workerSecret;
        _http = new HttpClient { BaseAddress = platformUrl };
    }

    /// <summary>Reports capacity and readiness; the answer is the rooms and relay connections this worker serves.</summary>
    public Task<GaltarexResponse<GaltarexWorkerWork>> HeartbeatAsync(GaltarexWorkerHeartbeat heartbeat, CancellationToken cancellationToken) =>
        SendAsync<GaltarexWorkerWork>("heartbeat", heartbeat, cancellationToken);

    /// <summary>Publishes the scenarios installed beside this worker.</summary>
    public Task<GaltarexResponse<GaltarexScenario[]>> PublishScenariosAsync(IReadOnlyList<GaltarexScenarioPublication> scenarios, CancellationToken cancellationToken) =>
        SendAsync<GaltarexScenario[]>("scenarios", scenarios, cancellationToken);

    public Task<GaltarexResponse<GaltarexRoom>> AbortAsync(GaltarexWorkerAbort abort, CancellationToken cancellationToken) =>
        SendAsync<GaltarexRoom>($"rooms/{abort.RoomId:D}/abort", abort, cancellationToken);

    public Task<GaltarexResponse<GaltarexRoom>> ResultAsync(GaltarexSettlementRequest settlement, CancellationToken cancellationToken) =>
        SendAsync<GaltarexRoom>($"rooms/{settlement.RoomId:D}/result", settlement, cancellationToken);

    /// <summary>
    /// Opens the relay socket for one offered connection. The platform's first message is the
    /// verified seat of the player on the other end; everything after it is the player's stream.
    /// </summary>
    public async Task<(ClientWebSocket Socket, GaltarexVerifiedSeat Seat)> ConnectAsync(GaltarexRelayOffer offer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(offer);
        var route = _prefix + $"connections/{offer.ConnectionId:D}";
        var socket = new ClientWebSocket();
        try
        {
            // The upgrade has no body, so the signature covers the timestamp and an empty string.
            // The headers must be set before ConnectAsync, because they are only sent with the
            // handshake.
            Sign(string.Empty, (name, value) => socket.Options.SetRequestHeader(name, value));
            var builder = new UriBuilder(new Uri(_platform, route))
            {
                Scheme = _platform.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            };
            await socket.ConnectAsync(builder.Uri, cancellationToken).ConfigureAwait(false);
            // The seat assertion is one text message of at most 16 KiB.
            var buffer = new byte[16 * 1024];
            var length = 0;
            ValueWebSocketReceiveResult received;
            do
            {
                // The check runs before each read, because reading into a full buffer has no room
                // left. A message of exactly 16384 bytes that ends there leaves the loop normally.
                // A longer message reaches this check on the next pass and throws.
                if (length == buffer.Length) throw new IOException("The relay seat assertion exceeds its bound.");
                received = await socket.ReceiveAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
                // A close frame or a binary frame in place of the assertion also ends the
                // connection attempt.
                if (received.MessageType != WebSocketMessageType.Text) throw new IOException("The relay did not send a seat assertion.");
                length += received.Count;
            } while (!received.EndOfMessage);
            var seat = JsonSerializer.Deserialize<GaltarexVerifiedSeat>(buffer.AsSpan(0, length), Json)
                       ?? throw new IOException("The relay sent an empty seat assertion.");
            // The seat must name both the room and the seat of the offer it answers.
            if (seat.RoomId != offer.RoomId || seat.SeatId != offer.SeatId)
                throw new IOException("The relay seat does not match its offer.");
            return (socket, seat);
        }
        catch
        {
            // Any failure, cancellation included, disposes the socket before rethrowing, so the
            // caller never holds a half-opened relay.
            socket.Dispose();
            throw;
        }
    }

    public void Dispose() => _http.Dispose();

    private async Task<GaltarexResponse<T>> SendAsync<T>(string route, object body, CancellationToken cancellationToken)
    {
        // Serializing by the runtime type writes every property of the actual body. Those same
        // characters are signed and sent.
        var text = JsonSerializer.Serialize(body, body.GetType(), Json);
        using var request = new HttpRequestMessage(HttpMethod.Post, _prefix + route)
        {
            Content = new StringContent(text, Encoding.UTF8, "application/json"),
        };
        Sign(text, (name, value) => request.Headers.Add(name, value));
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            GaltarexResponse<T>? envelope = null;
            try
            {
                envelope = await response.Content.ReadFromJsonAsync<GaltarexResponse<T>>(Json, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException) { }
            // An envelope that carries an Error is passed through whatever the status, so a 409
            // with a Galtarex error keeps its code. A 502 with an HTML page fails to parse, leaves
            // envelope null and becomes platform_error with 502.
            if (envelope is { Error: not null } || (envelope is not null && response.IsSuccessStatusCode)) return envelope;
            return GaltarexResponse<T>.Refused("platform_error", $"The platform answered {(int)response.StatusCode} without a Galtarex response.");
        }
        catch (HttpRequestException ex)
        {
            return GaltarexResponse<T>.Refused("platform_unreachable", "The platform could not be reached.", ex.Message);
        }
    }

    private void Sign(string body, Action<string, string> header)
    {
        // The timestamp is whole Unix seconds, written with invariant culture so the signed digits
        // do not depend on the host locale.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        header(KeyHeader, _keyId);
        header(TalnodorServerHmac.TimestampHeader, now.ToString(CultureInfo.InvariantCulture));
        header(TalnodorServerHmac.SignatureHeader, TalnodorServerHmac.Sign(_secret, now, body));
    }
}
