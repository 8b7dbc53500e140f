// A stand-in for the Talnodor platform's room relay (and, for cross-play seats, the Aldeto server's
// peer handshake), written from its callers: Galtarex.Net's PeerConnection.ConnectRelayAsync on the
// player side and the host's PublicWorkerClient.ConnectAsync / PublicBattlefieldWorker on the
// worker side.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talnodor.Aldeto.Bridge;
using Talnodor.Aldeto.Bridge.Hmac;
using Talnodor.Aldeto.Bridge.Wire;
using Talnodor.Platform.Sdk.Galtarex;

namespace Talnodor.Platform.StandIn;

internal static class Relay
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string Capability = GaltarexBridgeProtocol.Capability;

    public static void Map(WebApplication app)
    {
        // The player's socket: the admission ticket rides the Authorization header. The socket is
        // offered to the room's worker, which picks the offer up with its next heartbeat.
        app.Map("/api/games/galtarex/v1/{environment}/relay", async (string environment, HttpContext context, PlatformState state) =>
        {
            string authorization = context.Request.Headers.Authorization.ToString();
            if (!context.WebSockets.IsWebSocketRequest || !authorization.StartsWith("Galtarex ", StringComparison.Ordinal)
                || state.OpenRelay(environment, authorization["Galtarex ".Length..].Trim()) is not { } connection)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            // A creator's socket opened while its room spawns is answered when the worker takes it, at the latest after
            // one worker heartbeat: the worker takes the offer only on the heartbeat after the one that opens the room,
            // and the player's connect and its handshake each wait ten seconds.
            if (connection.Early) await Task.WhenAny(connection.Worker.Task, Task.Delay(TimeSpan.FromSeconds(5)));
            using WebSocket player = await context.WebSockets.AcceptWebSocketAsync();
            try
            {
                WebSocket worker = await connection.Worker.Task.WaitAsync(TimeSpan.FromSeconds(30), context.RequestAborted);
                state.MarkConnected(connection, true);
                await PumpAsync(player, worker, context.RequestAborted);
            }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or WebSocketException) { }
            finally
            {
                state.MarkConnected(connection, false);
                state.CloseRelay(connection);
                connection.Done.TrySetResult();
                if (player.State == WebSocketState.Open)
                {
                    try { await player.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                    catch (WebSocketException) { }
                }
            }
        });

        // The worker's socket for one offered connection: first the verified seat as one text
        // message, then (for a cross-play seat) the Aldeto peer handshake, then the player's stream.
        app.Map("/api/games/galtarex/v1/{environment}/workers/{workerId}/connections/{connectionId:guid}",
            async (string environment, string workerId, Guid connectionId, HttpContext context, PlatformState state) =>
        {
            if (!context.WebSockets.IsWebSocketRequest || !PlatformStandIn.Signed(environment, workerId, context.Request, string.Empty, state)
                || state.ClaimRelay(workerId, connectionId) is not { } connection || connection.Ticket.Environment != environment)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            using WebSocket worker = await context.WebSockets.AcceptWebSocketAsync();
            GaltarexVerifiedSeat seat = state.VerifiedSeat(connection);
            await worker.SendAsync(JsonSerializer.SerializeToUtf8Bytes(seat, Json), WebSocketMessageType.Text, true, context.RequestAborted);
            if (seat.BridgeGrant is { } grant
                && !await AnswerPeerHandshakeAsync(worker, grant, state.FindWorker(environment, workerId)!.PeerSecret, context.RequestAborted))
            {
                connection.Done.TrySetResult();
                await worker.CloseAsync(WebSocketCloseStatus.PolicyViolation, "peer handshake rejected", CancellationToken.None);
                return;
            }
            connection.Worker.TrySetResult(worker);
            // The player's side runs the pump; this request stays open until it ends.
            await connection.Done.Task.WaitAsync(context.RequestAborted).ContinueWith(_ => { });
        });
    }

    /// <summary>
    /// Answers the worker's signed peer handshake (v2) as the Aldeto server: the signature must
    /// verify with the worker's peer secret under its key id, the clock within the window, the
    /// protocol and content hash must be the grant's, the match capability offered, and the
    /// handshake's galtarex metadata must be the grant the platform issued.
    /// </summary>
    private static async Task<bool> AnswerPeerHandshakeAsync(WebSocket worker, GaltarexBridgeGrant grant, string peerSecret, CancellationToken cancellationToken)
    {
        var stream = new GaltarexBinaryWebSocketStream(worker);
        LockstepEnvelope? frame = await LockstepEnvelope.TryReadAsync(stream, cancellationToken).AsTask()
            .WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
        string? reason;
        try
        {
            reason = frame is { Type: LockstepMessageType.HandshakeV2 } value ? Check(value.Payload, grant, peerSecret) : "badRequest";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            reason = "badRequest";
        }
        var ack = reason is null
            ? new PeerHandshakeAck { Accepted = true, ServerVersion = "stand-in", Capabilities = [Capability] }
            : new PeerHandshakeAck { Accepted = false, RejectReason = reason, ServerVersion = "stand-in" };
        using var reply = new MemoryStream();
        LockstepEnvelope.Write(reply, LockstepMessageType.HandshakeV2, 1, 0, JsonSerializer.SerializeToUtf8Bytes(ack, Json));
        await stream.WriteAsync(reply.ToArray(), cancellationToken);
        return reason is null;
    }

    private static string? Check(byte[] payload, GaltarexBridgeGrant grant, string peerSecret)
    {
        PeerHandshake? handshake = JsonSerializer.Deserialize<PeerHandshake>(payload, Json);
        if (handshake is null) return "badRequest";
        // The signature covers the handshake as sent, with its signature field emptied.
        JsonObject unsignedNode = JsonNode.Parse(payload)!.AsObject();
        unsignedNode["signature"] = string.Empty;
        string unsigned = unsignedNode.ToJsonString();
        if (handshake.Kid != grant.WorkerId
            || (DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(handshake.UnixSeconds)).Duration() > AldetoHmac.ClockWindow
            || !AldetoHmac.Verify(handshake.Signature, peerSecret, handshake.UnixSeconds, "PEER", "/peer/handshake", AldetoHmac.ComputeBodyHash(unsigned)))
            return "authFailed";
        if (handshake.ProtocolVersion != BridgeProtocol.Version) return "protocolMismatch";
        if (handshake.ContentHash != grant.Binding.Release.ContentHash) return "contentMismatch";
        if (!handshake.Capabilities.Contains(Capability, StringComparer.Ordinal)
            || handshake.Extra is null || !handshake.Extra.TryGetValue("galtarex", out JsonElement offered)
            || JsonSerializer.Deserialize<GaltarexBridgeGrant>(offered, Json) is not { } presented
            || presented.WorkerId != grant.WorkerId || presented.Binding != grant.Binding)
            return "badRequest";
        return null;
    }

    /// <summary>Copies every message each way, keeping its type, until either side closes.</summary>
    private static async Task PumpAsync(WebSocket player, WebSocket worker, CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task up = CopyAsync(player, worker, stop.Token), down = CopyAsync(worker, player, stop.Token);
        await Task.WhenAny(up, down);
        await stop.CancelAsync();
        foreach (WebSocket socket in new[] { player, worker })
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                catch (WebSocketException) { }
            }
        }
        try { await Task.WhenAll(up, down); }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
    }

    private static async Task CopyAsync(WebSocket from, WebSocket to, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        while (true)
        {
            ValueWebSocketReceiveResult received = await from.ReceiveAsync(buffer.AsMemory(), cancellationToken);
            if (received.MessageType == WebSocketMessageType.Close) return;
            await to.SendAsync(buffer.AsMemory(0, received.Count), received.MessageType, received.EndOfMessage, cancellationToken);
        }
    }
}
