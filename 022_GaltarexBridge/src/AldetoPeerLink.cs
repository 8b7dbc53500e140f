/*
 * Defines the link contract the bridge session talks through, plus an adapter that forwards every
 * member to a wrapped AldetoPeerConnection. The adapter keeps no state of its own, so connection
 * status, events and teardown all belong to the wrapped connection.
 */
using Talnodor.Aldeto.Bridge;
using Talnodor.Aldeto.Bridge.Wire;

namespace Galtarex.Bridge;

public interface IBridgeLink : IAsyncDisposable
{
    event EventHandler<PeerCommandReceivedEventArgs> RtsFrameReceived;
    event EventHandler<PeerDisconnectedEventArgs> Disconnected;
    bool IsConnected { get; }
    /// <summary>
    /// Implementations that keep this default report no capabilities, so
    /// GaltarexBridgeSession.ConnectAsync rejects them.
    /// </summary>
    IReadOnlyList<string> NegotiatedCapabilities => [];
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task SendRtsRawAsync(GameCommandTypeV2 opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default);
    Task DisconnectAsync();
}

public sealed class AldetoPeerLink(AldetoPeerConnection connection) : IBridgeLink
{
    private readonly AldetoPeerConnection _connection = connection ?? throw new ArgumentNullException(nameof(connection));
    /// <summary>
    /// Handlers attach to the connection's own event, so removing one here removes it there.
    /// </summary>
    public event EventHandler<PeerCommandReceivedEventArgs> RtsFrameReceived
    {
        add => _connection.RtsFrameReceived += value;
        remove => _connection.RtsFrameReceived -= value;
    }
    public event EventHandler<PeerDisconnectedEventArgs> Disconnected
    {
        add => _connection.Disconnected += value;
        remove => _connection.Disconnected -= value;
    }
    public bool IsConnected => _connection.IsConnected;
    /// <summary>
    /// Empty while no handshake acknowledgement exists or it has no capability list.
    /// </summary>
    public IReadOnlyList<string> NegotiatedCapabilities => _connection.HandshakeAck?.Capabilities ?? [];
    public Task ConnectAsync(CancellationToken cancellationToken = default) => _connection.ConnectAsync(cancellationToken);
    public Task SendRtsRawAsync(GameCommandTypeV2 opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
        => _connection.SendRtsRawAsync(opcode, payload, cancellationToken);
    public Task DisconnectAsync() => _connection.DisconnectAsync();
    /// <summary>
    /// Disposing the adapter disposes the wrapped connection, so the adapter owns it.
    /// </summary>
    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
