using System.Linq;
using System.Text;
using System.Text.Json;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// SERVE-side match-content evidence. This type deliberately lives at the SERVE boundary
/// instead of Bridge.Combat, schema v5, or a structural public event class: v3/v4 are
/// effect-only and v5 has no accepted source-kind/content sum yet.
/// </summary>
/// <param name="Tick">Public tick carried by the PublicEvent envelope.</param>
/// <param name="Hash">Lowercase hexadecimal combat-state hash text.</param>
public sealed record PublicStateHashEvidence(int Tick, string Hash);

/// <summary>SERVE public funding-set evidence exposed only after arrival validation.</summary>
/// <param name="FundedHumanSeats">Human seats that had acknowledged `!go` at publication time.</param>
/// <param name="FundedPot">Buy-in multiplied by the funded seat count.</param>
public sealed record PublicFundingEvidence(IReadOnlyList<Guid> FundedHumanSeats, long FundedPot);

/// <summary>
/// Exact public ledger for explicit start-time humans and bots. It is installed by the
/// authoritative room seed/load/approved-reroll boundary and never fetches content from a client.
/// </summary>
public sealed partial class PublicSeatPlanEvidence
{
    private readonly SeatIntent[] seats;

    private PublicSeatPlanEvidence(SeatIntent[] seats, string canonicalText, int openSeats, int botSeats)
    {
        this.seats = seats;
        CanonicalText = canonicalText;
        Announcement = $"SERVE seats: {canonicalText} ({openSeats} open, {botSeats} bot)";
    }

    public string CanonicalText { get; }

    public string Announcement { get; }

    /// <summary>
    /// Returns true with a null descriptor when there is no plan. It returns false only when a plan
    /// exists but has no simulation or fails validation.
    /// </summary>
    public static bool TryCreate(RoomSeatPlan? plan, MatchSimulation? simulation, out PublicSeatPlanEvidence? descriptor)
    {
        descriptor = null;
        if (plan is null) return true; // Preserves the v4-compatible derived/open room behavior.
        if (simulation is null) return false;
        return TryCreateFromInstalledClasses(plan, simulation.AvailableClasses, out descriptor);
    }

    private static bool TryCreateFromInstalledClasses(
        RoomSeatPlan? plan,
        IReadOnlyCollection<string> installedClasses,
        out PublicSeatPlanEvidence? descriptor)
    {
        descriptor = null;
        if (plan is null) return true;
        // RoomSeatPlan already enforces this, but preserving the public capacity
        // boundary here keeps the external SERVE helper safe for every caller.
        if (plan.Seats.Count is < 1 or > 4) return false;
        // ToArray copies the seats, so later changes to plan.Seats do not reach the stored ledger.
        return TryCreateFromSeats(plan.Seats.ToArray(), installedClasses, out descriptor);
    }

    private static bool TryCreateFromSeats(
        SeatIntent[] seats,
        IReadOnlyCollection<string> installedClasses,
        out PublicSeatPlanEvidence? descriptor)
    {
        descriptor = null;
        // Keep the descriptor total even when reached outside the Room.RollSeed
        // back-door comparison: one through four slots, all valid and installed.
        if (seats.Length is < 1 or > 4) return false;
        // Class ids are matched ordinally, so a catalog entry that differs only in case is not
        // installed.
        HashSet<string> available = new(installedClasses, StringComparer.Ordinal);
        string[] tokens = new string[seats.Length];
        int openSeats = 0, botSeats = 0;
        for (int i = 0; i < seats.Length; i++)
        {
            SeatIntent seat = seats[i];
            if (seat.Kind == SeatIntentKind.Open)
            {
                // An open seat carrying a class or difficulty would put data in the payload that
                // the canonical text drops.
                if (seat.ClassId is not null || seat.Difficulty is not null) return false;
                tokens[i] = "open";
                openSeats++;
                continue;
            }
            if (seat.Kind != SeatIntentKind.Bot) return false;
            // The public ledger later feeds MatchSimulation.Enqueue; accepting
            // any displayable string would defer the fatal to first pilot update.
            // Keep this check here so a non-serve/test caller cannot accidentally
            // bypass the approved relation before work and simulation mutation.
            string? classId = seat.ClassId;
            // ',' separates slots and ':' separates token fields in the canonical text, so either
            // inside a class id would make tokens ambiguous. The Trim comparison rejects leading
            // or trailing whitespace.
            if (classId is null ||
                classId.Length is < 1 or > 256 ||
                classId != classId.Trim() ||
                classId.Any(static c => c is ',' or ':' || char.IsControl(c)) ||
                !available.Contains(classId))
                return false;
            if (seat.Difficulty is { } difficulty &&
                !PilotDifficultyNames.IsKnown(difficulty)) return false;
            // For example, class "k" gives "bot:k", or "bot:k:" followed by the difficulty name
            // when one is set.
            tokens[i] = seat.Difficulty is null
                ? $"bot:{seat.ClassId}"
                : $"bot:{seat.ClassId}:{seat.Difficulty}";
            botSeats++;
        }
        // For example, an open seat followed by bot "k" gives "open,bot:k" and "SERVE seats:
        // open,bot:k (1 open, 1 bot)".
        descriptor = new PublicSeatPlanEvidence(seats, string.Join(",", tokens), openSeats, botSeats);
        return true;
    }

    internal JsonElement ToPublicPayload()
    {
        using MemoryStream stream = new();
        // The writer is disposed before ToArray so that its buffered output is flushed into the
        // stream.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", 1);
            writer.WriteStartArray("entries");
            foreach (SeatIntent seat in seats)
            {
                writer.WriteStartObject();
                writer.WriteString("kind", seat.Kind == SeatIntentKind.Open ? "open" : "bot");
                // A null class or difficulty is written as JSON null, so every entry keeps all
                // three properties that IsReplaySafePayload requires.
                writer.WriteString("classId", seat.ClassId);
                writer.WriteString("difficulty", seat.Difficulty);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        JsonDocument document = JsonDocument.Parse(stream.ToArray());
        using (document)
        {
            // Clone detaches the element so it stays usable after the document is disposed.
            return document.RootElement.Clone();
        }
    }

    internal static bool IsReplaySafePayload(JsonElement payload)
    {
        if (!PublicCommandEvidenceProjection.Properties(
                payload,
                ["schemaVersion", "entries"]) ||
            payload.GetProperty("schemaVersion").ValueKind != JsonValueKind.Number ||
            !payload.GetProperty("schemaVersion").TryGetInt32(out int schemaVersion) ||
            schemaVersion != 1 ||
            payload.GetProperty("entries").ValueKind != JsonValueKind.Array) return false;
        JsonElement entries = payload.GetProperty("entries");
        int entryCount = entries.GetArrayLength();
        // The bound is checked before the array is allocated from the untrusted count.
        if (entryCount is < 1 or > 4) return false;
        SeatIntent[] seats = new SeatIntent[entries.GetArrayLength()];
        int count = 0;
        foreach (JsonElement entry in entries.EnumerateArray())
        {
            // No internal `id` is public, and every slot has an exact triple shape.
            if (!PublicCommandEvidenceProjection.Properties(
                    entry,
                    ["kind", "classId", "difficulty"]) ||
                entry.GetProperty("kind").ValueKind != JsonValueKind.String ||
                entry.GetProperty("classId").ValueKind is not JsonValueKind.String and not JsonValueKind.Null ||
                entry.GetProperty("difficulty").ValueKind is not JsonValueKind.String and not JsonValueKind.Null) return false;
            string kind = entry.GetProperty("kind").GetString()!;
            SeatIntentKind parsedKind = kind switch
            {
                "open" => SeatIntentKind.Open,
                "bot" => SeatIntentKind.Bot,
                _ => (SeatIntentKind)(-1),
            };
            seats[count++] = new SeatIntent(
                parsedKind,
                entry.GetProperty("classId").GetString(),
                entry.GetProperty("difficulty").GetString());
        }
        // Restore the same relation used by RollSeed before selecting a required
        // catalog, making validation independent of the caller's current catalog.
        string[]? required = seats.Any(static seat => seat.ClassId is not null)
            ? ReadInstalledClasses()
            : [];
        if (required is null) return false;
        return TryCreateFromSeats(seats, required, out _);
    }
}
