using System.Text.Json;
using System.Text.Json.Serialization;
using Talnodor.Aldeto.Bridge.Wire;

namespace Talnodor.Aldeto.Bridge;

/// <summary>
/// The signed peer handshake (v2). <see cref="Signature"/> is the HMAC of this record's JSON
/// with an empty signature; <see cref="Extra"/> entries are written beside the fields, which is
/// why their names may not repeat a field's.
/// </summary>
public sealed record PeerHandshake
{
    public ClientRole Role { get; init; } = ClientRole.PeerServer;
    public string Kid { get; init; } = string.Empty;
    public long UnixSeconds { get; init; }
    public int ProtocolVersion { get; init; } = BridgeProtocol.Version;
    public string InstanceType { get; init; } = string.Empty;
    public long InstanceSeed { get; init; }
    public string? ContentHash { get; init; }
    public string SdkVersion { get; init; } = string.Empty;
    public IReadOnlyList<string> Capabilities { get; init; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    public string Signature { get; init; } = string.Empty;
}

/// <summary>
/// The server's answer to a <see cref="PeerHandshake"/>: admitted, or the reason it was not.
/// </summary>
public sealed record PeerHandshakeAck
{
    public bool Accepted { get; init; }

    /// <summary>A <see cref="PeerHandshakeRejectReason"/> name when rejected.</summary>
    public string? RejectReason { get; init; }

    public string? ServerVersion { get; init; }

    /// <summary>The capabilities both sides agreed on.</summary>
    public IReadOnlyList<string> Capabilities { get; init; } = [];
}

/// <summary>This SDK's identity, declared in every handshake.</summary>
public static class SdkInfo
{
    public static string Version { get; } = typeof(SdkInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
