/*
 * Carries the identifiers, generations and epochs for one transfer as a strict JSON record, which
 * is nested inside GaltarexBridgeBindingV2. Unknown JSON members are rejected, and every property
 * must be present on read, including the nested release identity and export reference. The long
 * generation, epoch and revision fields go through GaltarexCanonicalInt64Converter, so they travel
 * as canonical decimal strings. Guids and ints keep their default encodings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Galtarex;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GaltarexTransferBinding(
    Guid LeaseOperationId,
    long LeaseGeneration,
    long ControllerGeneration,
    Guid SessionGeneration,
    string Environment,
    string MmoTargetId,
    string WorldId,
    string WorldGeneration,
    long WorldEpoch,
    long CharacterEpoch,
    long CommittedCheckpointRevision,
    int CapturedTick,
    Guid CheckpointReceiptId,
    string UserId,
    string CharacterId,
    Guid RoomId,
    Guid SeatId,
    string Role,
    GaltarexReleaseIdentity Release,
    string PolicySha256,
    GaltarexExportReference ExportRef)
{
    [JsonRequired]
    public Guid LeaseOperationId { get; init; } = LeaseOperationId;

    /// <summary>
    /// Because this field goes through the converter, a JSON number here throws JsonException on
    /// read, and so does a negative value on write.
    /// </summary>
    [JsonRequired]
    [JsonConverter(typeof(GaltarexCanonicalInt64Converter))]
    public long LeaseGeneration { get; init; } = LeaseGeneration;

    [JsonRequired]
    [JsonConverter(typeof(GaltarexCanonicalInt64Converter))]
    public long ControllerGeneration { get; init; } = ControllerGeneration;

    [JsonRequired]
    public Guid SessionGeneration { get; init; } = SessionGeneration;

    [JsonRequired]
    public string Environment { get; init; } = Environment;

    [JsonRequired]
    public string MmoTargetId { get; init; } = MmoTargetId;

    [JsonRequired]
    public string WorldId { get; init; } = WorldId;

    [JsonRequired]
    public string WorldGeneration { get; init; } = WorldGeneration;

    [JsonRequired]
    [JsonConverter(typeof(GaltarexCanonicalInt64Converter))]
    public long WorldEpoch { get; init; } = WorldEpoch;

    [JsonRequired]
    [JsonConverter(typeof(GaltarexCanonicalInt64Converter))]
    public long CharacterEpoch { get; init; } = CharacterEpoch;

    [JsonRequired]
    [JsonConverter(typeof(GaltarexCanonicalInt64Converter))]
    public long CommittedCheckpointRevision { get; init; } = CommittedCheckpointRevision;

    /// <summary>
    /// Unlike the long counters, this int has no converter and is written as a plain JSON number.
    /// </summary>
    [JsonRequired]
    public int CapturedTick { get; init; } = CapturedTick;

    [JsonRequired]
    public Guid CheckpointReceiptId { get; init; } = CheckpointReceiptId;

    [JsonRequired]
    public string UserId { get; init; } = UserId;

    [JsonRequired]
    public string CharacterId { get; init; } = CharacterId;

    [JsonRequired]
    public Guid RoomId { get; init; } = RoomId;

    [JsonRequired]
    public Guid SeatId { get; init; } = SeatId;

    [JsonRequired]
    public string Role { get; init; } = Role;

    [JsonRequired]
    public GaltarexReleaseIdentity Release { get; init; } = Release;

    [JsonRequired]
    public string PolicySha256 { get; init; } = PolicySha256;

    [JsonRequired]
    public GaltarexExportReference ExportRef { get; init; } = ExportRef;

    /// <summary>
    /// SchemaVersion is not a constructor parameter, so instances built in code hold 2 unless an
    /// initializer sets it. JSON input must still state it explicitly.
    /// </summary>
    [JsonRequired]
    public int SchemaVersion { get; init; } = 2;

    /// <summary>
    /// BindingSha256 is also outside the constructor, so instances built in code start with an
    /// empty string until an initializer assigns it. JSON input must still include it.
    /// </summary>
    [JsonRequired]
    public string BindingSha256 { get; init; } = string.Empty;
}
