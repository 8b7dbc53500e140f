/*
 * Validates a transfer binding and its loadout policy, and derives the SHA-256 digest that seals a
 * binding. ValidTransfer runs ValidPolicy, ValidShape, the export-presence rule and a fresh digest
 * through ComputeBindingSha256, which itself refuses any binding that fails ValidShape. Each
 * hashed field goes into an incremental SHA-256 as a length-prefixed UTF-8 string, with numbers
 * and GUIDs formatted culture-independently. ValidPayload checks raw export bytes against the
 * declared length, schema version and digest, and the records at the end carry worker heartbeat,
 * assignment and abort data without logic.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.Galtarex;

public static class GaltarexTransferRules
{
    /// <summary>
    /// Caps both the declared export length and the actual payload bytes.
    /// </summary>
    public const int MaximumAvatarPayloadBytes = 8192;
    /// <summary>
    /// Counted in UTF-16 characters through string.Length, not bytes.
    /// </summary>
    public const int MaximumPrivateControlCharacters = 16 * 1024;

    /// <summary>
    /// Accepts exactly 64 lowercase hex digits, the form Convert.ToHexStringLower gives a SHA-256
    /// digest; an uppercase 'A' fails, which lets hashes be compared with plain == elsewhere.
    /// </summary>
    public static bool IsCanonicalHash(string? value)
    {
        return value is not null && value.Length == 64 && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }

    /// <summary>
    /// The property pattern rejects null and requires schema 1 and one of the two kinds before the
    /// identifier and hash checks run, so policy is non-null from then on.
    /// </summary>
    public static bool ValidPolicy(GaltarexLoadoutPolicyBinding? policy)
    {
        return policy is
        {
            SchemaVersion: 1,
            Kind: "standard-kit" or "mmo-loadout"
        } &&
            Identifier(policy.PolicyId) &&
            policy.Revision > 0 &&
            IsCanonicalHash(policy.PolicySha256) &&
            Identifier(policy.EligibilityId) &&
            IsCanonicalHash(policy.EligibilitySha256) &&
            Identifier(policy.NormalizationId) &&
            IsCanonicalHash(policy.NormalizationSha256);
    }

    /// <summary>
    /// An ExportRef must be present exactly when the policy kind is mmo-loadout and the role is
    /// challenger, and absent otherwise. The stored BindingSha256 must equal a recomputation, so
    /// changing any hashed field after sealing fails the check. ValidShape passing first keeps
    /// ComputeBindingSha256 from throwing here.
    /// </summary>
    public static bool ValidTransfer(GaltarexTransferBinding? binding, GaltarexLoadoutPolicyBinding? policy)
    {
        return ValidPolicy(policy) &&
            ValidShape(binding) &&
            binding!.PolicySha256 == policy!.PolicySha256 &&
            (policy.Kind == "mmo-loadout" && binding.Role == "challenger"
                ? binding.ExportRef is not null
                : binding.ExportRef is null) &&
            IsCanonicalHash(binding.BindingSha256) &&
            binding.BindingSha256 == ComputeBindingSha256(binding);
    }

    /// <summary>
    /// Structural checks only, with no digest. WorldGeneration need not be a GUID, but if it parses
    /// as one it must not be the empty GUID. UserId must pass Identity and equal CharacterId. A
    /// present export needs a nonzero id, a positive schema version, a canonical hash and a length
    /// from 1 to 8192.
    /// </summary>
    internal static bool ValidShape(GaltarexTransferBinding? binding)
    {
        return binding is
        {
            SchemaVersion: 2,
            LeaseGeneration: > 0,
            ControllerGeneration: > 0
        } &&
            binding.LeaseOperationId != default &&
            binding.SessionGeneration != default &&
            GaltarexEnvironment.IsValid(binding.Environment) &&
            Identifier(binding.MmoTargetId) &&
            Identifier(binding.WorldId) &&
            Identifier(binding.WorldGeneration) &&
            (!Guid.TryParse(binding.WorldGeneration, out var worldGeneration) ||
                worldGeneration != default) &&
            binding.WorldEpoch >= 0 &&
            binding.CharacterEpoch >= 0 &&
            binding.CommittedCheckpointRevision > 0 &&
            binding.CapturedTick >= 0 &&
            binding.CheckpointReceiptId != default &&
            Identity(binding.UserId) &&
            binding.UserId == binding.CharacterId &&
            binding.CharacterId.Length <= 64 &&
            binding.RoomId != default &&
            binding.SeatId != default &&
            GaltarexRole.IsValid(binding.Role) &&
            GaltarexContractRules.SameRelease(binding.Release, binding.Release) &&
            Identifier(binding.Release.ReleaseId) &&
            Identifier(binding.Release.SdkVersion) &&
            IsCanonicalHash(binding.Release.ContentHash) &&
            IsCanonicalHash(binding.PolicySha256) &&
            (binding.ExportRef is not { } export ||
                (export.ExportId != default &&
                    export.PayloadSchemaVersion > 0 &&
                    IsCanonicalHash(export.PayloadSha256) &&
                    export.PayloadLength is > 0 and <= MaximumAvatarPayloadBytes));
    }

    /// <summary>
    /// The digest covers exactly the bytes passed. For example, a 10-byte payload needs
    /// PayloadLength 10 and the lowercase hex SHA-256 of those 10 bytes. An empty payload fails, as
    /// does a zero or negative supported version.
    /// </summary>
    public static bool ValidPayload(
        GaltarexExportReference? export,
        ReadOnlySpan<byte> payload,
        int supportedPayloadSchemaVersion)
    {
        return export is not null &&
            export.ExportId != default &&
            supportedPayloadSchemaVersion > 0 &&
            export.PayloadSchemaVersion == supportedPayloadSchemaVersion &&
            payload.Length is > 0 and <= MaximumAvatarPayloadBytes &&
            export.PayloadLength == payload.Length &&
            IsCanonicalHash(export.PayloadSha256) &&
            export.PayloadSha256 == Convert.ToHexStringLower(SHA256.HashData(payload));
    }

    /// <summary>
    /// Rejecting CR and LF keeps the serialized value on one line, and the length cap counts
    /// characters.
    /// </summary>
    public static bool FitsPrivateControlLine(string? serializedLine)
    {
        return serializedLine is not null &&
            serializedLine.Length is > 0 and <= MaximumPrivateControlCharacters &&
            !serializedLine.Contains('\r') &&
            !serializedLine.Contains('\n');
    }

    /// <summary>
    /// Throws ArgumentException instead of returning false when the binding fails ValidShape.
    /// </summary>
    public static string ComputeBindingSha256(GaltarexTransferBinding binding)
    {
        if (!ValidShape(binding))
        {
            throw new ArgumentException("The transfer scope is invalid.", nameof(binding));
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A domain tag goes first. Changing the tag, or the order or set of fields below, changes
        // every digest, so stored BindingSha256 values would stop matching.
        Append("galtarex.transfer.v2", hash);
        Append(Invariant(binding.SchemaVersion), hash);
        Append(Invariant(binding.LeaseOperationId), hash);
        Append(Invariant(binding.LeaseGeneration), hash);
        Append(Invariant(binding.ControllerGeneration), hash);
        Append(Invariant(binding.SessionGeneration), hash);
        Append(binding.Environment, hash);
        Append(binding.MmoTargetId, hash);
        Append(binding.WorldId, hash);
        Append(binding.WorldGeneration, hash);
        Append(Invariant(binding.WorldEpoch), hash);
        Append(Invariant(binding.CharacterEpoch), hash);
        Append(Invariant(binding.CommittedCheckpointRevision), hash);
        Append(Invariant(binding.CapturedTick), hash);
        Append(Invariant(binding.CheckpointReceiptId), hash);
        Append(binding.UserId, hash);
        Append(binding.CharacterId, hash);
        Append(Invariant(binding.RoomId), hash);
        Append(Invariant(binding.SeatId), hash);
        Append(binding.Role, hash);
        Append(binding.Release.ReleaseId, hash);
        Append(binding.Release.SdkVersion, hash);
        // The token is parsed and rewritten in D form, so different casing or braces of the same
        // GUID give the same digest; Guid.Parse throws if the token is not a GUID.
        Append(Invariant(Guid.Parse(binding.Release.SimulationToken)), hash);
        Append(binding.Release.ContentHash, hash);
        Append(Invariant(binding.Release.ContentProtocolVersion), hash);
        Append(Invariant(binding.Release.ContentSchemaVersion), hash);
        Append(binding.PolicySha256, hash);
        // The presence flag keeps the field sequence unambiguous between bindings with and without
        // an export; the export fields follow only when it is "1".
        Append(binding.ExportRef is null ? "0" : "1", hash);
        if (binding.ExportRef is { } export)
        {
            Append(Invariant(export.ExportId), hash);
            Append(Invariant(export.PayloadSchemaVersion), hash);
            Append(export.PayloadSha256, hash);
            Append(Invariant(export.PayloadLength), hash);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Allows 1 to 128 ASCII letters, digits and - . : _ characters. The reserved words are refused
    /// in any casing, so "Legacy" fails.
    /// </summary>
    private static bool Identifier(string? value)
    {
        string[] reserved = ["unknown", "unresolved", "legacy"];
        return value is { Length: > 0 and <= 128 } &&
            value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or ':' or '_') &&
            !reserved.Contains(value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allows up to 64 of the same characters, and refuses any value starting with guest: in any
    /// casing.
    /// </summary>
    private static bool Identity(string? value)
    {
        return value is { Length: > 0 and <= 64 } &&
            value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or ':' or '_') &&
            !value.StartsWith("guest:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A four-byte big-endian length before the UTF-8 bytes keeps field boundaries distinct. For
    /// example, ("ab","c") hashes as 00000002 61 62 00000001 63, which differs from ("a","bc").
    /// </summary>
    private static void Append(string value, IncrementalHash hash)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Invariant culture keeps locale formatting out of the digits, so digests match across
    /// machines.
    /// </summary>
    internal static string Invariant(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The "D" format gives 32 lowercase hex digits in hyphenated groups with no braces.
    /// </summary>
    internal static string Invariant(Guid value) => value.ToString("D");
}

public sealed record GaltarexWorkerHeartbeat(
    string WorkerId,
    GaltarexReleaseIdentity Release,
    int MaximumRooms,
    int ActiveRooms,
    bool Draining,
    bool ResourceReady,
    bool BridgeReady);

public sealed record GaltarexWorkerAssignment(GaltarexRoom Room, string ScenarioJson)
{
    /// <summary>
    /// Defaults to an empty list, so readers get no null when the list is not set.
    /// </summary>
    public IReadOnlyList<GaltarexWorkerParticipant> Participants { get; init; } = [];
}

public sealed record GaltarexWorkerParticipant(
    Guid SeatId,
    string UserId,
    string CharacterId,
    int ReservedAmount);

public sealed record GaltarexWorkerAbort(
    Guid RoomId,
    string Environment,
    GaltarexReleaseIdentity Release,
    string Reason,
    string EvidenceHash);
