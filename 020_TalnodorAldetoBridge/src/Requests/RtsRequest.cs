using System.Text.Json;

namespace Talnodor.Aldeto.Bridge.Requests;

/// <summary>
/// One RTS request sent as <see cref="Wire.GameCommandTypeV2.RtsRequest"/>; the receiver answers
/// it with a <see cref="RequestDisposition"/>.
/// </summary>
public sealed record RtsRequest(string RequestId, RtsRequestKind Kind)
{
    /// <summary>Forward-compatible bag for kind-specific arguments (targets, positions...).</summary>
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
