/*
 * Wraps a transfer binding with an admission id and an expiry time in a strict JSON record that
 * rejects unknown members and requires every property, including SchemaVersion.
 */
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Galtarex;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GaltarexBridgeBindingV2(
    GaltarexTransferBinding Transfer,
    Guid AdmissionId,
    DateTimeOffset ExpiresUtc)
{
    [JsonRequired]
    public GaltarexTransferBinding Transfer { get; init; } = Transfer;

    [JsonRequired]
    public Guid AdmissionId { get; init; } = AdmissionId;

    [JsonRequired]
    public DateTimeOffset ExpiresUtc { get; init; } = ExpiresUtc;

    [JsonRequired]
    public int SchemaVersion { get; init; } = 2;
}
