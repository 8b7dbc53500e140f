/*
 * Validates Galtarex transfer bindings, loadout policy bindings, export payloads and control
 * lines, and derives the SHA-256 digest that seals a binding. ValidTransfer combines ValidPolicy
 * and ValidShape, ties the binding to the policy hash, and then recomputes the binding digest to
 * compare it with the stored one. ComputeBindingSha256 refuses any binding that ValidShape
 * rejects. It then feeds the fields, in a fixed order, as length-prefixed UTF-8 strings into an
 * incremental SHA-256. Wire renders numbers and GUIDs culture-invariantly, so the digest does not
 * depend on the current culture.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>Exact semantic rules for an immutable Galtarex transfer scope.</summary>
public static class GaltarexTransferRules
{
    /// <summary>
    /// ValidShape enforces this limit on the declared export length, and ValidPayload enforces it
    /// on the actual byte span.
    /// </summary>
    public const int MaximumAvatarPayloadBytes = 8192;
    /// <summary>
    /// Counted in UTF-16 characters, not in encoded bytes.
    /// </summary>
    public const int MaximumPrivateControlCharacters = 16384;

    /// <summary>
    /// Accepts only 64 lowercase hex digits, the form Convert.ToHexStringLower gives for a SHA-256
    /// digest, so an uppercase digest fails.
    /// </summary>
    public static bool IsCanonicalHash(string value) =>
        value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// A policy needs schema 1, one of the two kinds, a positive revision, and a canonical hash
    /// beside each identifier.
    /// </summary>
    public static bool ValidPolicy(GaltarexLoadoutPolicyBinding policy) =>
        policy is { SchemaVersion: 1, Kind: "standard-kit" or "mmo-loadout" }
        && Identifier(policy.PolicyId)
        && policy.Revision > 0
        && IsCanonicalHash(policy.PolicySha256)
        && Identifier(policy.EligibilityId)
        && IsCanonicalHash(policy.EligibilitySha256)
        && Identifier(policy.NormalizationId)
        && IsCanonicalHash(policy.NormalizationSha256);

    public static bool ValidTransfer(
        GaltarexTransferBinding binding,
        GaltarexLoadoutPolicyBinding policy)
    {
        // An export reference is required only when an mmo-loadout policy meets the challenger
        // role, and it must be null in every other case. Because && short-circuits, ValidShape has
        // already passed before ComputeBindingSha256 runs, so that call's shape guard does not
        // throw here.
        return ValidPolicy(policy)
            && ValidShape(binding)
            && binding.PolicySha256 == policy.PolicySha256
            && (policy.Kind == "mmo-loadout" && binding.Role == "challenger"
                ? binding.ExportRef is not null
                : binding.ExportRef is null)
            && IsCanonicalHash(binding.BindingSha256)
            && binding.BindingSha256 == ComputeBindingSha256(binding);
    }

    internal static bool ValidShape(GaltarexTransferBinding binding)
    {
        // A WorldGeneration that parses as a GUID must not be the all-zero GUID, while a non-GUID
        // identifier is accepted as is. UserId must equal CharacterId, so CharacterId inherits the
        // Identity rules.
        return binding is { SchemaVersion: 2 }
            && binding.LeaseOperationId != Guid.Empty
            && binding.LeaseGeneration > 0
            && binding.ControllerGeneration > 0
            && binding.SessionGeneration != Guid.Empty
            && GaltarexEnvironment.IsValid(binding.Environment)
            && Identifier(binding.MmoTargetId)
            && Identifier(binding.WorldId)
            && Identifier(binding.WorldGeneration)
            && (!Guid.TryParse(binding.WorldGeneration, out var worldGeneration)
                || worldGeneration != Guid.Empty)
            && binding.WorldEpoch >= 0
            && binding.CharacterEpoch >= 0
            && binding.CommittedCheckpointRevision > 0
            && binding.CapturedTick >= 0
            && binding.CheckpointReceiptId != Guid.Empty
            && Identity(binding.UserId)
            && binding.UserId == binding.CharacterId
            && binding.CharacterId.Length <= 64
            && binding.RoomId != Guid.Empty
            && binding.SeatId != Guid.Empty
            && GaltarexRole.IsValid(binding.Role)
            && GaltarexContractRules.SameRelease(binding.Release, binding.Release)
            && Identifier(binding.Release.ReleaseId)
            && Identifier(binding.Release.SdkVersion)
            && IsCanonicalHash(binding.Release.ContentHash)
            && IsCanonicalHash(binding.PolicySha256)
            && (binding.ExportRef is null
                || binding.ExportRef is
                {
                    // A present export needs a nonzero id, a positive schema version, a length
                    // from 1 to 8192 and a canonical payload hash.
                    ExportId: not Guid.Empty,
                    PayloadSchemaVersion: > 0,
                    PayloadLength: > 0 and <= MaximumAvatarPayloadBytes
                } && IsCanonicalHash(binding.ExportRef.PayloadSha256));
    }

    public static bool ValidPayload(
        GaltarexExportReference export,
        ReadOnlySpan<byte> payload,
        int supportedPayloadSchemaVersion)
    {
        // The schema version must equal the supported one exactly. The declared length must match
        // the span, for example 100 for a 100-byte payload, and the lowercase hex SHA-256 of the
        // bytes must equal PayloadSha256.
        return export is not null
            && export.ExportId != Guid.Empty
            && supportedPayloadSchemaVersion > 0
            && export.PayloadSchemaVersion == supportedPayloadSchemaVersion
            && payload.Length is > 0 and <= MaximumAvatarPayloadBytes
            && export.PayloadLength == payload.Length
            && IsCanonicalHash(export.PayloadSha256)
            && export.PayloadSha256 ==
                Convert.ToHexStringLower(SHA256.HashData(payload));
    }

    public static bool FitsPrivateControlLine(string serializedLine)
    {
        // Rejects any CR or LF, so the serialized value stays a single line.
        return serializedLine is { Length: > 0 and <= MaximumPrivateControlCharacters }
            && !serializedLine.Contains('\r')
            && !serializedLine.Contains('\n');
    }

    /// <summary>
    /// Length-prefixed UTF-8 fields in the exact normative order. Payload bytes
    /// and the receipt path remain outside the binding.
    /// </summary>
    public static string ComputeBindingSha256(GaltarexTransferBinding binding)
    {
        if (!ValidShape(binding))
        {
            throw new ArgumentException("The transfer scope is invalid.", nameof(binding));
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A fixed tag hashed first keeps these fields from colliding with the same values hashed
        // under another scheme.
        Fixed(hash, "galtarex.transfer.v2");
        Fixed(hash, Wire(binding.SchemaVersion));
        Fixed(hash, Wire(binding.LeaseOperationId));
        Fixed(hash, Wire(binding.LeaseGeneration));
        Fixed(hash, Wire(binding.ControllerGeneration));
        Fixed(hash, Wire(binding.SessionGeneration));
        Fixed(hash, binding.Environment);
        Fixed(hash, binding.MmoTargetId);
        Fixed(hash, binding.WorldId);
        Fixed(hash, binding.WorldGeneration);
        Fixed(hash, Wire(binding.WorldEpoch));
        Fixed(hash, Wire(binding.CharacterEpoch));
        Fixed(hash, Wire(binding.CommittedCheckpointRevision));
        Fixed(hash, Wire(binding.CapturedTick));
        Fixed(hash, Wire(binding.CheckpointReceiptId));
        Fixed(hash, binding.UserId);
        Fixed(hash, binding.CharacterId);
        Fixed(hash, Wire(binding.RoomId));
        Fixed(hash, Wire(binding.SeatId));
        Fixed(hash, binding.Role);
        Fixed(hash, binding.Release.ReleaseId);
        Fixed(hash, binding.Release.SdkVersion);
        // Parsing and re-rendering in "D" form makes differently formatted spellings of one GUID
        // hash identically; Guid.Parse throws if the token is not a GUID.
        Fixed(hash, Wire(Guid.Parse(binding.Release.SimulationToken)));
        Fixed(hash, binding.Release.ContentHash);
        Fixed(hash, Wire(binding.Release.ContentProtocolVersion));
        Fixed(hash, Wire(binding.Release.ContentSchemaVersion));
        Fixed(hash, binding.PolicySha256);
        // The "0"/"1" presence flag keeps a binding without an export distinct from one whose
        // export fields follow.
        Fixed(hash, binding.ExportRef is null ? "0" : "1");
        if (binding.ExportRef is not null)
        {
            Fixed(hash, Wire(binding.ExportRef.ExportId));
            Fixed(hash, Wire(binding.ExportRef.PayloadSchemaVersion));
            Fixed(hash, binding.ExportRef.PayloadSha256);
            Fixed(hash, Wire(binding.ExportRef.PayloadLength));
        }

        // Lowercase hex output is what IsCanonicalHash and the stored BindingSha256 comparison
        // expect.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private static bool Identifier(string? value)
    {
        // Allows 1 to 128 ASCII letters, digits and . _ : - characters, then rejects the
        // placeholder words case-insensitively, so "Unknown" fails.
        if (value is not { Length: > 0 and <= 128 } ||
            !value.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or ':' or '-'))
        {
            return false;
        }

        string[] placeholders = ["unknown", "unresolved", "legacy"];
        return !placeholders.Contains(value, StringComparer.OrdinalIgnoreCase);
    }

    private static bool Identity(string? value)
    {
        // Uses the same character set with a 64-character cap, and rejects any value starting with
        // "guest:" in any casing.
        return value is { Length: > 0 and <= 64 }
            && value.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or ':' or '-')
            && !value.StartsWith("guest:", StringComparison.OrdinalIgnoreCase);
    }

    private static void Fixed(IncrementalHash hash, string value)
    {
        // Writes a 4-byte big-endian UTF-8 byte count before the bytes, so "ab" becomes 00 00 00
        // 02 61 62. The prefix keeps ("ab","c") and ("a","bc") from hashing alike.
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// The invariant culture keeps the digit and sign formatting identical on every machine.
    /// </summary>
    internal static string Wire(long value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// "D" yields the 36-character hyphenated form without braces.
    /// </summary>
    internal static string Wire(Guid value) => value.ToString("D");
}
