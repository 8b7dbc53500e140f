/*
 * Issues and redeems signed, single-use seat admissions for one environment and room. Encode
 * checks any V2 transfer binding against the seat and policy, stamps the current Unix time, signs
 * an "ADMIT" request for the room's admit path over the seat (plus the transfer, when present)
 * with a key taken from the 64-hex room secret, and serializes the proof under the 'A' code.
 * Redeem reverses this: it rechecks the seat fields, the expiry window and the transfer binding,
 * verifies the signature, and only then records the ticket in an in-memory consumed set, so each
 * ticket redeems at most once per gate instance.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Host.Serve;

/// <summary>An HMAC-bound seat issued only by the server's verification authority.</summary>
/// <remarks>
/// A verified proof may name a concrete loadout; the assigned seat mandates that
/// identity. A runtime carrying an immutable policy refuses an agnostic V1 seat,
/// and a V2 transfer remains subject to consumption, freshness, and identity binding
/// even under an otherwise agnostic simulation policy.</remarks>
public sealed record PublicAdmissionProof(GaltarexVerifiedSeat Seat, long Timestamp, string Signature)
{
    /// <summary>
    /// Null transfers are left out of the JSON, so a V1 proof serializes with only seat, timestamp
    /// and signature.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public GaltarexBridgeBindingV2? Transfer { get; init; }
}

/// <summary>Stateful, private-only seat issuance and redemption for one room environment.</summary>
public sealed class PublicAdmissionGate
{
    /// <summary>
    /// When set, this must pass GaltarexTransferRules.ValidPolicy at construction, and an
    /// "mmo-loadout" kind makes a transfer binding mandatory for every seat.
    /// </summary>
    public GaltarexLoadoutPolicyBinding? Policy { get; }
    /// <summary>
    /// If this is null, MatchesTransfer rejects every non-null binding, because the IsCurrent
    /// result compares as null rather than true.
    /// </summary>
    public IGaltarexTransferAuthority? TransferAuthority { get; }
    /// <summary>
    /// The constructor takes the Hex-encoded room secret, which must be exactly 64 hex digits and
    /// becomes a 32-byte HMAC key, and it falls back to the system clock when no TimeProvider is
    /// given.
    /// </summary>
    public const char AdmissionCode = 'A'; public PublicAdmissionGate(
        string environment, Guid roomId, GaltarexReleaseIdentity release, string roomSecret,
        TimeProvider? clock = null,
        GaltarexLoadoutPolicyBinding? policy = null,
        IGaltarexTransferAuthority? transferAuthority = null)
    {
        // An invalid environment, an empty room id or a malformed secret throws before any field
        // is assigned, so no half-built gate exists.
        if (!GaltarexEnvironment.IsValid(environment) || roomId == Guid.Empty ||
            !GaltarexContractRules.SameRelease(release, release) || roomSecret is not { Length: 64 } ||
            !roomSecret.All(Uri.IsHexDigit)) throw new ArgumentException("Invalid public room admission configuration.");
        this.environment = environment; this.roomId = roomId; this.release = release; key = Convert.FromHexString(roomSecret);
        this.clock = clock ?? TimeProvider.System;
        if (policy is not null && !GaltarexTransferRules.ValidPolicy(policy)) throw new ArgumentException("Invalid immutable loadout policy.", nameof(policy));
        Policy = policy;
        TransferAuthority = transferAuthority;
    } readonly byte[] key; readonly string environment; readonly Guid roomId;
    /// <summary>Admit a v2 wire extension using HTTP v1 room cryptography; v1 clients stay agnostic.</summary>
    public byte[] Encode(GaltarexVerifiedSeat seat, GaltarexBridgeBindingV2? transfer = null)
    {
        if (!MatchesTransfer(seat, transfer)) throw new ArgumentException("No current transfer authority matches this seat.");
        // This is whole Unix seconds, and the same value travels in the proof so that Redeem can
        // pass it back to Verify.
        long timestamp = clock.GetUtcNow().ToUnixTimeSeconds();
        // The signature covers the method "ADMIT", the room's admit path and the serialized seat
        // body, so a proof signed for one room or environment fails verification in another.
        string signature = GaltarexRequestSigning.Sign(key.AsSpan(), timestamp, "ADMIT", Target, AdmissionBody(seat, transfer));
        return global::TalvoVia.Protocol.EncodeObject(AdmissionCode,
            JsonSerializer.Serialize(new PublicAdmissionProof(seat, timestamp, signature) { Transfer = transfer }, Json));
    }
    readonly GaltarexReleaseIdentity release; readonly TimeProvider clock;
    readonly HashSet<Guid> consumed = [];
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The two body shapes differ, so removing the transfer from a V2 proof changes the signed
    /// bytes and the signature no longer verifies.
    /// </summary>
    static byte[] AdmissionBody(GaltarexVerifiedSeat seat, GaltarexBridgeBindingV2? transfer) =>
        transfer is null
            ? JsonSerializer.SerializeToUtf8Bytes(seat, Json)
            : JsonSerializer.SerializeToUtf8Bytes(new { seat, transfer }, Json);

    /// <summary>
    /// With no binding, it passes only when the policy kind is not "mmo-loadout". With a binding, a
    /// policy is required, and every transfer field must equal the seat or the gate's room,
    /// environment and release.
    /// </summary>
    bool MatchesTransfer(GaltarexVerifiedSeat seat, GaltarexBridgeBindingV2? binding)
    {
        if (binding is null) return Policy?.Kind != "mmo-loadout";
        if (Policy is null || !GaltarexBridgeProtocolV2.ValidBinding(binding, Policy, clock.GetUtcNow()) ||
            binding.AdmissionId != seat.TicketId || binding.Transfer.Environment != environment ||
            binding.Transfer.RoomId != roomId || binding.Transfer.SeatId != seat.SeatId ||
            binding.Transfer.UserId != seat.UserId || binding.Transfer.Role != seat.Role ||
            !GaltarexContractRules.SameRelease(binding.Transfer.Release, release)) return false;
        // Authority failures count as a mismatch, but OutOfMemory, StackOverflow and
        // AccessViolation exceptions are let through.
        try { return TransferAuthority?.IsCurrent(binding, Policy) == true; }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException)) { return false; }
    } string Target => $"/galtarex/v1/{environment}/rooms/{roomId:D}/admit";

    /// <summary>Consume one ticket exactly once.</summary>
    public GaltarexVerifiedSeat? Redeem(PublicAdmissionProof proof) => Redeem(proof, out _);

    /// <summary>Redeem a proof carrying the verified v2 transfer it was signed over.</summary>
    public GaltarexVerifiedSeat? Redeem(PublicAdmissionProof proof, out GaltarexBridgeBindingV2? transfer)
    {
        // Transfer stays null on every rejection path.
        transfer = null;
        GaltarexVerifiedSeat? seat = proof?.Seat; DateTimeOffset now = clock.GetUtcNow();
        // The seat must expire within the next 60 seconds: with now at 12:00:00, 12:00:45 passes,
        // while 12:00:00 and 12:01:30 fail. Once 128 tickets are consumed, every later call
        // returns null. consumed.Add runs last, so a rejected proof never burns its ticket and a
        // replayed ticket fails there.
        if (seat is null || seat.Environment != environment || seat.RoomId != roomId || seat.TicketId == Guid.Empty ||
            seat.SeatId == Guid.Empty || !GaltarexRole.IsValid(seat.Role) || String.IsNullOrWhiteSpace(seat.UserId) ||
            seat.UserId.Length > 450 || seat.ExpiresUtc <= now || seat.ExpiresUtc > now.AddSeconds(60) ||
            !GaltarexContractRules.SameRelease(release, seat.Release) || consumed.Count >= 128 ||
            !MatchesTransfer(seat, proof!.Transfer) ||
            !GaltarexRequestSigning.Verify(key.AsSpan(), proof.Timestamp, "ADMIT", Target,
                AdmissionBody(seat, proof.Transfer), proof.Signature, now) ||
            !consumed.Add(seat.TicketId)) return null;
        transfer = proof.Transfer;
        return seat;
    }
}
