using System.Text.Json;
using Talnodor.Aldeto.Bridge.Instances;

namespace Talnodor.Aldeto.Bridge;

/// <summary>
/// How an <see cref="AldetoPeerConnection"/> reaches and identifies itself to the relay: the
/// endpoint, the signing key pair, and what the handshake declares.
/// </summary>
public sealed record AldetoBridgeOptions
{
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; }

    /// <summary>Key id the server looks the peer secret up by.</summary>
    public string Kid { get; init; } = string.Empty;

    /// <summary>Shared secret the handshake is HMAC-signed with.</summary>
    public string Secret { get; init; } = string.Empty;

    public string InstanceType { get; init; } = string.Empty;
    public string? ContentHash { get; init; }

    /// <summary>At most 16 distinct, non-blank capabilities of up to 128 characters.</summary>
    public IReadOnlyList<string> Capabilities { get; init; } = [];

    /// <summary>
    /// Caller metadata written beside the handshake's own fields (at most 16 entries, 8 KiB).
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> HandshakeExtra { get; init; } = new Dictionary<string, JsonElement>();

    /// <summary>How long to wait for the server's ack before giving up.</summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>The instance this peer hosts: its type, keyed by the peer's key id.</summary>
    public InstanceSeed Seed() => new(InstanceType, Kid);
}
