using Talnodor.Aldeto.Bridge.Instances;
using Talnodor.Aldeto.Bridge.Requests;
using Talnodor.Aldeto.Bridge.Wire;

namespace Talnodor.Aldeto.Bridge;

/// <summary>
/// Mirrors Godot <c>NetworkController.SetPeerMode</c> RTS additions (§2.16).
/// The wire is the F.6 TCP framing — never protobuf / UDP.
/// </summary>
public interface IAldetoBridgeClient : System.IAsyncDisposable
{
    event System.EventHandler<SnapshotReceivedEventArgs> SnapshotReceived;

    /// <summary>
    /// Raised for incoming RTS command frames.
    /// </summary>
    event System.EventHandler<PeerCommandReceivedEventArgs> RtsFrameReceived;

    event System.EventHandler<PeerDisconnectedEventArgs> Disconnected;

    /// <summary>Fires after a successful peer handshake ACK (UC-2.15 TS-2.3.2).</summary>
    event System.EventHandler<PeerHandshakeAckReceivedEventArgs> HandshakeAckReceived;

    /// <summary>
    /// Expected to be checked before calling the send methods.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Must complete before any send method is used.
    /// </summary>
    System.Threading.Tasks.Task ConnectAsync(System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Send RTS_PROVISION_ARENA (wire type 80).</summary>
    System.Threading.Tasks.Task ProvisionArenaAsync(ArenaSpec spec, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Send RTS_INSTANCE_LIFECYCLE (wire type 81).</summary>
    System.Threading.Tasks.Task SetInstanceStateAsync(InstanceLifecycleState state, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Raw RTS frame — caller owns the payload layout.</summary>
    System.Threading.Tasks.Task SendRtsAsync(GameCommandTypeV2 opcode, object payload, System.Threading.CancellationToken cancellationToken = default);

    /// <summary><see cref="GameCommandTypeV2.RtsGameMessage"/> with opaque UTF-8 <paramref name="verb"/> + binary body.</summary>
    System.Threading.Tasks.Task SendGameMessageAsync(string verb, System.ReadOnlyMemory<byte> data, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Queue an opaque RTS wire frame without JSON-wrapping the payload (UC-2.17 TS-2.139).</summary>
    System.Threading.Tasks.Task SendRtsRawAsync(GameCommandTypeV2 opcode, System.ReadOnlyMemory<byte> payload, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Send an <see cref="GameCommandTypeV2.RtsRequest"/> frame.</summary>
    System.Threading.Tasks.Task SendRequestAsync(RtsRequest request, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Graceful disconnect — mirrors <c>DisconnectFromGame</c> RTS extensions.</summary>
    System.Threading.Tasks.Task DisconnectAsync();
}
