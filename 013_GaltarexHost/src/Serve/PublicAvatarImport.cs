/*
 * Coordinates start-time avatar imports for one room. A worker's import carries a bridge binding
 * and payload. TryExpect records one expected import per challenger seat, and acknowledgement
 * lines parsed by TryReadAcknowledgement are matched against those expectations in TryAccept.
 * IsReady succeeds only when the required seats equal the expected seats and each seat has an
 * applied acknowledgement. One lock guards all state. A refusal, a failed persist or a stale
 * binding sets Failed, which is never cleared and makes every later expectation, acceptance and
 * readiness check return false.
 */
using System.Text.Json;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Host.Serve;

// Public worker transport for one exact private bridge. This DTO never reads the file system.
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record PublicAvatarImportRequest(
    [property: System.Text.Json.Serialization.JsonRequired] Guid ImportId,
    [property: System.Text.Json.Serialization.JsonRequired] GaltarexBridgeBindingV2 Binding,
    [property: System.Text.Json.Serialization.JsonRequired] byte[] Payload)
{
    /// <summary>
    /// Replaces the record's generated member listing, so logging or interpolating a request never
    /// prints the binding or payload.
    /// </summary>
    public override string ToString() => "Private avatar import (payload withheld)";
}

public sealed record PublicAvatarImportResult(Guid ImportId, string BindingSha256, int AppliedTick, bool Applied, string? RefusalCode = null);

/// <summary>
/// Unknown JSON properties and missing required ones make deserialization throw JsonException,
/// which TryReadAcknowledgement turns into a false result.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record PublicImportAcknowledgement(
    [property: System.Text.Json.Serialization.JsonRequired] Guid ChildExecutionId,
    [property: System.Text.Json.Serialization.JsonRequired] Guid ImportId,
    [property: System.Text.Json.Serialization.JsonRequired] Guid RoomId,
    [property: System.Text.Json.Serialization.JsonRequired] Guid SeatId,
    [property: System.Text.Json.Serialization.JsonRequired] string BindingSha256,
    [property: System.Text.Json.Serialization.JsonRequired] int AppliedTick,
    [property: System.Text.Json.Serialization.JsonRequired] string Status,
    string? RefusalCode = null)
{
    /// <summary>
    /// Must be present in the JSON even though it defaults to 1, and ValidAcknowledgement rejects
    /// any other value.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public int SchemaVersion { get; init; } = 1;
}

public sealed class PublicImportStartGate
{
    /// <summary>
    /// Matched ordinally at the start of a control line and stripped before the rest is parsed as
    /// JSON.
    /// </summary>
    public const string AcknowledgementPrefix = "WMIMPORT ";
    private readonly object sync = new();
    private readonly Guid roomId;
    private readonly Guid childExecutionId;
    private readonly GaltarexLoadoutPolicyBinding policy;
    private readonly IGaltarexTransferAuthority authority;
    /// <summary>
    /// Keyed by challenger SeatId, so there is at most one expectation per seat; each entry later
    /// also holds that seat's acknowledgement.
    /// </summary>
    private readonly Dictionary<Guid, Pending> pending = new();
    public bool Failed { get; private set; }

    public PublicImportStartGate(Guid roomId, Guid childExecutionId, GaltarexLoadoutPolicyBinding policy,
        IGaltarexTransferAuthority authority)
    {
        // Start-only import is intentionally checkpoint-free: standing import, export, equipment or
        // unlock commands would create new source mutations that a bounded expectation cannot prove.
        if (roomId == Guid.Empty || childExecutionId == Guid.Empty ||
            !GaltarexTransferRules.ValidPolicy(policy) || policy.Kind != "mmo-loadout")
            throw new ArgumentException("Import readiness requires an exact imported-loadout room.");
        this.roomId = roomId;
        this.childExecutionId = childExecutionId;
        this.policy = policy;
        this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
    }

    /// <summary>
    /// Idempotent per seat: repeating the identical expectation returns true, while a different one
    /// for an occupied seat returns false. Across seats, import ids and character ids must be
    /// unique, and at most four seats are held, matching IsReady's upper bound. For example, with
    /// four seats registered, a fifth seat is refused.
    /// </summary>
    public bool TryExpect(Guid importId, GaltarexBridgeBindingV2 binding, int earliestAppliedTick)
    {
        lock (sync)
        {
            // Public callers cannot conjure private finalized transfer instances. A same-host worker
            // must obtain this value from the SDK decoder while reading its bridge-owned exact file.
            if (Failed || importId == Guid.Empty || earliestAppliedTick < 1 ||
                !GaltarexTransferRules.ValidTransfer(binding?.Transfer, policy) ||
                binding!.AdmissionId == Guid.Empty || binding.SchemaVersion != 2 ||
                binding.Transfer.RoomId != roomId || binding.Transfer.Role != "challenger" ||
                binding.Transfer.ExportRef is null || !IsCurrent(binding))
                return false;
            if (pending.TryGetValue(binding.Transfer.SeatId, out var existing))
                return existing.ImportId == importId && existing.Binding == binding &&
                    existing.EarliestTick == earliestAppliedTick;
            if (pending.Count >= 4 ||
                pending.Values.Any(value => value.ImportId == importId ||
                    value.Binding.Transfer.CharacterId == binding.Transfer.CharacterId))
                return false;
            pending.Add(binding.Transfer.SeatId, new Pending(importId, binding, earliestAppliedTick));
            return true;
        }
    }

    /// <summary>
    /// Returns true only for an applied acknowledgement that matches a pending seat's import id and
    /// binding hash and whose tick lies in [EarliestTick, latestAppliedTick]. For example, with
    /// earliest 1 and latest 3, tick 3 is accepted and tick 4 is refused. A rejected
    /// acknowledgement is stored but returns false.
    /// </summary>
    public bool TryAccept(PublicImportAcknowledgement acknowledgement, int latestAppliedTick, Func<bool>? persist = null)
    {
        lock (sync)
        {
            // Imports happen before the first simulation tick. Completion means every challenger
            // proved its own bridge; refusals are terminal for this child instance because partial
            // startup is not a broadcastable or leaderboard-valid encounter.
            if (Failed || !ValidAcknowledgement(acknowledgement) || acknowledgement.RoomId != roomId ||
                acknowledgement.ChildExecutionId != childExecutionId ||
                !pending.TryGetValue(acknowledgement.SeatId, out var value) ||
                value.ImportId != acknowledgement.ImportId ||
                value.Binding.Transfer.BindingSha256 != acknowledgement.BindingSha256 || !IsCurrent(value.Binding))
                return false;
            var applied = acknowledgement.Status == "applied";
            // The tick window applies only to applied acknowledgements, because
            // ValidAcknowledgement already forces a rejected one's tick to 0.
            if (applied && (acknowledgement.AppliedTick < value.EarliestTick ||
                acknowledgement.AppliedTick > latestAppliedTick))
                return false;
            // A replay of the identical stored acknowledgement returns true without persisting
            // again. A differing acknowledgement for the same seat returns false and changes no
            // state.
            if (value.Acknowledgement is not null)
                return value.Acknowledgement == acknowledgement && applied;
            // Failed is set before persisting, so a refusal stays terminal even if the persist
            // step then fails or throws.
            if (!applied)
                Failed = true;
            try
            {
                // The persist step runs inside the lock and before the acknowledgement is stored.
                // A false result or one of the caught exception types fails the gate and leaves
                // the seat unacknowledged. Other exception types propagate, also with nothing
                // stored.
                if (persist is not null && !persist())
                {
                    Failed = true;
                    return false;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                Failed = true;
                return false;
            }
            value.Acknowledgement = acknowledgement;
            return applied;
        }
    }

    /// <summary>
    /// Re-validates every pending binding against the clock and the authority on each call, and any
    /// stale binding fails the gate for good. Readiness then needs one to four distinct required
    /// seats exactly equal to the pending seats, all applied. For example, required {A,B} with
    /// pending {A,B,C} is not ready.
    /// </summary>
    public bool IsReady(IReadOnlyCollection<Guid> requiredChallengerSeats)
    {
        lock (sync)
        {
            // Every already-expected participant must prove its own authenticated bridge even when a
            // conflicting second acknowledgement has already closed the readiness gate.
            if (pending.Values.Any(value => !IsCurrent(value.Binding)))
            {
                Failed = true;
                return false;
            }
            return !Failed && requiredChallengerSeats.Count is > 0 and <= 4 &&
                requiredChallengerSeats.Distinct().Count() == requiredChallengerSeats.Count &&
                pending.Keys.ToHashSet().SetEquals(requiredChallengerSeats) &&
                pending.Values.All(value => value.Acknowledgement?.Status == "applied");
        }
    }

    public void Refuse()
    {
        lock (sync) Failed = true;
    }

    /// <summary>
    /// Runs the protocol's own binding check at the current UTC time first. Any exception from the
    /// authority, other than the three excluded kinds, counts as not current.
    /// </summary>
    private bool IsCurrent(GaltarexBridgeBindingV2 binding)
    {
        if (!GaltarexBridgeProtocolV2.ValidBinding(binding, policy, DateTimeOffset.UtcNow)) return false;
        try { return authority.IsCurrent(binding, policy); }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException and
            not AccessViolationException)
        { return false; }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, exactly two shapes pass. An applied
    /// acknowledgement needs a positive tick and no refusal code. A rejected one needs tick 0 and a
    /// non-blank refusal code of 1 to 128 characters with no control characters.
    /// </summary>
    public static bool ValidAcknowledgement(PublicImportAcknowledgement? value) => value is
    {
        SchemaVersion: 1
    } && value.ChildExecutionId != Guid.Empty &&
        value.ImportId != Guid.Empty && value.RoomId != Guid.Empty && value.SeatId != Guid.Empty &&
        GaltarexTransferRules.IsCanonicalHash(value.BindingSha256) &&
        (value.Status == "applied" && value.AppliedTick > 0 && value.RefusalCode is null ||
         value.Status == "rejected" && value.AppliedTick == 0 &&
         value.RefusalCode is { Length: > 0 and <= 128 } &&
         !string.IsNullOrWhiteSpace(value.RefusalCode) && !value.RefusalCode.Any(char.IsControl));

    /// <summary>
    /// The output is null whenever the method returns false, including when the JSON parses but
    /// fails validation.
    /// </summary>
    public static bool TryReadAcknowledgement(string line, out PublicImportAcknowledgement? acknowledgement)
    {
        acknowledgement = null;
        if (!line.StartsWith(AcknowledgementPrefix, StringComparison.Ordinal) ||
            !GaltarexTransferRules.FitsPrivateControlLine(line)) return false;
        try
        {
            acknowledgement = JsonSerializer.Deserialize<PublicImportAcknowledgement>(
                line.AsSpan(AcknowledgementPrefix.Length), PublicRoomControl.Json);
            if (ValidAcknowledgement(acknowledgement)) return true;
        }
        catch (JsonException) { }
        acknowledgement = null;
        return false;
    }

    /// <summary>
    /// Acknowledgement is mutable and is assigned only by TryAccept, once a seat's acknowledgement
    /// has been persisted or no persist step was given.
    /// </summary>
    private sealed record Pending(Guid ImportId, GaltarexBridgeBindingV2 Binding, int EarliestTick)
    {
        public PublicImportAcknowledgement? Acknowledgement { get; set; }
    }
}
